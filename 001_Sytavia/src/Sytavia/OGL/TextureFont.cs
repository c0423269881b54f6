/*
 * Builds a bitmap font atlas with FreeType and draws strings with it as textured OpenGL quads. A
 * constructor loads a face from a file or from a stream's bytes. storeGlyphs then rasterizes
 * character codes 0–65535 into 256×256 images, starting a new texture plane whenever one fills,
 * and records each character's placement, size and advance in Descs. DrawText, TextLength and
 * GetFitChar read Descs and scale by height and AR, so SetAR and SetHeight must be called before
 * drawing when a two-argument constructor is used. The finalizer releases the face, the library
 * and any pinned font bytes.
 */
using System;
using System.IO;

using System.Runtime.InteropServices;

namespace Sytavia.OGL
{
	public class TextureFont
	{
		/// <summary>
		/// Gap in pixels left between glyphs and between rows in an atlas.
		/// </summary>
		protected const int GLYPHSPACE = 1;

		protected IntPtr library;
		protected IntPtr face;

		/// <summary>
		/// Each plane is a 256×256 image with one uint per pixel at index y * 256 + x.
		/// </summary>
		protected System.Collections.Generic.List<uint[]> ImagePlanes = new System.Collections.Generic.List<uint[]>();
		/// <summary>
		/// Textures[i] is uploaded from ImagePlanes[i], and a glyph description's plane field
		/// indexes this list.
		/// </summary>
		protected System.Collections.Generic.List<Texture> Textures = new System.Collections.Generic.List<Texture>();


		/// <summary>
		/// Texture coordinates and sizes are in atlas units of 1/256 per pixel, while ax and ay
		/// hold the advance divided by the pixel size.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		protected class GLYPHPOSDESC
		{
			public byte plane;
			public float ox;
			public float oy;
			public float sx;
			public float sy;
			public float ax;
			public float ay;
		}

		/// <summary>
		/// Indexed by UTF-16 code unit, and characters that map to the same glyph share one object
		/// from Descmap.
		/// </summary>
		protected GLYPHPOSDESC[] Descs;
		protected System.Collections.Generic.Dictionary<int, GLYPHPOSDESC> Descmap = new System.Collections.Generic.Dictionary<int, GLYPHPOSDESC>();

		/// <summary>
		/// Face height in atlas units; DrawText divides height by it to turn atlas units into
		/// screen units.
		/// </summary>
		protected float baseheight;
		protected float texelsize;
		protected float AR; //aspect ratio of the font
		protected float height; //this is the height of the font cell.

		protected bool loadedFromMemory; //if true then loaded from a stream.
		/// <summary>
		/// Keeps the stream's bytes at a fixed address while FreeType uses them.
		/// </summary>
		System.Runtime.InteropServices.GCHandle fontpin; //handle for the pinned memory

		public TextureFont(string FontName, int pt) //Create from font name and pt size
		{
			Init(FontName, pt);
		}

		public TextureFont(string FontName, int pt, float aspectRatio, float height) //Create from font name and pt size
		{
			Init(FontName, pt);
			SetAR(aspectRatio);
			SetHeight(height);
		}

		public TextureFont(Stream s, int pt) // Create from stream
		{
			Init(s, pt);
			loadedFromMemory = true;
		}

		public TextureFont(Stream s, int pt, float aspectRatio, float height) // Create from stream
		{
			Init(s, pt);
			SetAR(aspectRatio);
			SetHeight(height);
			loadedFromMemory = true;
		}

		private void Init(System.IO.Stream s, int pt)
		{
			initFtLibrary();
			face = loadFaceFromMemory(s);
			storeGlyphs(pt);
		}


