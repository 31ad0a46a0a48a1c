/*
 * Runs the game's process: Main wraps Run in logging and turns its outcome into an exit code,
 * which is the verb's own code, 1 for a Fatal, or 2 for any other exception. Run finds the data
 * directory, loads configuration, then looks for the first command-line verb it recognises. Most
 * verbs call Boot, which mounts the main WAD, the extra WADs and the map pack and loads palette
 * and actors, then hand off to a headless check, converter or builder. If no verb matches, a
 * GameHost runs the game, and the static ToggleFullscreen and Screenshot hooks reach it through
 * delegates wired in Run. Helpers mount WAD and PK3/ZIP containers, resolve map packs in the Maps
 * folder and save the Vga buffer as a 24-bit BMP.
 */
using System;
using System.IO;
using RALMENEX.Engine;
using RALMENEX.Game;
using RALMENEX.Prototypes;
using RALMENEX.Shared;

namespace RALMENEX
{
    public static class Program
    {
        /// <summary>
        /// Logged at startup and prefixed to every message Main writes to standard error.
        /// </summary>
        public const string Title = "DRARIMEX.DOOM 2D";

        /// <summary>
        /// Set by LocateData at the start of Run. MapsDirectory, Boot and the map-pack helpers
        /// build paths from it, so they need Run to have set it first.
        /// </summary>
        public static string DataDirectory;
        public static Action ToggleFullscreenRequested; // wired in Run to the GameHost
        /// <summary>
        /// Null until Run creates the GameHost, so Screenshot does nothing while a headless verb
        /// runs.
        /// </summary>
        public static Action ScreenshotRequested;

        /// <summary>
        /// Seeded from Config.Fullscreen just before the host runs. After that, ToggleFullscreen
        /// keeps it in step with each request.
        /// </summary>
        public static bool Fullscreen;

        /// <summary>
        /// The flag flips before the null check, so it tracks the requested state even when no host
        /// is attached.
        /// </summary>
        public static void ToggleFullscreen()
        {
            Fullscreen = !Fullscreen;
            if (ToggleFullscreenRequested != null)
            {
                ToggleFullscreenRequested();
            }
        }

        public static void Screenshot()
        {
            if (ScreenshotRequested != null)
            {
                ScreenshotRequested();
            }
        }

        /// <summary>
        /// Puts the main thread in a single-threaded COM apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Logging starts before anything else can fail, and the finally block stops it on
            // every exit path, Fatal included.
            Log.Start();
            Log.Info(Title + " starting, " + Environment.OSVersion.VersionString + ", .NET " + Environment.Version);
            try
            {
                // Verbs return their own exit codes. The interactive path returns 0 after the host
                // closes.
                int rc = Run(args);
                Log.Info("exit code " + rc);
                return rc;
            }
            catch (Fatal e)
            {
                // A Fatal carries a message meant for the user, such as the missing-main-WAD text
                // from Boot, so only that message is printed, with no stack trace, and the exit
                // code is 1.
                Log.Error("fatal: " + e.Message);
                Console.Error.WriteLine(Title + ": " + e.Message);
                return 1;
            }
            catch (Exception e)
            {
                // Covers everything else, including the FormatException from int.Parse when a
                // numeric verb operand is not a number. Full details and the stack trace are
                // printed, and exit code 2 sets crashes apart from Fatal errors.
                Log.Error("unhandled exception", e);
                Console.Error.WriteLine(Title + ": " + Log.Describe(e));
                Console.Error.WriteLine(e.StackTrace);
                return 2;
            }
            finally
            {
                // A null FilePath means logging went only to the console.
                Log.Info("log written to " + (Log.FilePath ?? "(console only)"));
                Log.Stop();
            }
        }

