using System;
using System.Collections.Generic;

namespace RALMENEX.Audio {
	// Reader for MUS lumps ("MUS" 0x1A in a WAD): a score of
	// one-byte event headers at 140 ticks a second, with the same note model
	// as MidiFile.  MUS channel 15 is the percussion channel (MIDI 9) and is
	// kept only when `percussion` is set; channels 9-14 move up to 10-15.
	public static class MusFile {
		private const double TicksPerSecond = 140;

		public static List<MidiNote> Read(byte[] data, bool percussion) {
			var notes = new List<MidiNote>();
			if (data == null || data.Length < 16 || data[0] != 'M' || data[1] != 'U' || data[2] != 'S' || data[3] != 0x1A)
				return notes;
			int at = BitConverter.ToUInt16(data, 6);
			var open = new MidiNote[16, 128];
			var volume = new int[16];
			for (int c = 0; c < 16; c++) volume[c] = 127;
			long tick = 0;
			try {
				while (at < data.Length) {
					int b = data[at++];
					int type = (b >> 4) & 7, mus = b & 15;
					int channel = mus == 15 ? 9 : (mus >= 9 ? mus + 1 : mus);
					double now = tick / TicksPerSecond;
					if (type == 0) {            // release
						int note = data[at++] & 0x7F;
						var n = open[channel, note];
						if (n != null) n.Length = now - n.Start;
						open[channel, note] = null;
					} else if (type == 1) {     // play, the volume byte only when it changes
						int note = data[at++];
						if ((note & 0x80) != 0) volume[channel] = data[at++] & 0x7F;
						note &= 0x7F;
						var held = open[channel, note];
						if (held != null) held.Length = now - held.Start;
						open[channel, note] = null;
						if (channel != 9 || percussion) {
							var n = new MidiNote { Start = now, Channel = channel, Note = note, Velocity = Math.Max(1, volume[channel]) };
							notes.Add(n);
							open[channel, note] = n;
						}
					} else if (type == 2 || type == 3) {
						at++;
					} else if (type == 4) {
						at += 2;
					} else if (type == 6 || type == 7) {
						break;
					}
					// The last event of a group is followed by the delay to the next.
					if ((b & 0x80) != 0) {
						int delay = 0, d;
						do {
							d = data[at++];
							delay = (delay << 7) | (d & 0x7F);
						} while ((d & 0x80) != 0);
						tick += delay;
					}
				}
			} catch (IndexOutOfRangeException) {
				// A score cut short keeps what was read.
			}
			// Notes still held at the end last to the end of the score.
			for (int i = 0; i < notes.Count; i++)
				if (open[notes[i].Channel, notes[i].Note] == notes[i]) notes[i].Length = tick / TicksPerSecond - notes[i].Start;
			notes.Sort(MidiFile.ByStart);
			return notes;
		}
	}
}
