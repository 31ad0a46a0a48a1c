/*
 * Reads values one after another from a byte array, and each call moves a shared cursor past the
 * bytes it used, so fields must be read in the order they were stored. Short and Int go through
 * BitConverter.
 */
using System;
using System.Text;

namespace RALMENEX.Engine
{
    /// <summary>Little-endian reader of saved games and map blocks, from an offset of a byte array.</summary>
    public sealed class BinReader
    {
        private readonly byte[] data;
        private int pos;

        public BinReader(byte[] data, int pos = 0)
        {
            this.data = data;
            this.pos = pos;
        }

        public byte Byte()
        {
            return data[pos++];
        }

        public short Short()
        {
            short v = BitConverter.ToInt16(data, pos);
            pos += 2;
            return v;
        }

        public int Int()
        {
            int v = BitConverter.ToInt32(data, pos);
            pos += 4;
            return v;
        }

        /// <summary>An 8-byte NUL-padded name.</summary>
        public string Name8()
        {
            // The text stops at the first NUL, but the cursor always moves a full 8 bytes. For
            // example, "AB" followed by six NULs gives "AB".
            int n = 0;
            while (n < 8 && data[pos + n] != 0) n++;
            string s = Encoding.GetEncoding(28591).GetString(data, pos, n);
            pos += 8;
            return s;
        }

        /// <summary>Fills the whole array.</summary>
        public void ReadInto(byte[] a)
        {
            // The target array's length sets how many bytes are read. An empty array reads nothing
            // and leaves the cursor where it is.
            Buffer.BlockCopy(data, pos, a, 0, a.Length);
            pos += a.Length;
        }
    }
}
