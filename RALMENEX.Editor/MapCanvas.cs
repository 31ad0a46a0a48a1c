/*
 * Renders an editor view of a map into the shared VGA frame, and can save that frame as a 24-bit
 * BMP. Draw sets the clip rectangle to the view and places the camera point (wX, wY) at the view's
 * centre. It paints the sky and then the optional layers in a fixed order, and restores
 * full-screen clipping at the end. Wall textures and the sky picture are cached in static state
 * that only Forget resets; the texture cache is keyed by wall index rather than by name. Colour
 * maps for water and for the drag selection are copied from the palette once, during static
 * initialisation.
 */
using System.Collections.Generic;
using RALMENEX.Engine;
using RALMENEX.Game;

namespace RALMENEX.Editor
{
    // draws a map into the VGA frame
    internal static class MapCanvas
    {
        /// <summary>
        /// Cells are 8 pixels square, so the 100 by 100 field spans exactly MapWidth by MapHeight
        /// pixels (100 × 8 = 800).
        /// </summary>
        public const int CellSize  = 8;
        public const int FieldWidth  = 100;
        public const int FieldHeight = 100;
        public const int MapWidth    = 800;
        public const int MapHeight   = 800;
        // the view spans 100 columns to either side and 49 rows above and below
        public const int ViewHalfW = 100;
        public const int ViewHalfH = 49;

        /// <summary>
        /// Maps a cell type to a palette index and is read by TypeColor and DrawTypes; types
        /// outside the table fall back to 251.
        /// </summary>
        private static readonly byte[] TypeTable =
            { 0, 84, 162, 114, 96, 200, 220, 214, 251, 72, 152 };

        // wall texture lumps, loaded once
        private static readonly Dictionary<int, VgaImage> textures = new Dictionary<int, VgaImage>();
        // sky picture of current style
        private static VgaImage sky;
        /// <summary>
        /// -1 means no sky has been looked up yet; Sky compares this with the style it wants.
        /// </summary>
        private static int skyType = -1;
        // colour maps for water cells
        private static readonly byte[][] ClrMapRows = BuildClrMapRows();
        /// <summary>
        /// Like ClrMapRows, this is copied once during static initialisation, so later changes to
        /// Palette.ClrMap reach neither.
        /// </summary>
        private static readonly byte[] SelectionMap = SelectionCmap();

        /// <summary>
        /// Item thing types 100 and up index this table, so its 36 entries cover types 100 to 135;
        /// repeated names let several types share one sprite.
        /// </summary>
        public static readonly string[] ItemSprites =
        {
            "CLIP", "SHEL", "ROCK", "CELL", "AMMO", "SBOX", "BROK", "CELP",
            "STIM", "MEDI", "BPAK", "CSAW", "SHOT", "SGN2", "MGUN", "LAUN",
            "PLAS", "BFUG", "SOUL", "SMRT", "SMGT", "SMBT", "MEGA", "MEGA",
            "MEGA", "MEGA", "PINV", "PINV", "PINV", "PINV", "AQUA", "KEYR",
            "KEYG", "KEYB", "SUIT", "GOR1",
        };

        /// <summary>
        /// wX and wY are the camera in map pixels, and viewX to viewH is the screen rectangle; the
        /// drag corners are cell coordinates. Layers go sky, back field, things, front field,
        /// types, switches, selection, so front walls cover things and front water cells recolour
        /// the things under them.
        /// </summary>
        public static void Draw(MapFile map, int wX, int wY, int viewX, int viewY, int viewW, int viewH,
            bool showBack, bool showFront, bool showTypes, bool showThings, bool showSwitch,
            int selectedThing, int selectedSwitch, bool dragging,
            int dragX1, int dragY1, int dragX2, int dragY2)
        {
            Vga.SetRect(viewX, viewW, viewY, viewH);
            int halfX = viewW / 2, halfY = viewH / 2; // camera point sits in the middle of the view

            DrawSky(map, wX, wY, viewX, viewY);
            if (showBack)
                DrawField(map, map.Back, wX, wY, viewX + halfX, viewY + halfY, viewW, viewH);
            if (showThings)
                DrawThings(map, wX, wY, viewX + halfX, viewY + halfY, selectedThing);
            if (showFront)
                DrawField(map, map.Front, wX, wY, viewX + halfX, viewY + halfY, viewW, viewH);
            if (showTypes)
                DrawTypes(map, wX, wY, viewX + halfX, viewY + halfY, viewW, viewH);
            if (showSwitch)
                DrawSwitches(map, wX, wY, viewX + halfX, viewY + halfY, selectedSwitch);
            if (dragging)
                DrawSelection(dragX1, dragY1, dragX2, dragY2, wX, wY,
                    viewX + halfX, viewY + halfY, viewW, viewH);

            // Puts clipping back to the whole frame so the caller's later drawing is not confined
            // to this view.
            Vga.SetRect(0, Vga.SCRW, 0, Vga.SCRH);
        }

