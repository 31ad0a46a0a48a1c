using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using RALMENEX.Game;
using RALMENEX.Win32;
using AudioSystem = RALMENEX.Audio.Audio;

namespace RALMENEX.Engine
{
    // The config system:
    //
    //   1. built-in defaults,
    //   2. `default.cfg` (next to the exe or in `Data/`),
    //   3. the command line, which wins over the file.
    //
    // The file format is `key=value` with `;` comments. Keys nothing reads are
    // simply ignored as unknown.
    //
    // The table is built once: each knob is one entry carrying the option name
    // on the command line, the key name in the file, its kind and a setter.
    // Parsing walks that table, which keeps the command line and the file in
    // step.
    public static class Config
    {
        public static string CfgFile = "default.cfg";

        public static bool ScreenshotEnabled;
        public static bool Fullscreen;
        public static bool Sky = true;
        public static bool NoMonsters = true;
        public static bool Cheat;
        public static int  Gamma;
        public static int  Warp;
        public static string MainWad = "";

        public static int  Width = 640;
        public static int  Height = 400;
        public static int  Scale = 2;
        // How the frame is stretched onto the window: "near" (nearest-neighbour),
        // "pixel" (the biggest whole-number zoom that fits) or "smooth".
        public static string Stretch = "near";
        // The map pack asked for with -map-pack / map_pack.
        public static string MapPack = "";

        // Net

        public static NetSettings Net = new NetSettings();

        public static string WadAuditCandidate = "";

        public sealed class NetSettings
        {
            /// <summary>
            /// Set by -net with any value; only "host" makes this side the host.
            /// </summary>
            public bool Enabled;
            public bool Host;                   // -net host
            public string Address = "127.0.0.1"; // -address <host> - the server to join
            public int Port = 5041;
            public string Password = "";        // match password - both sides must agree
            public int Map = 1;                 // -map - the map the host starts with
            public bool Deathmatch;              // -deathmatch
            public string Master = "";          // -master
            /// <summary>-relay-session <session> - the relay room to join.</summary>
            public string RelaySession = "";
            public bool Relay;                   // -relay
        }

        /// <summary>
        /// Any value other than "pixel" or "smooth", including one assigned without
        /// NormalizeStretch, maps to Nearest.
        /// </summary>
        public static Win32Window.StretchMode StretchMode
        {
            get
            {
                switch (Stretch)
                {
                    case "pixel":  return Win32Window.StretchMode.PixelPerfect;
                    case "smooth": return Win32Window.StretchMode.Smooth;
                    default:       return Win32Window.StretchMode.Nearest;
                }
            }
        }

        /// <summary>The display name of a stretch mode.</summary>
        public static string StretchName(int mode)
        {
            // Takes an int so a cast enum value can be passed. Anything unknown reads "nearest".
            switch (mode)
            {
                case (int)Win32Window.StretchMode.PixelPerfect: return "pixel perfect";
                case (int)Win32Window.StretchMode.Smooth:       return "smooth";
                default:                                        return "nearest";
            }
        }

        /// <summary>
        /// Reads a user's idea of a mode into one of the config file's spellings,
        /// so whatever they type survives the save/reload round trip. Unknown
        /// reads as "near", the default.
        /// </summary>
        public static string NormalizeStretch(string value)
        {
            if (string.IsNullOrEmpty(value)) return "near";
            // Spaces, '-' and '_' are dropped first. "Pixel Perfect" becomes "pixelperfect" and so
            // "pixel"; "Bi_Linear" becomes "bilinear" and so "smooth".
            string v = value.Trim().ToLowerInvariant().Replace(" ", "").Replace("-", "").Replace("_", "");
            if (v.StartsWith("pixel", StringComparison.Ordinal) || v == "perfect" || v == "integer") return "pixel";
            if (v.StartsWith("smooth", StringComparison.Ordinal) || v == "linear" || v == "bilinear") return "smooth";
            return "near";
        }

        // Extra wads given on the command line after -file.
        static readonly List<string> extraWads = new List<string>();
        /// <summary>
        /// Returns the list itself, so wads added later by -file show up here.
        /// </summary>
        public static IList<string> ExtraWads { get { return extraWads; } }

        // The table.
        enum Kind { None, Byte, Word, DWord, String, SwitchOn, SwitchOff, Files, Key }

        sealed class Entry
        {
            public string Arg;              // command-line name, without the dash
            public string Cfg;              // key name in the file, when it has one
            public Kind Kind;
            public Action<string> SetNumber;
            public Action<string> SetSwitch;
            public Action<string> SetString;
            public Action<string> SetKey;
            public Action<bool> SetBool;    // the same knob as a flag, for `key=on`
            public string Binding;          // pl1_fire ...
            public bool Done;
        }

