/*
 * Loads a whole WAD file into memory, checks its header and lump directory, and serves lumps by
 * name or index. The constructor walks the directory in order, filling the entry list and a
 * case-insensitive name index, then loads PLAYPAL into Palette. It throws Fatal on any structural
 * error. Lumps are handed out either as copies or as segments over the shared file buffer. The
 * flat and sound helpers build on Read to interpret lump sizes and the sound header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

// Чтение Doom WAD: каталог ламп, палитра, флаты и звуки.
// WAD отдаёт сырые лампы; всю растеризацию делает DoomGfx.

namespace RALMENEX.Engine {
    // header + каталог WAD, файл читается целиком; чтение по имени,
    // по индексу, и флаты 32, 64 или 128 точек
    public sealed class DoomWad{
        /// <summary>
        /// Each byte decodes to exactly one character, so the magic and lump names are read byte
        /// for byte.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private readonly byte[] data;
        private readonly List<Entry > entries = new List<Entry >();
        /// <summary>
        /// When names repeat, the later directory entry overwrites the earlier one, so lookups find
        /// the last lump with that name.
        /// </summary>
        private readonly Dictionary<string, int > byName = new Dictionary<string , int>(StringComparer.OrdinalIgnoreCase);

        public string Path{
            get;
            private set;
        }

        public int Count{
            get {return entries.Count;
            }
        }

        public byte[] Palette{
            get;
            private set;
        }

        public DoomWad(string path){
            Path = path;
            data = File.ReadAllBytes(path);
            if (data.Length < 12)
                throw new Fatal(path + ": файл короче заголовка WAD");
            string magic = Latin1.GetString(data, 0, 4);
            if (magic != "IWAD" && magic != "PWAD")
                throw new Fatal(path + ": нет подписи IWAD или PWAD");
            // The 12-byte header holds a 4-byte magic, the lump count and the directory offset.
            // Each directory entry is 16 bytes: offset, length and a zero-padded 8-byte name.
            int count = BitConverter.ToInt32(data, 4);
            int dirOfs = BitConverter.ToInt32(data, 8);
            if (count < 0 || dirOfs < 12 || dirOfs + count * 16 > data.Length)
                throw new Fatal(path + ": каталог WAD выходит за конец файла");
            for (int i = 0; i < count; i++)
            {
                int pos = dirOfs + i * 16;
                Entry entry;
                entry.Offset = BitConverter.ToInt32(data, pos);
                entry.Length = BitConverter.ToInt32(data, pos + 4);
                entry.Name = Latin1.GetString(data, pos + 8, 8).TrimEnd('\0');
                // Every lump range is checked at load time, so Read and Segment copy or wrap it
                // without further checks.
                if (entry.Offset < 0 || entry.Length < 0 || entry.Offset + entry.Length > data.Length)
                    throw new Fatal(path + ": лампа " + entry.Name + " выходит за конец файла");
                entries.Add(entry); byName[entry.Name] = i;
            }

            LoadPalette();
        }

        void LoadPalette(){
            int idx = Find("PLAYPAL");
            if (idx < 0) throw new Fatal(Path + ": нет PLAYPAL");
            var e = entries[idx];
            // Only 256 RGB triples are kept. If PLAYPAL is shorter, the rest of the new array
            // stays zero.
            Palette = new byte[768];
            Buffer.BlockCopy(data, e.Offset, Palette, 0, Math.Min(768, e.Length));
        }

        public int Find(string name){
            int i;
            // A null name is looked up as the empty string. The result -1 means not found, and
            // Read, Segment, NameOf and LengthOf treat it as out of range.
            return byName.TryGetValue(name ?? "", out i) ? i : -1;
        }

        public bool Has(string name){
            return Find(name) >= 0;
        }

        public string NameOf(int index){
            return index < 0 || index >= entries.Count ? "" : entries[index].Name;
        }

        public int LengthOf(int index){
            return index < 0 || index >= entries.Count ? 0 : entries[index].Length;
        }

        public List<string > Names(){
            var result = new List<string >(entries.Count);
            for (int i = 0; i < entries.Count; i++) result.Add(entries[i].Name);
            return result;
        }

        // --- чтение ----------------------------------------------------------

        public byte[] Read(int index){
            if (index < 0 || index >= entries.Count) return null;
            var e = entries[index];
            // Read returns a fresh copy that callers may change without affecting the WAD.
            var result = new byte[e.Length];
            Buffer.BlockCopy(data, e.Offset, result, 0, e.Length);
            return result;
        }

        public byte[] Read(string name){
            return Read(Find(name));
        }

        public ArraySegment<byte> Segment(int index){
            // An invalid index gives a default segment whose Array is null. A valid segment points
            // into the shared file buffer without copying.
            if (index < 0 || index >= entries.Count) return new ArraySegment<byte>();
            var e = entries[index];
            return new ArraySegment<byte>(data, e.Offset, e.Length);
        }

        public byte[] ReadFlat(int index, out int size){
            // size is set to 64 first so the out value is assigned even on failure. Accepted
            // lengths 1024, 4096 and 16384 are 32², 64² and 128²; any other length returns null.
            size = 64;
            var flat = Read(index);
            if (flat == null) return null;
            if (flat.Length == 4096) size = 64;
            else if (flat.Length == 16384) size = 128;
            else if (flat.Length == 1024) size = 32;
            else return null;
            return flat;
        }

        public List<string > FlatNames(){
            // Флаты лежат между F_START и F_END (если их нет — между FF_START и FF_END);
            // маркеры и F_SKY1 пропускаются.
            var result = new List<string >();
            int start = Find("F_START");
            int end = Find("F_END");
            // The FF markers are tried only when F_START is absent. If F_START exists but F_END
            // does not, end is -1 and the list comes back empty.
            if (start < 0) { start = Find("FF_START"); end = Find("FF_END"); }
            if (start < 0 || end <= start) return result;
            for (int i = start + 1; i < end; i++)
            {
                string n = entries[i].Name;
                if (n.Length == 0) continue;
                if (n.EndsWith("_START", StringComparison.Ordinal)) continue;
                if (n.EndsWith("_END", StringComparison.Ordinal)) continue;
                if (n == "F_SKY1") continue;
                result.Add(n);
            }

            return result;
        }

        // --- звуки ------------------------------------------------
        // Заголовок звука: формат u16 (3 — PCM), частота u16, длина i32,
        // дальше 8-битные отсчёты. Прочие форматы не читаются.

        public bool ReadSound(int index, out byte[] pcm, out int rate){
            // rate stays 11025 only when the lump is missing or shorter than 8 bytes. Otherwise
            // the header's rate is returned even when the format is rejected.
            pcm = null; rate = 11025;
            var raw = Read(index);
            if (raw == null || raw.Length < 8) return false;
            ushort form = BitConverter.ToUInt16(raw, 0);
            rate = BitConverter.ToUInt16(raw, 2);
            int length = BitConverter.ToInt32(raw, 4);
            if (form != 0x0003) return false;
            // The samples must fit after the 8-byte header: a length of 1000 needs a lump of at
            // least 1008 bytes.
            if (length <= 0 || 8 + length > raw.Length) return false;
            pcm = new byte[length];
            Buffer.BlockCopy(raw, 8, pcm, 0, length);
            return true;
        }

        public struct Entry{
            public string Name;
            public int Offset;
            public int Length;
        }
    }
}
