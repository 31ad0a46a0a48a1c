/*
 * Generates a wrapping 256x256 planet and draws it as terrain or rainfall. Init seeds the
 * generator and calls Make once. Make grows continents on a coarse 16-step height grid, refines
 * and smooths it, then sums heights into a 16x16 atmosphere grid. It runs CalcWind and MoveAtmo
 * over that grid to collect rainfall, then interpolates the rain back into every cell. Frame
 * classifies each sampled cell by height and rain with TypeOf and ColorOf, and scrolls with the
 * arrows.
 */
using System;

namespace RALMENEX.Prototypes
{
    /// <summary>
    /// PLANET — процедурная генерация планеты: материки, климат (ветер, адвекция, осадки),
    /// экран = каждый 2-й пиксель мира 256x256, мир замкнут по краям.
    /// </summary>
    internal sealed class PlanetDemo : ProtoHost.Prototype
    {
        /// <summary>
        /// Every coordinate wraps with &amp; MMSK, which works only because MSZ is a power of two;
        /// SQ is both the coarse height-grid step and the side of one atmosphere block, so ASZ * SQ
        /// == MSZ.
        /// </summary>
        private const int MSZ = 256, MMSK = 255, SQ = 16, ASZ = 16, AMSK = 15, SeaLevel = 29;
        private const int MaxCv = 1280, VlK = 2;
        private const int Land = 0, Sea = 1, River = 2, Snow = 3, Ice = 4, Grass = 5,
            Forest = 6, Swamp = 7, SubSwamp = 8, Desert = 9, Rock = 10;

        /// <summary>
        /// A is the height, 0..63 after generation; O is scratch space inside Make and ends as
        /// rainfall, 0..127.
        /// </summary>
        private struct Cell { public int A, O; }

        /// <summary>
        /// Make and MoveAtmo use the fields this way: T is pulled toward Lt plus a daylight term, V
        /// toward Lv; vapour above a ceiling moves into C, and C above MaxCv yields rain in O. K
        /// scales wind strength, and X/Y hold the wind, written by CalcWind and read by MoveAtmo.
        /// </summary>
        private struct Atmo
        {
            public int T, V, Lt, Lv, C, O, K, X, Y, Tx, Ty;
        }

        private readonly Cell[,] mn = new Cell[MSZ, MSZ];
        private readonly Atmo[,] at = new Atmo[ASZ, ASZ];
        /// <summary>
        /// Continent power is drawn from contMin..contMax, here 8..15, and bounds how far SpawnCont
        /// spreads.
        /// </summary>
        private int contNum = 5, contMin = SQ / 2, contMax = SQ - 1;
        private int dayPos;
        private bool showRain;
        private int scrollX, scrollY;

        public override string Id => "planet";
        public override string Title => "PLANET — world generator";
        public override string Source => "oldprog/watcom/PROG/PLANET";
        public override string Description =>
            "Генератор планеты: континенты, климат, ветер, осадки. 256x256, замыкается по краям.";

        public override void Init()
        {
            // The palette must exist before Frame draws, and Make takes all its random draws from
            // Engine.Glob after the Reset call.
            BuildPalette();
            Engine.Glob.Reset(1996);
            Make();
        }

        private static void BuildPalette()
        {
            // Triples (R,G,B).
            SetColor(0, 0, 0, 0);
            SetColor(45, 24, 44, 16);      // land
            SetColor(64, 4, 10, 44);       // water
            SetColor(65, 16, 44, 16);      // grass
            SetColor(66, 52, 58, 60);      // ice
            SetColor(67, 60, 62, 63);      // snow
            SetColor(68, 6, 30, 10);       // forest
            SetColor(69, 20, 40, 30);      // sub-swamp
            SetColor(70, 56, 46, 20);      // desert
            SetColor(71, 14, 26, 20);      // swamp
            SetColor(72, 34, 34, 34);      // rock
            // Indices 10..25 form the rainfall ramp that Frame uses when showRain is set.
            for (int i = 0; i <= AMSK; ++i)
            {
                SetColor(10 + i, 8 + i * 3, 12 + i * 3, 30 + i * 2);   // rain levels
            }
            Engine.Palette.SetGamma(0);
        }

