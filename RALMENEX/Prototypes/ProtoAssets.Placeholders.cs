using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RALMENEX.Prototypes
{
    internal static partial class ProtoAssets
    {
        // The art of HERO1.VGA, TILE1.VGA and SMOKE.VGA is not in the project. Each stands here as
        // a blank VGAED container holding the frames EscapadeDemo, VgaMazeDemo and TrubaDemo read,
        // every frame a box of one colour: the hero 20x20 (fire frames in a second colour), the
        // tiles 16x16, the smoke 4x4 (darker as it ages).
        private static void Build()
        {
            blobs = new Dictionary<string, string>();
            blobs["HERO1.VGA"] = Convert.ToBase64String(Container(20,
                new[] { "stL", "stR", "go1R", "go3R", "go4R", "fi1R", "fi2R" },
                new byte[] { 1, 1, 1, 1, 1, 2, 2 }));
            blobs["TILE1.VGA"] = Convert.ToBase64String(Container(16,
                new[] { "back0a", "tile1a", "tile2a" },
                new byte[] { 3, 4, 5 }));
            blobs["SMOKE.VGA"] = Convert.ToBase64String(Container(4,
                new[] { "smoke1", "smoke2", "smoke3", "smoke4" },
                new byte[] { 1, 5, 5, 3 }));
        }

        // Version '1' container: "VGAED", the version byte, a 768-byte 6-bit palette, then per
        // image its name, a NUL, ushort width and height and the pixels.
        private static byte[] Container(int size, string[] names, byte[] colors)
        {
            byte[] palette = new byte[768];
            byte[][] rgb = { new byte[] { 0, 0, 0 }, new byte[] { 50, 50, 56 }, new byte[] { 63, 48, 8 },
                new byte[] { 6, 8, 20 }, new byte[] { 30, 20, 10 }, new byte[] { 32, 32, 36 } };
            for (int i = 0; i < rgb.Length; i++) Buffer.BlockCopy(rgb[i], 0, palette, i * 3, 3);

            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("VGAED1"));
            w.Write(palette);
            for (int i = 0; i < names.Length; i++)
            {
                w.Write(Encoding.ASCII.GetBytes(names[i]));
                w.Write((byte)0);
                w.Write((ushort)size);
                w.Write((ushort)size);
                byte[] pixels = new byte[size * size];
                for (int p = 0; p < pixels.Length; p++) pixels[p] = colors[i];
                w.Write(pixels);
            }
            w.Flush();
            return ms.ToArray();
        }
    }
}
