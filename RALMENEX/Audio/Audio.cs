using System;
using RALMENEX.Engine;

namespace RALMENEX.Audio {
	// The audio system the engine calls AudioSystem: one mixer, fed to the
	// waveOut device when there is one.  Without a device (or with -nosound)
	// the mixer still exists, so music can be rendered headless, and Sound
	// simply plays nothing.
	public static class Audio {
		public static bool Disabled;

		private static readonly Mixer mixer = new Mixer();
		private static AudioOut output;

		public static bool Available {
			get { return output != null && output.IsOpen; }
		}

		public static Mixer Mixer {
			get { return mixer; }
		}

		internal static AudioOut Output {
			get { return output; }
		}

		public static void Start() {
			if (Disabled || output != null) return;
			var o = new AudioOut();
			o.Renderer = mixer.Render;
			bool open;
			try {
				open = o.Open();
			} catch (Exception e) {
				// winmm missing (not Windows) lands here: silent, like a machine with no device.
				Log.Warn("audio: " + Log.Describe(e) + ", running without sound");
				open = false;
			}
			if (!open) {
				o.Dispose();
				return;
			}
			output = o;
		}

		// Effect volume, 0..128.
		public static void SetVolume(int volume) {
			mixer.EffectVolume = (volume < 0 ? 0 : (volume > 128 ? 128 : volume)) / 128f;
		}

		public static void Shutdown() {
			mixer.StopAll();
			if (output == null) return;
			output.Dispose();
			output = null;
		}
	}
}
