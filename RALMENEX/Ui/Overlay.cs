/*
 * Runs a toggleable overlay of seven panels (monitor, stats, debug, video, audio, key bindings and
 * a log) on top of the game window. Keys come in through HandleKey, which moves Tab and Row. Left,
 * Right and Enter go through Change into ChangeSetting, which applies the selected row to the
 * window, palette, audio, controls or the debug actions. Draw is called each frame with a device
 * context: Measure sizes the box, DrawTabs draws the strip, and one panel method renders its rows,
 * mostly through DrawRowsWindow. Tab, Row and captureRow are shared by input and drawing, Sample
 * fills the timing ring buffers the Stats panel graphs, and AddLog feeds the Log panel.
 */
using System;
using System.Collections.Generic;
using RALMENEX.Engine;
using RALMENEX.Game;
using RALMENEX.Win32;
using AudioSystem = RALMENEX.Audio.Audio;

namespace RALMENEX.Ui {
    /// <summary>
    /// Monitor and settings overlay, toggled with F2.
    ///
    /// TAB switches panels while it is open. The arrow keys move within a
    /// panel and change the selected setting. F2 closes the overlay.
    /// </summary>
    internal sealed class Overlay {
        /// <summary>
        /// The order here must match the Tab constants below: NextTab wraps by this length, and
        /// DrawTabs and TabStripWidth measure every entry.
        /// </summary>
        private static readonly string[] TabNames = { "Monitor", "Stats", "Debug", "Video", "Audio", "Keys", "Log" };

        /// <summary>
        /// Panel indices into TabNames; RowCount, LocksInput, ChangeSetting and Draw all switch on
        /// these values.
        /// </summary>
        private const int TabMonitor = 0;
        private const int TabStats = 1;
        private const int TabDebug = 2;
        private const int TabVideo = 3;
        private const int TabAudio = 4;
        private const int TabKeys = 5;
        private const int TabLog = 6;

        // Key symbols handled by the overlay.
        private const int SymTab = Kbd.SDLK_TAB;
        private const int SymEnter = Kbd.SDLK_RETURN;
        private const int SymEscape = Kbd.SDLK_ESCAPE;
        private const int SymUp = Kbd.SDLK_UP;
        private const int SymDown = Kbd.SDLK_DOWN;
        private const int SymRight = Kbd.SDLK_RIGHT;
        private const int SymLeft = Kbd.SDLK_LEFT;
        private const int SymF2 = Kbd.SDLK_F2;

        /// <summary>
        /// The same window both applies the video settings and does every fill, text draw and text
        /// measurement for the overlay.
        /// </summary>
        private readonly Win32Window window;

        public Overlay(Win32Window window) {
            this.window = window;
        }

        /// <summary>Whether the overlay is open.</summary>
        public bool Visible;

        /// <summary>The selected panel.</summary>
        public int Tab;

        /// <summary>Selected row inside the panel.</summary>
        public int Row;

        // ---- live settings ----

        /// <summary>Integer zoom factor, 0 means fit to window.</summary>
        public int Scale = 2;

        /// <summary>Whether the frame rate is drawn in the corner.</summary>
        public bool ShowFps = true;

        /// <summary>Stretch mode index, see Config.StretchName.</summary>
        public int Stretch = 1;

        /// <summary>
        /// Cycle order for the Scale row, with 0 (fit to window) placed last, so pressing Right
        /// from 6 reaches fit and then wraps back to 1.
        /// </summary>
        private static readonly int[] ScaleChoices = { 1, 2, 3, 4, 5, 6, 0 };

        /// <summary>Brightness step, 0 darkest .. 4 brightest.</summary>
        public int PaletteLevel;

        /// <summary>Full screen mode asked for.</summary>
        public bool Fullscreen;

        /// <summary>Which player the Keys panel is rebinding.</summary>
        public int KeyPlayer = 1;

        /// <summary>
        /// -1 means no capture is pending; otherwise it is the absolute Keys row whose action the
        /// next pressed key will bind. ChangeSetting sets it, and HandleKey, Toggle (on close) and
        /// NextTab clear it.
        /// </summary>
        private int captureRow = -1;

        /// <summary>
        /// Oldest entry first, each one already prefixed with a timestamp; AddLog keeps at most 40
        /// entries.
        /// </summary>
        private readonly List<string> logLines = new List<string>();

        /// <summary>
        /// Frame and game tick timings over the last StatsWindow frames,
        /// graphed by the Stats panel.
        /// </summary>
        private const int StatsWindow = 120;
        /// <summary>
        /// Parallel ring buffers that share one write position, so frame and tick timings of the
        /// same frame sit in the same slot.
        /// </summary>
        private readonly float[]
            frameHistory = new float[StatsWindow],
            tickHistory = new float[StatsWindow];
        /// <summary>
        /// Index of the slot the next Sample call will write, which is also the oldest sample once
        /// the buffer has wrapped.
        /// </summary>
        private int statsAt;
        /// <summary>
        /// Number of valid slots; it grows to StatsWindow and then stays there.
        /// </summary>
        private int statsCount;

        /// <summary>Record one frame into the history the Stats panel graphs.</summary>
        public void Sample(double frameMs, double tickMs) {
            // Write first, then advance. After 121 samples, slot 0 holds the newest value and
            // statsAt is 1.
            frameHistory[statsAt] = (float)frameMs;
            tickHistory[statsAt]  = (float)tickMs;
            // Wraps back to slot 0 after slot 119, overwriting the oldest sample.
            statsAt = (statsAt + 1) % StatsWindow;
            if (statsCount < StatsWindow) statsCount++;
        }

