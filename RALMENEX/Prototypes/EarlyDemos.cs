using System;
using RALMENEX.Engine;

// Прототипы по самым ранним программам: дым в трубе и лабиринт из тайлов.

namespace RALMENEX.Prototypes
{
	/// <summary>TRUBA: 2000 частиц дыма летят по трубе слева направо.
	/// Кадры частицы из SMOKE.VGA сменяются с её возрастом.</summary>
	internal sealed class TrubaDemo : ProtoHost.Prototype
	{
		const int Count = 2000, Life = 160, PipeTop = 60, PipeBottom = 140, Wall = 6;
		readonly float[] x = new float[Count], y = new float[Count], vx = new float[Count], vy = new float[Count];
		readonly int[] age = new int[Count];
		readonly Random random = new Random(1995);
		VgaImage[] frames;

		public override string Id { get { return "truba"; } }
		public override string Title { get { return "TRUBA — smoke in a pipe"; } }
		public override string Source { get { return "oldprog/watcom/PROG/TRUBA"; } }
		public override string Description
		{
			get { return "2000 частиц в туннеле, спрайты SMOKE.VGA. Отсюда вырос smoke.c в Doom2D."; }
		}

		public override void Init()
		{
			VgaContainer.Container smoke = ProtoHost.LoadAsset("SMOKE.VGA");
			if (smoke != null)
			{
				VgaContainer.ApplyPalette(smoke);
				frames = new VgaImage[] { smoke.Get("smoke1"), smoke.Get("smoke2"), smoke.Get("smoke3"), smoke.Get("smoke4") };
			}
			// В начале труба уже полна: каждая частица получает случайный возраст и место.
			for (int i = 0; i < Count; i++)
			{
				Spawn(i);
				age[i] = random.Next(Life);
				x[i] += vx[i] * age[i];
			}
		}

		// Новая частица у левого входа трубы, с разбросом по высоте и скорости.
		void Spawn(int i)
		{
			x[i] = 0;
			y[i] = (PipeTop + PipeBottom) / 2 + (float)(random.NextDouble() - 0.5) * 20;
			vx[i] = 1 + (float)random.NextDouble() * 2;
			vy[i] = (float)(random.NextDouble() - 0.5);
			age[i] = 0;
		}

		public override void Frame(int frame)
		{
			Vga.Clr(0, ProtoHost.ViewW, 0, ProtoHost.ViewH, 0);
			// стенки трубы
			Vga.Clr(0, ProtoHost.ViewW, PipeTop - Wall, Wall, 4);
			Vga.Clr(0, ProtoHost.ViewW, PipeBottom, Wall, 4);

			for (int i = 0; i < Count; i++)
			{
				x[i] += vx[i];
				y[i] += vy[i];
				// Дым расползается и отражается от стенок трубы.
				vy[i] += (float)(random.NextDouble() - 0.5) * 0.2f;
				if (y[i] < PipeTop || y[i] > PipeBottom - 4) { vy[i] = -vy[i]; y[i] = Math.Max(PipeTop, Math.Min(PipeBottom - 4, y[i])); }
				if (++age[i] >= Life || x[i] >= ProtoHost.ViewW) Spawn(i);
				if (frames != null) Vga.Spr((int)x[i], (int)y[i], frames[age[i] * frames.Length / Life]);
			}

			ProtoHost.Text(4, 4, "TRUBA", 255);
			ProtoHost.Text(4, 190, "ESC - EXIT   F11 - FULLSCREEN", 255);
		}
	}

	/// <summary>VGA MAZE: случайные тайлы на поле 64x64, вид прокручивается стрелками.
	/// Тайлы из TILE1.VGA, те же, что у ESCAPADE.</summary>
	internal sealed class VgaMazeDemo : ProtoHost.Prototype
	{
		const int FieldW = 64, FieldH = 64, TileSize = 16, ScrollSpeed = 4;
		readonly byte[] field = new byte[FieldW * FieldH];
		VgaImage[] tiles;
		int camX, camY;

		public override string Id { get { return "vgamaze"; } }
		public override string Title { get { return "VGA MAZE — maze"; } }
		public override string Source { get { return "oldprog/TC/PROGS/VGAMAZE"; } }
		public override string Description
		{
			get { return "Случайные тайлы 64x64 со скроллом: первая программа с формой будущего Doom2D."; }
		}

		public override void Init()
		{
			VgaContainer.Container art = ProtoHost.LoadAsset("TILE1.VGA");
			if (art != null)
			{
				VgaContainer.ApplyPalette(art);
				tiles = new VgaImage[] { art.Get("back0a"), art.Get("tile1a"), art.Get("tile2a") };
			}
			Random random = new Random();
			for (int i = 0; i < field.Length; i++) field[i] = (byte)random.Next(3);
		}

		public override void Frame(int frame)
		{
			if (Kbd.Down(Keys.Left)) camX -= ScrollSpeed;
			if (Kbd.Down(Keys.Right)) camX += ScrollSpeed;
			if (Kbd.Down(Keys.Up)) camY -= ScrollSpeed;
			if (Kbd.Down(Keys.Down)) camY += ScrollSpeed;
			camX = Math.Max(0, Math.Min(FieldW * TileSize - ProtoHost.ViewW, camX));
			camY = Math.Max(0, Math.Min(FieldH * TileSize - ProtoHost.ViewH, camY));

			Vga.Clr(0, ProtoHost.ViewW, 0, ProtoHost.ViewH, 0);
			// Лишние строка и столбец закрывают тайлы, разрезанные краем вида.
			for (int ty = camY / TileSize; ty <= (camY + ProtoHost.ViewH) / TileSize && ty < FieldH; ty++)
				for (int tx = camX / TileSize; tx <= (camX + ProtoHost.ViewW) / TileSize && tx < FieldW; tx++)
					if (tiles != null) Vga.Pic(tx * TileSize - camX, ty * TileSize - camY, tiles[field[ty * FieldW + tx]]);

			ProtoHost.Text(4, 4, "VGA MAZE", 255);
			ProtoHost.Text(4, 190, "ARROWS - SCROLL   ESC - EXIT   F11 - FULLSCREEN", 255);
		}
	}
}