		/// <summary>
		/// Needs a stream with a known Length and reads from its current position until the array
		/// is full or Read returns 0.
		/// </summary>
		private IntPtr loadFaceFromMemory(System.IO.Stream s) //load face from memory
		{
			byte[] fontbytes = new byte[s.Length];
			int read = 0, n;
			while(read < fontbytes.Length && (n = s.Read(fontbytes, read, fontbytes.Length - read)) > 0)
				read += n;
			fontpin = GCHandle.Alloc(fontbytes, GCHandleType.Pinned);
			FreeTypeLibrary.FT_New_Memory_Face(library, fontpin.AddrOfPinnedObject(), (int)s.Length, 0, out face);

			return face;
		}

		public void Init(string fn, int pts) // Init an FTFONT from a fontname for the specified point size...
		{
			initFtLibrary();
			face = loadFaceFromFile(fn);
			storeGlyphs(pts);
		}

		private void storeGlyphs(int pts)
		{
			// A width of 0 makes FreeType use the height for both, so pts acts as a pixel height.
			int err = FreeTypeLibrary.FT_Set_Pixel_Sizes(face, 0, (UInt32)pts);
			if(err != 0)
			{
				throw(new Exception("FTFONT::FTFONT cannot adjust pixel sizes."));
			}

			Descs = new GLYPHPOSDESC[65536];

			uint px = 1;
			uint py = 1;

			// Many codes map to the same glyph index, often the missing-glyph index, and this
			// keeps each index from being loaded more than once.
			var added = new System.Collections.Generic.Dictionary<int, bool>();

			uint[] image = new uint[65536];

			ImagePlanes.Add(image);

			int plane = 0;
			int maxsy = 0;

			FT_FaceRec fac = (FT_FaceRec)Marshal.PtrToStructure(face, typeof(FT_FaceRec));
			// Example: fac.height 2400, units_per_EM 2048 and pts 16 give (int)18.75 = 18.
			int ascent = (int)((double)fac.height * (double)pts / fac.units_per_EM);

			float rdiv = 1.0f / 256.0f;

			baseheight = ascent * rdiv;
			texelsize = 1.0f / 256.0f;

			// rasterize each glyph
			for(int c = 0; c < 65536; c++)
			{
				int glyph_index = FreeTypeLibrary.FT_Get_Char_Index(face, (uint)c);

				if(!added.ContainsKey(glyph_index))
				{
					added[glyph_index] = false;
				}


				if(!added[glyph_index])
				{
					err = FreeTypeLibrary.FT_Load_Glyph(face, (uint)glyph_index, 0);
					if(err != 0)
					{
						throw(new Exception("FTFONT::FTFONT could not create textures"));
					}

					fac = (FT_FaceRec)Marshal.PtrToStructure(face, typeof(FT_FaceRec));
					added[glyph_index] = true;

					FT_GlyphSlotRec fr = new FT_GlyphSlotRec();
					fr = (FT_GlyphSlotRec)Marshal.PtrToStructure(fac.glyph, typeof(FT_GlyphSlotRec));
					// A slot whose format is 0 is not rendered and keeps an all-zero description,
					// so it draws nothing and does not advance.
					if(fr.format != 0)
					{
						err = FreeTypeLibrary.FT_Render_Glyph(fac.glyph, FT_Render_Mode.FT_RENDER_MODE_NORMAL);

						fr = (FT_GlyphSlotRec)Marshal.PtrToStructure(fac.glyph, typeof(FT_GlyphSlotRec));

						FT_Bitmap b = fr.bitmap;

						// get bitmap width and height
						int sx = b.width;
						int sy = b.rows;

						// create dummy space for this glyph
						int maty = ascent - fr.bitmap_top;

						if(maxsy < sy + maty) maxsy = sy + maty;

						// Row wrap: px 240 and sx 20 give 261 > 255, so px returns to 1 and py
						// moves down by the tallest glyph of the finished row.
						if(px + sx + GLYPHSPACE > 255)
						{
							px = 1;
							py += (uint)(maxsy + GLYPHSPACE);
							maxsy = 0;
						}

						// When the plane is full, the current image is uploaded as a texture and a
						// fresh one is started; the last plane is uploaded after the loop.
						if(py + sy + maty + GLYPHSPACE > 255)
						{
							Texture t = new Texture(image, 256, 256);
							t.SetTexParami((int)GLenum.GL_TEXTURE_MIN_FILTER, (int)GLenum.GL_LINEAR);
							t.SetTexParami((int)GLenum.GL_TEXTURE_MAG_FILTER, (int)GLenum.GL_LINEAR);

							Textures.Add(t);
							image = new uint[65536];
							ImagePlanes.Add(image);
							plane += 1;
							px = 1;
							py = 1;
						}

						if(!Descmap.ContainsKey(glyph_index))
						{
							Descmap[glyph_index] = new GLYPHPOSDESC();
						}

						GLYPHPOSDESC desc = Descmap[glyph_index];

						// set position and size
						desc.plane = (byte)plane;
						desc.ox = px * rdiv;
						desc.oy = py * rdiv;
						desc.sx = sx * rdiv;
						desc.sy = (sy + maty) * rdiv;
						// also store advance
						desc.ax = (fr.advance.x >> 6) / (float)pts;
						desc.ay = (fr.advance.y >> 6) / (float)pts;

						//copy the bitmap

						byte[] bytes = new byte[sx * sy];

						//move the bitmapdata.

						if(b.buffer != System.IntPtr.Zero)
						{
							Marshal.Copy(b.buffer, bytes, 0, sx * sy);

							// Writes the 8-bit coverage value into all four bytes of the pixel and
							// clamps coordinates to the image.
							for(int x = 0; x < sx; x++)
							{
								for(int y = 0; y < sy; y++)
								{
									byte color = bytes[y * sx + x];
									int yy = (int)(py + y + maty);
									int xx = (int)(px + x);
									if(yy < 0) yy = 0;
									else if(yy > 255) yy = 255;
									if(xx < 0) xx = 0;
									else if(xx > 255) xx = 255;
									image[yy * 256 + xx] = ((uint)color << 24) | ((uint)color << 16) | ((uint)color << 8) | color;
								}
							}
						}

						px += (uint)(sx + GLYPHSPACE);

					}
				}

				// Every code, rendered or not, gets a description here, so each Descs slot is
				// filled.
				if(!Descmap.ContainsKey(glyph_index))
				{
					Descmap[glyph_index] = new GLYPHPOSDESC();
				}

				Descs[c] = Descmap[glyph_index];
			}

			// Uploads the final, partly filled plane.
			Texture t2 = new Texture(image, 256, 256);

			Textures.Add(t2);
		}

