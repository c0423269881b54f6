/*
 * Drives the GL wrapper on a 64x64 X11 form and reads the result back pixel by pixel with
 * glReadPixels, checks TextureFont metrics and drawing, plays generated WAV data through OpenAL
 * into a file, and times the NSTimer. Each GL test opens its own form, whose context the drawing
 * calls use, and disposes it at the end. Pixel coordinates count from the bottom left, as
 * glReadPixels does, and C turns a pixel index into the normalized device coordinate of its
 * centre.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Sytavia.OAL;
using Sytavia.OGL;
using Xunit;

public class AlGlNetTests
{
	public const string FONT = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

	/// <summary>
	/// Imported straight from libGL to read back pixels and toggle state in the checks.
	/// </summary>
	[DllImport( "libGL.so.1" )]
	static extern void glReadPixels( int x, int y, int w, int h, int format, int type, byte[] data );

	[DllImport( "libGL.so.1" )]
	static extern void glEnable( int cap );

	[DllImport( "libGL.so.1" )]
	static extern void glDisable( int cap );

	/// <summary>
	/// A shown 64x64 borderless form with a current GL context, cleared to black.
	/// </summary>
	public static Form OpenGLForm()
	{
		Form f = new Form();
		f.FormBorderStyle = FormBorderStyle.None;
		f.ClientSize = new Size( 64, 64 );
		f.Show();
		// Lets the shown form handle its pending window messages before a GL context is attached
		// to it.
		Application.DoEvents();
		OpenGL.EnableOpenGLX11( f );
		OpenGLLibrary.glColor4ub( 0, 0, 0, 255 );
		// A black quad over the whole -1 to 1 view clears the form and leaves the current colour
		// black.
		OpenGL.FillRectangle( -1, -1, 1, 1 );
		return f;
	}

	static Color Pixel( int x, int y )
	{
		byte[] p = new byte[ 4 ];
		glReadPixels( x, y, 1, 1, OpenGLLibrary.GL_RGBA, OpenGLLibrary.GL_UNSIGNED_BYTE, p );
		// The bytes arrive in R, G, B, A order and are reordered for Color.FromArgb, which takes
		// alpha first.
		return Color.FromArgb( p[ 3 ], p[ 0 ], p[ 1 ], p[ 2 ] );
	}

	// The NDC coordinate of the centre of pixel p on a 64 pixel axis.
	static float C( int p )
	{
		// For example C(48) = 48.5 / 32 - 1 = 0.515625, and C(0) = -0.984375.
		return ( p + 0.5f ) / 32 - 1;
	}

	static void AssertColor( Color expected, Color actual )
	{
		// Alpha is forced to 255 on both sides, so only the RGB channels are compared.
		Assert.Equal( Color.FromArgb( 255, expected ).ToArgb(), Color.FromArgb( 255, actual ).ToArgb() );
	}

	[Fact]
	public void ShapesAreDrawnInTheirColourOnAFormsContext()
	{
		using ( Form f = OpenGLForm() )
		{
			Assert.NotEqual( IntPtr.Zero, OpenGL.hglrc );
			OpenGLLibrary.glColor4ub( 255, 0, 0, 255 );
			// The lower left quadrant, pixels 0 to 31 on both axes, turns red; Pixel(10, 10) falls
			// inside it and Pixel(50, 30) outside.
			OpenGL.FillRectangle( -1, -1, 0, 0 );
			OpenGL.DrawLine( Color.Lime, -1, C( 48 ), 1, C( 48 ) );
			// Only an outline: Pixel(50, 4) on its bottom edge and Pixel(40, 12) on its left edge
			// are blue, while Pixel(50, 12) inside stays black.
			OpenGL.DrawRectangle( Color.Blue, C( 40 ), C( 4 ), C( 60 ), C( 20 ) );
			OpenGLLibrary.glColor4ub( 255, 255, 0, 255 );
			OpenGLLibrary.glBegin( OpenGLLibrary.GL_QUADS );
			// Called between glBegin and glEnd with yellow as the current colour, it fills rows 56
			// to 62 between columns 40 and 60.
			OpenGL.RectangleInner( C( 40 ), C( 56 ), C( 60 ), C( 62 ) );
			OpenGLLibrary.glEnd();
			OpenGL.Assertion( "drawing" );

			AssertColor( Color.Red, Pixel( 10, 10 ) );
			AssertColor( Color.Black, Pixel( 50, 30 ) );
			AssertColor( Color.Lime, Pixel( 20, 48 ) );
			AssertColor( Color.Blue, Pixel( 50, 4 ) );
			AssertColor( Color.Blue, Pixel( 40, 12 ) );
			AssertColor( Color.Black, Pixel( 50, 12 ) );
			AssertColor( Color.Yellow, Pixel( 50, 60 ) );
		}
	}

	static Color OnScreen( Form f )
	{
		using ( Bitmap b = new Bitmap( 1, 1 ) )
		{
			using ( Graphics g = Graphics.FromImage( b ) )
				g.CopyFromScreen( f.PointToScreen( new Point( 30, 30 ) ), Point.Empty, new Size( 1, 1 ) );
			return b.GetPixel( 0, 0 );
		}
	}

	[Fact]
	public void SwappingBuffersShowsWhatWasDrawn()
	{
		using ( Form f = OpenGLForm() )
		{
			// The first swap shows the black clear; the red fill after it only reaches the screen
			// with the second swap.
			OpenGLLibrary.glXSwapBuffers( OpenGL.dpyhandle, f.Handle );
			OpenGLLibrary.glColor4ub( 255, 0, 0, 255 );
			OpenGL.FillRectangle( -1, -1, 1, 1 );
			// The pauses give the display time to update before the screen is read.
			Thread.Sleep( 100 );
			AssertColor( Color.Black, OnScreen( f ) );
			OpenGLLibrary.glXSwapBuffers( OpenGL.dpyhandle, f.Handle );
			Thread.Sleep( 100 );
			AssertColor( Color.Red, OnScreen( f ) );
		}
	}

	[Fact]
	public void AssertionThrowsOnAPendingGLError()
	{
		using ( Form f = OpenGLForm() )
		{
			OpenGL.Assertion( "clean" );
			// An invalid texture target leaves a GL error pending, and the next Assertion reports
			// it with its label in the message.
			OpenGLLibrary.glBindTexture( 0x1234, 0 );
			Exception e = Assert.Throws< Exception >( () => OpenGL.Assertion( "bad target" ) );
			Assert.Contains( "bad target", e.Message );
		}
	}

	[Fact]
	public void TexturesFromPixelsAndBitmapsAreDrawnByDrawImage()
	{
		using ( Form f = OpenGLForm() )
		{
			// Texturing stays enabled for the whole test and is disabled before the final error
			// check.
			glEnable( OpenGLLibrary.GL_TEXTURE_2D );
			// One texel a uint, its bytes R, G, B, A in memory order: green.
			Texture plain = new Texture( new uint[] { 0xFF00FF00, 0xFF00FF00, 0xFF00FF00, 0xFF00FF00 }, 2, 2 );
			OpenGL.DrawImage( plain, -1, -1, 1, 1 );
			AssertColor( Color.Lime, Pixel( 16, 16 ) );

			// A red top row and a blue left column, upright in GL's y-up view: the texture's
			// first row (the bitmap's bottom row) at y.
			Bitmap bm = new Bitmap( 4, 4 );
			for ( int i = 0; i < 4; i++ )
			{
				bm.SetPixel( i, 0, Color.Red );
				bm.SetPixel( 0, i, Color.Blue );
			}
			Texture fromBitmap = new Texture( bm );
			// Nearest filtering gives the edge samples unblended texel colours.
			fromBitmap.SetTexParami( OpenGLLibrary.GL_TEXTURE_MAG_FILTER, OpenGLLibrary.GL_NEAREST );
			OpenGL.DrawImage( fromBitmap, 0, -1, 1, 2 );
			// The samples sit on the top row, on the left column and inside the right half, where
			// the bitmap is drawn.
			AssertColor( Color.Red, Pixel( 60, 62 ) );
			AssertColor( Color.Blue, Pixel( 34, 30 ) );
			AssertColor( Color.Black, Pixel( 60, 30 ) );

			Texture.BindNone();
			OpenGLLibrary.glColor4ub( 255, 255, 255, 255 );
			OpenGL.FillRectangle( -1, C( 60 ), C( 4 ), 1 );
			AssertColor( Color.White, Pixel( 2, 62 ) );
			plain.Bind();
			// The same white fill, now with the green texture bound and texturing on, comes out
			// green.
			OpenGL.FillRectangle( -1, C( 60 ), C( 4 ), 1 );
			AssertColor( Color.Lime, Pixel( 2, 62 ) );
			glDisable( OpenGLLibrary.GL_TEXTURE_2D );
			OpenGL.Assertion( "textures" );
		}
	}

	[Fact]
	public void TextureFontsMeasureAndDrawText()
	{
		using ( Form f = OpenGLForm() )
		{
			TextureFont font = new TextureFont( FONT, 24, 1, 0.5f );
			TextureFont fromStream;
			using ( Stream s = File.OpenRead( FONT ) )
			{
				fromStream = new TextureFont( s, 24, 1, 0.5f );
			}
			Assert.NotNull( font.GetPlane( 0 ) );
			Assert.Throws< Exception >( () => font.GetPlane( 1000 ) );

			float hello = font.TextLength( "Hello" );
			Assert.True( hello > 0 );
			Assert.True( font.TextLength( "Hello world" ) > hello );
			Assert.Equal( hello, fromStream.TextLength( "Hello" ), 4 );
			Assert.True( font.TextLength( "WWW" ) > font.TextLength( "iii" ) );
			// A width just below that of "Hello" still yields 5, and a width of 100 yields 11, the
			// whole string.
			Assert.Equal( 5, font.GetFitChar( "Hello world", hello - 0.001f ) );
			Assert.Equal( 11, font.GetFitChar( "Hello world", 100 ) );
			// '~' is followed by an unmapped code point; its own glyph is still stored.
			Assert.True( font.TextLength( "a~" ) > font.TextLength( "a" ) );

			glEnable( OpenGLLibrary.GL_TEXTURE_2D );
			OpenGLLibrary.glColor4ub( 255, 255, 255, 255 );
			float len;
			// DrawText reports the drawn length through len, which is checked against TextLength
			// below.
			font.DrawText( -1, -0.25f, "Hello", out len );
			font.DrawText( -1, 0.5f, "~" );
			glDisable( OpenGLLibrary.GL_TEXTURE_2D );
			OpenGL.Assertion( "DrawText" );
			Assert.Equal( hello, len, 4 );
			// White text lights the red channel, so Lit counts glyph pixels in rows 20 to 43
			// around y -0.25, and in rows 46 to 63 for the '~' drawn at 0.5.
			Assert.True( Lit( 20, 44 ) > 20, "glyph pixels drawn: " + Lit( 20, 44 ) );
			Assert.True( Lit( 46, 64 ) > 5, "'~' pixels drawn: " + Lit( 46, 64 ) );
		}
	}

	// The pixels with a bright red in rows y0 to y1 - 1.
	static int Lit( int y0, int y1 )
	{
		// Reads the 64 columns one pixel at a time, so a band of 24 rows costs 1536 glReadPixels
		// calls.
		int lit = 0;
		for ( int x = 0; x < 64; x++ )
			for ( int y = y0; y < y1; y++ )
				if ( Pixel( x, y ).R > 128 )
					lit++;
		return lit;
	}

	[Fact]
	public void AMissingFontFileIsNotFound()
	{
		Exception e = Assert.Throws< Exception >( () => new TextureFont( "/nonexistent/font.ttf", 12 ) );
		Assert.Contains( "file not found", e.Message );
	}

	/// <summary>
	/// A 0.2 s 8-bit mono square wave.
	/// </summary>
	static byte[] Wav()
	{
		MemoryStream ms = new MemoryStream();
		BinaryWriter w = new BinaryWriter( ms );
		// At 8000 samples a second, 1600 samples last 0.2 s.
		int n = 1600;
		// BinaryWriter writes each field little endian; 36 + n is the size of everything after the
		// first eight bytes: 4 + 24 + 8 + n.
		w.Write( 0x46464952 ); w.Write( 36 + n ); w.Write( 0x45564157 );
		w.Write( 0x20746D66 ); w.Write( 16 ); w.Write( ( short )1 ); w.Write( ( short )1 );
		w.Write( 8000 ); w.Write( 8000 ); w.Write( ( short )1 ); w.Write( ( short )8 );
		w.Write( 0x61746164 ); w.Write( n );
		for ( int i = 0; i < n; i++ )
			w.Write( ( byte )( ( i / 10 ) % 2 == 0 ? 220 : 36 ) );
		return ms.ToArray();
	}

	static void PlayToEnd( uint buffer )
	{
		// AL_NONE means no buffer was created.
		Assert.NotEqual( ( uint )OpenALLibrary.AL_NONE, buffer );
		uint[] sources = new uint[ 1 ];
		OpenALLibrary.alGenSources( 1, sources );
		OpenALLibrary.alSourcei( sources[ 0 ], OpenALLibrary.AL_BUFFER, ( int )buffer );
		OpenALLibrary.alSource3f( sources[ 0 ], OpenALLibrary.AL_POSITION, 0, 0, 0 );
		OpenALLibrary.alSourcef( sources[ 0 ], OpenALLibrary.AL_GAIN, 1 );
		OpenALLibrary.alSourcePlay( sources[ 0 ] );
		int state;
		OpenALLibrary.alGetSourcei( sources[ 0 ], OpenALLibrary.AL_SOURCE_STATE, out state );
		Assert.Equal( OpenALLibrary.AL_PLAYING, state );
		// Polls every 50 ms for at most 100 rounds, about 5 s, while the clip lasts 0.2 s; a
		// source still playing after that fails the check.
		for ( int i = 0; i < 100 && state == OpenALLibrary.AL_PLAYING; i++ )
		{
			Thread.Sleep( 50 );
			OpenALLibrary.alGetSourcei( sources[ 0 ], OpenALLibrary.AL_SOURCE_STATE, out state );
		}
		Assert.Equal( OpenALLibrary.AL_STOPPED, state );
	}

	[Fact]
	public void OpenALPlaysWavFilesAndImagesToTheWaveOutput()
	{
		// A fresh directory per run keeps the config and output apart from earlier runs.
		string dir = Path.Combine( Path.GetTempPath(), "algl" + Guid.NewGuid().ToString( "N" ) );
		Directory.CreateDirectory( dir );
		string output = Path.Combine( dir, "out.wav" ), conf = Path.Combine( dir, "alsoft.conf" );
		File.WriteAllText( conf, "[wave]\nfile=" + output + "\n" );
		// These variables make OpenAL Soft use its wave driver, which writes the mix to the file
		// named in the config instead of to a sound device.
		Environment.SetEnvironmentVariable( "ALSOFT_DRIVERS", "wave" );
		Environment.SetEnvironmentVariable( "ALSOFT_CONF", conf );
		byte[] wav = Wav();
		string input = Path.Combine( dir, "in.wav" );
		File.WriteAllBytes( input, wav );

		IntPtr device = OpenALLibrary.alcOpenDevice( IntPtr.Zero );
		Assert.NotEqual( IntPtr.Zero, device );
		IntPtr context = OpenALLibrary.alcCreateContext( device, IntPtr.Zero );
		Assert.NotEqual( 0, OpenALLibrary.alcMakeContextCurrent( context ) );
		// ALUT is initialized without a context of its own because one was made current above.
		Assert.NotEqual( 0, OpenALLibrary.alutInitWithoutContext( IntPtr.Zero, IntPtr.Zero ) );
		OpenALLibrary.alListener3f( OpenALLibrary.AL_POSITION, 0, 0, 1 );
		OpenALLibrary.alListenerfv( OpenALLibrary.AL_ORIENTATION, new float[] { 0, 0, -1, 0, 1, 0 } );
		OpenALLibrary.alListenerf( OpenALLibrary.AL_GAIN, 1 );

		PlayToEnd( OpenALLibrary.alutCreateBufferFromFile( input ) );
		// The pin keeps the array from moving while ALUT reads it through the raw pointer, and it
		// is released once the buffer has been created.
		GCHandle pin = GCHandle.Alloc( wav, GCHandleType.Pinned );
		uint fromMemory = OpenALLibrary.alutCreateBufferFromFileImage( pin.AddrOfPinnedObject(), ( uint )wav.Length );
		pin.Free();
		PlayToEnd( fromMemory );
		Assert.Equal( OpenALLibrary.AL_NO_ERROR, OpenALLibrary.alGetError() );

		OpenALLibrary.alcMakeContextCurrent( IntPtr.Zero );
		OpenALLibrary.alcDestroyContext( context );
		OpenALLibrary.alcCloseDevice( device );
		byte[] written = File.ReadAllBytes( output );
		Assert.Equal( "RIFF", System.Text.Encoding.ASCII.GetString( written, 0, 4 ) );
		int loud = 0;
		// Reads from offset 100, past the header, as signed 16-bit samples and counts those above
		// 1000 in magnitude; silence would count none.
		for ( int i = 100; i + 1 < written.Length; i += 2 )
			if ( Math.Abs( BitConverter.ToInt16( written, i ) ) > 1000 )
				loud++;
		Assert.True( loud > 1000, "loud samples written: " + loud );
	}

	[Fact]
	public void TimerElapsesAfterItsInterval()
	{
		Sytavia.NSTimer.Timer t = new Sytavia.NSTimer.Timer();
		// A new timer counts as elapsed, and Set(0) keeps it so with nothing left.
		Assert.True( t.Elapsed() );
		t.Set( 0 );
		Assert.True( t.Elapsed() );
		Assert.Equal( 0u, t.Left() );
		t.Set( 200 );
		// With 200 set, between 1 and 200 remains, and the 250 ms sleep outlasts it.
		Assert.False( t.Elapsed() );
		Assert.InRange( t.Left(), 1u, 200u );
		Thread.Sleep( 250 );
		Assert.True( t.Elapsed() );
		Assert.Equal( 0u, t.Left() );
	}
}