        private static void SetColor(int index, int r, int g, int b)
        {
            Engine.Palette.Main[index * 3] = (byte)r;
            Engine.Palette.Main[index * 3 + 1] = (byte)g;
            Engine.Palette.Main[index * 3 + 2] = (byte)b;
        }

        private static int Adj(int a, int s, int top = 63)
        {
            // The offset is up to ±s, and the result is folded back into 0..top: heights keep to
            // 0..63, rain to 0..127. For example, 62+5 = 67 becomes 60, and -3 becomes 3.
            a += Engine.Glob.Rand(s * 2 + 1) - s;
            if (a < 0) return -a;
            if (a > top) return 2 * top + 1 - a;
            return a;
        }

        /// <summary>
        /// Flood-fills land on the coarse grid: each call raises one SQ-aligned point to 32..63 and
        /// spreads to its four wrapped neighbours with power reduced by 1..8, so recursion stops
        /// when power runs out or the point is already land (A &gt;= 32).
        /// </summary>
        private void SpawnCont(int x, int y, int p)
        {
            if (p <= 0 || mn[x, y].A >= 32)
            {
                return;
            }
            mn[x, y].A = Engine.Glob.Rand(32) + 32;
            SpawnCont((x - SQ) & MMSK, y, p - Engine.Glob.Rand(SQ / 2) - 1);
            SpawnCont((x + SQ) & MMSK, y, p - Engine.Glob.Rand(SQ / 2) - 1);
            SpawnCont(x, (y - SQ) & MMSK, p - Engine.Glob.Rand(SQ / 2) - 1);
            SpawnCont(x, (y + SQ) & MMSK, p - Engine.Glob.Rand(SQ / 2) - 1);
        }

