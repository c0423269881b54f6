/*
 * Creates an OpenGL rendering context for a Windows Forms window, through WGL on Windows or GLX on
 * X11. It also provides immediate-mode helpers that draw lines, rectangles and textured quads. The
 * setup methods store the window, device context, GL context and X display handles in public
 * static fields, which a caller passes back to DisableOpenGL. The drawing helpers assume a context
 * is already current.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;



namespace Sytavia.OGL
{
	/// <summary>
	/// Carries an OpenGL error text or numeric code. Assertion below throws a plain Exception
	/// instead.
	/// </summary>
	public class OpenGLException: Exception
	{
        public OpenGLException( string str )
            : base( str )
        {
        }
    
        public OpenGLException( int code )
            : base( code.ToString() )
        {
        }

        public OpenGLException()
        {
        }
    }



    public class OpenGL
	{
		// Handles win
		static public IntPtr hWnd;
		static public IntPtr hdc;
		static public IntPtr hglrc;
		static public IntPtr dpyhandle;

        /// <summary>
        /// glGetError reports and clears one error flag. An error raised by any earlier call, not
        /// only the call named in str, can therefore trigger the throw.
        /// </summary>
        public static void Assertion( string str )
        {
            int i;
            i = OpenGLLibrary.glGetError();
            if ( i != 0 )
                throw new Exception( string.Format( "Assertion failed: {0}, code: {1}", str, i ) );
        }

		public static void EnableOpenGLX11( Form f )
		{
			// The attribute list is zero-terminated and asks for an RGBA, double-buffered visual
			// with at least 16 depth bits.
			int[] attributesList = { OpenGLLibrary.GLX_RGBA, OpenGLLibrary.GLX_DEPTH_SIZE, 16,
									   OpenGLLibrary.GLX_DOUBLEBUFFER, 0 };
			IntPtr visInfo;

			// We try to find visual.
			dpyhandle = OpenGLLibrary.XOpenDisplay( "" );
			if ( dpyhandle == IntPtr.Zero )
				throw new Exception( "XOpenDisplay failed" );

			if ( !OpenGLLibrary.glXQueryExtension( dpyhandle, IntPtr.Zero, IntPtr.Zero ) )
				throw new Exception( "No OpenGL extension found." );

			// The array is pinned so the native call gets a fixed address. The handle is freed
			// right after, because glXChooseVisual reads the list only during the call.
			GCHandle h = GCHandle.Alloc( attributesList, GCHandleType.Pinned );

			IntPtr vis = OpenGLLibrary.glXChooseVisual( dpyhandle, OpenGLLibrary.XDefaultScreen( dpyhandle ), h.AddrOfPinnedObject() );
			h.Free();
			if ( vis == IntPtr.Zero )
			{
				// The display is closed before throwing so the connection is not left open.
				OpenGLLibrary.XCloseDisplay( dpyhandle );
				throw new Exception( "glXChooseVisual failed!" );
			}
			visInfo = vis;

			// Now create OpenGL context.
			hglrc = OpenGLLibrary.glXCreateContext( dpyhandle, visInfo, IntPtr.Zero, true );

			// Binds the context to the form's native window. hglrc stays in the static field for
			// later use.
			OpenGLLibrary.glXMakeCurrent( dpyhandle, f.Handle, hglrc );
		}

		public static void DrawRectangle( Color c, float x1, float y1, float x2, float y2 )
		{
			OpenGLLibrary.glColor4ub( c.R, c.G, c.B, c.A );
			OpenGLLibrary.glBegin( OpenGLLibrary.GL_LINE_LOOP );
			OpenGLLibrary.glVertex2f( x1, y1 );
			OpenGLLibrary.glVertex2f( x2, y1 );
			OpenGLLibrary.glVertex2f( x2, y2 );
			OpenGLLibrary.glVertex2f( x1, y2 );
			OpenGLLibrary.glEnd();
		}

		/// <summary>
		/// White color so the texture's texels are not tinted. Texture (0,0) goes to (x,y), s runs
		/// along x and t along y, so the texture's first row is at y. The texture stays bound afterwards.
		/// </summary>
		public static void DrawImage( Texture tx, float x, float y, float width, float height )
		{
			OpenGLLibrary.glColor4f( 1, 1, 1, 1 );
			tx.Bind();
			OpenGLLibrary.glBegin( OpenGLLibrary.GL_QUADS );
			OpenGLLibrary.glTexCoord2f( 0, 0 );
			OpenGLLibrary.glVertex2f( x, y );
			OpenGLLibrary.glTexCoord2f( 0, 1 );
			OpenGLLibrary.glVertex2f( x, y + height );
			OpenGLLibrary.glTexCoord2f( 1, 1 );
			OpenGLLibrary.glVertex2f( x + width, y + height );
			OpenGLLibrary.glTexCoord2f( 1, 0 );
			OpenGLLibrary.glVertex2f( x + width, y );
			OpenGLLibrary.glEnd();
		}

		/// <summary>
		/// Uses whatever color is current, unlike the outline and line helpers, which set their
		/// own.
		/// </summary>
		public static void FillRectangle( float x1, float y1, float x2, float y2 )
		{
			OpenGLLibrary.glBegin( OpenGLLibrary.GL_QUADS );
			OpenGLLibrary.glVertex2f( x1, y1 );
			OpenGLLibrary.glVertex2f( x1, y2 );
			OpenGLLibrary.glVertex2f( x2, y2 );
			OpenGLLibrary.glVertex2f( x2, y1 );
			OpenGLLibrary.glEnd();
		}

		/// <summary>
		/// Emits four vertices without glBegin/glEnd, so the caller must wrap the call. Several
		/// calls can share one GL_QUADS batch.
		/// </summary>
		public static void RectangleInner( float x1, float y1, float x2, float y2 )
		{
			OpenGLLibrary.glVertex2f( x1, y1 );
			OpenGLLibrary.glVertex2f( x1, y2 );
			OpenGLLibrary.glVertex2f( x2, y2 );
			OpenGLLibrary.glVertex2f( x2, y1 );
		}

		public static void EnableOpenGL( Form f )
		{
			hWnd = f.Handle;
			hdc = GetDC( hWnd );
			OpenGLLibrary.PIXELFORMATDESCRIPTOR pfd;
			pfd = new OpenGLLibrary.PIXELFORMATDESCRIPTOR();

			pfd.bReserved = 0;
			pfd.cAccumAlphaBits = 0;
			pfd.cAccumBits = 0;
			pfd.cAccumBlueBits = 0;
			pfd.cAccumGreenBits = 0;
			pfd.cAccumRedBits = 0;
			pfd.cAlphaBits = 0;
			pfd.cAlphaShift = 0;
			pfd.cAuxBuffers = 0;
			pfd.cBlueBits = 0;
			pfd.cBlueShift = 0;
			pfd.cGreenBits = 0;
			pfd.cGreenShift = 0;
			pfd.cRedBits = 0;
			pfd.cRedShift = 0;
			pfd.cStencilBits = 0;
			pfd.dwDamageMask = 0;
			pfd.dwLayerMask = 0;
			pfd.dwVisibleMask = 0;
			// nSize must equal the structure's marshaled size for the descriptor to be accepted.
			pfd.nSize = (ushort)Marshal.SizeOf( pfd );
			pfd.nVersion = 1;
			pfd.dwFlags = OpenGLLibrary.PFD_DOUBLEBUFFER | OpenGLLibrary.PFD_DRAW_TO_WINDOW | OpenGLLibrary.PFD_SUPPORT_OPENGL;
			pfd.iPixelType = OpenGLLibrary.PFD_TYPE_RGBA;
			pfd.cColorBits = 24;
			pfd.cDepthBits = 16;
			pfd.iLayerType = OpenGLLibrary.PFD_MAIN_PLANE;

			// Detaches any current context from this device context before its pixel format is
			// chosen and set.
			OpenGLLibrary.wglMakeCurrent( hdc, IntPtr.Zero );
			// ChoosePixelFormat returns the index of the closest matching format, or 0 if none
			// fits.
			int iFormat = OpenGLLibrary.ChoosePixelFormat( hdc, ref pfd );

			if ( iFormat == 0 )
				throw new Exception( "ChoosePixelFormat failed" );

			if ( OpenGLLibrary.SetPixelFormat( hdc, iFormat, ref pfd ) == 0 )
				throw new Exception( "SetPixelFormat failed" );

			hglrc = OpenGLLibrary.wglCreateContext( hdc );

			if ( hglrc == IntPtr.Zero )
				throw new Exception( "wglCreateContext failed." );

			if ( OpenGLLibrary.wglMakeCurrent( hdc, hglrc ) == 0 )
				throw new Exception( "wglMakeCurrent failed.");

			return;
		}

		[DllImport( "user32.dll" )]
		static extern IntPtr GetDC( IntPtr hWnd );

		[DllImport( "user32.dll" )]
		static extern int ReleaseDC( IntPtr hWnd, IntPtr hDC );

		/// <summary>
		/// Undoes EnableOpenGL in reverse order: detach the current context, delete it, then
		/// release the device context obtained from GetDC. Pass in the stored hWnd, hdc and hglrc.
		/// </summary>
		public static void DisableOpenGL( IntPtr hwnd, IntPtr hDC, IntPtr hRC )
		{
			OpenGLLibrary.wglMakeCurrent( IntPtr.Zero, IntPtr.Zero );
			OpenGLLibrary.wglDeleteContext( hRC );
			ReleaseDC( hwnd, hDC );
		}


		public static void DrawLine( Color c, float x1, float y1, float x2, float y2 )
		{
			OpenGLLibrary.glColor4ub( c.R, c.G, c.B, c.A );
			OpenGLLibrary.glBegin( OpenGLLibrary.GL_LINES );
			OpenGLLibrary.glVertex2f( x1, y1 );
			OpenGLLibrary.glVertex2f( x2, y2 );
			OpenGLLibrary.glEnd();
		}
	}
}
