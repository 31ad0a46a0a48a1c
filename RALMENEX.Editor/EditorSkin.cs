/*
 * Draws the editor's interface widgets from rectangle fills and single pixels, using 16 grey
 * shades looked up in the game palette and icons decoded from an embedded base64 VGA container.
 * Load fills the grey table and the icon container, and G and Icon call it themselves, so callers
 * never need a separate setup step. Every widget draws through Clr and Dot, which forward to Vga.
 * The composite widgets build on simpler ones: Button on BaseButton, SprButton on Button plus
 * Shadow, the scroll bars on a slider plus two buttons, and List on Frame.
 */
using System;
using RALMENEX.Engine;

namespace RALMENEX.Editor
{
    /// <summary>
    /// The editor's window drawing: 3D-raised buttons, frames, sliders, lists
    /// and icons, in greyscales picked from the game palette and an embedded
    /// icon set.
    /// </summary>
    internal static class EditorSkin
    {
        // The embedded icon set, read on first use.
        private static VgaContainer.Container icons;

        /// <summary>
        /// The only guard is the null check on icons, so until the icons load, each call refills
        /// the grey table and retries the decode. After a failed decode icons stays null, so the
        /// retry and the warning repeat on later calls.
        /// </summary>
        public static void Load()
        {
            if (icons != null)
            {
                return;
            }
            EditorFont.Load();
            // Shade i asks the palette for its closest match to an equal RGB of i*4, so the 16
            // requests run 0, 4, 8 up to 60, and each stored value is a palette index.
            for (int i = 0; i < 16; i++)
            {
                gray[i] = Palette.GetBestColor(i * 4, i * 4, i * 4);
            }
            // the icons are embedded here as a base64-encoded VGA container
            try
            {
                // A malformed base64 string makes Convert.FromBase64String throw FormatException,
                // and that lands in the catch below along with any failure inside
                // VgaContainer.Load.
                icons = VgaContainer.Load(Convert.FromBase64String("VkdBRUQyAAAAAAcFAgUDARISEj8/PwYGBgQEBAICAgEBAQsNBwgKAwUHAQMFABMOChEMCA8KBj8tLT0qKjwoKDolJTkjIzchITYeHjQcHDIaGjEYGC8WFi4VFSwTEysRESkPDygODiYMDCULCyMKCiIICCAHBx8GBh0FBRwEBBoDAxkCAhcBARYBARQBARMAABEAABAAAD86Nz84ND82MT80Lj8zLD8xKT8vJj8uJD8sID0qHjsoHDkmGjckGDUiFjMgFDIfEy8eEiwcESobECgaDyYYDiMXDSEVDB8UCx0TChoRCRcQCBQPBxINBg8LBQwKBAoIAzs7Ozk5OTc3NzY2NjQ0NDIyMjExMS8vLy0tLSwsLCoqKikpKScnJyUlJSQkJCIiIiAgIB8fHx0dHRsbGxoaGhgYGBYWFhUVFRMTExERERAQEA4ODg0NDQsLCwkJCQgICB0/Gxs7GRk3FxczFRYvExQrERInDxAkDQ8gCw0cCgsYCAkUBgcQBQUMAwQIAgIFAS8pIy0nISslHykjHSchGyYfGiQeGCIcFiAaFR4YEx0XEhsVEBkUDxcSDRUQDBQPCycgGCMdFCAaEh0XDxkUDBYRChMOCBAMBh4fGBscFRkaExYYERQVDhETDA8RCg0PCT8/HDo2FTUuEDAmCyseByYWBCEQARwKAD8/Pz82Nj8uLj8mJj8eHj8XFz8PDz8HBz8AADsAADgAADUAADIAAC8AACwAACkAACYAACIAAB8AABwAABkAABYAABMAABAAADk5PzExPyoqPyMjPxwcPxQUPw0NPwYGPwAAPwAAOAAAMgAALAAAJgAAIAAAGgAAFD8/Pz86Nj81Lj8xJj8sHj8oFj8jDj8fBjwcBTobAzcZAzUXAjIVATATAC0RACsQAD8/Pz8/NT8/LD8/Iz8/Gj8/ET8/CD8/ACkPACcNACQLACEIABMOCRALBg0IBAsGAgAAFAAAEQAADgAACwAACAAABQAAAgAAAD8nED85Ej8ePz8APzMAMycAJhsAGikaGnN0ZGFycm93AAsAEAAAAAAA9/cAAAAAAAAAAAD3BPcAAAAAAAAAAPcEBPcAAAAAAAAA9wQEBPcAAAAAAAD3BAQEBPcAAAAAAPcEBAQEBPcAAAAA9wQEBAQEBPcAAAD3BAQEBAQEBPcAAPcEBAQEBAQEBPcA9wQEBAQE9/f39/f3BAT3BAT3AAAAAPcE9wD3BAT3AAAA9/cAAPcEBPcAAAAAAAAAAPcEBPcAAAAAAAAA9wQE9wAAAAAAAAAA9/f3AABjcm9zcwAJAAkABAAEAAAAAAAEAAAAAAAAAAAEAAAAAAAAAAD3AAAAAAAAAAAAAAAAAAQE9wAAAPcEBAAAAAAAAAAAAAAAAAD3AAAAAAAAAAAEAAAAAAAAAAAEAAAAAGJhY2tfaWNvbgALAAwABQAFALi4uLi4AAAAAAAAuLi4uLgAAAAAAAC4uLi4uAAAAAAAALi4uEREREREAAAAuLi4REREREQAAAC4uLhERERERAAAAAAAAEREREBAQEBAAAAAREREQEBAQEAAAABERERAQEBAQAAAAAAAAEBAQEBAAAAAAAAAQEBAQEAAAAAAAABAQEBAQHdhbGxfaWNvbgALAAwABQAFAEhISEhIAAAAAAAASEhISEgAAAAAAABISEhISAAAAAAAAEhISLa2tra2AAAASEhItra2trYAAABISEi2tra2tgAAAAAAALa2tkBAQEBAAAAAtra2QEBAQEAAAAC2trZAQEBAQAAAAAAAAEBAQEBAAAAAAAAAQEBAQEAAAAAAAABAQEBAQGZyb250X2ljb24ACwAMAAUABQBISEhISAAAAAAAAEhISEhIAAAAAAAASEhISEgAAAAAAABISEhERERERAAAAEhISEREREREAAAASEhIREREREQAAAAAAABERES0tLS0tAAAAERERLS0tLS0AAAAREREtLS0tLQAAAAAAAC0tLS0tAAAAAAAALS0tLS0AAAAAAAAtLS0tLRzd2l0Y2hfaWNvbgAIAAgAAwADAFxcXgAAXFxeXHBgZGRcxmBeYGAAAF5gYABkAAAAAGQAAGQAAAAAZABcXF4AAFxcXlyvYGRkXKBgXmBgAABeYGBidWlsZF9pY29uAAwADAAFAAYAAAAAAAAAALW0tLS2tbS0tLaVALW1tbW2tbW1tbaVALa2tra2tra2traVAAAAAAAAlZWVlZWVlZWVlZUAtbaVtbS0tLaVtbYAtbaVtbW1tbaVtbYAtraVtra2traVtrYAlZWVlZWVlZWVlZUAtbS0tLaVtbS0tLYAtbW1tbaVtbW1tbYAtra2traVtra2trYAdGhpbmdfaWNvbgAMAAgABgADAAAAAFwAAAAAAAAAAAAAXJiYAAAAAAAAAAAAd1wAAAAAAAAAAAB3dngAAAAAAAAAAABgQmRkZAAAAAAAAAB3eXgAAABYWLhYWFxcAFwAAABYuLi4WFwAAFxcAABYWLhYWGRpc2sAEAAPAAcABwDLysnKysrKysrKysrKycrLzMzKzMzMzMzMzMzMzMrMzM3My8zMzMzMzMzMzMzLz83NzMvMzMzMzMzMzMzMy83NzczLzMzMzMzMzMzMzMvMzc3My8zMzMzMzMzMzMzLzM3NzMvMzMzMzMzMzMzMy8zNzczMy8vLy8vLy8vLy8zMzc3MzMzMzMzMzMzMzMzMzM3NzMzMZmJiYmJiYmbNzMzNzczMzGLMzGJiYmJizM3Mzc3MzMxizMxiYmJiYszNzM3NzMzMYszMYmJiYmLMzczNzszNzmJiYmJiYmJizM7MzgDPz/VnZ2dnZ2hpZ8/yz85sb2FkX2ljb24AEgAPAAgABwDLysnKysrKysrKysrKycrLAADMzMrMzMzMzMzMzMzMyszMAADNzMvMzMzMzMzMzMzMy3DNAADNzMvMzMzMzMzMzMzMy3FwAADNzMvMzMzMzMx3dnV0c3JxcADNzMvMzMzMzMx3d3Z1dHNycXDNzMvMzMzMzMx3dnV0c3JxcADNzMzLy8vLy8vLy8vLzHFwAADNzMzMzMzMzMzMzMzMzHDNAADNzMzMZmJiYmJiYmbNzMzNAADNzMzMYszMYmJiYmLMzczNAADNzMzMYszMYmJiYmLMzczNAADNzMzMYszMYmJiYmLMzczNAADOzM3OYmJiYmJiYmLMzszOAAAAz8/1Z2dnZ2doaWfP8s/OAABzYXZlX2ljb24AEgAPAAgABwDLysnKysrKysrKysrKycrLAADMzMrMzMzMzMzMzMzMyszMAADNzMvMzMzMzMzMzMx3y8/NAADNzMvMzMzMzMzMzHd2y83NAADNzMvMzMzMzMzMd3Z1dHNycXDNzMvMzMzMzMx3dnV0c3JxcHDNzMvMzMzMzMzMd3Z1dHNycXDNzMzLy8vLy8vLy3d2zMzNAADNzMzMzMzMzMzMzMx3zMzNAADNzMzMZmJiYmJiYmbNzMzNAADNzMzMYszMYmJiYmLMzczNAADNzMzMYszMYmJiYmLMzczNAADNzMzMYszMYmJiYmLMzczNAADOzM3OYmJiYmJiYmLMzszOAAAAz8/1Z2dnZ2doaWfP8s/OAABzeXN0ZW1faWNvbgALAAgABQAEAGBgYGBgYGBgYGJkYM/Pz8/Pz8/Pz2Rgz3DPz89wz8/PZGDPcs9yz3LPz89kYM90z3TPdM90z2Rgz3bPds92z3bPZGJiYmJiYmJiYmNkZGRkZGRkZGRkZGRoZWxwX2ljb24ABgAHAAMAAwAAc3NzdgBzdgAAc3YAAAAAc3YAAABzdgAAAHN2AAAAAAAAAAAAAHN2AAAA"));
            }
            catch (Exception e)
            {
                Log.Warn("editor: cannot read the embedded icons (" + e.Message + ")");
                // Leaving icons null makes Icon return null for every name, and SprButton and
                // Cursor then draw without the image.
                icons = null;
            }
        }

