/*
 * Accumulates bytes in a memory stream. Short and Int are built from Byte, so values come out
 * least significant byte first, and ToArray returns everything written so far.
 */
using System.IO;
using System.Text;

namespace RALMENEX.Engine
{
    /// <summary>Little-endian writer of saved games and map lumps.</summary>
    public sealed class BinWriter
    {
        private readonly MemoryStream ms = new MemoryStream();

        public void Byte(int v)
        {
            ms.WriteByte((byte)v);
        }

        public void Short(int v)
        {
            // Short(0x1234) writes 34 then 12; bits above 16 are dropped by the byte casts.
            Byte(v);
            Byte(v >> 8);
        }

        public void Int(int v)
        {
            Short(v);
            Short(v >> 16);
        }

        public void Bytes(byte[] b)
        {
            ms.Write(b, 0, b.Length);
        }

        /// <summary>A name as 8 bytes, cut at 8 and padded with NULs.</summary>
        public void Name8(string s)
        {
            byte[] b = new byte[8];
            // At most 8 chars are encoded, with code page 28591; unused bytes stay zero, and a
            // null name writes eight zero bytes.
            Encoding.GetEncoding(28591).GetBytes(s ?? "", 0, System.Math.Min(8, (s ?? "").Length), b, 0);
            Bytes(b);
        }

        public byte[] ToArray()
        {
            return ms.ToArray();
        }
    }
}
