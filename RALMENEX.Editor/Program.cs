/*
 * The map editor's entry point parses options, loads the WAD, palette and actor tables, then
 * either runs one batch command or starts the interactive window loop. Batch commands render a
 * map, capture the editor screen, re-encode a map, write an empty map or test undo, each reporting
 * to the console without opening a window. Exit code 0 means success, 1 a failed command or Fatal
 * error, and 2 any other exception; logging is stopped on every path. DataDirectory and OpenName
 * are static state set during boot and map loading and read later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using RALMENEX.Game;
using RALMENEX.Prototypes;
using RALMENEX.Win32;
using RALMENEX.Engine;

namespace RALMENEX.Editor
{
    // DRARIMEX.DOOM 2D map editor as a standalone Windows program
    internal static class Program
    {
        /// <summary>
        /// Set by Boot from LocateData; it is null until then.
        /// </summary>
        public static string DataDirectory;
        public static string MapsDirectory;

        /// <summary>
        /// The first argument that is not an option; only the interactive run uses it.
        /// </summary>
        private static string Open;
        /// <summary>
        /// Window scale factor, clamped to 0..6 by ParseOptions.
        /// </summary>
        private static int Scale = 3;
        private static Win32Window.StretchMode Stretch = Win32Window.StretchMode.Nearest;
        private static bool Fullscreen;
        /// <summary>
        /// Passed to Palette.SetGamma during boot, clamped to 0..4.
        /// </summary>
        private static int Gamma = 1;
        /// <summary>
        /// Name passed to EditorScreen.Load; InitialMap overwrites it with the name of the map it
        /// actually opened.
        /// </summary>
        private static string OpenName = "MAP01";

        private static int Main(string[] args)
        {
            try
            {
                // Options are parsed before boot because Gamma is applied while the palette loads.
                ParseOptions(args);
                Boot();

                // Commands are recognised only as the very first argument, and each returns
                // straight away, so no window is created for them.
                if (args.Length >= 3 && args[0] == "--render")
                    return RenderToFile(args[1], args[2]);
                if (args.Length >= 3 && args[0] == "--shot")
                {
                    int camX = -1, camY = -1;
                    // Looks for "-cam X Y" anywhere after the output name, and a later match
                    // overwrites an earlier one. An unparsable number becomes 0, because
                    // int.TryParse sets its result to 0 on failure, and that still triggers
                    // CenterOn.
                    for (int i = 3; i + 2 < args.Length; i++)
                        if (args[i] == "-cam")
                        {
                            int.TryParse(args[i + 1], out camX);
                            int.TryParse(args[i + 2], out camY);
                        }
                    // The fourth argument is taken as the tool tab even when it is "-cam"; it then
                    // fails to parse, and the tool is left unchanged.
                    return ScreenToFile(args[1], args[2], args.Length > 3 ? args[3] : "0", camX, camY);
                }
                if (args.Length >= 3 && args[0] == "--save")
                    return SaveToFile(args[1], args[2]);
                if (args.Length >= 2 && args[0] == "--newmap")
                    return WriteNewMap(args[1]);
                if (args.Length >= 1 && args[0] == "--undocheck")
                    return UndoCheck();

                return Run(Open);
            }
            catch (Fatal exc)
            {
                // Fatal covers expected conditions such as missing data and is reported by message
                // alone; anything else is also logged with its details.
                Console.Error.WriteLine("editor: " + exc.Message);
                return 1;
            }
            catch (Exception exc)
            {
                Log.Error("editor failed", exc);
                Console.Error.WriteLine("editor: " + Log.Describe(exc));
                return 2;
            }
            finally
            {
                // Runs for the commands' early returns and for both catch paths alike.
                Log.Stop();
            }
        }

        // load the game's resources the same way the game does
        private static void Boot()
        {
            // Throws Fatal when no candidate folder holds the WAD, which Main turns into exit code
            // 1.
            DataDirectory = LocateData();
            if (DataDirectory == null)
                throw new Fatal("Не найдена папка Data с doom2d.wad.\n" +
                    "Редактор ищет её рядом с собой, рядом с игрой и в корне репозитория.");
            MapsDirectory = Path.Combine(DataDirectory, "Maps");

            Wad.Startup();
            Wad.AddWad(Path.Combine(DataDirectory, "doom2d.wad"));
            Wad.InitWads();
            Palette.Load();
            Palette.SetGamma(Gamma);
            Actors.Load();
            Log.Info("editor: data " + DataDirectory + ", " + Wad.Entries.Count + " resources");
        }

        /// <summary>
        /// Tries fixed folders relative to the executable, in order, and returns the first one
        /// holding the WAD, as a full path. A candidate whose path cannot be resolved is skipped
        /// rather than ending the search.
        /// </summary>
        private static string LocateData()
        {
            string here = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string candidate in new string[]
            {
                Path.Combine(here, "Data"),
                Path.Combine(here, "..", "RALMENEX", "bin", "Release", "net40", "Data"),
                Path.Combine(here, "..", "..", "..", "RALMENEX", "bin", "Release", "net40", "Data"),
                Path.Combine(here, "..", "..", "..", "..", "RALMENEX", "bin", "Release", "net40", "Data"),
                Path.Combine(here, "..", "..", "..", "..", "..", "RALMENEX", "bin", "Release", "net40", "Data"),
                Path.Combine(here, "..", "refs", "doom2d-rembo", "src"),
            })
            {
                string path;
                try { path = Path.GetFullPath(candidate); }
                catch { continue; }
                if (File.Exists(Path.Combine(path, "doom2d.wad")))
                    return path;
            }
            return null;
        }

        // the game itself, for the editor's run-with
        public static string FindGame()
        {
            // The same search as LocateData, but for the game executable; it returns null when
            // none of the candidates exists.
            string here = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string candidate in new string[]
            {
                Path.Combine(here, "ralmenex.exe"),
                Path.Combine(here, "..", "RALMENEX", "bin", "Release", "net40", "ralmenex.exe"),
                Path.Combine(here, "..", "..", "..", "RALMENEX", "bin", "Release", "net40", "ralmenex.exe"),
                Path.Combine(here, "..", "..", "..", "..", "RALMENEX", "bin", "Release", "net40", "ralmenex.exe"),
            })
            {
                string path;
                try { path = Path.GetFullPath(candidate); }
                catch { continue; }
                if (File.Exists(path))
                    return path;
            }
            return null;
        }

        /// <summary>
        /// Options start with '-' or '/' and match case-insensitively. "fullscr", "fullscreen" and
        /// "window" take no value, while any other option, known or not, consumes the next
        /// argument. For "--render MAP01 out.bmp", "--render" is an unknown option that swallows
        /// "MAP01", and "out.bmp" becomes Open, which batch commands ignore.
        /// </summary>
        private static void ParseOptions(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                // A one-character argument is treated as a file name, even a lone "-".
                if (arg.Length < 2 || (arg[0] != '-' && arg[0] != '/'))
                {
                    if (Open == null)
                        Open = arg;
                    continue;
                }
                string name = arg.Substring(1).ToLowerInvariant();
                if (name == "fullscr" || name == "fullscreen") { Fullscreen = true; continue; }
                if (name == "window") { Fullscreen = false; continue; }
                // A valued option at the end of the list is ignored.
                if (i + 1 >= args.Length)
                    continue;
                string value = args[++i];
                if (name == "scale")
                {
                    int n;
                    if (int.TryParse(value, out n))
                        Scale = n < 0 ? 0 : n > 6 ? 6 : n;
                }
                else if (name == "gamma")
                {
                    int n;
                    if (int.TryParse(value, out n))
                        Gamma = n < 0 ? 0 : n > 4 ? 4 : n;
                }
                else if (name == "stretch")
                {
                    switch (value.Trim().ToLowerInvariant())
                    {
                        case "pixel": case "pixelperfect": case "pixel-perfect": Stretch = Win32Window.StretchMode.PixelPerfect; break;
                        case "smooth": case "linear": Stretch = Win32Window.StretchMode.Smooth; break;
                        // Any unrecognised stretch value falls back to nearest.
                        default: Stretch = Win32Window.StretchMode.Nearest; break;
                    }
                }
            }
        }

        /// <summary>
        /// Sets up the frame at the editor's screen size, loads the skin and the map, then loops
        /// until the window closes or the screen asks to quit.
        /// </summary>
        private static int Run(string open)
        {
            Vga.Init(EditorScreen.ScreenW, EditorScreen.ScreenH);
            Vga.SetRect(0, Vga.SCRW, 0, Vga.SCRH);
            EditorSkin.Load();

            EditorScreen screen = new EditorScreen();
            // Arguments are evaluated left to right, so OpenName is read after InitialMap has
            // updated it.
            screen.Load(InitialMap(open), OpenName, "");

            string title = "DRARIMEX.DOOM 2D — редактор карт", shown = "";
            Win32Window window = new Win32Window(title, Vga.SCRW, Vga.SCRH, Scale, Fullscreen);
            window.Stretch = Stretch;
            Presenter presenter = new Presenter(Vga.SCRW, Vga.SCRH);

            while (!window.Closed && !screen.Quit)
            {
                window.PumpMessages();
                screen.Tick(window);
                // The frame has no room for a status line, so the screen's Status goes into the
                // window's title after the editor's name.
                if (screen.Status != shown)
                {
                    // The title is rewritten only when the status text changes, not on every
                    // frame.
                    shown = screen.Status;
                    window.Title = shown.Length > 0 ? title + " — " + shown : title;
                }
                // Each frame starts cleared to colour 0, so the screen has to redraw everything it
                // shows.
                Vga.Clr(0, Vga.SCRW, 0, Vga.SCRH, 0);
                screen.Draw(window);
                presenter.Present(window);
                // The fixed sleep allows at most 62.5 loops per second (1000 / 16); time spent
                // ticking and drawing comes on top of it.
                Thread.Sleep(16);
            }
            window.Dispose();
            return 0;
        }

        /// <summary>
        /// The argument is tried first as a file on disk, then as a lump name in the loaded WAD,
        /// and finally falls back to MAP01; a file wins over a lump of the same name.
        /// </summary>
        private static MapFile InitialMap(string open)
        {
            if (!string.IsNullOrEmpty(open))
            {
                string path = open;
                if (File.Exists(path))
                {
                    byte[] data = File.ReadAllBytes(path);
                    OpenName = NameOf(path);
                    return MapFile.Read(data, OpenName);
                }
                int res = Wad.FindRes(open);
                if (res >= 0)
                {
                    OpenName = open.ToUpperInvariant();
                    return MapFile.Read(Wad.LoadRes(res), OpenName);
                }
            }
            int map01 = Wad.FindRes("MAP01");
            // Without MAP01 there is nothing to open, so this ends the program through Fatal.
            if (map01 < 0)
                throw new Fatal("В WAD нет карты MAP01");
            OpenName = "MAP01";
            return MapFile.Read(Wad.LoadRes(map01), "MAP01");
        }

        /// <summary>
        /// "maps/e1m1.wad" gives "E1M1"; empty input, or a name with nothing before its extension,
        /// gives "MAP01".
        /// </summary>
        private static string NameOf(string open)
        {
            if (string.IsNullOrEmpty(open))
                return "MAP01";
            string name = Path.GetFileNameWithoutExtension(open).ToUpperInvariant();
            return name.Length > 0 ? name : "MAP01";
        }

        // a fresh empty MAP01, written as a WAD of its own
        private static int WriteNewMap(string output)
        {
            MapFile map = MapFile.CreateEmpty(EditorScreen.PickWallForNewMap());
            List<KeyValuePair<string, byte[]>> lumps = new List<KeyValuePair<string, byte[]>>();
            lumps.Add(new KeyValuePair<string, byte[]>("MAP01", map.Write()));
            // WadBuilder.WriteLumps reports failure by returning false, which becomes exit code 1.
            if (!WadBuilder.WriteLumps(output, lumps))
            {
                Console.Error.WriteLine("newmap: не удалось записать " + output);
                return 1;
            }
            Console.WriteLine("newmap: " + Path.GetFileName(output) + " (" + map.Summary() + ")");
            return 0;
        }

        // edit a map, undo every step, check it is byte-identical to the start
        private static int UndoCheck()
        {
            int res = Wad.FindRes("MAP01");
            if (res < 0) { Console.Error.WriteLine("undocheck: нет MAP01"); return 1; }
            MapFile map = MapFile.Read(Wad.LoadRes(res), "MAP01");
            // The serialised bytes are the reference, so the check covers everything Write stores
            // rather than object identity.
            byte[] before = map.Write();
            UndoStack undo = new UndoStack();
            // Only one snapshot is pushed before all the edits, so a single Undo has to revert
            // every one of them.
            undo.Push(map);
            // Every 7th back cell, 11th type cell and 13th front cell are overwritten, and things,
            // switches, sky and music change too, so each part the snapshot holds is touched.
            for (int i = 0; i < map.Back.Length; i += 7) map.Back[i] = 3;
            for (int i = 0; i < map.Type.Length; i += 11) map.Type[i] = 1;
            for (int i = 0; i < map.Front.Length; i += 13) map.Front[i] = 2;
            MapThing t = new MapThing();
            t.X = 100; t.Y = 100; t.Type = 200;
            map.Things.Add(t);
            // After the Add the list is never empty, so this removes the map's first original
            // thing, or the new one if the map had none.
            if (map.Things.Count > 0) map.Things.RemoveAt(0);
            MapSwitch sw = new MapSwitch();
            sw.X = 5; sw.Y = 5; sw.Type = 3;
            map.Switches.Add(sw);
            map.Sky = 3;
            map.Music = "ZZZZZZZZ";
            if (!undo.Undo(map)) { Console.WriteLine("undocheck: undo reported nothing to undo"); return 1; }
            byte[] after = map.Write();
            // A length mismatch is reported first; otherwise the offset of the first differing
            // byte is reported.
            if (before.Length != after.Length)
            {
                Console.WriteLine("undocheck: size " + before.Length + " -> " + after.Length);
                return 1;
            }
            for (int i = 0; i < before.Length; i++)
                if (before[i] != after[i])
                {
                    Console.WriteLine("undocheck: differs at byte " + i);
                    return 1;
                }
            Console.WriteLine("undocheck: undo restored the map byte for byte (" + before.Length + " bytes)");
            return 0;
        }

        // re-encode a map from the WAD without touching it
        private static int SaveToFile(string mapName, string output)
        {
            int res = Wad.FindRes(mapName);
            if (res < 0)
            {
                Console.Error.WriteLine("save: карта " + mapName + " не найдена");
                return 1;
            }
            // The map is read and written back unchanged, so the output shows whether Read and
            // Write round-trip the lump.
            MapFile map = MapFile.Read(Wad.LoadRes(res), mapName);
            List<KeyValuePair<string, byte[]>> lumps = new List<KeyValuePair<string, byte[]>>();
            lumps.Add(new KeyValuePair<string, byte[]>(mapName, map.Write()));
            if (!WadBuilder.WriteLumps(output, lumps))
            {
                Console.Error.WriteLine("save: не удалось записать " + output);
                return 1;
            }
            Console.WriteLine("save: " + mapName + " -> " + Path.GetFileName(output) + " (" + map.Summary() + ")");
            return 0;
        }

        // the editor screen itself, laid out with the engine's skin
        private static int ScreenToFile(string mapName, string output, string tab, int camX, int camY)
        {
            int res = Wad.FindRes(mapName);
            if (res < 0)
            {
                Console.Error.WriteLine("shot: карта " + mapName + " не найдена");
                return 1;
            }
            MapFile map = MapFile.Read(Wad.LoadRes(res), mapName);
            // Sets up the same frame and skin as the interactive run, but draws once without a
            // window and writes the frame out as a BMP.
            Vga.Init(EditorScreen.ScreenW, EditorScreen.ScreenH);
            Vga.SetRect(0, Vga.SCRW, 0, Vga.SCRH);
            EditorSkin.Load();
            EditorScreen screen = new EditorScreen();
            screen.Load(map, mapName, "");
            int tabIndex;
            // Only tab numbers 0 to 4 are cast to EditorTool; anything else keeps the screen's
            // default tool.
            if (int.TryParse(tab, out tabIndex) && tabIndex >= 0 && tabIndex < 5)
                screen.Tool = (EditorTool)tabIndex;
            // Either coordinate at 0 or above moves the camera, while the default -1, -1 leaves it
            // where Load put it.
            if (camX >= 0 || camY >= 0)
                screen.CenterOn(camX, camY);
            screen.Draw(null);
            MapCanvas.WriteBmp(output, Vga.SCRW, Vga.SCRH);
            Console.WriteLine("shot: " + mapName + " tab " + screen.Tool +
                " cam " + screen.CamX + "," + screen.CamY + " -> " + Path.GetFileName(output));
            return 0;
        }

        // drawing-only check of the renderer (no window): every kind of content
        private static int RenderToFile(string mapName, string output)
        {
            int res = Wad.FindRes(mapName);
            if (res < 0)
            {
                Console.Error.WriteLine("render: карта " + mapName + " не найдена");
                return 1;
            }
            MapFile map = MapFile.Read(Wad.LoadRes(res), mapName);
            // The frame is made as large as the whole map, 800 × 800.
            int width = MapCanvas.MapWidth, height = MapCanvas.MapHeight;
            Vga.Init(width, height);
            Vga.SetRect(0, width, 0, height);
            Vga.Clr(0, width, 0, height, 0);
            // The camera sits at 400, 400 with the view at 0, 0, so Draw puts its origin at 400
            // and cell column 0 lands at 0 × 8 − 400 + 400 = 0; the whole map fills the frame.
            // Selections of -1 and dragging off mean nothing is highlighted.
            MapCanvas.Draw(map, width / 2, height / 2, 0, 0, width, height,
                true, true, true, true, true, -1, -1, false, 0, 0, 0, 0);
            MapCanvas.WriteBmp(output, width, height);
            Console.WriteLine("render: " + mapName + " -> " + Path.GetFileName(output) +
                " (" + map.Summary() + ")");
            return 0;
        }
    }
}