        public static VgaImage Icon(string name)
        {
            Load();
            // Load runs first, so icons is only null here when decoding has failed.
            return icons == null ? null : icons.Get(name);
        }

        /// <summary>the greyscale i (0 the darkest, 15 the lightest) in the
        /// palette</summary>
        public static byte G(int i)
        {
            Load();
            // Out-of-range shades are clamped instead of causing an index error: G(-3) gives shade
            // 0 and G(20) gives shade 15.
            return gray[i < 0 ? 0 : (i > 15 ? 15 : i)];
        }

        public static void Clr(int x, int y, int w, int h, byte color)
        {
            // Vga.Clr takes x, width, y, height, so this wrapper reorders the x, y, w, h used
            // everywhere else in this class.
            Vga.Clr(x, w, y, h, color);
        }

        public static void Dot(int x, int y, byte color)
        {
            Vga.PutPixel(x, y, color);
        }

        /// <summary>
        /// The editor's 3D raised frame: highlight along the top and left,
        /// lowlight along the bottom and right.
        /// </summary>
        public static void Frame(int x, int y, int w, int h)
        {
            Frame(x, y, w, h, 10, 6, 2);
        }

        /// <summary>
        /// The border is 2 pixels thick. The fill goes down first, then the highlight on the top
        /// and left, then the lowlight over the bottom and right, so the lowlight wins where they
        /// overlap. With x=0, y=0, w=20, h=10, the highlight covers rows 0 to 1 across columns 0 to
        /// 17 plus a dot at (18,0). The lowlight then paints rows 8 to 9 from column 1 and columns
        /// 18 to 19 from row 1. The dots at (0,9) and (19,0) finish the corners diagonally.
        /// </summary>
        public static void Frame(int x, int y, int w, int h, int clrh, int clrn, int clrl)
        {
            byte ch = G(clrh), cn = G(clrn), cl = G(clrl);
            Clr(x + 2, y + 2, w - 4, h - 4, cn);
            Clr(x, y, w - 2, 2, ch);
            Dot(x + w - 2, y, ch);
            Clr(x, y + 2, 2, h - 4, ch);
            Dot(x, y + h - 2, ch);

            Clr(x + 1, y + h - 2, w - 1, 2, cl);
            Dot(x, y + h - 1, cl);
            Clr(x + w - 2, y + 1, 2, h - 3, cl);
            Dot(x + w - 1, y, cl);
        }

