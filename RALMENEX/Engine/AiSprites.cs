using System;

namespace RALMENEX.Engine
{
	// Персонажи, предметы, буквы и детали меню собственного набора, нарисованные под имена и размеры
	// встроенного набора. Каждый результат — lump изображения VGA (ширина, высота, точка привязки,
	// пиксели) в палитре генератора: шестнадцать лестниц по 16 оттенков от светлого к темному, индекс 0
	// прозрачен. Спрайты смотрят вправо и стоят на точке привязки посередине нижней строки.
	internal static class AiSprites
	{
		// Малый и крупный шрифт: буква AiFont на столбец уже ячейки, ширина по рисунку буквы.
		public static byte[] Glyph(int c, int w, int h, int color)
		{
			int iw = Math.Max(1, w - 1);
			var ink = AiFont.Render(c, iw, h);
			int width = ink != null ? Math.Max(1, Math.Min(w, AiFont.DesignWidth(c) * w / 5)) : Math.Max(1, w / 2);
			var data = new byte[width * h];
			for (int y = 0; ink != null && y < h; y++)
				for (int x = 0; x < width && x < iw; x++)
					if (ink[y * iw + x] != 0) data[y * width + x] = (byte)(color + y * 6 / h);
			return AiArt.Pack(width, h, 0, 0, data);
		}

		// Цифры табло одной ширины, с тенью на шаг вправо и вниз темным концом той же лестницы.
		public static byte[] HudGlyph(int c, int w, int h, int color)
		{
			int iw = Math.Max(1, w - 1), ih = Math.Max(1, h - 1);
			var ink = AiFont.Render(c, iw, ih);
			var data = new byte[w * h];
			for (int pass = 0; ink != null && pass < 2; pass++)
				for (int y = 0; y < ih; y++)
					for (int x = 0; x < iw; x++)
					{
						if (ink[y * iw + x] == 0) continue;
						if (pass == 0) data[(y + 1) * w + x + 1] = (byte)(color | 15);
						else data[y * w + x] = (byte)(color + y * 4 / ih);
					}
			return AiArt.Pack(w, h, 0, 0, data);
		}

		// Курсор-череп, ползунок громкости и рамка строки сохранения.
		public static byte[] MenuPiece(string name, int w, int h, byte[] palette, uint seed)
		{
			var c = new Canvas(w, h);
			var r = new AiArt.Rand(AiArt.Hash(name, seed));
			int metal = RampOf(palette, Grey), bone = RampOf(palette, Skin), red = RampOf(palette, Red);
			int tone = r.Below(3);
			switch (name)
			{
			case "M_SKULL1":
			case "M_SKULL2":
				c.Disc(w / 2.0, h * 0.42, w * 0.42, h * 0.4, bone, 1);
				c.Box(w * 0.28, h * 0.6, w * 0.72, h - 1, bone, 3);
				// Второй кадр зажигает глаза: меню чередует оба.
				bool lit = name == "M_SKULL2";
				c.Disc(w * 0.32, h * 0.42, w * 0.1, h * 0.1, lit ? red : metal, lit ? 0 : 12);
				c.Disc(w * 0.68, h * 0.42, w * 0.1, h * 0.1, lit ? red : metal, lit ? 0 : 12);
				for (int x = (int)(w * 0.32); x < w * 0.7; x += 2) c.Set(x, (int)(h * 0.8), bone, 12);
				c.Outline();
				break;
			case "M_THERML":
			case "M_THERMR":
				c.Box(0, 0, w - 1, h - 1, metal, 2 + tone);
				c.Outline();
				break;
			case "M_THERMM":
				c.Box(0, h * 0.3, w - 1, h * 0.7, metal, 7 + tone);
				c.Box(w / 2, h * 0.3, w / 2, h * 0.7, metal, 11);
				break;
			case "M_THERMO":
				c.Box(0, 0, w - 1, h - 1, red, 1);
				c.Outline();
				break;
			default:
				// M_LSLEFT, M_LSCNTR, M_LSRGHT: темное поле строки в светлой рамке, кусками по ширине.
				c.Box(0, 0, w - 1, h - 1, metal, 12);
				c.Box(0, 0, w - 1, 1, metal, 2 + tone);
				c.Box(0, h - 2, w - 1, h - 1, metal, 5 + tone);
				if (name == "M_LSLEFT") c.Box(0, 0, 1, h - 1, metal, 3 + tone);
				if (name == "M_LSRGHT") c.Box(w - 2, 0, w - 1, h - 1, metal, 5 + tone);
				break;
			}
			return AiArt.Pack(w, h, 0, 0, c.P);
		}

