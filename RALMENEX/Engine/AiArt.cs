/*
 * Generates seed-driven palette data and images as arrays of palette indices, deterministic for a
 * given seed. Palette fills 256 RGB triples with 6-bit components arranged as sixteen 16-entry
 * ramps. ColorMap, MixMap, Sky and Backdrop compute 8-bit colours and turn them back into indices
 * through a Nearest lookup cube. Wall and Stone skip that lookup and write ramp base plus clamped
 * shade directly. Each image ends in Pack, and each generator seeds its own Rand from Hash of a
 * name or tag plus the seed.
 */
using System;

namespace RALMENEX.Engine
{
	// Детерминированная текстурная студия для рабочих комплектов. Она дополняет AiSprites: спрайты рисуют
	// персонажей и предметы, а эти процедуры готовят общую палитру, стандартные цветовые карты, задники,
	// небо и настоящие flat-текстуры, которыми заполняется любой производный WAD.
	internal static class AiArt
	{
		/// <summary>
		/// FNV-1a over the string's UTF-16 code units, with the seed XORed into the offset basis; a
		/// null string hashes like an empty one.
		/// </summary>
		public static uint Hash(string text, uint seed)
		{
			uint h = 2166136261u ^ seed;
			for (int i = 0; text != null && i < text.Length; i++)
			{
				h ^= text[i];
				h *= 16777619u;
			}
			// A zero hash is returned as 1, so the result is never zero.
			return h != 0 ? h : 1u;
		}

		/// <summary>
		/// Fills the 16 entries of one ramp from the base colour toward the dark colour along t =
		/// i*i/15, so early steps stay near the base. For example, with base red 40 and dark red
		/// 14, entry 8 gets t = 4 and red = 40 + (-26*4)/15 = 34.
		/// </summary>
		private static void Ramp(byte[] pal, int block, int br, int bg, int bb, int dr, int dg, int db)
		{
			for (int i = 0; i < 16; i++)
			{
				int o = (block * 16 + i) * 3;
				int t = i * i / 15;
				if (t > 15) t = 15;
				pal[o] = (byte)(br + (dr - br) * t / 15);
				pal[o + 1] = (byte)(bg + (dg - bg) * t / 15);
				pal[o + 2] = (byte)(bb + (db - bb) * t / 15);
			}
		}

		// Палитра из шестнадцати 16-шаговых лестниц: от светлого края к темному.
		public static byte[] Palette(uint seed)
		{
			// 256 RGB triples with components in 0..63; the readers in this class multiply by 4 to
			// reach 0..255. Index 0 stays black.
			var p = new byte[768];
			var r = new Rand(seed);
			// Оттенок сдвигает только красную составляющую зеленой лестницы.
			int hue = r.Range(-3, 3);
			// Первая лестница — темный полутон от черного.
			for (int i = 1; i < 16; i++)
			{
				// Entry i of ramp 0 gets red 2i, green 2i-1 and blue i, ending at (30, 29, 15) for
				// i = 15.
				int g = i * 2;
				p[i * 3] = (byte)g;
				p[i * 3 + 1] = (byte)Math.Max(0, g - 1);
				p[i * 3 + 2] = (byte)Math.Max(0, g / 2);
			}
			Ramp(p, 1, 40, 18, 14, 14, 4, 4);
			Ramp(p, 2, 30, 8, 8, 6, 2, 2);
			Ramp(p, 3, 63, 52, 44, 30, 20, 16);
			Ramp(p, 4, 50, 32, 18, 18, 10, 6);
			Ramp(p, 5, 59, 59, 59, 34, 34, 34);
			Ramp(p, 6, 33, 33, 33, 6, 6, 6);
			// Range is inclusive at both ends, so this ramp's base red falls between 27 and 33.
			Ramp(p, 7, 30 + hue, 63, 28, 4, 18, 4);
			Ramp(p, 8, 48, 42, 36, 20, 17, 14);
			Ramp(p, 9, 40, 33, 25, 12, 9, 7);
			Ramp(p, 10, 63, 63, 30, 34, 28, 8);
			Ramp(p, 11, 63, 4, 4, 24, 0, 0);
			Ramp(p, 12, 58, 58, 63, 0, 0, 50);
			Ramp(p, 13, 63, 40, 10, 30, 14, 2);
			Ramp(p, 14, 63, 50, 12, 28, 20, 4);
			Ramp(p, 15, 63, 0, 60, 24, 0, 24);
			return p;
		}