        private float Newest(float[] history) {
            // The slot just before statsAt. Adding StatsWindow keeps the index non-negative when
            // statsAt is 0, which gives slot 119.
            return statsCount == 0 ? 0 : history[(statsAt - 1 + StatsWindow) % StatsWindow];
        }

        /// <summary>
        /// Returns 0 when there are no samples, which also avoids dividing by zero.
        /// </summary>
        private float Average(float[] history) {
            if (statsCount == 0) return 0;
            float sum = 0;
            // Summing slots 0..statsCount-1 is correct both before and after the buffer wraps:
            // before, those are exactly the written slots; after, they are all 120, and order does
            // not matter for a sum.
            for (int i = 0; i < statsCount; i++) sum += history[i];
            return sum / statsCount;
        }

        private float Peak(float[] history) {
            // Starts at 0, so an empty history, or one with only negative values, reports a peak
            // of 0.
            float peak = 0;
            for (int i = 0; i < statsCount; i++) if (history[i] > peak) peak = history[i];
            return peak;
        }

        // ---- debug panel ---------------------------------------------------

        // Row layout of the Debug panel.
        private const int RowMap = 0;
        /// <summary>
        /// Row order must match the labels and values arrays in DrawDebug and the cases in
        /// DescribeDebugRow; DebugRows is the count that RowCount reports.
        /// </summary>
        private const int RowWarp = 1;
        private const int RowExit = 2;
        private const int RowMonster = 3;
        private const int RowSpawnMonster = 4;
        private const int RowItem = 5;
        private const int RowSpawnItem = 6;
        private const int RowKillAll = 7;
        private const int RowRefill = 8;
        private const int RowReload = 9;
        private const int RowCheat = 10;
        private const int RowFly = 11;
        private const int RowImmortal = 12;
        private const int DebugRows = 13;

        // ---- monster browser -------------------------------------------------
        // The lists themselves live in DebugActions.
        private static string[] MonsterNames { get { return DebugActions.MonsterNames; } }
        private static string[] ItemNames { get { return DebugActions.ItemNames; } }

        /// <summary>
        /// debugMonster and debugItem index MonsterNames and ItemNames and are only moved through
        /// Step; debugMap is a 1-based map number.
        /// </summary>
        private int debugMonster;   // monster to spawn
        private int debugItem;      // item to spawn
        private int debugMap = 1;   // MAP number to warp to

        /// <summary>How many maps there are to warp to.</summary>
        private static int MapCount() {
            // Called each time it is needed rather than cached, so the picker and the warp clamp
            // see the current count.
            return DebugActions.MapCount();
        }

        /// <summary>Run whichever debug action the selected row names.</summary>
        private void RunDebug(int row, int direction) {
            // Cheats and flight work before a level is loaded, so they are
            // handled before the "only in a game" check.
            if (row == RowCheat) { Game.Game.Cheat = !Game.Game.Cheat; AddLog("debug: читы в deathmatch " + (Game.Game.Cheat ? "вкл" : "выкл")); return; }
            // The toggles return straight after flipping and logging, so Left and Right both just
            // flip them.
            if (row == RowFly) { Player.Fly = !Player.Fly; AddLog("debug: полёт " + (Player.Fly ? "вкл" : "выкл")); return; }
            if (row == RowImmortal) { Player.Immortal = !Player.Immortal; AddLog("debug: бессмертие " + (Player.Immortal ? "вкл" : "выкл")); return; }
            // Every other row only writes a log line while no game is running.
            if (!DebugActions.InGame) { AddLog("debug: только во время игры"); return; }

            // RowCheat, RowFly and RowImmortal have already returned, so they never reach this switch.
            switch (row) {
                // Wraps within 1..count. For example, with count 32, Left from 1 gives 32 and
                // Right from 32 gives 1.
                case RowMap: { // map — direction picker
                    int count = MapCount();
                    if (direction < 0) debugMap = debugMap <= 1 ? count : debugMap - 1;
                    else               debugMap = debugMap >= count ? 1 : debugMap + 1;
                    break;
                }
                case RowWarp: { // warp
                    int count = MapCount();
                    // Pulls a map number that is now out of range down to the last map before
                    // warping.
                    if (debugMap > count) debugMap = count;
                    DebugActions.Warp(debugMap);
                    AddLog("debug: warp MAP" + debugMap);
                    break;
                }
                case RowExit: // exit current
                    DebugActions.ExitLevel();
                    AddLog("debug: exit level");
                    break;
                case RowMonster: // monster — direction picker
                    debugMonster = Step(debugMonster, MonsterNames.Length, direction);
                    break;
                case RowSpawnMonster: // spawn monster
                    // A negative slot from SpawnMonster means nothing was spawned, and the log
                    // line gives the reason text instead of the name.
                    int slot = DebugActions.SpawnMonster(debugMonster);
                    AddLog(slot < 0 ? "debug: нет места или лимит монстров" : "debug: + " + MonsterNames[debugMonster]);
                    break;
                case RowItem: // item — direction picker
                    debugItem = Step(debugItem, ItemNames.Length, direction);
                    break;
                case RowSpawnItem: // spawn item
                    bool placed = DebugActions.SpawnItem(debugItem);
                    AddLog(placed ? "debug: + " + ItemNames[debugItem] : "debug: нет места");
                    break;
                case RowKillAll: // kill all monsters
                    // The log line carries whatever KillAll returns.
                    AddLog("debug: убито " + DebugActions.KillAll());
                    break;
                case RowRefill: // refill the player
                    DebugActions.Refill();
                    AddLog("debug: refill");
                    break;
                case RowReload: // reload level
                    DebugActions.Reload();
                    // Logs Game.Game.Map as read after Reload has run.
                    AddLog("debug: reload MAP" + Game.Game.Map);
                    break;
            }
        }

