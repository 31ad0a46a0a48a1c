/*
 * Two standalone prototypes for the ProtoHost runner, each keeping all of its state in its own
 * fields. ProtoHost calls Init once and then Frame on every tick, and Frame both advances the
 * simulation and draws into the 320x200 VGA buffer. EscapadeDemo moves a 20x20 hero through a
 * 64x64 tile grid with pixel-stepped collision and a clamped camera. LandgenDemo fills a 128x128
 * height grid from gradient noise whose layer weights blend across the map, then maps each height
 * to a palette index and shifts that index by slope to suggest light.
 */
using System;
using RALMENEX.Engine;

// Живые прототипы по старым программам: всё состояние хранится в полях каждого класса.

namespace RALMENEX.Prototypes
{
	/// <summary>ESCAPADE: платформер на поле 64x64 тайлов, предок Doom2D.
	/// Герой с анимациями из HERO1.VGA: бег, прыжок, стрельба.</summary>
	internal sealed class EscapadeDemo : ProtoHost.Prototype
	{
		const int FieldW = 64, FieldH = 64, TileSize = 16, ViewW = 320, ViewH = 200;
		/// <summary>
		/// Row-major grid indexed y*FieldW+x, where 0 is empty, 1 is floor and 2 is wall; any
		/// nonzero value blocks movement.
		/// </summary>
		byte[] field;
		VgaImage tileBack, tileFloor, tileWall;
		VgaImage[] walk, fire;
		VgaImage standLeft, standRight;
		/// <summary>
		/// The hero position is the top-left pixel of a 20x20 collision box, and the velocities are
		/// in pixels per frame.
		/// </summary>
		int heroX, heroY, heroVX, heroVY;
		bool onGround;
		State state;
		/// <summary>
		/// animTimer counts game frames up to 6 and then advances animFrame, which indexes walk
		/// (wrapping) or fire (ending the state).
		/// </summary>
		int animFrame, animTimer;
		int camX, camY;
		bool facingRight = true;
		enum State { Stand, Go, Fire }

		public override string Id { get { return "escapade"; } }
		public override string Title { get { return "ESCAPADE — platformer"; } }
		public override string Source { get { return "oldprog/TC/PROGS/ESCAPADE"; } }
		public override string Description
		{
			get { return "Платформер 1995-го: поле 64x64, герой с анимациями, спрайты HERO1.VGA. Прямой предок Doom2D."; }
		}

		public override void Init()
		{
			// Either container may be null; the images it would supply stay null, and Frame skips
			// drawing them.
			VgaContainer.Container hero = ProtoHost.LoadAsset("HERO1.VGA");
			VgaContainer.Container tiles = ProtoHost.LoadAsset("TILE1.VGA");
			if (tiles != null)
			{
				VgaContainer.ApplyPalette(tiles);
				tileBack = tiles.Get("back0a");
				tileFloor = tiles.Get("tile1a");
				tileWall = tiles.Get("tile2a");
			}
			if (hero != null)
			{
				standLeft = hero.Get("stL");
				standRight = hero.Get("stR");
				walk = new VgaImage[] { hero.Get("go1R"), hero.Get("go3R"), hero.Get("go4R"), hero.Get("go3R") };
				fire = new VgaImage[] { hero.Get("fi1R"), hero.Get("fi2R") };
			}
			BuildField();
			ResetHero();
		}

		// Поле: пустое небо сверху, земля внизу, уступы и стена в виде примитивов.
		void BuildField()
		{
			field = new byte[FieldW * FieldH];
			for (int y = 0; y < FieldH; y++)
				for (int x = 0; x < FieldW; x++)
				{
					byte tile = 0;
					if (y >= 40) tile = 1; // земля
					if (y >= 40 && x >= 20 && x <= 24) tile = 0; // провал в полу
					if (y == 34 && x >= 10 && x <= 16) tile = 1; // нижний уступ
					if (y == 28 && x >= 30 && x <= 36) tile = 1; // верхний уступ
					if (y >= 30 && y < 40 && x == 44) tile = 2; // стена
					field[y * FieldW + x] = tile;
				}
		}

		void ResetHero()
		{
			// The hero starts at tile (7,38), pixel (112,608), with the box bottom at 627 in row
			// 39. It falls for a few frames onto the ground at row 40 and settles at y=620.
			heroX = 7 * TileSize; heroY = 38 * TileSize;
			heroVX = heroVY = 0; state = State.Stand;
		}

