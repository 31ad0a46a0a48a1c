/*
 * Records every resource name the engine looks up and whether any lookup found it, then turns
 * those records into text reports. Note handles lumps and NoteSprite handles sprite sets. Both
 * write into one case-insensitive dictionary in which sprites are keyed with an "SPR:" prefix, so
 * a lump and a sprite with the same name stay separate. The counters and name lists read that
 * dictionary each time they are asked. Report and ReportAgainst sort their lists and pass them
 * through Collapse to shorten numbered runs.
 */
using System;
using System.Collections.Generic;

namespace RALMENEX.Engine
{
    // Аудит ссылок на ресурсы. После портирования многие вещи ссылаются на ресурсы, которых в WAD нет: они
    // отсутствовали и в оригинале тоже, но игра это переживала. Этот класс просто ЗАПОМИНАЕТ ссылки, чтобы
    // их можно было посмотреть, не перехватывая каждую точку кода.
    public sealed class ResourceAudit
    {
        /// <summary>
        /// The key is the name, or "SPR:" plus the name for a sprite. Case is ignored, so "stbar"
        /// and "STBAR" share one entry, and its stored Name is whichever spelling came first.
        /// </summary>
        private readonly Dictionary<string, Item> items = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);

        public void Note(string name, bool found) { Note(name, found, false); }
        public void NoteSprite(string name, bool found) { Note(name, found, true); }

        /// <summary>
        /// Null or empty names are dropped. The first call creates the entry with its found flag.
        /// Later calls only raise Count and can turn Found on but never off, so a name that failed
        /// once and succeeded later counts as found.
        /// </summary>
        private void Note(string name, bool found, bool sprite)
        {
            if (string.IsNullOrEmpty(name)) return;
            string key = sprite ? "SPR:" + name : name;
            Item it;
            if (!items.TryGetValue(key, out it)) { it = new Item(); it.Name = name; it.Sprite = sprite; it.Found = found; items[key] = it; }
            it.Count++;
            if (found) it.Found = true; // НАШЛОСЬ ХОТЯ БЫ ГДЕ-ТО
        }

        public int Total { get { return items.Count; } }
        /// <summary>
        /// Both counters walk every entry on each read.
        /// </summary>
        public int MissingSprites { get { int n = 0; foreach (Item it in items.Values) if (!it.Found && it.Sprite) n++; return n; } }
        public int Missing { get { int n = 0; foreach (Item it in items.Values) if (!it.Found) n++; return n; } }
        public List<string> MissingNames()
        {
            List<string> names = new List<string>();
            // The "SPR:" prefix is added back so these names sort and read like the dictionary
            // keys.
            foreach (Item it in items.Values) if (!it.Found) names.Add(it.Sprite ? "SPR:" + it.Name : it.Name);
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }
        public List<string> AllNames()   // все ссылки, кого бы мы ни искали: лампы и спрайты, найденные и нет
        {
            List<string> names = new List<string>();
            foreach (Item it in items.Values) names.Add((it.Sprite ? "SPR:" : "") + it.Name);
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }
        public string Report()
        {
            // Each entry goes into exactly one list. Missing is checked first, whatever the kind;
            // found entries then go to sprites or lumps. The three counts therefore add up to
            // Total.
            List<string> lumps = new List<string>(), sprites = new List<string>(), missing = new List<string>();
            foreach (Item it in items.Values)
                if (!it.Found) missing.Add((it.Sprite ? "спрайт " : "") + it.Name);
                else if (it.Sprite) sprites.Add(it.Name);
                else lumps.Add(it.Name);
            lumps.Sort(StringComparer.OrdinalIgnoreCase);
            sprites.Sort(StringComparer.OrdinalIgnoreCase);
            missing.Sort(StringComparer.OrdinalIgnoreCase);

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("lumps: ").Append(lumps.Count);
            sb.Append(", sprites: ").Append(sprites.Count);
            sb.Append(", missing: ").Append(missing.Count);
            sb.AppendLine();
            // The missing section is printed only when something is missing. The lump and sprite
            // sections always appear, even when empty.
            if (missing.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("-- нет в WAD (игра это пережила, значит не критично) --");
                foreach (string m in Collapse(missing)) sb.AppendLine("  " + m);
            }
            sb.AppendLine();
            sb.AppendLine("-- лампы, которые нужны --");
            foreach (string s in Collapse(lumps)) sb.AppendLine("  " + s);
            sb.AppendLine();
            sb.AppendLine("-- наборы спрайтов --");
            foreach (string s in Collapse(sprites)) sb.AppendLine("  " + s);
            return sb.ToString();
        }

