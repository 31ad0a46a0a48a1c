using System;
using System.Collections.Generic;
using System.IO;
using RALMENEX.Audio;
using RALMENEX.Prototypes;

namespace RALMENEX.Engine
{
	// Сборка собственного WAD RALMENEX: графика, звук, музыка, интерфейс и девятнадцать карт.
	// Имена спрайтов и звуков DS* берутся из встроенного набора ресурсов; все lump'ы сначала
	// собираются в памяти, затем пишутся одним файлом.
	public static class AiDoom
	{
		public sealed class Report
		{
			public int Lumps;
			public int Sprites;
			public int Walls;
			public int Sounds;
			public int Tracks;
			public int Glyphs;
			public int Maps;
			public long Bytes;

			public string Summary()
			{
				return string.Format("lumps {0}: sprites {1}, walls {2}, sounds {3}, tracks {4}, glyphs {5}, maps {6}, {7} KB",
					Lumps, Sprites, Walls, Sounds, Tracks, Glyphs, Maps, Math.Max(1, Bytes / 1024));
			}
		}

		// Полный набор: палитра, цветовые карты, заставки, шрифты, стены, карты, звуки, музыка и спрайты.
		public static Report Build(uint seed, string outputPath)
		{
			var report = new Report();
			var items = new List<KeyValuePair<string, byte[]>>();
			// Цветовые карты строятся по той же палитре.
			var playpal = AiArt.Palette(seed);
			items.Add(Item("PLAYPAL", playpal));
			items.Add(Item("COLORMAP", AiArt.ColorMap(playpal)));
			items.Add(Item("MIXMAP", AiArt.MixMap(playpal)));
			items.Add(Item("TITLEPIC", AiArt.Backdrop(playpal, seed, 0)));
			items.Add(Item("INTERPIC", AiArt.Backdrop(playpal, seed, 1)));
			items.Add(Item("ENDPIC", AiArt.Backdrop(playpal, seed, 2)));
			items.Add(Item("STONE", AiArt.Stone(playpal, seed, 0)));
			items.Add(Item("STONE2", AiArt.Stone(playpal, seed, 1)));
			items.Add(Item("RSKY1", AiArt.Sky(playpal, seed, 1)));
			items.Add(Item("RSKY2", AiArt.Sky(playpal, seed, 2)));
			int glyphs = 0;
			// Малый шрифт STCFN, крупный STBF_ и цифры HUD и экрана итогов.
			for (int c = 33; c <= 159; c++) { items.Add(Item(string.Format("STCFN{0:000}", c), AiSprites.Glyph(c, 8, 7, 80))); glyphs++; }
			for (int c = 33; c <= 159; c++) { items.Add(Item("STBF_" + (char)c, AiSprites.Glyph(c, 15, 12, 80))); glyphs++; }
			for (int d = '0'; d <= '9'; d++)
			{
				items.Add(Item("STTNUM" + (char)d, AiSprites.HudGlyph(d, 14, 16, 180))); glyphs++;
				items.Add(Item("WINUM" + (char)d, AiSprites.HudGlyph(d, 11, 12, 80))); glyphs++;
			}
			items.Add(Item("STTMINUS", AiSprites.HudGlyph('-', 8, 6, 180)));
			items.Add(Item("STTPRCNT", AiSprites.HudGlyph('%', 14, 16, 180)));
			items.Add(Item("WICOLON", AiSprites.HudGlyph(':', 5, 10, 80)));
			glyphs += 3;
			report.Glyphs = glyphs;
			foreach (var name in MenuPieces)
			{
				int w, h;
				switch (name)
				{
				case "M_SKULL1": case "M_SKULL2": w = 20; h = 19; break;
				case "M_THERMM": w = 9; h = 13; break;
				case "M_THERMO": w = 5; h = 13; break;
				case "M_THERML": case "M_THERMR": w = 6; h = 13; break;
				default: w = 8; h = 14; break;
				}
				items.Add(Item(name, AiSprites.MenuPiece(name, w, h, playpal, seed)));
			}
			// Каждая стена уровней получает свой блок 32×32 или 16×16.
			for (int i = 1; i < AiLevels.WallNames.Length; i++)
			{
				var name = AiLevels.WallNames[i];
				if (string.IsNullOrEmpty(name)) continue;
				int side = name == "AIWALL02" || name == "AIWALL05" ? 32 : 16;
				items.Add(Item(name, AiArt.Wall(name, side, side, playpal, seed)));
				report.Walls++;
			}
			for (int n = 1; n <= 19; n++)
			{
				var map = AiLevels.Build(seed, n);
				items.Add(Item(string.Format("MAP{0:00}", n), map.Write()));
				report.Maps++;
			}
			// Звуки генерируются под имена из встроенного набора.
			items.Add(Item("D_START", new byte[0]));
			var sounds = ReferenceSounds();
			for (int i = 0; i < sounds.Count; i++)
			{
				items.Add(Item(sounds[i], DmiWriter.Write(AiSound.Generate(sounds[i], seed))));
				report.Sounds++;
			}
			items.Add(Item("D_END", new byte[0]));
			// Музыка меню и антракта, композиции AIMUS и инструменты.
			items.Add(Item("M_START", new byte[0]));
			var trackNames = new[] { "MENU", "INTERMUS", "" };
			for (int i = 0; i < trackNames.Length; i++)
			{
				var track = AiMusic.Track(seed, i, Instruments.PlainNames);
				if (track != null) { items.Add(Item(trackNames[i], track)); report.Tracks++; }
			}
			for (int c = 0; c < AiMusic.Count; c++)
			{
				var track = AiMusic.Track(seed, trackNames.Length + c, Instruments.PlainNames);
				if (track != null) { items.Add(Item("AIMUS" + (c + 1), track)); report.Tracks++; }
			}
			var instruments = Instruments.Generate();
			for (int p = 0; p < instruments.Length; p++)
				items.Add(Item(Instruments.PlainNames[p], DmiWriter.Write(instruments[p])));
			items.Add(Item("M_END", new byte[0]));
			// Спрайты с именами и размерами из встроенного набора; кадр берется из пятой буквы имени.
			items.Add(Item("S_START", new byte[0]));
			var sprites = ReferenceSprites();
			for (int i = 0; i < sprites.Count; i++)
			{
				var name = sprites[i].Key;
				int w = sprites[i].Value[0], h = sprites[i].Value[1];
				int frame = name.Length >= 5 ? name[4] - 'A' : 0;
				items.Add(Item(name, AiSprites.Sprite(name.Substring(0, 4), frame, w, h, playpal, seed)));
				report.Sprites++;
			}
			items.Add(Item("S_END", new byte[0]));
			report.Lumps = items.Count;
			if (!WadBuilder.WriteLumps(outputPath, items, "IWAD"))
				throw new Fatal("не удалось записать " + outputPath);
			report.Bytes = new FileInfo(outputPath).Length;
			return report;
		}