        private static int Run(string[] args)
        {
            // Command-line arguments are parsed before the config file is loaded, and Normalize
            // then runs on the combined result.
            DataDirectory = LocateData();
            Config.ParseArgs(args);
            Config.Load();
            Config.Normalize();

            // The first recognised verb wins and returns at once. Arguments before it are not
            // consumed, so an option followed by --maps still reaches --maps. A verb whose
            // operands fail its length guard is skipped: "--dump NAME" with one operand fails the
            // i + 2 check, and if nothing else matches, the game starts.
            for (int i = 0; i < args.Length; i++)
            {
                // Dump calls Boot itself before drawing.
                if (args[i] == "--dump" && i + 2 < args.Length)
                {
                    return Dump(args[i + 1], args[i + 2]);
                }
                if (args[i] == "--list")
                {
                    // ListResources boots on its own. It needs the mounted WADs to enumerate
                    // resources.
                    return ListResources();
                }
                if (args[i] == "--walls" && i + 1 < args.Length)
                {
                    // A non-numeric map number makes int.Parse throw, and Main reports that with
                    // exit code 2.
                    return Walls(int.Parse(args[i + 1]));
                }
                if (args[i] == "--maps")
                {
                    return ListMaps();
                }
                if (args[i] == "--sounds")
                {
                    return CheckSounds();
                }
                // Verbs that call Boot first need the mounted WADs, palette and actors. Verbs such
                // as --controls, --datacheck, --setcheck and the file converters run without it.
                if (args[i] == "--cheats")
                {
                    Boot();
                    return Headless.CheatCheck();
                }
                if (args[i] == "--controls")
                {
                    return Headless.ControlsCheck();
                }
                if (args[i] == "--actorcheck")
                {
                    Boot();
                    return Headless.ActorCheck();
                }
                if (args[i] == "--datacheck")
                {
                    return Headless.ManifestCheck();
                }
                if (args[i] == "--wadreq")     // doom2d.wad requirements: --wadreq [candidate.wad]
                {
                    // The next argument counts as the candidate only if it does not start with
                    // "-". "--wadreq x.wad" audits x.wad, while "--wadreq" alone or followed by an
                    // option audits with an empty candidate.
                    Config.WadAuditCandidate = (i + 1 < args.Length && !args[i + 1].StartsWith("-", StringComparison.Ordinal)) ? args[i + 1] : "";
                    Boot();
                    return Headless.WadAudit();
                }
                if (args[i] == "--mid2dmm" && i + 2 < args.Length)
                {
                    return Headless.MidiToDmmFile(args[i + 1], args[i + 2]);
                }
                if (args[i] == "--wav2dmi" && i + 2 < args.Length)
                {
                    return Headless.WavToDmiFile(args[i + 1], args[i + 2]);
                }
                if (args[i] == "--genwad" && i + 2 < args.Length)
                {
                    uint seed = 1;
                    // TryParse zeroes seed when it fails, so it is put back to 1 and a non-numeric
                    // seed behaves like the default.
                    if (!uint.TryParse(args[i + 1], out seed)) seed = 1;
                    Boot();
                    return Headless.AiDoomBuild(seed, args[i + 2]);
                }
                if (args[i] == "--aicheck")
                {
                    uint seed = 1;
                    // The seed operand is optional. With nothing after --aicheck, seed stays 1.
                    if (i + 1 < args.Length) uint.TryParse(args[i + 1], out seed);
                    Boot();
                    return Headless.AiDoomCheck(seed);
                }
                if (args[i] == "--aimap" && i + 3 < args.Length)    // AI WAD map: --aimap <seed> <map> <outdir>
                {
                    // This verb takes three operands and does not call Boot before handing off.
                    uint seed = 1; uint.TryParse(args[i + 1], out seed);
                    return Headless.AiMap(seed, int.Parse(args[i + 2]), args[i + 3]);
                }
                if (args[i] == "--debugcheck")
                {
                    Boot();
                    return Headless.DebugCheck();
                }
                if (args[i] == "--setcheck")
                {
                    return Headless.SetCheck();
                }
                if (args[i] == "--dmmcheck")
                {
                    Boot();
                    return Headless.DmmCheck();
                }
                if (args[i] == "--bfgcheck")
                {
                    Boot();
                    return Headless.BfgCheck();
                }
                if (args[i] == "--bfgshot" && i + 1 < args.Length)
                {
                    Boot();
                    return Headless.BfgShot(args[i + 1]);
                }
                if (args[i] == "--freedoom" && i + 2 < args.Length)      // build FreeDoom gameplay WAD
                {
                    Boot();
                    return Headless.FreeDoomBuild(args[i + 1], args[i + 2]);
                }
                if (args[i] == "--fdcheck" && i + 1 < args.Length)       // verify FreeDoom WAD
                {
                    Boot();
                    return Headless.FreeDoomCheck(args[i + 1]);
                }
                if (args[i] == "--muscheck")
                {
                    return Headless.MusicConvertCheck();
                }
                if (args[i] == "--sndcheck")
                {
                    return Headless.SoundConvertCheck();
                }
                if (args[i] == "--fonttest" && i + 1 < args.Length)
                {
                    Boot();
                    return Headless.FontTest(args[i + 1]);
                }
                if (args[i] == "--mapcheck")
                {
                    Boot();
                    return Headless.MapCheck();
                }
                if (args[i] == "--mapsave" && i + 2 < args.Length)
                {
                    Boot();
                    return MapSave(args[i + 1], args[i + 2]);
                }
                if (args[i] == "--netdata" && i + 1 < args.Length)   // ask a running host for its data fingerprint
                {
                    Boot();
                    return NetData(args[i + 1]);
                }
                if (args[i] == "--modbuild" && i + 2 < args.Length)  // change-one-thing mod: --modbuild <outdir> <spec...>
                {
                    // Everything after the output directory becomes the spec list. For "--modbuild
                    // out a b" at i = 0, the length is 4 - 0 - 2 = 2, copied from index 2.
                    string[] rest = new string[args.Length - i - 2];
                    Array.Copy(args, i + 2, rest, 0, rest.Length);
                    return ModKit.Build(args[i + 1], rest);
                }
                if (args[i] == "--modlist" && i + 1 < args.Length)   // what a mod pack contains and overrides
                {
                    return ModKit.List(args[i + 1]);
                }
                if (args[i] == "--modunpack" && i + 2 < args.Length) // pack -> loose files to edit
                {
                    return ModKit.Unpack(args[i + 1], args[i + 2]);
                }
                if (args[i] == "--proto-list")
                {
                    return ProtoCatalog.List();
                }
                if (args[i] == "--proto" && i + 1 < args.Length)
                {
                    return RunPrototype(args[i + 1]);
                }
                if (args[i] == "--wadbuild" && i + 2 < args.Length)  // --wadbuild sound.lst OUT | --wadbuild <out.wad> <in...>
                {
                    // The extension test ignores case, so "SOUND.LST" also selects list mode. Any
                    // other first operand is taken as the output WAD.
                    if (string.Equals(Path.GetExtension(args[i + 1]), ".lst", StringComparison.OrdinalIgnoreCase))
                    {
                        return WadBuilder.BuildFromList(args[i + 1]);
                    }
                    // Same slicing as --modbuild: every argument after the output path is an input
                    // file.
                    string[] ins = new string[args.Length - i - 2];
                    Array.Copy(args, i + 2, ins, 0, ins.Length);
                    return WadBuilder.BuildFromFiles(args[i + 1], ins);
                }
                if (args[i] == "--wadlist" && i + 1 < args.Length)
                {
                    return WadBuilder.List(args[i + 1]);
                }
                if (args[i] == "--saveload")
                {
                    Boot();
                    // The tic count defaults to 120 when absent. A following argument that is not
                    // a number throws in int.Parse.
                    return Headless.SaveLoad(i + 1 < args.Length ? int.Parse(args[i + 1]) : 120);
                }
                if (args[i] == "--levelend" && i + 1 < args.Length)
                {
                    Boot();
                    return Headless.LevelEnd(int.Parse(args[i + 1]));
                }
                if (args[i] == "--switches" && i + 1 < args.Length)
                {
                    Boot();
                    return Headless.SwitchList(int.Parse(args[i + 1]));
                }
                if (args[i] == "--music" && i + 1 < args.Length)
                {
                    Boot();
                    return Headless.MusicCheck(args[i + 1]);
                }
                if (args[i] == "--musicdump" && i + 2 < args.Length)
                {
                    // The optional third operand is the length in seconds, default 8.
                    int secs = i + 3 < args.Length ? int.Parse(args[i + 3]) : 8;
                    Boot();
                    return Headless.MusicDump(args[i + 1], args[i + 2], secs);
                }
                if (args[i] == "--shell" && i + 2 < args.Length)
                {
                    // The scenario operand is optional and passed as null when absent.
                    string scenario = i + 3 < args.Length ? args[i + 3] : null;
                    Boot();
                    return Headless.Shell(int.Parse(args[i + 1]), args[i + 2], scenario);
                }
                if (args[i] == "--simulate" && i + 2 < args.Length)
                {
                    int simulateMap = int.Parse(args[i + 1]);
                    string simulateOut = args[i + 2];
                    // Optional trailing operands are tics (default 1), scenario (default null) and
                    // mode. Each is read only if the arguments reach that position.
                    int simulateTics = i + 3 < args.Length ? int.Parse(args[i + 3]) : 1;
                    string simulateScenario = i + 4 < args.Length ? args[i + 4] : null;
                    // The fifth operand selects the mode: "2p" gives two players, "dm" gives
                    // deathmatch, and any other value leaves both false. They cannot both be true.
                    bool simulateTwo = i + 5 < args.Length && args[i + 5] == "2p";
                    bool simulateDm = i + 5 < args.Length && args[i + 5] == "dm";
                    Boot();
                    return Headless.Run(simulateTics, simulateOut, simulateMap, simulateScenario, simulateTwo, simulateDm);
                }
            }

            // The interactive path. The host is disposed when Run returns from it.
            using (GameHost host = new GameHost())
            {
                // These wire the static ToggleFullscreen and Screenshot hooks to this host before
                // the game loop starts, so requests made during play reach it.
                ToggleFullscreenRequested = host.ToggleFullscreen;
                ScreenshotRequested = host.Screenshot;
                Fullscreen = Config.Fullscreen;
                host.Run();
            }
            return 0;
        }