		// Кадр спрайта: чудовище рисуется по своей позе из таблицы Actors (буква кадра ищется в метках
		// анимации), все остальное — предмет, снаряд или вспышка того же облика во всех кадрах.
		public static byte[] Sprite(string prefix, int frame, int w, int h, byte[] palette, uint seed)
		{
			var c = new Canvas(w, h);
			uint hash = AiArt.Hash(prefix, seed);
			if (prefix.StartsWith("LTN", StringComparison.Ordinal))
			{
				// Молния висит от верха неба и рисуется от левого верхнего угла.
				Bolt(c, frame, RampOf(palette, Blue), hash);
				return AiArt.Pack(w, h, 0, 0, c.P);
			}
			int actor = ActorOf(prefix);
			if (actor >= 0) Monster(c, actor, frame, palette, hash);
			else Thing(c, prefix, frame, palette, hash);
			c.Outline();
			return AiArt.Pack(w, h, w / 2, h - 1, c.P);
		}

		// Цвета 0xRRGGBB, по которым выбираются лестницы палитры.
		private const int Skin = 0xFCD0B0, Brown = 0xC88048, Grey = 0x848484, Light = 0xECECEC, Tan = 0xC0A890,
			DarkBrown = 0xA08464, Yellow = 0xFCFC78, Red = 0xFC1010, Blue = 0xE8E8FC, Orange = 0xFCA028,
			Gold = 0xFCC830, Magenta = 0xFC00F0, DarkRed = 0xA04838, Blood = 0x782020;

		// По чудовищу в порядке Actors.Names: облик (0 на ногах, 1 парит, 2 на лапах, 3 рыба, 4 бочка),
		// цвет тела и цвет головы или глаз. Игрок (последний) красится лестницей 112..127, которую
		// рисование перекрашивает в цвет игрока.
		private static readonly int[] Kinds = { 0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 2, 2, 0, 0, 0, 3, 4, 0, 0 };
		private static readonly int[] Bodies = { Skin, Brown, Tan, Grey, DarkBrown, DarkRed, Magenta, Tan, Red, Light,
			Brown, Skin, Skin, Tan, Light, Gold, Blue, Grey, Grey, -1 };
		private static readonly int[] Heads = { Blood, Orange, Skin, Skin, Grey, Skin, Skin, Brown, Blue, Orange,
			Red, Grey, DarkBrown, Grey, DarkBrown, DarkRed, Light, Gold, Yellow, Skin };
		private static readonly int[] ThingColours = { Grey, Brown, Yellow, Red, Blue, Orange, Gold, Magenta, Tan };

		private static int ActorOf(string prefix)
		{
			Actors.Load();
			for (int i = 0; i < Actors.TypeCount && i < Kinds.Length; i++)
				if (string.Equals(Actors.Sprite[i], prefix, StringComparison.OrdinalIgnoreCase)) return i;
			return -1;
		}

		// Начало 16-шаговой лестницы, чей светлый тон ближе всего к цвету 0xRRGGBB.
		private static int RampOf(byte[] pal, int rgb)
		{
			int best = 16, fit = int.MaxValue;
			for (int ramp = 16; ramp < 256; ramp += 16)
			{
				int o = (ramp + 4) * 3;
				int dr = pal[o] * 4 - (rgb >> 16), dg = pal[o + 1] * 4 - (rgb >> 8 & 255), db = pal[o + 2] * 4 - (rgb & 255);
				int d = dr * dr * 3 + dg * dg * 5 + db * db * 2;
				if (d < fit) { fit = d; best = ramp; }
			}
			return best;
		}

		// Метка, в которой встречается буква кадра (ходьба раньше стойки), и место буквы в ней, 0..1.
		private static readonly int[] LabelOrder = { Actors.LblSee, Actors.LblSpawn, Actors.LblWait, Actors.LblPain,
			Actors.LblMelee, Actors.LblMissile, Actors.LblDeath, Actors.LblSlop, Actors.LblDead, Actors.LblMess };