        /// <summary>
        /// candidate is used only as a label in the summary line. Each recorded name is checked by
        /// a linear scan of candidateNames.
        /// </summary>
        public string ReportAgainst(List<string> candidateNames, string candidate)
        {
            List<string> present = new List<string>();
            List<string> absent = new List<string>();
            List<string> all = new List<string>();
            foreach (Item it in items.Values) all.Add((it.Sprite ? "SPR:" : "") + it.Name);
            all.Sort(StringComparer.OrdinalIgnoreCase);

            foreach (string n in all)
            {
                // имена спрайтов сравниваем по 4-байтному префиксу: кадры в WAD отличаются состоянием
                // анимации только окончанием имени, нужен сам набор
                if (n.StartsWith("SPR:", StringComparison.Ordinal))
                {
                    // wanted is the name without "SPR:". A candidate of at least four characters
                    // matches when its first four equal those of wanted, ignoring case. For
                    // example, wanted "TROO" matches "TROOA1".
                    string wanted = n.Substring(4);
                    bool ok = false;
                    for (int i = 0; i < candidateNames.Count; i++)
                        if (candidateNames[i].Length >= 4 && string.Compare(candidateNames[i], 0, wanted, 0, 4, StringComparison.OrdinalIgnoreCase) == 0) { ok = true; break; }
                    (ok ? present : absent).Add("спрайт " + wanted);
                }
                else
                {
                    // Lumps go through NameMatches, so only the first eight characters decide.
                    bool ok = false;
                    for (int i = 0; i < candidateNames.Count; i++)
                        if (NameMatches(candidateNames[i], n)) { ok = true; break; }
                    (ok ? present : absent).Add(n);
                }
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("нужно: ").Append(all.Count);
            sb.Append(", есть в ").Append(candidate).Append(": ").Append(present.Count);
            sb.Append(", нет: ").Append(absent.Count);
            sb.AppendLine();
            if (absent.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("-- взять из doom2d.wad --");
                foreach (string m in Collapse(absent)) sb.AppendLine("  " + m);
            }
            return sb.ToString();
        }

        // Три и более имени с общим префиксом и номерами подряд сворачиваются в "X01..X05 (5 шт.)".
        public static List<string> Collapse(List<string> names)
        {
            List<string> result = new List<string>();
            int i = 0;
            while (i < names.Count)
            {
                string n = names[i];
                int digits = TrailingDigits(n);
                if (digits == 0) { result.Add(n); i++; continue; }

                string prefix = n.Substring(0, n.Length - digits);
                int first = int.Parse(n.Substring(n.Length - digits));
                // last holds the newest value in the run, so A01, A02, A04 stops at A02.
                // Two-element runs are copied unchanged, and numbers are reprinted zero-padded to
                // the original width.
                int j = i + 1, last = first;
                while (j < names.Count)
                {
                    string s = names[j];
                    int d = TrailingDigits(s);
                    if (d != digits || s.Length != n.Length || !s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) break;
                    int v = int.Parse(s.Substring(s.Length - d));
                    if (v != last + 1) break;
                    last = v; j++;
                }
                int count = j - i;
                if (count >= 3) result.Add(prefix + first.ToString(new string('0', digits)) + ".." + prefix + last.ToString(new string('0', digits)) + " (" + count + " шт.)");
                else for (int k = i; k < j; k++) result.Add(names[k]);
                i = j;
            }

            return result;
        }

        // Имена ламп равны, если совпадают первые 8 символов без учёта регистра латиницы
        public static bool NameMatches(string a, string b)
        {
            // Characters past the end count as NUL, so "AB" vs "ABC" is false while "STBAR" vs
            // "stbar" is true. "TITLEPIC1" vs "TITLEPIC" is also true, because only eight
            // characters are checked. Only A..Z are folded; other characters must match exactly.
            for (int i = 0; i < 8; i++)
            {
                char ca = i < a.Length ? a[i] : '\0', cb = i < b.Length ? b[i] : '\0';
                if (ca >= 'A' && ca <= 'Z') ca = (char)(ca + 32);
                if (cb >= 'A' && cb <= 'Z') cb = (char)(cb + 32);
                if (ca != cb) return false;
                if (ca == '\0') return true;
            }
            return true;
        }

        private static int TrailingDigits(string name)
        {
            int d = 0;
            for (int i = name.Length - 1; i >= 0 && char.IsDigit(name[i]); i--) d++;
            // Counts digits from the end of the name.
            return d == name.Length ? 0 : d; // "SPR12" сам по себе не серия
        }

        private sealed class Item { public string Name; public bool Sprite; public bool Found; public int Count; }
    }
}
