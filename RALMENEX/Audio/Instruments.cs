using System;

namespace RALMENEX.Audio {
	// Built-in instrument bank: six generated samples at the 11025 Hz bank
	// rate, one per entry of Names.
	public static class Instruments {
		public const int Rate = 11025;

		private enum Wave {
			Sine, Square, Saw, Triangle
		}

		public static readonly double BaseHz = 2.4255e6 / (8363.0 * Semitone(-28));

		public static readonly string[] Names = {
			"AIDMI01", "AIDMI02", "AIDMI03", "AIDMI04", "AIDMI05", "AIDMI06"
		};

		public static readonly string[] PlainNames = {
			"DMI0001", "DMI0002", "DMI0003", "DMI0004", "DMI0005", "DMI0006"
		};

		public static double Semitone(int semitones) {
			return Math.Pow(2, semitones / 12.0);
		}

		// The six default instruments.  `brightness` shapes the decay and
		// `seconds` gives the sample length.
		public static DmiSample[] Generate() {
			var result = new DmiSample[Names.Length];
			// 0: lead square
			result[0] = Build(0.55, 0.9, Wave.Square);
			// 1: soft sine (ambient pads, flute)
			result[1] = Build(0.75, 0.9, Wave.Sine);
			// 2: saw lead
			result[2] = Build(0.85, 0.7, Wave.Saw);
			// 3: percussive low note (bass hits)
			result[3] = Build(0.28, 1.6, Wave.Square);
			// 4: triangle (clean leads, mallets)
			result[4] = Build(0.65, 0.8, Wave.Triangle);
			// 5: noise burst (hits and percussion fallback)
			result[5] = BuildNoise(0.18);
			return result;
		}

		private static DmiSample Build(double seconds, double brightness, Wave wave) {
			var sample = new DmiSample();
			sample.Rate = Rate;
			// At 11025 Hz, 0.55 s gives 6063 samples.
			int length = (int)(seconds * Rate);
			sample.Data = new sbyte[length];
			double phaseStep = BaseHz / Rate;
			for (int i = 0; i < length; i++) {
				// Phase is recomputed from i each time, so rounding error does not build up over
				// the sample.
				double phase = (i * phaseStep) % 1.0;
				double value = Sample(phase, wave);
				double t = (double)i / length;
				// The attack is linear over the first 5 ms, about 55 samples, then the decay is
				// exponential. At the end it reaches exp(-3.2 / brightness), about 0.028 for
				// brightness 0.9.
				double env = Math.Min(1.0, i / (Rate * 0.005)) * Math.Exp(-t * 3.2 / brightness);
				// Peaks are at most 100, inside the sbyte range.
				sample.Data[i] = Clamp(value * env * 100);
			}
			return sample;
		}

		private static DmiSample BuildNoise(double seconds) {
			var sample = new DmiSample();
			sample.Rate = Rate;
			int length = (int)(seconds * Rate);
			sample.Data = new sbyte[length];
			uint lfsr = 0x13579BDF;
			for (int i = 0; i < length; i++) {
				// A fixed-seed generator keeps regenerated waveforms byte-stable.
				lfsr = lfsr * 1664525u + 1013904223u;
				// Takes the top 16 bits of the state, scaled to run from -1 up to just below 1.
				double white = ((lfsr >> 16) & 0xFFFF) / 32768.0 - 1.0;
				double env = Math.Exp(-((double)i / length) * 6);
				sample.Data[i] = Clamp(white * env * 90);
			}
			return sample;
		}

		private static double Sample(double phase, Wave wave) {
			switch (wave) {
			case Wave.Sine:
				return Math.Sin(phase * 2 * Math.PI);
			case Wave.Square:
				return phase < 0.5 ? 0.7 : -0.7;
			case Wave.Saw:
				return (phase * 2 - 1) * 0.8;
			default: // Triangle
				double t = phase < 0.5 ? phase * 4 - 1 : 3 - phase * 4;
				return t * 0.9;
			}
		}

		private static sbyte Clamp(double value) {
			if (value > 127) return 127;
			if (value < -128) return -128;
			return (sbyte)value;
		}
	}
}
