using System;
using System.Collections.Generic;
using System.Text;

namespace RALMENEX.Shared
{
    // The shared vocabulary of the internet directory: one compatibility
    // contract used by both peers and the master server. Everything is
    // fixed-width, little-endian and versioned.
    public static class MasterProtocol
    {
        /// <summary>
        /// Directory request format: changing it makes every header from the other side fail
        /// RequestLength.
        /// </summary>
        public const int Version = 1; // directory request format
        public const int GameProtocol = 3; // compatibility level inside FSET info

        public static readonly byte[] Magic =
        {
            (byte)'D', (byte)'P', (byte)'T', (byte)'M'
        };

        /// <summary>
        /// Layout: magic at 0, directory version at 4, operation at 6, body length at 8, status at
        /// 12, two reserved bytes at 14; 4+2+2+4+2+2 = 16.
        /// </summary>
        public const int HeaderSize = 16;
        /// <summary>
        /// Field offsets: name 0..63, build fingerprint 64..83, resource digest 84..103, zero
        /// reserve 104..115, map 116..123, port 124, players 126, rule bits 127, game protocol 128,
        /// zero reserve 129..131.
        /// </summary>
        public const int InfoSize = 132;  // registration body (advertised payload)
        public const int RowSize = 160;   // LIST row: id 16, address 4, lease 4, then the info
        public const int LeaseSize = 48;
        public const int AuthSize = 40;   // heartbeat/remove/host body
        public const int MaxServers = 128;
        public const int MaxServersPerIp = 4;
        /// <summary>
        /// 128 rows of 160 bytes plus 4 gives 20484 bytes, the largest body this constant allows.
        /// </summary>
        public const int MaxBodySize = MaxServers * RowSize + 4;
        public const int DefaultPort = 25145;

        public const ushort OpList = 1;
        public const ushort OpRegister = 2;
        public const ushort OpHeartbeat = 3;
        public const ushort OpRemove = 4;
        // NAT assistance.
        public const ushort OpRelayHost = 5; // host
        public const ushort OpRelayJoin = 6; // player
        // Data resources as content: a 16-byte request, or an authorization
        // followed by a manifest of at most DataManifest.MaxSize bytes.
        public const ushort OpManifest = 7;

        public const ushort StatusOk = 0;
        public const ushort StatusBadRequest = 1;
        public const ushort StatusUnauthorized = 2;
        public const ushort StatusConflict = 3;
        public const ushort StatusCapacity = 4;
        public const ushort StatusRedirect = 5;

        /// <summary>
        /// Bit 0 of a flags word; further flags need distinct bits.
        /// </summary>
        public const uint RelayAvailable = 1u << 0; // advertised: the directory can relay this session