        static readonly List<Entry> table = new List<Entry>();

        static Config()
        {
            // Order matters: lookups return the first entry with a matching name, and each
            // switch's on/off pair must stay adjacent for MarkPair.
            AddFiles("file");

            // -- switches -----------------------------------------------------
            AddSwitch("cheat",   null, v => Cheat = v);
            AddSwitch("vga",     "screenshot", v => ScreenshotEnabled = v);
            AddNumber("sndvol",  "sound_volume", v => Sound.SndVol = v);
            AddSwitch("nosound", null,  v => AudioSystem.Disabled = v);
            AddNumber("musvol",  "music_volume", v => Music.MusVol = v);
            AddSwitch("fullscr", "fullscreen", v => Fullscreen = v);
            // The opposite of -fullscr. Whichever of the two comes later on the command line wins,
            // and either keeps the file's fullscreen key from overruling it.
            AddSwitch("window",  null,  v => { Fullscreen = !v; FindCfg("fullscreen").Done = true; });
            AddSwitch(null,      "sky", v => Sky = v);
            // Inverted: -mon clears NoMonsters. There is no file key for it.
            AddSwitch("mon",     null,  v => NoMonsters = !v);        // -mon = the monsters are on
            AddNumber("gamma",   "gamma", v => Gamma = v);
            AddString("data",    "main_wad", v => MainWad = v);
            AddNumber("warp",    null, v => Warp = v);

            // Resolution.
            AddNumber("width",  "screen_width", v => Width = v);
            AddNumber("height", "screen_height", v => Height = v);
            // A scale from either the command line or the file turns off the automatic fit in
            // Normalize.
            AddNumber("scale",  "window_scale", v => { Scale = v; ScaleExplicit = true; });
            AddString("stretch", "stretch", v => Stretch = NormalizeStretch(v));

            // Which map pack is loaded.
            AddString("map-pack", "map_pack", v => MapPack = v);

            AddSwitch(null, "music_random", v => Game.Game.MusicRandom = v);
            AddNumber(null, "music_time",   v => Game.Game.MusicTime = v);
            AddNumber(null, "music_fade",   v => Game.Game.MusicFade = v);

            // Keys are read into a holding place and assigned in ApplyBindings()
            // once it is known which preset was asked for on the command line.
            AddKey("pl1_left",  "pl1_left",  "pl1_left");
            AddKey("pl1_right", "pl1_right", "pl1_right");
            AddKey("pl1_up",    "pl1_up",    "pl1_up");
            AddKey("pl1_down",  "pl1_down",  "pl1_down");
            AddKey("pl1_jump",  "pl1_jump",  "pl1_jump");
            AddKey("pl1_fire",  "pl1_fire",  "pl1_fire");
            AddKey("pl1_next",  "pl1_next",  "pl1_next");
            AddKey("pl1_prev",  "pl1_prev",  "pl1_prev");
            AddKey("pl1_use",   "pl1_use",   "pl1_use");

            AddKey("pl2_left",  "pl2_left",  "pl2_left");
            AddKey("pl2_right", "pl2_right", "pl2_right");
            AddKey("pl2_up",    "pl2_up",    "pl2_up");
            AddKey("pl2_down",  "pl2_down",  "pl2_down");
            AddKey("pl2_jump",  "pl2_jump",  "pl2_jump");
            AddKey("pl2_fire",  "pl2_fire",  "pl2_fire");
            AddKey("pl2_next",  "pl2_next",  "pl2_next");
            AddKey("pl2_prev",  "pl2_prev",  "pl2_prev");
            AddKey("pl2_use",   "pl2_use",   "pl2_use");

            // 0 until asked for: an explicit 1 or 2 wins over the saved preset;
            // anything else reads as "not asked for".
            AddNumber("layout",       "layout",       v => Controls.RequestedPreset    = Controls.ClampPreset(v));

            // The preset the saved `key=value` pairs belong to.
            AddNumber(null, "layout_saved", v => Controls.SavedPreset = Controls.ClampPreset(v));
            // Load reads CfgFile, so -config only takes effect when ParseArgs runs before Load.
            AddString("config", null, v => CfgFile = v);

            // -- netgame -------------------------------------------------------
            AddString("net", null, v => { Net.Enabled = true; Net.Host = v == "host"; });
            AddString("address", null, v => Net.Address = v);
            // A port that does not parse becomes 0.
            AddNumber("port", null, v => Net.Port = v);
            AddString("password", null, v => Net.Password = v);
            AddNumber("map", null, v => Net.Map = v);
            AddString("master",        null, v => Net.Master = v);
            AddString("relay-session", null, v => Net.RelaySession = v);
            AddSwitch("relay", null, v => Net.Relay = v);
            AddSwitch("deathmatch", null, v => Net.Deathmatch = v);
        }

