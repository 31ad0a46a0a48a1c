/*
 * Small shared helpers: a Delay constant, a random-number source that forwards to Rng and can be
 * reseeded, and integer sign, minimum and maximum.
 */
namespace RALMENEX.Engine {
    
    public static class Glob {
        public const int Delay = 50;
        public static int Rand(int a) {
            return Rng.Rand(a);
        }
        public static void Reset(int seed) {
            Rng.Seed((uint)seed);
        }
        public static int Sign(int a) {
            return (a > 0) ? 1 : ((a < 0) ? -1 : 0);
        }
        public static int Min(int a, int b) {
            return (a < b) ? a : b;
        }
        public static int Max(int a, int b) {
            return (a > b) ? a : b;
        }
    }
}
