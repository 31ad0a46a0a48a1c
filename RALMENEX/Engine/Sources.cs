#define TRACE

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using RALMENEX.Audio;
using AudioSystem = RALMENEX.Audio.Audio;
using RALMENEX.Utilities;

namespace RALMENEX.Engine
{
    public static class Log
    {
        private static bool active;

        /// <summary>The directory that holds this run's log files, or null when logging is off.</summary>
        public static string Directory { get; private set; }
        /// <summary>The log file of this run, or null when logging is off.</summary>
        public static string FilePath { get; private set; }

        public static void Start()
        {
            // Start runs at most once while active; the catch clears the flag, so a failed start
            // can be tried again.
            if (active)
                return;
            active = true;

            try
            {
                Directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Storage", "Logs");
                System.IO.Directory.CreateDirectory(Directory);

                // A timestamp down to the millisecond gives each run its own file.
                FilePath = Path.Combine(Directory, "log_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff") + ".log");

                // Clearing the listeners first drops the default listener, so output goes only to
                // the two listeners added below.
                System.Diagnostics.Trace.Listeners.Clear();
                // false sends console output to standard output, not to standard error.
                System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.ConsoleTraceListener(false));
                System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.TextWriterTraceListener(FilePath));
                // Every line is flushed as it is written, so the file keeps everything up to an
                // abrupt exit.
                System.Diagnostics.Trace.AutoFlush = true;
            }
            catch
            {
                Directory = null;
                FilePath = null;
                active = false;
            }
        }

        public static void Info(string message)  { Write("INFO ", message); }
        public static void Warn(string message)  { Write("WARN ", message); }
        public static void Error(string message) { Write("ERROR", message); }

        public static void Error(string message, Exception exception)
        {
            Write("ERROR", message + ": " + Describe(exception));
        }

        /// <summary>A one-line description of an exception, including inner exceptions.</summary>
        public static string Describe(Exception exception)
        {
            if (exception == null)
                return "(no exception)";

            string text = exception.GetType().Name + ": " + exception.Message;
            Exception inner = exception.InnerException;
            // At most three inner exceptions are appended, which keeps the description to a single
            // bounded line.
            for (int depth = 0; inner != null && depth < 3; inner = inner.InnerException, depth++)
                text += " <- " + inner.GetType().Name + ": " + inner.Message;

            return text;
        }

        private static void Write(string level, string message)
        {
            // Logging never throws to its caller; a failing listener only loses the line.
            try
            {
                System.Diagnostics.Trace.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + level + " " + message);
            }
            catch
            {
            }
        }

        public static void Stop()
        {
            try
            {
                // The listeners are flushed and closed before they are removed, so buffered lines
                // reach the file and its handle is released.
                System.Diagnostics.Trace.Flush();
                System.Diagnostics.Trace.Close();
                System.Diagnostics.Trace.Listeners.Clear();
            }
            catch
            {
            }
            active = false;
        }
    }

    /// <summary>
    /// `--modbuild` and `--modunpack`: package a pack directory into a .pk3 without any external
    /// tool, and take one apart for editing.
    ///
    /// The archive is stored uncompressed. A .pk3 is a ZIP, and every ZIP reader accepts stored
    /// entries, so this keeps the format honest while avoiding a deflate dependency.
    /// </summary>
    internal static class ModKit
    {
        private const uint LocalHeaderSignature   = 0x04034b50;
        private const uint CentralHeaderSignature = 0x02014b50;
        private const uint EndOfCentralSignature  = 0x06054b50;

        // The index table is built once: the bitwise form costs eight passes per byte.
        private static uint[] crcTable;

        /// <summary>
        /// Packs directories and standalone files into a .pk3, in the order they are given.
        /// </summary>
        public static int Build(string output, string[] inputs)
        {
            if (inputs == null || inputs.Length == 0)
            {
                Console.WriteLine("usage: --modbuild <out.pk3> <dir-or-file>...");
                return 1;
            }

            List<FileEntry> files = new List<FileEntry>();
            for (int i = 0; i < inputs.Length; i++)
            {
                string input = inputs[i];
                // Inputs are packed in command-line order, and a standalone file goes in at the
                // archive root under its file name.
                if (Directory.Exists(input))
                    Collect(files, input, input);
                else if (File.Exists(input))
                    files.Add(Read(input, Path.GetFileName(input)));
                else
                {
                    // A missing input stops the build before anything is written, so no partial
                    // archive is produced.
                    Console.WriteLine("modbuild: " + input + " not found");
                    return 1;
                }
            }

            if (files.Count == 0)
            {
                Console.WriteLine("modbuild: nothing to pack");
                return 1;
            }

            try
            {
                Write(output, files);
            }
            catch (Exception ex)
            {
                Console.WriteLine("modbuild: " + Log.Describe(ex));
                return 1;
            }

            long size = new FileInfo(output).Length;
            // Math.Max keeps an archive under 1 KB from being reported as 0 KB.
            Console.WriteLine(String.Format("modbuild: {0} ({1} files, {2} KB)", Path.GetFileName(output), files.Count, Math.Max(1, size / 1024)));
            for (int i = 0; i < files.Count; i++)
                Console.WriteLine("  " + files[i].ArchivePath + "  " + files[i].Data.Length + " B");
            return 0;
        }

        private static void Collect(List<FileEntry> files, string root, string directory)
        {
            string[] entries;
            try
            {
                entries = Directory.GetFiles(directory);
            }
            catch (Exception ex)
            {
                Log.Warn("modbuild: cannot list " + directory + ": " + Log.Describe(ex));
                return;
            }
            // Sorting makes the archive order the same on every run. Within a directory, files
            // come before subdirectories.
            Array.Sort(entries, StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < entries.Length; i++)
            {
                // The archive path is taken relative to the root given on the command line, with a
                // leading separator trimmed either way. For root "pack", the file
                // "pack\maps\a.wad" becomes "maps/a.wad".
                string relative = entries[i].Substring(root.Length).TrimStart('\\', '/');
                files.Add(Read(entries[i], relative.Replace('\\', '/')));
            }

            string[] subdirectories;
            try
            {
                subdirectories = Directory.GetDirectories(directory);
            }
            catch
            {
                return;
            }
            Array.Sort(subdirectories, StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < subdirectories.Length; i++)
                Collect(files, root, subdirectories[i]);
        }

        private static FileEntry Read(string path, string archivePath)
        {
            return new FileEntry { ArchivePath = archivePath, Data = File.ReadAllBytes(path) };
        }

        /// <summary>Shows what a pack contains, marking each file by whether the loader reads it.</summary>
        public static int List(string path)
        {
            if (!File.Exists(path))
            {
                Console.WriteLine("modlist: " + path + " not found");
                return 1;
            }

            byte[] data = File.ReadAllBytes(path);
            if (!Pk3.LooksLikeZip(data))
            {
                Console.WriteLine("modlist: " + path + " is not a ZIP archive");
                return 1;
            }

            List<Pk3.Entry> entries = Pk3.ReadDirectory(data);
            if (entries == null)
            {
                Console.WriteLine("modlist: " + path + " has no readable directory");
                return 1;
            }

            int loaded = 0;
            int ignored = 0;

            // A list of nothing but ignored files is the usual sign of a misnamed resource.
            Console.WriteLine(path + " (" + entries.Count + " entries)");
            for (int i = 0; i < entries.Count; i++)
            {
                Pk3.Entry entry = entries[i];
                // Names ending in '/' are directory entries, and they are counted neither as
                // loaded nor as ignored.
                if (entry.Name.EndsWith("/", StringComparison.Ordinal))
                    continue;

                string extension = Path.GetExtension(entry.Name).ToLowerInvariant();
                bool taken = extension == ".wad" || extension == ".lmp" || extension == ".vgaimg"
                          || extension == ".dmi" || extension == ".dmm";
                if (taken) loaded++; else ignored++;
                Console.WriteLine(String.Format("  {0,-40} {1,8} B  {2}", entry.Name, entry.UncompressedSize, taken ? "load" : "ignore"));
            }

            Console.WriteLine(loaded + " file(s) the game will load, " + ignored + " ignored");
            // A pack that the game would load nothing from makes the command fail.
            return loaded > 0 ? 0 : 1;
        }

        /// <summary>Writes a pack's files to a directory, so they can be opened in an editor.</summary>
        public static int Unpack(string path, string output)
        {
            if (!File.Exists(path))
            {
                Console.WriteLine("modunpack: " + path + " not found");
                return 1;
            }

            byte[] data = File.ReadAllBytes(path);
            List<Pk3.Entry> entries = Pk3.ReadDirectory(data);
            if (entries == null)
            {
                Console.WriteLine("modunpack: " + path + " has no readable directory");
                return 1;
            }

            // An empty output means the current directory. The root must end in a separator so
            // that the prefix test below does not accept a sibling: for root "out\", a path in
            // "out2\" fails the test.
            string root = Path.GetFullPath(String.IsNullOrEmpty(output) ? "." : output);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                root += Path.DirectorySeparatorChar;

            int extracted = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                Pk3.Entry entry = entries[i];
                if (entry.Name.EndsWith("/", StringComparison.Ordinal))
                    continue;

                byte[] content = Pk3.Read(data, entry);
                if (content == null)
                    continue;

                try
                {
                    string destination = Path.GetFullPath(Path.Combine(output, entry.Name.Replace('/', Path.DirectorySeparatorChar)));
                    // Entries whose names resolve outside the output directory, for example
                    // through "..", are skipped rather than written.
                    if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine("modunpack: " + entry.Name + ": outside the output directory");
                        continue;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    File.WriteAllBytes(destination, content);
                    extracted++;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("modunpack: " + entry.Name + ": " + Log.Describe(ex));
                }
            }

            Console.WriteLine("modunpack: " + extracted + " file(s) -> " + output);
            return extracted > 0 ? 0 : 1;
        }

        private static void Write(string path, List<FileEntry> files)
        {
            using (FileStream stream = File.Create(path))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                int[] offsets = new int[files.Count];
                uint[] checksums = new uint[files.Count];

                for (int i = 0; i < files.Count; i++)
                {
                    FileEntry file = files[i];
                    // The offset is recorded before the header is written, because the central
                    // record must point at the header itself.
                    offsets[i] = (int)stream.Position;
                    // Each checksum is computed once here and reused by the central directory
                    // below.
                    checksums[i] = Crc32(file.Data, file.Data.Length);

                    byte[] name = Encoding.UTF8.GetBytes(file.ArchivePath);
                    writer.Write(LocalHeaderSignature);
                    writer.Write((ushort)20);                 // version needed to extract
                    // Bit 11 marks the name as UTF-8, which matches the encoding used for the name
                    // bytes. Time and date are written as zero, so the archive carries no
                    // timestamps.
                    writer.Write((ushort)0x0800);             // general flags: the name is UTF-8
                    writer.Write((ushort)0);                  // method: stored
                    writer.Write((ushort)0);                  // time
                    writer.Write((ushort)0);                  // date
                    writer.Write(checksums[i]);
                    writer.Write(file.Data.Length);           // compressed size
                    writer.Write(file.Data.Length);           // uncompressed size
                    writer.Write((ushort)name.Length);
                    writer.Write((ushort)0);                  // extra field
                    writer.Write(name);
                    writer.Write(file.Data);
                }

                // The central directory follows immediately after the last file's data, and the
                // end record points back to it.
                int directoryOffset = (int)stream.Position;
                for (int i = 0; i < files.Count; i++)
                {
                    FileEntry file = files[i];
                    byte[] name = Encoding.UTF8.GetBytes(file.ArchivePath);

                    writer.Write(CentralHeaderSignature);
                    writer.Write((ushort)20);                 // version made by
                    writer.Write((ushort)20);                 // version needed to extract
                    writer.Write((ushort)0x0800);
                    writer.Write((ushort)0);                  // method: stored
                    writer.Write((ushort)0);
                    writer.Write((ushort)0);
                    writer.Write(checksums[i]);
                    writer.Write(file.Data.Length);
                    writer.Write(file.Data.Length);
                    writer.Write((ushort)name.Length);
                    writer.Write((ushort)0);                  // extra field
                    writer.Write((ushort)0);                  // comment
                    writer.Write((ushort)0);                  // first disk
                    writer.Write((ushort)0);                  // internal attributes
                    writer.Write(0);                          // external attributes
                    writer.Write(offsets[i]);
                    writer.Write(name);
                }

                // The size covers only the central records, not the end record that follows.
                int directorySize = (int)stream.Position - directoryOffset;

                writer.Write(EndOfCentralSignature);
                writer.Write((ushort)0);                      // disk number
                writer.Write((ushort)0);                      // disk with the directory
                // The end record gives the entry count twice: once for this disk and once in
                // total.
                writer.Write((ushort)files.Count);
                writer.Write((ushort)files.Count);
                writer.Write(directorySize);
                writer.Write(directoryOffset);
                writer.Write((ushort)0);                      // comment length

                writer.Flush();
            }
        }

        private static uint Crc32(byte[] data, int length)
        {
            // The table is built on first use from the reflected polynomial 0xEDB88320, which is
            // the CRC-32 that ZIP uses.
            if (crcTable == null)
            {
                crcTable = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++)
                        c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : (c >> 1);
                    crcTable[n] = c;
                }
            }

            // The register starts at all ones and is inverted at the end. The well-known check
            // value for "123456789" is 0xCBF43926.
            uint crc = 0xFFFFFFFFu;
            for (int i = 0; i < length; i++)
                crc = crcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }

        internal sealed class FileEntry
        {
            public string ArchivePath;
            public byte[] Data;
        }
    }

    /// <summary>
    /// Music playback: DMM modules from a mod pack or the WAD, or XM files dropped into the Music
    /// folder, played through XmPlayer on the audio thread.
    /// </summary>
    public static class Music
    {
        // Volume is the raw 0..128 value rather than a normalized 0..1 one,
        // and playback is silenced entirely when it is zero.
        public static int MusVol = 50;

        private static readonly object sync = new object();

        private static string current;

        // Retained rather than only the player built over it, so a track that is mute when it
        // starts can still be played once the volume is raised.
        private static XmModule module;

        private static XmPlayer player;

        // Update steps left before the next track starts; zero when no change is scheduled.
        private static int count;

        /// <summary>True when MusVol is 0.</summary>
        public static bool Disabled
        {
            get { return MusVol == 0; }
        }

        public static void Init()
        {
            // Render is installed as the mixer's music stage here; until this call the mixer plays
            // no music.
            AudioSystem.Mixer.MusicRenderer = Render;
            count = 0;
        }

        [ThreadStatic] private static float[] scratchBuffer;

        // The render stage of the audio thread. It holds the music lock for the whole of the
        // mix, so a track cannot be freed out from under the player while frames are rendered.
        private static bool Render(float[] destination, int frames)
        {
            lock (sync)
            {
                if (player == null)
                    return false;

                float volume = MusVol / 128f;
                // Below 0.001 counts as silent. With MusVol an integer, only 0 gets there, because
                // 1/128 is about 0.0078.
                if (volume <= 0.001f)
                    return false;

                // Interleaved stereo needs frames * 2 floats. The buffer belongs to the thread and
                // only ever grows, so a steady block size allocates it once.
                float[] scratch = scratchBuffer;
                if (scratch == null || scratch.Length < frames * 2)
                {
                    scratch = new float[frames * 2];
                    scratchBuffer = scratch;
                }
                // Starts the scratch at silence; only the first frames * 2 values are used.
                Array.Clear(scratch, 0, frames * 2);

                if (!player.Render(scratch, frames))
                    return false;

                // The music is added to what the destination already holds rather than copied over
                // it, scaled by MusVol/128, so a MusVol of 64 gives half amplitude.
                for (int i = 0; i < frames * 2; i++)
                    destination[i] += scratch[i] * volume;
                return true;
            }
        }

        /// <summary>The music lock is private; a headless test renders through the same path.</summary>
        public static bool RenderForTest(float[] destination, int frames)
        {
            lock (sync)
                return player != null && player.Render(destination, frames);
        }

        /// <summary>Loads `name`: a mod pack's track first, then a file in the Music folder, then the WAD lump.</summary>
        public static void Load(string name)
        {
            // Nothing changes while muted, so current keeps naming the last track and the rotation
            // carries on from it.
            if (Disabled)
                return;
            if (String.IsNullOrEmpty(name))
                return;

            lock (sync)
            {
                // A failed load leaves no track loaded.
                current = name;
                player = null;
                module = null;

                try
                {
                    // A module pack's own track first, so a dropped-in level music wins over the WAD.
                    int modLump = FindModMusicLump(name);
                    if (modLump >= 0)
                    {
                        XmModule fromMod = LoadLump(modLump);
                        if (fromMod != null)
                        {
                            module = fromMod;
                            player = new XmPlayer(module);
                            return;
                        }
                    }

                    // A named track on disk is preferred over the WAD lump: drop-in music overrides it.
                    string file = ResolveTrackFile(name);
                    if (file != null)
                    {
                        XmModule fromFile = XmModule.Load(file);
                        if (fromFile != null)
                        {
                            module = fromFile;
                            player = new XmPlayer(module);
                            return;
                        }
                        Log.Warn("music: " + file + " is not a readable XM module");
                    }

                    XmModule fromWad = LoadFromWad(name);
                    if (fromWad != null)
                    {
                        module = fromWad;
                        player = new XmPlayer(module);
                        return;
                    }

                    Log.Warn("music: no track for '" + Describe(name) + "'");
                }
                catch (Exception ex)
                {
                    Log.Error("music: cannot load '" + Describe(name) + "'", ex);
                    player = null;
                    module = null;
                }
            }
        }

        private static XmModule LoadFromWad(string name)
        {
            int id = FindMusicLump(name);
            if (id < 0)
                return null;
            return LoadLump(id);
        }

        private static XmModule LoadLump(int id)
        {
            byte[] data = Wad.LoadRes(id);
            if (!DmmModule.LooksLikeDmm(data))
                return null;

            return DmmModule.Load(data, ResolveSample);
        }

        /// <summary>
        /// The music lump for `name`: the exact name first, then a lump between the music markers
        /// with the same transliterated name, then a mod pack's track.
        /// </summary>
        private static int FindMusicLump(string name)
        {
            // A direct hit only counts when its bytes look like a DMM module; a lump that merely
            // shares the name is passed over.
            int direct = Wad.FindRes(name);
            if (direct >= 0 && IsMusicLump(direct))
                return direct;

            string wanted = Transliterate(name);

            // The music marker region is searched first; mod tracks are the fallback.
            if (Wad.MStart > 0 && Wad.MEnd > Wad.MStart)
            {
                // Both bounds are exclusive, so the marker lumps themselves are never candidates.
                for (int id = Wad.MStart + 1; id < Wad.MEnd; id++)
                    if (String.Equals(Transliterate(Wad.GetResName(id)), wanted, StringComparison.OrdinalIgnoreCase))
                        return id;
            }

            return FindModTrack(wanted);
        }

        /// <summary>
        /// A mod pack's music lump whose transliterated name matches `wanted`, or -1.
        /// </summary>
        private static int FindModTrack(string wanted)
        {
            // Lumps are loaded only when they are mod resources and their transliterated name
            // matches, which keeps IsMusicLump's full load off all the others.
            for (int id = 0; id < Wad.ResCount; id++)
            {
                if (!Wad.IsModResource(id))
                    continue;
                if (!String.Equals(Transliterate(Wad.GetResName(id)), wanted, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (IsMusicLump(id))
                    return id;
            }
            return -1;
        }

        // A mod track wins over a base one that answers to the same name.
        private static int FindModMusicLump(string name)
        {
            int id = Wad.FindRes(name);
            if (id >= 0 && Wad.IsModResource(id) && IsMusicLump(id))
                return id;

            return FindModTrack(Transliterate(name));
        }

        private static bool IsMusicLump(int id)
        {
            // Lumps shorter than 12 bytes are rejected on their length alone, without being
            // loaded.
            if (id < 0 || Wad.GetResLen(id) < 12)
                return false;

            byte[] data = Wad.LoadRes(id);
            return data != null && DmmModule.LooksLikeDmm(data);
        }

        private static byte[] ResolveSample(string sampleName)
        {
            if (String.IsNullOrEmpty(sampleName))
                return null;

            int id = Wad.FindRes(sampleName);
            if (id < 0)
                return null;
            return Wad.LoadRes(id);
        }

        /// <summary>
        /// A track file in the Music folder, tried under the name as given, its transliterated
        /// form, and the upper case of each.
        /// </summary>
        public static string ResolveTrackFile(string name)
        {
            string directory = Path.Combine(Program.DataDirectory, "Music");
            if (!Directory.Exists(directory))
                return null;

            string latin = Transliterate(name);
            // No extension is added, so a file in Music has to be named exactly like one of these
            // candidates.
            string[] candidates = { name, latin, name.ToUpperInvariant(), latin.ToUpperInvariant() };

            for (int i = 0; i < candidates.Length; i++)
            {
                if (String.IsNullOrEmpty(candidates[i]))
                    continue;

                string path = Path.Combine(directory, candidates[i]);
                if (File.Exists(path))
                    return path;
            }

            return null;
        }

        /// <summary>
        /// Cyrillic letters in the DOS code page to upper-case Latin; other non-ASCII characters
        /// become '_'.
        /// </summary>
        public static string Transliterate(string name)
        {
            if (String.IsNullOrEmpty(name))
                return "";

            // The extra capacity allows for table entries that are longer than one letter.
            StringBuilder result = new StringBuilder(name.Length + 8);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (c < 128)
                {
                    result.Append(c);
                    continue;
                }

                // Two 32-code ranges share the same table. 0x85 gives index 5 and 0xA5 gives 0xA5
                // - 32 - 128 = 5 as well. 0xE0..0xEF fill the table's second half, so 0xE2 gives
                // index 18. Everything from 0xC0 to 0xDF, from 0xF0 up, and above 255 becomes '_'.
                int code = c >= 128 && c <= 159 ? c : c >= 160 && c <= 191 ? c - 32 : -1;
                if (code >= 0)
                    result.Append(UpperTable[code - 128]);
                else if (c >= 0xE0 && c <= 0xEF)
                    result.Append(UpperTable[c - 0xE0 + 16]);
                else
                    result.Append('_');
            }
            return result.ToString();
        }

        private static readonly string[] UpperTable =
        {
            "A", "B", "V", "G", "D", "E", "ZH", "Z", "I", "J", "K", "L", "M", "N",
            "O", "P", "R", "S", "T", "U", "F", "H", "C", "CH", "SH", "SCH", "X", "Y", "J", "E", "JU", "JA"
        };

        public static void Free()
        {
            lock (sync)
            {
                if (player != null)
                    player.Stop();
                player = null;
                module = null;
                current = null;
            }
            count = 0;
        }

        /// <summary>
        /// Arms the player for the loaded track; after `time` minutes of playback the next track
        /// starts, or never when `time` is not positive.
        /// </summary>
        public static void Start(int time)
        {
            if (Disabled)
                return;

            // A stopped track is rebuilt from the retained module, while an existing player is
            // reused as it is. After this the timer is set: 3 minutes gives 3 * 60 * 1000 / 50 =
            // 3600 steps.
            lock (sync)
            {
                if (player == null && module != null)
                    player = new XmPlayer(module);
            }

            // counted in 50 ms steps of Update
            if (time > 0)
                count = time * 60 * 1000 / Glob.Delay;
            else
                count = 0;
        }

        public static void Stop()
        {
            lock (sync)
            {
                if (player != null)
                    player.Stop();
            }
            count = 0;
        }

        /// <summary>
        /// Sets MusVol (0..128), stopping the music if it is now zero. The player object is kept,
        /// so the music can be restarted by the next level.
        /// </summary>
        public static void Volume(int v)
        {
            // Volume(200) stores 128, and Volume(-5) stores 0 and then stops playback.
            MusVol = v < 0 ? 0 : (v > 128 ? 128 : v);
            if (MusVol == 0)
                Stop();
        }

        /// <summary>
        /// One step of the track timer: when it runs out, the next track is loaded and started.
        /// After a failure it tries again 200 steps later.
        /// </summary>
        public static void Update()
        {
            if (count <= 0)
                return;
            // Pre-decrement: with count at 1, this call takes it to zero and changes the track.
            if (--count > 0)
                return;

            try
            {
                // Load catches its own failures and simply leaves no track, so an exception that
                // reaches here comes from NextMus or from Start.
                Load(Wad.NextMus(NameOrMenu(current)));
                Start(Game.Game.MusicTime);
            }
            catch (Exception ex)
            {
                Log.Error("music: cannot advance the track", ex);
                // 200 steps at 50 ms each is a retry after 10 seconds.
                count = 200;
            }
        }

        /// <summary>
        /// Switches to the next (direction > 0) or the previous track and returns its name. The song
        /// keeps playing after the switch, which is what the submenu expects.
        /// </summary>
        public static string Skip(int direction)
        {
            string next = current;

            try
            {
                string start = NameOrMenu(current);
                if (direction > 0)
                    next = Wad.NextMus(start);
                else
                {
                    next = start;
                    // Walking backwards means following NextMus forward until it is about to
                    // return to the starting track. With a rotation A, B, C starting at A, the
                    // walk reaches C and stops when the next step would give A again. The 64-step
                    // cap ends the walk even when the rotation never comes back to its start.
                    for (int i = 0; i < 64; i++)
                    {
                        string step = Wad.NextMus(next);
                        if (step == start)
                            break;
                        next = step;
                    }
                }

                Load(next);
                Start(Game.Game.MusicTime);
            }
            catch (Exception ex)
            {
                Log.Error("music: cannot skip the track", ex);
            }
            return next;
        }

        /// <summary>
        /// The current track's name, or MENU when there is none.
        /// </summary>
        private static string NameOrMenu(string name)
        {
            return String.IsNullOrEmpty(name) ? "MENU" : name;
        }

        /// <summary>Makes an internal name readable on a console.</summary>
        public static string Describe(string name)
        {
            if (String.IsNullOrEmpty(name))
                return "?";

            // A single character outside printable ASCII sends the whole name through
            // Transliterate; the ASCII parts pass through it unchanged.
            bool alreadyAscii = true;
            for (int i = 0; i < name.Length; i++)
                if (name[i] < 32 || name[i] > 126)
                    alreadyAscii = false;
            return alreadyAscii ? name : Transliterate(name);
        }

        /// <summary>Where the renderer looks for a named track, whether or not it exists.</summary>
        public static string TrackPath(string name)
        {
            string found = ResolveTrackFile(name);
            return found ?? Path.Combine(Path.Combine(Program.DataDirectory, "Music"), name ?? "");
        }

        public static string Current
        {
            get { return current; }
        }

        public static bool IsPlaying
        {
            get { lock (sync) return player != null && !player.Finished; }
        }

        public static int ActiveVoices
        {
            get { lock (sync) return player == null ? 0 : player.ActiveVoices; }
        }

        public static int ChannelCount
        {
            get { lock (sync) return module == null ? 0 : module.ChannelCount; }
        }

        public static string TrackName
        {
            get { lock (sync) return module != null ? module.Name : ""; }
        }

        /// <summary>
        /// Where the track came from: a mod pack's .dmm, a named file in Music\, or a WAD lump.
        /// </summary>
        public static string Source
        {
            get
            {
                lock (sync)
                {
                    if (module == null)
                        return "none";
                    // The search is repeated in Load's order, mod pack first and then the file, so
                    // the answer reflects where current resolves now. It loads lumps while holding
                    // the music lock, so the audio thread waits until it finishes.
                    if (FindModMusicLump(current) >= 0)
                        return "mod";
                    return ResolveTrackFile(current) != null ? "file" : "wad";
                }
            }
        }

    }

    /// <summary>
    /// The palette, its gamma-corrected copy, brightness, and the colour and mix maps read from the WAD.
    /// </summary>
    public static class Palette
    {
        /// <summary>
        /// 256 entries of three components each, on a 6-bit 0..63 scale, which is the range the
        /// gamma tables and GetBestColor work in.
        /// </summary>
        public static readonly byte[] Main = new byte[768]; // default palette
        public static readonly byte[] Std = new byte[768];  // gamma corrected palette
        public static readonly byte[] Bright = new byte[256]; // brightness of the standard palette

        public static readonly byte[] ClrMap = new byte[3072];  // colour map
        /// <summary>
        /// One byte for each of 256 * 256 index pairs.
        /// </summary>
        public static readonly byte[] MixMap = new byte[65536]; // colour mix map

        /// <summary>The standard palette as 32-bit colours.</summary>
        public static readonly uint[] Colors = new uint[256];

        public static readonly byte[][] GamCor = new byte[5][];

        /// <summary>
        /// True once MIXMAP has been read into MixMap.
        /// </summary>
        public static bool MixMapLoaded { get; private set; }

        /// <summary>
        /// True once COLORMAP has been read into ClrMap.
        /// </summary>
        public static bool ClrMapLoaded { get; private set; }

        /// <summary>The 16-entry flame-animation index table.</summary>
        private static readonly byte[] flameTab = { 188, 186, 184, 182, 180, 178, 176, 213, 214, 215, 161, 160, 227, 226, 225, 224 };

        /// <summary>The flame-shader index table.</summary>
        public static byte[] FlameTable
        {
            get { return flameTab; }
        }

        /// <summary>
        /// Reads PLAYPAL, MIXMAP and COLORMAP from the WAD, then rebuilds brightness, gamma tables and colours.
        /// </summary>
        public static void Load()
        {
            Wad.LoadRes(Wad.GetResId("PLAYPAL"), Main, 0, 0, 768);
            Wad.LoadRes(Wad.GetResId("MIXMAP"), MixMap, 0, 0, MixMap.Length);
            Wad.LoadRes(Wad.GetResId("COLORMAP"), ClrMap, 0, 0, ClrMap.Length);

            MixMapLoaded = true;
            ClrMapLoaded = true;

            // Bright depends only on Main, while the gamma tables must be loaded before SetGamma
            // reads them, so this order matters.
            RebuildBright();
            LoadGammaTable();
            SetGamma(0);
        }

        /// <summary>
        /// Rebuilds the brightness table from <see cref="Main"/>.
        /// </summary>
        public static void RebuildBright()
        {
            // Bright reads Main rather than Std, so the gamma setting never changes it. The range
            // is 0..8: (63, 63, 63) gives 189 * 8 / 189 = 8, and (32, 32, 32) gives 768 / 189 = 4.
            for (int i = 0; i < 256; i++)
            {
                // integer division
                Bright[i] = (byte)((Main[i * 3] + Main[i * 3 + 1] + Main[i * 3 + 2]) * 8 / 189);
            }
        }

        /// <summary>
        /// The palette index from 1 up closest to a 6-bit colour, its strongest components weighted double.
        /// </summary>
        public static byte GetBestColor(int r, int g, int b)
        {
            if (r < 0) r = 0;
            if (r > 63) r = 63;
            if (g < 0) g = 0;
            if (g > 63) g = 63;
            if (b < 0) b = 0;
            if (b > 63) b = 63;

            // Whichever components tie for the largest value are all weighted double. For (40, 40,
            // 10) red and green count twice and blue once.
            int di = r >= g && r >= b ? 2 : 1;
            int dj = g >= r && g >= b ? 2 : 1;
            int dk = b >= r && b >= g ? 2 : 1;

            // Index 0 is never returned. Because the comparison is strict, the lowest index wins a
            // tie.
            int n = 1;
            int bestDist = Math.Abs(Main[3] - r) * di + Math.Abs(Main[4] - g) * dj + Math.Abs(Main[5] - b) * dk;
            for (int m = 2; m < 256; m++)
            {
                int i = m * 3;
                int dist = Math.Abs(Main[i] - r) * di + Math.Abs(Main[i + 1] - g) * dj + Math.Abs(Main[i + 2] - b) * dk;
                if (bestDist > dist)
                {
                    n = m;
                    bestDist = dist;
                }
            }
            return (byte)n;
        }

        /// <summary>
        /// Loads the five gamma correction tables from the embedded gamma.dat resource; tables it
        /// does not fill stay identity.
        /// </summary>
        private static void LoadGammaTable()
        {
            // Correct by default: a garbled resource must never leave the palette black.
            for (int g = 0; g < 5; g++)
                GamCor[g] = Identity();

            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RALMENEX.gamma.dat"))
            {
                if (stream == null)
                    return;

                using (StreamReader reader = new StreamReader(stream))
                {
                    string text = reader.ReadToEnd();
                    List<int> values = new List<int>(320);

                    for (int i = 0; i < text.Length;)
                    {
                        if (!Char.IsDigit(text[i]))
                        {
                            i++;
                            continue;
                        }

                        int v = 0;
                        for (; i < text.Length && Char.IsDigit(text[i]); i++)
                            v = v * 10 + (text[i] - '0');
                        values.Add(v);
                    }

                    // Every run of digits in the text is one value, and a table is filled only
                    // when all 64 of its values are present. With 200 values, tables 0 to 2 are
                    // filled and tables 3 and 4 stay identity.
                    for (int g = 0; g < 5 && (g + 1) * 64 <= values.Count; g++)
                        for (int i = 0; i < 64; i++)
                            GamCor[g][i] = (byte)values[g * 64 + i];
                }
            }
        }

        private static byte[] Identity()
        {
            byte[] table = new byte[64];
            for (int i = 0; i < 64; i++)
                table[i] = (byte)i;
            return table;
        }

        /// <summary>Fills <see cref="Std"/> from <see cref="Main"/> through gamma table g and rebuilds Colors.</summary>
        public static void SetGamma(int g)
        {
            // Out-of-range settings are clamped to the five tables rather than rejected.
            if (g > 4) g = 4;
            if (g < 0) g = 0;

            byte[] table = GamCor == null || GamCor[g] == null ? null : GamCor[g];

            for (int i = 0; i < 256; i++)
            {
                Std[i * 3] = table == null ? Main[i * 3] : table[Main[i * 3]];
                Std[i * 3 + 1] = table == null ? Main[i * 3 + 1] : table[Main[i * 3 + 1]];
                Std[i * 3 + 2] = table == null ? Main[i * 3 + 2] : table[Main[i * 3 + 2]];
            }

            RebuildColors();
        }

        /// <summary>Builds Colors from <see cref="Std"/>, scaling the 6-bit components by 4.</summary>
        public static void RebuildColors()
        {
            for (int i = 0; i < 256; i++)
            {
                // Multiplying by 4 takes the 6-bit value 63 to 252; Math.Min keeps larger inputs
                // within a byte.
                uint r = (uint)Math.Min(255, Std[i * 3] * 4);
                uint g = (uint)Math.Min(255, Std[i * 3 + 1] * 4);
                uint b = (uint)Math.Min(255, Std[i * 3 + 2] * 4);
                // Red sits in the low byte with alpha fixed at 0xFF, so (63, 0, 0) becomes
                // 0xFF0000FC.
                Colors[i] = r | (g << 8) | (b << 16) | 0xFF000000u;
            }
        }
    }

    /// <summary>
    /// Reads .pk3 (ZIP) archives: the central directory, and stored or deflated entries.
    /// </summary>
    internal static class Pk3
    {
        private const uint LocalHeaderSignature = 0x04034b50;
        private const uint CentralHeaderSignature = 0x02014b50;
        private const uint EndOfCentralSignature = 0x06054b50;

        public static bool LooksLikeZip(byte[] data)
        {
            if (data == null || data.Length < 4)
                return false;
            // These four bytes are the local header signature in little-endian order. Only the
            // start of the file is tested, and Unpack does not call this at all, relying on the
            // directory search.
            return data[0] == 0x50 && data[1] == 0x4B && data[2] == 0x03 && data[3] == 0x04;
        }

        /// <summary>
        /// Reads the central directory: the names and sizes of everything packed in. Returns null
        /// when the tail of the file is not a directory, so the caller can fall back to reading it
        /// as a plain WAD.
        /// </summary>
        public static List<Entry> ReadDirectory(byte[] data)
        {
            if (data == null || data.Length < 22)
                return null;

            // The record can be followed by a comment, which lengthens the fixed 22-byte tail.
            int eocd = -1;
            // The end record may be followed by a comment of up to 0xFFFF bytes, so the scan
            // starts 22 bytes from the end and walks back at most that far. For a 100000-byte file
            // it covers offsets 99978 down to 34443.
            int floor = Math.Max(0, data.Length - 22 - 0xFFFF);
            for (int i = data.Length - 22; i >= floor; i--)
            {
                if (BitConverter.ToUInt32(data, i) == EndOfCentralSignature)
                {
                    eocd = i;
                    break;
                }
            }
            if (eocd < 0)
                return null;

            // Offset 10 holds the total entry count and offset 16 the directory's start. An
            // archive with no entries is treated as having no directory.
            int count = BitConverter.ToUInt16(data, eocd + 10);
            int directory = BitConverter.ToInt32(data, eocd + 16);
            if (count <= 0 || count > 0xFFFF)
                return null;
            // Every central record is at least 46 bytes, so a directory that cannot hold count of
            // them is rejected before any record is parsed.
            if (directory < 0 || directory + count * 46 > data.Length)
                return null;

            var entries = new List<Entry>(count);
            int offset = directory;
            for (int i = 0; i < count; i++)
            {
                // A damaged record ends the walk; the entries read before it are still returned.
                if (offset + 46 > data.Length || BitConverter.ToUInt32(data, offset) != CentralHeaderSignature)
                    break;

                Entry entry = new Entry();
                entry.Method = BitConverter.ToUInt16(data, offset + 10);
                entry.CompressedSize = BitConverter.ToInt32(data, offset + 20);
                entry.UncompressedSize = BitConverter.ToInt32(data, offset + 24);
                entry.LocalHeaderOffset = BitConverter.ToInt32(data, offset + 42);

                int nameLength = BitConverter.ToUInt16(data, offset + 28);
                int extraLength = BitConverter.ToUInt16(data, offset + 30);
                int commentLength = BitConverter.ToUInt16(data, offset + 32);

                if (offset + 46 + nameLength > data.Length)
                    break;

                // Backslashes are normalised, so callers only ever have to test for '/' as a
                // separator or directory marker.
                entry.Name = Encoding.UTF8.GetString(data, offset + 46, nameLength).Replace('\\', '/');
                entries.Add(entry);

                offset += 46 + nameLength + extraLength + commentLength;
            }

            return entries;
        }

        /// <summary>
        /// Reads one entry. <c>entry.LocalHeaderOffset</c> points at the local header, whose own
        /// name and extra lengths can differ from the central directory's, so the data is found
        /// there rather than inferred from the offset alone.
        /// </summary>
        public static byte[] Read(byte[] data, Entry entry)
        {
            if (data == null || entry == null)
                return null;

            int offset = entry.LocalHeaderOffset;
            if (offset < 0 || offset + 30 > data.Length)
                return null;
            if (BitConverter.ToUInt32(data, offset) != LocalHeaderSignature)
                return null;

            int nameLength = BitConverter.ToUInt16(data, offset + 26);
            int extraLength = BitConverter.ToUInt16(data, offset + 28);
            // The data starts after the local header's own name and extra field, which are read
            // here and not taken from the central record.
            int start = offset + 30 + nameLength + extraLength;

            // For stored entries CompressedSize is the data length, so this check bounds the copy
            // below as well.
            if (start < 0 || start + entry.CompressedSize > data.Length)
                return null;

            try
            {
                if (entry.Method == 0)
                {
                    byte[] stored = new byte[entry.CompressedSize];
                    Buffer.BlockCopy(data, start, stored, 0, stored.Length);
                    return stored;
                }

                // Method 8 is raw deflate with no zlib header, which is the form DeflateStream
                // reads. Any other method falls through and returns null.
                if (entry.Method == 8)
                {
                    // UncompressedSize is only a capacity hint, floored at 1024; the returned
                    // length is whatever the stream actually produces.
                    using (MemoryStream source = new MemoryStream(data, start, entry.CompressedSize))
                    using (DeflateStream inflate = new DeflateStream(source, CompressionMode.Decompress))
                    using (MemoryStream output = new MemoryStream(Math.Max(entry.UncompressedSize, 1024)))
                    {
                        byte[] chunk = new byte[8192];
                        int read;
                        while ((read = inflate.Read(chunk, 0, chunk.Length)) > 0)
                            output.Write(chunk, 0, read);
                        return output.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("pk3: cannot read " + entry.Name + ": " + Log.Describe(ex));
            }

            return null;
        }

        internal sealed class Entry
        {
            public string Name;
            public int CompressedSize;
            public int UncompressedSize;
            public int LocalHeaderOffset;
            public int Method;  // 0 stored, 8 deflate
        }
    }

    /// <summary>
    /// Reference-counted resource locks; images are decoded through <see cref="Res.Locked.Image"/>.
    /// </summary>
    public static class Res
    {
        private static Locked[] resp = new Locked[2000];
        private static int[] refs = new int[2000];

        /// <summary>
        /// M_lock: increments the reference count, loading the resource on first use. Aborts the
        /// game when the resource number is wrong.
        /// </summary>
        public static Locked Lock(int id)
        {
            if (id == -1 || id == 65535)
                return null;
            // The high bit is stripped before the range check, so 0x8005 locks the same slot as 5;
            // -1 and 65535 were already answered with null above.
            id = id & ~0x8000;

            if (id < 0 || id >= 2000)
                throw new Fatal("M_lock: странный номер ресурса");

            // Only the first lock ever loads. Unlock never clears resp, so a resource whose count
            // fell back to zero is reused from the cache on its next lock.
            if (refs[id] == 0 && resp[id] == null)
                resp[id] = new Locked(id, Wad.LoadRes(id));
            refs[id]++;
            return resp[id];
        }

        /// <summary>
        /// M_unlock: decrements the reference count; the loaded data stays cached.
        /// </summary>
        public static void Unlock(Locked p)
        {
            if (p == null)
                return;
            if (p.Id < 0 || p.Id >= 2000)
                return;
            // An unlock with no lock outstanding is ignored, so the count never goes below zero.
            if (refs[p.Id] == 0)
                return;
            refs[p.Id]--;
        }

        /// <summary>
        /// The decoded image for a resource id, or null when the id is out of range.
        /// </summary>
        public static VgaImage Img(int id)
        {
            Locked resource = Lock(id);
            return resource == null ? null : resource.Image;
        }

        public static void Reset()
        {
            // Drops every cached resource and every count at once; a Locked object still held
            // elsewhere keeps its own Data but is no longer the one Lock returns.
            resp = new Locked[2000];
            refs = new int[2000];
        }

        /// <summary>
        /// A locked resource: its bytes stay reachable through <see cref="Data"/>, and the image
        /// is decoded from them lazily rather than at lock time.
        /// </summary>
        public sealed class Locked
        {
            private VgaImage image;

            public readonly int Id;
            public readonly byte[] Data;

            /// <summary>Decodes the current resource bytes.</summary>
            public VgaImage Image
            {
                get
                {
                    // Decoded on first access and then kept, so the decode runs once per Locked
                    // object.
                    if (image == null)
                        image = VgaImage.FromRaw(Data, Wad.GetResName(Id));
                    return image;
                }
            }

            public int Length
            {
                get { return Data.Length; }
            }

            internal Locked(int id, byte[] data)
            {
                Id = id;
                Data = data;
            }
        }
    }
}