		private static KeyValuePair<string, byte[]> Item(string name, byte[] data)
		{
			return new KeyValuePair<string, byte[]>(name, data);
		}

		// Полные имена и размеры внутренних спрайтов читаются из встроенного устойчивого референса.
		private static List<KeyValuePair<string, int[]>> ReferenceSprites()
		{
			var list = new List<KeyValuePair<string, int[]>>();
			int start = Wad.FindRes("S_START");
			int end = Wad.FindRes("S_END");
			if (start < 0 || end <= start)
				throw new Fatal("в наборе нет S_START/S_END: неоткуда взять имена спрайтов");
			for (int i = start + 1; i < end; i++)
			{
				var name = Wad.GetResName(i);
				if (name.Length < 5) continue;
				var data = Wad.LoadRes(i);
				// Пропускаются неисправные и слишком крупные lump'ы.
				if (data == null || data.Length < 8) continue;
				int w = BitConverter.ToUInt16(data, 0), h = BitConverter.ToUInt16(data, 2);
				if (w <= 0 || h <= 0 || w > 200 || h > 200) continue;
				list.Add(new KeyValuePair<string, int[]>(name, new[] { w, h }));
			}
			return list;
		}

		// Имена вложенных DS* внутри референса возвращаются в лексикографическом каноническом порядке.
		// Производный набор не копирует движковый звук: он создается собственным генератором.
		private static List<string> ReferenceSounds()
		{
			var names = new List<string>();
			int start = Wad.FindRes("D_START");
			int end = Wad.FindRes("D_END");
			if (start < 0 || end <= start)
				throw new Fatal("в наборе нет D_START/D_END: неоткуда взять имена звуков");
			for (int i = start + 1; i < end; i++)
			{
				var name = Wad.GetResName(i);
				if (name.StartsWith("DS", StringComparison.Ordinal) && name.Length >= 3)
					names.Add(name);
			}
			names.Sort(StringComparer.Ordinal);
			return names;
		}

		private static readonly string[] MenuPieces = { "M_LSCNTR", "M_LSLEFT", "M_LSRGHT", "M_SKULL1",
			"M_SKULL2", "M_THERML", "M_THERMM", "M_THERMO", "M_THERMR" };
	}
}
