/*
 * Declares the native calls that fixed-function OpenGL drawing needs. These cover context setup
 * through GLX on X11 or through WGL with a GDI pixel format on Windows, texture upload, and
 * immediate-mode quads and lines. A context has to be created and made current on a drawable
 * before any gl call has effect. Drawing then goes glBegin, then vertices with their colours and
 * texture coordinates, then glEnd, and a buffer swap shows the frame. The constants are the raw
 * values of the C headers, so a wrong value passes to the driver with no compile-time check.
 */
using System;
using System.Runtime.InteropServices;

namespace Sytavia.OGL
{
	/// <summary>
	/// GL enums that TextureFont casts to the parameter types of OpenGLLibrary.
	/// </summary>
	public enum GLenum
	{
		GL_QUADS = 0x0007,
		GL_LINEAR = 0x2601,
		GL_TEXTURE_MAG_FILTER = 0x2800,
		GL_TEXTURE_MIN_FILTER = 0x2801
	}

	/// <summary>
	/// P/Invoke declarations for OpenGL, GLX, WGL and the X11 and GDI calls around them. The
	/// values and signatures follow gl.h, glx.h and wingdi.h.
	/// </summary>
	public class OpenGLLibrary
	{
		/// <summary>
		/// Each import's library is loaded by name at its first call, so a missing library fails
		/// only then, with DllNotFoundException.
		/// </summary>
		public const string libname = "opengl32.dll";
		public const string X11libname = "libX11.so.6";
		public const string GDIlibname = "gdi32.dll";

		public const int GL_LINES = 0x0001;
		public const int GL_LINE_LOOP = 0x0002;
		public const int GL_QUADS = 0x0007;
		public const int GL_TEXTURE_2D = 0x0DE1;
		public const int GL_UNSIGNED_BYTE = 0x1401;
		public const int GL_RGBA = 0x1908;
		public const int GL_NEAREST = 0x2600;
		public const int GL_TEXTURE_MAG_FILTER = 0x2800;
		public const int GL_TEXTURE_MIN_FILTER = 0x2801;
		public const int GL_TEXTURE_WRAP_S = 0x2802;
		public const int GL_TEXTURE_WRAP_T = 0x2803;
		public const int GL_REPEAT = 0x2901;

		/// <summary>
		/// Entries of the int list given to glXChooseVisual. GLX_DEPTH_SIZE must be followed by the
		/// wanted bit count, and the list ends with 0.
		/// </summary>
		public const int GLX_RGBA = 4;
		public const int GLX_DOUBLEBUFFER = 5;
		public const int GLX_DEPTH_SIZE = 12;

		/// <summary>
		/// These flags are combined with OR into dwFlags of PIXELFORMATDESCRIPTOR.
		/// </summary>
		public const uint PFD_DOUBLEBUFFER = 0x00000001;
		public const uint PFD_DRAW_TO_WINDOW = 0x00000004;
		public const uint PFD_SUPPORT_OPENGL = 0x00000020;
		public const byte PFD_TYPE_RGBA = 0;
		public const byte PFD_MAIN_PLANE = 0;

		/// <summary>
		/// Field order and widths match wingdi.h. nSize must hold the struct's size and nVersion
		/// must be 1 before ChoosePixelFormat reads the struct.
		/// </summary>
		[StructLayout( LayoutKind.Sequential )]
		public struct PIXELFORMATDESCRIPTOR
		{
			public ushort nSize;
			public ushort nVersion;
			public uint dwFlags;
			public byte iPixelType;
			public byte cColorBits;
			public byte cRedBits;
			public byte cRedShift;
			public byte cGreenBits;
			public byte cGreenShift;
			public byte cBlueBits;
			public byte cBlueShift;
			public byte cAlphaBits;
			public byte cAlphaShift;
			public byte cAccumBits;
			public byte cAccumRedBits;
			public byte cAccumGreenBits;
			public byte cAccumBlueBits;
			public byte cAccumAlphaBits;
			public byte cDepthBits;
			public byte cStencilBits;
			public byte cAuxBuffers;
			public byte iLayerType;
			public byte bReserved;
			public uint dwLayerMask;
			public uint dwVisibleMask;
			public uint dwDamageMask;
		}

