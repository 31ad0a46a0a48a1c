/*
 * Turns short text descriptions of letter strokes into bitmaps of any size. Build reads the pair
 * table once into a dictionary of shapes, and it resolves "=N" aliases only after every directly
 * drawn shape is in place. Render looks up a shape and scales each design point into the bitmap,
 * leaving room for the pen. It then stamps a pen-sized square at every point that Bresenham lines
 * visit between consecutive points. DesignWidth uses the same lookup to give a character's advance
 * from its widest design column.
 */
using System.Collections.Generic;

namespace RALMENEX.Engine
{
    /// <summary>Tiny 5x7 font of straight strokes, our own design, scaled to any bitmap size.</summary>
    public static class AiFont
    {
        /// <summary>
        /// Design coordinates run 0 to 4 across and 0 to 6 down, so Scale divides by these sizes
        /// minus one.
        /// </summary>
        const int DesignWidthBox = 5;
        const int DesignHeightBox = 7;

        /// <summary>Whether the font has a shape for this character.</summary>
        public static bool Has(int c)
        {
            // Goes through Find, so a lowercase letter counts as present whenever its capital is.
            return Find(c) != null;
        }

        /// <summary>Draws the character into a blank width x height bitmap (1 = ink). The pen is about one design pixel wide.</summary>
        public static byte[] Render(int c, int w, int h)
        {
            // A nonpositive size or an unknown character gives null rather than an empty bitmap,
            // so callers must check for null.
            if (w <= 0 || h <= 0) return null;
            Shape shape = Find(c);
            if (shape == null) return null;

            // The bitmap is row-major: pixel (x, y) is at y * w + x, and every byte starts at 0.
            byte[] bitmap = new byte[w * h];
            int pen = Pen(w, h);
            // Plot grows the pen square right and down from each point, so the far edge maps to w
            // - pen. For example, with w=10 and pen 2, design x=4 scales to 8 and inks columns 8
            // and 9, the last two.
            int spanX = w - pen;
            int spanY = h - pen;

            for (int l = 0; l < shape.Lines.Length; l++)
            {
                int[] points = shape.Lines[l];
                // An empty segment, such as one between two adjacent '|' characters, draws
                // nothing.
                if (points.Length == 0) continue;
                // A stroke with a single point is a dot, used for marks such as the foot of '!'.
                if (points.Length == 2)
                {
                    int px = Scale(points[0], spanX, DesignWidthBox - 1);
                    int py = Scale(points[1], spanY, DesignHeightBox - 1);
                    Plot(bitmap, w, h, pen, px, py);
                    continue;
                }
                // Longer strokes are polylines: each point joins the next, and the end of one
                // segment starts the next.
                int x0 = Scale(points[0], spanX, DesignWidthBox - 1);
                int y0 = Scale(points[1], spanY, DesignHeightBox - 1);
                for (int i = 2; i < points.Length; i += 2)
                {
                    int x1 = Scale(points[i], spanX, DesignWidthBox - 1);
                    int y1 = Scale(points[i + 1], spanY, DesignHeightBox - 1);
                    DrawLine(bitmap, w, h, pen, x0, y0, x1, y1);
                    x0 = x1; y0 = y1;
                }
            }
            return bitmap;
        }

        /// <summary>The stroke thickness, one design pixel scaled to the bitmap, at least 1.</summary>
        static int Pen(int w, int h)
        {
            // The width and the height are each divided by the design box, with rounding to
            // nearest, and the smaller result is taken. For w=10 and h=14 this gives (12/5, 17/7)
            // = (2, 2), so the pen is 2.
            int px = (w + DesignWidthBox / 2) / DesignWidthBox;
            int py = (h + DesignHeightBox / 2) / DesignHeightBox;
            int pen = px < py ? px : py;
            // Tiny bitmaps round to 0, for example h=3 gives (3+3)/7 = 0, so the pen is raised to
            // 1 to keep strokes visible.
            return pen < 1 ? 1 : pen;
        }