		// «Твёрдо?»: 0 - пусто, остальное твёрдо; за краями по бокам - твёрдо, сверху и снизу - пусто.
		bool Solid(int tx, int ty)
		{
			// Off-field columns count as solid, so the hero cannot walk out sideways. Rows above
			// and below are open, so a jump may rise past the top and a fall through the gap
			// leaves the field.
			if (tx < 0 || tx >= FieldW) return true;
			if (ty < 0) return false;
			if (ty >= FieldH) return false;
			return field[ty * FieldW + tx] != 0;
		}

		void Update()
		{
			const int RunSpeed = 2;
			int dir = 0;
			// When both directions are held, right wins because its check runs last.
			if (Kbd.Down(Keys.Left) || Kbd.Down(Keys.NumPad4)) dir = -RunSpeed;
			if (Kbd.Down(Keys.Right) || Kbd.Down(Keys.NumPad6)) dir = RunSpeed;
			if (dir != 0) { facingRight = dir > 0; state = State.Go; }
			else if (state == State.Go) state = State.Stand;

			// Gravity is added before the first move, so the hero rises for six frames (-6 up to
			// -1 pixels per frame, 21 pixels in total).
			if (Kbd.WasPressed(Keys.Space) && onGround) { heroVY = -7; onGround = false; }
			// Restarting fire resets the animation, so the two fire images play from the start.
			if (Kbd.WasPressed(Keys.Enter) || Kbd.WasPressed(Keys.PageDown))
			{
				state = State.Fire;
				animFrame = 0;
				animTimer = 0;
			}

			// горизонталь: шаг за пиксел, чтобы не пробивать стены
			for (int i = 0; i < Math.Abs(dir); i++)
			{
				int next = heroX + Math.Sign(dir);
				if (!Blocked(next, heroY) && Math.Sign(dir) != 0) heroX = next;
			}
			// вертикаль: гравитация и коллизии
			heroVY = Math.Min(heroVY + 1, 8);
			// The fall speed was just capped at 8, half a tile, so one downward step cannot pass
			// through a floor row.
			int ny = heroY + heroVY;
			if (heroVY > 0)
			{
				if (Blocked(heroX, ny))
				{
					// Snaps the box bottom to the pixel just above the tile row it hit. For
					// example, ny=622 gives (641/16)*16-20 = 620, which puts the bottom at 639,
					// directly above row 40 at 640.
					heroY = (ny + 19) / TileSize * TileSize - 20;
					heroVY = 0; onGround = true;
				}
				else { heroY = ny; onGround = false; }
			}
			else if (heroVY < 0)
			{
				// Hitting a ceiling only stops upward motion: the hero keeps the old y, and
				// gravity takes over on the next frame. After vertical movement, a hero below
				// pixel 1024 respawns at the start.
				if (Blocked(heroX, ny)) heroVY = 0; else heroY = ny;
			}
			// провал
			if (heroY > FieldH * TileSize) ResetHero();

			// смена кадра анимации раз в 6 игровых кадров
			if (++animTimer >= 6) { animTimer = 0; animFrame++; }
			// At 6 frames per image, the two fire images show for 12 frames in total before the
			// state returns to Stand. Without fire images, it returns at once.
			if (state == State.Fire && (fire == null || animFrame >= fire.Length))
				{ state = State.Stand; animFrame = 0; }

			// Centres the view on the hero's box corner, then clamps camX to 0..704 and camY to
			// 0..824 so the view never shows anything outside the field.
			camX = heroX - ViewW / 2; camY = heroY - ViewH / 2;
			if (camX < 0) camX = 0;
			if (camY < 0) camY = 0;
			if (camX > FieldW * TileSize - ViewW) camX = FieldW * TileSize - ViewW;
			if (camY > FieldH * TileSize - ViewH) camY = FieldH * TileSize - ViewH;
		}

		bool Blocked(int x, int y)
		{
			// Tests only the tiles under the four corners of the 20x20 box placed at (x,y).
			int left = x / TileSize, right = (x + 19) / TileSize;
			int top = y / TileSize, bottom = (y + 19) / TileSize;
			return Solid(left, top) || Solid(right, top) || Solid(left, bottom) || Solid(right, bottom);
		}

