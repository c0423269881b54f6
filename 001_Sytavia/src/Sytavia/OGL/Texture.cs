/*
 * Uploads RGBA pixel data, from either a packed uint array or a Bitmap, into a new 2D OpenGL
 * texture. Each constructor generates a texture name, binds it, and uploads the data from a pinned
 * array. It then sets nearest filtering and repeat wrapping and checks for errors through
 * OpenGL.Assertion, so a context must already be current.
 */
using System.Drawing;

	namespace Sytavia.OGL
	{
		public class Texture
		{
			/// <summary>
			/// The name returned by glGenTextures; Bind and SetTexParami rebind it.
			/// </summary>
			protected uint textureId;

			/// <summary>
			/// Each uint is read as four bytes in memory order, taken as R, G, B, A. The array is
			/// expected to hold width*height elements.
			/// </summary>
			public Texture( uint[] Image, int width, int height )
			{
				OpenGLLibrary.glGenTextures( 1, out textureId );
				OpenGL.Assertion( "glGenTextures" );
				OpenGLLibrary.glBindTexture( OpenGLLibrary.GL_TEXTURE_2D, textureId );
				OpenGL.Assertion( "glBindTexture" );
				System.Runtime.InteropServices.GCHandle bfptr;
				bfptr = System.Runtime.InteropServices.GCHandle.Alloc( Image, System.Runtime.InteropServices.GCHandleType.Pinned );
	 	        OpenGLLibrary.glTexImage2D( OpenGLLibrary.GL_TEXTURE_2D, 0, 4, width, height, 0, 
					OpenGLLibrary.GL_RGBA, OpenGLLibrary.GL_UNSIGNED_BYTE, bfptr.AddrOfPinnedObject() );
				OpenGL.Assertion( "glTexImage2D" );
				// The nearest min filter matters because no mipmaps are uploaded; the default
				// mipmapped min filter would leave the texture incomplete.
				OpenGLLibrary.glTexParameteri( OpenGLLibrary.GL_TEXTURE_2D, OpenGLLibrary.GL_TEXTURE_MAG_FILTER, OpenGLLibrary.GL_NEAREST );
				OpenGLLibrary.glTexParameteri( OpenGLLibrary.GL_TEXTURE_2D, OpenGLLibrary.GL_TEXTURE_MIN_FILTER, OpenGLLibrary.GL_NEAREST );
				OpenGLLibrary.glTexParameteri( OpenGLLibrary.GL_TEXTURE_2D, OpenGLLibrary.GL_TEXTURE_WRAP_S, OpenGLLibrary.GL_REPEAT );
				OpenGLLibrary.glTexParameteri( OpenGLLibrary.GL_TEXTURE_2D, OpenGLLibrary.GL_TEXTURE_WRAP_T, OpenGLLibrary.GL_REPEAT );
				bfptr.Free();
			}

			public Texture( Bitmap createFrom )
			{
				byte[] bts;
				int w = createFrom.Width, h = createFrom.Height;
				bts = new byte[ w * h * 4 ];
				int k = 0;
				// Rows are copied bottom-up, so the bitmap's bottom row becomes texture row 0. For
				// h = 2, the first w*4 bytes hold bitmap row 1. With DrawImage, this places the
				// bitmap's bottom row at y.
				for ( int j = h - 1; j >= 0; j-- )
					for ( int i = 0; i < w; i++ )
					{
						Color c = createFrom.GetPixel( i, j );
						bts[ k++ ] = c.R;
						bts[ k++ ] = c.G;
						bts[ k++ ] = c.B;
						bts[ k++ ] = c.A;
					}

				OpenGLLibrary.glGenTextures( 1, out textureId );
				OpenGL.Assertion( "glGenTextures" );
				OpenGLLibrary.glBindTexture( OpenGLLibrary.GL_TEXTURE_2D, textureId );
				OpenGL.Assertion( "glBindTexture" );
				System.Runtime.InteropServices.GCHandle bfptr;
				bfptr = System.Runtime.InteropServices.GCHandle.Alloc( bts, System.Runtime.InteropServices.GCHandleType.Pinned );
				OpenGLLibrary.glTexImage2D( OpenGLLibrary.GL_TEXTURE_2D, 0, 4, w, h, 0,
					OpenGLLibrary.GL_RGBA, OpenGLLibrary.GL_UNSIGNED_BYTE, bfptr.AddrOfPinnedObject() );
				OpenGL.Assertion( "glTexImage2D" );
				OpenGLLibrary.glTexParameteri( OpenGLLibrary.GL_TEXTURE_2D, OpenGLLibrary.GL_TEXTURE_MAG_FILTER, OpenGLLibrary.GL_NEAREST );
				OpenGLLibrary.glTexParameteri( OpenGLLibrary.GL_TEXTURE_2D, OpenGLLibrary.GL_TEXTURE_MIN_FILTER, OpenGLLibrary.GL_NEAREST );
				OpenGLLibrary.glTexParameteri( OpenGLLibrary.GL_TEXTURE_2D, OpenGLLibrary.GL_TEXTURE_WRAP_S, OpenGLLibrary.GL_REPEAT );
				OpenGLLibrary.glTexParameteri( OpenGLLibrary.GL_TEXTURE_2D, OpenGLLibrary.GL_TEXTURE_WRAP_T, OpenGLLibrary.GL_REPEAT );
				bfptr.Free();
			}

			public void Bind()
			{
				OpenGLLibrary.glBindTexture( OpenGLLibrary.GL_TEXTURE_2D, 0 );
				OpenGLLibrary.glBindTexture( OpenGLLibrary.GL_TEXTURE_2D, textureId );
			}

			public static void BindNone()
			{
				OpenGLLibrary.glBindTexture( OpenGLLibrary.GL_TEXTURE_2D, 0 );
			}

			/// <summary>
			/// Rebinds this texture first because glTexParameteri acts on whichever texture is
			/// bound; the texture stays bound afterwards.
			/// </summary>
			public void SetTexParami( int param, int value )
			{
				Bind();
				OpenGLLibrary.glTexParameteri( OpenGLLibrary.GL_TEXTURE_2D, param, value );
			}
		}
	}
