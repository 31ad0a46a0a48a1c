/*
 * Defines the framing and constants of the master protocol. Every message starts with a 16-byte
 * header of magic, version, operation, body length, status and a zero word, with every multi-byte
 * number stored least significant byte first. Header builds that frame, and RequestLength and
 * HeaderError judge a request header. The first returns the allowed body length for its operation,
 * and the second returns a short reason. The remaining helpers convert 16-byte ids to and from 32
 * hex digits, and read and write zero-padded ASCII fields.
 */
using System;

namespace RALMENEX.Shared
{
    public static class MasterProtocol
    {
        public static readonly byte[] Magic = new byte[] { (byte)'D', (byte)'P', (byte)'T', (byte)'M' };
        public const int Version = 1;
        /// <summary>
        /// MasterSessionInfo defaults to this level, and Validate refuses session info whose byte
        /// 128 holds any other.
        /// </summary>
        public const int GameProtocol = 3;
        public const int HeaderSize = 16;
        public const int InfoSize = 132;
        /// <summary>
        /// 160 bytes: id, address, lease seconds, session record and relay field, in the order List
        /// reads them.
        /// </summary>
        public const int RowSize = 16 + 4 + 4 + InfoSize + 4;
        /// <summary>
        /// 48 bytes: the 40-byte auth followed by three 4-byte fields, of which Register reads the
        /// first two.
        /// </summary>
        public const int LeaseSize = 16 + 20 + 4 + 4 + 4;
        public const int AuthSize = 16 + 20 + 4;
        public const int MaxServers = 128;
        public const int MaxServersPerIp = 4;
        /// <summary>
        /// The largest List reply is a 4-byte count plus 128 rows of 160 bytes, 20484 bytes in all.
        /// MasterClient refuses any reply body longer than this.
        /// </summary>
        public const int MaxBodySize = 4 + MaxServers * RowSize;
        public const int DefaultPort = 25145;

        public const ushort OpList = 1;
        public const ushort OpRegister = 2;
        public const ushort OpHeartbeat = 3;
        public const ushort OpRemove = 4;
        public const ushort OpRelayHost = 5;
        public const ushort OpRelayJoin = 6;
        public const ushort OpManifest = 7;

        public const ushort StatusOk = 0;
        public const ushort StatusBadRequest = 1;
        public const ushort StatusUnauthorized = 2;
        public const ushort StatusConflict = 3;
        public const ushort StatusCapacity = 4;
        public const ushort StatusRedirect = 5;

        // Value of the trailing 4-byte field of a LIST row when relay is offered.
        public const uint RelayAvailable = 1u;

        /// <summary>
        /// Returns 0 through 65535 from two little-endian bytes.
        /// </summary>
        public static int Get16(byte[] buffer, int offset) { return buffer[offset] | (buffer[offset + 1] << 8); }
        public static uint Get32(byte[] buffer, int offset)
        {
            return (uint)buffer[offset] | ((uint)buffer[offset + 1] << 8) |
                   ((uint)buffer[offset + 2] << 16) | ((uint)buffer[offset + 3] << 24);
        }
        public static void Put16(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
        }
        public static void Put32(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
            buffer[offset + 3] = (byte)(value >> 24);
        }

        /// <summary>
        /// Every request MasterClient builds carries status 0, and RequestLength refuses a request
        /// whose status or final word is nonzero.
        /// </summary>
        public static byte[] Header(ushort operation, int bodyLength, ushort status)
        {
            byte[] header = new byte[HeaderSize];
            Array.Copy(Magic, header, 4);
            Put16(header, 4, Version);
            Put16(header, 6, operation);
            Put32(header, 8, (uint)bodyLength);
            Put16(header, 12, status);
            Put16(header, 14, 0);
            return header;
        }