        /// <summary>The advance of a character in design pixels, its widest point plus a gap, between 2 and 5.</summary>
        public static int DesignWidth(int c)
        {
            // An unknown character has no advance, and returns 0 instead of the 2 to 5 range.
            Shape shape = Find(c);
            if (shape == null) return 0;
            // The result is the rightmost design column plus two. MaxX 2 gives 4, MaxX 0 gives the
            // floor of 2, and MaxX 4 would give 6 but is capped at the full box width of 5.
            int width = shape.MaxX + 2;
            if (width < 2) width = 2;
            if (width > 5) width = 5;
            return width;
        }

        /// <summary>The shape for a character, any case, or null when there is none, lowercase takes the capital's shape.</summary>
        static Shape Find(int c)
        {
            // Only ASCII 'a' to 'z' are folded: 'a' (97) becomes 'A' (65). Other codes are looked
            // up as given.
            if (c >= 'a' && c <= 'z') c -= 32;
            Shape shape;
            if (!Shapes.TryGetValue(c, out shape)) return null;
            return shape;
        }

        /// <summary>Stretches a design coordinate so a glyph fills any size.</summary>
        static int Scale(int value, int span, int designSpan)
        {
            // Rounds to nearest instead of truncating. With span 8 and designSpan 4, design 2
            // becomes (16+2)/4 = 4 and design 3 becomes (24+2)/4 = 6.
            return (value * span + designSpan / 2) / designSpan;
        }

        /// <summary>Swells every bitmap point into a small square of side pen so the stroke is visible at any size, off-image points are dropped.</summary>
        static void Plot(byte[] bitmap, int w, int h, int pen, int x, int y)
        {
            // The square's top-left is (x, y). Rows and columns outside the bitmap are skipped one
            // at a time, so a square that partly overlaps an edge is clipped, not dropped whole.
            for (int dy = y; dy < y + pen; dy++)
            {
                if (dy < 0 || dy >= h) continue;
                for (int dx = x; dx < x + pen; dx++)
                {
                    if (dx < 0 || dx >= w) continue;
                    bitmap[dy * w + dx] = 1;
                }
            }
        }

        /// <summary>Joins two points with a line by Bresenham with the pen laid along it, so a letter keeps one stroke width along both axes.</summary>
        static void DrawLine(byte[] bitmap, int w, int h, int pen, int x0, int y0, int x1, int y1)
        {
            int dx = x1 - x0; if (dx < 0) dx = -dx;
            int dy = y1 - y0; if (dy < 0) dy = -dy;
            int sx = x0 < x1 ? 1 : -1;
            int sy = y0 < y1 ? 1 : -1;
            // The error term tracks how far the path has drifted from the ideal line. When both
            // tests below pass in one step, x and y both move, giving a diagonal step.
            int error = dx - dy;
            for (;;)
            {
                Plot(bitmap, w, h, pen, x0, y0);
                // The end point is plotted before this test, so a zero-length segment still inks
                // one square.
                if (x0 == x1 && y0 == y1) break;
                int twice = error * 2;
                if (twice > -dy) { error -= dy; x0 += sx; }
                if (twice < dx) { error += dx; y0 += sy; }
            }
        }

        /// <summary>Reads the letter shapes out of the table, "=N" copies the shape of character N.</summary>
        static Dictionary<int, Shape> Build()
        {
            // Build runs from the Shapes initializer. That initializer is declared after Table,
            // and static initializers run in textual order, so Table is already filled when Build
            // reads it.
            Dictionary<int, Shape> shapes = new Dictionary<int, Shape>(Table.Length / 2);
            int alias = 0;
            // Each table pair adds at most one alias, so half the table length is always enough
            // room.
            int[] aliasOf = new int[Table.Length / 2];
            int[] source = new int[Table.Length / 2];

            for (int i = 0; i + 1 < Table.Length; i += 2)
            {
                int value;
                // A pair whose code does not parse as an integer is skipped entirely.
                if (!int.TryParse(Table[i], out value)) continue;
                string text = Table[i + 1];
                if (text.Length > 0 && text[0] == '=')
                {
                    int code;
                    // An alias whose target does not parse is dropped silently, and that code gets
                    // no shape.
                    if (int.TryParse(text.Substring(1), out code))
                    {
                        aliasOf[alias] = value;
                        source[alias] = code;
                        alias++;
                    }
                    continue;
                }
                // A repeated code overwrites the earlier shape for that code.
                shapes[value] = ParseShape(text);
            }
            // Aliases are resolved after the whole table is read, so an alias may name a code that
            // appears later in the table. Its target must be a drawn shape, or an alias already
            // resolved earlier in this loop; otherwise the alias is left out. The borrowed Shape
            // object is shared, not copied.
            for (int i = 0; i < alias; i++)
            {
                Shape borrowed;
                if (shapes.TryGetValue(source[i], out borrowed)) shapes[aliasOf[i]] = borrowed;
            }
            return shapes;
        }

