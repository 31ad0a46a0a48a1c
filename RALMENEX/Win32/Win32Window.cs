using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using Forms = System.Windows.Forms;

namespace RALMENEX.Win32
{
    /// <summary>
    /// The window of the game, the editor and the prototypes: shows a fixed-size frame scaled to
    /// the client area, and collects keys (Windows virtual-key codes), mouse and wheel between
    /// polls. Nothing blocks: the caller's loop runs PumpMessages once a step.
    /// </summary>
    public sealed class Win32Window : IDisposable
    {
        public enum StretchMode { Nearest, PixelPerfect, Smooth }

        // VK_SHIFT, VK_CONTROL and VK_MENU as the form reports them, and the left-hand keys the
        // key table binds.
        private const int VkShift = 0x10, VkControl = 0x11, VkMenu = 0x12;
        private const int VkLShift = 0xA0, VkLControl = 0xA2, VkLMenu = 0xA4;

        /// <summary>Called after each presented frame with a drawing handle for FillRect,
        /// MeasureText and DrawText and the size of the client area.</summary>
        public Action<IntPtr, int, int> OverlayPainter;

        private readonly Surface form;
        private readonly int frameW, frameH;
        private readonly bool[] held = new bool[256];
        private readonly List<int> pressed = new List<int>();
        private readonly List<int> released = new List<int>();
        private readonly Dictionary<int, Font> fonts = new Dictionary<int, Font>();
        private readonly StringFormat textFormat;
        private int wheel;
        private int scale;
        private bool fullscreen, closed;
        private Bitmap back;

        public Win32Window(string title, int width, int height, int scale, bool fullscreen)
        {
            frameW = width;
            frameH = height;
            this.scale = scale;
            textFormat = (StringFormat)StringFormat.GenericTypographic.Clone();
            textFormat.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;

            form = new Surface();
            form.Text = title;
            form.BackColor = Color.Black;
            form.StartPosition = Forms.FormStartPosition.CenterScreen;
            // Scale 0 fits the frame to whatever size the window has, so it opens at twice the frame.
            form.ClientSize = new Size(width * (scale > 0 ? scale : 2), height * (scale > 0 ? scale : 2));
            form.KeyDown += OnKeyDown;
            form.KeyUp += OnKeyUp;
            // One notch is 120; away from the user is positive.
            form.MouseWheel += (s, e) => { wheel += e.Delta / 120; };
            // Keys released while another window had the focus never arrive, so nothing is left held.
            form.Deactivate += (s, e) => { Array.Clear(held, 0, held.Length); };
            form.Paint += (s, e) => { if (back != null) e.Graphics.DrawImageUnscaled(back, 0, 0); };
            form.FormClosed += (s, e) => { closed = true; };
            form.Show();
            if (fullscreen) SetFullscreen(true);
            form.Activate();
            Forms.Application.DoEvents();
        }

        public bool Closed { get { return closed; } }

        public string Title { get { return form.Text; } set { form.Text = value; } }

        public StretchMode Stretch { get; set; }

        /// <summary>Buttons held now: bit 1 left, bit 2 right.</summary>
        public int MouseButtons
        {
            get
            {
                Forms.MouseButtons down = Forms.Control.MouseButtons;
                return ((down & Forms.MouseButtons.Left) != 0 ? 1 : 0) | ((down & Forms.MouseButtons.Right) != 0 ? 2 : 0);
            }
        }

        /// <summary>Held now: bit 1 Shift, bit 2 Ctrl, bit 4 Alt.</summary>
        public int Modifiers
        {
            get { return (held[VkShift] ? 1 : 0) | (held[VkControl] ? 2 : 0) | (held[VkMenu] ? 4 : 0); }
        }

        public void PumpMessages()
        {
            if (!closed) Forms.Application.DoEvents();
        }

        public bool IsKeyDown(int vk)
        {
            return vk >= 0 && vk < held.Length && held[vk];
        }

        public int[] TakePressed()
        {
            int[] keys = pressed.ToArray();
            pressed.Clear();
            return keys;
        }

