using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using RALMENEX.Engine;

namespace RALMENEX.Win32
{
    /// <summary>
    /// Turns the 8-bit frame in Vga.Buffer into colour through the current palette and hands it
    /// to a window.
    /// </summary>
    public sealed class Presenter : IDisposable
    {
        private readonly int width, height;
        private readonly int[] pixels;
        private readonly int[] colors = new int[256];
        private readonly Bitmap frame;

        public Presenter(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new int[width * height];
            frame = new Bitmap(width, height, PixelFormat.Format32bppRgb);
        }

        public void Present(Win32Window window)
        {
            // Palette.Colors holds red in the low byte; the bitmap wants it in the third.
            uint[] palette = Palette.Colors;
            for (int i = 0; i < 256; i++)
            {
                uint c = palette[i];
                colors[i] = (int)((c & 0xFF00FF00u) | ((c & 0xFF) << 16) | ((c >> 16) & 0xFF));
            }
            byte[] screen = Vga.Buffer;
            int count = Math.Min(pixels.Length, screen.Length);
            for (int i = 0; i < count; i++) pixels[i] = colors[screen[i]];

            BitmapData data = frame.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
            try { Marshal.Copy(pixels, 0, data.Scan0, pixels.Length); }
            finally { frame.UnlockBits(data); }
            window.Show(frame);
        }

        /// <summary>Writes the frame as it stands in Vga.Buffer to a 24-bit BMP.</summary>
        public void SaveBmp(string path)
        {
            Program.WriteBmp(path, width, height);
        }

        public void Dispose()
        {
            frame.Dispose();
        }
    }
}
