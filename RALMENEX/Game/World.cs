/*
 * Holds the level's wall table and three 100x100 cell layers, fills them from map blocks or a
 * saved game, and draws the visible part. Load(byte[], ...) handles one block at a time: type 1
 * builds the wall tables and switch pairs, types 2 to 4 fill the layers, and type 8 picks the sky.
 * Save and Load(BinReader) write and read the same sequence, storing walls by resource name so ids
 * are looked up again on load. Draw clamps the camera, tiles the sky, then paints the background
 * layer, sprites and foreground layer, while Act swaps animation frames into WalP, which DrawFld
 * reads. Init must run before Act, because Act uses the frame table that Init fills.
 */
using System;
using RALMENEX.Engine;

namespace RALMENEX.Game {
/// <summary>Header of a map block: type, storage mode and size.</summary>
public sealed class MapBlock {
    /// <summary>
    /// Sz is the byte length of the block's payload; raw layers (St 0) always take 10000 bytes
    /// whatever Sz says.
    /// </summary>
    public int T, St, Sz;
}

/// <summary>
/// The gameplay world: the 100x100 field of 8x8 cells, scrolling around
/// the player.
/// </summary>
public static class World {
    public const int FLDW = 100, FLDH = 100, CELW = 8, CELH = 8;
    /// <summary>
    /// WX and WY are the view's centre in field pixels, WD and HT the view's size, and WO the
    /// view's vertical offset on screen.
    /// </summary>
    public static int WD, HT, WO, WX, WY;

    public static int SkyType = 1;
    public static bool WHoriz = true;
    /// <summary>
    /// Each layer has one byte per cell at index j * FLDW + i; the byte is a wall id into the Wal
    /// tables, and 0 means an empty cell.
    /// </summary>
    public static readonly byte[] FldB = new byte[FLDW * FLDH];
    public static readonly byte[] Fld = new byte[FLDW * FLDH];
    public static readonly byte[] FldF = new byte[FLDW * FLDH];
    /// <summary>Wall pictures by wall id; null for empty and water slots.</summary>
    public static readonly VgaImage[] WalP = new VgaImage[256];
    static VgaImage horiz;
    /// <summary>
    /// Water level plus one for water slots; 0 otherwise.
    /// </summary>
    public static readonly int[] WalWater = new int[256];
    /// <summary>Wall resource ids by wall id (bit 15 set for walls with
    /// flag 1 in WalF), -2 for water, -1 for an empty slot.</summary>
    public static readonly int[] WalH = new int[256];
    /// <summary>
    /// Bit 1 marks a wall loaded with a nonzero top byte (mirrored as bit 15 of WalH), and bit 2
    /// marks VTRAP01.
    /// </summary>
    public static readonly int[] WalF = new int[256];
    /// <summary>The other half of a switch: switching flips the wall to its
    /// paired sibling.</summary>
    public static readonly byte[] WalSwp = new byte[256];
    /// <summary>Animated wall groups: id into aniH/aniC, 0 for none.</summary>
    static readonly byte[] WalAni = new byte[256];

    /// <summary>Lightning strike state for the stormy sky.</summary>
    public static int LtTime, LtType, LtSide, LtYPos;
    public static bool LtForce;
    public const int LtDelay = 8;
    public const int LtHitTime = 6;
    static Res.Locked[] ltSnd;
    /// <summary>Loads the two thunder sounds.</summary>
    public static void LoadLightningSounds() {
        ltSnd = new Res.Locked[2];
        ltSnd[0] = Misc.GetSnd("THUND1");
        ltSnd[1] = Misc.GetSnd("THUND2");
    }
    /// <summary>One of the two thunder sounds (0/1).</summary>
    public static Res.Locked LtSnd(int i) { return ltSnd[i]; }

    /// <summary>
    /// aniH holds one row of frame resource ids per group 1 to 4, with -1 after the last frame; row
    /// 0 is unused. aniC is each group's current frame.
    /// </summary>
    static readonly int[,] aniH = new int[5, 5];
    static readonly byte[] aniC = new byte[5];