        public int[] TakeReleased()
        {
            int[] keys = released.ToArray();
            released.Clear();
            return keys;
        }

        /// <summary>Wheel notches since the last call, away from the user positive.</summary>
        public int TakeWheel()
        {
            int steps = wheel;
            wheel = 0;
            return steps;
        }

        /// <summary>The cursor in frame pixels, through the scale, stretch and letterbox of the last
        /// frame shown. A cursor beside the frame gives values outside it.</summary>
        public void MouseToFrame(out int x, out int y)
        {
            Point mouse = form.PointToClient(Forms.Control.MousePosition);
            Rectangle t = Target(form.ClientSize);
            if (t.Width <= 0 || t.Height <= 0) { x = y = -1; return; }
            x = (int)Math.Floor((mouse.X - t.X) * (double)frameW / t.Width);
            y = (int)Math.Floor((mouse.Y - t.Y) * (double)frameH / t.Height);
        }

        /// <summary>1 to 6 sizes the client area to that many times the frame; 0 keeps the window as
        /// it is and fits the frame into it.</summary>
        public void ApplyScale(int scale)
        {
            this.scale = scale;
            if (!fullscreen && scale > 0) form.ClientSize = new Size(frameW * scale, frameH * scale);
        }

        public void SetFullscreen(bool fullscreen)
        {
            if (this.fullscreen == fullscreen) return;
            this.fullscreen = fullscreen;
            if (fullscreen)
            {
                form.FormBorderStyle = Forms.FormBorderStyle.None;
                form.Bounds = Forms.Screen.FromControl(form).Bounds;
            }
            else
            {
                form.FormBorderStyle = Forms.FormBorderStyle.Sizable;
                int s = scale > 0 ? scale : 2;
                form.ClientSize = new Size(frameW * s, frameH * s);
                form.StartPosition = Forms.FormStartPosition.Manual;
                Rectangle area = Forms.Screen.FromControl(form).WorkingArea;
                form.Location = new Point(area.X + Math.Max(0, (area.Width - form.Width) / 2), area.Y + Math.Max(0, (area.Height - form.Height) / 2));
            }
        }

        public void Dispose()
        {
            closed = true;
            if (!form.IsDisposed)
            {
                form.Close();
                form.Dispose();
            }
            if (back != null) back.Dispose();
            back = null;
            foreach (Font font in fonts.Values) font.Dispose();
            fonts.Clear();
        }

        // ---- the frame ----

        /// <summary>Where the frame lands in a client area of the given size, centred.</summary>
        private Rectangle Target(Size client)
        {
            int w, h;
            if (Stretch == StretchMode.PixelPerfect)
            {
                // The biggest whole-number zoom that fits, at least 1.
                int k = Math.Max(1, Math.Min(client.Width / frameW, client.Height / frameH));
                w = frameW * k;
                h = frameH * k;
            }
            else if (client.Width * frameH <= client.Height * frameW)
            {
                w = client.Width;
                h = client.Width * frameH / frameW;
            }
            else
            {
                h = client.Height;
                w = client.Height * frameW / frameH;
            }
            return new Rectangle((client.Width - w) / 2, (client.Height - h) / 2, w, h);
        }

        /// <summary>Scales the frame into the client area, lets OverlayPainter draw over it and puts
        /// the result on the screen.</summary>
        internal void Show(Bitmap frame)
        {
            if (closed) return;
            Size client = form.ClientSize;
            // A minimised window has no client area to draw into.
            if (client.Width <= 0 || client.Height <= 0) return;
            if (back == null || back.Width != client.Width || back.Height != client.Height)
            {
                if (back != null) back.Dispose();
                back = new Bitmap(client.Width, client.Height, PixelFormat.Format32bppRgb);
            }
            using (Graphics g = Graphics.FromImage(back))
            using (ImageAttributes edges = new ImageAttributes())
            {
                g.Clear(Color.Black);
                g.InterpolationMode = Stretch == StretchMode.Smooth ? InterpolationMode.HighQualityBilinear : InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                // Keeps the smooth filter from blending the frame's edges with black.
                edges.SetWrapMode(WrapMode.TileFlipXY);
                g.DrawImage(frame, Target(client), 0, 0, frameW, frameH, GraphicsUnit.Pixel, edges);
                if (OverlayPainter != null)
                {
                    g.PixelOffsetMode = PixelOffsetMode.Default;
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    GCHandle dc = GCHandle.Alloc(g);
                    try { OverlayPainter(GCHandle.ToIntPtr(dc), client.Width, client.Height); }
                    finally { dc.Free(); }
                }
            }
            using (Graphics screen = form.CreateGraphics())
            {
                screen.DrawImageUnscaled(back, 0, 0);
            }
        }