        /// <summary>Move to the previous or next value, wrapped.</summary>
        private static int Step(int value, int count, int direction) {
            // An empty list leaves index 0. Otherwise it wraps: with count 5, Left from 0 gives 4
            // and Right from 4 gives 0. A direction of 0 counts as forward.
            if (count <= 0) return 0;
            if (direction < 0) return value > 0 ? value - 1 : count - 1;
            return value < count - 1 ? value + 1 : 0;
        }

        /// <summary>A sentence under the debug rows saying what the selected one does.</summary>
        private string DescribeDebugRow(int row) {
            switch (row) {
                case RowMap: return "choose the level to warp to";
                // Pads single-digit maps, so 7 shows as MAP07 and 12 as MAP12, the same as the
                // "00" format used in DrawDebug.
                case RowWarp: return "leave this level and start MAP" + (debugMap < 10 ? "0" + debugMap : debugMap.ToString());
                case RowExit: return "finish the level as if you had reached the exit";
                case RowMonster: return "choose what to spawn";
                case RowSpawnMonster: return "place " + MonsterNames[debugMonster] + " in front of you";
                case RowItem: return "choose what to drop";
                case RowSpawnItem: return "place " + ItemNames[debugItem] + " in front of you";
                case RowKillAll: return "remove every monster from the level";
                case RowRefill: return "100 hp, 100 armour, all weapons and keys, full ammo";
                case RowReload: return "restart the level you are on";
                case RowCheat: return "allow the cheat codes in a deathmatch";
                case RowFly: return "fly through walls and ceilings";
                case RowImmortal: return "take no damage";
                default: return "";
            }
        }

        /// <summary>How many selectable rows the open panel has.</summary>
        private int RowCount() {
            // Monitor, Stats and Log report 0 rows, so Down keeps Row at 0 there. Video's 5 and
            // Audio's 4 must match the rows in ChangeSetting and the Draw methods, and Keys has
            // two fixed rows plus one per action.
            switch (Tab) {
                case TabStats: return 0;
                case TabDebug: return DebugRows;
                case TabVideo: return 5;
                case TabAudio: return 4;
                case TabKeys: return 2 + Controls.Actions.Length;
                default: return 0;
            }
        }

        /// <summary>Whether the open panel wants keyboard input for itself.</summary>
        public bool LocksInput { get { return Visible && Tab != TabMonitor && Tab != TabStats; } }

        /// <summary>Open or close the overlay.</summary>
        public void Toggle() {
            // Closing resets Row and cancels any pending capture. Tab is kept, so reopening shows
            // the same panel.
            Visible = !Visible;
            if (!Visible) { Row = 0; captureRow = -1; }
        }

        public void AddLog(string line) {
            // Null is ignored. Each line gets a local HH:mm:ss stamp, and the 41st entry pushes
            // out the oldest.
            if (line == null) return;
            logLines.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + line);
            if (logLines.Count > 40) logLines.RemoveAt(0);
        }

        /// <summary>Switch to another panel, wrapping around.</summary>
        public void NextTab(int delta) {
            // Adding the length keeps the sum non-negative for a negative delta: Tab 0 with delta
            // -1 gives 6. This holds for any delta no smaller than minus the tab count.
            Tab = (Tab + delta + TabNames.Length) % TabNames.Length;
            Row = 0;
            captureRow = -1;
        }

        /// <summary>Handle a key while the overlay is open. Returns false to
        /// leave the key unused (then it reaches the game as usual).</summary>
        public bool HandleKey(int sym) {
            // F2 is checked before the visibility test, so it opens the overlay as well as closing
            // it. While the overlay is hidden, every other key goes to the game.
            if (sym == SymF2) { Toggle(); return true; }
            if (!Visible) return false;

            // Capture mode takes the very next key, whatever it is, including Tab and the arrows.
            // Escape cancels without binding. F2 never gets here, because Toggle handles it first
            // and clears the capture on close.
            if (captureRow >= 0) {
                if (sym != SymEscape) BindKey(captureRow, sym);
                captureRow = -1;
                return true;
            }

            // Tab is always consumed. The arrows and Enter still move Row and call Change on
            // Monitor and Stats, but they return LocksInput, which is false there, so the game
            // receives them too.
            switch (sym) {
                case SymTab:    NextTab(1); return true;
                case SymUp:     Row = Math.Max(0, Row - 1); return LocksInput;
                case SymDown: {
                    int count = RowCount();
                    // Clamps to the last row rather than wrapping; a panel with no rows keeps Row
                    // at 0.
                    Row = count == 0 ? 0 : Math.Min(count - 1, Row + 1);
                    return LocksInput;
                }
                // Left passes -1; Right and Enter pass +1. Debug run rows ignore the direction, so
                // Left runs them as well. On Keys action rows, any nonzero direction starts a
                // capture.
                case SymLeft:   Change(-1); return LocksInput;
                case SymRight:
                case SymEnter:  Change(1); return LocksInput;
                default:        return LocksInput;
            }
        }

