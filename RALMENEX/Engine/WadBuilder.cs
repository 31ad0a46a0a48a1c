using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RALMENEX.Engine
{
    /// <summary>
    /// Writes WAD files as Wad.InitWads reads them: "IWAD" or "PWAD", the lump count and the
    /// directory offset, the lumps, then the directory of 16-byte entries (offset, length, name).
    /// </summary>
    public static class WadBuilder
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        public static bool WriteLumps(string path, List<KeyValuePair<string, byte[]>> lumps, string kind = "PWAD")
        {
            try
            {
                BinWriter w = new BinWriter();
                int offset = 12;
                w.Bytes(Latin1.GetBytes(kind));
                w.Int(lumps.Count);
                foreach (KeyValuePair<string, byte[]> lump in lumps)
                    offset += lump.Value.Length;
                w.Int(offset);
                foreach (KeyValuePair<string, byte[]> lump in lumps)
                    w.Bytes(lump.Value);
                offset = 12;
                foreach (KeyValuePair<string, byte[]> lump in lumps)
                {
                    w.Int(offset);
                    w.Int(lump.Value.Length);
                    w.Name8(lump.Key);
                    offset += lump.Value.Length;
                }
                File.WriteAllBytes(path, w.ToArray());
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("wad: " + path + ": " + Log.Describe(ex));
                return false;
            }
        }

        /// <summary>
        /// A list file names the output WAD on its first line and one file to pack on each line
        /// after it; blank lines and lines starting with ';' or '#' are skipped, and relative
        /// paths are taken from the list's folder.
        /// </summary>
        public static int BuildFromList(string listPath)
        {
            if (!File.Exists(listPath))
            {
                Console.Error.WriteLine("wadbuild: нет файла " + listPath);
                return 1;
            }
            string dir = Path.GetDirectoryName(Path.GetFullPath(listPath));
            List<string> names = new List<string>();
            foreach (string raw in File.ReadAllLines(listPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
                names.Add(Path.Combine(dir, line));
            }
            if (names.Count == 0)
            {
                Console.Error.WriteLine("wadbuild: в списке " + Path.GetFileName(listPath) + " нет имени WAD");
                return 1;
            }
            return BuildFromFiles(names[0], names.GetRange(1, names.Count - 1).ToArray());
        }

        /// <summary>Each file becomes a lump named after it: no extension, upper case, at most 8 letters.</summary>
        public static int BuildFromFiles(string output, string[] inputs)
        {
            List<KeyValuePair<string, byte[]>> lumps = new List<KeyValuePair<string, byte[]>>();
            foreach (string input in inputs)
            {
                if (!File.Exists(input))
                {
                    Console.Error.WriteLine("wadbuild: нет файла " + input);
                    return 1;
                }
                string name = Path.GetFileNameWithoutExtension(input).ToUpperInvariant();
                if (name.Length > 8) name = name.Substring(0, 8);
                lumps.Add(new KeyValuePair<string, byte[]>(name, File.ReadAllBytes(input)));
            }
            if (!WriteLumps(output, lumps))
            {
                Console.Error.WriteLine("wadbuild: не удалось записать " + output);
                return 1;
            }
            Console.WriteLine("wadbuild: " + lumps.Count + " lump(s) -> " + output + " (" + new FileInfo(output).Length + " bytes)");
            return 0;
        }

        /// <summary>Prints the kind of a WAD and one line per lump: number, name, size, offset.</summary>
        public static int List(string path)
        {
            byte[] raw;
            try
            {
                raw = File.ReadAllBytes(path);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("wadlist: не удалось прочитать " + path + ": " + Log.Describe(ex));
                return 1;
            }
            string kind = raw.Length >= 12 ? Latin1.GetString(raw, 0, 4) : "";
            int count = kind.Length > 0 ? BitConverter.ToInt32(raw, 4) : 0;
            int table = kind.Length > 0 ? BitConverter.ToInt32(raw, 8) : 0;
            if ((kind != "IWAD" && kind != "PWAD") || count < 0 || table < 12 || (long)table + count * 16L > raw.Length)
            {
                Console.Error.WriteLine("wadlist: " + path + " не является WAD-файлом");
                return 1;
            }
            Console.WriteLine(Path.GetFileName(path) + ": " + kind + ", " + count + " lump(s)");
            for (int i = 0; i < count; i++)
            {
                int at = table + i * 16;
                int n = 0;
                while (n < 8 && raw[at + 8 + n] != 0) n++;
                Console.WriteLine(string.Format("{0,5}  {1,-8}  {2,9}  {3,9}", i, Latin1.GetString(raw, at + 8, n),
                    BitConverter.ToInt32(raw, at + 4), BitConverter.ToInt32(raw, at)));
            }
            return 0;
        }
    }
}