        /// <summary>Host for `--proto NAME` on a session/modding prototype: console tools print their
        /// description, the others run in the prototype host at the configured scale.</summary>
        private static int RunPrototype(string id)
        {
            // Find returns null for an unknown id, which exits with 1.
            ProtoCatalog.Item item = ProtoCatalog.Find(id);
            if (item == null)
            {
                Console.WriteLine("prototype '" + id + "' not found; try --proto-list");
                return 1;
            }
            // A null Create marks a console tool. Only its title and description are printed, and
            // the exit code is 0.
            if (item.Create == null)
            {
                Console.WriteLine(item.Title + " is a console tool:");
                Console.WriteLine("  " + item.Description);
                return 0;
            }
            // A fresh prototype instance is made for this run and handed to ProtoHost with the
            // configured scale.
            return ProtoHost.Run(item.Create(), Config.Scale);
        }

        /// <summary>`--netdata HOST:PORT` -- connect to a running host's master endpoint, fetch the
        /// DataManifest of every session it advertises, and diff it against the local one, so an operator
        /// can tell why a join failed without launching a game. Exits non-zero when anything differs.</summary>
        public static int NetData(string endpoint)
        {
            // LastIndexOf means the host part may itself contain colons. A sep of 0 or less
            // rejects both a missing colon (-1) and an empty host (":port").
            int sep = endpoint.LastIndexOf(':');
            int port;
            if (sep <= 0 || !int.TryParse(endpoint.Substring(sep + 1), out port))
            {
                Console.WriteLine("usage: --netdata <host:port>");
                // Exit code 2 marks a usage error, which sets it apart from a data mismatch (1).
                return 2;
            }
            string host = endpoint.Substring(0, sep);
            // Boot ran before this verb and registered the main WAD, extras and map pack through
            // DataFiles.Add, so the local manifest covers everything mounted.
            var local = DataFiles.Build();
            Console.WriteLine("local: " + DataManifest.Describe(local));
            var sessions = MasterClient.List(host, port, 4000);
            // An empty list is reported but counts as success.
            if (sessions.Count == 0)
            {
                Console.WriteLine("no sessions on " + host + ":" + port);
                return 0;
            }
            int mismatches = 0;
            foreach (MasterServerEntry e in sessions)
            {
                var theirs = MasterClient.FetchManifest(host, port, e.Id, 3000);
                // Sessions with no Info are labelled "?".
                string label = e.Info == null ? "?" : e.Info.Name;
                // A session that publishes no manifest is reported but does not count as a
                // mismatch.
                if (theirs == null)
                {
                    Console.WriteLine(label + ": no manifest published");
                    continue;
                }
                // Compare returns an empty string when the manifests match. Any other text
                // describes the difference and counts as one mismatch.
                string diff = DataManifest.Compare(local, theirs);
                if (diff.Length == 0) Console.WriteLine(label + ": data matches");
                else { mismatches++; Console.WriteLine(label + ": " + diff); }
            }
            // Exit code 1 if at least one session differed, otherwise 0.
            return mismatches == 0 ? 0 : 1;
        }

