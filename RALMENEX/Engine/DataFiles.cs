/*
 * Data-set lookups are passed straight to RALMENEX.Shared.DataSets. This class also keeps its own
 * shared list of data files for the manifest. Add registers each path as an absolute path, once.
 * Build then hashes whatever has been registered so far, so every Add must come before Build for a
 * file to be counted.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RALMENEX.Engine
{
    // The game's data files, for identification. The data sets themselves are
    // described in `RALMENEX.Shared/DataSets.cs`.
    public static class DataFiles
    {
        public static string[] SetFiles { get { return RALMENEX.Shared.DataSets.Files; } }
        public static string SetTitle(string fileName) { return RALMENEX.Shared.DataSets.Title(fileName); }
        public static string MainWadPath(string dataDirectory, string requested)
        {
            return RALMENEX.Shared.DataSets.Resolve(dataDirectory, requested);
        }
        public static List<string> InstalledSets(string dataDirectory) { return RALMENEX.Shared.DataSets.Installed(dataDirectory); }
        public static string DescribeSets(string dataDirectory) { return RALMENEX.Shared.DataSets.DescribeInstalled(dataDirectory); }
        public static readonly List<string> Files = new List<string>();

        public static void Add(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            string full;
            // A path that GetFullPath rejects is dropped without a word; the comparison below
            // ignores case, so "Doom.wad" and "doom.wad" register once.
            try { full = Path.GetFullPath(path); } catch { return; }
            for (int i = 0; i < Files.Count; i++)
                if (string.Equals(Files[i], full, StringComparison.OrdinalIgnoreCase)) return;
            Files.Add(full);
        }

        /// <summary>
        /// Hashes the registered data files that can be read, plus the actor
        /// digest.
        /// </summary>
        public static List<RALMENEX.Shared.DataManifest.Entry> Build()
        {
            List<RALMENEX.Shared.DataManifest.Entry> files = new List<RALMENEX.Shared.DataManifest.Entry>();
            for (int i = 0; i < Files.Count; i++)
            {
                RALMENEX.Shared.DataManifest.Entry e = RALMENEX.Shared.DataManifest.HashFile(Files[i]);
                // A null entry from HashFile is skipped, so the result can hold fewer file entries
                // than Files.
                if (e != null) files.Add(e);
            }
            // The actors digest is appended after every file, so even with no files registered the
            // list has one entry.
            files.Add(RALMENEX.Shared.DataManifest.Inline("actors", Actors.Digest()));
            return files;
        }
    }
}
