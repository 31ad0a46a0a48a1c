using System;
using System.Collections.Generic;

namespace RALMENEX.Audio {
	// One note of a MIDI or MUS song, timed in seconds.
	public sealed class MidiNote {
		public double Start;
		public double Length;
		public int Channel;     // 0-15, 9 = percussion
		public int Note;        // 0-127
		public int Velocity;    // 1-127
	}

	// Standard MIDI File reader: every track's notes on one time line, in
	// seconds through the tempo map, ordered by start.  A file that is not
	// MIDI, or is cut short, gives what could be read (maybe nothing).
	public static class MidiFile {
		private sealed class Pending {
			public long Tick;
			public int Channel, Note, Velocity;
		}

		public static List<MidiNote> Read(byte[] data) {
			var ticks = new List<long[]>();      // start tick, end tick, channel, note, velocity
			var tempos = new List<long[]>();     // tick, microseconds per quarter
			int division = 0;
			try {
				if (data == null || data.Length < 14 || data[0] != 'M' || data[1] != 'T' || data[2] != 'h' || data[3] != 'd')
					return new List<MidiNote>();
				division = (data[12] << 8) | data[13];
				int at = 8 + (int)BigEndian(data, 4);
				while (at + 8 <= data.Length) {
					long length = BigEndian(data, at + 4);
					bool track = data[at] == 'M' && data[at + 1] == 'T' && data[at + 2] == 'r' && data[at + 3] == 'k';
					at += 8;
					int end = (int)Math.Min(data.Length, at + length);
					if (track) ReadTrack(data, at, end, ticks, tempos);
					at = end;
				}
			} catch (IndexOutOfRangeException) {
				// A track cut short keeps the notes read before the cut.
			}

			tempos.Sort((a, b) => a[0].CompareTo(b[0]));
			var notes = new List<MidiNote>(ticks.Count);
			for (int i = 0; i < ticks.Count; i++) {
				var t = ticks[i];
				double start = Seconds(t[0], division, tempos);
				notes.Add(new MidiNote {
					Start = start, Length = Seconds(t[1], division, tempos) - start,
					Channel = (int)t[2], Note = (int)t[3], Velocity = (int)t[4]
				});
			}
			notes.Sort(ByStart);
			return notes;
		}

		internal static int ByStart(MidiNote a, MidiNote b) {
			int c = a.Start.CompareTo(b.Start);
			if (c == 0) c = a.Channel.CompareTo(b.Channel);
			return c != 0 ? c : a.Note.CompareTo(b.Note);
		}

		private static void ReadTrack(byte[] d, int at, int end, List<long[]> notes, List<long[]> tempos) {
			var pending = new List<Pending>();
			long tick = 0;
			int status = 0;
			try {
				while (at < end) {
					tick += VarLength(d, ref at);
					int b = d[at];
					if (b >= 0x80) {
						at++;
						// Meta and system events do not set the running status.
						if (b < 0xF0) status = b;
					} else b = status;
					if (b == 0xFF) {
						int type = d[at++];
						int length = (int)VarLength(d, ref at);
						if (type == 0x51 && length >= 3)
							tempos.Add(new long[] { tick, (d[at] << 16) | (d[at + 1] << 8) | d[at + 2] });
						at += length;
						if (type == 0x2F) break;
						continue;
					}
					if (b == 0xF0 || b == 0xF7) {
						at += (int)VarLength(d, ref at);
						continue;
					}
					int kind = b & 0xF0, channel = b & 15;
					if (kind == 0xC0 || kind == 0xD0) {
						at++;
						continue;
					}
					int note = d[at], velocity = d[at + 1];
					at += 2;
					if (kind == 0x90 && velocity > 0) {
						pending.Add(new Pending { Tick = tick, Channel = channel, Note = note, Velocity = velocity });
					} else if (kind == 0x80 || kind == 0x90) {
						// A note-off closes the oldest open note of that key.
						for (int i = 0; i < pending.Count; i++) {
							var p = pending[i];
							if (p.Channel != channel || p.Note != note) continue;
							notes.Add(new long[] { p.Tick, tick, channel, note, p.Velocity });
							pending.RemoveAt(i);
							break;
						}
					}
				}
			} finally {
				// Notes never released end with the track.
				for (int i = 0; i < pending.Count; i++)
					notes.Add(new long[] { pending[i].Tick, tick, pending[i].Channel, pending[i].Note, pending[i].Velocity });
			}
		}

		// Ticks to seconds: SMPTE divisions count frames, the others follow
		// the tempo changes (120 BPM until the first).
		private static double Seconds(long tick, int division, List<long[]> tempos) {
			if ((division & 0x8000) != 0) {
				int fps = -(sbyte)(division >> 8);
				return (double)tick / (Math.Max(1, fps) * Math.Max(1, division & 0xFF));
			}
			double perTick = 500000.0 / Math.Max(1, division) / 1e6;
			double seconds = 0;
			long last = 0;
			for (int i = 0; i < tempos.Count && tempos[i][0] < tick; i++) {
				seconds += (tempos[i][0] - last) * perTick;
				last = tempos[i][0];
				perTick = tempos[i][1] / (double)Math.Max(1, division) / 1e6;
			}
			return seconds + (tick - last) * perTick;
		}

		private static long BigEndian(byte[] d, int at) {
			return ((long)d[at] << 24) | ((long)d[at + 1] << 16) | ((long)d[at + 2] << 8) | d[at + 3];
		}

		private static long VarLength(byte[] d, ref int at) {
			long value = 0;
			for (int i = 0; i < 4; i++) {
				int b = d[at++];
				value = (value << 7) | (b & 0x7F);
				if ((b & 0x80) == 0) break;
			}
			return value;
		}
	}
}