        /// <summary>Change a caught failure into a log line instead of a
        /// crash: a setting that cannot be applied leaves the game running
        /// exactly as it was.</summary>
        private void Change(int direction) {
            // The one entry point for applying settings: any exception from the chosen row goes
            // both to the overlay log and to Log.Error, and input handling carries on.
            try { ChangeSetting(direction); }
            catch (Exception ex) {
                AddLog("error: " + Log.Describe(ex));
                Log.Error("overlay: changing a setting failed", ex);
            }
        }

        /// <summary>Act on the currently selected row.</summary>
        private void ChangeSetting(int direction) {
            switch (Tab) {
                case TabVideo:
                    if (Row == 0) {
                        // If Scale is not one of the choices, IndexOf gives -1 and the code treats
                        // it as index 1, so Right then selects 3 and Left selects 1.
                        int idx = Array.IndexOf(ScaleChoices, Scale);
                        if (idx < 0) idx = 1;
                        idx = (idx + direction + ScaleChoices.Length) % ScaleChoices.Length;
                        Scale = ScaleChoices[idx];
                        window.ApplyScale(Scale);
                    } else if (Row == 1) {
                        // Wraps over three stretch modes, and the +3 keeps Left from 0 off
                        // negative values. The index is cast directly to StretchMode.
                        Stretch = (Stretch + direction + 3) % 3;
                        window.Stretch = (Win32Window.StretchMode)Stretch;
                    } else if (Row == 2) {
                        // Clamped to 0..4 without wrapping, then applied to the palette and copied
                        // into Config.Gamma.
                        PaletteLevel = Math.Max(0, Math.Min(4, PaletteLevel + direction));
                        Palette.SetGamma(PaletteLevel);
                        Config.Gamma = PaletteLevel;
                    } else if (Row == 3) {
                        // Only the field flips here; there is no window call for this row.
                        ShowFps = !ShowFps;
                    } else if (Row == 4) {
                        Fullscreen = !Fullscreen;
                        window.SetFullscreen(Fullscreen);
                    }
                    break;

                case TabAudio:
                    // Volume moves in steps of 8 and is clamped to 0..128. For example, Right from
                    // 124 gives 128, and further presses stay at 128.
                    if (Row == 0) Sound.Volume(Math.Max(0, Math.Min(128, Sound.SndVol + direction * 8)));
                    else if (Row == 1) Music.Volume(Math.Max(0, Math.Min(128, Music.MusVol + direction * 8)));
                    else if (Row == 2) {
                        // Skip returns the track it moved to, and that track is described in the
                        // log along with the current music source.
                        string picked = Music.Skip(direction);
                        AddLog("music: " + Music.Describe(picked) + " (" + Music.Source + ")");
                    } else if (Row == 3) AudioSystem.Mixer.Muted = !AudioSystem.Mixer.Muted;
                    break;

                case TabKeys:
                    // Rows 0 and 1 are the fixed Layout and Player rows and break out early, so a
                    // capture only ever starts on row 2 or later, which BindKey relies on.
                    if (Row == 0) { CycleLayout(); break; }
                    if (Row == 1) { KeyPlayer = KeyPlayer == 1 ? 2 : 1; break; }
                    // HandleKey always passes ±1 here, so any key that reaches this line starts
                    // the capture.
                    if (direction != 0) captureRow = Row;
                    break;

                case TabDebug:
                    RunDebug(Row, direction);
                    break;
            }
        }

        /// <summary>Switch between the two key layouts. Stored with the rest
        /// of the settings so the choice survives a restart.</summary>
        private void CycleLayout() {
            // Toggles between presets 1 and 2; any other current preset moves to 1.
            int next = Controls.BasePreset == 1 ? 2 : 1;
            Controls.Apply(next);
            AddLog("keys: layout " + Controls.PresetName(Controls.BasePreset));
            SaveControls();
        }

        /// <summary>Persist the key bindings so the reassignment survives a
        /// restart.</summary>
        private void SaveControls() {
            // A failed write is reported only as a log line; the new binding stays active for this
            // session.
            if (!Config.SaveControls())
                AddLog("keys: could not write Storage/" + Config.CfgFile + " (read-only folder?)");
        }

        /// <summary>Replace the selected action's binding with the pressed key.</summary>
        private void BindKey(int row, int sym) {
            // Binds for player 2 only when KeyPlayer is 2; otherwise for player 1.
            PlayerData player = KeyPlayer == 2 ? Game.Game.Pl2 : Game.Game.Pl1;
            // Row 2 maps to the first action, because the Keys panel puts two fixed rows before
            // the action list.
            string action = Controls.Actions[row - 2];
            Controls.Set(player, action, sym);
            AddLog("keys: " + (KeyPlayer == 2 ? "P2 " : "P1 ") + Controls.ActionName(action) + " = " + Controls.KeyName(sym));
            SaveControls();
        }

        // ---- drawing ----

        /// <summary>Drawn size of the overlay and its text, computed once per
        /// frame.</summary>
        private struct Layout {
            /// <summary>
            /// All positions are in surface pixels. X and Y are the top-left corner of the centred
            /// box, and Pad is the inner margin used for both the tabs and the content.
            /// </summary>
            public int X, Y, Width, Height, Pad;
            public int Font, SmallFont, LineHeight;
            public int TabFont, TabHeight;
            /// <summary>A small surface is filled edge to edge; a larger one
            /// gets a box of at most 580x400.</summary>
            public bool Compact;
        }

