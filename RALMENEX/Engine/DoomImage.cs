/*
 * Holds a W by H picture as a buffer of W*H bytes, plus Left and Top offsets.
 */
namespace RALMENEX.Engine
{
    public sealed class DoomImage
    {
        public int W, H, Left, Top;
        public byte[] Pixels;

        public DoomImage(int w, int h, int left, int top)
        {
            W = w; H = h; Left = left; Top = top;
            Pixels = new byte[w * h];
        }
    }
}
