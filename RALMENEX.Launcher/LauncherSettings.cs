using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using RALMENEX.Shared;

namespace RALMENEX.Launcher
{
    /// <summary>
    /// What the page lets the player choose, kept in launcher.cfg under the data directory as
    /// key=value lines: the same text Encode sends to the page and Decode reads back from it.
    /// </summary>
    internal sealed class LauncherSettings
    {
        public string Theme = "dark";
        public string GamePath = "";
        public string Master = "";
        /// <summary>The main data file; empty is the first of DataSets.Files.</summary>
        public string Data = "";
        public string MapPack = "";
        public List<string> Mods = new List<string>();
        /// <summary>The start level; 0 leaves it to the game.</summary>
        public int Warp;
        /// <summary>A session picked from the server list: host:port, and the relay session id
        /// for a relayed row. Empty starts a game of one's own.</summary>
        public string Join = "";
        public string RelaySession = "";

        public static string DataDirectory { get { return PortablePaths.GetDataDirectory(); } }

        public static string ModsDirectory { get { return Path.Combine(PortablePaths.GetExeDirectory(), "Data", "Mods"); } }

        private static string FilePath { get { return Path.Combine(DataDirectory, "launcher.cfg"); } }

        public static LauncherSettings Load()
        {
            LauncherSettings settings = new LauncherSettings();
            try
            {
                if (File.Exists(FilePath)) settings.Decode(File.ReadAllText(FilePath, Encoding.UTF8));
            }
            catch
            {
                // An unreadable file leaves the defaults.
            }
            return settings;
        }

        public void Save()
        {
            try
            {
                File.WriteAllText(FilePath, Encode(), new UTF8Encoding(false));
            }
            catch
            {
                // Settings that cannot be written are kept for this run only.
            }
        }

        public string Encode()
        {
            StringBuilder text = new StringBuilder();
            text.Append("theme=").Append(Theme).Append('\n');
            text.Append("game=").Append(GamePath).Append('\n');
            text.Append("master=").Append(Master).Append('\n');
            text.Append("data=").Append(Data).Append('\n');
            text.Append("pack=").Append(MapPack).Append('\n');
            text.Append("mods=").Append(string.Join("\t", Mods.ToArray())).Append('\n');
            text.Append("warp=").Append(Warp).Append('\n');
            text.Append("join=").Append(Join).Append('\n');
            text.Append("relay=").Append(RelaySession).Append('\n');
            return text.ToString();
        }

        /// <summary>
        /// Takes the keys the payload names. A payload with no key=value line, such as the bare
        /// pack name of the pack verb, leaves the settings alone. The join fields belong to one
        /// launch, so a payload of settings without them clears them.
        /// </summary>
        public void Decode(string payload)
        {
            if (string.IsNullOrEmpty(payload) || payload.IndexOf('=') < 0) return;
            Join = "";
            RelaySession = "";
            foreach (string line in payload.Split('\n'))
            {
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string value = line.Substring(eq + 1).Trim();
                switch (line.Substring(0, eq).Trim().ToLowerInvariant())
                {
                    case "theme": Theme = value == "light" ? "light" : "dark"; break;
                    case "game": if (value.Length > 0) GamePath = value; break;
                    case "master": Master = value; break;
                    case "data": Data = value; break;
                    case "pack": MapPack = value; break;
                    case "mods":
                        Mods = new List<string>();
                        foreach (string mod in value.Split('\t'))
                            if (mod.Trim().Length > 0) Mods.Add(mod.Trim());
                        break;
                    case "warp": int.TryParse(value, out Warp); break;
                    case "join": Join = value; break;
                    case "relay": RelaySession = value; break;
                }
            }
        }

        /// <summary>
        /// The game's command line, with only options its parser knows. The display form names the
        /// mods as the page shows them; the real one gives their paths from the game's folder,
        /// where the launch starts it.
        /// </summary>
        public string BuildArguments(bool display)
        {
            List<string> args = new List<string>();
            if (Data.Length > 0 && !string.Equals(Data, DataSets.Files[0], StringComparison.OrdinalIgnoreCase))
                args.Add("-data " + Quote(Data));
            if (MapPack.Length > 0) args.Add("-map-pack " + Quote(MapPack));
            if (Mods.Count > 0)
            {
                StringBuilder files = new StringBuilder("-file");
                foreach (string mod in Mods)
                    files.Append(' ').Append(Quote(display ? mod : Path.Combine("Data", "Mods", mod)));
                args.Add(files.ToString());
            }
            if (Warp > 0) args.Add("-warp " + Warp);
            int colon = Join.LastIndexOf(':');
            if (colon > 0)
            {
                args.Add("-net join -address " + Quote(Join.Substring(0, colon)) + " -port " + Quote(Join.Substring(colon + 1)));
                if (RelaySession.Length > 0 && Master.Length > 0)
                    args.Add("-master " + Quote(Master) + " -relay-session " + Quote(RelaySession));
            }
            return string.Join(" ", args.ToArray());
        }

