/*
 * Plays sound effect lumps through the RALMENEX.Audio mixer. Play fetches a lump by id and parses
 * it once into signed 8-bit samples with a rate and loop points. It caches the result and copies
 * it into a mixer channel. Init starts audio with SndVol, and Done empties the cache and then
 * shuts audio down. TryParse and Diagnose run the same parser without playing anything.
 */
using System;
using System.Collections.Generic;
using AudioSystem = RALMENEX.Audio.Audio;

namespace RALMENEX.Engine
{
    // Звуковые эффекты: инициализация, воспроизведение, громкость
    public static class Sound
    {
        public static int SndVol = 50;
        public const int NumChannels = 16;

        public static void Init()
        {
            AudioSystem.Start();
            AudioSystem.SetVolume(SndVol);
        }

        public static void Done()
        {
            FreeChunks();
            AudioSystem.Shutdown();
        }

        public static void Volume(int v)
        {
            // Clamped to 0..128 before it is applied, so 200 becomes 128 and -5 becomes 0.
            SndVol = v < 0 ? 0 : (v > 128 ? 128 : v);
            AudioSystem.SetVolume(SndVol);
        }

        // DS*-лампы: 8- или 16-байтная шапка + 8-битные отсчёты
        private sealed class CachedSound { public sbyte[] Data; public int Rate, LoopStart, LoopLength; public string Name; }
        /// <summary>
        /// Keyed by resource id. A null parse result is cached as well, so a broken lump is loaded
        /// and parsed only once.
        /// </summary>
        private static readonly Dictionary<int, CachedSound> cache = new Dictionary<int, CachedSound>();

        private static CachedSound Get(int id)
        {
            CachedSound c;
            if (cache.TryGetValue(id, out c)) return c;
            byte[] raw = Wad.LoadRes(id);
            CachedSound s = Parse(id, raw);
            cache[id] = s;
            return s;
        }

        private static CachedSound Parse(int id, byte[] raw)
        {
            if (raw == null || raw.Length < 8) return null;
            int len, rate, loopPos, loopLen, headerLen;
            ushort l16 = BitConverter.ToUInt16(raw, 0), r16 = BitConverter.ToUInt16(raw, 2);
            // The 8-byte header is chosen when the first word is a positive length that fits in
            // the data and the second word is a rate of 4000..48000. Otherwise the 16-byte header
            // with 32-bit fields is read. For example, 5000 samples at 11025 Hz pass the first
            // test only if the lump has at least 5008 bytes.
            if (l16 > 0 && l16 + 8 <= raw.Length && r16 >= 4000 && r16 <= 48000)
            {
                len = l16; rate = r16;
                loopPos = BitConverter.ToUInt16(raw, 4); loopLen = BitConverter.ToUInt16(raw, 6);
                headerLen = 8;
            }
            else
            {
                if (raw.Length < 16) return null;
                len = BitConverter.ToInt32(raw, 0); rate = BitConverter.ToInt32(raw, 4);
                loopPos = BitConverter.ToInt32(raw, 8); loopLen = BitConverter.ToInt32(raw, 12);
                headerLen = 16;
            }
            if (len <= 0 || len > raw.Length - headerLen) return null;
            // Rates out of range fall back to 11025. A loop start outside the samples becomes 0,
            // and a loop that runs past the end is dropped.
            if (rate <= 1000 || rate > 48000) rate = 11025;

            sbyte[] data = new sbyte[len];
            // Bytes are reinterpreted as signed, so 0x80 becomes -128 and 0x7F stays 127.
            for (int i = 0; i < len; i++) data[i] = (sbyte)raw[headerLen + i];
            return new CachedSound { Data = data, Rate = rate, LoopStart = loopPos >= 0 && loopPos < len ? loopPos : 0, LoopLength = loopLen > 0 && loopPos + loopLen <= len ? loopLen : 0, Name = id >= 0 ? Wad.GetResName(id) : "" };
        }

        public static bool TryParse(byte[] raw, out int length, out int rate, out int loopStart, out int loopLength)
        {
            length = rate = loopStart = loopLength = 0;
            // An id of -1 skips the resource name lookup.
            CachedSound s = Parse(-1, raw);
            if (s == null) return false;
            length = s.Data.Length; rate = s.Rate; loopStart = s.LoopStart; loopLength = s.LoopLength;
            return true;
        }

        public static int Play(Res.Locked s, int channel, int rate, int volume)
        {
            if (s == null) return -1;
            if (!AudioSystem.Available) return -1;
            CachedSound c = Get(s.Id);
            if (c == null) return -1;

            var mixer = AudioSystem.Mixer;
            // A negative channel asks the mixer for a free one. Any result outside
            // 0..NumChannels-1 gives -1.
            int ch = channel < 0 ? mixer.FindFreeChannel() : channel;
            if (ch < 0 || ch >= NumChannels) return -1;

            var target = mixer.GetChannel(ch);
            if (target == null) return -1;
            // Generation is raised and the channel switched off before its fields change. Active
            // is set last, so the channel is on only once every field holds the new sound.
            target.Generation++;
            target.Active = false;
            target.Data = c.Data;
            target.Length = c.Data.Length;
            target.Rate = c.Rate;
            target.Position = 0;
            // volume is on a 0..255 scale and capped at 1 before the 0.9 factor, so 255 gives 0.9
            // and 128 gives about 0.45.
            target.Volume = Math.Min(1f, volume / 255f) * 0.9f;
            target.Loop = c.LoopLength > 0;
            target.LoopStart = c.LoopStart;
            target.LoopLength = c.LoopLength;
            target.Active = true;
            return ch;
        }

        public static void Stop(int channel)
        {
            if (!AudioSystem.Available) return;
            var target = AudioSystem.Mixer.GetChannel(channel);
            if (target == null) return;
            target.Active = false;
            target.Data = null;
        }

        public static void FreeChunks()
        {
            // The cache is emptied even when there is no audio output.
            cache.Clear();
            if (AudioSystem.Output == null) return;
            AudioSystem.Mixer.StopAll();
            AudioSystem.Output.Reset();
        }

        public static int CachedCount { get { return cache.Count; } }

        // ВСЕ звуковые WAD-лампы сквозь Parse
        public static int Diagnose(out int total, out int failed, out int looped, out int peak)
        {
            total = failed = looped = peak = 0;
            // Only lumps strictly between DStart and DEnd whose names start with "DS" are counted.
            // A parse that throws is logged and counted as failed. peak is the largest absolute
            // sample, so -128 gives 128. The return value is the number that parsed.
            for (int i = Wad.DStart + 1; i < Wad.DEnd; i++)
            {
                string name = Wad.GetResName(i);
                if (!name.StartsWith("DS", StringComparison.OrdinalIgnoreCase)) continue;
                total++;
                CachedSound s;
                try { s = Parse(i, Wad.LoadRes(i)); }
                catch (Exception e) { Log.Warn("sound " + name + ": " + Log.Describe(e)); s = null; }
                if (s == null || s.Data.Length == 0) { failed++; continue; }
                if (s.LoopLength > 0) looped++;
                for (int j = 0; j < s.Data.Length; j++) { int v = s.Data[j]; if (v < 0) v = -v; if (v > peak) peak = v; }
            }
            return total - failed;
        }
    }
}
