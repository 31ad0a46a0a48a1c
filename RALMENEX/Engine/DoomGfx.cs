/*
 * Converts Doom graphics lumps read from a DoomWad into DoomImage pictures whose pixels index the
 * engine's main palette. BuildPaletteMap builds a 256-entry table from WAD palette index to main
 * palette index, and ComposeTexture, MapColours and FlatToImage apply that table to each pixel.
 * Patches are decoded from column posts into raw WAD-palette indices. Texture definitions from
 * PNAMES and TEXTURE1/TEXTURE2 are composited from those patches, and the results can be rescaled
 * and packed into a byte layout by ToVgaImage. Index 0 is treated as transparent when composing
 * textures, averaging in Resize and mapping colours.
 */
using System;
using System.Collections.Generic;
using System.Text;

// Графика Doom: патчи, текстуры, флаты и перевод их в основную палитру движка.
namespace RALMENEX.Engine
{
    public static class DoomGfx
    {
        // Для каждого цвета палитры WAD — ближайший индекс основной палитры (Palette.Main).
        public static byte[] BuildPaletteMap(byte[] doomPalette)
        {
            // The WAD palette is read as RGB triples for 256 entries, so it needs at least 768
            // bytes; a shorter array throws once i*3 runs past its end.
            var map = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                int r = doomPalette[i * 3], g = doomPalette[i * 3 + 1], b = doomPalette[i * 3 + 2];
                map[i] = NearestIndex(r, g, b);
            }
            return map;
        }

        public static byte NearestIndex(int r, int g, int b)
        {
            // 0..255 / 4 = 0..63
            int r6 = r >> 2, g6 = g >> 2, b6 = b >> 2;
            // The search is linear over all 256 entries. Only a strictly smaller distance replaces
            // the best, so on a tie the lower index wins. Example: input (200, 100, 40) is
            // compared as (50, 25, 10) on the same 0..63 scale as Palette.Main.
            int best = 0, bestD = int.MaxValue;
            for (int i = 0; i < 256; i++)
            {
                int dr = Palette.Main[i * 3] - r6, dg = Palette.Main[i * 3 + 1] - g6, db = Palette.Main[i * 3 + 2] - b6;
                // перцептивные веса ближе к яркости глаза, чем равные
                int d = dr * dr * 3 + dg * dg * 4 + db * db * 2;
                if (d < bestD) { bestD = d; best = i; }
            }

            return (byte)best;
        }

        // --- формат патча (столбы) ------------------------------------------

        public static DoomImage ReadPatch(ArraySegment<byte> lump)
        {
            // All reads are relative to p, and every bound is checked against p + lump.Count
            // rather than against the whole array.
            var d = lump.Array; int p = lump.Offset;
            // The header is 8 bytes: unsigned width and height, then signed left and top offsets.
            if (lump.Count < 8) return null;
            int width  = BitConverter.ToUInt16(d, p);
            int height = BitConverter.ToUInt16(d, p + 2);
            int left   = BitConverter.ToInt16(d, p + 4);
            int top    = BitConverter.ToInt16(d, p + 6);
            if (width <= 0 || height <= 0 || width > 4096 || height > 4096) return null;
            // After the header comes one 4-byte column offset per column, so a width of 100 needs
            // at least 408 bytes.
            if (8 + width * 4 > lump.Count) return null;

            var img = new DoomImage(width, height, left, top);
            for (int x = 0; x < width; x++)
            {
                // Column offsets count from the start of the lump. A column whose offset falls
                // outside the lump is skipped and its pixels are left unwritten.
                int colOfs = BitConverter.ToInt32(d, p + 8 + x * 4);
                if (colOfs < 0 || colOfs >= lump.Count) continue;
                int o = p + colOfs;
                // Each post is a top row, a length, one unused byte, that many pixel bytes and one
                // more unused byte. The loop needs both header bytes inside the lump and stops at
                // the 0xFF terminator.
                while (o + 1 < p + lump.Count)
                {
                    int topDelta = d[o];
                    if (topDelta == 0xFF) break;
                    int len = d[o + 1]; o += 3; // смещение, длина и байт-заполнитель
                    // A post whose pixels would run past the lump ends the column instead of
                    // reading out of range.
                    if (o + len > p + lump.Count) break;
                    for (int i = 0; i < len; i++)
                    {
                        int py = topDelta + i;
                        if (py >= 0 && py < height) img.Pixels[py * width + x] = d[o + i];
                    }
                    // Example: post bytes 5, 3, pad, a, b, c, pad write a, b and c to rows 5, 6
                    // and 7, and o moves forward 7 bytes to the next post.
                    o += len + 1;
                }
            }

            // The pixels are still WAD-palette indices; ComposeTexture or MapColours translate
            // them later.
            return img;
        }

