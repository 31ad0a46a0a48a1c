/*
 * Holds eight public integer fields with no behavior; each starts at zero.
 */
namespace RALMENEX.Game
{
    public class Obj
    {
        public int X;
        public int Y;
        public int XV;
        public int YV;
        public int VX;
        public int VY;
        public int R;
        public int H;
    }
}