        /// <summary>Map round-trip as a verb: map lump -> MapFile -> map lump, written as a WAD to output.</summary>
        public static int MapSave(string mapName, string output)
        {
            // A negative index means no resource has that name, which exits with 1.
            int r = Wad.FindRes(mapName);
            if (r < 0) { Console.Error.WriteLine("mapsave: карта " + mapName + " не найдена"); return 1; }
            try
            {
                // Parsing and reserialising through MapFile is the round trip. The output WAD
                // holds a single lump named after the map.
                MapFile map = MapFile.Read(Wad.LoadRes(r), mapName);
                byte[] bytes = map.Write();
                var lumps = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, byte[]>>();
                lumps.Add(new System.Collections.Generic.KeyValuePair<string, byte[]>(mapName, bytes));
                // WriteLumps returning false exits with 1.
                if (!WadBuilder.WriteLumps(output, lumps)) return 1;
                // Size is whole kilobytes rounded down but never below 1: 700 bytes prints 1 KB,
                // and 5000 bytes prints 4 KB.
                Console.WriteLine(string.Format("mapsave: {0} -> {1} ({2} KB, {3})", mapName, Path.GetFileName(output),
                                                Math.Max(1, bytes.Length / 1024), map.Summary()));
                return 0;
            }
            catch (Exception ex)
            {
                // Any failure while reading or writing the map is printed and exits with 1 instead
                // of reaching Main's crash handler.
                Console.Error.WriteLine("mapsave: " + Log.Describe(ex));
                return 1;
            }
        }