        private void Make()
        {
            int i, j;
            // Every coarse point starts at 0..31, below the land mark of 32 that SpawnCont and the
            // placement loop test.
            for (i = 0; i < MSZ; i += SQ)
            {
                for (j = 0; j < MSZ; j += SQ)
                {
                    mn[i, j].A = Engine.Glob.Rand(32);
                }
            }
            int cont = 0;
            // contNum seeds are placed, each on a coarse point that is not yet land; this loop
            // retries until it finds a sea point.
            while (cont < contNum)
            {
                do
                {
                    // & ~(SQ - 1): inter-cell alignment, & MMSK: MSZ==256 wrap
                    i = Engine.Glob.Rand(MMSK) & MMSK & ~(SQ - 1);
                    j = Engine.Glob.Rand(MMSK) & MMSK & ~(SQ - 1);
                }
                while (mn[i, j].A >= 32);
                SpawnCont(i, j, Engine.Glob.Rand(contMax - contMin + 1) + contMin);
                cont++;
            }
            // Each pass fills the half-step points from the four corners of every step-sized
            // square, adding noise of ±step that shrinks as squares get smaller, until every cell
            // has a height.
            for (int step = SQ; step > 1; )
            {
                if (step == 2)
                {
                    for (i = 0; i < MSZ; i += step)
                        for (j = 0; j < MSZ; j += step)
                            if (mn[i, j].A >= 37 && mn[i, j].A < 55)
                            {
                                // Just before the finest pass, heights 37..54 are squeezed toward
                                // 37, which flattens mid-level land. For example, 51 becomes 7 +
                                // 37 = 44.
                                mn[i, j].A = (mn[i, j].A - 37) / 2 + 37;
                            }
                }
                for (i = 0; i < MSZ; i += step)
                    for (j = 0; j < MSZ; j += step)
                    {
                        int i2 = (i + step) & MMSK, j2 = (j + step) & MMSK;
                        // Weights 9/3/3/1 out of 16 favour one corner. With corners 40, 20, 20 and
                        // 0, the value is (360 + 60 + 60 + 0) / 16 = 30 before Adj adds noise.
                        mn[i, j].O = Adj(
                            (mn[i, j].A * 9 + mn[i2, j].A * 3 + mn[i, j2].A * 3 + mn[i2, j2].A) / 16, step);
                        mn[(i + step / 2) & MMSK, j].O = Adj(
                            (mn[i2, j].A * 9 + mn[i, j].A * 3 + mn[i2, j2].A * 3 + mn[i, j2].A) / 16, step);
                        mn[i, (j + step / 2) & MMSK].O = Adj(
                            (mn[i, j2].A * 9 + mn[i, j].A * 3 + mn[i2, j2].A * 3 + mn[i2, j].A) / 16, step);
                        mn[(i + step / 2) & MMSK, (j + step / 2) & MMSK].O = Adj(
                            (mn[i2, j2].A * 9 + mn[i2, j].A * 3 + mn[i, j2].A * 3 + mn[i, j].A) / 16, step);
                    }
                step /= 2;
                // Results go through O and are copied only after the pass, so no pass reads a
                // value it has just written.
                for (i = 0; i < MSZ; i += step)
                    for (j = 0; j < MSZ; j += step)
                    {
                        mn[i, j].A = mn[i, j].O;
                    }
            }
            for (i = 0; i < MSZ; ++i)
                for (j = 0; j < MSZ; ++j)
                {
                    // Smoothing reads this O snapshot, so the result does not depend on scan
                    // order.
                    mn[i, j].O = mn[i, j].A;
                }
            // Smoothing, wrap-around:
            for (i = 0; i < MSZ; ++i)
                for (j = 0; j < MSZ; ++j)
                {
                    int im = (i - 1) & MMSK, ip = (i + 1) & MMSK, jm = (j - 1) & MMSK, jp = (j + 1) & MMSK;
                    // The cell takes the average of its 8 neighbours, without itself.
                    mn[i, j].A = (mn[im, j].O + mn[i, jm].O + mn[ip, j].O + mn[i, jp].O +
                        mn[im, jm].O + mn[ip, jm].O + mn[im, jp].O + mn[ip, jp].O) / 8;
                }
            for (i = 0; i < ASZ; ++i)
                for (j = 0; j < ASZ; ++j)
                {
                    at[i, j] = default(Atmo);
                }
            for (i = 0; i < MSZ; ++i)
                for (j = 0; j < MSZ; ++j)
                {
                    // Each block holds 256 cells, so Lv = 256 + 5 * (sea cells), in the range
                    // 256..1536.
                    at[i / SQ, j / SQ].Lv += mn[i, j].A <= SeaLevel ? 6 : 1;
                    // The per-cell value peaks at 15 for height 34 and falls on both sides. Height
                    // 60 gives -11, and height 20 gives 29, then 15 - 7 = 8.
                    int t = 34 - mn[i, j].A + AMSK;
                    if (mn[i, j].A < 34)
                    {
                        t = AMSK - t / 4;
                    }
                    at[i / SQ, j / SQ].Lt += t;
                    at[i / SQ, j / SQ].K += Math.Max(mn[i, j].A, 34);
                }
            for (i = 0; i < ASZ; ++i)
                for (j = 0; j < ASZ; ++j)
                {
                    at[i, j].T = at[i, j].Lt;
                    at[i, j].V = at[i, j].Lv;
                    // K / MSZ is the block's mean of max(A, 34), in 34..63, so K ends as 0..3. A
                    // flat lowland block gets (63 - 34) / 8 = 3, and mountains give weaker wind.
                    at[i, j].K = ((64 - 1) - at[i, j].K / MSZ) / 8;
                }
            CalcWind();
            // 200 warm-up steps let T, V and C settle before any rain is counted.
            for (i = 0; i < 200; ++i)
            {
                MoveAtmo();
            }
            var o = new int[MSZ, MSZ];
            var o2 = new int[MSZ, MSZ];
            for (i = 0; i < 100; ++i)
            {
                MoveAtmo();
                for (int m = 0; m < MSZ; m += SQ)
                    for (int n = 0; n < MSZ; n += SQ)
                    {
                        // Rain is summed only at SQ-aligned points, one per atmosphere block, and
                        // capped at 127. The interpolation below spreads it to all cells.
                        o[m, n] += at[m / SQ, n / SQ].O / MSZ;
                        if (o[m, n] > 127)
                        {
                            o[m, n] = 127;
                        }
                    }
            }
            // rain smoothing over o
            for (int step = SQ; step > 1; )
            {
                for (i = 0; i < MSZ; i += step)
                    for (j = 0; j < MSZ; j += step)
                    {
                        int i2 = (i + step) & MMSK, j2 = (j + step) & MMSK;
                        // Same refinement as for heights, but Adj folds values into 0..127.
                        o2[i, j] = Adj((o[i, j] * 9 + o[i2, j] * 3 + o[i, j2] * 3 + o[i2, j2]) / 16, step, 127);
                        o2[(i + step / 2) & MMSK, j] = Adj(
                            (o[i2, j] * 9 + o[i, j] * 3 + o[i2, j2] * 3 + o[i, j2]) / 16, step, 127);
                        o2[i, (j + step / 2) & MMSK] = Adj(
                            (o[i, j2] * 9 + o[i, j] * 3 + o[i2, j2] * 3 + o[i2, j]) / 16, step, 127);
                        o2[(i + step / 2) & MMSK, (j + step / 2) & MMSK] = Adj(
                            (o[i2, j2] * 9 + o[i2, j] * 3 + o[i, j2] * 3 + o[i, j]) / 16, step, 127);
                    }
                step /= 2;
                for (i = 0; i < MSZ; ++i)
                    for (j = 0; j < MSZ; ++j)
                    {
                        // The whole array is copied; only the points on the next, finer grid are
                        // read in the following pass.
                        o[i, j] = o2[i, j];
                    }
            }
            for (i = 0; i < MSZ; ++i)
                for (j = 0; j < MSZ; ++j)
                {
                    mn[i, j].O = o[i, j];
                }
        }