        // --- TEXTUREx -------------------------------------------------------

        public sealed class TextureDef
        {
            public string Name;
            public int W, H;
            /// <summary>
            /// The three lists run in parallel with one entry per patch placement: origin X, origin
            /// Y and an index into the PNAMES list.
            /// </summary>
            public readonly List<int> PatchX = new List<int>();
            public readonly List<int> PatchY = new List<int>();
            public readonly List<int> PatchIndex = new List<int>();
        }

        public static Dictionary<string, TextureDef> ReadTextures(DoomWad wad)
        {
            // Keys ignore case. TEXTURE2 is read after TEXTURE1, so a texture with the same name
            // in TEXTURE2 replaces the earlier one. Without PNAMES the dictionary is returned
            // empty.
            var result = new Dictionary<string, TextureDef>(StringComparer.OrdinalIgnoreCase);
            var patchNames = ReadPatchNames(wad);
            if (patchNames == null) return result;

            ReadTextureLump(wad, "TEXTURE1", patchNames, result);
            ReadTextureLump(wad, "TEXTURE2", patchNames, result);
            return result;
        }

        static List<string> ReadPatchNames(DoomWad wad)
        {
            int idx = wad.Find("PNAMES");
            if (idx < 0) return null;
            var d = wad.Read(idx);
            if (d == null || d.Length < 4) return null;
            int count = BitConverter.ToInt32(d, 0);

            // PNAMES is a 32-bit count followed by 8-byte zero-padded names. The long cast keeps
            // count*8 from overflowing before it is compared with the lump length.
            if (count < 0 || 4 + (long)count * 8 > d.Length) return null;
            var list = new List<string>(count);
            for (int i = 0; i < count; i++)
                list.Add(Encoding.ASCII.GetString(d, 4 + i * 8, 8).TrimEnd('\0'));
            return list;
        }

        static void ReadTextureLump(DoomWad wad, string lump, List<string> patchNames, Dictionary<string, TextureDef> result)
        {
            int idx = wad.Find(lump);
            if (idx < 0) return;
            var d = wad.Read(idx);
            if (d == null || d.Length < 4) return;
            int count = BitConverter.ToInt32(d, 0);
            // The lump starts with a count and that many 32-bit offsets to texture records. A
            // missing or too-short lump, or a count that doesn't fit, adds nothing.
            if (count < 0 || 4 + (long)count * 4 > d.Length) return;
            for (int i = 0; i < count; i++)
            {
                int p = BitConverter.ToInt32(d, 4 + i * 4);

                // A record needs 22 header bytes. Records that are too short, or whose patch list
                // runs past the lump, are skipped while the remaining records are still read.
                if (p < 0 || (long)p + 22 > d.Length) continue;
                var t = new TextureDef();
                // The name takes 8 bytes at p, width is at +12, height at +14 and the patch count
                // at +20; the bytes in between are not read.
                t.Name = Encoding.ASCII.GetString(d, p, 8).TrimEnd('\0');
                t.W = BitConverter.ToUInt16(d, p + 12);
                t.H = BitConverter.ToUInt16(d, p + 14);
                int pc = BitConverter.ToUInt16(d, p + 20);
                // последний mappatch — p + 22 + (pc-1)*10 + 10 = p + 22 + pc*10
                if (p + 22 + pc * 10 > d.Length) continue;
                for (int j = 0; j < pc; j++)
                {
                    int o = p + 22 + j * 10;
                    t.PatchX.Add(BitConverter.ToInt16(d, o));
                    t.PatchY.Add(BitConverter.ToInt16(d, o + 2));

                    // Only the first six bytes of each 10-byte entry are used. The patch number is
                    // not range-checked here; ComposeTexture skips numbers outside patchNames.
                    t.PatchIndex.Add(BitConverter.ToUInt16(d, o + 4));
                }

                result[t.Name] = t;
            }
        }