    /// <summary>Writes the sky type, the wall table and the three layers.</summary>
    public static void Save(BinWriter w) {
        w.Int(SkyType);
        // Slot 0 is never written, and Load(BinReader) reads names in the same 1..255 order.
        for (int i = 1; i < 256; i++)
            w.Name8(GetName(i));
        for (int i = 0; i < 256; i++)
            w.Int(WalF[i]);
        w.Bytes(WalSwp);                 // the in-level mirrored-switch remap
        w.Bytes(FldB);
        w.Bytes(Fld);
        w.Bytes(FldF);
    }

    /// <summary>Texture names of the current level that had to be replaced
    /// by a stand-in.</summary>
    public static readonly System.Collections.Generic.List<string> MissingTextures
        = new System.Collections.Generic.List<string>();
    /// <summary>
    /// -1 until a lookup succeeds, so a failed lookup is retried on the next call.
    /// </summary>
    static int fallbackWall = -1;

    static int ResolveWall(string name) {
        int id = Wad.FindRes(name);
        if (id >= 0)
            return id;
        // The list is cleared in Load(BinReader), so each missing name is warned about once per
        // level.
        if (!MissingTextures.Contains(name)) {
            MissingTextures.Add(name);
            Log.Warn("map texture not found: '" + name + "' (using a stand-in)");
        }
        return FallbackWall();
    }

    /// <summary>A stand-in wall for textures missing from the resources.</summary>
    static int FallbackWall() {
        if (fallbackWall >= 0)
            return fallbackWall;
        // If neither name exists, -1 is returned and the caller leaves that slot empty.
        fallbackWall = Wad.FindRes("WALL22_1");
        if (fallbackWall < 0)
            fallbackWall = Wad.FindRes("WALL23_1");
        return fallbackWall;
    }

    /// <summary>
    /// Reads what Save writes, in the same order. Animation groups are not stored but rebuilt from
    /// the names.
    /// </summary>
    public static void Load(BinReader r) {
        MissingTextures.Clear();
        SkyType = r.Int();
        for (int i = 1; i < 256; i++) {
            WalAni[i] = 0;
            string name = r.Name8();
            if (name.Length == 0) { WalH[i] = -1; WalP[i] = null; continue; }
            WalAni[i] = GetAni(name);
            if (Wad.NameEq(name, "_WATER_", 7)) {
                WalH[i] = -2;
                // Example: the name "_WATER_2" gives '2' - '0' + 1 = 3, which is what GetName
                // turns back into "_WATER_2".
                WalWater[i] = (name.Length > 7 ? name[7] - '0' : 0) + 1;
                continue;
            }
            int id = ResolveWall(name);
            if (id < 0) { WalH[i] = -1; WalP[i] = null; continue; }
            WalH[i] = id;
            WalP[i] = Res.Img(id);
        }
        for (int i = 0; i < 256; i++)
            WalF[i] = r.Int();
        // Saved names carry no top flag, so bit 15 is restored from WalF after the names have been
        // resolved.
        for (int i = 1; i < 256; i++)
            if ((WalF[i] & 1) != 0)
                WalH[i] |= 0x8000;
        r.ReadInto(WalSwp);
        r.ReadInto(FldB);
        r.ReadInto(Fld);
        r.ReadInto(FldF);
        SetSky("RSKY" + SkyType);
    }

    static string GetName(int n) {
        if (WalH[n] == -1)
            return "";
        if (WalH[n] == -2)
            return "_WATER_" + (WalWater[n] - 1);
        // Bit 15 is masked off so that only the resource id is looked up.
        return Wad.GetResName(WalH[n] & 0x7fff);
    }

    /// <summary>The animated wall group of a texture name, 0 for none.</summary>
    static byte GetAni(string n) {
        if (Wad.NameEq(n, "WALL22_1", 8)) return 1;
        if (Wad.NameEq(n, "WALL58_1", 8)) return 2;
        if (Wad.NameEq(n, "W73A_1", 8)) return 3;
        if (Wad.NameEq(n, "RP2_1", 8)) return 4;
        return 0;
    }

    /// <summary>Loads the sky texture, falling back to RSKY1.</summary>
    static void SetSky(string name) {
        int id = Wad.FindRes(name);
        if (id < 0) {
            Log.Warn("sky not found: " + name + ", using RSKY1");
            id = Wad.FindRes("RSKY1");
        }
        // With no sky found, WHoriz becomes false and Draw fills the view with a flat colour
        // instead.
        horiz = id < 0 ? null : Res.Img(id);
        WHoriz = horiz != null;
    }