        private Layout Measure(IntPtr dc, int width, int height) {
            Layout l = new Layout();

            // For example, 320x200 is compact and the box fills the surface. At 640x480, the
            // 10-pixel inset gives 620x460, which is capped to 580x400 and centred at X 30, Y 40.
            l.Compact = width < 520 || height < 380;
            l.Font = l.Compact ? 11 : 14;
            l.SmallFont = l.Compact ? 10 : 13;
            l.LineHeight = l.Compact ? 13 : 19;
            l.Pad = l.Compact ? 5 : 12;
            int inset = l.Compact ? 0 : 10;
            l.Width = width - inset * 2;
            l.Height = height - inset * 2;
            if (!l.Compact) {
                if (l.Width > 580) l.Width = 580;
                if (l.Height > 400) l.Height = 400;
            }
            l.X = (width - l.Width) / 2;
            l.Y = (height - l.Height) / 2;

            // The tab strip has to fit inside the panel, so the font is
            // stepped down until it does.
            l.TabFont = l.Compact ? 11 : 14;
            // At most four reductions: a full-size strip can go from 14 down to 10. A compact
            // strip starting at 11 stops at 8, once the font drops below 9. The last size is used
            // even if the strip still does not fit.
            for (int tries = 0; tries < 4; tries++) {
                if (TabStripWidth(dc, l.TabFont) <= l.Width - l.Pad * 2) break;
                l.TabFont--;
                if (l.TabFont < 9) break;
            }
            int tw, th;
            // "Ag" has both an ascender and a descender, so its bold height covers any tab label.
            window.MeasureText(dc, "Ag", true, l.TabFont, out tw, out th);
            l.TabHeight = th + (l.Compact ? 5 : 8);
            return l;
        }

        private int TabStripWidth(IntPtr dc, int font) {
            int total = 0;
            for (int i = 0; i < TabNames.Length; i++) {
                int w, h;
                window.MeasureText(dc, TabNames[i], true, font, out w, out h);
                // Each tab counts its text plus 14 pixels of padding and a 4-pixel gap. These are
                // the same numbers DrawTabs uses, so the measured width matches the drawn strip.
                total += w + 14 + 4;
            }
            return total;
        }

        /// <summary>Draw the overlay into <paramref name="dc"/>.</summary>
        public void Draw(IntPtr dc, int width, int height, int fps) {
            // Layout is measured again on every call, so resizing the window takes effect on the
            // next frame.
            if (!Visible) return;

            Layout l = Measure(dc, width, height);

            window.FillRect(dc, l.X, l.Y, l.Width, l.Height, 240, 12, 16, 26);
            // The 2-pixel strips at the top and bottom edges use the same 255, 77, 90 colour as
            // accent.
            window.FillRect(dc, l.X, l.Y, l.Width, 2, 255, 255, 77, 90);
            window.FillRect(dc, l.X, l.Y + l.Height - 2, l.Width, 2, 255, 255, 77, 90);

            uint accent = NativeMethods.Rgb(255, 77, 90);
            uint text = NativeMethods.Rgb(230, 230, 230);
            uint muted = NativeMethods.Rgb(150, 150, 160);

            DrawTabs(dc, l, accent, muted);

            int x = l.X + l.Pad;
            // Content starts below the tab strip, with a gap that shrinks on compact surfaces.
            int y = l.Y + l.TabHeight + (l.Compact ? 5 : 10);
            int contentWidth = l.Width - l.Pad * 2;
            // Compact surfaces reserve no separate hint line.
            int hintHeight = l.Compact ? 0 : l.LineHeight + 6;
            // The height left for the panel after the tab strip and the hint line. Panels that
            // clip or scroll use it.
            int contentHeight = l.Height - (y - l.Y) - hintHeight;

            switch (Tab) {
                case TabMonitor: DrawMonitor(dc, l, x, y, contentWidth, contentHeight, fps); break;
                case TabStats: DrawStats(dc, l, x, y, contentWidth, contentHeight, fps, accent, text, muted); break;
                case TabDebug: DrawDebug(dc, l, x, y, contentWidth, contentHeight, accent, text); break;
                // Video and Audio get no height, and their fixed rows are drawn without clipping.
                case TabVideo: DrawVideo(dc, l, x, y, contentWidth, accent, text); break;
                case TabAudio: DrawAudio(dc, l, x, y, contentWidth, accent, text); break;
                case TabKeys: DrawKeys(dc, l, x, y, contentWidth, contentHeight, accent, text); break;
                case TabLog: DrawLog(dc, l, x, y, contentWidth, contentHeight, text); break;
            }

            // Compact layouts end here, matching the zero hintHeight reserved above.
            if (l.Compact) return;

            string hint;
            // A pending capture is checked first, so it replaces the normal Keys hint while the
            // overlay waits for a key.
            if (Tab == TabKeys && captureRow >= 0) hint = "press a key to bind it   ESC cancels";
            else if (Tab == TabKeys) hint = "TAB switch   arrows change   Enter rebinds   F2 close";
            else if (Tab == TabDebug) hint = "TAB switch   arrows run the action   F2 close";
            else hint = LocksInput ? "TAB switch   arrows change   F2 close" : "TAB switch   F2 close   (game input active)";
            window.DrawText(dc, hint, l.X + l.Pad, l.Y + l.Height - l.LineHeight - 6, muted, false, l.SmallFont);
        }