		private static int LabelOf(int actor, int frame, out double at)
		{
			char letter = (char)('A' + frame);
			foreach (int label in LabelOrder)
			{
				string anim = Actors.Anim[actor][label] ?? "";
				int first = anim.IndexOf(letter);
				if (first < 0) continue;
				at = (first + anim.LastIndexOf(letter) + 1) / 2.0 / anim.Length;
				return label;
			}
			at = 0;
			return Actors.LblSpawn;
		}

		private static void Monster(Canvas c, int actor, int frame, byte[] pal, uint hash)
		{
			double at;
			int label = LabelOf(actor, frame, out at);
			int body = Bodies[actor] < 0 ? 112 : RampOf(pal, Bodies[actor]);
			int head = RampOf(pal, Heads[actor]);
			int blood = RampOf(pal, Blood), flash = RampOf(pal, Yellow);
			int w = c.W, h = c.H;
			if (label == Actors.LblDead || label == Actors.LblMess)
			{
				// Останки: тело лежит у ног в луже, разорванное — еще и кусками вокруг.
				c.Disc(w / 2.0, h - 1 - h * 0.06, w * 0.42, Math.Max(1, h * 0.08), body, 4);
				c.Disc(w * 0.6, h - 1, w * 0.3, Math.Max(1, h * 0.05), blood, 3);
				var r = new AiArt.Rand(hash);
				for (int k = 0; label == Actors.LblMess && k < 5; k++)
					c.Disc(r.Below(w), h - 1 - r.Below(Math.Max(1, h / 5)), 1.2, 1.2, k % 2 == 0 ? blood : body, 2);
				return;
			}
			// Умирающий оседает к земле, раненый отшатывается назад, нападающий выносит руку вперед.
			double fall = label == Actors.LblDeath || label == Actors.LblSlop ? at : 0;
			bool attack = label == Actors.LblMelee || label == Actors.LblMissile;
			int phase = label == Actors.LblSee ? (int)(at * 4) : 0;
			double swing = phase == 1 ? 1 : phase == 3 ? -1 : 0;
			double lean = label == Actors.LblPain ? -w * 0.08 : -w * 0.25 * fall;
			double cx = w / 2.0, foot = h - 1;
			switch (Kinds[actor])
			{
			case 1:
			{
				double rr = Math.Min(w, h) * 0.42 * (1 - fall * 0.6);
				double cy = h * 0.45 + (phase & 1) + fall * h * 0.3;
				c.Disc(cx + lean, cy, rr, rr, body, 2);
				c.Disc(cx + lean + rr * 0.35, cy - rr * 0.25, rr * 0.22, rr * 0.22, head, 0);
				c.Disc(cx + lean + rr * 0.3, cy + rr * 0.45, rr * 0.35, attack ? rr * 0.3 : rr * 0.1, blood, 10);
				break;
			}
			case 2:
			{
				double top = foot - (h - 1) * (1 - fall * 0.6);
				double by = top + (foot - top) * 0.4, rx = w * 0.32, ry = (foot - top) * 0.22;
				for (int k = 0; k < 4; k++)
				{
					double lx = cx + (k - 1.5) * rx * 0.6;
					double step = (k & 1) == 0 ? swing : -swing;
					c.Line(lx, by, lx + (k < 2 ? -rx * 0.5 : rx * 0.5) + step * w * 0.05, foot, Math.Max(1, h * 0.05), head, 5);
				}
				c.Disc(cx, by, rx, ry, body, 2);
				c.Box(cx + rx * 0.6, by - ry * 0.2, cx + rx * 1.1, by + ry * 0.3, head, attack ? 0 : 4);
				break;
			}
			case 3:
			{
				double cy = h * 0.5 + (phase & 1) * 0.5 + fall * h * 0.3;
				c.Line(cx - w * 0.3, cy, cx - w * 0.48, cy - h * 0.3 * (1 - fall), Math.Max(1, h * 0.15), body, 5);
				c.Line(cx - w * 0.3, cy, cx - w * 0.48, cy + h * 0.3 * (1 - fall), Math.Max(1, h * 0.15), body, 5);
				c.Disc(cx, cy, w * 0.32, h * 0.33 * (1 - fall * 0.5), body, 2);
				c.Set((int)(cx + w * 0.18), (int)(cy - h * 0.1), head, 0);
				break;
			}
			case 4:
				if (fall > 0)
				{
					// Бочка взрывается: огненный шар растет и темнеет.
					double rr = Math.Min(w, h) * (0.25 + 0.25 * fall);
					c.Disc(cx, foot - rr, rr, rr, RampOf(pal, Orange), (int)(fall * 6));
					c.Disc(cx, foot - rr, rr * 0.5, rr * 0.5, flash, 0);
					break;
				}
				c.Box(cx - w * 0.35, h * 0.15, cx + w * 0.35, foot, body, 2);
				c.Box(cx - w * 0.35, h * 0.4, cx + w * 0.35, h * 0.45, body, 9);
				c.Box(cx - w * 0.35, h * 0.7, cx + w * 0.35, h * 0.75, body, 9);
				c.Disc(cx, h * 0.15, w * 0.3, Math.Max(1, h * 0.08), head, frame & 1);
				break;
			default:
			{
				double fh = (h - 1) * (1 - fall * 0.75);
				double hip = foot - fh * 0.42, neck = foot - fh * 0.78;
				double half = Math.Max(1.5, Math.Min(w * 0.22, fh * 0.16));
				double stride = swing * w * 0.14;
				c.Line(cx + lean * 0.2 - half * 0.4, hip, cx - half * 0.5 - stride, foot, half * 0.7, body, 5);
				c.Line(cx + lean * 0.2 + half * 0.4, hip, cx + half * 0.5 + stride, foot, half * 0.7, body, 3);
				c.Box(cx + lean - half, neck, cx + lean * 0.5 + half, hip + 1, body, 2);
				double armY = neck + fh * 0.1;
				if (attack)
				{
					double hand = Math.Min(w - 2, cx + lean + w * 0.45);
					c.Line(cx + lean, armY, hand, armY, half * 0.6, body, 1);
					if (at > 0.5) c.Disc(hand, armY, 1.5, 1.5, flash, 0);
				}
				else c.Line(cx + lean, armY, cx + lean + stride * 0.5 + half * 0.3, hip, half * 0.6, body, 4);
				double hr = Math.Max(1.5, fh * 0.12);
				double hx = cx + lean * 1.2 + half * 0.2, hy = neck - hr * 0.9;
				c.Disc(hx, hy, hr, hr, head, 1);
				c.Set((int)(hx + hr * 0.5), (int)(hy - hr * 0.2), label == Actors.LblPain ? flash : blood, 0);
				break;
			}
			}
			if (fall > 0) c.Disc(cx, foot, w * 0.3 * fall, Math.Max(1, h * 0.04), blood, 6);
		}

