using System;

namespace RALMENEX.Audio {
	// A project-native instrument: raw signed 8-bit PCM with a loop point,
	// stored in the .dmi container.
	public sealed class DmiSample {
		public sbyte[] Data = new sbyte[0];
		public int Rate = 11025;
		public int LoopStart;
		public int LoopLength;  // 0 = one-shot

		public int Length {
			get { return Data.Length; }
		}

		// Converts 16-bit PCM to the 8-bit format by keeping the high byte.
		public static DmiSample FromPcm16(byte[] pcm, int rate, bool bigEndian) {
			var s = new DmiSample();
			s.Rate = rate;
			// An odd trailing byte is ignored.
			int n = pcm.Length / 2;
			s.Data = new sbyte[n];
			for (int i = 0; i < n; i++) {
				int b0 = pcm[i * 2];
				int b1 = pcm[i * 2 + 1];
				// +128 before the shift rounds instead of truncating.
				int v = bigEndian ? (b0 << 8) | b1 : (b1 << 8) | b0;
				// This is two's complement from the two bytes, so 0xFFFF becomes -1.
				if (v > 32767) v -= 65536;
				int q = (v + 128) >> 8;
				// Only the top end can overflow: 32767 gives (32767 + 128) >> 8 = 128, which is
				// clamped to 127.
				if (q > 127) q = 127;
				if (q < -128) q = -128;
				s.Data[i] = (sbyte)q;
			}
			return s;
		}

		// Already 8-bit unsigned: bias into signed range.
		public static DmiSample FromPcm8(byte[] pcm, int rate) {
			var s = new DmiSample();
			s.Rate = rate;
			s.Data = new sbyte[pcm.Length];
			// 0 maps to -128, 128 to 0 and 255 to 127.
			for (int i = 0; i < pcm.Length; i++) s.Data[i] = (sbyte)(pcm[i] - 128);
			return s;
		}
	}

	public static class DmiWriter {
		public const int MaxLength = 65535;

		// Layout: ushort length, ushort rateHz, ushort loopStart,
		// ushort loopLength, then the 8-bit signed samples.
		public static byte[] Write(DmiSample sample) {
			if (sample == null) throw new ArgumentNullException("sample");
			int n = sample.Data.Length;
			// Longer samples are cut so the length fits its ushort field. Fits reports whether
			// that will happen.
			if (n > MaxLength) n = MaxLength;
			var data = new byte[8 + n];
			data[0] = (byte)(n & 0xFF);
			data[1] = (byte)((n >> 8) & 0xFF);
			// A too-low rate falls back to 11025 rather than being raised to 4000, and a too-high
			// one clamps to 48000.
			int rate = sample.Rate < 4000 ? 11025 : (sample.Rate > 48000 ? 48000 : sample.Rate);
			data[2] = (byte)(rate & 0xFF);
			data[3] = (byte)((rate >> 8) & 0xFF);
			int loopStart = sample.LoopStart < 0 ? 0 : sample.LoopStart;
			if (loopStart > n) loopStart = 0;
			int loopLength = sample.LoopLength;
			// A loop that would run past the end is dropped, which makes the sample one-shot.
			if (loopLength < 0 || loopStart + loopLength > n) loopLength = 0;
			data[4] = (byte)(loopStart & 0xFF);
			data[5] = (byte)((loopStart >> 8) & 0xFF);
			data[6] = (byte)(loopLength & 0xFF);
			data[7] = (byte)((loopLength >> 8) & 0xFF);
			for (int i = 0; i < n; i++) data[8 + i] = (byte)sample.Data[i];
			return data;
		}

		public static bool Fits(DmiSample sample) {
			return sample != null && sample.Data.Length <= MaxLength;
		}
	}
}