        /// <summary>
        /// Extra WADs mount in config order, then the optional map pack. Each container that loads
        /// is also added to DataFiles, so it shows up in the data fingerprint.
        /// </summary>
        public static void AddExtraWads()
        {
            for (int i = 0; i < Config.ExtraWads.Count; i++)
            {
                string extra = Config.ExtraWads[i];
                // A missing file is only a warning, and the remaining WADs still load.
                if (!File.Exists(extra))
                {
                    Log.Warn("wad not found: " + extra);
                    continue;
                }
                try
                {
                    AddContainer(extra);
                    DataFiles.Add(extra);     // flow into the netcode DataManifest fingerprint
                }
                catch (Exception e)
                {
                    // A load error is logged and skipped, so one bad WAD does not stop the rest.
                    Log.Error("cannot load " + extra, e);
                }
            }

            if (!string.IsNullOrEmpty(Config.MapPack))
            {
                // The pack name is resolved only inside the Maps folder. If it is not found, a
                // warning is logged and the method returns, since the pack is the last step.
                string pack = FindMapPack(Config.MapPack);
                if (pack == null) { Log.Warn("map pack not found: " + Config.MapPack); return; }
                try
                {
                    AddContainer(pack);
                    DataFiles.Add(pack);
                    Log.Info("map pack: " + Path.GetFileName(pack));
                }
                catch (Exception e) { Log.Error("cannot load map pack " + pack, e); }
            }
        }