        // Returns the request body length for a known operation, or -1 when the header
        // is malformed or the length does not fit the operation.
        public static int RequestLength(byte[] header)
        {
            int operation = Get16(header, 6);
            // A declared length with the top bit set becomes negative here and matches no allowed
            // value.
            int declared = (int)Get32(header, 8);
            if (header[0] != Magic[0] || header[1] != Magic[1] ||
                header[2] != Magic[2] || header[3] != Magic[3])
            {
                return -1;
            }
            if (Get16(header, 4) != Version || Get16(header, 12) != 0 || Get16(header, 14) != 0)
            {
                return -1;
            }
            // Each operation accepts exactly one body length, except OpManifest. There, 16 bytes
            // is a fetch by session id and 40 to 1064 bytes is a publish of auth plus manifest.
            // HeaderSize serves here only as the number 16, the length of a session id.
            switch (operation)
            {
                case OpList: return declared == 0 ? 0 : -1;
                case OpRegister: return declared == InfoSize ? InfoSize : -1;
                case OpHeartbeat:
                case OpRemove:
                case OpRelayHost: return declared == AuthSize ? AuthSize : -1;
                case OpRelayJoin: return declared == HeaderSize ? HeaderSize : -1;
                case OpManifest:
                    if (declared == HeaderSize) return HeaderSize;
                    // AuthSize + MaxSize = 1064 is the largest publish body.
                    if (declared >= AuthSize && declared <= AuthSize + DataManifest.MaxSize) return declared;
                    return -1;
                default: return -1;
            }
        }

        // Same checks for a header read from a peer. Returns a description of the
        // problem, or null when the header is acceptable.
        public static string HeaderError(byte[] header)
        {
            if (header[0] != Magic[0] || header[1] != Magic[1] || header[2] != Magic[2] || header[3] != Magic[3])
            {
                return "magic-not-DPTM";
            }
            if (Get16(header, 4) != Version)
            {
                return "directory-version-mismatch";
            }
            if (Get16(header, 12) != 0 || Get16(header, 14) != 0)
            {
                return "nonzero-request-status";
            }
            // Unknown operations get their own reason here, so the check below can only fail for a
            // known operation with a wrong length.
            int operation = Get16(header, 6);
            if (operation != OpList && operation != OpRegister && operation != OpHeartbeat &&
                operation != OpRemove && operation != OpRelayHost && operation != OpRelayJoin &&
                operation != OpManifest)
            {
                return "unknown-operation";
            }
            if (RequestLength(header) < 0)
            {
                return "invalid-body-length";
            }
            return null;
        }

        /// <summary>
        /// Writes two lowercase digits per byte, high nibble first, so {0xAB, 0x01} gives "ab01".
        /// </summary>
        public static string IdToHex(byte[] id)
        {
            char[] digits = "0123456789abcdef".ToCharArray();
            char[] text = new char[id.Length * 2];
            for (int index = 0; index < id.Length; index++)
            {
                text[index * 2] = digits[id[index] >> 4];
                text[index * 2 + 1] = digits[id[index] & 15];
            }
            return new string(text);
        }

        public static byte[] IdFromHex(string text)
        {
            // Only exactly 32 characters decode, into 16 bytes. Digits of either case are
            // accepted, and any other character makes the result null.
            if (text == null || text.Length != 32) return null;
            byte[] id = new byte[16];
            for (int index = 0; index < 16; index++)
            {
                int high = HexDigit(text[index * 2]);
                int low = HexDigit(text[index * 2 + 1]);
                if (high < 0 || low < 0) return null;
                id[index] = (byte)((high << 4) | low);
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

        /// <summary>
        /// An empty string passes, so callers check length separately, as Validate does.
        /// </summary>
        public static bool IsPrintableAscii(string text)
        {
            foreach (char ch in text)
            {
                if (ch < 32 || ch > 126) return false;
            }
            return true;
        }

        /// <summary>
        /// Stops at the first zero or after length bytes, so a full field without a terminator
        /// still reads as length characters.
        /// </summary>
        public static string ReadAscii(byte[] buffer, int offset, int length)
        {
            int end = offset;
            while (end < offset + length && buffer[end] != 0) end++;
            return System.Text.Encoding.ASCII.GetString(buffer, offset, end - offset);
        }

        public static void WriteAscii(byte[] buffer, int offset, int length, string text)
        {
            // The whole field is cleared first, so a shorter text leaves no bytes from an earlier
            // value behind.
            Array.Clear(buffer, offset, length);
            if (string.IsNullOrEmpty(text)) return;
            // At most length - 1 characters are copied, each reduced to its low byte, so the field
            // always ends in a zero. In an 8-byte field, "MAP01" fits whole and "ABCDEFGHIJ" keeps
            // "ABCDEFG".
            int count = Math.Min(text.Length, length - 1);
            for (int index = 0; index < count; index++)
            {
                buffer[offset + index] = (byte)text[index];
            }
        }
    }
}
