/*
 * Keeps one 8-bit frame buffer of SCRW by SCRH bytes stored row by row, plus a clip rectangle with
 * inclusive edges and a drawing offset. Every write goes through PutPixel, which drops pixels
 * outside the clip. Sprite blits add the offset, shift by the image anchor, optionally mirror, and
 * treat colour 0 as transparent. SprF instead passes each opaque pixel to a callback, such as
 * SmokeSprFunc or FlameSprFunc, which blends it with the buffer through Palette tables.
 */
using System;

namespace RALMENEX.Engine
{
    // Графика: 8-битный экранный буфер с прямоугольником клипа и смещением.
    public static class Vga
    {
        public static int SCRW = 320, SCRH = 200; // VIRTUAL_W x VIRTUAL_H
        public static byte[] Buffer = new byte[320 * 200];

        private static int cx1, cx2, cy1, cy2; // абсолютные границы клипа
        private static int offx, offy;         // смещение, его прибавляют блиты спрайтов

        public static void Init(int width, int height)
        {
            // Replaces the buffer and resets the offset to zero and the clip to the full screen,
            // so it must follow any size change.
            SCRW = width; SCRH = height;
            Buffer = new byte[SCRW * SCRH];
            Offset(0, 0);
            SetRect(0, SCRW, 0, SCRH);
        }

        public static int OffsetX { get { return offx; } }
        public static int OffsetY { get { return offy; } }
        public static void Offset(int ox, int oy) { offx = ox; offy = oy; }

        // Центрирует поле 320x200 на экране; без центрирования смещение нулевое.
        public static void Center(bool on)
        {
            // A 640 by 480 screen gives the offset (160, 140).
            if (on) Offset(SCRW / 2 - 320 / 2, SCRH / 2 - 200 / 2);
            else Offset(0, 0);
        }

        public static void SetRect(int x, int w, int y, int h)
        {
            // The arguments are x, width, y, height, and the stored edges are inclusive and cut to
            // the screen. SetRect(10, 100, 0, 50) gives x 10..109 and y 0..49.
            cx1 = x; cx2 = x + w - 1; cy1 = y; cy2 = y + h - 1;
            if (cx1 < 0) cx1 = 0; if (cx2 >= SCRW) cx2 = SCRW - 1;
            if (cy1 < 0) cy1 = 0; if (cy2 >= SCRH) cy2 = SCRH - 1;
        }

        // Координаты уже с прибавленным смещением
        public static void PutPixel(int x, int y, byte c)
        {
            if (x >= cx1 && x <= cx2 && y >= cy1 && y <= cy2)
                Buffer[y * SCRW + x] = c;
        }

        public static byte GetPixel(int x, int y)
        {
            if (x >= cx1 && x <= cx2 && y >= cy1 && y <= cy2)
                return Buffer[y * SCRW + x];
            // Outside the clip this returns 0, so MapPixel there reads 0 and its write is dropped.
            return 0;
        }

        public static void MapPixel(int x, int y, byte[] cmap)
        {
            byte c = GetPixel(x, y);
            PutPixel(x, y, cmap[c]);
        }

        public static void Dot(int x, int y, byte c) { PutPixel(x, y, c); }

        public static void Clr(int x, int w, int y, int h, byte c)
        {
            // Clipped once for the whole rectangle rather than pixel by pixel.
            int x1 = x, x2 = x + w - 1, y1 = y, y2 = y + h - 1;
            if (x1 < cx1) x1 = cx1; if (x2 > cx2) x2 = cx2;
            if (y1 < cy1) y1 = cy1; if (y2 > cy2) y2 = cy2;
            if (x1 > x2 || y1 > y2) return;
            for (int yy = y1; yy <= y2; yy++)
            {
                int row = yy * SCRW;
                for (int xx = x1; xx <= x2; xx++) Buffer[row + xx] = c;
            }
        }

        public static void DrawSpr(int x, int y, VgaImage i, int d, int c)
        {
            if (i == null) return;
            x += offx; y += offy;
            // Bit 0 of d mirrors horizontally and bit 1 vertically; a mirrored axis counts the
            // anchor from the far edge. With W 20 and SX 5, x 100 puts the left edge at 95, or at
            // 85 when mirrored.
            if ((d & 1) != 0) x = x - i.W + i.SX; else x -= i.SX;
            if ((d & 2) != 0) y = y - i.H + i.SY; else y -= i.SY;
            // This only rejects sprites wholly outside the clip. Partial overlap is clipped per
            // pixel in PutPixel.
            if (x + i.W < cx1 || x > cx2 || y + i.H < cy1 || y > cy2) return;

            byte[] p = i.Pixels;
            for (int v = 0; v < i.H; v++)
            {
                int srcrow = v * i.W;
                int yy = (d & 2) != 0 ? i.H - v - 1 : v;
                int dy = y + yy;
                for (int u = 0; u < i.W; u++)
                {
                    byte col = p[srcrow + u];
                    if (col == 0) continue;
                    // цвета 112..127 перекрашиваются в диапазон, начинающийся с c
                    if (c != 0 && col >= 112 && col <= 127) col = (byte)(col - 112 + c);
                    int xx = (d & 1) != 0 ? i.W - u - 1 : u;
                    PutPixel(x + xx, dy, col);
                }
            }
        }