		// COLORMAP: норма, пять ступеней затемнения, два ночных ряда и четыре синих глубинных уровня.
		public static byte[] ColorMap(byte[] pal)
		{
			// Twelve rows of 256 indices, where row n maps every palette index to its shaded
			// replacement.
			var map = new byte[12 * 256];
			var near = new Nearest(pal);
			// Row 0 is the identity, so unshaded pixels keep their index.
			for (int i = 0; i < 256; i++) map[i] = (byte)i;
			int[] bright = { 85, 68, 52, 38, 25 };
			for (int row = 1; row <= 5; row++) Remap(map, row, pal, near, bright[row - 1], 100, 100, 100);
			Remap(map, 6, pal, near, 55, 85, 90, 115);
			Remap(map, 7, pal, near, 60, 85, 90, 115);
			for (int depth = 0; depth < 4; depth++)
				Remap(map, 8 + depth, pal, near, 80 - depth * 14, 70, 95, 150 + depth * 20);
			return map;
		}

		/// <summary>
		/// Each entry is scaled to 8 bits, then by percent, then by the channel scale; Get clamps
		/// the result. White (63,63,63) in row 8 gives 201, then (140, 190, 255) after red 70,
		/// green 95 and a blue 150 that overflows to 301 and clamps.
		/// </summary>
		private static void Remap(byte[] map, int row, byte[] palette, Nearest near, int percent, int rScale, int gScale, int bScale)
		{
			for (int c = 0; c < 256; c++)
				map[row * 256 + c] = near.Get(palette[c * 3] * 4 * percent / 100 * rScale / 100,
					palette[c * 3 + 1] * 4 * percent / 100 * gScale / 100,
					palette[c * 3 + 2] * 4 * percent / 100 * bScale / 100);
		}

		// Таблица половинной прозрачности: смесь каждой пары цветов палитры.
		public static byte[] MixMap(byte[] pal)
		{
			var map = new byte[64 * 1024];
			var near = new Nearest(pal);
			for (int a = 0; a < 256; a++)
			{
				// Entry [a,b] is the nearest colour to the channel average in 8-bit terms: (63 +
				// 1) * 2 = 128. The table is symmetric in a and b.
				int row = a << 8;
				for (int b = 0; b < 256; b++)
					map[row + b] = near.Get((pal[a * 3] + pal[b * 3]) * 2,
						(pal[a * 3 + 1] + pal[b * 3 + 1]) * 2,
						(pal[a * 3 + 2] + pal[b * 3 + 2]) * 2);
			}
			return map;
		}

		/// <summary>
		/// Output layout is width and height as unsigned 16-bit, two signed 16-bit offsets, then
		/// w*h row-major pixel bytes. BitConverter writes in machine byte order.
		/// </summary>
		public static byte[] Pack(int w, int h, int sx, int sy, byte[] pixels)
		{
			var d = new byte[8 + w * h];
			BitConverter.GetBytes((ushort)w).CopyTo(d, 0);
			BitConverter.GetBytes((ushort)h).CopyTo(d, 2);
			BitConverter.GetBytes((short)sx).CopyTo(d, 4);
			BitConverter.GetBytes((short)sy).CopyTo(d, 6);
			// Extra pixels are dropped; a short array leaves the remaining bytes zero.
			Buffer.BlockCopy(pixels, 0, d, 8, Math.Min(pixels.Length, w * h));
			return d;
		}

		public enum WallKind { Brick, Stone, Metal, Panel, Door, Exit, Water, Trap }

		/// <summary>
		/// Matched case-insensitively and in order, so the first rule wins: "swexit" is Exit, not
		/// Panel, and a null name is Brick.
		/// </summary>
		public static WallKind KindOf(string name)
		{
			var n = (name ?? "").ToLowerInvariant();
			if (n.IndexOf("door", StringComparison.Ordinal) >= 0) return WallKind.Door;
			if (n.IndexOf("exit", StringComparison.Ordinal) >= 0) return WallKind.Exit;
			if (n.StartsWith("sw", StringComparison.Ordinal)) return WallKind.Panel;
			if (n.IndexOf("trap", StringComparison.Ordinal) >= 0) return WallKind.Trap;
			if (n.IndexOf("water", StringComparison.Ordinal) >= 0) return WallKind.Water;
			if (n.IndexOf("comp", StringComparison.Ordinal) >= 0) return WallKind.Metal;
			if (n.IndexOf("wall", StringComparison.Ordinal) >= 0) return WallKind.Stone;
			if (n.IndexOf("crate", StringComparison.Ordinal) >= 0) return WallKind.Panel;
			if (n.IndexOf("kvas", StringComparison.Ordinal) >= 0) return WallKind.Panel;
			return WallKind.Brick;
		}