        private void DrawTabs(IntPtr dc, Layout l, uint accent, uint muted) {
            int x = l.X + l.Pad;
            // Tabs start at the same left padding as the content, and their widths must stay in
            // step with TabStripWidth.
            int y = l.Y + (l.Compact ? 4 : 8);
            for (int i = 0; i < TabNames.Length; i++) {
                int tw, th;
                window.MeasureText(dc, TabNames[i], true, l.TabFont, out tw, out th);
                int w = tw + 14;
                int h = th + (l.Compact ? 3 : 6);
                bool active = i == Tab;
                if (active) {
                    // Only the active tab gets a filled background, a 1-pixel accent underline
                    // along its bottom row, and bold accent text.
                    window.FillRect(dc, x, y, w, h, 255, 40, 46, 70);
                    window.FillRect(dc, x, y + h - 1, w, 1, 255, 255, 77, 90);
                }
                // Centred inside the tab's own frame.
                int tx = x + (w - tw) / 2;
                int ty = y + (h - th) / 2;
                window.DrawText(dc, TabNames[i], tx, ty, active ? accent : muted, active, l.TabFont);
                x += w + 4;
            }
        }

        /// <summary>
        /// Reads player 1 only; player 2 is reported just as a count.
        /// </summary>
        private void DrawMonitor(IntPtr dc, Layout l, int x, int y, int width, int height, int fps) {
            uint text = NativeMethods.Rgb(230, 230, 230);
            uint muted = NativeMethods.Rgb(150, 150, 160);

            List<string> rows = new List<string>();
            rows.Add("fps            " + fps);
            rows.Add("map            " + Game.Game.Map);
            rows.Add("state          " + StateName(Game.Game.State));
            rows.Add("players        " + (Game.Game.TwoPl ? "2" : "1"));
            rows.Add("player x,y     " + Game.Game.Pl1.O.X + ", " + Game.Game.Pl1.O.Y);
            rows.Add("life / armor   " + Game.Game.Pl1.Life + " / " + Game.Game.Pl1.Armor);
            rows.Add("weapon         " + Game.Game.Pl1.Wpn + "  ammo " + Game.Game.Pl1.Ammo);
            rows.Add("monsters       " + Monsters.Count);
            rows.Add("items          " + Items.Count);
            rows.Add("track          " + (Music.IsPlaying ? Music.TrackName : "off") + "  [" + Music.Source + "]");
            rows.Add("scale          " + (Scale == 0 ? "fit" : Scale + "x") + "  " + Config.StretchName(Stretch));
            if (Net.NetInput.Active) rows.Add("net            " + Net.NetInput.Status());

            // At least one row is drawn even when the panel is shorter than one line, and rows
            // that do not fit are dropped from the end.
            int lines = Math.Max(1, height / l.LineHeight);
            int drawn = Math.Min(rows.Count, lines);
            for (int i = 0; i < drawn; i++)
                window.DrawText(dc, rows[i], x, y + i * l.LineHeight, i < 2 ? text : muted, false, l.Font);
        }

        private void DrawStats(IntPtr dc, Layout l, int x, int y, int width, int height, int fps, uint accent, uint text, uint muted) {
            // Frame timings get newest, average and peak values; tick timings get only newest and
            // peak.
            float newest = Newest(frameHistory);
            float avg = Average(frameHistory);
            float peak = Peak(frameHistory);
            float tickNow = Newest(tickHistory);
            float tickPeak = Peak(tickHistory);

            int rowY = y;
            window.DrawText(dc, "fps            " + fps, x, rowY, text, false, l.Font); rowY += l.LineHeight;
            window.DrawText(dc, string.Format("work       {0:0.0} ms  avg {1:0.0}  peak {2:0.0}", newest, avg, peak), x, rowY, muted, false, l.Font); rowY += l.LineHeight;
            window.DrawText(dc, string.Format("game tick  {0:0.0} ms  peak {1:0.0}   budget 50", tickNow, tickPeak), x, rowY, muted, false, l.Font); rowY += l.LineHeight + 4;

            int graphTop = rowY;
            int reserve = l.LineHeight * 3;
            // The graph gets whatever height is left after reserving three lines for the text rows
            // below it, with a minimum of 16 pixels.
            int graphHeight = height - (graphTop - y) - reserve;
            if (graphHeight < 16) graphHeight = 16;
            DrawGraph(dc, l, x, graphTop, width, graphHeight, accent);
            rowY = graphTop + graphHeight + 4;

            string extra = "monsters " + Monsters.Count + "   items " + Items.Count
                + "   smoke " + Smoke.Count + "   dots " + Dots.Count;
            window.DrawText(dc, extra, x, rowY, muted, false, l.SmallFont); rowY += l.LineHeight;

            string audio = "audio " + (AudioSystem.Available ? "on" : "off")
                + "   voices " + AudioSystem.Mixer.ActiveVoices
                + "   music " + (Music.IsPlaying ? "playing" : "off");
            window.DrawText(dc, audio, x, rowY, muted, false, l.SmallFont); rowY += l.LineHeight;

            // GetTotalMemory is passed false, so no collection is forced just to read the figure;
            // the value is shown in KB.
            long memory = GC.GetTotalMemory(false) / 1024;
            window.DrawText(dc, "memory " + memory + " KB   gen0 " + GC.CollectionCount(0) + "   gen1 " + GC.CollectionCount(1), x, rowY, muted, false, l.SmallFont);
        }