        /// <summary>Register one WAD or PK3 container: WADs as-is, PK3/ZIP walked for the WADs and loose
        /// lumps inside it (nested folders flatten to their bare file name). An archive that is not a ZIP
        /// or has no readable directory is a warning plus a skip.</summary>
        private static void AddContainer(string path)
        {
            // Only .pk3 and .zip, in any case, take the archive path. Every other extension is
            // handed to Wad.AddWad as a plain WAD.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext != ".pk3" && ext != ".zip")
            {
                Wad.AddWad(path);
                Log.Info("wad: " + Path.GetFileName(path));
                return;
            }
            // The whole archive is read into memory. Each entry is then extracted from this byte
            // image.
            byte[] image = File.ReadAllBytes(path);
            if (!Pk3.LooksLikeZip(image)) { Log.Warn("pk3: " + Path.GetFileName(path) + " is not a ZIP archive, skipped"); return; }
            var entries = Pk3.ReadDirectory(image);
            if (entries == null) { Log.Warn("pk3: " + Path.GetFileName(path) + " has no readable directory, skipped"); return; }
            int wads = 0, overrides = 0;
            // Sorting by name, ignoring case, makes the registration order the same whatever order
            // the ZIP directory uses.
            entries.Sort(delegate(Pk3.Entry a, Pk3.Entry b) { return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });
            for (int i = 0; i < entries.Count; i++)
            {
                Pk3.Entry e = entries[i];
                // Directory entries end in "/" and carry no data.
                if (e.Name.EndsWith("/", StringComparison.Ordinal)) continue;
                string bare = Path.GetFileName(e.Name);
                if (bare.Length == 0) continue;
                string entryExt = Path.GetExtension(bare).ToLowerInvariant();
                byte[] data = Pk3.Read(image, e);
                // Entries that cannot be read or are empty are skipped without a warning and are
                // not counted.
                if (data == null || data.Length == 0) continue;
                // A nested WAD is labelled with the archive name and its inner path, for example
                // "pack.pk3:maps/extra.wad".
                if (entryExt == ".wad") { Wad.AddWadFromBytes(Path.GetFileName(path) + ":" + e.Name, data); wads++; }
                else if (string.Equals(bare, "actors.txt", StringComparison.OrdinalIgnoreCase))
                {
                    // An actors.txt at any depth is registered as the ACTORDEF lump.
                    Wad.AddLumpFromBytes("ACTORDEF", data);
                    overrides++;
                }
                else if (entryExt == ".lmp" || entryExt == ".vgaimg" || entryExt == ".dmi" || entryExt == ".dmm")
                {
                    // The lump name is the bare file name without extension, so "sprites/FOO.lmp"
                    // becomes "FOO". Entries with other extensions are ignored and not counted.
                    Wad.AddLumpFromBytes(Path.GetFileNameWithoutExtension(bare), data);
                    overrides++;
                }
            }
            Log.Info("pk3: " + Path.GetFileName(path) + " (" + wads.ToString() + " wad, " +
                     overrides.ToString() + " lump)");
            // Warns when the archive opened but none of its entries was registered.
            if (wads == 0 && overrides == 0)
                Log.Warn("pk3: " + Path.GetFileName(path) + " has nothing Doom2D can load");
        }

        // ------------------------------------------------------------------ packs
        /// <summary>Where drop-in map packs live: the Maps folder of the data directory.</summary>
        public static string MapsDirectory { get { return Path.Combine(DataDirectory, "Maps"); } }

        /// <summary>Every *.wad in the Maps folder, sorted, never throws.</summary>
        public static string[] ListMapPacks()
        {
            try
            {
                // A missing Maps folder gives an empty list instead of an error.
                if (!Directory.Exists(MapsDirectory)) return new string[0];
                string[] files = Directory.GetFiles(MapsDirectory, "*.wad");
                // Full paths come back sorted by path, ignoring case, so the same files always
                // list in the same order.
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                return files;
            }
            catch (Exception e)
            {
                Log.Warn("cannot list " + MapsDirectory + ": " + Log.Describe(e));
                return new string[0];
            }
        }

        /// <summary>Resolve a pack name: an exact file name, or "name" for "Maps/name.wad".</summary>
        public static string FindMapPack(string name)
        {
            // A null or empty name resolves to nothing.
            if (string.IsNullOrEmpty(name)) return null;
            string[] packs = ListMapPacks();
            for (int i = 0; i < packs.Length; i++)
            {
                // First pass: the exact file name, ignoring case, so "e1.wad" matches
                // "Maps/E1.WAD".
                if (string.Equals(Path.GetFileName(packs[i]), name, StringComparison.OrdinalIgnoreCase)) return packs[i];
            }
            // Second pass adds ".wad" when it is missing, so "e1" also finds "Maps/e1.wad". Names
            // that include a directory never match, because only bare file names are compared.
            string wad = name.EndsWith(".wad", StringComparison.OrdinalIgnoreCase) ? name : name + ".wad";
            for (int i = 0; i < packs.Length; i++)
            {
                if (string.Equals(Path.GetFileName(packs[i]), wad, StringComparison.OrdinalIgnoreCase)) return packs[i];
            }
            return null;
        }

        private static string LocateData()
        {
            // Candidates are tried in order: the Data subfolder of the executable's folder, the
            // executable's folder itself, then the current directory. The first that holds
            // doom2d.wad wins.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            string[] candidates = new string[]
            {
                Path.Combine(root, "Data"),
                root,
                Directory.GetCurrentDirectory()
            };
            for (int i = 0; i < candidates.Length; i++)
            {
                if (File.Exists(Path.Combine(candidates[i], "doom2d.wad")))
                {
                    return candidates[i];
                }
            }
            // If none has it, the Data subfolder is returned anyway, and Boot's Fatal message then
            // names that directory.
            return Path.Combine(root, "Data");
        }