    /// <summary>Adjust to world limits</summary>
    public static void Adjust() {
        // Clamps the centre so the view never leaves the 800x800-pixel field. Example: WD 320
        // keeps WX between 160 and 800 - 160 = 640.
        int max = FLDW * CELW - WD / 2;
        int may = FLDH * CELH - HT / 2;
        if (WX < WD / 2) WX = WD / 2;
        if (WY < HT / 2) WY = HT / 2;
        if (WX > max) WX = max;
        if (WY > may) WY = may;
    }

    /// <summary>Draw the state of the world</summary>
    public static void Draw() {
        // The camera is clamped before any drawing, so every pass below uses the same WX and WY.
        Adjust();
        Vga.SetRect(0, WD, WO + 1, HT);
        // Tile the sky, mirroring alternate tiles
        if (WHoriz) {
            // Bit 0 of p flips for each column and bit 1 for each row, and bit 1 is cleared at the
            // top of every column. Example: the tile in column 1, row 1 gets p = 3. Both loops are
            // do-while, so at least one tile is drawn.
            int x = 0, p = 0;
            do {
                int y = WO;
                p &= ~2;
                do {
                    Vga.RotSpr(x, y, horiz, p);
                    y += horiz.H;
                    p ^= 2;
                } while (y < HT + WO);
                x += horiz.W;
                p ^= 1;
            } while (x < WD);
            if (SkyType == 2 && LtTime < 0) {
                // From LtTime -5 to -1 frame 1 of the strike is drawn; before that, frame 0.
                // LtSide picks the left edge, or the right edge with Spr2.
                VgaImage l = ltN[LtType * 2 + (LtTime >= -5 ? 1 : 0)];
                if (LtSide == 0) Vga.Spr(0, WO + LtYPos, l);
                else Vga.Spr2(WD - 1, WO + LtYPos, l);
            }
        }
        else
            Vga.Clr(0, WD, WO + 1, HT, 0x97);
        // Draw order gives depth: background walls, then dots, items, players, monsters, weapons,
        // smoke and effects, with foreground walls and water covering them last.
        DrawFld(FldB, true);
        Dots.Draw();
        Items.Draw();
        Player.Draw(Game.Pl1);
        if (Game.TwoPl)
            Player.Draw(Game.Pl2);
        Monsters.Draw();
        Weapons.Draw();
        Smoke.Draw();
        Fx.Draw();
        DrawFld(FldF, false);
        // At LtTime -4 and -2 the whole view is recoloured with remap 11.
        if (SkyType == 2)
            if (LtTime == -4 || LtTime == -2)
                Vga.RemapRect(0, WO + 1, WD, HT, Palette.ClrMap, 11);
    }

    /// <summary>Draws a 100x100 field</summary>
    public static void DrawFld(byte[] fld, bool background) {
        for (int j = 0; j < FLDH; j++)
            for (int i = 0; i < FLDW; i++) {
                byte t = fld[j * FLDW + i];
                if (t == 0)
                    continue;
                // Cell pixel position relative to the view centre. Example: WX 160, WD 320, i 0
                // gives x = 0 - 160 + 160 = 0. The +1+WO on y matches the clip rectangle that Draw
                // sets.
                int x = i * CELW - WX + WD / 2;
                int y = j * CELH - WY + HT / 2 + 1 + WO;
                VgaImage pic = WalP[t];
                if (pic == null) {
                    // Water is a palette remap, drawn in the foreground pass
                    if (!background)
                        Vga.RemapRect(x, y, CELW, CELH, Palette.ClrMap,
                            WalWater[t] + 7);
                    continue;
                }
                Vga.Pic(x, y, pic);
            }
    }