        // Little-endian integer access.
        public static int Get16(byte[] b, int o) { return b[o] | (b[o + 1] << 8); }
        /// <summary>
        /// The top byte is widened to uint before the shift so a byte of 0x80 or more never passes
        /// through a negative int; bytes 01 00 00 80 read as 0x80000001.
        /// </summary>
        public static uint Get32(byte[] b, int o) { return (uint)(b[o] | (b[o + 1] << 8) | (b[o + 2] << 16) | ((uint)b[o + 3] << 24)); }
        /// <summary>
        /// Only the low 16 bits of v are stored; 70000 is written as 4464 with no error.
        /// </summary>
        public static void Put16(byte[] b, int o, int v) { b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); }
        public static void Put32(byte[] b, int o, uint v) { b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); b[o + 2] = (byte)(v >> 16); b[o + 3] = (byte)(v >> 24); }

        // The common frame header. Replies carry a status; requests always
        // carry zero in the status and reserved bytes.
        public static byte[] Header(ushort operation, int bodyLength, ushort status)
        {
            byte[] b = new byte[HeaderSize];
            Array.Copy(Magic, b, 4);
            Put16(b, 4, Version);
            Put16(b, 6, operation);
            Put32(b, 8, (uint)bodyLength);
            // A request built here must pass zero, because RequestLength and HeaderError reject
            // any request whose status or reserved bytes are nonzero.
            Put16(b, 12, status);
            Put16(b, 14, 0);
            return b;
        }

        // Validates a received header (not its body). Returns the number of
        // body bytes to read next, or -1 when the request is not even
        // syntactically plausible (bad magic/version/operation/length).
        public static int RequestLength(byte[] header)
        {
            // The header must hold at least HeaderSize bytes; fields are read before the magic is
            // checked, so a shorter array throws instead of returning -1.
            int op = Get16(header, 6);
            // A length of 2^31 or more turns negative here and then fails every size test below,
            // giving -1.
            int length = (int)Get32(header, 8);
            if (header[0] != Magic[0] || header[1] != Magic[1] || header[2] != Magic[2] || header[3] != Magic[3]) return -1;
            if (Get16(header, 4) != Version) return -1;
            if (Get16(header, 12) != StatusOk || Get16(header, 14) != 0) return -1;
            switch (op)
            {
                case OpList: return length == 0 ? 0 : -1;
                case OpRegister: return length == InfoSize ? InfoSize : -1;
                case OpHeartbeat:
                case OpRemove:
                case OpRelayHost: return length == AuthSize ? AuthSize : -1;
                // This body is exactly HeaderSize, 16 bytes.
                case OpRelayJoin: return length == HeaderSize ? HeaderSize : -1;
                case OpManifest:
                    // Two accepted shapes: exactly 16 bytes, or 40 to 1064 bytes (AuthSize plus up
                    // to MaxSize of manifest). Lengths 17 to 39 are rejected.
                    if (length == HeaderSize) return HeaderSize;
                    if (length >= AuthSize && length <= AuthSize + DataManifest.MaxSize) return length;
                    return -1;
                default: return -1;
            }
        }

        // Names why a header was rejected, or null when it is acceptable.
        public static string HeaderError(byte[] header)
        {
            // Checks run in the same order as RequestLength, so the first failing rule is the one
            // named.
            if (header[0] != Magic[0] || header[1] != Magic[1] || header[2] != Magic[2] || header[3] != Magic[3])
                return "magic-not-DPTM";
            if (Get16(header, 4) != Version) return "directory-version-mismatch";
            if (Get16(header, 12) != StatusOk || Get16(header, 14) != 0) return "nonzero-request-status";
            int op = Get16(header, 6);
            // Relies on operation codes being contiguous from OpList to OpManifest; a new
            // operation above 7 must move this bound or it is reported unknown.
            if (op < OpList || op > OpManifest) return "unknown-operation";
            // Only the body length can still fail here, since every other rule was checked above.
            if (RequestLength(header) < 0) return "invalid-body-length";
            return null;
        }

        // 128-bit identifier rendered as 32 lowercase hex characters.
        public static string IdToHex(byte[] id)
        {
            // Works for any length; a 16-byte id gives 32 characters, always lowercase.
            char[] c = new char[id.Length * 2];
            for (int i = 0; i < id.Length; i++)
            {
                c[i * 2] = "0123456789abcdef"[id[i] >> 4];
                c[i * 2 + 1] = "0123456789abcdef"[id[i] & 15];
            }
            return new string(c);
        }
        public static byte[] IdFromHex(string s)
        {
            // Accepts either case, so an id read back and re-rendered may differ in case from the
            // text given. Null for a null string, a wrong length or any non-hex character.
            if (s == null || s.Length != 32) return null;
            byte[] id = new byte[16];
            for (int i = 0; i < 16; i++)
            {
                int hi = HexDigit(s[i * 2]);
                int lo = HexDigit(s[i * 2 + 1]);
                if (hi < 0 || lo < 0) return null;
                id[i] = (byte)((hi << 4) | lo);
            }
            return id;
        }
        private static int HexDigit(char ch)
        {
            if (ch >= '0' && ch <= '9') return ch - '0';
            if (ch >= 'a' && ch <= 'f') return ch - 'a' + 10;
            if (ch >= 'A' && ch <= 'F') return ch - 'A' + 10;
            return -1;
        }

        public static bool IsPrintableAscii(string s)
        {
            // Accepts 32..126 inclusive; an empty string passes, so callers test Length
            // separately. A null string throws.
            foreach (char ch in s)
                if (ch < 32 || ch > 126) return false;
            return true;
        }
        // Reads a NUL-padded fixed-width ASCII field.
        public static string ReadAscii(byte[] b, int o, int len)
        {
            // A field with no NUL yields all len bytes; the scan never reads past o + len.
            int end = o;
            while (end < o + len && b[end] != 0) end++;
            return Encoding.ASCII.GetString(b, o, end - o);
        }
        // Writes a NUL-padded fixed-width ASCII field, truncating at len-1.
        public static void WriteAscii(byte[] b, int o, int len, string s)
        {
            Array.Clear(b, o, len);
            if (string.IsNullOrEmpty(s)) return;
            // Keeps at most len-1 characters so the field always ends in at least one NUL; a
            // 70-character name in the 64-byte field keeps 63. Each char is stored as its low 8
            // bits.
            int n = Math.Min(s.Length, len - 1);
            for (int i = 0; i < n; i++) b[o + i] = (byte)s[i];
        }
    }

    // The resource chain as portable content. Content of the same NAME may
    // hash differently on every machine (a map rebuild changes its bytes),
    // so identity is by name and compatibility by hash.
    //
    // The body is fixed width so the reply can be sized before the entries
    // are written: one count byte, then at most 255 entries of
    // name[12] + size[4] + hash[8]. Ordering is load order, which decides
    // which definition of a duplicate name wins.
    public static class DataManifest
    {
        /// <summary>
        /// 1024 bytes fit the count byte plus 42 entries: 1 + 42 * 24 = 1009.
        /// </summary>
        public const int MaxSize = 1024;
        /// <summary>
        /// Null when the file is missing or any step throws. Size comes from FileInfo, read before
        /// the stream is hashed.
        /// </summary>
        public static DataManifest.Entry HashFile(string path)
        {
            try
            {
                System.IO.FileInfo info = new System.IO.FileInfo(path);
                if (!info.Exists) return null;
                using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                using (System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                    byte[] d = sha.ComputeHash(fs);
                    // Only the file name is kept, so files of one name from different directories
                    // count as the same resource.
                    return new Entry { Name = System.IO.Path.GetFileName(path), Size = info.Length, Hash = Fold(d) };
                }
            }
            catch { return null; }
        }
        /// <summary>
        /// Size 0 marks a resource with no file behind it; Describe then omits the byte count. The
        /// 32-bit hash leaves the upper 32 bits zero.
        /// </summary>
        public static Entry Inline(string name, uint hash)
        {
            return new Entry { Name = name, Size = 0, Hash = hash };
        }
        /// <summary>
        /// The first 8 digest bytes, most significant first: a digest starting 01 02 03 04 05 06 07
        /// 08 folds to 0x0102030405060708. PutU64 then writes it little-endian.
        /// </summary>
        private static ulong Fold(byte[] digest)
        {
            ulong v = 0;
            for (int i = 0; i < 8; i++) v = (v << 8) | digest[i];
            return v;
        }

        public static byte[] Encode(System.Collections.Generic.List<Entry> entries)
        {
            if (entries == null) entries = new System.Collections.Generic.List<Entry>();
            // The count is one byte, so entries after the 255th are not written.
            int n = Math.Min(entries.Count, 255);
            byte[] b = new byte[1 + n * 24];
            b[0] = (byte)n;
            int q = 1;
            for (int k = 0; k < n; k++)
            {
                Entry e = entries[k];
                // Names are cut to 12 characters; a 12-character name fills the field with no NUL,
                // and Decode stops at 12. Name must be non-null.
                for (int i = 0; i < 12; i++) b[q + i] = i < e.Name.Length ? (byte)e.Name[i] : (byte)0;
                // Size is stored in 32 bits; larger values keep only their low 32 bits.
                MasterProtocol.Put32(b, q + 12, (uint)e.Size);
                PutU64(b, q + 12 + 4, e.Hash);
                q += 24;
            }
            return b;
        }
        public static System.Collections.Generic.List<Entry> Decode(byte[] buffer, int offset)
        {
            System.Collections.Generic.List<Entry> list = new System.Collections.Generic.List<Entry>();
            // Empty list for null or an offset at or past the end.
            if (buffer == null || offset >= buffer.Length) return list;
            int n = buffer[offset];
            int q = offset + 1;
            // Stops when the next 24 bytes would run past the buffer, so a short buffer yields
            // fewer entries than the count byte says, without error.
            for (int k = 0; k < n && q + 24 <= buffer.Length; k++, q += 24)
            {
                Entry e = new Entry();
                int end = q;
                while (end < q + 12 && buffer[end] != 0) end++;
                e.Name = System.Text.Encoding.ASCII.GetString(buffer, q, end - q);
                e.Size = MasterProtocol.Get32(buffer, q + 12);
                e.Hash = GetU64(buffer, q + 12 + 4);
                list.Add(e);
            }
            return list;
        }
        private static void PutU64(byte[] buffer, int at, ulong value)
        {
            for (int i = 0; i < 8; i++) buffer[at + i] = (byte)((value >> (8 * i)) & 0xff);
        }
        private static ulong GetU64(byte[] buffer, int at)
        {
            ulong v = 0;
            for (int i = 0; i < 8; i++) v |= ((ulong)buffer[at + i] << (8 * i));
            return v;
        }

        // A human comparison for two sets of resources that did not match.
        // Names are the identity, hashes are the truth: the same name with a
        // different hash is the case these messages exist for.
        public static string Compare(System.Collections.Generic.List<Entry> mine, System.Collections.Generic.List<Entry> theirs)
        {
            // Empty when either list is null, and also when nothing differs.
            if (mine == null || theirs == null) return "";
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
            for (int i = 0; i < mine.Count; i++)
                if (Find(theirs, mine[i].Name) == null) parts.Add(mine[i].Name + " (" + mine[i].Size.ToString() + " bytes) is on one machine only");
            for (int i = 0; i < theirs.Count; i++)
                if (Find(mine, theirs[i].Name) == null) parts.Add(theirs[i].Name + " (" + theirs[i].Size.ToString() + " bytes) is on one machine only");
            // List the shared names in the order each side has them.
            System.Collections.Generic.List<string> ours = new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<string> his = new System.Collections.Generic.List<string>();
            for (int i = 0; i < mine.Count; i++) if (Find(theirs, mine[i].Name) != null) ours.Add(mine[i].Name);
            for (int i = 0; i < theirs.Count; i++) if (Find(mine, theirs[i].Name) != null) his.Add(theirs[i].Name);
            // Only names both sides have take part, so extra files never count as an order change.
            // Only the first differing position is reported: A,B,C against B,A gives "the load
            // order of A and B differs".
            for (int i = 0; i < ours.Count && i < his.Count; i++)
                if (!string.Equals(ours[i], his[i], StringComparison.OrdinalIgnoreCase))
                {
                    parts.Add("the load order of " + ours[i] + " and " + his[i] + " differs");
                    break;
                }
            for (int i = 0; i < mine.Count; i++)
            {
                Entry o = Find(theirs, mine[i].Name);
                if (o == null) continue;
                // Size picks between the two messages; two Inline entries both have size 0 and so
                // always read as "same size".
                if (o.Hash != mine[i].Hash)
                {
                    if (o.Size != mine[i].Size) parts.Add(mine[i].Name + " differs: " + mine[i].Size.ToString() + " bytes vs " + o.Size.ToString() + " bytes");
                    else parts.Add(mine[i].Name + " differs: same size, different contents");
                }
            }
            // Parts appear in this order: files on one side only, then load order, then content
            // differences.
            return string.Join("; ", parts.ToArray());
        }
        // The join-time test: every resource of the session, by NAME and hash.
        public static bool IsSatisfiedBy(System.Collections.Generic.List<Entry> session, System.Collections.Generic.List<Entry> local)
        {
            // A null session needs nothing; a null local list fails any non-empty session because
            // Find returns null. Order and extra local files are ignored.
            if (session == null) return true;
            for (int i = 0; i < session.Count; i++)
            {
                Entry mine = Find(local, session[i].Name);
                if (mine == null || mine.Hash != session[i].Hash) return false;
            }
            return true;
        }
        // The session's resources that the local side lacks or holds in a
        // different version.
        public static System.Collections.Generic.List<Entry> Missing(System.Collections.Generic.List<Entry> session, System.Collections.Generic.List<Entry> local)
        {
            System.Collections.Generic.List<Entry> list = new System.Collections.Generic.List<Entry>();
            if (session == null) return list;
            // Same per-name test as IsSatisfiedBy, so an empty result here means IsSatisfiedBy
            // returns true for the same lists.
            for (int i = 0; i < session.Count; i++)
            {
                Entry mine = Find(local, session[i].Name);
                if (mine == null || mine.Hash != session[i].Hash) list.Add(session[i]);
            }
            return list;
        }
        /// <summary>
        /// Case-insensitive; with duplicate names the first in list order is returned, so only the
        /// earliest entry is ever compared.
        /// </summary>
        public static Entry Find(System.Collections.Generic.List<Entry> entries, string name)
        {
            if (entries == null) return null;
            for (int i = 0; i < entries.Count; i++)
                if (string.Equals(entries[i].Name, name, StringComparison.OrdinalIgnoreCase)) return entries[i];
            return null;
        }
        public static string Describe(System.Collections.Generic.List<Entry> entries)
        {
            if (entries == null || entries.Count == 0) return "(no data files)";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < entries.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(entries[i].Describe());
            }
            return sb.ToString();
        }

        // A compact, platform-independent digest of the declared data:
        // 32-bit FNV-1a over content hash and size, in load order.
        public static uint Digest(System.Collections.Generic.List<Entry> entries)
        {
            // FNV-1a 32-bit offset basis; null and empty lists both return it. Names are not mixed
            // in, so renaming a file keeps the digest, while reordering entries changes it.
            uint hash = 2166136261u;
            if (entries == null) return hash;
            for (int i = 0; i < entries.Count; i++)
            {
                Entry e = entries[i];
                hash = Mix(hash, (uint)(e.Hash & 0xffffffffUL));
                hash = Mix(hash, (uint)((e.Hash >> 32) & 0xffffffffUL));
                // Size is cut to 32 bits before mixing.
                hash = Mix(hash, (uint)e.Size);
            }
            return hash;
        }
        public static uint Mix(uint hash, uint value)
        {
            // Feeds the four bytes low first, each XORed in and then multiplied by the FNV prime
            // 16777619.
            hash ^= value & 0xffu; hash *= 16777619u;
            hash ^= (value >> 8) & 0xffu; hash *= 16777619u;
            hash ^= (value >> 16) & 0xffu; hash *= 16777619u;
            hash ^= (value >> 24) & 0xffu; hash *= 16777619u;
            return hash;
        }

        public sealed class Entry
        {
            public string Name = "";
            public long Size;
            public ulong Hash;
            /// <summary>
            /// The hash always shows as 16 hex digits; a Size of 0 drops the byte count.
            /// </summary>
            public string Describe() { return Size > 0 ? (Name + " (" + Size.ToString() + " bytes, " + Hash.ToString("x16") + ")") : (Name + " (" + Hash.ToString("x16") + ")"); }
        }
    }

    // The built-in resource chain has a fixed order and is the same on every
    // installation, so peers can agree on it without naming files.
    public static class DataSets
    {
        /// <summary>
        /// Order is the fallback chain, best first; Files[0] is the default when no name is
        /// requested.
        /// </summary>
        public static readonly string[] Files = { "doom2d.wad", "freedoom2d.wad", "aidoom2d.wad" };

        // The set name for a file: its name without extension, upper case.
        public static string Title(string fileName)
        {
            // Null becomes ""; "doom2d.wad" gives "DOOM2D".
            string name = System.IO.Path.GetFileNameWithoutExtension(fileName ?? "");
            return name.Length == 0 ? "" : name.ToUpperInvariant();
        }
        // The file that will actually be opened: an existing path as given,
        // otherwise the name (with ".wad" added) inside the data directory.
        public static string Resolve(string dataDirectory, string requested)
        {
            // An empty or blank request falls back to Files[0].
            string name = (requested ?? "").Trim();
            if (name.Length == 0) name = Files[0];
            // A relative name is tested against the current working directory, and an existing
            // file there wins over the data directory.
            if (System.IO.File.Exists(name)) return name;
            // "freedoom2d" becomes freedoom2d.wad inside dataDirectory. The returned path is not
            // checked for existence.
            if (!name.EndsWith(".wad", StringComparison.OrdinalIgnoreCase)) name += ".wad";
            return System.IO.Path.Combine(dataDirectory, name);
        }
        // Which of the known sets the local data directory can offer, in
        // the same best-first order as the fallback chain.
        public static System.Collections.Generic.List<string> Installed(string dataDirectory)
        {
            System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
            // A null or empty directory gives an empty list rather than searching the working
            // directory.
            if (string.IsNullOrEmpty(dataDirectory)) return list;
            for (int i = 0; i < Files.Length; i++)
                if (System.IO.File.Exists(System.IO.Path.Combine(dataDirectory, Files[i]))) list.Add(Files[i]);
            return list;
        }
        public static string DescribeInstalled(string dataDirectory)
        {
            System.Collections.Generic.List<string> list = Installed(dataDirectory);
            if (list.Count == 0) return "ни одного (Data пуста)";
            System.Collections.Generic.List<string> titles = new System.Collections.Generic.List<string>();
            for (int i = 0; i < list.Count; i++) titles.Add(Title(list[i]));
            return string.Join(", ", titles.ToArray());
        }
    }

    // The advertised payload: everything a player needs to recognize a
    // session before joining it.
    public sealed class MasterSessionInfo
    {
        public string Name = "DPT.DOOM COOP";
        public byte[] BuildFingerprint = new byte[20];
        public byte[] ResourceDigest = new byte[20];
        public string MapText = "MAP01";
        public int Port = 5041;
        public int Players = 2;
        public int RuleBits;
        public int GameProtocol = MasterProtocol.GameProtocol;

        public byte[] Encode()
        {
            // BuildFingerprint and ResourceDigest must hold at least 20 bytes or Array.Copy
            // throws. Bytes 104..115 are never written and stay zero, which Validate requires.
            byte[] b = new byte[MasterProtocol.InfoSize];
            MasterProtocol.WriteAscii(b, 0, 64, Name);
            Array.Copy(BuildFingerprint, 0, b, 64, 20);
            Array.Copy(ResourceDigest, 0, b, 84, 20);
            MasterProtocol.WriteAscii(b, 116, 8, MapText);
            // Port keeps its low 16 bits and Players, RuleBits and GameProtocol their low 8, so
            // out-of-range values wrap instead of failing.
            MasterProtocol.Put16(b, 124, Port);
            b[126] = (byte)Players;
            b[127] = (byte)RuleBits;
            b[128] = (byte)GameProtocol;
            // 129..131 stay zero: those bytes are the protocol reserve.
            return b;
        }
        /// <summary>
        /// Checks nothing and needs offset + 132 readable bytes; Validate is the gate for the same
        /// bytes.
        /// </summary>
        public static MasterSessionInfo Decode(byte[] buffer, int offset)
        {
            MasterSessionInfo info = new MasterSessionInfo();
            info.Name = MasterProtocol.ReadAscii(buffer, offset, 64);
            Array.Copy(buffer, offset + 64, info.BuildFingerprint, 0, 20);
            Array.Copy(buffer, offset + 84, info.ResourceDigest, 0, 20);
            info.MapText = MasterProtocol.ReadAscii(buffer, offset + 116, 8);
            info.Port = MasterProtocol.Get16(buffer, offset + 124);
            info.Players = buffer[offset + 126];
            info.RuleBits = buffer[offset + 127];
            info.GameProtocol = buffer[offset + 128];
            return info;
        }
        // Validation for the master, which is the authority on what may be
        // advertised: verified names and maps, known rule bits, and a
        // protocol that matches, so an advert can never point at a session
        // its client cannot actually join. Returns an error string or null.
        public static string Validate(byte[] buffer, int offset)
        {
            string name = MasterProtocol.ReadAscii(buffer, offset, 64);
            // ReadAscii stops at the first NUL, so any text after it is ignored here.
            if (name.Length == 0 || !MasterProtocol.IsPrintableAscii(name)) return "invalid-name";
            string map = MasterProtocol.ReadAscii(buffer, offset + 116, 8);
            if (map.Length == 0 || !MasterProtocol.IsPrintableAscii(map)) return "invalid-map-text";
            if (MasterProtocol.Get16(buffer, offset + 124) == 0) return "invalid-game-port";
            int players = buffer[offset + 126];
            if (players < 1 || players > 4) return "invalid-player-count";
            // Only the five low rule bits (0x1F) may be set.
            if ((buffer[offset + 127] & ~0x1F) != 0) return "unknown-rule-bits";
            if (buffer[offset + 128] != MasterProtocol.GameProtocol) return "game-protocol-mismatch";
            for (int i = offset + 129; i < offset + 132; i++) if (buffer[i] != 0) return "nonzero-reserved";
            // The 12 bytes between the resource digest and the map text are reserve as well.
            for (int i = offset + 104; i < offset + 116; i++) if (buffer[i] != 0) return "nonzero-reserved";
            if (!map.StartsWith("MAP", StringComparison.Ordinal)) return "invalid-map-name";
            int number;
            // Exactly "MAP" plus two characters parsing to 1..99: "MAP07" passes, "MAP7" and
            // "MAP00" do not.
            if (map.Length != 5 || !int.TryParse(map.Substring(3), out number) || number < 1 || number > 99)
                return "invalid-map-name";
            return null;
        }
    }

    // A server's identity within the directory.
    public sealed class MasterServerEntry
    {
        public byte[] Id = new byte[16];
        public byte[] Address = new byte[4];
        public uint LeaseSecondsLeft;
        public MasterSessionInfo Info;
        public bool RelayAvailable;

        /// <summary>
        /// Bytes in array order, Address[0] first: 7F 00 00 01 renders as 127.0.0.1.
        /// </summary>
        public string AddressText { get { return Address[0].ToString() + "." + Address[1].ToString() + "." + Address[2].ToString() + "." + Address[3].ToString(); } }
    }

    // Portable layout: saves and settings under user/ beside the executable
    // when a "portable.txt" lies next to it; otherwise the executable's own
    // directory.
    public static class PortablePaths
    {
        public static string GetExeDirectory()
        {
            return System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
        }
        /// <summary>
        /// Creates user/ on first use when portable.txt is present; otherwise returns the
        /// executable directory itself.
        /// </summary>
        public static string GetDataDirectory()
        {
            string dir = GetExeDirectory();
            if (System.IO.File.Exists(System.IO.Path.Combine(dir, "portable.txt")))
            {
                string userDir = System.IO.Path.Combine(dir, "user");
                if (!System.IO.Directory.Exists(userDir)) System.IO.Directory.CreateDirectory(userDir);
                return userDir;
            }
            return dir;
        }
    }
}