        // the backdrop shifts slowly with the camera position
        private static void DrawSky(MapFile map, int wX, int wY, int viewX, int viewY)
        {
            VgaImage img = Sky(map);
            if (img == null)
                return;
            // The sky moves 56 pixels per 600 pixels of camera travel across, and 28 per 702 down.
            // For wX = 400, (400 − 100) × 56 / 600 = 28, so the picture starts 28 pixels left of
            // viewX, plus its own offset.
            int x = viewX - (wX - ViewHalfW) * 56 / SkyRangeX;
            int y = viewY - (wY - ViewHalfH) * 28 / SkyRangeY;
            Vga.Pic(x + img.SX, y + img.SY, img);
        }

        // style n keeps its backdrop in RSKY<n>
        private static VgaImage Sky(MapFile map)
        {
            // A sky value of zero or less falls back to style 1.
            int style = map.Sky > 0 ? map.Sky : 1;
            // A found picture is reused while the style stays the same; if the lump is missing,
            // sky stays null and the lookup runs again on every call.
            if (sky != null && skyType == style)
                return sky;
            int res = Wad.FindRes("RSKY" + style);
            sky = res >= 0 ? Res.Img(res) : null;
            skyType = style;
            return sky;
        }

        private const int SkyRangeX = 600;
        private const int SkyRangeY = 702;

        private static void DrawField(MapFile map, byte[] field, int wX, int wY,
            int originX, int originY, int viewW, int viewH)
        {
            // Rows and columns well outside the view are skipped before any lookup, and empty
            // cells (index 0) draw nothing.
            for (int fy = 0; fy < FieldHeight; fy++)
            {
                // Cell row fy starts at fy × 8 − wY + originY; with wY = 400 the row fy = 50 sits
                // exactly on the view's centre line.
                int y = fy * CellSize - wY + originY;
                if (y > originY + viewH || y + CellSize < originY - viewH / 2 - CellSize)
                    continue;
                for (int fx = 0; fx < FieldWidth; fx++)
                {
                    int index = field[fy * FieldWidth + fx];
                    if (index == 0)
                        continue;
                    int x = fx * CellSize - wX + originX;
                    if (x > originX + viewW || x + CellSize < originX - viewW / 2 - CellSize)
                        continue;
                    // Water is tested first, so a water wall never reaches Texture and only tints
                    // the pixels already drawn under it.
                    int row = WaterRow(map, index);
                    if (row >= 0)
                        RemapCell(x, y, row);
                    else
                    {
                        VgaImage tex = Texture(map, index);
                        if (tex != null)
                            Vga.Pic(x, y, tex);
                    }
                }
            }
        }

        // "_WATER_<n>" walls remap what lies beneath through one of the colour
        // maps - the digit after the prefix picks the map (rows 8.., capped at the last one)
        private static int WaterRow(MapFile map, int index)
        {
            string name = map.WallName[index];
            if (string.IsNullOrEmpty(name) || !name.StartsWith("_WATER_", System.StringComparison.OrdinalIgnoreCase))
                return -1;
            // The character after the seven-letter prefix picks the map: "_WATER_2" gives 2 and
            // row 10, while a missing or non-digit character gives 0 and row 8.
            int cmap = name.Length > 7 ? name[7] - '0' : 0;
            if (cmap < 0 || cmap > 9)
                cmap = 0;
            int row = cmap + 8;
            // Only rows 8 to 11 are used, so "_WATER_5" (row 13) is capped to 11.
            return row >= 12 ? 11 : row;
        }

        /// <summary>
        /// Splits Palette.ClrMap into 12 separate 256-entry lookup tables, which needs at least 12
        /// × 256 bytes there.
        /// </summary>
        private static byte[][] BuildClrMapRows()
        {
            byte[][] rows = new byte[12][];
            for (int i = 0; i < 12; i++)
            {
                rows[i] = new byte[256];
                System.Array.Copy(Palette.ClrMap, i * 256, rows[i], 0, 256);
            }
            return rows;
        }
        /// <summary>
        /// Sends each pixel of the 8 × 8 cell through the lookup row, so whatever was drawn beneath
        /// shows through tinted.
        /// </summary>
        private static void RemapCell(int x, int y, int row)
        {
            byte[] map = ClrMapRows[row];
            for (int yy = y; yy < y + CellSize; yy++)
                for (int xx = x; xx < x + CellSize; xx++)
                    Vga.MapPixel(xx, yy, map);
        }

        // colour map row 6 tints the dragged selection
        private static byte[] SelectionCmap()
        {
            byte[] map = new byte[256];
            System.Array.Copy(Palette.ClrMap, 6 * 256, map, 0, 256);
            return map;
        }