		/// <summary>
		/// Each pixel is bottom + shade, with shade clamped to 0..15.
		/// </summary>
		public static byte[] Wall(string name, int w, int h, byte[] pal, uint seed)
		{
			var kind = KindOf(name);
			int bottom;
			switch (kind)
			{
			case WallKind.Door: bottom = 68; break;
			case WallKind.Exit: bottom = 178; break;
			case WallKind.Water: bottom = 196; break;
			case WallKind.Metal: bottom = 84; break;
			case WallKind.Panel: bottom = 212; break;
			case WallKind.Trap: bottom = 38; break;
			case WallKind.Stone: bottom = 132; break;
			default: bottom = 20; break;
			}
			// Seeding from the name keeps each texture stable while differing between names.
			var r = new Rand(Hash(name, seed));
			var data = new byte[w * h];
			for (int y = 0; y < h; y++)
			{
				for (int x = 0; x < w; x++)
				{
					int shade;
					switch (kind)
					{
					case WallKind.Brick:
						// Courses are 4 rows tall, and every other course is offset by 4 columns.
						// Row 3 and column 7 of each 8-wide brick are mortar.
						int tier = (y / 4 & 1) * 4, cell = (x + tier) % 8, row = y % 4;
						shade = row == 3 || cell == 7 ? 1 : 4 + (row == 0 ? 1 : 0) + r.Below(2);
						break;
					case WallKind.Stone:
						// The && binds tighter than ||, so vertical joints run every 8 columns
						// while horizontal joints appear only in even 8-column blocks.
						bool joint = x % 8 == 0 || y % 8 == 0 && (x / 8 & 1) == 0;
						shade = joint ? 2 : 4 + r.Below(3);
						break;
					case WallKind.Metal:
						// Four bolts sit 2 pixels in from each corner; the 1-pixel border takes
						// priority over them.
						bool bolt = (x == 2 || x == w - 3) && (y == 2 || y == h - 3);
						shade = x == 0 || y == 0 || x == w - 1 || y == h - 1 ? 1 : bolt ? 8 : 4;
						break;
					case WallKind.Panel:
						bool inset = x < 2 || y < 2 || x >= w - 2 || y >= h - 2;
						bool groove = x > 3 && x < w - 4 && y > 3 && y < h - 4;
						shade = inset ? 1 : groove ? 7 : 4;
						break;
					case WallKind.Door:
						// True only at x == w/2; seam is checked before slat, so at w = 16 column
						// 8 is dark.
						bool seam = Math.Abs(x - w / 2) <= 0;
						bool slat = x % 4 == 0;
						shade = seam ? 1 : slat ? 2 : 5;
						break;
					case WallKind.Exit:
						// For h = 16 the glow band is rows 6 through 9.
						bool glow = y > h / 3 && y < h * 2 / 3;
						shade = glow ? 10 : 3;
						break;
					case WallKind.Water:
						// The sine term gives shades 1 to 7, truncated toward zero, plus random 0
						// or 1.
						shade = (int)(4 + 3 * Math.Sin(x * 0.9 + y * 0.4)) + r.Below(2);
						break;
					// Trap textures arrive here; Brick has its own case above.
					default:
						bool chip = x % 6 == 0 || y % 6 == 0;
						shade = chip ? 1 : 5 + r.Below(2);
						break;
					}
					if (shade < 0) shade = 0;
					if (shade > 15) shade = 15;
					data[y * w + x] = (byte)(bottom + shade);
				}
			}
			return Pack(w, h, 0, 0, data);
		}