		private IntPtr loadFaceFromFile(string fn)
		{
			int err = FreeTypeLibrary.FT_New_Face(library, fn, 0, out face);

			if(err == FreeTypeLibrary.FT_Err_Unknown_File_Format)
				throw(new Exception("FTFONT::FTFONT font format not supported."));
			else if(err == FreeTypeLibrary.FT_Err_Cannot_Open_Resource)
				throw(new Exception("FTFONT::FTFONT file not found."));
			else if(err != 0)
				throw(new Exception("FTFONT::FTFONT cannot load font."));

			return face;
		}

		private void initFtLibrary()
		{
			int err = FreeTypeLibrary.FT_Init_FreeType(out library);
			if(err != 0)
				throw(new Exception("FTFONT::FTFONT could not initialize FreeType library!"));

		}

		/// <summary>
		/// Throws when i is not below the plane count.
		/// </summary>
		public void BindPlane(int i)
		{
			if(Textures.Count > i)
				Textures[i].Bind();
			else
				throw (new Exception("No texture available."));
		}

		public Texture GetPlane(int i)
		{
			if(Textures.Count > i)
				return Textures[i];
			else
				throw (new Exception("No texture available."));
		}

		public void DrawText(float x, float y, string Text)//simplified overload
		{
			float len; //A redundant variable

			DrawText(x, y, Text, out len);

		}