        static void AddFiles(string arg) { table.Add(new Entry { Arg = arg, Kind = Kind.Files }); }

        static void AddSwitch(string arg, string cfg, Action<bool> apply)
        {
            // The off entry has no names, so lookups never return it; it sits right after its on
            // entry for MarkPair. Both carry SetBool, so `key=off` works through the on entry that
            // FindCfg finds.
            table.Add(new Entry { Arg = arg, Cfg = cfg, Kind = Kind.SwitchOn,
                                  SetSwitch = v => apply(true), SetBool = apply });
            table.Add(new Entry { Kind = Kind.SwitchOff,
                                  SetSwitch = v => apply(false), SetBool = apply });
        }

        static void AddNumber(string arg, string cfg, Action<int> apply)
        {
            // Word and DWord differ only in whether there is a file key; both go through
            // SetNumber. Values beyond int range keep only their low 32 bits in the cast.
            table.Add(new Entry { Arg = arg, Cfg = cfg, Kind = cfg != null ? Kind.Word : Kind.DWord,
                                  SetNumber = v => apply((int)ParseNumber(v)) });
        }

        static void AddString(string arg, string cfg, Action<string> apply)
        {
            table.Add(new Entry { Arg = arg, Cfg = cfg, Kind = Kind.String, SetString = apply });
        }

        // Keys go through a holding place: a saved preset must not overrule the one
        // asked for on the command line. ApplyBindings() assigns what survives.
        static void AddKey(string arg, string cfg, string binding)
        {
            // KeyByName gives 0 for an unknown name. That value is dropped and the preset's key
            // stays.
            table.Add(new Entry { Arg = arg, Cfg = cfg, Kind = Kind.Key, Binding = binding,
                                  SetKey = v => { int k = KeyByName(v); if (k != 0)
                                                  {
                                                      if (parsingSaved) SavedKeys[binding] = k;
                                                      else PendingKeys[binding] = k;
                                                  } } });
        }

        // `pl1_x=` keys collected from the base file, waiting for a decision.
        static readonly Dictionary<string, int> PendingKeys = new Dictionary<string, int>();

        // The `key=value` pairs saved on a previous run. They are only honoured
        // when no other layout than the one that wrote them is requested.
        static readonly Dictionary<string, int> SavedKeys = new Dictionary<string, int>();
        static bool parsingSaved;

        /// <summary>
        /// Call after ParseArgs and Load, since it uses the keys and presets they collected. The
        /// preset goes in first, then base-file and command-line keys, then saved keys, each
        /// overwriting the one before.
        /// </summary>
        public static void ApplyBindings()
        {
            int requested = Controls.RequestedPreset;
            // Command-line -layout first, then the saved file's layout_saved, then the default.
            // For example, no -layout with layout_saved=2 gives 2.
            int preset = requested != 0 ? requested
                         : Controls.SavedPreset != 0 ? Controls.SavedPreset : Controls.DefaultPreset;
            Controls.Apply(preset);

            // False when another layout than the saved one is asked for, e.g. -layout 1 over
            // layout_saved=2. It is also false when -layout is given and there is no layout_saved
            // line (SavedPreset 0).
            bool savedApply = Controls.SavedKeysApply(requested, Controls.SavedPreset);

            int changed = 0;
            // Keys from the base file and the command line apply whatever the preset.
            foreach (KeyValuePair<string, int> k in PendingKeys) { AssignBinding(k.Key, k.Value); changed++; }
            if (savedApply)
            {
                foreach (KeyValuePair<string, int> k in SavedKeys) { AssignBinding(k.Key, k.Value); changed++; }
            }
            else if (SavedKeys.Count > 0)
            {
                // Tell why the saved keys are not used when another preset was asked for.
                Log.Info("controls: ignoring " + SavedKeys.Count + " saved key(s) from layout " +
                         Controls.PresetName(Controls.SavedPreset) + ", layout " +
                         Controls.PresetName(preset) + " was requested");
            }

            if (changed > 0) Log.Info("config: " + changed + " key binding(s) from " + CfgFile);
            Log.Info("controls: layout " + Controls.PresetName(Controls.MatchPreset()) +
                     " (base " + Controls.PresetName(Controls.BasePreset) + ")");
        }