        /// <summary>A shape is a run of polylines separated by "|", each polyline "x,y x,y x,y".</summary>
        static Shape ParseShape(string text)
        {
            int lines = 1;
            // There is one stroke per '|' plus one, so a text with no '|' is a single stroke.
            for (int i = 0; i < text.Length; i++) if (text[i] == '|') lines++;

            int[][] strokes = new int[lines][];
            int sub = 0;
            int from = 0;
            // The loop runs to i == text.Length so that the segment after the last '|', or the
            // whole text, is also parsed.
            for (int i = 0; i <= text.Length; i++)
            {
                if (i == text.Length || text[i] == '|')
                {
                    strokes[sub++] = ParsePoints(text, from, i);
                    from = i + 1;
                }
            }

            Shape shape = new Shape();
            shape.Lines = strokes;
            // MaxX starts at 0, so a shape with no points, or with every x at 0, reports 0.
            shape.MaxX = 0;
            for (int k = 0; k < strokes.Length; k++)
            {
                int[] points = strokes[k];
                // Even indexes hold x and odd indexes hold y, so only x values are compared.
                for (int i = 0; i < points.Length; i += 2)
                    if (points[i] > shape.MaxX) shape.MaxX = points[i];
            }
            return shape;
        }

        /// <summary>Points of one stroke, written "x,y" with spaces between points.</summary>
        static int[] ParsePoints(string text, int from, int to)
        {
            // The first pass counts runs of non-space characters, one point per run such as "3,4",
            // so the array is sized before parsing.
            int count = 0;
            bool inNumber = false;
            for (int i = from; i < to; i++)
            {
                if (text[i] != ' ')
                {
                    if (!inNumber) count++;
                    inNumber = true;
                }
                else
                {
                    inNumber = false;
                }
            }

            int[] points = new int[count * 2];
            int used = 0;
            int p = from;
            while (p < to)
            {
                while (p < to && text[p] == ' ') p++;
                if (p >= to) break;

                // Digits are read as decimal. If the comma or the y digits are missing, y stays 0
                // for that point.
                int x = 0;
                while (p < to && text[p] >= '0' && text[p] <= '9') { x = x * 10 + (text[p] - '0'); p++; }
                if (p < to && text[p] == ',') p++;

                int y = 0;
                while (p < to && text[p] >= '0' && text[p] <= '9') { y = y * 10 + (text[p] - '0'); p++; }

                // This guard keeps writes inside the array sized by the first pass.
                if (used + 2 <= points.Length)
                {
                    points[used++] = x;
                    points[used++] = y;
                }
            }
            return points;
        }

