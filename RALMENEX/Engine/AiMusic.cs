using System;
using RALMENEX.Audio;

namespace RALMENEX.Engine
{
    /// <summary>
    /// Music of our own design, written as a DMM song. Each level composes one from its own seed: patterns of four bars
    /// with a lead, a bass, chords and drums. The composition is a pure function of its seed, and each track is
    /// loaded back through the player before it is used, so a track that fails to load gives null.
    /// </summary>
    internal static class AiMusic
    {
        /// <summary>Half a bar.</summary>
        const int Ticks = 64;
        /// <summary>
        /// 64 ticks make half a bar, so a bar is 128 ticks, a beat 32, an eighth 16 and a pattern
        /// 512.
        /// </summary>
        const int PatternTicks = Ticks * 8;     // four bars a pattern
        const int BarTicks = Ticks * 2;
        const int BeatTicks = Ticks / 2;

        public static readonly int Count = 6;
        public static readonly string[] InstrumentNames = Instruments.PlainNames;

        /// <summary>Writes the song for one level, null if it does not load.</summary>
        public static byte[] Track(uint seed, int index, string[] instrumentNames)
        {
            DmmSong song = new DmmSong();
            song.Version = 0;
            for (int i = 0; instrumentNames != null && i < instrumentNames.Length; i++) song.Instruments.Add(instrumentNames[i]);

            AiArt.Rand rnd = new AiArt.Rand(AiArt.Hash("music" + index, seed));
            int root = 44 + rnd.Below(12) - 6;          // the register, every level its own key
            // These are semitone offsets from the root, one chord per bar.
            int[] chords = new int[] { 0, 8, 3, 10 };
            int[] minor = new int[] { 0, 2, 3, 5, 7, 8, 10 };
            int patterns = 8 + rnd.Below(4);

            for (int p = 0; p < patterns; p++)
            {
                DmmPattern pattern = new DmmPattern();
                pattern.Length = PatternTicks;
                // four bars a pattern, the chord changing every bar
                for (int bar = 0; bar < 4; bar++)
                {
                    int at = bar * BarTicks;
                    // p * 4 is a multiple of 4, so this is just bar. Every pattern runs the same
                    // four-chord progression from its first chord.
                    int here = (p * 4 + bar) % chords.Length;
                    int chordRoot = root + chords[here];
                    // Each writer draws from the one generator. Reordering these calls changes
                    // every later note for the same seed.
                    WriteBass(pattern, at, chordRoot, ref rnd);
                    WriteChords(pattern, at, chordRoot, rnd);
                    WriteLead(pattern, at, root, minor, chordRoot, ref rnd);
                    WriteDrums(pattern, at, ref rnd);
                }
                song.Patterns.Add(pattern);
                song.Orders.Add((byte)p);
            }
            // The order list plays the patterns in sequence and ends with 255.
            song.Orders.Add(255);
            byte[] bytes = DmmWriter.Write(song);
            // The bytes are loaded back through the player, and the track is used only when that
            // load succeeds.
            if (DmmModule.Load(bytes, null) == null) return null;
            return bytes;
        }

        /// <summary>The root of a bar an octave down, on the one and halfway through the bar.</summary>
        static void WriteBass(DmmPattern pattern, int barAt, int chordRoot, ref AiArt.Rand rnd)
        {
            int low = chordRoot - 12;
            Add(pattern, 1, barAt, low, 2, 100);
            Add(pattern, 1, barAt + BarTicks / 2, low, 2, 92);
            if (rnd.Below(3) == 0) Add(pattern, 1, barAt + 3 * BeatTicks, low - 5, 2, 80);
        }

        /// <summary>The harmony, a triad spread a little in time on one voice and an octave up on another.</summary>
        static void WriteChords(DmmPattern pattern, int barAt, int chordRoot, AiArt.Rand rnd)
        {
            int[] triad = new int[] { 0, 3, 7 };
            for (int voice = 0; voice < triad.Length; voice++)
            {
                // Voices enter 6 ticks apart. The upper voice starts one beat after the lower.
                Add(pattern, 2, barAt + voice * 6, chordRoot + triad[voice], 4, 74);
                Add(pattern, 3, barAt + BeatTicks + voice * 6, chordRoot + triad[voice] + 12, 5, 62);
            }
        }

        /// <summary>The lead, a walk of the minor scale in eighth notes, with rests and chord tones.</summary>
        static void WriteLead(DmmPattern pattern, int barAt, int root, int[] scale, int chordRoot, ref AiArt.Rand rnd)
        {
            int at = rnd.Below(scale.Length);
            // 128 / 16 gives eight eighth-note slots a bar.
            for (int i = 0; i < BarTicks / 16; i++)
            {
                int tick = barAt + i * 16;
                if (rnd.Below(100) < 22) continue;            // about a fifth of the slots rest
                int step = rnd.Below(100);
                if (step < 30) at = at;                        // a repeated note
                else if (step < 70) at += rnd.Below(2) == 0 ? 1 : -1;   // a step up or down the scale
                else at += rnd.Below(2) == 0 ? 2 : -2;                  // or a skip of two steps
                while (at < 0) at += scale.Length;
                while (at >= scale.Length) at -= scale.Length;
                int note = root + scale[at];
                // The slot index picks the chord tone in turn: root, third (3), then fifth (7).
                if (rnd.Below(100) < 45) note = chordRoot + (i % 3 == 0 ? 0 : i % 3 == 1 ? 3 : 7) + 12;  // a chord tone an octave up
                // Pitches are held to 30 through 90 whatever the chord and scale give.
                if (note < 30) note = 30;
                if (note > 90) note = 90;
                Add(pattern, 0, tick, note, 1, 70 + rnd.Below(30));
            }
        }

        /// <summary>The beat, kick and snare at fixed places in the bar, and a hi-hat on the eighths that comes and goes.</summary>
        static void WriteDrums(DmmPattern pattern, int barAt, ref AiArt.Rand rnd)
        {
            const int kick = 40, snare = 52, hat = 64;
            // Kicks fall at ticks 0, 64 and 80 of the bar, and snares at 32 and 96, on beats two
            // and four.
            Add(pattern, 7, barAt, kick, 6, 110);
            Add(pattern, 7, barAt + BarTicks / 2, kick, 6, 100);
            Add(pattern, 7, barAt + BarTicks / 2 + 16, kick, 6, 80);
            Add(pattern, 7, barAt + BeatTicks, snare, 6, 100);
            Add(pattern, 7, barAt + 3 * BeatTicks, snare, 6, 100);
            for (int i = 0; i < 8; i++)
                if (rnd.Below(100) >= 25) Add(pattern, 7, barAt + i * BarTicks / 8, hat, 6, 40 + rnd.Below(25));
        }

        /// <summary>One note, dropped when its channel already has one at that tick.</summary>
        static void Add(DmmPattern pattern, int channel, int at, int note, int instrument, int volume)
        {
            // Eight channels, 0 to 7; drums use channel 7.
            if (channel < 0 || channel >= DmmModule.Channels) return;
            if (at < 0 || at >= PatternTicks) return;
            System.Collections.Generic.List<DmmEvent> events = pattern.Channels[channel];
            for (int i = 0; i < events.Count; i++)
                if (events[i].At == at) return;
            DmmEvent e = new DmmEvent();
            e.At = at;
            // Notes and volumes are held to 0 through 127, with volume never below 1.
            e.Note = Math.Max(0, Math.Min(127, note));
            e.Instrument = instrument;
            e.Volume = Math.Max(1, Math.Min(127, volume));
            events.Add(e);
        }
    }
}
