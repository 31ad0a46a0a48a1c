/*
 * Groups per-player state as public mutable fields with no methods or validation; each instance
 * creates and owns its own Obj.
 */
namespace RALMENEX.Game
{
    public sealed class PlayerData
    {
        /// <summary>
        /// readonly fixes only the reference, so the Obj's fields stay writable while the object
        /// itself is never null or replaced.
        /// </summary>
        public readonly Obj O = new Obj();
        public int LookY;
        public int St;
        public int S;
        public int Life;
        public int Armor;
        public int Hit;
        public int HitO;
        public int Pain;
        public int Air;
        public int Invl;
        public int Suit;
        public int D;
        public int Frag;
        public int Ammo;
        public int Shel;
        public int Rock;
        public int Cell;
        public int Fuel;
        public int Kills;
        public int Secrets;
        /// <summary>
        /// These byte fields, like F, DrawSt, Color and Keys below, hold only 0 to 255.
        /// </summary>
        public byte Fire;
        public byte CWpn;
        public byte CSnd;
        public byte Amul;
        public int Wpns;
        public int Wpn;
        public byte F;
        public byte DrawSt;
        public byte Color;
        public int Id;
        public byte Keys;
        public int Lives;
        public int Ku;
        public int Kd;
        public int Kl;
        public int Kr;
        public int Kf;
        public int Kj;
        public int Kwl;
        public int Kwr;
        public int Kp;
    }
}