		// Предметы и снаряды: облик и цвет выбирает имя, кадр лишь меняет свечение и размер.
		private static void Thing(Canvas c, string prefix, int frame, byte[] pal, uint hash)
		{
			var r = new AiArt.Rand(hash);
			int w = c.W, h = c.H;
			double cx = w / 2.0, cy = h / 2.0;
			int ramp = RampOf(pal, ThingColours[r.Below(ThingColours.Length)]);
			int glow = frame % 4;
			if (prefix.StartsWith("KEY", StringComparison.Ordinal) && prefix.Length == 4)
			{
				// Ключи окрашены по последней букве: R, G, B.
				int tint = prefix[3] == 'R' ? Red : prefix[3] == 'G' ? 0x40FC40 : Blue;
				ramp = RampOf(pal, tint);
				c.Disc(w * 0.3, cy, w * 0.25, h * 0.3, ramp, glow);
				c.Box(w * 0.45, cy - h * 0.08, w - 1, cy + h * 0.08, ramp, 2);
				c.Box(w * 0.8, cy, w * 0.9, h - 1, ramp, 3);
				return;
			}
			if (w >= h * 2)
			{
				// Оружие: ствол, корпус и приклад.
				c.Box(w * 0.45, h * 0.25, w - 1, h * 0.5, RampOf(pal, Grey), 3);
				c.Box(w * 0.2, h * 0.2, w * 0.6, h * 0.65, ramp, 2);
				c.Box(0, h * 0.35, w * 0.25, h - 1, RampOf(pal, DarkBrown), 4);
				return;
			}
			switch (r.Below(4))
			{
			case 0:
				// Шар: пульсирует по кадрам.
				double rr = Math.Min(w, h) * 0.5 * (0.7 + 0.1 * glow);
				c.Disc(cx, cy, rr, rr, ramp, glow);
				c.Disc(cx - rr * 0.3, cy - rr * 0.3, rr * 0.3, rr * 0.3, ramp, 0);
				break;
			case 1:
				c.Box(1, h * 0.25, w - 2, h - 1, ramp, 2);
				c.Box(1, h * 0.55, w - 2, h * 0.65, ramp, 8 - glow);
				break;
			case 2:
				c.Box(cx - w * 0.25, h * 0.3, cx + w * 0.25, h - 1, ramp, 2);
				c.Disc(cx, h * 0.3, w * 0.25, h * 0.15, ramp, glow);
				break;
			default:
				c.Line(cx, 0, w - 1, cy, Math.Max(1, w * 0.2), ramp, glow);
				c.Line(w - 1, cy, cx, h - 1, Math.Max(1, w * 0.2), ramp, 4);
				c.Line(cx, h - 1, 0, cy, Math.Max(1, w * 0.2), ramp, 6);
				c.Line(0, cy, cx, 0, Math.Max(1, w * 0.2), ramp, 2);
				break;
			}
		}

