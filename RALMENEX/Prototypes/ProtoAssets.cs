/*
 * Looks up a stored Base64 string by file name and decodes it to bytes, returning null when the
 * name is absent or the text isn't valid Base64.
 */
using System;
using System.Collections.Generic;

namespace RALMENEX.Prototypes
{
    internal static partial class ProtoAssets
    {
        private static Dictionary<string, string> blobs;

        public static byte[] Get(string fileName)
        {
            // Build is called on first use, while blobs is still null.
            if (blobs == null) Build();
            string s;
            if (!blobs.TryGetValue(fileName, out s)) return null;
            try
            {
                return Convert.FromBase64String(s);
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
