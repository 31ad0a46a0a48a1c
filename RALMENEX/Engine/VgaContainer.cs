/*
 * Reads images in two forms. VgaImage.FromRaw reads a single lump body. VgaContainer.Load reads a
 * "VGAED" file holding a 768-byte palette followed by named images. Load stops at the first entry
 * that is empty or does not fit and keeps what it read so far. ApplyPalette copies a loaded
 * palette into Palette.Main, then rebuilds the brightness table and resets gamma.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace RALMENEX.Engine
{
    // Картинка: размеры, точка привязки и пиксели по строкам.
    public sealed class VgaImage
    {
        public readonly int W, H;      // ширина и высота
        public readonly int SX, SY;    // точка привязки
        public readonly byte[] Pixels; // w*h байт, строка за строкой

        public VgaImage(int w, int h, int sx, int sy, byte[] pixels)
        {
            W = w; H = h; SX = sx; SY = sy; Pixels = pixels;
        }

        // Тело лампы: `ushort w,h; short sx,sy; byte[w*h]'; байты после пикселей не читаются.
        public static VgaImage FromRaw(byte[] raw, string name = null)
        {
            // Fatal is thrown for a short header or for a body holding fewer than w*h pixel bytes.
            // A 16 by 16 image needs at least 264 bytes.
            if (raw.Length < 8) throw new Fatal("Изображение короче заголовка");
            int w = BitConverter.ToUInt16(raw, 0), h = BitConverter.ToUInt16(raw, 2);
            int sx = BitConverter.ToInt16(raw, 4), sy = BitConverter.ToInt16(raw, 6);
            int need = w * h;
            if (raw.Length < 8 + need)
                throw new Fatal("Изображение " + w + "x" + h + " обрезано: " + raw.Length + " < " + (8 + need));
            byte[] pix = new byte[need];
            Buffer.BlockCopy(raw, 8, pix, 0, need);
            return new VgaImage(w, h, sx, sy, pix);
        }
    }

    // Контейнер `VGAED': палитра и именованные изображения.
    public static class VgaContainer
    {
        public sealed class Item
        {
            public string Name;
            public VgaImage Image;
        }

        public sealed class Container
        {
            public byte[] Palette = new byte[768];
            // Изображения по имени, без учёта регистра.
            public readonly Dictionary<string, VgaImage> Images = new Dictionary<string, VgaImage>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// An unknown name returns null.
            /// </summary>
            public VgaImage Get(string name) { VgaImage v; return Images.TryGetValue(name, out v) ? v : null; }
        }

        // Сигнатура `VGAED' и место под палитру
        public static bool LooksLikeContainer(byte[] data)
        {
            // The length must cover six header bytes plus the palette. Only the five signature
            // bytes are compared here; byte 5 is read later as the version.
            if (data == null || data.Length < 6 + 768) return false;
            for (int i = 0; i < "VGAED".Length; i++)
                if (data[i] != (byte)"VGAED"[i]) return false;
            return true;
        }

        public static Container Load(string path) { return Load(File.ReadAllBytes(path)); }

        public static Container Load(byte[] data)
        {
            if (!LooksLikeContainer(data)) return null;
            // Version '2' adds a header byte, so the palette starts at 7 instead of 6, and each
            // image carries an anchor.
            bool withAnchors = data[5] == 0x32;           // версия `2': у изображений есть точка привязки
            int pos = withAnchors ? 7 : 6;
            if (pos + 768 > data.Length) return null;
            Container container = new Container();
            Buffer.BlockCopy(data, pos, container.Palette, 0, 768);
            pos += 768;

            while (pos < data.Length)
            {
                int nameLength = 0, scan = pos;     // имя не длиннее 40 байт; первый NUL завершает имя
                while (scan < data.Length && nameLength < 40 && data[scan] != 0) { nameLength++; scan++; }
                // A NUL right at pos, meaning an empty name, ends the list.
                if (nameLength == 0) break;
                string name = Encoding.ASCII.GetString(data, pos, nameLength);
                // Moves past the terminating NUL.
                pos = scan + 1;

                int w, h;
                int sx = 0, sy = 0;
                if (withAnchors)
                {
                    if (pos + 8 > data.Length) break;
                    w = BitConverter.ToUInt16(data, pos);
                    h = BitConverter.ToUInt16(data, pos + 2);
                    sx = BitConverter.ToInt16(data, pos + 4);
                    sy = BitConverter.ToInt16(data, pos + 6);
                    pos += 8;
                }
                else
                {
                    if (pos + 4 > data.Length) break;
                    w = BitConverter.ToUInt16(data, pos);
                    h = BitConverter.ToUInt16(data, pos + 2);
                    pos += 4;
                }
                int need = w * h;
                // A zero size or pixels running past the end stop reading, but images already read
                // are kept.
                if (w <= 0 || h <= 0 || need <= 0 || pos + need > data.Length) break;

                byte[] pix = new byte[need];
                Buffer.BlockCopy(data, pos, pix, 0, need);
                pos += need;
                // A repeated name replaces the earlier image.
                container.Images[name] = new VgaImage(w, h, sx, sy, pix);
            }
            return container;
        }

        // Палитра контейнера становится основной.
        public static void ApplyPalette(Container container)
        {
            if (container == null) return;
            Buffer.BlockCopy(container.Palette, 0, Palette.Main, 0, 768);
            Palette.RebuildBright();
            Palette.SetGamma(0);
        }
    }
}