		/// <summary>
		/// Ends and restarts GL_QUADS only when the plane changes, since a texture cannot be bound
		/// between glBegin and glEnd; len returns the horizontal distance advanced.
		/// </summary>
		public void DrawText(float x, float y, string Text, out float len)
		{
			if(Text == null)
			{
				len = 0;
				return;
			}
			float basex = x;
			float basey = y;

			// -1 matches no plane, so the first drawn character always binds its texture.
			int curPlane = -1;

			OpenGLLibrary.glBegin((uint)GLenum.GL_QUADS);
			// Example: with height 32, baseheight 0.0625 (16 px) and AR 1, ScaleX = ScaleY = 512,
			// so a 16-pixel glyph (0.0625) becomes 32 units tall.
			float ScaleX = height / (baseheight * AR);
			float ScaleY = height / (baseheight);

			for(int cn = 0; cn < Text.Length; cn++)
			{
				char c = Text[cn];

				GLYPHPOSDESC d = Descs[c % 65536];
				byte plane;

				if(d == null) continue;

				plane = d.plane;

				if(plane != curPlane)
				{
					OpenGLLibrary.glEnd();
					curPlane = (int)plane;
					BindPlane(curPlane);
					OpenGLLibrary.glBegin((uint)GLenum.GL_QUADS);
				}

				float sx = d.sx;
				float ssx = d.sx * ScaleX;
				float ssy = d.sy * ScaleY;


				OpenGLLibrary.glTexCoord2f(d.ox, d.oy);
				OpenGLLibrary.glVertex2f(basex, basey);
				OpenGLLibrary.glTexCoord2f(d.ox, d.oy + d.sy);
				OpenGLLibrary.glVertex2f(basex, basey + ssy);
				OpenGLLibrary.glTexCoord2f(d.ox + sx, d.oy + d.sy);
				OpenGLLibrary.glVertex2f(basex + ssx, basey + ssy);
				OpenGLLibrary.glTexCoord2f(d.ox + sx, d.oy);
				OpenGLLibrary.glVertex2f(basex + ssx, basey);

				// Example: an 8-pixel advance at pts 16 stores ax 0.5, which becomes 16 units with
				// height 32 and AR 1.
				basex += d.ax * height / AR;
				basey += d.ay * height / AR;
			}

			OpenGLLibrary.glEnd();

			len = basex - x;
		}

		/// <summary>
		/// Example: with advances of 10 and l = 25, the sums are 10, 20 and 30, so it returns 3
		/// because the character that crosses l is counted.
		/// </summary>
		public int GetFitChar(string Text, float l)
		{
			float basex = 0;
			int n = 0;

			while(n < Text.Length && Text[n] != 0 && basex < l)
			{
				GLYPHPOSDESC d = Descs[Text[n]];
				if(d != null)
				{
					basex += d.ax * height / AR;
				}
				n++;
			}

			return n;
		}

		/// <summary>
		/// Uses the same scaling as DrawText, so it equals the len that DrawText reports for the
		/// same text.
		/// </summary>
		public float TextLength(string Text)
		{
			float basex = 0;

			for(int cn = 0; cn < Text.Length; cn++)
			{
				char c = Text[cn];

				GLYPHPOSDESC d = Descs[(ushort)c];

				if(d == null) continue;

				basex += d.ax * height / AR;
			}

			return basex;
		}

		/// <summary>
		/// AR divides both the x scale and the advance, so it must be nonzero before drawing.
		/// </summary>
		public void SetAR(float x)
		{
			AR = x;
		}

		public float GetAR()
		{
			return AR;
		}



		public void SetHeight(float h)
		{
			height = h;
		}

		public float GetHeight()
		{
			return height;
		}


		//Destructor
		~TextureFont()
		{
			// FT_Done_Face runs before the pin is freed, because a face loaded from a stream still
			// reads the pinned bytes.
			FreeTypeLibrary.FT_Done_Face(face);
			// Runs after FT_Done_Face; FT_Done_FreeType also discards any faces the library still
			// owns.
			FreeTypeLibrary.FT_Done_FreeType(library);
			// A font loaded from a file never pins a buffer, so IsAllocated is false there.
			if(fontpin.IsAllocated)
				fontpin.Free(); //gcHandle of fontpinning

		}
	}
}