        // ---- overlay drawing ----

        private static Graphics Dc(IntPtr dc)
        {
            return (Graphics)GCHandle.FromIntPtr(dc).Target;
        }

        private Font FontOf(bool bold, int size)
        {
            int key = size * 2 + (bold ? 1 : 0);
            Font font;
            if (!fonts.TryGetValue(key, out font))
            {
                font = new Font(FontFamily.GenericMonospace, Math.Max(1, size), bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
                fonts[key] = font;
            }
            return font;
        }

        /// <summary>A rectangle blended over what is there; a is the opacity 0..255.</summary>
        public void FillRect(IntPtr dc, int x, int y, int w, int h, int a, int r, int g, int b)
        {
            if (w <= 0 || h <= 0) return;
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(a, r, g, b)))
            {
                Dc(dc).FillRectangle(brush, x, y, w, h);
            }
        }

        /// <summary>Size in pixels of a line of text; size is the font's pixel height.</summary>
        public void MeasureText(IntPtr dc, string text, bool bold, int size, out int w, out int h)
        {
            Graphics g = Dc(dc);
            Font font = FontOf(bold, size);
            SizeF s = g.MeasureString(text ?? "", font, PointF.Empty, textFormat);
            w = (int)Math.Ceiling(s.Width);
            h = (int)Math.Ceiling(font.GetHeight(g));
        }

        /// <summary>Text with its top-left corner at x, y; color is a COLORREF (red in the low byte).</summary>
        public void DrawText(IntPtr dc, string text, int x, int y, uint color, bool bold, int size)
        {
            if (string.IsNullOrEmpty(text)) return;
            using (SolidBrush brush = new SolidBrush(Color.FromArgb((int)(color & 0xFF), (int)((color >> 8) & 0xFF), (int)((color >> 16) & 0xFF))))
            {
                Dc(dc).DrawString(text, FontOf(bold, size), brush, x, y, textFormat);
            }
        }

        // ---- input ----

        // The left-hand twin of a modifier, which is what the key table knows.
        private static int Twin(int vk)
        {
            switch (vk)
            {
                case VkShift: return VkLShift;
                case VkControl: return VkLControl;
                case VkMenu: return VkLMenu;
                default: return -1;
            }
        }

        private void OnKeyDown(object sender, Forms.KeyEventArgs e)
        {
            int vk = (int)e.KeyCode & 0xFF;
            int twin = Twin(vk);
            held[vk] = true;
            if (twin >= 0) held[twin] = true;
            pressed.Add(twin >= 0 ? twin : vk);
            // Handled keeps Alt and F10 from opening the window menu.
            e.Handled = true;
        }

        private void OnKeyUp(object sender, Forms.KeyEventArgs e)
        {
            int vk = (int)e.KeyCode & 0xFF;
            int twin = Twin(vk);
            held[vk] = false;
            if (twin >= 0) held[twin] = false;
            released.Add(twin >= 0 ? twin : vk);
            e.Handled = true;
        }

        /// <summary>The form itself takes every key, arrows and Tab included, instead of moving
        /// the focus with them.</summary>
        private sealed class Surface : Forms.Form
        {
            public Surface()
            {
                SetStyle(Forms.ControlStyles.AllPaintingInWmPaint | Forms.ControlStyles.UserPaint | Forms.ControlStyles.Opaque, true);
            }

            protected override bool IsInputKey(Forms.Keys keyData)
            {
                return true;
            }
        }
    }
}