        /// <summary>a 3D-raised button (a highlight top left, a lowlight down
        /// right); pressed, it shifts 1 pixel down right with a lowlight top
        /// left and a black edge</summary>
        public static void BaseButton(int x, int y, int w, int h, int clrh, int clrn, int clrl, bool pressed)
        {
            // When pressed, o moves the fill and the top-left edge one pixel down and right. Row y
            // and column x are then painted shade 0, covering the strip that the shift uncovers.
            // When not pressed, the lowlight bottom row and right column are drawn last, so they
            // overwrite the far ends of the highlight.
            int o = pressed ? 1 : 0;
            Clr(x + 1 + o, y + 1 + o, w - 2, h - 2, G(clrn));
            Clr(x + o, y + o, w - 1, 1, G(pressed ? clrl : clrh));
            Clr(x + o, y + o, 1, h - 1, G(pressed ? clrl : clrh));
            if (!pressed)
            {
                Clr(x, y + h - 1, w, 1, G(clrl));
                Clr(x + w - 1, y, 1, h, G(clrl));
            }
            else
            {
                Clr(x, y, w, 1, G(0));
                Clr(x, y, 1, h, G(0));
            }
        }

        /// <summary>a labelled button; pressed, the text sits 1 pixel down
        /// right</summary>
        public static void Button(int x, int y, int w, int h, string text, bool pressed)
        {
            BaseButton(x, y, w, h, 12, 10, 8, pressed);
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // The text is centred by EditorFont.Width and nudged one pixel right, and vertical
            // centring assumes glyphs 5 pixels tall. For example, w = 20 and a text width of 12
            // give tx = x + 5, and h = 11 gives ty = y + 3.
            int tx = x + (w - EditorFont.Width(text)) / 2 + 1;
            int ty = y + (h - 5) / 2;

            EditorFont.Draw(text, tx + (pressed ? 1 : 0), ty + (pressed ? 1 : 0), G(0));
        }

