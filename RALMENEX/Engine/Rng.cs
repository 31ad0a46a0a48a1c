/*
 * Holds one global linear congruential state shared by every caller. Seed sets it and Rand
 * advances it once per call. NewSeed derives a nonzero seed from the tick count without touching
 * the state.
 */
using System;

namespace RALMENEX.Engine
{
    // Линейный конгруэнтный генератор: STATE = STATE*214013 + 2531011, результат берётся из битов 16..30.
    public static class Rng
    {
        private const uint Multiplier = 214013u;
        private const uint Increment  = 2531011u;
        private static uint state = 1;

        public static uint State { get { return state; } }

        public static void Seed(uint value) { state = value == 0 ? 1u : value; }

        public static int Rand(int a)
        {
            // A non-positive a returns 0 and leaves the state unchanged. Example: from state 1 the
            // step gives 2745024, bits 16..30 give 41, so Rand(10) returns 1. The multiply wraps
            // modulo 2^32.
            if (a <= 0) return 0;
            state = state * Multiplier + Increment;
            return (int)((state >> 16) & 32767) % a;
        }

        public static uint NewSeed()
        {
            uint seed = (uint)Environment.TickCount;
            seed *= 2654435761u;
            seed += 2654435769u;
            if (seed == 0) seed = 1;
            return seed;
        }
    }
}