        /// <summary>One bar per frame, scaled so fifty milliseconds fills
        /// the graph; bars above that are drawn red.</summary>
        private void DrawGraph(IntPtr dc, Layout l, int x, int y, int width, int height, uint accent) {
            window.FillRect(dc, x, y, width, height, 255, 20, 24, 36);
            // A 1-pixel baseline on the bottom row of the graph, which is where the bars rise
            // from.
            int budgetY = y + height - 1;
            window.FillRect(dc, x, budgetY, width, 1, 255, 60, 66, 90);
            if (statsCount == 0) return;

            // At most one bar per pixel column: a 500-pixel width holding 120 samples draws all
            // 120, while a 90-pixel width draws only the newest 90.
            int visible = Math.Min(width, statsCount);
            for (int i = 0; i < visible; i++) {
                // Walks from the oldest to the newest of the visible samples, left to right. With
                // statsAt 5 and 120 visible, bar 0 reads slot 5 (the oldest) and bar 119 reads
                // slot 4 (the newest).
                int slot = (statsAt - visible + i + StatsWindow) % StatsWindow;
                float ms = frameHistory[slot];
                // Every bar is at least one pixel high.
                int barHeight = (int)(ms * (height - 1) / 50f);
                if (barHeight > height - 1) barHeight = height - 1;
                if (barHeight < 1) barHeight = 1;

                bool over = ms > 50f;
                // Bars are spread across the full width. With width 500 and 120 bars, each starts
                // at i*500/120 and is 3 px wide, leaving a 1-pixel gap.
                int barX = x + i * width / visible;
                int barWidth = Math.Max(1, width / visible - 1);
                if (over) {
                    window.FillRect(dc, barX, y + height - 1 - barHeight, barWidth, barHeight, 255, 255, 77, 90);
                } else {
                    window.FillRect(dc, barX, y + height - 1 - barHeight, barWidth, barHeight, 255, 77, 120, 160);
                }
            }

            window.DrawText(dc, "0-50 ms", x + 2, y + 1, NativeMethods.Rgb(110, 115, 135), false, l.SmallFont);
        }

        /// <summary>The Debug panel: debug actions, one per line, with a
        /// description of the selected row underneath.</summary>
        private void DrawDebug(IntPtr dc, Layout l, int x, int y, int width, int height, uint accent, uint text) {
            // Indexed by the Row constants, so adding a debug row means adding its label, value,
            // description and RunDebug case in the same position.
            string[] labels = {
                "Map", "Warp to map", "Exit level",
                "Monster", "Spawn monster",
                "Item", "Spawn item",
                "Kill all monsters", "Refill player", "Reload level",
                "Cheats in deathmatch", "Fly", "Immortal"
            };
            // Values are read fresh each frame, so the toggles show their current state.
            string[] values = {
                "MAP" + debugMap.ToString("00"), "run →", "run →",
                MonsterNames[debugMonster], "run →",
                ItemNames[debugItem], "run →",
                "run →", "run →", "run →",
                Game.Game.Cheat ? "on" : "off", Player.Fly ? "on" : "off", Player.Immortal ? "on" : "off"
            };

            // Scroll the window of rows that gets drawn so the one that is
            // selected is always visible.
            int stride = l.LineHeight + 4;
            // For example, height 100 with LineHeight 19 gives a stride of 23 and 4 rows per view.
            // Row 6 then shows rows 3..6, Row 12 shows rows 9..12, and Row 2 shows rows 0..3.
            int perView = Math.Max(1, height / stride);
            int first = Row >= perView ? Row - perView + 1 : 0;
            // Keeps the window from running past the end of the list, which would otherwise leave
            // blank rows at the bottom.
            if (first + perView > labels.Length) first = Math.Max(0, labels.Length - perView);
            int shown = Math.Min(perView, labels.Length - first);

            string[] visibleLabels = new string[shown];
            string[] visibleValues = new string[shown];
            Array.Copy(labels, first, visibleLabels, 0, shown);
            Array.Copy(values, first, visibleValues, 0, shown);
            // Passing first lets DrawRowsWindow compare absolute row numbers with Row when it
            // highlights the selection.
            DrawRowsWindow(dc, l, x, y, width, visibleLabels, visibleValues, accent, text, first);

            // What the selected row does, underneath the list.
            int noteY = y + shown * stride + 4;
            // The description is skipped when there is no room for a full line under the rows.
            if (noteY + l.LineHeight > y + height) return;
            window.DrawText(dc, DescribeDebugRow(Row), x, noteY, NativeMethods.Rgb(150, 150, 160), false, l.SmallFont);
        }

        private void DrawVideo(IntPtr dc, Layout l, int x, int y, int width, uint accent, uint text) {
            string[] labels = { "Scale", "Stretch", "Brightness", "Show FPS", "Fullscreen" };
            string[] values = {
                Scale == 0 ? "fit to window" : Scale + "x", Config.StretchName(Stretch),
                PaletteLevel + " / 4", ShowFps ? "on" : "off", Fullscreen ? "on" : "off"
            };
            DrawRows(dc, l, x, y, width, labels, values, accent, text);
        }

        private void DrawAudio(IntPtr dc, Layout l, int x, int y, int width, uint accent, uint text) {
            string[] labels = { "Sound volume", "Music volume", "Change track", "Mute" };
            // Volumes are shown as their raw 0..128 values, not as percentages.
            string[] values = { Sound.SndVol.ToString(), Music.MusVol.ToString(), Music.Describe(Music.Current), AudioSystem.Mixer.Muted ? "on" : "off" };
            DrawRows(dc, l, x, y, width, labels, values, accent, text);
        }

