/*
 * Declares P/Invoke bindings into the native FreeType library named by libname, covering library
 * setup and teardown, loading a face from a path or a memory block, pixel sizing,
 * character-to-glyph lookup, and glyph loading and rendering. Each function returns an Int32 error
 * code that is zero on success, and all handles cross as IntPtr.
 */
using System;
using System.Runtime.InteropServices;

namespace Sytavia.OGL
{
	internal class FreeTypeLibrary
	{
		public const int FT_Err_Unknown_File_Format = 2;
		public const int FT_Err_Cannot_Open_Resource = 1;

		public const string libname = "freetype6.dll";

		[DllImport(libname)]
		public static extern Int32 FT_Init_FreeType(
			out IntPtr alibrary);

		[DllImport(libname)]
		public static extern Int32 FT_Done_FreeType(
			IntPtr library);

		/// <summary>
		/// LPStr marshals the path as an ANSI string.
		/// </summary>
		[DllImport(libname)]
		public static extern Int32 FT_New_Face(
			IntPtr library,
			[MarshalAs(UnmanagedType.LPStr)] string filepathname,
			Int32 face_index,
			out IntPtr aface);

		/// <summary>
		/// FreeType reads the font from file_base rather than copying it, so the block must stay
		/// valid and fixed in place while the face exists.
		/// </summary>
		[DllImport(libname)]
		public static extern Int32 FT_New_Memory_Face(
			IntPtr library,
			IntPtr file_base,
			Int32 file_size,
			Int32 face_index,
			out IntPtr aface);

		[DllImport(libname)]
		public static extern Int32 FT_Done_Face(
			IntPtr face);

		[DllImport(libname)]
		public static extern Int32 FT_Set_Pixel_Sizes(
			IntPtr face,
			UInt32 pixel_width,
			UInt32 pixel_height);

		[DllImport(libname)]
		public static extern Int32 FT_Get_Char_Index(
			IntPtr face,
			UInt32 charcode);

		[DllImport(libname)]
		public static extern Int32 FT_Render_Glyph(
			IntPtr slot,
			FT_Render_Mode render_mode);

		[DllImport(libname)]
		public static extern Int32 FT_Load_Glyph(
			IntPtr face,
			UInt32 glyph_index,
			Int32 load_flags);
	};
}
