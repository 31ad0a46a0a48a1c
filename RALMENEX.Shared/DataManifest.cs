/*
 * Describes data files as entries of name, byte length and a 64-bit hash taken from the first
 * eight bytes of each file's SHA-256. It packs a list of entries into the compact byte form that
 * MasterClient.FetchManifest decodes, and compares one side's list with the other's. HashFile and
 * Inline build entries, and Encode and Decode convert whole lists to and from bytes. Compare,
 * IsSatisfiedBy and Missing judge one list against another, all matching names through Find
 * without regard to case. Digest condenses a list into one 32-bit FNV-1a value over its hashes and
 * sizes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RALMENEX.Shared
{
    // The resources both sides must hold before a session starts. Each file is
    // reduced to a name, a length and a content hash.
    public static class DataManifest
    {
        /// <summary>
        /// Limit on an encoded manifest. At 1 + 44 * count bytes, 23 entries fit (1013 bytes) and
        /// 24 do not (1057).
        /// </summary>
        public const int MaxSize = 1024;

        /// <summary>
        /// Size of 0 or less, which Inline sets, makes Describe print only the name and the hash.
        /// </summary>
        public sealed class Entry
        {
            public string Name = "";
            public long Size;
            public ulong Hash;
            public string Describe()
            {
                // x16 gives sixteen lowercase hex digits with leading zeros, e.g. a hash of 255
                // prints as 00000000000000ff.
                if (Size <= 0) return Name + " (" + Hash.ToString("x16") + ")";
                return Name + " (" + Size + " bytes, " + Hash.ToString("x16") + ")";
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the file is absent or cannot be opened or read,
        /// since the catch takes every exception. Name keeps only the last path component, so
        /// same-named files from different folders match each other in Find.
        /// </summary>
        public static Entry HashFile(string path)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                if (!info.Exists) return null;
                // FileShare.Read lets other readers keep the file open while it is hashed.
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The full 32-byte digest is computed and then reduced to 64 bits by Fold.
                    byte[] digest = sha.ComputeHash(stream);
                    return new Entry
                    {
                        Name = Path.GetFileName(path),
                        Size = info.Length,
                        Hash = Fold(digest)
                    };
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Widens a caller-supplied 32-bit hash into the 64-bit field with the upper half zero, and
        /// sets Size to 0 so Describe shows no byte count and Digest mixes in a zero size.
        /// </summary>
        public static Entry Inline(string name, uint hash)
        {
            return new Entry { Name = name, Size = 0, Hash = hash };
        }

        /// <summary>
        /// Reads the first 8 digest bytes most significant first: a digest starting 01 02 03 04 05
        /// 06 07 08 gives 0x0102030405060708. PutU64 later stores that value least significant
        /// first, so on the wire those bytes appear reversed.
        /// </summary>
        private static ulong Fold(byte[] digest)
        {
            ulong value = 0;
            for (int index = 0; index < 8; index++) value = (value << 8) | digest[index];
            return value;
        }

        /// <summary>
        /// Layout: one count byte, then 44-byte records of name (32 bytes, zero-padded, cut at 32),
        /// size (4 bytes LE, low 32 bits) and hash (8 bytes LE). Count is capped at 255.
        /// </summary>
        public static byte[] Encode(List<Entry> entries)
        {
            // A null list encodes as a single zero count byte.
            if (entries == null) entries = new List<Entry>();
            // The count occupies one byte, so entries past the 255th are dropped rather than
            // wrapping the count.
            int count = Math.Min(entries.Count, 255);
            byte[] body = new byte[1 + count * 44];
            body[0] = (byte)count;
            int offset = 1;
            for (int index = 0; index < count; index++)
            {
                Entry entry = entries[index];
                for (int letter = 0; letter < 32; letter++)
                {
                    // Each char is cast to a byte, keeping its low 8 bits. A name of 32 or more
                    // characters fills the slot with no zero terminator, which Decode handles by
                    // stopping after 32 bytes.
                    body[offset + letter] = letter < entry.Name.Length ? (byte)entry.Name[letter] : (byte)0;
                }
                // Sizes above 4294967295 keep only their low 32 bits, so Decode returns the size
                // modulo 2^32.
                MasterProtocol.Put32(body, offset + 32, (uint)entry.Size);
                PutU64(body, offset + 36, entry.Hash);
                offset += 44;
            }
            return body;
        }

        public static List<Entry> Decode(byte[] buffer, int offset)
        {
            List<Entry> entries = new List<Entry>();
            // A null buffer or an offset at or past the end yields an empty list rather than an
            // exception.
            if (buffer == null || offset >= buffer.Length) return entries;
            int count = buffer[offset];
            int cursor = offset + 1;
            // Stops at the declared count or at the first record that would run past the buffer.
            // Count 3 with only 100 bytes after the count byte gives two entries, because the
            // third would need bytes 89 to 132.
            for (int index = 0; index < count && cursor + 44 <= buffer.Length; index++, cursor += 44)
            {
                Entry entry = new Entry();
                // The name ends at the first zero byte or after 32 bytes, whichever comes first.
                int end = cursor;
                while (end < cursor + 32 && buffer[end] != 0) end++;
                entry.Name = Encoding.ASCII.GetString(buffer, cursor, end - cursor);
                // Get32 returns an unsigned value, so a decoded Size is always between 0 and
                // 4294967295.
                entry.Size = MasterProtocol.Get32(buffer, cursor + 32);
                entry.Hash = GetU64(buffer, cursor + 36);
                entries.Add(entry);
            }
            return entries;
        }

        /// <summary>
        /// Writes the lowest byte first, the same order as MasterProtocol.Put32, and GetU64
        /// reverses it exactly.
        /// </summary>
        private static void PutU64(byte[] buffer, int at, ulong value)
        {
            for (int index = 0; index < 8; index++) buffer[at + index] = (byte)((value >> (index * 8)) & 0xFF);
        }

        private static ulong GetU64(byte[] buffer, int at)
        {
            ulong value = 0;
            for (int index = 0; index < 8; index++) value |= ((ulong)buffer[at + index]) << (index * 8);
            return value;
        }

        // Lists every file held by one side only, a differing load order and
        // every file whose contents differ.
        public static string Compare(List<Entry> mine, List<Entry> theirs)
        {
            // A null list on either side returns the same empty string as two matching lists.
            if (mine == null || theirs == null) return "";
            List<string> problems = new List<string>();
            for (int index = 0; index < mine.Count; index++)
            {
                // Names match without regard to case through Find.
                if (Find(theirs, mine[index].Name) == null)
                {
                    problems.Add(mine[index].Name + " (" + mine[index].Size + " bytes) is on one machine only");
                }
            }
            for (int index = 0; index < theirs.Count; index++)
            {
                if (Find(mine, theirs[index].Name) == null)
                {
                    problems.Add(theirs[index].Name + " (" + theirs[index].Size + " bytes) is on one machine only");
                }
            }
            // The check compares the orders of the files both sides actually have.
            List<string> mineOrder = new List<string>();
            List<string> theirsOrder = new List<string>();
            // For mine [A, B, C] and theirs [B, A], C is reported as one-sided above and left out
            // here, so the orders compared are [A, B] and [B, A].
            for (int index = 0; index < mine.Count; index++)
            {
                if (Find(theirs, mine[index].Name) != null) mineOrder.Add(mine[index].Name);
            }
            for (int index = 0; index < theirs.Count; index++)
            {
                if (Find(mine, theirs[index].Name) != null) theirsOrder.Add(theirs[index].Name);
            }
            // Only the first position where the shared orders disagree is reported before the loop
            // breaks. In the example above that gives "the load order of A and B differs".
            for (int index = 0; index < mineOrder.Count && index < theirsOrder.Count; index++)
            {
                if (!string.Equals(mineOrder[index], theirsOrder[index], StringComparison.OrdinalIgnoreCase))
                {
                    problems.Add("the load order of " + mineOrder[index] + " and " + theirsOrder[index] + " differs");
                    break;
                }
            }
            // Files present on both sides with different hashes are reported once each, from this
            // side's list. The size comparison only chooses between the two messages.
            for (int index = 0; index < mine.Count; index++)
            {
                Entry peer = Find(theirs, mine[index].Name);
                if (peer != null && peer.Hash != mine[index].Hash)
                {
                    if (peer.Size != mine[index].Size)
                    {
                        problems.Add(mine[index].Name + " differs: " + mine[index].Size + " bytes vs " + peer.Size + " bytes");
                    }
                    else
                    {
                        problems.Add(mine[index].Name + " differs: same size, different contents");
                    }
                }
            }
            // Problems appear in the order found: one-sided files, then load order, then contents.
            return string.Join("; ", problems.ToArray());
        }

        // The session is authoritative: extra files on this side are never a
        // reason to say no.
        public static bool IsSatisfiedBy(List<Entry> session, List<Entry> local)
        {
            // No session list means nothing is required.
            if (session == null) return true;
            for (int index = 0; index < session.Count; index++)
            {
                Entry mine = Find(local, session[index].Name);
                // Only the hash is compared, never the size. A null local list fails on the first
                // session entry, and an empty session list is always satisfied.
                if (mine == null || mine.Hash != session[index].Hash) return false;
            }
            return true;
        }

        // What this local copy is missing or altered.
        public static List<Entry> Missing(List<Entry> session, List<Entry> local)
        {
            List<Entry> result = new List<Entry>();
            if (session == null) return result;
            // Uses the same test as IsSatisfiedBy, so the result is empty exactly when
            // IsSatisfiedBy returns true. The returned entries are the session's own, with the
            // session's sizes and hashes.
            for (int index = 0; index < session.Count; index++)
            {
                Entry mine = Find(local, session[index].Name);
                if (mine == null || mine.Hash != session[index].Hash) result.Add(session[index]);
            }
            return result;
        }

        /// <summary>
        /// Linear search returning the first case-insensitive match, so with duplicate names the
        /// later entries are never found.
        /// </summary>
        public static Entry Find(List<Entry> entries, string name)
        {
            if (entries == null) return null;
            for (int index = 0; index < entries.Count; index++)
            {
                if (string.Equals(entries[index].Name, name, StringComparison.OrdinalIgnoreCase)) return entries[index];
            }
            return null;
        }

        public static string Describe(List<Entry> entries)
        {
            // Null and empty lists print the same placeholder.
            if (entries == null || entries.Count == 0) return "(no data files)";
            StringBuilder text = new StringBuilder();
            for (int index = 0; index < entries.Count; index++)
            {
                if (index > 0) text.Append(", ");
                text.Append(entries[index].Describe());
            }
            return text.ToString();
        }

        // A digest of the whole list, built from each entry's hash and size.
        public static uint Digest(List<Entry> entries)
        {
            // 2166136261 and the 16777619 used in Mix are the 32-bit FNV-1a offset basis and
            // prime.
            uint hash = 2166136261u;
            // A null list returns the basis unchanged, the same as an empty list.
            if (entries == null) return hash;
            // Entries feed in list order, so reordering the list changes the digest, while names
            // are not mixed in at all.
            for (int index = 0; index < entries.Count; index++)
            {
                Entry entry = entries[index];
                hash = Mix(hash, (uint)(entry.Hash & 0xFFFFFFFF));
                hash = Mix(hash, (uint)(entry.Hash >> 32));
                // Only the low 32 bits of Size count, matching what Encode keeps.
                hash = Mix(hash, (uint)entry.Size);
            }
            return hash;
        }

        /// <summary>
        /// Feeds the four bytes of value lowest first, each as one FNV-1a step. The byte is XORed
        /// in, then multiplied by the prime, with the product wrapping modulo 2^32.
        /// </summary>
        public static uint Mix(uint hash, uint value)
        {
            hash ^= value & 0xFF; hash *= 16777619;
            hash ^= (value >> 8) & 0xFF; hash *= 16777619;
            hash ^= (value >> 16) & 0xFF; hash *= 16777619;
            hash ^= value >> 24; hash *= 16777619;
            return hash;
        }
    }
}