        /// <summary>a button showing an icon with its shadow (an absent icon
        /// gives a plain button)</summary>
        public static void SprButton(int x, int y, int w, int h, string icon, bool pressed)
        {
            // The icon is looked up before the button is drawn, and the button always gets null
            // text, so a missing icon still leaves a blank button.
            VgaImage image = icon == null ? null : Icon(icon);
            Button(x, y, w, h, null, pressed);
            if (image == null)
            {
                return;
            }
            // The icon is anchored at the button's centre, and its own SX and SY decide where it
            // sits around that point. The shadow is drawn first, 2 pixels down and right, so the
            // image covers it. The shadow stays put when the button is pressed, while the image
            // shifts by 1.
            int sx = x + w / 2, sy = y + h / 2;

            Shadow(image, sx + 2, sy + 2);
            Vga.Spr(sx + (pressed ? 1 : 0), sy + (pressed ? 1 : 0), image);
        }

        /// <summary>the icon in black, as its own shadow</summary>
        private static void Shadow(VgaImage image, int x, int y)
        {
            // SX and SY are subtracted from the given point to find the top-left corner. The
            // row-major Pixels are then walked, and every non-zero pixel becomes shade 0, so index
            // 0 counts as transparent.
            int left = x - image.SX;
            int top = y - image.SY;
            byte[] p = image.Pixels;
            for (int j = 0; j < image.H; j++)
            {
                int off = j * image.W;
                for (int i = 0; i < image.W; i++)
                {
                    if (p[off + i] != 0)
                    {
                        Vga.PutPixel(left + i, top + j, G(0));
                    }
                }
            }
        }

        /// <summary>a check box: a little 3D field with a check mark when on</summary>
        public static void Check(int x, int y, bool on)
        {
            // Three overlapping fills form a sunken box. First comes a 10x9 block of shade 2.
            // Next, a shade-8 block one pixel in covers the right column and bottom row. Last, an
            // 8x7 shade-4 interior leaves shade 2 only on the top and left edges.
            Clr(x, y, 10, 9, G(2));
            Clr(x + 1, y + 1, 9, 8, G(8));
            Clr(x + 1, y + 1, 8, 7, G(4));
            if (on)
            {
                // Character 251 of the editor font is drawn 3 pixels right and 2 down inside the
                // box, in the lightest shade.
                EditorFont.DrawChar(251, x + 5 - 2, y + 4 - 2, G(15));
            }
        }