		public override void Frame(int frame)
		{
			Update();
			Vga.Clr(0, ViewW, 0, ViewH, 0);

			// поле
			int firstX = camX / TileSize, firstY = camY / TileSize;
			// Covers 22 columns and 14 rows from the first visible tile, so partly visible edge
			// tiles are drawn too; tiles outside the field are skipped.
			for (int y = firstY; y <= firstY + ViewH / TileSize + 1; y++)
				for (int x = firstX; x <= firstX + ViewW / TileSize + 1; x++)
				{
					if (x < 0 || y < 0 || x >= FieldW || y >= FieldH) continue;
					byte t = field[y * FieldW + x];
					VgaImage tile = t == 2 ? tileWall : (t == 1 ? tileFloor : tileBack);
					if (tile != null) Vga.Pic(x * TileSize - camX, y * TileSize - camY, tile);
				}

			// герой: анимации из HERO1.VGA, отражение по направлению
			VgaImage frameSprite = null;
			// Fire clamps its index in case animFrame has run past the end. Walk wraps through
			// go1, go3, go4, go3, and every other state draws standRight.
			if (state == State.Fire && fire != null) frameSprite = fire[Math.Min(animFrame, fire.Length - 1)];
			else if (state == State.Go && walk != null) frameSprite = walk[animFrame % walk.Length];
			else frameSprite = standRight;
			if (frameSprite != null)
			{
				int sx = heroX - camX, sy = heroY - camY;
				// Facing right draws with Spr; otherwise the same sprite is drawn with Spr2.
				if (facingRight) Vga.Spr(sx, sy, frameSprite);
				else Vga.Spr2(sx, sy, frameSprite);
			}

			ProtoHost.Text(4, 4, "ESCAPADE", 255);
			ProtoHost.Text(4, 190, "ARROWS - WALK   SPACE - JUMP   ENTER - FIRE", 255);
		}
	}

	/// <summary>LANDGEN: фрактальный ландшафт по LANDGEN.CPP: градиентный шум,
	/// слои холмов и скал, коэффициенты слоёв плавно смешиваются по углам карты.
	/// Высоты кодируются в индексы VGA-палитры напрямую.</summary>
	internal sealed class LandgenDemo : ProtoHost.Prototype
	{
		/// <summary>
		/// Rn is 512, the lattice period, and Rmsk wraps lattice coordinates into 0..511.
		/// </summary>
		const int Rn = 1 << 9, Rmsk = Rn - 1;
		const int LandSqi = 256, LandCnp = 3, LandCn = 8;
		const int LandDivP = 4, LandDiv = 16;
		const int Size = 128;
		const int Hills = Rn, HillI = 8, Rocks = 32, RockI = 5;

		/// <summary>
		/// Gradient x components are stored in [0,Rn) and y components in [Rn,2Rn).
		/// </summary>
		readonly float[] rtab = new float[2 * Rn];
		/// <summary>
		/// A shuffled 0..511 is copied into the upper half, so perm[perm[ix+1]+iy+1] stays within
		/// 1023 without further masking.
		/// </summary>
		readonly int[] perm = new int[2 * Rn];
		readonly float[,] heights = new float[Size, Size];
		float minHeight, maxHeight;

		public override string Id { get { return "landgen"; } }
		public override string Title { get { return "LANDGEN — fractal terrain"; } }
		public override string Source { get { return "oldprog/watcom/PROG/TEST/LANDGEN.CPP"; } }
		public override string Description
		{
			get { return "Фрактальный ландшафт: 256x256 высот из value-шума, холмы/скалы/лес/лёд отдельными слоями."; }
		}

		// Линейный конгруэнтный генератор, 15 бит результата.
		int seed = 1120272305;
		int Rnd()
		{
			// int overflow wraps in the default unchecked context, giving a 32-bit LCG. Bits
			// 16..30 become the result, 0..32767.
			seed = seed * 1103515245 + 12345;
			return (seed >> 16) & 0x7FFF;
		}
		float Srnd()
		{
			// Maps 0..32767 onto -1 up to 32766/32768, just under 1.
			return ((Rnd() << 1) - 32768) / 32768f;
		}

		void InitNoise()
		{
			// The seed runs on from the last call, so every call builds other tables.
			int i = 0;
			while (i < Rn)
			{
				float dx = Srnd(), dy = Srnd(), dz = Srnd();
				float l = dx * dx + dy * dy + dz * dz;
				// Rejects vectors shorter than about 0.32. It keeps x and y of the normalised 3D
				// vector, so every stored 2D gradient has length at most 1.
				if (l >= 0.1f)
				{
					float len = (float)Math.Sqrt(l);
					rtab[i] = dx / len; rtab[i + Rn] = dy / len; i++;
				}
			}
			for (int j = 0; j < Rn; j++) perm[j] = j;
			// Seven passes of swaps with random positions.
			for (int ps = 0; ps < 7; ps++)
				for (int j = 0; j < Rn; j++)
				{
					int k = Rnd() & Rmsk;
					int t = perm[j]; perm[j] = perm[k]; perm[k] = t;
				}
			for (int j = 0; j < Rn; j++) perm[j + Rn] = perm[j];
		}

