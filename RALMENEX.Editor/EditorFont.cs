using System.Collections.Generic;
using RALMENEX.Engine;

namespace RALMENEX.Editor
{
    /// <summary>
    /// The editor's small font, drawn into the VGA frame: capitals and digits
    /// 6 pixels tall and small letters 5, both from the engine's AiFont, plus
    /// the scroll bar arrows 0x18-0x1B and the check mark 251.
    /// </summary>
    internal static class EditorFont
    {
        private const int CapW = 5, CapH = 6;
        private const int SmallW = 4, SmallH = 5;
        // Small letters too crowded at SmallW keep the capitals' width.
        private const string Wide = "жмшщыюфmw";
        private const int SpaceWidth = 3;

        /// <summary>A rendered character: W×H pixels (1 = ink), Top pixels
        /// below the text's top, and the advance to the next one.</summary>
        private sealed class Glyph
        {
            public byte[] Bits;
            public int W, H, Top, Advance;
        }

        private static Dictionary<int, Glyph> glyphs;

        // The glyphs AiFont has no shape for, 5×5, '#' is ink.
        private static readonly string[] Arrows =
        {
            "....." + "..#.." + ".###." + "#####" + ".....",   // 0x18 up
            "....." + "#####" + ".###." + "..#.." + ".....",   // 0x19 down
            ".#..." + ".##.." + ".###." + ".##.." + ".#...",   // 0x1A right
            "...#." + "..##." + ".###." + "..##." + "...#.",   // 0x1B left
        };
        private const string CheckMark = "....#" + "....#" + "...#." + "#.#.." + ".#...";

        /// <summary>Renders every character the editor draws; returns at once
        /// when that is done.</summary>
        public static void Load()
        {
            if (glyphs != null)
            {
                return;
            }
            glyphs = new Dictionary<int, Glyph>();
            for (int c = 33; c < 127; c++)
            {
                // Latin small letters take the capital's shape at the small size.
                Add(c, c, c >= 'a' && c <= 'z');
            }
            // А..Я and а..я are AiFont's codes 128..159; Ё and ё borrow Е.
            for (int i = 0; i < 32; i++)
            {
                Add(0x410 + i, 128 + i, false);
                Add(0x430 + i, 128 + i, true);
            }
            Add(0x401, 133, false);
            Add(0x451, 133, true);
            // й keeps its breve only at the capitals' height.
            Add(0x439, 137, false);
            for (int i = 0; i < Arrows.Length; i++)
            {
                AddPattern(0x18 + i, Arrows[i]);
            }
            AddPattern(251, CheckMark);
        }

        private static void Add(int code, int shape, bool small)
        {
            int w = small && Wide.IndexOf((char)code) < 0 ? SmallW : CapW, h = small ? SmallH : CapH;
            byte[] bits = AiFont.Render(shape, w, h);
            if (bits == null)
            {
                return;
            }
            // The advance is the rightmost inked column plus a column of gap.
            int right = 0;
            for (int i = 0; i < bits.Length; i++)
            {
                if (bits[i] != 0 && i % w > right) right = i % w;
            }
            // Small letters stand on the capitals' bottom line.
            glyphs[code] = new Glyph { Bits = bits, W = w, H = h, Top = CapH - h, Advance = right + 2 };
        }

        private static void AddPattern(int code, string pattern)
        {
            byte[] bits = new byte[pattern.Length];
            for (int i = 0; i < bits.Length; i++)
            {
                bits[i] = (byte)(pattern[i] == '#' ? 1 : 0);
            }
            glyphs[code] = new Glyph { Bits = bits, W = 5, H = 5, Top = 0, Advance = 6 };
        }

        private static Glyph Find(int code)
        {
            Load();
            Glyph glyph;
            return glyphs.TryGetValue(code, out glyph) ? glyph : null;
        }

        /// <summary>The width of the text in pixels, its last gap
        /// included.</summary>
        public static int Width(string text)
        {
            if (text == null)
            {
                return 0;
            }
            int width = 0;
            foreach (char c in text)
            {
                // Spaces and characters without a shape are blank gaps.
                Glyph glyph = Find(c);
                width += glyph != null ? glyph.Advance : SpaceWidth;
            }
            return width;
        }

        /// <summary>Draws the text with its top left corner at x, y.</summary>
        public static void Draw(string text, int x, int y, byte color)
        {
            if (text == null)
            {
                return;
            }
            foreach (char c in text)
            {
                Glyph glyph = Find(c);
                if (glyph == null)
                {
                    x += SpaceWidth;
                    continue;
                }
                Put(glyph, x, y, color);
                x += glyph.Advance;
            }
        }

        /// <summary>Draws the text centred on centerX.</summary>
        public static void DrawCentered(string text, int centerX, int y, byte color)
        {
            Draw(text, centerX - Width(text) / 2, y, color);
        }

        /// <summary>Draws one character by its code (251 is the check
        /// mark).</summary>
        public static void DrawChar(int code, int x, int y, byte color)
        {
            Glyph glyph = Find(code);
            if (glyph != null)
            {
                Put(glyph, x, y, color);
            }
        }

        private static void Put(Glyph glyph, int x, int y, byte color)
        {
            // Vga.PutPixel leaves out everything outside the clip rectangle.
            for (int j = 0; j < glyph.H; j++)
            {
                for (int i = 0; i < glyph.W; i++)
                {
                    if (glyph.Bits[j * glyph.W + i] != 0)
                    {
                        Vga.PutPixel(x + i, y + glyph.Top + j, color);
                    }
                }
            }
        }

        /// <summary>Limits drawing to the rectangle x, y, w, h until
        /// ClipAll.</summary>
        public static void Clip(int x, int y, int w, int h)
        {
            Vga.SetRect(x, w, y, h);
        }

        /// <summary>Lets drawing reach the whole frame again.</summary>
        public static void ClipAll()
        {
            Vga.SetRect(0, Vga.SCRW, 0, Vga.SCRH);
        }
    }
}