        private void DrawKeys(IntPtr dc, Layout l, int x, int y, int width, int height, uint accent, uint text) {
            int rows = 2 + Controls.Actions.Length;
            string[] labels = new string[rows];
            string[] values = new string[rows];

            labels[0] = "Layout";
            // The Layout value shows the name of Controls.MatchPreset(), while CycleLayout decides
            // from Controls.BasePreset.
            values[0] = Controls.PresetName(Controls.MatchPreset());
            labels[1] = "Player";
            values[1] = "P" + KeyPlayer;

            // The bindings shown follow KeyPlayer, which is the same player BindKey will change.
            PlayerData player = KeyPlayer == 2 ? Game.Game.Pl2 : Game.Game.Pl1;
            for (int i = 0; i < Controls.Actions.Length; i++) {
                labels[2 + i] = Controls.ActionName(Controls.Actions[i]);
                values[2 + i] = Controls.KeyName(Controls.Get(player, Controls.Actions[i]));
            }
            // captureRow is an absolute row number, so it indexes the full values array before the
            // scroll window is cut out of it.
            if (captureRow >= 0) values[captureRow] = "<press a key>";

            // The Keys panel is the one whose list is longer than the panel;
            // scrolling is what lets the rest of it be reached at all.
            int stride = l.LineHeight + 4;
            // The same scroll arithmetic as DrawDebug, but over the action count plus two.
            int perView = Math.Max(1, height / stride);
            int first = Row >= perView ? Row - perView + 1 : 0;
            if (first + perView > rows) first = Math.Max(0, rows - perView);
            int shown = Math.Min(perView, rows - first);

            string[] visibleLabels = new string[shown];
            string[] visibleValues = new string[shown];
            Array.Copy(labels, first, visibleLabels, 0, shown);
            Array.Copy(values, first, visibleValues, 0, shown);
            DrawRowsWindow(dc, l, x, y, width, visibleLabels, visibleValues, accent, text, first);
        }

        private void DrawLog(IntPtr dc, Layout l, int x, int y, int width, int height, uint text) {
            uint muted = NativeMethods.Rgb(150, 150, 160);
            if (logLines.Count == 0) {
                window.DrawText(dc, "(empty)", x, y, muted, false, l.Font);
                return;
            }
            int lines = Math.Max(1, height / l.LineHeight);
            // Shows the newest lines that fit. For example, 40 entries with room for 15 lines
            // start at entry 25.
            int first = Math.Max(0, logLines.Count - lines);
            int shown = logLines.Count - first;
            for (int i = 0; i < shown; i++) {
                // Each entry is shortened to the panel width at the small font, so long lines
                // never wrap or spill past the box.
                string line = Fit(dc, logLines[first + i], width, l.SmallFont);
                window.DrawText(dc, line, x, y + i * l.LineHeight, text, false, l.SmallFont);
            }
        }

        /// <summary>Shorten a line with an ellipsis until it fits. Measured
        /// rather than counted in characters.</summary>
        private string Fit(IntPtr dc, string line, int width, int font) {
            int w, h;
            // A line that already fits is returned unchanged, after a single measurement.
            window.MeasureText(dc, line, false, font, out w, out h);
            if (w <= width) return line;
            string trimmed = line;
            // Removes one character at a time and measures the shortened text with "..." added, so
            // a long line costs one measurement per removed character. If even one character plus
            // the dots does not fit, an empty string is returned.
            while (trimmed.Length > 1) {
                trimmed = trimmed.Substring(0, trimmed.Length - 1);
                window.MeasureText(dc, trimmed + "...", false, font, out w, out h);
                if (w <= width) return trimmed + "...";
            }
            return "";
        }

        private void DrawRows(IntPtr dc, Layout l, int x, int y, int width, string[] labels, string[] values, uint accent, uint text) {
            // For panels whose rows always fit: nothing is scrolled, so row numbers start at 0.
            DrawRowsWindow(dc, l, x, y, width, labels, values, accent, text, 0);
        }

        private void DrawRowsWindow(IntPtr dc, Layout l, int x, int y, int width, string[] labels, string[] values, uint accent, uint text, int firstRow) {
            for (int i = 0; i < labels.Length; i++) {
                // Compares the absolute row number with Row, so the highlight stays correct in a
                // scrolled window.
                bool selected = firstRow + i == Row;
                int rowY = y + i * (l.LineHeight + 4);
                if (selected)
                    window.FillRect(dc, x - (l.Compact ? 2 : 4), rowY - 2, width + (l.Compact ? 4 : 8), l.LineHeight + 3, 255, 34, 40, 62);
                window.DrawText(dc, (selected ? "> " : "  ") + labels[i], x, rowY, selected ? accent : text, selected, l.Font);

                int vw, vh;
                window.MeasureText(dc, values[i], false, l.Font, out vw, out vh);
                // Values are right-aligned by subtracting their measured width from the right edge
                // of the content area.
                window.DrawText(dc, values[i], x + width - vw, rowY, text, false, l.Font);
            }
        }

        private static string StateName(int state) {
            switch (state) {
                case Game.Game.GsTitle: return "title";
                case Game.Game.GsGame: return "game";
                case Game.Game.GsInter: return "intermission";
                case Game.Game.GsEndScr: return "end screen";
                // A state without a name is shown as its number.
                default: return state.ToString();
            }
        }
    }
}
