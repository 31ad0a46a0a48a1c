/*
 * Boots the game and drives its main loop. The constructor registers the main WAD and any extra
 * WADs, then loads the palette, audio and game state, starts a networked session if one is
 * configured, and only then creates the window, presenter and overlay. Each pass of Run handles
 * window messages, lets the overlay take keys before the menu, runs one game tick (lock-step when
 * a session exists), draws and presents, then waits for the next 20 Hz slot. Dispose stops audio
 * and networking before releasing the presenter and window.
 */
using System;
using System.IO;
using RALMENEX.Engine;
using RALMENEX.Game;
using RALMENEX.Net;
using RALMENEX.Win32;
using AudioSystem = RALMENEX.Audio.Audio;

namespace RALMENEX
{
    // The game runs one step and draws one frame at a fixed 20 steps a second, sleeping off the rest
    // of each step and catching up again if it falls too far behind.
    internal sealed class GameHost : IDisposable
    {
        private readonly Win32Window window;
        private readonly Presenter presenter;
        private readonly Ui.Overlay overlay;
        /// <summary>
        /// Frame counters for the overlay; fps is refreshed once every 20 presented frames.
        /// </summary>
        private int frames, fps, fpsTimer;
        /// <summary>
        /// Number of loop passes in a row that threw; above 20 the loop gives up with Fatal.
        /// </summary>
        private int consecutiveFailures;
        /// <summary>
        /// Index of the next lock-step tick. It advances only after the inputs for that tick were
        /// exchanged and the tick was run.
        /// </summary>
        private int netTick;
        private bool running = true;

        public GameHost()
        {
            Vga.Init(Vga.SCRW, Vga.SCRH);
            Wad.Startup();

            string wadPath = ResolveWadPath();
            // A missing main WAD is fatal, and the message lists the data sets found in the data
            // directory.
            if (!File.Exists(wadPath))
            {
                throw new Fatal("Не найден " + Path.GetFileName(wadPath) + " (искал в " + Program.DataDirectory + ")\n" +
                    "Наборы данных: " + DataFiles.DescribeSets(Program.DataDirectory));
            }
            // The main WAD is registered before the extra ones, and InitWads runs only after all
            // of them are added.
            Wad.AddWad(wadPath);
            DataFiles.Add(wadPath);
            Program.AddExtraWads();
            Wad.InitWads();
            Log.Info("data: " + Path.GetFileName(wadPath) + " (" + DataFiles.SetTitle(wadPath) + "), " +
                Program.DataDirectory + ", " + Wad.Entries.Count + " resources");

            Palette.Load();
            Palette.SetGamma(Config.Gamma);
            Game.Game.Warp = Config.Warp;
            Game.Game.Cheat = Config.Cheat;
            Monsters.NoMon = Config.NoMonsters;

            Sound.Init();
            Sound.Volume(Sound.SndVol);
            Music.Volume(Music.MusVol);
            Music.Init();
            Music.Load("MENU");
            Music.Start(0);

            Game.Game.Init();
            Config.ApplyBindings();
            World.LoadLightningSounds();

            // A networked game starts straight away from the session's settings (deathmatch flag,
            // start map), skipping the menu, so both stations begin from the same map.
            if (Config.Net != null && Config.Net.Enabled)
            {
                if (!NetInput.Start(Config.Net)) throw new Fatal("не удалось начать сетевую игру");
                Game.Game.TwoPl = true;
                Game.Game.Dm = NetInput.Session.Deathmatch;
                Game.Game.Map = NetInput.Session.StartMap;
                Player.Reset();
                Game.Game.Start();
            }

            window = new Win32Window(Program.Title, Vga.SCRW, Vga.SCRH, Config.Scale, Config.Fullscreen);
            window.Stretch = Config.StretchMode;
            presenter = new Presenter(Vga.SCRW, Vga.SCRH);
            overlay = new Ui.Overlay(window);
            overlay.Scale = Config.Scale;
            overlay.Fullscreen = Config.Fullscreen;
            overlay.Stretch = (int)Config.StretchMode;
            overlay.PaletteLevel = Config.Gamma;
            // The window calls back into PaintOverlay to draw the overlay.
            window.OverlayPainter = PaintOverlay;
            overlay.AddLog(Program.Title + " started");
            overlay.AddLog("video: " + Config.StretchName(overlay.Stretch) + ", " +
                (Config.Scale == 0 ? "fit" : Config.Scale + "x") + (Config.Fullscreen ? ", fullscreen" : ""));
            overlay.AddLog("audio: " + (AudioSystem.Available ? "on" : "off") + ", music " +
                (Music.MusVol == 0 ? "muted" : Music.MusVol.ToString()));
            if (NetInput.Active) overlay.AddLog("net: " + NetInput.Status());
        }