        private static void Boot()
        {
            // The order matters: start the WAD system, add the main WAD, then extras and the map
            // pack, and call InitWads once every container is in. Palette loads before gamma is
            // applied, and actors load last.
            Wad.Startup();
            string main = DataFiles.MainWadPath(DataDirectory, Config.MainWad);
            // A missing main WAD is a Fatal. The user sees the path searched and the data sets
            // found, then exit code 1.
            if (!File.Exists(main))
            {
                throw new Fatal("Не найден " + Path.GetFileName(main) + " (искал в " + DataDirectory + ")\n" +
                                "Наборы данных: " + DataFiles.DescribeSets(DataDirectory));
            }
            Wad.AddWad(main);
            DataFiles.Add(main);
            AddExtraWads();
            Wad.InitWads();
            Palette.Load();
            Palette.SetGamma(Config.Gamma);
            Actors.Load();
        }

        /// <summary>--dump RES OUT: draw one image resource onto a cleared 320x200 screen and save it as a BMP.</summary>
        private static int Dump(string resource, string output)
        {
            Boot();
            // The 320x200 screen matches the size passed to WriteBmp below. Clipping covers the
            // whole screen and it is cleared to colour index 0 before drawing.
            Vga.Init(320, 200);
            Vga.SetRect(0, 320, 0, 200);
            Vga.Clr(0, 320, 0, 200, 0);
            VgaImage image = Res.Img(Wad.GetResId(resource));
            // The image is drawn at the screen origin. Its hot spot is only printed in the report
            // line.
            Vga.Pic(0, 0, image);
            WriteBmp(output, 320, 200);
            Console.WriteLine(string.Format("{0}: {1}x{2}, hot spot {3},{4} -> {5}", resource, image.W, image.H, image.SX, image.SY, output));
            return 0;
        }

        private static int ListResources()
        {
            Boot();
            for (int i = 0; i < Wad.ResCount; i++)
            {
                // Columns are index, name, offset in its container, and length.
                Console.WriteLine(string.Format("{0,5} {1,-8} {2,8} {3,8}", i, Wad.GetResName(i), Wad.Entries[i].Offset, Wad.GetResLen(i)));
            }
            return 0;
        }

        /// <summary>--maps: the drop-in pack directory, then the built-in MAPnn lumps.</summary>
        private static int ListMaps()
        {
            // Packs are listed before Boot, so this part works even when the main WAD is missing.
            string[] packs = ListMapPacks();
            if (packs.Length != 0)
            {
                Console.WriteLine("custom map packs in " + MapsDirectory + ":");
                for (int i = 0; i < packs.Length; i++)
                {
                    Console.WriteLine("  " + Path.GetFileName(packs[i]));
                }
                Console.WriteLine("  (pick one with -map-pack <name>)");
                Console.WriteLine();
            }
            // Boot also mounts the configured map pack, so its MAPnn lumps are counted together
            // with the built-in ones.
            Boot();
            int count = 0;
            for (int i = 0; i < Wad.ResCount; i++)
            {
                string name = Wad.GetResName(i);
                int number;
                // A name counts only if it is exactly five characters: "MAP" followed by something
                // int.TryParse accepts. MAP01 counts, while MAP1 and MAPINFO do not.
                if (name.StartsWith("MAP", StringComparison.Ordinal) && name.Length == 5 && int.TryParse(name.Substring(3), out number))
                {
                    Console.WriteLine(string.Format("{0} {1,8} bytes", name, Wad.GetResLen(i)));
                    count++;
                }
            }
            Console.WriteLine(count.ToString() + " map(s)");
            // Finding no maps exits with 1.
            return count > 0 ? 0 : 1;
        }

        /// <summary>--sounds: run the sound diagnosis and print its totals. Returns non-zero if any effect
        /// failed or none decoded.</summary>
        private static int CheckSounds()
        {
            Boot();
            int total, failed, looped, peak;
            // Diagnose returns the number of effects that decoded and fills in the other totals.
            int ok = Sound.Diagnose(out total, out failed, out looped, out peak);
            Console.WriteLine(string.Format("sounds: {0} total, {1} ok, {2} failed, {3} looped, peak {4}",
                total, ok, failed, looped, peak));
            // Success needs no failures and at least one effect that decoded.
            return failed == 0 && ok > 0 ? 0 : 1;
        }

