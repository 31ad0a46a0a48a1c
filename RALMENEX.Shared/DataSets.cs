/*
 * Names the data files the launcher knows, turns a requested set name into a path under the data
 * directory, and reports which known files are present there. Resolve falls back to the first
 * entry of Files. Installed and DescribeInstalled list only files from that array, in its order.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RALMENEX.Shared
{
    // The data sets the launcher knows.
    public static class DataSets
    {
        public static readonly string[] Files = new string[] { "doom2d.wad", "freedoom2d.wad", "aidoom2d.wad" };

        // A set is shown by its file name without extension, upper-cased.
        public static string Title(string fileName)
        {
            // A null name gives an empty title, and "doom2d.wad" gives "DOOM2D".
            string title = Path.GetFileNameWithoutExtension(fileName ?? "");
            return title.Length != 0 ? title.ToUpperInvariant() : "";
        }

        public static string Resolve(string dataDirectory, string requested)
        {
            string name = (requested ?? "").Trim();
            if (name.Length == 0) name = Files[0];
            // A name that already exists as given, whether relative to the working directory or
            // absolute, is returned untouched before any extension is added.
            if (File.Exists(name)) return name;
            if (!name.EndsWith(".wad", StringComparison.OrdinalIgnoreCase)) name += ".wad";
            // A set's name matches its file in any case, as on Windows.
            foreach (string file in Files) if (string.Equals(file, name, StringComparison.OrdinalIgnoreCase)) name = file;
            // "FreeDoom2D" becomes "freedoom2d.wad" and is joined to the data directory. An
            // unknown name keeps its own spelling.
            return Path.Combine(dataDirectory, name);
        }

        public static List<string> Installed(string dataDirectory)
        {
            List<string> result = new List<string>();
            // A null or empty directory counts as holding nothing.
            if (string.IsNullOrEmpty(dataDirectory)) return result;
            for (int index = 0; index < Files.Length; index++)
            {
                if (File.Exists(Path.Combine(dataDirectory, Files[index]))) result.Add(Files[index]);
            }
            return result;
        }

        public static string DescribeInstalled(string dataDirectory)
        {
            List<string> files = Installed(dataDirectory);
            // A fixed message stands in when no known file is present.
            if (files.Count == 0) return "ни одного (Data пуста)";
            List<string> titles = new List<string>();
            for (int index = 0; index < files.Count; index++) titles.Add(Title(files[index]));
            return string.Join(", ", titles.ToArray());
        }
    }
}