        static void AssignBinding(string name, int k)
        {
            // Names come from AddKey and all begin "pl1_" or "pl2_". The four-character prefix is
            // cut to leave the action, and anything not "pl2_" goes to player 1.
            Controls.Set(name.StartsWith("pl2_", StringComparison.Ordinal) ? Game.Game.Pl2 : Game.Game.Pl1,
                         name.Substring(4), k);
        }

        /// <summary>
        /// Where the F2 editor keeps the user's controls - `Storage/` under the
        /// base directory - overriding `default.cfg` on the next start.
        /// </summary>
        public static string UserCfgPath
        {
            // When CfgFile is a rooted path, Path.Combine returns it unchanged, so the saved file
            // and the base file are one file. Load checks for that.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Storage", CfgFile); }
        }

        /// <summary>
        /// Writes the current bindings and layout to <see cref="UserCfgPath"/>.
        /// Returns false when the file could not be written - the caller keeps the
        /// keys for this run regardless.
        /// </summary>
        public static bool SaveControls()
        {
            try
            {
                StringBuilder b = new StringBuilder();
                b.AppendLine("; DRARIMEX.DOOM 2D - controls saved from the F2 overlay (Keys tab).");
                b.AppendLine("; Delete this file to go back to the layout preset.");
                b.AppendLine("; layout_saved is the preset these keys were built on: asking for");
                b.AppendLine("; another one with -layout ignores them instead of mixing layouts.");
                // Stamped with the layout the keys were actually built on, so moving
                // to another one cannot mix the new layout's keys with these.
                b.AppendLine("layout_saved=" + Controls.BasePreset);
                // Every action is written for both players, so a saved file that applies sets all
                // 18 bindings.
                for (int i = 0; i < Controls.Actions.Length; i++)
                {
                    string a = Controls.Actions[i];
                    b.AppendLine("pl1_" + a + "=" + Controls.KeyName(Controls.Get(Game.Game.Pl1, a)));
                    b.AppendLine("pl2_" + a + "=" + Controls.KeyName(Controls.Get(Game.Game.Pl2, a)));
                }
                string path = UserCfgPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // A failure here or in creating the folder is caught below and returns false.
                File.WriteAllText(path, b.ToString(), Encoding.ASCII);
                return true;
            }
            catch (Exception e)
            {
                Log.Info("controls: could not save " + UserCfgPath + " (" + e.Message + ")");
                return false;
            }
        }

        /// <summary>
        /// Decimal, or hex after "0x": "0x1F" gives 31. Null, empty, unparsable or beyond long's
        /// range gives 0 rather than throwing.
        /// </summary>
        static long ParseNumber(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length == 0) return 0;
            try
            {
                if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    return Convert.ToInt64(s.Substring(2), 16);
                return long.Parse(s);
            }
            catch { return 0; }
        }

        // Command line.

        public static void ParseArgs(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a.Length == 0) continue;
                // One leading '/' or '-' is stripped, so -cheat, /cheat and cheat all match, in
                // any case.
                if (a[0] == '/' || a[0] == '-') a = a.Substring(1);

                Entry e = FindArg(a);
                // Only the unknown word itself is skipped. A value after it is then read as an
                // argument of its own.
                if (e == null) continue;

                switch (e.Kind)
                {
                    case Kind.SwitchOn:
                    case Kind.SwitchOff:
                        e.SetSwitch(null);
                        MarkPair(e);
                        break;

                    // -file stops at the first word IsOption takes for an option. The entry has no
                    // file key, so extra wads come only from the command line.
                    case Kind.Files:
                        // `-file` takes every following argument that is not another
                        // flag.
                        while (i + 1 < args.Length && !IsOption(args[i + 1]))
                            extraWads.Add(args[++i]);
                        break;

                    default:
                        // A value option at the very end has no value and changes nothing.
                        if (i + 1 < args.Length) ApplyValue(e, args[++i]);
                        break;
                }