        /// <summary>--walls N: enter map N and report which wall ids the map actually uses, with their
        /// sizes and resource names, without rendering anything.</summary>
        private static int Walls(int map)
        {
            Boot();
            // Loads the map as a single-player, non-deathmatch game so the world arrays are
            // filled. Init, Reset and Start run in that order.
            Game.Game.Map = map;
            Game.Game.TwoPl = false;
            Game.Game.Dm = false;
            Game.Game.Init();
            Player.Reset();
            Game.Game.Start();
            // Per-id tallies for the three layer arrays FldB, Fld and FldF, indexed by wall id 0
            // to 255.
            int[] useB = new int[256];
            int[] useT = new int[256];
            int[] useF = new int[256];
            for (int i = 0; i < World.FldB.Length; i++) useB[World.FldB[i]]++;
            for (int i = 0; i < World.Fld.Length; i++) useT[World.Fld[i]]++;
            for (int i = 0; i < World.FldF.Length; i++) useF[World.FldF[i]]++;
            for (int w = 0; w < 256; w++)
            {
                // Ids that appear in none of the three layers are not printed.
                if (useB[w] + useT[w] + useF[w] == 0) continue;
                // When WalP has no picture for the id, its WalWater value is printed instead of a
                // size.
                string dims = World.WalP[w] != null ? World.WalP[w].W.ToString() + "x" + World.WalP[w].H.ToString()
                                                    : "water " + World.WalWater[w].ToString();
                // A negative WalH means no resource name. Otherwise only the low 15 bits are used
                // as the resource index, so 32768 + 12 gives resource 12.
                string res = World.WalH[w] >= 0 ? Wad.GetResName(World.WalH[w] & 32767) : "";
                Console.WriteLine(string.Format("{0,3} b={1,-6} t={2,-6} f={3,-6} {4,-10} {5}",
                    w, useB[w], useT[w], useF[w], dims, res));
            }
            return 0;
        }

        public static void WriteBmp(string path, int w, int h)
        {
            // BMP rows are padded to a multiple of 4 bytes. At w = 320 the stride is 960, already
            // aligned, while w = 3 gives 9 bytes rounded up to 12.
            int stride = (w * 3 + 3) & ~3;
            int payload = stride * h;
            using (FileStream fs = File.Create(path))
            using (BinaryWriter bw = new BinaryWriter(fs))
            {
                bw.Write((byte)'B'); bw.Write((byte)'M');
                // The file size field is the 54-byte header (a 14-byte file header plus a 40-byte
                // info header) plus the pixel data.
                bw.Write(54 + payload);
                bw.Write(0);
                bw.Write(54);
                bw.Write(40);
                bw.Write(w);
                // A positive height means rows are stored bottom-up, which is why the loop below
                // starts at y = h - 1.
                bw.Write(h);
                bw.Write((short)1);
                bw.Write((short)24);
                // Compression 0 means uncompressed RGB. The payload size follows.
                bw.Write(0);
                bw.Write(payload);
                // Horizontal and vertical resolution in pixels per metre, about 72 DPI. The two
                // zeros after them mean no colour table and no count of important colours.
                bw.Write(2835);
                bw.Write(2835);
                bw.Write(0);
                bw.Write(0);
                // Reads Vga.Buffer as w bytes per row of palette indices, so it must have been set
                // up at this width.
                byte[] screen = Vga.Buffer;
                // The row buffer is allocated once and only its first w * 3 bytes are written, so
                // the padding bytes stay zero.
                byte[] row = new byte[stride];
                for (int y = h - 1; y >= 0; y--)
                {
                    int x = 0;
                    for (int i = 0; i < w; i++)
                    {
                        int idx = screen[y * w + i];
                        // BMP pixels are stored blue, green, red. Each palette component is
                        // multiplied by 4 and capped at 255: 63 becomes 252, and 64 or more
                        // becomes 255.
                        row[x++] = (byte)Math.Min(255, Palette.Std[idx * 3 + 2] * 4);
                        row[x++] = (byte)Math.Min(255, Palette.Std[idx * 3 + 1] * 4);
                        row[x++] = (byte)Math.Min(255, Palette.Std[idx * 3 + 0] * 4);
                    }
                    bw.Write(row, 0, stride);
                }
            }
        }
    }
}