    /// <summary>Initialising</summary>
    public static void Init() {
        // Frame sequences of the animated wall groups
        string[][] ani = new string[4][] {
            new string[5] { "WALL22_1", "WALL23_1", "WALL23_2", null, null },
            new string[5] { "WALL58_1", "WALL58_2", "WALL58_3", null, null },
            new string[5] { "W73A_1", "W73A_2", null, null, null },
            new string[5] { "RP2_1", "RP2_2", "RP2_3", "RP2_4", null }
        };
        // Group t takes ani[t - 1]; any unused frame slots are set to -1 so that Act knows where
        // to wrap.
        for (int t = 1; t < 5; t++) {
            int i = 0;
            while (i < 5 && ani[t - 1][i] != null) {
                aniH[t, i] = Wad.GetResId(ani[t - 1][i]);
                i++;
            }
            while (i < 5)
                aniH[t, i++] = -1;
        }
        for (int t = 0; t < 5; t++)
            aniC[t] = 0;
        Dots.Init();
        Smoke.Init();
        Fx.Init();
        Weapons.Init();
        Items.Init();
        Switches.Init();
        Player.Init();
        Monsters.Init();
        SetSky("RSKY1");
        Sound.FreeChunks();
    }

    /// <summary>The animated wall groups advance every third tick</summary>
    public static void Act() {
        // Runs only on ticks where Game.Time is divisible by 3.
        if (Game.Time % 3 != 0)
            return;
        // Only the textures actually on the map
        for (int i = 1; i < 256; i++) {
            int t = WalAni[i];
            if (t == 0)
                continue;
            // Example: group 3 has two frames. Its counter goes from 0 to 1 (W73A_2), and on the
            // next step aniH[3, 2] is -1, so it wraps to 0. Every wall id in the same group
            // advances the shared counter.
            if (aniH[t, ++aniC[t]] == -1)
                aniC[t] = 0;
            WalP[i] = Res.Img(aniH[t, aniC[t]]);
        }
    }