        public static DoomImage ComposeTexture(DoomWad wad, TextureDef texture, List<string> patchNames, byte[] paletteMap)
        {
            // Patches are drawn in list order, so later ones overwrite earlier ones where they
            // overlap. A patch missing from the WAD or failing to decode is skipped.
            if (texture == null || texture.W <= 0 || texture.H <= 0) return null;
            var img = new DoomImage(texture.W, texture.H, 0, 0);
            for (int i = 0; i < texture.PatchIndex.Count; i++)
            {
                int pi = texture.PatchIndex[i];
                if (pi < 0 || pi >= patchNames.Count) continue;
                int li = wad.Find(patchNames[pi]);
                if (li < 0) continue;
                var patch = ReadPatch(wad.Segment(li));
                if (patch == null) continue;
                int px = texture.PatchX[i], py = texture.PatchY[i];
                for (int y = 0; y < patch.H; y++)
                {
                    int ty = py + y;
                    if (ty < 0 || ty >= texture.H) continue;
                    for (int x = 0; x < patch.W; x++)
                    {
                        int tx = px + x;
                        // Pixels outside the texture are clipped. Example: a patch at X = -8 with
                        // width 16 lands only its columns 8..15 in texture columns 0..7.
                        if (tx < 0 || tx >= texture.W) continue;
                        byte c = patch.Pixels[y * patch.W + x];
                        // Skipping index 0 lets earlier patches show through; every other index is
                        // translated with paletteMap.
                        if (c == 0) continue; // 0 — прозрачность
                        img.Pixels[ty * texture.W + tx] = paletteMap[c];
                    }
                }
            }

            return img;
        }

        // --- масштабирование --------------------------------------------------

        public static DoomImage Resize(DoomImage source, int targetW, int targetH, byte[] paletteMap)
        {
            // Each target pixel averages the source block [sx0,sx1)×[sy0,sy1). Source pixels are
            // looked up in Palette.Main, so the source must already use main palette indices.
            if (source == null || targetW <= 0 || targetH <= 0) return null;
            var img = new DoomImage(targetW, targetH, 0, 0);
            if (source.W > 0 && source.H > 0)
            {
                // Offsets scale with the size, and integer division truncates toward zero.
                // Example: Left -5 with width 10 resized to 4 gives -20 / 10 = -2.
                img.Left = source.Left * targetW / source.W;
                img.Top = source.Top * targetH / source.H;
            }

            for (int y = 0; y < targetH; y++)
            {
                int sy0 = y * source.H / targetH, sy1 = (y + 1) * source.H / targetH;
                if (sy1 <= sy0) sy1 = sy0 + 1;
                if (sy1 > source.H) sy1 = source.H;
                for (int x = 0; x < targetW; x++)
                {
                    // Example: width 10 resized to 4 gives blocks 0..2, 2..5, 5..7 and 7..10,
                    // which are 2, 3, 2 and 3 columns wide. Width 2 resized to 4 gives 0..0 for x
                    // = 1, which is widened to one column.
                    int sx0 = x * source.W / targetW, sx1 = (x + 1) * source.W / targetW;
                    if (sx1 <= sx0) sx1 = sx0 + 1;
                    if (sx1 > source.W) sx1 = source.W;
                    int r = 0, g = 0, b = 0, n = 0, count = 0;
                    for (int sy = sy0; sy < sy1; sy++)
                    for (int sx = sx0; sx < sx1; sx++)
                    {
                        count++;
                        byte c = source.Pixels[sy * source.W + sx];
                        if (c == 0) continue;

                        n++;
                        r += Palette.Main[c * 3]; g += Palette.Main[c * 3 + 1]; b += Palette.Main[c * 3 + 2];
                    }

                    // The pixel is written only if at least half of the block is opaque. With 3 of
                    // 6 opaque, 6 < 6 is false and the pixel is mixed; with 2 of 6 it stays
                    // unwritten.
                    if (count == 0 || n * 2 < count) continue;
                    // The averages are on the 0..63 scale. Shifting them left by 2 lets
                    // NearestIndex shift them back to the same scale.
                    byte mixed = NearestIndex((r / n) << 2, (g / n) << 2, (b / n) << 2);
                    img.Pixels[y * targetW + x] = mixed;
                }
            }

            return img;
        }