                // Done blocks both files for this option, so a command-line value is not
                // overwritten by either. A value option given last with no value after it is
                // marked done all the same.
                e.Done = true;
            }
        }

        // A word with a second '/' is a full path of this system (under Mono on Linux), not the
        // Windows /name form, so it is a value.
        static bool IsOption(string s) { return s.Length > 0 && ((s[0] == '/' && s.IndexOf('/', 1) < 0) || s[0] == '-'); }

        static Entry FindArg(string name)
        {
            for (int i = 0; i < table.Count; i++)
                if (table[i].Arg != null && string.Equals(table[i].Arg, name, StringComparison.OrdinalIgnoreCase))
                    return table[i];
            return null;
        }

        // A switch is stored as an on/off pair of entries: when one of a pair is
        // given on the command line, the other is settled too.
        static void MarkPair(Entry e)
        {
            // Both neighbours are checked because the entry given may be either half of its pair.
            int ix = table.IndexOf(e);
            if (ix > 0     && table[ix - 1].Kind != e.Kind && table[ix - 1].SetSwitch != null) table[ix - 1].Done = true;
            if (ix + 1 < table.Count && table[ix + 1].Kind != e.Kind && table[ix + 1].SetSwitch != null) table[ix + 1].Done = true;
        }

        static void ApplyValue(Entry e, string value)
        {
            switch (e.Kind)
            {
                case Kind.String: e.SetString(value); break;
                case Kind.Key:    e.SetKey(value); break;
                default:          e.SetNumber(value); break;
            }
        }

        // default.cfg.

        public static void Load()
        {
            string path = FindCfg();
            // Without a base file the defaults stand, and only the saved file, if any, is read.
            if (path != null) ParseFile(path, false);
            else Console.Error.WriteLine("default.cfg не найден");

            // The saved controls win over the base file. When the base config is
            // that same file, it is not read twice.
            string saved = UserCfgPath;
            // The saved controls are read second so their values overwrite the base file's.
            if (File.Exists(saved) && (path == null || !SamePath(path, saved)))
                ParseFile(saved, true);
        }

        static bool SamePath(string a, string b)
        {
            try
            {
                // A path that cannot be resolved counts as different, so that file is read.
                return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
                                     StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        static void ParseFile(string path, bool saved)
        {
            // While this is set, keys go to SavedKeys instead of PendingKeys. The finally clears
            // it even when reading throws, but the exception still leaves Load.
            parsingSaved = saved;
            try
            {
                // The file is read as Windows-1251. The ASCII that SaveControls writes reads back
                // unchanged.
                foreach (string raw in File.ReadAllLines(path, Encoding.GetEncoding(1251)))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == ';' || line.StartsWith(";;")) continue;

                    int eq = line.IndexOf('=');
                    // A line with no '=' or an empty key name is skipped.
                    if (eq <= 0) continue;

                    string key = line.Substring(0, eq).Trim();
                    string value = line.Substring(eq + 1).Trim();
                    // An empty value never clears a setting; `key=` is skipped.
                    if (value.Length == 0) continue;

                    Entry e = FindCfg(key);
                    // Entries given on the command line are skipped here. Reading a file never
                    // sets Done, so a later file overwrites an earlier one, which is how the saved
                    // file wins over the base file.
                    if (e == null || e.Done) continue;

                    if (e.Kind == Kind.SwitchOn || e.Kind == Kind.SwitchOff)
                    {
                        // Switches take on or off in any case, or else a number where non-zero is
                        // on. Text that does not parse, such as "yes", reads as 0 and so off.
                        if (string.Equals(value, "on", StringComparison.OrdinalIgnoreCase)) e.SetBool(true);
                        else if (string.Equals(value, "off", StringComparison.OrdinalIgnoreCase)) e.SetBool(false);
                        else e.SetBool(ParseNumber(value) != 0);
                    }
                    else
                        ApplyValue(e, value);
                }
            }
            finally { parsingSaved = false; }
        }

        // Normalisation: the window only has a shape once everything else has
        // spoken. An explicit `-scale` is taken at its word; otherwise the scale
        // is the largest whole multiple of SCRW x SCRH that the requested extent
        // allows.
        public static bool ScaleExplicit;

        /// <summary>
        /// Call after ParseArgs and Load. An explicit scale returns untouched, even outside 0..6.
        /// Otherwise, if the width fits 3 whole screens and the height 2, Scale is 2, held within
        /// 1..6.
        /// </summary>
        public static void Normalize()
        {
            if (ScaleExplicit)
            {
                return;
            }
            if (Width > 0 && Height > 0)
            {
                int byWidth = Width / Vga.SCRW, byHeight = Height / Vga.SCRH;
                int s = Math.Min(byWidth, byHeight);
                Scale = s < 1 ? 1 : s > 6 ? 6 : s;
            }
            // This is reached with a zero or negative size: the current Scale is kept but held
            // within 0..6.
            if (Scale < 0) Scale = 0;
            if (Scale > 6) Scale = 6;
        }

        static Entry FindCfg(string name)
        {
            for (int i = 0; i < table.Count; i++)
                if (table[i].Cfg != null && string.Equals(table[i].Cfg, name, StringComparison.OrdinalIgnoreCase))
                    return table[i];
            return null;
        }

        /// <summary>
        /// The config file beside the executable, then in `Data/`, then relative
        /// to the working directory.
        /// </summary>
        static string FindCfg()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] tried = new string[] { Path.Combine(baseDir, CfgFile),
                                            Path.Combine(baseDir, "Data", CfgFile),
                                            CfgFile };
            // The first existing path wins. The last one is relative to the working directory, not
            // the executable.
            foreach (string p in tried) if (File.Exists(p)) return p;
            return null;
        }

        // Key names.

        /// <summary>
        /// A key name (`f2`, `space`, `page up`, `[1]`, `kp 5`, `left shift`,
        /// `up`, `down`, `left`, `right` ...) or a single character. 0 when unknown.
        /// </summary>
        public static int KeyByName(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            string n = name.Trim().ToLowerInvariant();
            // Single characters are taken after lowercasing, so "A" gives 97, the same as "a".
            if (n.Length == 1) return n[0];

            if (n.Length == 3 && n[0] == '[' && n[2] == ']')
            {
                switch (n[1])
                {
                    case '0': case '1': case '2': case '3': case '4':
                    case '5': case '6': case '7': case '8': case '9':
                        // "[0]".."[9]" give 256..265, the same symbols as "kp 0".."kp 9".
                        return Kbd.SDLK_KP0 + (n[1] - '0');
                    case '.': return Kbd.SDLK_KP_PERIOD;
                    case '/': return Kbd.SDLK_KP_DIVIDE;
                    case '*': return Kbd.SDLK_KP_MULTIPLY;
                    case '-': return Kbd.SDLK_KP_MINUS;
                    case '+': return Kbd.SDLK_KP_PLUS;
                }
            }

            switch (n)
            {
                case "space":     return Kbd.SDLK_SPACE;
                case "enter":
                case "return":    return Kbd.SDLK_RETURN;
                case "escape":    return Kbd.SDLK_ESCAPE;
                case "tab":       return Kbd.SDLK_TAB;
                case "backspace": return Kbd.SDLK_BACKSPACE;
                case "delete":    return Kbd.SDLK_DELETE;

                case "insert":    return Kbd.SDLK_INSERT;
                case "home":      return Kbd.SDLK_HOME;
                case "end":       return Kbd.SDLK_END;
                case "page up":   return Kbd.SDLK_PAGEUP;
                case "page down": return Kbd.SDLK_PAGEDOWN;
                case "up":        return Kbd.SDLK_UP;
                case "down":      return Kbd.SDLK_DOWN;
                case "left":      return Kbd.SDLK_LEFT;
                case "right":     return Kbd.SDLK_RIGHT;

                case "numlock":   return Kbd.SDLK_NUMLOCK;
                case "caps lock": return Kbd.SDLK_CAPSLOCK;
                case "scroll lock": return Kbd.SDLK_SCROLLOCK;
                case "right shift": return Kbd.SDLK_RSHIFT;
                case "left shift":  return Kbd.SDLK_LSHIFT;
                case "right ctrl":  return Kbd.SDLK_RCTRL;
                case "left ctrl":   return Kbd.SDLK_LCTRL;
                case "right alt":   return Kbd.SDLK_RALT;
                case "left alt":    return Kbd.SDLK_LALT;

                case "kp enter":  return Kbd.SDLK_KP_ENTER;
                case "kp equals": return Kbd.SDLK_KP_EQUALS;
                case "kp .":      return Kbd.SDLK_KP_PERIOD;
                case "kp /":      return Kbd.SDLK_KP_DIVIDE;
                case "kp *":      return Kbd.SDLK_KP_MULTIPLY;
                case "kp -":      return Kbd.SDLK_KP_MINUS;
                case "kp +":      return Kbd.SDLK_KP_PLUS;

                default:
                    if (n.StartsWith("kp ") && n.Length == 4 && char.IsDigit(n[3]))
                        return Kbd.SDLK_KP0 + (n[3] - '0');
                    if (n.Length == 3 && n[0] == 'f' && char.IsDigit(n[1])) // f1 .. f15
                    {
                        // "f10".."f15" give 291..296. Other three-character f-names fall through
                        // to 0.
                        int fn = (n[1] - '0') * 10 + (n[2] - '0');
                        if (fn >= 1 && fn <= 15) return Kbd.SDLK_F1 + fn - 1;
                    }
                    if (n.Length == 2 && n[0] == 'f' && char.IsDigit(n[1]))
                        return Kbd.SDLK_F1 + (n[1] - '1');
                    return 0;
            }
        }
    }

    // Player controls.
    //
    // Two built-in layouts; every binding is read from the players' fields, so
    // the F2 overlay's Keys tab is able to rebind them. The preset tables name
    // their keys in the order of `Actions`, and `Get` / `Set` below map an
    // action onto its field by name, not by index.
    public static class Controls
    {
        /// <summary>
        /// This order fixes the index into every preset table and the order SaveControls writes.
        /// Each preset table needs exactly this many entries or Apply fails.
        /// </summary>
        public static readonly string[] Actions = new string[] { "left", "right", "up", "down", "fire", "jump", "use", "prev", "next" };

        const int P1l = Kbd.SDLK_LEFT, P1r = Kbd.SDLK_RIGHT, P1u = Kbd.SDLK_UP, P1d = Kbd.SDLK_DOWN,
                  P1f = 'z', P1j = 'x', P1p = 'c', P1q = 'q', P1e = 'e';

        const int P2l = 'j', P2r = 'l', P2u = 'i', P2d = 'k',
                  P2f = 'f', P2j = 'g', P2p = 'h', P2q = 'r', P2e = 't';

        // Preset 1: arrows + Z/X/C/Q/E for player 1, J/L/I/K + F/G/H/R/T for
        // player 2. Preset 2: numpad for player 1, letters and digits for player 2.
        static readonly int[] Preset1P1 = new int[] { P1l, P1r, P1u, P1d, P1f, P1j, P1p, P1q, P1e };
        static readonly int[] Preset1P2 = new int[] { P2l, P2r, P2u, P2d, P2f, P2j, P2p, P2q, P2e };

        static readonly int[] Preset2P1 = new int[] { Kbd.SDLK_KP4, Kbd.SDLK_KP6, Kbd.SDLK_KP8, Kbd.SDLK_KP5, Kbd.SDLK_PAGEDOWN, Kbd.SDLK_DELETE, Kbd.SDLK_KP8, Kbd.SDLK_HOME, Kbd.SDLK_END };
        static readonly int[] Preset2P2 = new int[] { 's', 'f', 'e', 'd', 'a', 'q', 'e', '1', '2' };

        /// <summary>The layout used when none is asked for and none was saved.</summary>
        public const int DefaultPreset = 1;
        public const int PresetCount = 2;

        // 0 means "not asked for": the saved preset, else the default - see
        // `Config.ApplyBindings`.
        public static int RequestedPreset;
        public static int SavedPreset;

        /// <summary>Any number that is not a preset becomes 0 - "not asked for".</summary>
        public static int ClampPreset(int preset)
        {
            // Only these two numbers pass. If PresetCount were raised to 3, preset 2 would read as
            // 0.
            return preset == DefaultPreset || preset == PresetCount ? preset : 0;
        }

        public static string PresetName(int preset)
        {
            switch (preset)
            {
                case 1:  return "1 - arrows + Z/X";
                case 2:  return "2 - numpad (1996)";
                default: return "custom";
            }
        }

        public static int BasePreset = DefaultPreset;

        /// <summary>
        /// Applies a layout to both players' tables - what `-layout 1/2` does at
        /// startup and what the F2 overlay does when you pick one. Any other
        /// number applies the default layout, so the table is never left
        /// half-assigned.
        /// </summary>
        public static void Apply(int preset)
        {
            preset = ClampPreset(preset);
            if (preset == 0) preset = DefaultPreset;
            // Every preset other than PresetCount takes the preset-1 tables.
            int[] p1 = preset == PresetCount ? Preset2P1 : Preset1P1;
            int[] p2 = preset == PresetCount ? Preset2P2 : Preset1P2;

            for (int i = 0; i < Actions.Length; i++)
            {
                Set(Game.Game.Pl1, Actions[i], p1[i]);
                Set(Game.Game.Pl2, Actions[i], p2[i]);
            }
            // SaveControls stamps this value, so keys edited after picking a layout still record
            // that layout.
            BasePreset = preset;
        }

        /// <summary>
        /// Which preset the current keys correspond to, or 0 when edited.
        /// </summary>
        public static int MatchPreset()
        {
            // Any key of either player that differs from both tables gives 0, which PresetName
            // shows as "custom".
            if (Matches(Preset1P1, Preset1P2)) return 1;
            if (Matches(Preset2P1, Preset2P2)) return 2;
            return 0;
        }

        static bool Matches(int[] p1, int[] p2)
        {
            for (int i = 0; i < Actions.Length; i++)
            {
                if (Get(Game.Game.Pl1, Actions[i]) != p1[i]) return false;
                if (Get(Game.Game.Pl2, Actions[i]) != p2[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Whether the saved `key=value` pairs should be assigned at all: with
        /// nothing asked for on the command line, or with the same layout asked
        /// for, they stand.
        /// </summary>
        public static bool SavedKeysApply(int requested, int saved)
        {
            // Requested 0 gives true; 2 and 2 give true; 1 and 2 give false; 1 with no saved stamp
            // (0) gives false.
            return requested == 0 || saved == requested;
        }

        /// <summary>
        /// The current key of one action - maps an action name onto its field,
        /// so input and the F2 editor agree on what "fire" is without either
        /// hard-coding an index.
        /// </summary>
        public static int Get(Game.PlayerData p, string action)
        {
            switch (action)
            {
                case "left":  return p.Kl;
                case "right": return p.Kr;
                case "up":    return p.Ku;
                case "down":  return p.Kd;
                case "fire":  return p.Kf;
                case "jump":  return p.Kj;
                case "use":   return p.Kp;
                case "prev":  return p.Kwl;
                case "next":  return p.Kwr;
                // An unknown action gives 0, the same value KeyByName returns for an unknown name.
                default:      return 0;
            }
        }

        public static void Set(Game.PlayerData p, string action, int key)
        {
            // An unknown action changes no field.
            switch (action)
            {
                case "left":  p.Kl  = key; break;
                case "right": p.Kr  = key; break;
                case "up":    p.Ku  = key; break;
                case "down":  p.Kd  = key; break;
                case "fire":  p.Kf  = key; break;
                case "jump":  p.Kj  = key; break;
                case "use":   p.Kp  = key; break;
                case "prev":  p.Kwl = key; break;
                case "next":  p.Kwr = key; break;
            }
        }

        /// <summary>Turns an action's internal name into the label the F2 editor shows.</summary>
        public static string ActionName(string action)
        {
            switch (action)
            {
                case "left":  return "Left";
                case "right": return "Right";
                case "up":    return "Up (aim)";
                case "down":  return "Down (aim)";
                case "fire":  return "Fire";
                case "jump":  return "Jump";
                case "use":   return "Use / switch";
                case "prev":  return "Prev weapon";
                case "next":  return "Next weapon";
                default:      return action;
            }
        }

        /// <summary>A key symbol as the config file knows it - `A`, `space`, `f2`, `kp 5`.</summary>
        public static string KeyName(int sym)
        {
            // Printable ASCII comes back as the character itself. Space needs a name because
            // values are trimmed and an empty value is skipped.
            if (sym > 32 && sym < 127) return ((char)sym).ToString();
            switch (sym)
            {
                case Kbd.SDLK_SPACE: return "space";
                case Kbd.SDLK_RETURN: return "return";
                case Kbd.SDLK_TAB: return "tab";
                case Kbd.SDLK_ESCAPE: return "escape";
                case Kbd.SDLK_BACKSPACE: return "backspace";
                case Kbd.SDLK_DELETE: return "delete";

                case Kbd.SDLK_INSERT: return "insert";
                case Kbd.SDLK_HOME: return "home";
                case Kbd.SDLK_END: return "end";
                case Kbd.SDLK_PAGEUP: return "page up";
                case Kbd.SDLK_PAGEDOWN: return "page down";
                case Kbd.SDLK_UP: return "up";
                case Kbd.SDLK_DOWN: return "down";
                case Kbd.SDLK_LEFT: return "left";
                case Kbd.SDLK_RIGHT: return "right";

                case Kbd.SDLK_NUMLOCK: return "numlock";
                case Kbd.SDLK_CAPSLOCK: return "caps lock";
                case Kbd.SDLK_SCROLLOCK: return "scroll lock";
                case Kbd.SDLK_LSHIFT: return "left shift";
                case Kbd.SDLK_RSHIFT: return "right shift";
                case Kbd.SDLK_LCTRL: return "left ctrl";
                case Kbd.SDLK_RCTRL: return "right ctrl";
                case Kbd.SDLK_LALT: return "left alt";
                case Kbd.SDLK_RALT: return "right alt";

                case Kbd.SDLK_KP_PERIOD: return "kp .";
                case Kbd.SDLK_KP_DIVIDE: return "kp /";
                case Kbd.SDLK_KP_MULTIPLY: return "kp *";
                case Kbd.SDLK_KP_MINUS: return "kp -";
                case Kbd.SDLK_KP_PLUS: return "kp +";
                case Kbd.SDLK_KP_ENTER: return "kp enter";
                case Kbd.SDLK_KP_EQUALS: return "kp equals";
                default:
                    // 256..265 print as "kp 0".."kp 9" and 282..296 as "f1".."f15", which
                    // KeyByName reads back.
                    if (sym >= Kbd.SDLK_KP0 && sym <= Kbd.SDLK_KP9) return "kp " + (sym - Kbd.SDLK_KP0);
                    if (sym >= Kbd.SDLK_F1 && sym <= Kbd.SDLK_F15) return "f" + (sym - Kbd.SDLK_F1 + 1);
                    return sym.ToString();
            }
        }
    }
}