    /// <summary>Loads one map block; returns false for unknown block types.</summary>
    public static bool Load(byte[] d, ref int pos, MapBlock blk) {
        // Returns false for unknown block types without moving pos, so the caller must skip the
        // block itself.
        switch (blk.T) {
        case 1:              // Var wall textures
            // Every slot is cleared first, and WalSwp maps each id to itself, so a wall that is
            // not a switch swaps to itself.
            for (int i = 0; i < 256; i++) {
                WalH[i] = -1;
                WalSwp[i] = (byte)i;
                WalAni[i] = 0;
                WalP[i] = null;
                WalWater[i] = 0;
                WalF[i] = 0;
            }
            int n = 1;
            // Wall ids are given out in file order from 1, one entry per 9 bytes (8-byte name plus
            // top byte), until the block ends or id 255 has been used.
            for (int end = pos + blk.Sz; n < 256 && pos < end; n++) {
                string name = ReadName(d, ref pos);
                int top = d[pos++];
                if (Wad.NameEq(name, "_WATER_", 7)) {
                    WalWater[n] = (name.Length > 7 ? name[7] - '0' : 0) + 1;
                    WalH[n] = -2;
                    WalP[n] = null;
                    continue;
                }
                WalH[n] = Wad.GetResId(name);
                WalP[n] = Res.Img(WalH[n]);
                // Switch textures (SW??_...) get their paired half below
                if (name.Length > 4 && name[0] == 'S' && name[1] == 'W' && name[4] == '_')
                    WalSwp[n] = 0;
                WalF[n] = top != 0 ? 1 : 0;
                if (top != 0)
                    WalH[n] |= 0x8000;
                if (Wad.NameEq(name, "VTRAP01", 8))
                    WalF[n] |= 2;
                WalAni[n] = GetAni(name);
            }
            // m is the next free wall id; pairs that are not already on the map are appended from
            // there.
            int m = n;
            for (int i = 1; i < 256; i++) {
                if (WalSwp[i] != 0)
                    continue;
                // The other half of the switch: same texture, name letter 5 flipped
                if (m >= 256)
                    break;
                char[] nm = Wad.GetResName(WalH[i] & 0x7fff).ToCharArray();
                // Flips the low bit of the sixth character. Example: "SW01_1" becomes "SW01_0".
                if (nm.Length > 5)
                    nm[5] ^= (char)1;
                string mirrored = new string(nm);
                if (mirrored.Length > 8)
                    mirrored = mirrored.Substring(0, 8);
                // The partner keeps the switch's top bit, so a match must agree on both the
                // resource id and the flag.
                int idx = Wad.GetResId(mirrored) | (WalH[i] & 0x8000);
                int j;
                // An existing slot with the same id and flag is reused. If that slot is itself a
                // marked switch, setting its WalSwp here means it is not paired again.
                for (j = 1; j < 256; j++)
                    if (WalH[j] == idx)
                        break;
                if (j >= 256) {
                    j = m++;
                    WalH[j] = idx;
                    WalP[j] = Res.Img(idx);
                    WalF[j] = (idx & 0x8000) != 0 ? 1 : 0;
                }
                // Both directions are set, so swapping twice returns the original wall.
                WalSwp[i] = (byte)j;
                WalSwp[j] = (byte)i;
            }
            return true;

        case 2:              // Background wall
            return UnpackLayer(d, ref pos, blk, FldB);

        case 3:              // Moving wall
            return UnpackLayer(d, ref pos, blk, Fld);

        case 4:              // Foreground wall
            return UnpackLayer(d, ref pos, blk, FldF);

        case 8:              // Sky type
            // Reads 2 bytes and advances pos by 2; the sky texture name is "RSKY" followed by the
            // number.
            SkyType = System.BitConverter.ToInt16(d, pos);
            pos += 2;
            SetSky("RSKY" + SkyType);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Names occupy a fixed 8-byte field: the text stops at the first zero byte, but pos always
    /// advances 8.
    /// </summary>
    static string ReadName(byte[] d, ref int pos) {
        int n = 0;
        while (n < 8 && d[pos + n] != 0)
            n++;
        string s = System.Text.Encoding.GetEncoding(28591).GetString(d, pos, n);
        pos += 8;
        return s;
    }

    /// <summary>One layer (10000 bytes): raw (St 0) or RLE-packed (St 1)</summary>
    static bool UnpackLayer(byte[] d, ref int pos, MapBlock blk, byte[] dst) {
        // An unknown storage mode returns false without advancing pos.
        switch (blk.St) {
        case 0:
            Buffer.BlockCopy(d, pos, dst, 0, FLDW * FLDH);
            pos += FLDW * FLDH;
            return true;

        case 1:
            // Unpacking is limited to Sz bytes, and pos then moves past exactly Sz bytes.
            UnpackRle(d, pos, blk.Sz, dst);
            pos += blk.Sz;
            return true;
        }
        return false;
    }

    /// <summary>RLE unpacking of a layer</summary>
    public static void UnpackRle(byte[] src, int pos, int len, byte[] dst) {
        // Byte 255 starts a run of a 2-byte count followed by a value; any other byte is copied as
        // is. Example: 05 FF 03 00 07 gives 5, 7, 7, 7 when the count is read little-endian.
        // Decoding stops when the source ends or dst is full; cells not reached keep their old
        // contents.
        int n = 0, end = Math.Min(pos + len, src.Length);
        while (pos < end && n < dst.Length) {
            byte b = src[pos++];
            if (b == 255) {
                // A run marker with fewer than 3 bytes after it ends decoding.
                if (end - pos < 3)
                    break;
                int cnt = System.BitConverter.ToUInt16(src, pos);
                pos += 2;
                byte v = src[pos++];
                for (int i = 0; i < cnt && n < dst.Length; i++)
                    dst[n++] = v;
                continue;
            }
            dst[n++] = b;
        }
    }

    public static void LoadLightning() {
        for (int t = 0; t < 2; t++) {
            // Fills ltN[t * 2 + c] with frames 0 and 1 of LTN1 and LTN2, the layout that Draw and
            // Lightning index.
            string name = "LTN" + (char)('1' + t);
            for (int c = 0; c < 2; c++)
                ltN[t * 2 + c] = Res.Img(Wad.GetSprId(name, c, 0));
        }
    }
    /// <summary>The t-th lightning strike picture, bright or dim</summary>
    public static VgaImage Lightning(int type, bool bright) {
        // Bright is frame 0, dim is frame 1.
        return ltN[type * 2 + (bright ? 0 : 1)];
    }

    /// <summary>Lightning strike pictures</summary>
    static VgaImage[] ltN = new VgaImage[4];
    /// <summary>
    /// Replaces the whole array; Draw indexes it up to type * 2 + 1, so it needs at least four
    /// entries.
    /// </summary>
    public static void SetLightningImages(VgaImage[] imgs) { ltN = imgs; }

}
}