        /// <summary>
        /// Points each block's wind from its 3x3 neighbourhood toward the lowest wrapped neighbour,
        /// comparing T + V * VlK with up to 3 of random jitter added to each neighbour.
        /// </summary>
        private void CalcWind()
        {
            var f = new bool[3, 3];
            for (int i = 0; i < ASZ; ++i)
            {
                for (int j = 0; j < ASZ; ++j)
                {
                    int t = at[i, j].T + (at[i, j].V * VlK);
                    int c = 0;
                    Array.Clear(f, 0, f.Length);
                    for (int m = -1; m < 2; ++m)
                        for (int n = -1; n < 2; ++n)
                        {
                            if (m == 0 && n == 0)
                            {
                                continue;
                            }
                            int t2 = at[(i + m) & AMSK, (j + n) & AMSK].T +
                                (at[(i + m) & AMSK, (j + n) & AMSK].V * VlK) + Engine.Glob.Rand(VlK * 2);
                            // Neighbours above the current minimum are skipped; the minimum starts
                            // at the block's own value, so only neighbours at or below it can be
                            // chosen.
                            if (t2 > t)
                            {
                                continue;
                            }
                            // A strictly lower value resets the set of candidates; an equal one
                            // joins it, and c counts the ties.
                            if (t2 != t)
                            {
                                t = t2;
                                c = 0;
                                Array.Clear(f, 0, f.Length);
                            }
                            f[m + 1, n + 1] = true;
                            c++;
                        }
                    // Strength is the drop to the minimum, scaled by K / 8. With own 100, minimum
                    // 60 and K = 3: (40 * 3) >> 3 = 15.
                    t = (at[i, j].T + (at[i, j].V * VlK) - t) * at[i, j].K >> 3;
                    if (c == 0 || t == 0)
                    {
                        at[i, j].X = 0;
                        at[i, j].Y = 0;
                    }
                    else
                    {
                        // One tied candidate is picked at random by counting down c through f in
                        // row order.
                        c = Engine.Glob.Rand(c) + 1;
                        // This divides by 5 and rounds up, so 15 becomes 3; a down-right neighbour
                        // then gives X = 3, Y = -3. Because |X| and |Y| are equal or zero,
                        // MoveAtmo can recover the direction as -1, 0 or 1.
                        t = (t + 4) / 5;
                        bool found = false;
                        for (int m = 0; m < 3 && !found; ++m)
                        {
                            for (int n = 0; n < 3; ++n)
                            {
                                if (f[m, n] && --c == 0)
                                {
                                    at[i, j].X = (m - 1) * t;
                                    at[i, j].Y = (n - 1) * t;
                                    found = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        private void MoveAtmo()
        {
            // dayPos walks over the 16 columns, and the column nearest it gets the most daylight
            // heat.
            dayPos = (dayPos + 1) & AMSK;
            for (int i = 0; i < ASZ; ++i)
            {
                for (int j = 0; j < ASZ; ++j)
                {
                    int t = Math.Max(Math.Abs(at[i, j].X), Math.Abs(at[i, j].Y));
                    // Only blocks with nonzero wind are moved, heated and can rain in this pass.
                    if (t != 0)
                    {
                        int x = (i + (at[i, j].X / t)) & AMSK;
                        int y = (j + (at[i, j].Y / t)) & AMSK;
                        // The blend weight out of 16 is 8 for strong wind, otherwise (4t + 4) / 5:
                        // t = 1 gives 1, and t = 9 gives 8.
                        if (t >= 10)
                        {
                            t = VlK * 4;
                        }
                        else
                        {
                            t = (t * 4 + 4) / 5;
                        }
                        // The downwind neighbour takes a weighted share of this block's T, V and
                        // C.
                        at[x, y].T = (at[x, y].T * (16 - t) + (at[i, j].T * t)) >> 4;
                        at[x, y].V = (at[x, y].V * (16 - t) + (at[i, j].V * t)) >> 4;
                        at[x, y].C = (at[x, y].C * (16 - t) + (at[i, j].C * t)) >> 4;
                        // Wrapped distance to dayPos is 0..8, so the light factor 8 - t runs from
                        // 8 at the sun column down to 0 opposite it.
                        t = Math.Abs(i - dayPos);
                        if (t > 8)
                        {
                            t = ASZ - t;
                        }
                        t = 8 - t;   // lighting factor center 8, dist mod ASZ
                        // The daylight term is 15 * t / 8 * 256, which is 3840 at full light. T
                        // moves one eighth of the way toward Lt plus that term.
                        at[i, j].T = (at[i, j].T * 7 + at[i, j].Lt + (AMSK * t / (VlK * 4) * 16 * 16)) >> 3;
                        // V moves one eighth toward Lv, so it settles near the block's
                        // sea-weighted source.
                        at[i, j].V = (at[i, j].V * 7 + (at[i, j].Lv << 0)) >> 3;

                        t = 768;    // cloud ceiling
                        if (at[i, j].V > t)
                        {
                            // Vapour above the ceiling becomes cloud. 768 matches Lv for about 102
                            // sea cells.
                            at[i, j].C += at[i, j].V - t;
                            at[i, j].V = t;
                        }
                        if (at[i, j].C > MaxCv)
                        {
                            // Dry blocks (Lv <= 384, at most 25 sea cells) rain whenever clouds
                            // overflow; others rain only when the random draw is 0.
                            if ((at[i, j].Lv <= 384) || (Engine.Glob.Rand(VlK * 4) == 0))
                            {
                                // With C = 1600 and a draw of 4: t = 320 * 4 / 8 = 160, so C drops
                                // by 80 and O = 160. O keeps this value until the block rains
                                // again.
                                t = ((at[i, j].C - MaxCv) * Engine.Glob.Rand(VlK * 4)) / (VlK * 4);
                                at[i, j].C -= t / 2;
                                at[i, j].O = t;
                            }
                        }
                    }
                }
            }
            // Winds are recomputed from the updated T and V every step.
            CalcWind();
        }

        /// <summary>
        /// Height above SeaLevel picks the band: 53..56 is snow, 57 and up is ice, and 44..52 is
        /// rock unless rain is 31..59. Lower land goes by rain alone: for example, height 40 with
        /// rain 45 is Grass.
        /// </summary>
        private static int TypeOf(int a, int o)
        {
            if (a > SeaLevel)
            {
                if (a >= 53)
                {
                    return (a <= 56) ? Snow : Ice;
                }
                if (a >= 44)
                {
                    return (o <= 30 || o >= 60) ? Rock : Forest;
                }
                if (o < 10)
                {
                    return Desert;
                }
                if (o < 20)
                {
                    return Land;
                }
                if (o < 40)
                {
                    return Forest;
                }
                if (o < 50)
                {
                    return Grass;
                }
                if (o < 55)
                {
                    return SubSwamp;
                }
                return Swamp;
            }
            return Sea;
        }

        private static byte ColorOf(int type)
        {
            // Returns the palette index that BuildPalette set for each terrain type.
            switch (type)
            {
                case Sea: return 64;
                case River: return 64;
                case Land: return 45;
                case Ice: return 66;
                case Snow: return 67;
                case Grass: return 65;
                case Forest: return 68;
                case SubSwamp: return 69;
                case Desert: return 70;
                case Swamp: return 71;
                case Rock: return 72;
                default: return 0;
            }
        }

        public override void Frame(int frame)
        {
            if (Engine.Kbd.Down(Engine.Kbd.SDLK_LEFT))
            {
                // Scroll is kept in world pixels and only wrapped when sampling, so negative
                // values work: -2 & 255 = 254.
                scrollX -= 2;
            }
            if (Engine.Kbd.Down(Engine.Kbd.SDLK_RIGHT))
            {
                scrollX += 2;
            }
            if (Engine.Kbd.Down(Engine.Kbd.SDLK_UP))
            {
                scrollY -= 2;
            }
            if (Engine.Kbd.Down(Engine.Kbd.SDLK_DOWN))
            {
                scrollY += 2;
            }
            if (Engine.Kbd.WasPressed(Engine.Kbd.SDLK_SPACE))
            {
                showRain = !showRain;
            }
            byte[] vga = Engine.Vga.Buffer;
            for (int row = 0; row < ProtoHost.ViewH; ++row)
            {
                int my = ((row * 2) + scrollY) & MMSK;
                for (int col = 0; col < ProtoHost.ViewW; ++col)
                {
                    // Each screen pixel samples every second world pixel, so the view covers twice
                    // its size in world cells.
                    int mx = ((col * 2) + scrollX) & MMSK;
                    vga[(row * ProtoHost.ViewW) + col] = showRain
                        ? (byte)(10 + Math.Min(AMSK, mn[mx, my].O * 16 / 128))
                        : ColorOf(TypeOf(mn[mx, my].A, mn[mx, my].O));
                }
            }
            ProtoHost.Text(4, 4, "PLANET", 255);
            // The hint names the view that SPACE switches to, not the one on screen.
            ProtoHost.Text(4, 190, showRain ? "SPACE - TERRAIN" : "SPACE - RAIN", 255);
            ProtoHost.Text(240, 190, "ARROWS - SCROLL", 255);
        }
    }
}
