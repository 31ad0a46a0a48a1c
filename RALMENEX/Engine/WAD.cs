/*
 * Keeps one global index of named lumps taken from WAD images held whole in memory, from
 * standalone .lmp files and from loose lumps joined into one extra image. Callers clear state with
 * Startup, register sources with AddWad, AddWadFromBytes and AddLumpFromBytes, then call InitWads.
 * InitWads reads every image, builds Entries so that later sources override earlier names, and
 * finds the D, M and S section markers. After that, lookups work by index into Entries: FindRes
 * and GetResId search by name, LoadRes copies bytes out of the stored image, and TryGetSprId and
 * NextMus scan between marker indices. An optional audit records name and sprite lookups while it
 * is active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RALMENEX.Engine
{
    public static class Wad
    {
        /// <summary>
        /// One row of the index: Offset and Length locate the lump's bytes inside wadData[File],
        /// where File 0 is the base WAD.
        /// </summary>
        public sealed class Entry
        {
            public int Offset;    // смещение элемента
            public int Length;    // длина элемента
            public int File;      // индекс открытого WAD-файла
            public string Name;   // название элемента
        }

        /// <summary>
        /// MaxWads is checked only when a name is registered, so the "pk3:loose" image added later
        /// is not counted. MaxEntries limits rows, and overrides reuse existing rows.
        /// </summary>
        public const int MaxWads = 20, MaxEntries = 2000;

        /// <summary>
        /// Indices into Entries, set by AllocRes at the end of InitWads. Until then they keep their
        /// previous or default values, which Startup does not reset.
        /// </summary>
        public static int DStart, DEnd, MStart, MEnd, SStart, SEnd;

        private static readonly List<string> wadNames = new List<string>(); // именa открытых WAD-файлов
        private static readonly List<byte[]> wadData = new List<byte[]>();        // их полное содержимое в памяти
        public static readonly List<Entry> Entries = new List<Entry>();
        /// <summary>
        /// Code page 28591 maps each byte to the char of the same value, so names read from the
        /// directory keep their bytes exactly.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        /// <summary>
        /// Keyed by the position the name took in wadNames, so InitWads can use these bytes instead
        /// of reading that slot from disk.
        /// </summary>
        private static readonly Dictionary<int, byte[]> preloaded = new Dictionary<int, byte[]>();
        private sealed class Lump { public string Name; public byte[] Data; }
        private static readonly List<Lump> looseLumps = new List<Lump>();

        public static int ResCount { get { return Entries.Count; } }

        // Ресурс взят не из первого WAD-файла, а из добавленного позже
        // файла или из отдельных лямпов.
        public static bool IsModResource(int id)
        {
            // Also true for base lumps overridden by a later WAD, a .lmp file or a loose lump; an
            // out-of-range id gives false instead of throwing.
            return id >= 0 && id < Entries.Count && Entries[id].File > 0;
        }

        // Очищает все таблицы
        public static void Startup()
        {
            wadNames.Clear();
            wadData.Clear();
            Entries.Clear();
            preloaded.Clear();
            looseLumps.Clear();
        }

        // Добавляет файл для последующей инициализации
        public static void AddWad(string fn)
        {
            if (wadNames.Count >= MaxWads)
                throw new Fatal("Не могу добавить WAD " + fn);
            wadNames.Add(fn);
        }

        // Имя базового (первого) WAD-файла. Null, если файлов нет.
        public static string MainWadName
        {
            get { return wadNames.Count > 0 ? wadNames[0] : null; }
        }

        // Тот же AddWad, но содержимое файла уже находится в памяти.
        public static void AddWadFromBytes(string displayName, byte[] data)
        {
            if (wadNames.Count >= MaxWads)
                throw new Fatal("Не могу добавить WAD " + displayName);
            // The key is taken before the Add so that it equals the index the name is about to
            // receive.
            preloaded[wadNames.Count] = data;
            wadNames.Add(displayName);
        }

        // Отдельный лямп: ApplyLooseLumps объединит все такие лямпы в один
        // образ в памяти с именем "pk3:loose".
        public static void AddLumpFromBytes(string name, byte[] data)
        {
            looseLumps.Add(new Lump { Name = name, Data = data });
        }

        // Открывает все WAD'ы, читает их содержимое и индексирует элементы
        public static void InitWads()
        {
            if (wadNames.Count == 0)
                throw new Fatal("Не задан ни один WAD-файл");

            // Читаем все WAD-файлы в память
            wadData.Clear();
            // Index i keeps wadData aligned with wadNames, which Entry.File relies on.
            for (int i = 0; i < wadNames.Count; i++)
                wadData.Add(preloaded.TryGetValue(i, out byte[] b) ? b : File.ReadAllBytes(wadNames[i]));

            // Base lumps are added without an override check, so duplicates inside the first WAD
            // each get a row, and IndexOf and FindRes return the first one.
            ReadDirectory(0, 0);
            for (int f = 1; f < wadNames.Count; f++)
            {
                // A .lmp file is one raw lump named after the file: "e1m1.lmp" becomes lump "e1m1"
                // at offset 0, covering the whole file, and replaces E1M1 because NameEq ignores
                // case.
                if (string.Equals(Path.GetExtension(wadNames[f]), ".lmp", StringComparison.OrdinalIgnoreCase))
                {
                    string nm = Path.GetFileNameWithoutExtension(wadNames[f]);
                    int ex = IndexOf(nm);
                    if (ex >= 0) { Entries[ex].Offset = 0; Entries[ex].Length = wadData[f].Length; Entries[ex].File = f; }
                    else AddEntry(nm, 0, wadData[f].Length, f);
                    continue;
                }
                // Each later entry overwrites the row of any same-named entry, so the last source
                // wins, even over duplicates inside the same PWAD.
                CheckSignature(f, out int count, out int dirOfs);
                byte[] data = wadData[f];
                for (int i = 0; i < count; i++)
                {
                    // Directory records are 16 bytes: an int32 offset, an int32 length and an
                    // 8-byte name, read by BitConverter in host byte order.
                    int pos = dirOfs + i * 16;
                    int lofs = BitConverter.ToInt32(data, pos);
                    int llen = BitConverter.ToInt32(data, pos + 4);
                    string nm = TrimName(data, pos + 8);
                    // элемент последующего файла переопределяет элемент
                    // ранее добавленного с тем же именем
                    int ex = IndexOf(nm);
                    if (ex >= 0)
                    {
                        Entries[ex].Offset = lofs;
                        Entries[ex].Length = llen;
                        Entries[ex].File = f;
                    }
                    else
                        AddEntry(nm, lofs, llen, f);
                }
            }
            // Loose lumps go after every WAD so they override them, and AllocRes runs last.
            // Because overrides keep the base row, marker indices and sprite ranges keep their
            // positions.
            ApplyLooseLumps();
            AllocRes();
        }

        // Отдельные лямпы сшиваются в один образ «pk3:loose» и индексируются
        // как элементы этого файла; одноимённые элементы переопределяются.
        private static void ApplyLooseLumps()
        {
            if (looseLumps.Count == 0) return;
            var combined = new List<byte>();
            int[] offsets = new int[looseLumps.Count];
            for (int i = 0; i < looseLumps.Count; i++)
            {
                // Lumps of 10 and 4 bytes get offsets 0 and 10 in a 14-byte image.
                offsets[i] = combined.Count;
                combined.AddRange(looseLumps[i].Data);
            }
            wadData.Add(combined.ToArray());
            // Appended after the MaxWads check, so this can be the 21st name; MainWadName still
            // returns slot 0.
            wadNames.Add("pk3:loose");
            int file = wadData.Count - 1;
            for (int i = 0; i < looseLumps.Count; i++)
            {
                string nm = looseLumps[i].Name;
                int len = looseLumps[i].Data.Length;
                int ex = IndexOf(nm);
                if (ex >= 0)
                { Entries[ex].Offset = offsets[i]; Entries[ex].Length = len; Entries[ex].File = file; }
                else
                    AddEntry(nm, offsets[i], len, file);
            }
            looseLumps.Clear();
        }

        // Читает каталог лямпов одного WAD-образа
        private static void ReadDirectory(int fileIndex, int entryIndex)
        {
            CheckSignature(fileIndex, out int count, out int dirOfs);
            byte[] data = wadData[fileIndex];
            for (int i = 0; i < count; i++)
            {
                int pos = dirOfs + i * 16;
                int lofs = BitConverter.ToInt32(data, pos);
                int llen = BitConverter.ToInt32(data, pos + 4);
                AddEntry(TrimName(data, pos + 8), lofs, llen, fileIndex);
            }
        }

        // Проверяет подпись WAD-образа и читает число элементов и смещение каталога
        private static void CheckSignature(int fileIndex, out int count, out int dirOfs)
        {
            byte[] data = wadData[fileIndex];
            // The header is 12 bytes: signature, count at 4, and directory offset at 8. If count
            // or offset points outside the data, BitConverter throws its own exception, not Fatal.
            if (data.Length < 12)
                throw new Fatal("Нет подписи IWAD или PWAD: " + wadNames[fileIndex]);
            string sig = Latin1.GetString(data, 0, 4);
            if (sig != "IWAD" && sig != "PWAD")
                throw new Fatal("Нет подписи IWAD или PWAD: " + wadNames[fileIndex]);
            count = BitConverter.ToInt32(data, 4);
            dirOfs = BitConverter.ToInt32(data, 8);
        }

        private static void AddEntry(string name, int ofs, int len, int file)
        {
            // Only new rows count; overwriting an existing row never reaches this check.
            if (Entries.Count >= MaxEntries)
                throw new Fatal("Слишком много элементов WAD'а");
            Entries.Add(new Entry { Name = name, Offset = ofs, Length = len, File = file });
        }

        // Имя элемента: не более 8 байт, до первого нулевого
        private static string TrimName(byte[] d, int at)
        {
            // Stops at the first zero byte or after 8 bytes: "TROOA1" followed by two zeros gives
            // "TROOA1".
            int n = 0;
            while (n < 8 && d[at + n] != 0) n++;
            return Latin1.GetString(d, at, n);
        }

        /// <summary>
        /// Linear scan, so each insertion during InitWads walks the whole list; the work grows with
        /// the square of the entry count, bounded by MaxEntries.
        /// </summary>
        private static int IndexOf(string name)
        {
            for (int i = 0; i < Entries.Count; i++)
                if (NameEq(Entries[i].Name, name, 8)) return i;
            return -1;
        }

        // Сравнение без учёта регистра латинских букв, не более max символов,
        // до первого нулевого символа.
        public static bool NameEq(string a, string b, int max)
        {
            // Null equals only null.
            if (a == null || b == null) return a == b;
            for (int k = 0; k < max; k++)
            {
                // Positions past a string's end read as '\0', so "abc" equals "ABC" padded with
                // zeros. Only ASCII A–Z is folded to lower case.
                char x = k < a.Length ? a[k] : '\0';
                char y = k < b.Length ? b[k] : '\0';
                if (x >= 'A' && x <= 'Z') x = (char)(x - 'A' + 'a');
                if (y >= 'A' && y <= 'Z') y = (char)(y - 'A' + 'a');
                if (x != y) return false;
                if (x == 0) return true;
            }
            // All max positions matched, so longer names compare by prefix: NameEq("TROOA1",
            // "troo", 4) is true.
            return true;
        }

        // Находит маркеры разделов WAD'а
        private static void AllocRes()
        {
            // All six markers are required: a missing one throws Fatal from GetResId, so InitWads
            // fails.
            DStart = GetResId("D_START");
            DEnd = GetResId("D_END");
            MStart = GetResId("M_START");
            MEnd = GetResId("M_END");
            SStart = GetResId("S_START");
            SEnd = GetResId("S_END");
        }

        // Только для названий ресурсов, гарантированно существующих в WAD'е.
        public static int GetResId(string name)
        {
            int id = FindRes(name);
            if (id < 0)
                throw new Fatal("F_getresid: ресурс " + name + " не найден");
            return id;
        }

        // Индекс ресурса по имени или -1; при включённом аудите поиск отмечается.
        public static int FindRes(string name)
        {
            for (int i = 0; i < Entries.Count; i++)
                if (NameEq(Entries[i].Name, name, 8))
                { if (audit != null) audit.Note(name, true); return i; }
            if (audit != null) audit.Note(name, false);
            return -1;
        }

        // Аудит поиска ресурсов
        private static ResourceAudit audit;
        /// <summary>
        /// Replaces any running audit without returning it; EndAudit returns null if no audit was
        /// begun.
        /// </summary>
        public static void BeginAudit() { audit = new ResourceAudit(); }
        public static ResourceAudit EndAudit()
        {
            ResourceAudit a = audit;
            audit = null;
            return a;
        }
        internal static void NoteSprite(string name, bool found)
        {
            if (audit != null) audit.NoteSprite(name, found);
        }

        /// <summary>
        /// No range check here: a bad index throws from List's indexer.
        /// </summary>
        public static string GetResName(int r) { return Entries[r].Name; }
        public static int GetResLen(int r) { return Entries[r].Length; }

        public static void LoadRes(int r, byte[] dst, int dstOfs, int ofs, int len)
        {
            Entry e = Entries[r];
            byte[] src = wadData[e.File];
            // ofs counts from the lump's start: Offset 1000, ofs 8, len 4 copies image bytes
            // 1008–1011.
            if (ofs < 0 || len < 0 || e.Offset + ofs + len > src.Length
                || dstOfs + len > dst.Length)
                throw new Fatal("Ошибка при загрузке ресурса " + e.Name);
            Buffer.BlockCopy(src, e.Offset + ofs, dst, dstOfs, len);
        }

        public static byte[] LoadRes(int r)
        {
            int len = Entries[r].Length;
            byte[] dst = new byte[len];
            LoadRes(r, dst, 0, 0, len);
            return dst;
        }

        // F_getsprid
        public static int GetSprId(string name, int frame, int rotation)
        {
            int r = TryGetSprId(name, frame, rotation);
            if (r < 0)
                throw new Fatal(string.Format("F_getsprid: изображение {0}{1}{2} не найдено", name, (char)('A' + frame), (char)('0' + rotation)));
            return r;
        }

        // Возвращает -1, если изображение не найдено; для второй пары
        // кадр/направление в имени устанавливается бит 0x8000.
        public static int TryGetSprId(string name, int frame, int rotation)
        {
            // HasSpriteSet costs an extra scan, done only while an audit is active.
            if (audit != null) NoteSprite(name, HasSpriteSet(name));
            // Frame 0 maps to 'A' and rotation 1 to '1'.
            int frameChar = 'A' + frame;
            int rotationChar = '0' + rotation;
            // With SStart and SEnd both at their default 0, the loop does nothing and the result
            // is -1.
            for (int i = SStart + 1; i < SEnd; i++)
            {
                string n = Entries[i].Name;
                if (!NameEq(n, name, 4)) continue;
                // Chars 4–5 hold the first frame/rotation pair and 6–7 an optional second pair.
                // For "TROOA2A8", frame 0 and rotation 8 give p1 '2' and p2 '8', so the result is
                // i|0x8000.
                if (CharAt(n, 4) != frameChar && CharAt(n, 6) != frameChar) continue;
                char p1 = CharAt(n, 4) == frameChar ? CharAt(n, 5) : '\0';
                char p2 = CharAt(n, 6) == frameChar ? CharAt(n, 7) : '\0';
                // Rotation '0' in either pair wins before an exact rotation match, and the scan
                // returns at the first lump that matches in either way.
                if (p1 == '0') return i;
                if (p2 == '0') return i | 0x8000;
                if (p1 == rotationChar) return i;
                if (p2 == rotationChar) return i | 0x8000;
            }
            return -1;
        }

        private static bool HasSpriteSet(string name)
        {
            for (int i = SStart + 1; i < SEnd; i++)
                if (NameEq(Entries[i].Name, name, 4)) return true;
            return false;
        }

        private static char CharAt(string s, int i)
        {
            return i < s.Length ? s[i] : '\0';
        }

        // Следующая музыка из раздела M_START..M_END
        public static string NextMus(string current)
        {
            // без музыкального раздела возвращается "MENU"
            if (MStart <= 0 || MEnd <= MStart || MEnd >= Entries.Count)
                return "MENU";
            int cur = FindRes(current);
            // A current name that is not a lump strictly between the markers starts the search at
            // the first music lump.
            if (cur <= MStart || cur >= MEnd) cur = MStart; // не найдено: считаем началом списка
            // With MStart 100 and MEnd 105, lumps 101–104 are music, and current 104 wraps to 101.
            // n = 5 allows at most 5 checks, so a section that is all skipped names ends with
            // "MENU".
            int n = MEnd - MStart;
            cur++;
            while (n > 0)
            {
                if (cur >= MEnd) cur = MStart + 1;
                string nm = Entries[cur].Name;
                // Skips MENU, INTERMUS, empty names and any name starting with DMI.
                if (!NameEq(nm, "MENU", 8) && !NameEq(nm, "INTERMUS", 8)
                    && !NameEq(nm, "", 8) && !NameEq(nm, "DMI", 3))
                    return nm;
                cur++;
                n--;
            }
            return "MENU";
        }

        public static string RandMus(string current)
        {
            int steps = Glob.Rand(10);
            string cur = current;
            // Zero steps returns current unchanged, even when it is not a music lump.
            for (int i = 0; i < steps; i++) cur = NextMus(cur);
            return cur;
        }
    }

    /// <summary>
    /// Thrown for every load and lookup failure in this class, carrying only a message.
    /// </summary>
    public sealed class Fatal : Exception
    {
        public Fatal(string message) : base(message)
        {
        }
    }
}