		/// <summary>
		/// Only vertex, colour and texture coordinate calls belong between glBegin and glEnd.
		/// glGetError is not valid inside that pair.
		/// </summary>
		[DllImport( libname )]
		public static extern void glBegin( uint mode );

		[DllImport( libname )]
		public static extern void glEnd();

		[DllImport( libname )]
		public static extern void glVertex2f( float x, float y );

		[DllImport( libname )]
		public static extern void glTexCoord2f( float s, float t );

		[DllImport( libname )]
		public static extern void glColor4f( float red, float green, float blue, float alpha );

		[DllImport( libname )]
		public static extern void glColor4ub( byte red, byte green, byte blue, byte alpha );

		/// <summary>
		/// Returns 0 when no error is pending. Each call reports and clears one error flag, so it
		/// can be called in a loop until 0.
		/// </summary>
		[DllImport( libname )]
		public static extern int glGetError();

		[DllImport( libname )]
		public static extern void glEnable( uint cap );

		[DllImport( libname )]
		public static extern void glDisable( uint cap );

		[DllImport( libname )]
		public static extern void glScalef( float x, float y, float z );

		/// <summary>
		/// A single out uint has room for only one name, so n must be 1.
		/// </summary>
		[DllImport( libname )]
		public static extern void glGenTextures( int n, out uint textures );

		[DllImport( libname )]
		public static extern void glBindTexture( uint target, uint texture );

		/// <summary>
		/// pixels points at width times height texels in the given format and type. With GL_RGBA
		/// and GL_UNSIGNED_BYTE, each texel is 4 bytes.
		/// </summary>
		[DllImport( libname )]
		public static extern void glTexImage2D( uint target, int level, int internalformat, int width, int height,
			int border, uint format, uint type, IntPtr pixels );

		[DllImport( libname )]
		public static extern void glTexParameteri( uint target, int pname, int param );

		/// <summary>
		/// A null name uses the DISPLAY environment variable. A zero result means no connection was
		/// made.
		/// </summary>
		[DllImport( X11libname )]
		public static extern IntPtr XOpenDisplay( string display_name );

		[DllImport( X11libname )]
		public static extern int XDefaultScreen( IntPtr display );

		[DllImport( X11libname )]
		public static extern int XCloseDisplay( IntPtr display );

		[DllImport( libname )]
		public static extern bool glXQueryExtension( IntPtr dpy, IntPtr errorBase, IntPtr eventBase );

		/// <summary>
		/// attribList points at the zero-ended int list built from the GLX_ constants. A zero
		/// result means no visual matches.
		/// </summary>
		[DllImport( libname )]
		public static extern IntPtr glXChooseVisual( IntPtr dpy, int screen, IntPtr attribList );

		[DllImport( libname )]
		public static extern IntPtr glXCreateContext( IntPtr dpy, IntPtr vis, IntPtr shareList, bool direct );

		[DllImport( libname )]
		public static extern bool glXMakeCurrent( IntPtr dpy, IntPtr drawable, IntPtr ctx );

		/// <summary>
		/// Shows what was drawn on a double-buffered drawable.
		/// </summary>
		[DllImport( libname )]
		public static extern void glXSwapBuffers( IntPtr dpy, IntPtr drawable );

		[DllImport( libname )]
		public static extern IntPtr wglCreateContext( IntPtr hdc );

		/// <summary>
		/// Returns nonzero on success. After that, gl calls on this thread go to hglrc.
		/// </summary>
		[DllImport( libname )]
		public static extern int wglMakeCurrent( IntPtr hdc, IntPtr hglrc );

		[DllImport( libname )]
		public static extern int wglDeleteContext( IntPtr hglrc );

		/// <summary>
		/// Returns the 1-based index of the closest format, or 0 on failure. SetPixelFormat takes
		/// that index and can succeed only once per window.
		/// </summary>
		[DllImport( GDIlibname )]
		public static extern int ChoosePixelFormat( IntPtr hdc, ref PIXELFORMATDESCRIPTOR ppfd );

		[DllImport( GDIlibname )]
		public static extern int SetPixelFormat( IntPtr hdc, int format, ref PIXELFORMATDESCRIPTOR ppfd );

		[DllImport( GDIlibname )]
		public static extern int SwapBuffers( IntPtr hdc );
	}
}