        // Resolves which main WAD to open from the data directory and the configured choice.
        internal static string ResolveWadPath()
        {
            return DataFiles.MainWadPath(Program.DataDirectory, Config.MainWad);
        }

        public void Run()
        {
            long scheduledStart = System.Diagnostics.Stopwatch.GetTimestamp();
            // One 50 ms step in Stopwatch units; with a 10,000,000 Hz Stopwatch this is 500,000.
            long ticksPerStep = System.Diagnostics.Stopwatch.Frequency / 20;
            while (running && !window.Closed)
            {
                long frameStart = System.Diagnostics.Stopwatch.GetTimestamp();
                long workStart = frameStart;
                window.PumpMessages();
                if (window.Closed) break;

                try
                {
                    Kbd.Update(window);
                    // Only the first key the overlay did not consume goes to the menu. For presses
                    // [consumed by overlay, A, B], the menu gets A and B is dropped for this step.
                    int menuKey = 0;
                    for (int i = 0; i < Kbd.PressedThisTick.Count; i++)
                    {
                        int k = Kbd.PressedThisTick[i];
                        if (!overlay.HandleKey(k) && menuKey == 0) menuKey = k;
                    }
                    // LastKey holds the menu key while the tick runs and is cleared before Draw.
                    Kbd.LastKey = menuKey;
                    if (menuKey != 0) Menu.KeyProc(menuKey);
                    // While the overlay locks input, the game and music are paused, but the frame
                    // is still drawn and presented.
                    if (!overlay.LocksInput)
                    {
                        RunGameTick();
                        Music.Update();
                    }
                    // updateMs covers input, menu and tick; frameMs below also includes drawing
                    // and presenting.
                    long updateMs = (System.Diagnostics.Stopwatch.GetTimestamp() - workStart) * 1000 / System.Diagnostics.Stopwatch.Frequency;
                    Kbd.LastKey = 0;
                    Game.Game.Draw();
                    Present();
                    long frameMs = (System.Diagnostics.Stopwatch.GetTimestamp() - frameStart) * 1000 / System.Diagnostics.Stopwatch.Frequency;
                    overlay.Sample(frameMs, updateMs);
                    // The failure streak resets only after a full step, drawing included, completes.
                    consecutiveFailures = 0;
                }
                catch (Exception ex)
                {
                    Log.Error("tick failed", ex);
                    overlay.AddLog("error: " + Log.Describe(ex));
                    // One bad frame should not kill the process, but a tight loop of the same error is
                    // worse than a clean stop - give up after too many failures in a row.
                    if (++consecutiveFailures > 20) throw new Fatal("слишком много ошибок подряд: " + Log.Describe(ex));
                }

                // Stopwatch units left until this step's slot ends. Sleep covers the whole
                // milliseconds and the spin covers the remainder. For example, due = 300,000 at 10
                // MHz gives a 30 ms sleep.
                long due = scheduledStart + ticksPerStep - System.Diagnostics.Stopwatch.GetTimestamp();
                if (due > 0)
                {
                    int sleepMs = (int)(due * 1000 / System.Diagnostics.Stopwatch.Frequency);
                    if (sleepMs > 0) System.Threading.Thread.Sleep(sleepMs);
                    while (System.Diagnostics.Stopwatch.GetTimestamp() < scheduledStart + ticksPerStep) { }
                }
                // The schedule moves forward one step even after an overrun, so later steps skip
                // their sleep and catch up. If it falls more than 4 steps (200 ms) behind, it
                // restarts from now instead of running a burst.
                scheduledStart += ticksPerStep;
                if (System.Diagnostics.Stopwatch.GetTimestamp() - scheduledStart > ticksPerStep * 4) scheduledStart = System.Diagnostics.Stopwatch.GetTimestamp();
            }
        }