		/// <summary>
		/// Gradient noise: dot products of the four corner gradients with the offset are blended by
		/// the smoothstep 3t²-2t³, first in x and then in y. The result is 0 at every integer
		/// point.
		/// </summary>
		float Noise2(float x, float y)
		{
			float fx = (float)Math.Floor(x), fy = (float)Math.Floor(y);
			x -= fx; y -= fy;
			int ix = (int)fx & Rmsk, iy = (int)fy & Rmsk;
			float w31 = (3 - x * 2) * x * x, w32 = (3 - y * 2) * y * y;
			int o = perm[perm[ix] + iy];
			float n11 = rtab[o] * x + rtab[o + Rn] * y;
			o = perm[perm[ix + 1] + iy];
			float n21 = (rtab[o] * (x - 1) + rtab[o + Rn] * y - n11) * w31 + n11;
			o = perm[perm[ix] + iy + 1];
			n11 = rtab[o] * x + rtab[o + Rn] * (y - 1);
			o = perm[perm[ix + 1] + iy + 1];
			return ((rtab[o] * (x - 1) + rtab[o + Rn] * (y - 1) - n11) * w31 + n11 - n21) * w32 + n21;
		}

		float HillNoise(float x, float y)
		{
			// Inputs run from 0 to under 256, so x/512 stays within half a lattice cell in the
			// first octave. Each of the 8 octaves doubles frequency and halves weight.
			x /= Hills; y /= Hills;
			float q = 1, v = 0;
			for (int i = 0; i < HillI; i++)
			{
				v += Noise2(x, y) * q;
				x *= 2; y *= 2; q *= 0.5f;
			}
			return v;
		}
		float RockNoise(float x, float y)
		{
			x /= Rocks; y /= Rocks;
			float q = 1, v = 0;
			for (int i = 0; i < RockI; i++)
			{
				// Summing absolute values produces creased ridges; the constant shift and the
				// doubling apply to the whole 5-octave sum.
				v += Math.Abs(Noise2(x, y)) * q;
				x *= 2; y *= 2; q *= 0.5f;
			}
			return (v - 0.415777f) * 2f;
		}

		// Коэффициенты слоёв.
		struct Params
		{
			public float Ht, Hill, Rock, Swamp, Forest, Ice;
			public Params(float h, float hl, float r, float s, float f, float i)
			{
				Ht = h; Hill = hl; Rock = r; Swamp = s; Forest = f; Ice = i;
			}
			public static Params operator +(Params a, Params b)
			{
				return new Params(a.Ht + b.Ht, a.Hill + b.Hill, a.Rock + b.Rock,
					a.Swamp + b.Swamp, a.Forest + b.Forest, a.Ice + b.Ice);
			}
			public static Params operator -(Params a, Params b)
			{
				return new Params(a.Ht - b.Ht, a.Hill - b.Hill, a.Rock - b.Rock,
					a.Swamp - b.Swamp, a.Forest - b.Forest, a.Ice - b.Ice);
			}
			public static Params operator *(Params a, float k)
			{
				return new Params(a.Ht * k, a.Hill * k, a.Rock * k, a.Swamp * k, a.Forest * k, a.Ice * k);
			}
		}

		void Generate()
		{
			InitNoise();
			Params a = new Params(0, 30, 5, 0, 10, 0), b = new Params(30, 40, 12, 0, 10, 0);
			Params c = new Params(15, 25, 7, 0, 10, 0), t = new Params(42, 34, 15, 0, 10, 0);
			// Smoothstep-weighted blend of four corner sets: cur = a + (b-a)qy + (c-a)qx +
			// (t-c-b+a)qx·qy. So (0,0) gives a, qx=1 gives c, qy=1 gives b, and both give t.
			// Because x and y stop at 127/128, the far corners are approached but never reached.
			Params coefStart = a, coefY = c - a, coefX = b - a, coefMul = t - c - b + a;
			minHeight = float.MaxValue; maxHeight = float.MinValue;
			for (int y = 0; y < Size; y++)
			{
				float fy = y / (float)Size, qy = (3 - 2 * fy) * fy * fy;
				float ty = fy * LandSqi;
				for (int x = 0; x < Size; x++)
				{
					float fx = x / (float)Size, qx = (3 - 2 * fx) * fx * fx;
					float tx = fx * LandSqi;
					Params cur = coefMul * (qx * qy) + coefY * qx + coefX * qy + coefStart;
					// The height uses only Ht, Hill and Rock from the blended set.
					float h = cur.Ht
						+ HillNoise(tx, ty) * cur.Hill
						+ RockNoise(tx, ty) * cur.Rock;
					heights[x, y] = h;
					if (h < minHeight) minHeight = h;
					if (h > maxHeight) maxHeight = h;
				}
			}
			// Keeps the range at least 1, so the normalisation in Frame never divides by zero.
			if (maxHeight - minHeight < 1) maxHeight = minHeight + 1;
		}