        private static string Quote(string value)
        {
            return value.IndexOfAny(new char[] { ' ', '\t' }) >= 0 ? "\"" + value + "\"" : value;
        }

        /// <summary>
        /// The files the game would load with these settings: the main data file, the map pack
        /// and the chosen mods.
        /// </summary>
        public List<DataManifest.Entry> BuildManifest()
        {
            List<DataManifest.Entry> entries = new List<DataManifest.Entry>();
            string game = !string.IsNullOrEmpty(GamePath) && File.Exists(GamePath) ? GamePath : FindGame();
            if (game == null) return entries;
            string data = Path.Combine(Path.GetDirectoryName(game), "Data");
            List<string> files = new List<string>();
            files.Add(DataSets.Resolve(data, Data));
            if (MapPack.Length > 0) files.Add(PackPath(data, MapPack));
            foreach (string mod in Mods) files.Add(Path.Combine(data, "Mods", mod));
            foreach (string file in files)
            {
                DataManifest.Entry entry = DataManifest.HashFile(file);
                if (entry != null) entries.Add(entry);
            }
            return entries;
        }

        /// <summary>ralmenex.exe beside the launcher, or null.</summary>
        public static string FindGame()
        {
            string path = Path.Combine(PortablePaths.GetExeDirectory(), "ralmenex.exe");
            return File.Exists(path) ? path : null;
        }

        /// <summary>The *.wad names in the game's Data/Maps, sorted.</summary>
        public static string[] FindMapPacks(string gamePath)
        {
            return ListNames(Path.Combine(Path.GetDirectoryName(gamePath), "Data", "Maps"), "*.wad");
        }

        /// <summary>The files in the game's Data/Mods, sorted.</summary>
        public static string[] FindMods(string gamePath)
        {
            return ListNames(Path.Combine(Path.GetDirectoryName(gamePath), "Data", "Mods"), "*");
        }

        private static string[] ListNames(string directory, string pattern)
        {
            try
            {
                if (!Directory.Exists(directory)) return new string[0];
                string[] names = Directory.GetFiles(directory, pattern);
                for (int i = 0; i < names.Length; i++) names[i] = Path.GetFileName(names[i]);
                Array.Sort(names, StringComparer.OrdinalIgnoreCase);
                return names;
            }
            catch
            {
                return new string[0];
            }
        }

        private static string PackPath(string dataDirectory, string pack)
        {
            return Path.Combine(dataDirectory, "Maps", pack.EndsWith(".wad", StringComparison.OrdinalIgnoreCase) ? pack : pack + ".wad");
        }

        /// <summary>
        /// The MAPnn maps of the chosen pack, else of the main data file; 0 when neither can be
        /// read.
        /// </summary>
        public static int CountLevels(string gamePath, string mapPack)
        {
            string data = Path.Combine(Path.GetDirectoryName(gamePath), "Data");
            string wad = !string.IsNullOrEmpty(mapPack) ? PackPath(data, mapPack) : DataSets.Resolve(data, "");
            try
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(wad)))
                {
                    string kind = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    if (kind != "IWAD" && kind != "PWAD") return 0;
                    int count = reader.ReadInt32();
                    reader.BaseStream.Position = reader.ReadInt32();
                    int levels = 0;
                    for (int i = 0; i < count; i++)
                    {
                        reader.ReadBytes(8);
                        string name = Encoding.ASCII.GetString(reader.ReadBytes(8)).TrimEnd('\0');
                        int number;
                        if (name.Length == 5 && name.StartsWith("MAP") && int.TryParse(name.Substring(3), out number)) levels++;
                    }
                    return levels;
                }
            }
            catch
            {
                return 0;
            }
        }
    }
}