		public static byte[] Sky(byte[] pal, uint seed, int variant)
		{
			var near = new Nearest(pal);
			var r = new Rand(Hash("sky" + variant, seed));
			var data = new byte[256 * 256];
			var cells = Noise(r, 16, 16);
			var clouds = Noise(r, 64, 64);
			for (int y = 0; y < 256; y++)
				for (int x = 0; x < 256; x++)
				{
					int v1 = Sample(cells, 16, 16, x, y, 256);
					int v2 = Sample(clouds, 64, 64, x, y, 256);
					// band fades from 40 at the top to 1 at y = 255, which puts lum between 20 and
					// 122.
					int band = 40 - y * 40 / 256;
					int lum = 20 + v1 * 3 / 4 + v2 / 4 + band;
					int rr, gg, bb;
					if (variant == 2) { rr = lum / 2; gg = lum * 2 / 3; bb = lum; }
					else { rr = lum; gg = lum * 3 / 4; bb = lum / 2; }
					data[y * 256 + x] = near.Get(rr, gg, bb);
				}
			return Pack(256, 256, 0, 0, data);
		}

		private static int[] Noise(Rand rnd, int w, int h)
		{
			var d = new int[w * h];
			// Values are uniform in 0..63.
			for (int i = 0; i < d.Length; i++) d[i] = rnd.Below(64);
			return d;
		}

		// Непрерывное цилиндрическое чтение решетки снимает ступеньки плиточного небосвода.
		// Горизонтальная координата может проходить неотрицательный остаток больше ширины решетки.
		private static int Sample(int[] field, int fw, int fh, int x, int y, int size)
		{
			// Bilinear sampling with a fraction kept in 1/256 steps. For fw = 16, size = 256 and x
			// = 24, the cell is 1 and fx = 128, halfway between cells 1 and 2.
			int gx = x * fw / size;
			int gy = y * fh / size;
			int fx = (x * fw * 256 / size) & 255;
			int fy = (y * fh * 256 / size) & 255;
			// The modulo makes the last cell blend back into the first on both axes.
			int x0 = gx % fw, x1 = (gx + 1) % fw;
			int y0 = gy % fh, y1 = (gy + 1) % fh;
			int a = field[y0 * fw + x0], b = field[y0 * fw + x1];
			int c = field[y1 * fw + x0], d = field[y1 * fw + x1];
			int top = a + (b - a) * fx / 256;
			int bottom = c + (d - c) * fx / 256;
			return top + (bottom - top) * fy / 256;
		}

		// Заставки 320×200: шум с виньеткой, окрашенный по варианту в теплый, синий или красный тон.
		public static byte[] Backdrop(byte[] pal, uint seed, int variant)
		{
			var near = new Nearest(pal);
			var r = new Rand(Hash("backdrop" + variant, seed));
			var data = new byte[320 * 200];
			var field = Noise(r, 8, 8);
			for (int y = 0; y < 200; y++)
				for (int x = 0; x < 320; x++)
				{
					// Dividing both axes by 320 means y below 200 reaches only grid rows 0 through
					// 5.
					int fv = Sample(field, 8, 8, x, y, Math.Max(320, 200));
					int cx = (x - 160) * 200 / 160, cy = (y - 100) * 200 / 100;
					// The vignette is 100 at the centre, 34 at mid-edges and negative in corners.
					// Get clamps the resulting negative channels to black.
					int vig = 100 - (Math.Abs(cx) + Math.Abs(cy)) / 3;
					int lum = (10 + fv / 3) * vig / 100;
					int rr, gg, bb;
					switch (variant)
					{
					case 1: rr = lum / 2; gg = lum * 3 / 4; bb = lum; break;
					case 2: rr = lum; gg = lum / 2; bb = lum / 3; break;
					default: rr = lum; gg = lum * 3 / 4; bb = lum / 2; break;
					}
					data[y * 320 + x] = near.Get(rr, gg, bb);
				}
			return Pack(320, 200, 0, 0, data);
		}