		public override void Init()
		{
			BuildPalette();
			Generate();
		}

		// Палитра ландшафта: семейства по 32 цвета - вода, трава, равнина, скалы/лёд.
		static void BuildPalette()
		{
			// сначала вся палитра в чёрный, затем заполняются семейства.
			for (int i = 0; i < 256; i++) SetColor(i, 0, 0, 0);
			// Entries 0..31 and 160..255 stay black. Components are 6-bit values capped at 63.
			for (int i = 0; i < 32; i++) SetColor(32 + i, 2 + i / 4, 8 + i / 3, 30 + i);   // вода
			for (int i = 0; i < 32; i++) SetColor(64 + i, 10 + i / 2, 30 + i, 10 + i / 4);    // трава
			for (int i = 0; i < 32; i++) SetColor(96 + i, 30 + i, 34 + i, 20 + i / 2);        // коричнево-серая равнина
			for (int i = 0; i < 32; i++) SetColor(128 + i, 46 + i / 2, 46 + i / 2, 46 + i / 2); // скалы->лёд
			Palette.SetGamma(0);
		}

		static void SetColor(int index, int r, int g, int b)
		{
			Palette.Main[index * 3] = (byte)Math.Min(63, r);
			Palette.Main[index * 3 + 1] = (byte)Math.Min(63, g);
			Palette.Main[index * 3 + 2] = (byte)Math.Min(63, b);
		}

		int regenerateAt = -1;

		public override void Frame(int frame)
		{
			// Regeneration is deferred: the key press schedules Generate for the frame number one
			// higher.
			if (Kbd.WasPressed(Keys.R)) regenerateAt = frame + 1; // перегенерация на следующий кадр
			if (regenerateAt == frame)
			{
				Generate();
				regenerateAt = -1;
			}
			byte[] buf = Vga.Buffer;
			for (int y = 0; y < ProtoHost.ViewH; y++)
			{
				// Nearest-neighbour scaling of the 128x128 grid onto the view.
				int sy = y * Size / ProtoHost.ViewH;
				for (int x = 0; x < ProtoHost.ViewW; x++)
				{
					int sx = x * Size / ProtoHost.ViewW;
					float h = heights[sx, sy];
					// наклон по соседним точкам - простая тень
					float dx = heights[Math.Min(Size - 1, sx + 1), sy] - h;
					float dy = heights[sx, Math.Min(Size - 1, sy + 1)] - h;
					// Forward differences to the right and below, so terrain rising in those
					// directions brightens; the result is clamped to 0.3..1.8.
					float light = 1f + (dx + dy) * 0.9f;
					if (light < 0.3f) light = 0.3f;
					if (light > 1.8f) light = 1.8f;
					// Normalises the height to 0..100.
					int v = (int)((h - minHeight) / (maxHeight - minHeight) * 100f);
					byte color;
					// The water index rises as height falls, so v=5 gives 32+15=47. In the middle
					// band, v=60 gives 64+25*32/50=80.
					if (v < 20) color = (byte)(32 + Math.Min(31, 20 - v));
					else if (v < 35) color = (byte)(70 + (v - 20));  // трава
					else if (v > 85) color = (byte)(128 + Math.Min(31, (v - 85) * 2)); // снег
					else
					{
						int t = (v - 35) * 32 / 50;
						if (t > 31) t = 31;
						color = (byte)(64 + t);
					}
					// тень/подсветка: грубый сдвиг индекса цвета
					if (light > 1.02f) color = (byte)Math.Min(255, color + (int)((light - 1f) * 30));
					else if (light < 0.98f) color = (byte)Math.Max(0, color - (int)((1f - light) * 40));
					// The light shift is not kept inside a family. Light 1.5 adds 15, and light
					// 0.3 subtracts 28, which turns 47 into 19, a black entry.
					buf[y * ProtoHost.ViewW + x] = color;
				}
			}
			ProtoHost.Text(4, 4, "LANDGEN", 255);
			ProtoHost.Text(4, 190, "R - NEW WORLD   ESC - EXIT   F11 - FULLSCREEN", 255);
		}
	}
}
