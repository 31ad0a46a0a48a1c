using System;

namespace RALMENEX.Audio {
	// RIFF/WAVE reader for the sound converter: 8- or 16-bit PCM, any rate,
	// channels mixed down to one; 16-bit keeps its high byte (DmiSample).
	public static class WavFile {
		public static DmiSample Read(byte[] data, out string error) {
			error = null;
			if (data == null || data.Length < 12 || !Tag(data, 0, "RIFF") || !Tag(data, 8, "WAVE")) {
				error = "не RIFF/WAVE";
				return null;
			}
			int format = -1, channels = 0, rate = 0, bits = 0;
			int at = 12, start = -1, length = 0;
			// Chunks are walked by their sizes; each is padded to an even length.
			while (at + 8 <= data.Length) {
				int size = BitConverter.ToInt32(data, at + 4);
				if (size < 0) break;
				if (Tag(data, at, "fmt ") && size >= 16 && at + 24 <= data.Length) {
					format = BitConverter.ToUInt16(data, at + 8);
					channels = BitConverter.ToUInt16(data, at + 10);
					rate = BitConverter.ToInt32(data, at + 12);
					bits = BitConverter.ToUInt16(data, at + 22);
				} else if (Tag(data, at, "data")) {
					start = at + 8;
					// A size running past the file is taken as what is there.
					length = Math.Min(size, data.Length - start);
				}
				if (size > data.Length - at - 8) break;
				at += 8 + size + (size & 1);
			}
			if (format < 0) {
				error = "нет блока fmt";
				return null;
			}
			if (start < 0) {
				error = "нет блока data";
				return null;
			}
			// 0xFFFE (extensible) carries PCM as well.
			if ((format != 1 && format != 0xFFFE) || channels < 1) {
				error = "поддерживается только PCM (формат " + format + ")";
				return null;
			}
			if (bits != 8 && bits != 16) {
				error = "поддерживаются только 8 и 16 бит, а не " + bits;
				return null;
			}
			int width = bits / 8;
			int frames = length / (width * channels);
			if (frames == 0) {
				error = "нет отсчётов";
				return null;
			}
			var mono = new byte[frames * width];
			for (int f = 0; f < frames; f++) {
				int sum = 0;
				for (int c = 0; c < channels; c++) {
					int o = start + (f * channels + c) * width;
					sum += width == 2 ? BitConverter.ToInt16(data, o) : data[o];
				}
				int v = sum / channels;
				if (width == 2) {
					mono[f * 2] = (byte)v;
					mono[f * 2 + 1] = (byte)(v >> 8);
				} else mono[f] = (byte)v;
			}
			return width == 2 ? DmiSample.FromPcm16(mono, rate, false) : DmiSample.FromPcm8(mono, rate);
		}

		private static bool Tag(byte[] data, int at, string tag) {
			for (int i = 0; i < 4; i++) if (data[at + i] != tag[i]) return false;
			return true;
		}
	}
}