        public static byte TypeColor(int type)
        {
            // Type 0 and anything past the table give 251, the same fallback DrawTypes uses;
            // DrawTypes skips type 0 before its lookup.
            return type > 0 && type < TypeTable.Length ? TypeTable[type] : (byte)251;
        }

        private static VgaImage Texture(MapFile map, int index)
        {
            VgaImage cached;
            // A cached null is returned too, so a wall whose lump is missing is searched for only
            // once until Forget.
            if (textures.TryGetValue(index, out cached))
                return cached;
            VgaImage image = null;
            string name = map.WallName[index];
            // Empty names and names starting with "_WATER_" in exact case get no image.
            if (!string.IsNullOrEmpty(name) && !name.StartsWith("_WATER_", System.StringComparison.Ordinal))
            {
                int res = Wad.FindRes(name);
                if (res >= 0)
                    image = Res.Img(res);
            }
            textures[index] = image;
            return image;
        }

        /// <summary>
        /// Cached textures are keyed by wall index, and the same index can name a different wall on
        /// another map, so this must run before drawing such a map; resetting skyType makes the
        /// next Sky call load again.
        /// </summary>
        public static void Forget()
        {
            textures.Clear();
            sky = null;
            skyType = -1;
        }

        // a 4x4 square in the middle of each cell, coloured by the cell's type
        private static void DrawTypes(MapFile map, int wX, int wY,
            int originX, int originY, int viewW, int viewH)
        {
            for (int fy = 0; fy < FieldHeight; fy++)
            {
                int y = fy * CellSize - wY + originY;
                // The square covers pixels 2 to 5 of the cell, so culling uses y + 2 and y + 6
                // instead of the cell's full extent.
                if (y + 2 > originY + viewH || y + 6 < originY - viewH / 2)
                    continue;
                for (int fx = 0; fx < FieldWidth; fx++)
                {
                    int type = map.Type[fy * FieldWidth + fx];
                    if (type == 0)
                        continue;
                    int x = fx * CellSize - wX + originX;
                    if (x + 2 > originX + viewW || x + 6 < originX - viewW / 2)
                        continue;
                    byte color = type < TypeTable.Length ? TypeTable[type] : (byte)251;
                    Vga.Clr(x + 2, 4, y + 2, 4, color);
                }
            }
        }

        private static void DrawThings(MapFile map, int wX, int wY,
            int originX, int originY, int selected)
        {
            for (int i = 0; i < map.Things.Count; i++)
            {
                MapThing thing = map.Things[i];
                // Things are stored in map pixels, not cells, so they are offset directly without
                // multiplying by CellSize.
                int tx = thing.X - wX + originX;
                int ty = thing.Y - wY + originY;
                // The cull tests the whole frame size with a 64-pixel margin, not the view
                // rectangle, so large sprites near an edge are still drawn.
                if (tx < -64 || tx > Vga.SCRW + 64 || ty < -64 || ty > Vga.SCRH + 64)
                    continue;
                VgaImage sprite = ThingSprite(thing.Type);
                if (sprite != null)
                    Vga.Spr(tx, ty, sprite);
                if (i == selected)
                {
                    // The top and bottom lines are 11 pixels wide, at ty − 10 and ty. Side columns
                    // at tx − 5 and tx + 5 fill the 9 rows between, making an 11 × 11 outline that
                    // ends at the thing's point.
                    Vga.Clr(tx - 5, 11, ty - 10, 1, 173);
                    Vga.Clr(tx - 5, 11, ty, 1, 173);
                    Vga.Clr(tx - 5, 1, ty - 9, 9, 173);
                    Vga.Clr(tx + 5, 1, ty - 9, 9, 173);
                }
            }
        }

        // a mark on the switch cell, and on its target for the chosen one
        private static void DrawSwitches(MapFile map, int wX, int wY,
            int originX, int originY, int selected)
        {
            for (int i = 0; i < map.Switches.Count; i++)
            {
                MapSwitch sw = map.Switches[i];
                // Switches use cell coordinates; the +1 and the corner offsets 0 and 5 put four
                // dots at pixels 1 and 6 of the cell, inside its edges.
                int x = sw.X * CellSize + 1 - wX + originX;
                int y = sw.Y * CellSize + 1 - wY + originY;
                byte color = (byte)(i == selected ? 160 : 112);
                Vga.PutPixel(x, y, color);
                Vga.PutPixel(x + 5, y, color);
                Vga.PutPixel(x + 5, y + 5, color);
                Vga.PutPixel(x + 0, y + 5, color);
                if (i == selected)
                {
                    // Only the selected switch shows its target cell (A, B), with one dot on each
                    // side of that cell in a third colour.
                    int tx = sw.A * CellSize + 1 - wX + originX;
                    int ty = sw.B * CellSize + 1 - wY + originY;
                    Vga.PutPixel(tx + 2, ty, 176);
                    Vga.PutPixel(tx + 3, ty + 5, 176);
                    Vga.PutPixel(tx, ty + 3, 176);
                    Vga.PutPixel(tx + 5, ty + 2, 176);
                }
            }
        }

