using System;
using RALMENEX.Engine;

namespace RALMENEX.Audio {
	// One effect voice.  Sound.Play fills it while Active is false and sets
	// Active last; the mixer writes Position and Active back only while
	// Generation still matches the Play it started mixing.
	public sealed class MixerChannel {
		public volatile bool Active;
		public volatile int Generation;
		public sbyte[] Data;
		public int Length;
		public int Rate;
		public double Position;
		public float Volume;     // 0..0.9
		public bool Loop;
		public int LoopStart;
		public int LoopLength;
	}

	// Software mixer: the music stage plus Sound.NumChannels effect voices,
	// summed as floats and written to the device's 16-bit stereo buffers.
	public sealed class Mixer {
		// Adds frames of interleaved stereo into the buffer; false when it had nothing.
		public Func<float[], int, bool> MusicRenderer;
		public bool Muted;
		internal float EffectVolume = 50 / 128f;

		private readonly MixerChannel[] channels = new MixerChannel[Sound.NumChannels];
		private float[] mix = new float[0];

		public Mixer() {
			for (int i = 0; i < channels.Length; i++) channels[i] = new MixerChannel();
		}

		public int ActiveVoices {
			get {
				int n = 0;
				for (int i = 0; i < channels.Length; i++) if (channels[i].Active) n++;
				return n;
			}
		}

		public int FindFreeChannel() {
			for (int i = 0; i < channels.Length; i++) if (!channels[i].Active) return i;
			return -1;
		}

		public MixerChannel GetChannel(int index) {
			return index >= 0 && index < channels.Length ? channels[index] : null;
		}

		public void StopAll() {
			for (int i = 0; i < channels.Length; i++) {
				channels[i].Active = false;
				channels[i].Data = null;
			}
		}

		// The AudioOut renderer: buffer holds frames * 2 shorts, left then right.
		internal void Render(short[] buffer, int frames) {
			int n = frames * 2;
			if (mix.Length < n) mix = new float[n];
			Array.Clear(mix, 0, n);
			var music = MusicRenderer;
			if (music != null) music(mix, frames);
			for (int c = 0; c < channels.Length; c++) MixChannel(channels[c], frames);
			for (int i = 0; i < n; i++) {
				float v = Muted ? 0f : mix[i];
				if (v > 1f) v = 1f;
				else if (v < -1f) v = -1f;
				buffer[i] = (short)(v * 32767f);
			}
		}

		private void MixChannel(MixerChannel ch, int frames) {
			if (!ch.Active) return;
			int generation = ch.Generation;
			sbyte[] data = ch.Data;
			int length = Math.Min(ch.Length, data == null ? 0 : data.Length);
			bool loop = ch.Loop && ch.LoopLength > 0 && ch.LoopStart + ch.LoopLength <= length;
			int loopEnd = ch.LoopStart + ch.LoopLength;
			double pos = ch.Position;
			double step = (double)ch.Rate / AudioOut.SampleRate;
			float gain = ch.Volume * EffectVolume / 128f;
			bool ended = length <= 0;
			for (int f = 0; f < frames && !ended; f++) {
				if (loop) {
					while (pos >= loopEnd) pos -= ch.LoopLength;
				} else if (pos >= length) {
					ended = true;
					break;
				}
				float v = data[(int)pos] * gain;
				mix[f * 2] += v;
				mix[f * 2 + 1] += v;
				pos += step;
			}
			if (!loop && pos >= length) ended = true;
			// A Play that came in meanwhile owns the channel now.
			if (ch.Generation != generation) return;
			ch.Position = pos;
			if (ended) ch.Active = false;
		}
	}
}