		// Молния: ломаная сверху вниз, первый кадр ярче второго.
		private static void Bolt(Canvas c, int frame, int ramp, uint hash)
		{
			var r = new AiArt.Rand(hash);
			double x = c.W * 0.3;
			for (int y = 0; y < c.H; y += 6)
			{
				double nx = Math.Max(1, Math.Min(c.W - 2, x + r.Range(-4, 4)));
				c.Line(x, y, nx, y + 6, 2, ramp, frame == 0 ? 0 : 5);
				x = nx;
			}
		}

		// Холст в оттенках: пиксель — начало лестницы плюс номер оттенка, свет падает сверху слева.
		private sealed class Canvas
		{
			public readonly int W, H;
			public readonly byte[] P;

			public Canvas(int w, int h) { W = w; H = h; P = new byte[w * h]; }

			public void Set(int x, int y, int ramp, int shade)
			{
				if (x < 0 || y < 0 || x >= W || y >= H) return;
				if (shade < 0) shade = 0;
				if (shade > 12) shade = 12;
				// Нулевая лестница начинается прозрачным индексом 0, поэтому ее самый светлый тон — 1.
				P[y * W + x] = (byte)Math.Max(1, ramp + shade);
			}

			public void Disc(double cx, double cy, double rx, double ry, int ramp, int light)
			{
				rx = Math.Max(0.5, rx);
				ry = Math.Max(0.5, ry);
				for (int y = (int)Math.Floor(cy - ry); y <= (int)Math.Ceiling(cy + ry); y++)
					for (int x = (int)Math.Floor(cx - rx); x <= (int)Math.Ceiling(cx + rx); x++)
					{
						double nx = (x - cx) / rx, ny = (y - cy) / ry;
						if (nx * nx + ny * ny <= 1.05) Set(x, y, ramp, light + (int)(3 + 2 * nx + 3 * ny));
					}
			}

			public void Box(double x0, double y0, double x1, double y1, int ramp, int light)
			{
				int ax = (int)Math.Round(x0), ay = (int)Math.Round(y0), bx = (int)Math.Round(x1), by = (int)Math.Round(y1);
				for (int y = ay; y <= by; y++)
					for (int x = ax; x <= bx; x++)
						Set(x, y, ramp, light + (x - ax) * 2 / Math.Max(1, bx - ax) + (y - ay) * 3 / Math.Max(1, by - ay));
			}

			public void Line(double x0, double y0, double x1, double y1, double thick, int ramp, int light)
			{
				int steps = (int)Math.Max(Math.Abs(x1 - x0), Math.Abs(y1 - y0)) + 1;
				for (int i = 0; i <= steps; i++)
				{
					double t = (double)i / steps;
					Disc(x0 + (x1 - x0) * t, y0 + (y1 - y0) * t, thick / 2, thick / 2, ramp, light);
				}
			}

			// Край фигуры темнеет до тринадцатого оттенка своей лестницы.
			public void Outline()
			{
				var src = (byte[])P.Clone();
				for (int y = 0; y < H; y++)
					for (int x = 0; x < W; x++)
					{
						byte p = src[y * W + x];
						if (p == 0) continue;
						if (Empty(src, x - 1, y) || Empty(src, x + 1, y) || Empty(src, x, y - 1) || Empty(src, x, y + 1))
							P[y * W + x] = (byte)((p & 0xF0) | 13);
					}
			}

			private bool Empty(byte[] src, int x, int y)
			{
				return x < 0 || y < 0 || x >= W || y >= H || src[y * W + x] == 0;
			}
		}
	}
}