        /// <summary>a horizontal slider: the field with a raised knob at
        /// position cur out of total</summary>
        public static void HSlider(int x, int y, int w, int h, int total, int cur)
        {
            Clr(x, y, w, h, G(4));
            Clr(x, y, w - 1, h - 1, G(12));
            Clr(x + 1, y + 1, w - 2, h - 2, G(8));
            // The knob is h pixels square, so it travels over w - h pixels. For example, w=50,
            // h=10, total=100 and cur=50 give x + 1 + 40*50/100 = x + 21, using integer division.
            // A total of 0 or less is replaced by 1 so the division cannot throw.
            int bx = (w - h) * cur / (total > 0 ? total : 1) + x + 1;
            Clr(bx, y + 1, h - 2, h - 2, G(6));
            Clr(bx, y + 1, h - 3, h - 3, G(12));
            Clr(bx + 1, y + 2, h - 4, h - 4, G(10));
        }

        /// <summary>the vertical version of that</summary>
        public static void VSlider(int x, int y, int w, int h, int total, int cur)
        {
            Clr(x, y, w, h, G(4));
            Clr(x, y, w - 1, h - 1, G(12));
            Clr(x + 1, y + 1, w - 2, h - 2, G(8));
            // This is the same arithmetic as HSlider, taken along y with a knob w pixels square.
            int by = (h - w) * cur / (total > 0 ? total : 1) + y + 1;
            Clr(x + 1, by, w - 2, w - 2, G(6));
            Clr(x + 1, by, w - 3, w - 3, G(12));
            Clr(x + 2, by + 1, w - 4, w - 4, G(10));
        }

        /// <summary>a vertical scroll bar: the slider with an up arrow button
        /// above it and a down arrow button below</summary>
        public static void VScroll(int x, int y, int w, int h, int total, int cur)
        {
            // Both buttons are squares of side w, so the slider takes the h - 2w pixels between
            // them, starting w below the top.
            VSlider(x, y + w, w, h - w * 2, total, cur);
            Button(x, y, w, w, "\x18", false);
            Button(x, y + h - w, w, w, "\x19", false);
        }

        /// <summary>the same thing left to right</summary>
        public static void HScroll(int x, int y, int w, int h, int total, int cur)
        {
            // This mirrors VScroll: a button of side h at each end, with the slider filling the w
            // - 2h pixels between them.
            HSlider(x + h, y, w - h * 2, h, total, cur);
            Button(x, y, h, h, "\x1B", false);
            Button(x + w - h, y, h, h, "\x1A", false);
        }

        /// <summary>a list of rows 8 pixels apart in a lowered field, starting
        /// at top, the selected one drawn in white</summary>
        public static void List(int x, int y, int w, int h, string[] items, int selected, int top)
        {
            // Passing shades 2, 0, 8 puts the dark tone on the top and left and the lighter one on
            // the bottom and right, so the field looks lowered.
            Frame(x, y, w, h, 2, 0, 8);
            EditorFont.Clip(x + 4, y + 4, w - 8, h - 8);
            // Rows start 4 pixels into the field. The loop stops at the end of items, or when a
            // row would come within 9 pixels of the bottom: h = 40 fits rows at 4, 12, 20 and 28,
            // so four items starting at top. The clip keeps long names inside the frame, and
            // ClipAll afterwards restores drawing for the rest of the screen.
            for (int i = top, row = 4; i < items.Length && row + 9 < h; i++, row += 8)
            {
                EditorFont.Draw(items[i], x + 4, y + row, G(i == selected ? 15 : 8));
            }
            EditorFont.ClipAll();
        }

        /// <summary>a sprite shown clipped in a filled field</summary>
        public static void SprView(int x, int y, int w, int h, VgaImage image, int color)
        {
            Clr(x, y, w, h, G(color));
            // The background is filled first, so a null image, or one wider or taller than the
            // screen, still leaves a filled field.
            if (image == null || image.W > EditorScreen.ScreenW || image.H > EditorScreen.ScreenH)
            {
                return;
            }
            // Drawing is clipped to the field and then reset to the full EditorScreen size, which
            // also discards any clip rectangle that was set before this call.
            Vga.SetRect(x, w, y, h);
            Vga.Spr(x + image.SX, y + image.SY, image);
            Vga.SetRect(0, EditorScreen.ScreenW, 0, EditorScreen.ScreenH);
        }

        /// <summary>the mouse pointer itself</summary>
        public static void Cursor(int x, int y)
        {
            // Without the stdarrow icon, a 7-pixel white vertical line and a 7-pixel white
            // horizontal line meeting at (x, y) stand in for the pointer.
            VgaImage icon = Icon("stdarrow");
            if (icon != null)
            {
                Vga.Spr(x, y, icon);
            }
            else
            {
                Clr(x, y, 1, 7, G(15));
                Clr(x, y, 7, 1, G(15));
            }
        }

        /// <summary>The editor's 16 greyscales, dark to light, as palette
        /// indices.</summary>
        private static readonly byte[] gray = new byte[16];
    }
}