        /// <summary>
        /// Pic and Spr draw identically; Spr2 is the horizontally mirrored form.
        /// </summary>
        public static void Pic(int x, int y, VgaImage i) { DrawSpr(x, y, i, 0, 0); }
        public static void Spr(int x, int y, VgaImage i) { DrawSpr(x, y, i, 0, 0); }
        public static void Spr2(int x, int y, VgaImage i) { DrawSpr(x, y, i, 1, 0); }

        // Шахматка на половине пикселей
        public static void FuzzSpr(int x, int y, VgaImage i, int d)
        {
            if (i == null) return;
            x += offx; y += offy;
            if ((d & 1) != 0) x = x - i.W + i.SX; else x -= i.SX;
            if ((d & 2) != 0) y = y - i.H + i.SY; else y -= i.SY;
            if (x + i.W < cx1 || x > cx2 || y + i.H < cy1 || y > cy2) return;

            byte[] p = i.Pixels;
            for (int v = 0; v < i.H; v++)
            {
                int srcrow = v * i.W;
                int yy = (d & 2) != 0 ? i.H - v - 1 : v;
                int dy = y + yy;
                for (int u = 0; u < i.W; u++)
                {
                    byte col = p[srcrow + u];
                    if (col == 0) continue;
                    int xx = (d & 1) != 0 ? i.W - u - 1 : u;
                    // The checkerboard uses screen coordinates, so the pattern stays fixed on
                    // screen while the sprite moves.
                    int px = x + xx;
                    if (((px + dy) & 1) != 0) continue; // нечётные клетки не пишем
                    PutPixel(px, dy, col);
                }
            }
        }

        public static void ManSpr(int x, int y, VgaImage i, int c) { DrawSpr(x, y, i, 0, c); }
        public static void ManSpr2(int x, int y, VgaImage i, int c) { DrawSpr(x, y, i, 1, c); }

        // Сдвиг на размер спрайта по отражённым осям
        public static void RotSpr(int x, int y, VgaImage i, int d)
        {
            // Moves the point by the full width or height on each mirrored axis, then draws.
            x += i.W * ((d & 1) != 0 ? 1 : 0);
            y += i.H * ((d & 2) != 0 ? 1 : 0);
            DrawSpr(x, y, i, d, 0);
        }

        // Спрайт через функцию пикселя (цветовые эффекты), без экранного смещения
        public delegate void SprFunc(int x, int y, byte c);

        public static void SprF(int x, int y, VgaImage i, SprFunc f)
        {
            if (i == null) return;
            // Only the anchor is applied here: no offset, no mirroring and no clipping. Clipping
            // depends on what f does.
            x -= i.SX; y -= i.SY;
            byte[] p = i.Pixels;
            int n = 0;
            for (int yy = y; yy < y + i.H; yy++)
                for (int xx = x; xx < x + i.W; xx++)
                {
                    byte col = p[n++];
                    if (col != 0) f(xx, yy, col);
                }
        }

        public static void RemapRect(int x, int y, int w, int h, byte[] cmap)
        {
            // Each pixel goes through MapPixel, so pixels outside the clip stay untouched.
            for (int xx = x; xx < x + w; xx++)
                for (int yy = y; yy < y + h; yy++) MapPixel(xx, yy, cmap);
        }

        // То же, но по строке row таблицы из 256-байтных строк
        public static void RemapRect(int x, int y, int w, int h, byte[] cmap, int row)
        {
            // row selects a 256-byte slice of cmap, so row 3 maps colour s through cmap[768 + s].
            int rowStart = row * 256;
            for (int xx = x; xx < x + w; xx++)
                for (int yy = y; yy < y + h; yy++)
                {
                    byte s = GetPixel(xx, yy);
                    PutPixel(xx, yy, cmap[rowStart + s]);
                }
        }

        // Смешение с фоном через таблицу MixMap; без таблицы берётся среднее.
        public static void SmokeSprFunc(int x, int y, byte c)
        {
            byte s = GetPixel(x, y);
            // Without MixMap, the result is the average of the low six bits of c and the
            // background colour.
            if (!Palette.MixMapLoaded) { PutPixel(x, y, (byte)(((c & 0x3f) + s) >> 1)); return; }
            // These byte additions wrap modulo 256. The adjusted c selects a 256-entry row of
            // MixMap and the background colour selects the column.
            c += Palette.Bright[s];
            c += 0x60;
            c ^= 0x0f;
            PutPixel(x, y, Palette.MixMap[(c << 8) | s]);
        }

        // Огонь: цвет с учётом яркости фона выбирается из 16-элементной таблицы.
        public static void FlameSprFunc(int x, int y, byte c)
        {
            byte s = GetPixel(x, y);
            c += Palette.Bright[s];
            // Only the low four bits of colour plus background brightness are used, so every
            // result comes from the 16 table entries.
            PutPixel(x, y, flameTab[c & 0x0f]);
        }

        private static readonly byte[] flameTab = new byte[16];
        /// <summary>
        /// Returns the array itself, so filling it through this property sets the colours
        /// FlameSprFunc draws.
        /// </summary>
        public static byte[] FlameTable { get { return flameTab; } }
    }
}