        public static DoomImage ResizeNearest(DoomImage source, int targetW, int targetH)
        {
            // Each target pixel copies one source index by floor scaling with no palette lookup,
            // so transparent 0 stays 0. The clamps keep sx and sy inside the source.
            if (source == null || targetW <= 0 || targetH <= 0) return null;
            var img = new DoomImage(targetW, targetH, 0, 0);
            img.Left = source.W > 0 ? source.Left * targetW / source.W : 0;
            img.Top = source.H > 0 ? source.Top * targetH / source.H : 0;
            for (int y = 0; y < targetH; y++)
            {
                int sy = y * source.H / targetH;
                if (sy >= source.H) sy = source.H - 1;
                for (int x = 0; x < targetW; x++)
                {
                    int sx = x * source.W / targetW;
                    if (sx >= source.W) sx = source.W - 1;
                    img.Pixels[y * targetW + x] = source.Pixels[sy * source.W + sx];
                }
            }

            return img;
        }

        public static DoomImage MapColours(DoomImage source, byte[] paletteMap)
        {
            if (source == null) return null;
            // Size and offsets are copied unchanged; 0 stays transparent, and every other index
            // goes through paletteMap.
            var img = new DoomImage(source.W, source.H, source.Left, source.Top);
            for (int i = 0; i < source.Pixels.Length; i++)
                img.Pixels[i] = source.Pixels[i] == 0 ? (byte)0 : paletteMap[source.Pixels[i]];
            return img;
        }

        public static DoomImage FlatToImage(byte[] flat, int size, byte[] paletteMap)
        {
            // The flat is read as size*size bytes, row by row. Every index, including 0, is
            // mapped, so flats have no transparency. The size normally comes from ReadFlat's out
            // value.
            var img = new DoomImage(size, size, 0, 0);
            for (int i = 0; i < size * size; i++) img.Pixels[i] = paletteMap[flat[i]];
            return img;
        }

        // --- упаковка DoomImage в байты -------------------------------------
        // 8 байт заголовка (ширина, высота, смещения влево и вверх), затем пиксели построчно.
        public static byte[] ToVgaImage(DoomImage image)
        {
            if (image == null) return null;
            // The header has the same fields as a patch header, but the pixels follow row by row
            // with no column posts. Example: a 64×64 image packs into 8 + 4096 = 4104 bytes.
            var bytes = new byte[8 + image.W * image.H];
            BitConverter.GetBytes((ushort)image.W).CopyTo(bytes, 0);
            BitConverter.GetBytes((ushort)image.H).CopyTo(bytes, 2);
            BitConverter.GetBytes((short)image.Left).CopyTo(bytes, 4);
            BitConverter.GetBytes((short)image.Top).CopyTo(bytes, 6);
            Buffer.BlockCopy(image.Pixels, 0, bytes, 8, image.Pixels.Length);
            return bytes;
        }
    }
}