        private static void DrawSelection(int x1, int y1, int x2, int y2, int wX, int wY,
            int originX, int originY, int viewW, int viewH)
        {
            // Corners may arrive in any order; sorting makes the range include both end cells.
            int fx1 = System.Math.Min(x1, x2), fx2 = System.Math.Max(x1, x2);
            int fy1 = System.Math.Min(y1, y2), fy2 = System.Math.Max(y1, y2);
            int x = fx1 * CellSize - wX + originX;
            int y = fy1 * CellSize - wY + originY;
            // Cells are inclusive: x1 = 5 and x2 = 3 give fx1 = 3, fx2 = 5 and w = 2 × 8 + 8 = 24,
            // three cells wide.
            int w = (fx2 - fx1) * CellSize + CellSize, h = (fy2 - fy1) * CellSize + CellSize;
            // From here originX and originY mark the view's top-left corner instead of its centre,
            // so the tests and loop bounds below compare against the view rectangle.
            originX -= viewW / 2; originY -= viewH / 2;
            if (x > originX + viewW || y > originY + viewH)
                return;
            if (x + w < originX || y + h < originY)
                return;
            // The loop bounds clamp the box to the view, so only its visible part is tinted
            // through colour-map row 6.
            for (int yy = System.Math.Max(originY, y); yy < System.Math.Min(originY + viewH, y + h); yy++)
                for (int xx = System.Math.Max(originX, x); xx < System.Math.Min(originX + viewW, x + w); xx++)
                    Vga.MapPixel(xx, yy, SelectionMap);
        }

        // standing sprite of the first entity used by a thing type
        public static VgaImage ThingSprite(int type)
        {
            string name = ThingSpriteName(type);
            if (string.IsNullOrEmpty(name))
                return null;
            int id = Wad.TryGetSprId(name, 0, 0);
            return id >= 0 ? Res.Img(id) : null;
        }

        public static string ThingSpriteName(int type)
        {
            // Types 200 and up are actors and 100 and up are items; anything else, including types
            // past either range, has no sprite name and gives null.
            if (type >= 200 && type < 200 + Actors.TypeCount)
                return Actors.Sprite[type - 200];
            if (type >= 100 && type < 100 + ItemSprites.Length)
                return ItemSprites[type - 100];
            return null;
        }

        // the packed VGA frame as a 24-bit picture, origin bottom-left
        public static void WriteBmp(string path, int width, int height)
        {
            // BMP rows are padded to a multiple of four bytes: width 801 gives 2403 bytes, rounded
            // up to 2404, while width 800 stays 2400.
            int pitch = (width * 3 + 3) & ~3;
            int imageSize = pitch * height;
            using (System.IO.FileStream stream = System.IO.File.Create(path))
            using (System.IO.BinaryWriter w = new System.IO.BinaryWriter(stream))
            {
                w.Write((byte)'B');
                w.Write((byte)'M');
                // A 14-byte file header followed by a 40-byte info header means pixel data starts
                // at offset 54.
                w.Write(54 + imageSize);
                w.Write(0);
                w.Write(54);
                w.Write(40);
                w.Write(width);
                // A positive height means rows are stored bottom-up, which is why the loop below
                // starts from the last frame row.
                w.Write(height);
                w.Write((short)1);
                w.Write((short)24);
                w.Write(0);
                w.Write(imageSize);
                // Resolution fields in pixels per metre, followed by zero colours used and zero
                // important colours.
                w.Write(2835);
                w.Write(2835);
                w.Write(0);
                w.Write(0);

                byte[] buffer = Vga.Buffer;
                byte[] row = new byte[pitch];
                for (int y = height - 1; y >= 0; y--)
                {
                    int o = 0;
                    for (int x = 0; x < width; x++)
                    {
                        // The frame is read with a stride equal to width, so callers must pass the
                        // width the VGA buffer was set up with. The palette bytes are written in
                        // reverse order because 24-bit BMP pixels store blue first.
                        int index = buffer[y * width + x];
                        // palette values are scaled by four, capped at 255
                        row[o++] = (byte)System.Math.Min(255, Palette.Std[index * 3 + 2] * 4);
                        row[o++] = (byte)System.Math.Min(255, Palette.Std[index * 3 + 1] * 4);
                        row[o++] = (byte)System.Math.Min(255, Palette.Std[index * 3 + 0] * 4);
                    }
                    // The full padded row is written; its padding bytes stay zero because nothing
                    // ever writes past o in the reused row array.
                    w.Write(row, 0, pitch);
                }
            }
        }
    }
}
