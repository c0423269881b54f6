/*
 * Describes, in managed form, the FreeType records read from native pointers: a face, its current
 * glyph slot, and that slot's bitmap and advance vector. Each struct is sequential so its fields
 * sit in the C order. Every field must keep its native width, or each later field is read from the
 * wrong offset.
 */
using System;
using System.Runtime.InteropServices;

namespace Sytavia.OGL
{
	/// <summary>
	/// FreeType records read with Marshal.PtrToStructure. The layouts follow freetype.h on 64-bit
	/// Linux (FT_Long and FT_Pos are 64-bit) up to the last field that TextureFont reads.
	/// </summary>
	internal enum FT_Render_Mode
	{
		/// <summary>
		/// The FreeType mode for an anti-aliased bitmap with 8 bits of coverage per pixel.
		/// </summary>
		FT_RENDER_MODE_NORMAL = 0
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct FT_Vector
	{
		public long x;
		public long y;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct FT_Bitmap
	{
		/// <summary>
		/// rows and width are in pixels. pitch is the byte length of one row, and its sign says
		/// whether rows run down or up through buffer.
		/// </summary>
		public int rows;
		public int width;
		public int pitch;
		public IntPtr buffer;
		public ushort num_grays;
		public byte pixel_mode;
		public byte palette_mode;
		public IntPtr palette;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct FT_FaceRec
	{
		public long num_faces;
		public long face_index;
		public long face_flags;
		public long style_flags;
		public long num_glyphs;
		public IntPtr family_name;
		public IntPtr style_name;
		public int num_fixed_sizes;
		public IntPtr available_sizes;
		public int num_charmaps;
		public IntPtr charmaps;
		public IntPtr generic_data;
		public IntPtr generic_finalizer;
		public long bbox_xMin;
		public long bbox_yMin;
		public long bbox_xMax;
		public long bbox_yMax;
		public ushort units_per_EM;
		public short ascender;
		public short descender;
		public short height;
		public short max_advance_width;
		public short max_advance_height;
		public short underline_position;
		public short underline_thickness;
		/// <summary>
		/// Points at an FT_GlyphSlotRec, which FreeType reuses for each glyph loaded into this
		/// face.
		/// </summary>
		public IntPtr glyph;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct FT_GlyphSlotRec
	{
		public IntPtr library;
		public IntPtr face;
		public IntPtr next;
		public uint glyph_index;
		public IntPtr generic_data;
		public IntPtr generic_finalizer;
		// FT_Glyph_Metrics: width, height, horiBearingX, horiBearingY, horiAdvance, vertBearingX,
		// vertBearingY, vertAdvance.
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
		public long[] metrics;
		public long linearHoriAdvance;
		public long linearVertAdvance;
		/// <summary>
		/// The pen advance of the loaded glyph, in 1/64 pixel units.
		/// </summary>
		public FT_Vector advance;
		public uint format;
		public FT_Bitmap bitmap;
		public int bitmap_left;
		public int bitmap_top;
	}
}
