using System;
using System.Diagnostics;
using System.Threading;
using RALMENEX.Engine;
using RALMENEX.Win32;

namespace RALMENEX.Prototypes
{
    /// <summary>
    /// Runs a prototype in its own window on a 320x200 frame. Prototypes load no game data: they
    /// set their own palette, and the host writes their text with the engine's AiFont.
    /// </summary>
    internal static class ProtoHost
    {
        public const int ViewW = 320, ViewH = 200;

        // Steps a second, near the 70 Hz VGA retrace the old programs ran at.
        private const int StepsPerSecond = 70;

        // Glyph box and advance of Text, in pixels.
        private const int GlyphW = 4, GlyphH = 7, SpaceAdvance = 3;

        public abstract class Prototype
        {
            public abstract string Id { get; }
            public abstract string Title { get; }
            /// <summary>Where the old program lives.</summary>
            public abstract string Source { get; }
            public abstract string Description { get; }
            public abstract void Init();
            /// <summary>One step: read Kbd, draw the whole frame into Vga.Buffer.</summary>
            public abstract void Frame(int frame);
        }

        /// <summary>An embedded VGAED container, or null when there is none by that name.</summary>
        public static VgaContainer.Container LoadAsset(string fileName)
        {
            byte[] data = ProtoAssets.Get(fileName);
            return data == null ? null : VgaContainer.Load(data);
        }

        /// <summary>Writes text into the frame in palette colour color; the top of the line is y.</summary>
        public static void Text(int x, int y, string text, int color)
        {
            for (int i = 0; i < text.Length; i++)
            {
                int c = text[i];
                byte[] glyph = AiFont.Render(c, GlyphW, GlyphH);
                if (glyph == null)
                {
                    x += SpaceAdvance;
                    continue;
                }
                for (int gy = 0; gy < GlyphH; gy++)
                    for (int gx = 0; gx < GlyphW; gx++)
                        if (glyph[gy * GlyphW + gx] != 0) Vga.PutPixel(x + gx, y + gy, (byte)color);
                x += AiFont.DesignWidth(c);
            }
        }

        /// <summary>The window loop: Esc closes it, F11 toggles fullscreen.</summary>
        public static int Run(Prototype prototype, int scale)
        {
            Vga.Init(ViewW, ViewH);
            prototype.Init();
            // Every prototype writes its text in colour 255 and none of them draws with it, so it
            // is made white here.
            Palette.Main[255 * 3] = Palette.Main[255 * 3 + 1] = Palette.Main[255 * 3 + 2] = 63;
            Palette.SetGamma(0);

            bool fullscreen = Config.Fullscreen;
            using (Win32Window window = new Win32Window(prototype.Title, ViewW, ViewH, scale, fullscreen))
            using (Presenter presenter = new Presenter(ViewW, ViewH))
            {
                window.Stretch = Config.StretchMode;
                long step = Stopwatch.Frequency / StepsPerSecond;
                long due = Stopwatch.GetTimestamp();
                for (int frame = 0; ; frame++)
                {
                    window.PumpMessages();
                    if (window.Closed) break;
                    Kbd.Update(window);
                    if (Kbd.WasPressed(Kbd.SDLK_ESCAPE)) break;
                    if (Kbd.WasPressed(Kbd.SDLK_F11))
                    {
                        fullscreen = !fullscreen;
                        window.SetFullscreen(fullscreen);
                    }
                    prototype.Frame(frame);
                    presenter.Present(window);

                    due += step;
                    long wait = (due - Stopwatch.GetTimestamp()) * 1000 / Stopwatch.Frequency;
                    if (wait > 0) Thread.Sleep((int)wait);
                    // A slow machine runs as fast as it can rather than racing to catch up.
                    else if (wait < -100) due = Stopwatch.GetTimestamp();
                }
            }
            return 0;
        }
    }
}