        /// <summary>
        /// Exceptions are logged here so a failed overlay draw does not escape into the window's
        /// painting.
        /// </summary>
        private void PaintOverlay(IntPtr dc, int width, int height)
        {
            try { overlay.Draw(dc, width, height, fps); }
            catch (Exception ex) { Log.Error("overlay: draw failed", ex); }
        }

        private void RunGameTick()
        {
            // Offline play has no session at all. An ended session goes on below, where WaitForTick
            // reports the end.
            if (NetInput.Session == null)
            {
                Game.Game.Act();
                return;
            }

            // Lock-step: fold this host's keyboard in, publish it for the tick this game is about to
            // run, wait for the other player's, then run - so both advance on identical data.
            Kbd.SaveLocal();
            // This station publishes the player record that matches its own number: player 2
            // publishes Pl2, anything else publishes Pl1.
            NetInput.PublishInput(netTick, NetInput.LocalPlayer == 2 ? Game.Game.Pl2 : Game.Game.Pl1);
            // False means the session has ended. The game then stops networking and carries on
            // alone from this tick.
            if (!NetInput.WaitForTick(netTick))
            {
                overlay.AddLog("network session ended");
                NetInput.Stop();
                Game.Game.Act();   // run the tick on local input alone rather than freezing
                return;
            }
            Game.Game.Act();
            // Both stations hold the state for `netTick` right here; comparing its checksum is
            // what turns a silent simulation fork into the DESYNC log line.
            NetInput.PublishChecksum(netTick, NetProtocol.Checksum());
            if (NetInput.Desync) overlay.AddLog("DESYNC detected - see the Log tab");
            // Sends a ping every 20 net ticks, about once a second at 20 steps a second.
            if ((netTick % 20) == 0 && NetInput.Session != null) NetInput.Session.SendPing();
            netTick++;
        }

        private void Present()
        {
            frames++;
            fpsTimer++;
            if (fpsTimer >= 20) { fps = frames; frames = 0; fpsTimer = 0; }
            Vga.Center(false);
            presenter.Present(window);
        }

        public void ToggleFullscreen()
        {
            // The overlay's flag holds the fullscreen state, and the window is switched to match
            // it.
            overlay.Fullscreen = !overlay.Fullscreen;
            window.SetFullscreen(overlay.Fullscreen);
        }

        public void Screenshot()
        {
            try
            {
                string dir = System.IO.Path.Combine(Program.DataDirectory, "Screenshots");
                System.IO.Directory.CreateDirectory(dir);
                // Picks the first free numbered name. If shot0001.bmp and shot0002.bmp exist, the
                // shot goes to shot0003.bmp. Any failure is only logged.
                int n = 1;
                string path;
                do { path = Path.Combine(dir, "shot" + n.ToString("0000") + ".bmp"); n++; }
                while (File.Exists(path));
                presenter.SaveBmp(path);
                overlay.AddLog("screenshot: " + Path.GetFileName(path));
                Log.Info("screenshot: " + path);
            }
            catch (Exception ex) { Log.Error("screenshot failed", ex); }
        }

        public void Dispose()
        {
            // Clearing running ends Run at its next check. Each audio and net shutdown has its own
            // try, so one failure does not skip the rest. The presenter and window are disposed
            // last, without a guard.
            running = false;
            try { Music.Free(); } catch (Exception ex) { Log.Warn("music shutdown: " + Log.Describe(ex)); }
            try { Sound.Done(); } catch (Exception ex) { Log.Warn("sound shutdown: " + Log.Describe(ex)); }
            try { NetInput.Stop(); } catch (Exception ex) { Log.Warn("net shutdown: " + Log.Describe(ex)); }
            presenter.Dispose();
            window.Dispose();
        }
    }
}