        /// <summary>Pairs of character code and shape; codes 128 to 159 hold extra capitals, some sharing a Latin letter's shape.</summary>
        static readonly string[] Table = new string[]
        {
            /* ! */ "33", "2,0 2,4|2,6",
            /* " */ "34", "1,0 1,2|3,0 3,2",
            /* # */ "35", "1,0 1,6|3,0 3,6|0,2 4,2|0,4 4,4",
            /* $ */ "36", "4,1 3,0 1,0 0,1 1,2 3,2 4,3 4,5 3,6 1,6 0,5|2,0 2,6",
            /* % */ "37", "0,6 4,0|0,0 1,0 1,1 0,1 0,0|3,5 4,5 4,6 3,6 3,5",
            /* & */ "38", "4,6 1,3 0,2 0,1 1,0 2,0 2,1 0,4 0,5 1,6 3,6 4,5",
            /* ' */ "39", "2,0 2,2",
            /* ( */ "40", "3,0 1,2 1,4 3,6",
            /* ) */ "41", "1,0 3,2 3,4 1,6",
            /* * */ "42", "2,0 2,4|0,1 4,3|0,3 4,1",
            /* + */ "43", "2,1 2,5|0,3 4,3",
            /* , */ "44", "2,5 2,6 1,6",
            /* - */ "45", "0,3 4,3",
            /* . */ "46", "2,6",
            /* / */ "47", "0,6 4,0",
            /* 0 */ "48", "1,0 3,0 4,1 4,5 3,6 1,6 0,5 0,1 1,0",
            /* 1 */ "49", "1,1 2,0 2,6|0,6 4,6",
            /* 2 */ "50", "0,1 1,0 3,0 4,1 4,2 0,6 4,6",
            /* 3 */ "51", "0,0 4,0 2,3 3,3 4,4 4,5 3,6 1,6 0,5",
            /* 4 */ "52", "3,6 3,0 0,4 4,4",
            /* 5 */ "53", "4,0 0,0 0,3 3,3 4,4 4,5 3,6 1,6 0,5",
            /* 6 */ "54", "3,0 1,1 0,3 0,5 1,6 3,6 4,5 4,4 3,3 1,3 0,4",
            /* 7 */ "55", "0,0 4,0 1,6",
            /* 8 */ "56", "1,0 3,0 4,1 4,2 3,3 1,3 0,2 0,1 1,0|1,3 3,3 4,4 4,5 3,6 1,6 0,5 0,4 1,3",
            /* 9 */ "57", "1,6 3,5 4,3 4,1 3,0 1,0 0,1 0,2 1,3 3,3 4,2",
            /* : */ "58", "2,2|2,5",
            /* ; */ "59", "2,2|2,5 1,6",
            /* < */ "60", "4,1 0,3 4,5",
            /* = */ "61", "0,2 4,2|0,4 4,4",
            /* > */ "62", "0,1 4,3 0,5",
            /* ? */ "63", "0,1 1,0 3,0 4,1 4,2 2,3 2,4|2,6",
            /* @ */ "64", "1,0 3,0 4,1 4,5 3,6 1,6 0,5 0,1 1,0|2,2 3,2 3,4 2,4 2,2",
            /* A */ "65", "0,6 0,2 2,0 4,2 4,6|0,3 4,3",
            /* B */ "66", "0,0 0,6|0,0 3,0 4,1 4,2 3,3 0,3|0,3 3,3 4,4 4,5 3,6 0,6",
            /* C */ "67", "4,1 3,0 1,0 0,1 0,5 1,6 3,6 4,5",
            /* D */ "68", "0,0 0,6 3,6 4,5 4,1 3,0 0,0",
            /* E */ "69", "4,0 0,0 0,6 4,6|0,3 3,3",
            /* F */ "70", "4,0 0,0 0,6|0,3 3,3",
            /* G */ "71", "4,1 3,0 1,0 0,1 0,5 1,6 3,6 4,5 4,3 2,3",
            /* H */ "72", "0,0 0,6|4,0 4,6|0,3 4,3",
            /* I */ "73", "1,0 3,0|2,0 2,6|1,6 3,6",
            /* J */ "74", "3,0 3,5 2,6 1,6 0,5",
            /* K */ "75", "0,0 0,6|4,0 0,3 4,6",
            /* L */ "76", "0,0 0,6 4,6",
            /* M */ "77", "0,6 0,0 2,3 4,0 4,6",
            /* N */ "78", "0,6 0,0 4,6 4,0",
            /* O */ "79", "1,0 3,0 4,1 4,5 3,6 1,6 0,5 0,1 1,0",
            /* P */ "80", "0,6 0,0 3,0 4,1 4,2 3,3 0,3",
            /* Q */ "81", "1,0 3,0 4,1 4,5 3,6 1,6 0,5 0,1 1,0|2,4 4,6",
            /* R */ "82", "0,6 0,0 3,0 4,1 4,2 3,3 0,3|2,3 4,6",
            /* S */ "83", "4,1 3,0 1,0 0,1 0,2 1,3 3,3 4,4 4,5 3,6 1,6 0,5",
            /* T */ "84", "0,0 4,0|2,0 2,6",
            /* U */ "85", "0,0 0,5 1,6 3,6 4,5 4,0",
            /* V */ "86", "0,0 0,2 2,6 4,2 4,0",
            /* W */ "87", "0,0 0,4 1,6 2,4 3,6 4,4 4,0",
            /* X */ "88", "0,0 4,6|4,0 0,6",
            /* Y */ "89", "0,0 2,3 4,0|2,3 2,6",
            /* Z */ "90", "0,0 4,0 0,6 4,6",
            /* [ */ "91", "3,0 1,0 1,6 3,6",
            /* \ */ "92", "0,0 4,6",
            /* ] */ "93", "1,0 3,0 3,6 1,6",
            /* ^ */ "94", "0,2 2,0 4,2",
            /* _ */ "95", "0,6 4,6",
            /* ` */ "96", "1,0 2,1",
            /* { */ "123", "3,0 2,1 2,2 1,3 2,4 2,5 3,6",
            /* | */ "124", "2,0 2,6",
            /* } */ "125", "1,0 2,1 2,2 3,3 2,4 2,5 1,6",
            /* ~ */ "126", "0,2 1,1 2,2 3,3 4,2",

            "128", "=65",
            "129", "4,0 0,0 0,6 3,6 4,5 4,4 3,3 0,3",
            "130", "=66",
            "131", "4,0 0,0 0,6",
            "132", "3,0 3,3 4,3 4,6|1,0 1,3 0,3 0,6|1,0 3,0|0,6 4,6",
            "133", "=69",
            "134", "0,0 0,2 2,3 0,4 0,6|4,0 4,2 2,3 4,4 4,6|2,0 2,6",
            "135", "0,0 4,0 2,3 3,3 4,4 4,5 3,6 1,6 0,5",
            "136", "0,0 0,6 4,0 4,6",
            "137", "1,0 2,1 3,0|0,1 0,6 4,1 4,6",
            "138", "=75",
            "139", "4,6 4,0 1,0 0,3 0,6",
            "140", "=77",
            "141", "=72",
            "142", "=79",
            "143", "0,6 0,0 4,0 4,6",
            "144", "=80",
            "145", "=67",
            "146", "=84",
            "147", "4,0 0,6|0,0 2,3",
            "148", "2,0 2,6|1,2 3,2 3,4 1,4 1,2",
            "149", "=88",
            "150", "0,0 0,5 4,5 4,0|4,5 4,6",
            "151", "0,0 0,2 1,3 4,3|4,0 4,6",
            "152", "0,0 0,5 4,5 4,0|2,0 2,5",
            "153", "0,0 0,5 4,5 4,0|2,0 2,5|4,5 4,6",
            "154", "0,0 1,0 1,2 3,2 4,3 4,4 3,5 1,5 1,0",
            "155", "0,0 0,5 2,5 3,4 3,3 2,2 0,2|4,0 4,5",
            "156", "0,0 0,5 3,5 4,4 4,3 3,2 0,2",
            "157", "0,1 1,0 3,0 4,1 4,5 3,6 1,6 0,5|4,3 1,3",
            "158", "0,0 0,6|1,3 2,3|2,1 3,1 4,2 4,4 3,5 2,5 2,1",
            "159", "4,6 4,0 1,0 0,1 0,2 1,3 4,3|2,3 0,6"
        };

        /// <summary>Built once, the table is read only.</summary>
        static readonly Dictionary<int, Shape> Shapes = Build();

        /// <summary>A glyph's strokes, each a flat x,y list in font design units.</summary>
        sealed class Shape
        {
            /// <summary>
            /// Each entry is a flat list x0, y0, x1, y1, and so on, in design units. A two-element
            /// entry is a single dot.
            /// </summary>
            public int[][] Lines;
            /// <summary>
            /// The largest x over all strokes, used by DesignWidth for the advance.
            /// </summary>
            public int MaxX;
        }
    }
}