		// Блок 120×100: рамка по краю, случайная рябь и темные выемки в одной 16-шаговой
		// ступени палитры.
		public static byte[] Stone(byte[] pal, uint seed, int variant)
		{
			var r = new Rand(Hash("stone" + variant, seed));
			var data = new byte[120 * 100];
			// 96 is the first entry of ramp 6, the grey ramp.
			int bottom = 96;
			for (int y = 0; y < 100; y++)
				for (int x = 0; x < 120; x++)
				{
					// The generator advances on every pixel, so the pattern depends only on
					// position and seed.
					int jitter = r.Below(3);
					bool seam = (x == 0 || y == 0 || x == 119 || y == 99);
					// Single dark pixels at columns and rows 5 and 25 modulo 30; the -3 there
					// usually clamps to shade 0.
					bool carve = (x % 30 == 5 || x % 30 == 25) && (y % 30 == 5 || y % 30 == 25);
					int bump = seam ? 2 : 0, hollow = carve ? -3 : 0;
					int shade = 1 + jitter + bump + hollow + variant;
					if (shade < 0) shade = 0;
					if (shade > 15) shade = 15;
					data[y * 120 + x] = (byte)(bottom + shade);
				}
			return Pack(120, 100, 0, 0, data);
		}

		internal struct Rand
		{
			private uint state;
			/// <summary>
			/// A zero seed is replaced by a fixed nonzero constant.
			/// </summary>
			public Rand(uint seed) { state = seed == 0 ? 0x9E3779B9u : seed; }

			public uint Next()
			{
				// Standard 32-bit linear congruential step; unchecked lets the multiply wrap
				// modulo 2^32.
				state = unchecked(state * 1664525u + 1013904223u);
				return state;
			}

			// Число берут старшие биты: младшие биты этого генератора повторяются с коротким периодом.
			public int Below(int n) { return n > 0 ? (int)(((ulong)Next() * (uint)n) >> 32) : 0; }
			/// <summary>
			/// Inclusive bounds: Range(-3, 3) is -3 + Below(7). When low &gt;= high it returns low
			/// without advancing the state.
			/// </summary>
			public int Range(int low, int high) { return low < high ? low + Below(high - low + 1) : low; }
		}

		// Куб 32×32×32 (5 бит на канал) предвычислен, чтобы не перебирать палитру на каждый пиксель.
		internal sealed class Nearest
		{
			/// <summary>
			/// Indexed as r5&lt;&lt;10 | g5&lt;&lt;5 | b5, where each component keeps its top 5 of
			/// 8 bits.
			/// </summary>
			private readonly byte[] cube = new byte[32 * 32 * 32];

			/// <summary>
			/// Each cell stores the nearest match for its low corner, rr*8 and so on, so buckets
			/// are 8 levels wide. Building costs 32768 × 255 comparisons, which is why generators
			/// create one instance per image.
			/// </summary>
			public Nearest(byte[] pal)
			{
				for (int rr = 0; rr < 32; rr++)
					for (int gg = 0; gg < 32; gg++)
						for (int bb = 0; bb < 32; bb++)
							cube[rr << 10 | gg << 5 | bb] = Find(pal, rr * 8, gg * 8, bb * 8);
			}

			private static byte Find(byte[] pal, int r, int g, int b)
			{
				int best = 0, fit = int.MaxValue;
				// Index 0 is transparent when drawn, so no picture colour maps to it.
				for (int c = 1; c < 256; c++)
				{
					int dr = pal[c * 3] * 4 - r, dg = pal[c * 3 + 1] * 4 - g, db = pal[c * 3 + 2] * 4 - b;
					// Squared distance weighted 3:5:2 for red, green and blue; strict < keeps the
					// lowest index on ties.
					int d = dr * dr * 3 + dg * dg * 5 + db * db * 2;
					if (d < fit) { fit = d; best = c; }
				}
				return (byte)best;
			}

			public byte Get(int r, int g, int b)
			{
				if (r < 0) r = 0;
				if (r > 255) r = 255;
				if (g < 0) g = 0;
				if (g > 255) g = 255;
				if (b < 0) b = 0;
				if (b > 255) b = 255;
				// Inputs are clamped, then shifted down by 3, so Get(140, 190, 255) reads cell
				// (17, 23, 31).
				return cube[r >> 3 << 10 | g >> 3 << 5 | b >> 3];
			}

			/// <summary>
			/// Returns the nearest index for a palette colour scaled by percent in 8-bit space.
			/// </summary>
			public byte Shade(byte[] pal, int index, int percent)
			{
				return Get(pal[index * 3] * 4 * percent / 100, pal[index * 3 + 1] * 4 * percent / 100, pal[index * 3 + 2] * 4 * percent / 100);
			}
		}
	}
}
