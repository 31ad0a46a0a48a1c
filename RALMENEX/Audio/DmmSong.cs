using System;
using System.Collections.Generic;

namespace RALMENEX.Audio {
	// The project's native music container: a generic event model plus a
	// writer for the compact format the runtime sequencer plays.
	public sealed class DmmEvent {
		public int At;          // row index within the pattern
		public int Note;        // 0-127
		public int Instrument;  // index into the song's instrument list
		public int Volume;      // 0-127, 0 cuts the note
		public bool Rest;       // gap only: Note/Instrument/Volume ignored
	}

	public sealed class DmmPattern {
		public int Length;      // rows; 0 = derive from event times
		public readonly List<DmmEvent>[] Channels = new List<DmmEvent>[8];

		public DmmPattern() {
			for (int c = 0; c < Channels.Length; c++) Channels[c] = new List<DmmEvent>();
		}
	}

	public sealed class DmmSong {
		public int Version;
		public readonly List<DmmPattern> Patterns = new List<DmmPattern>();
		public readonly List<byte> Orders = new List<byte>();
		public readonly List<string> Instruments = new List<string>();
	}

	// Writes the native .dmm.  Layout:
	//   "DMM\0", byte version, byte patterns, ushort noteUnits,
	//   noteUnits * 4 bytes (note, instrument, volume, delay), byte orderCount,
	//   byte[] order, byte instrumentCount,
	//   { byte padding, char[15] name }[count]
	// Event records: byte note (254 = gap), byte instrument (gap: delay high
	// byte), byte volume (128 = channel end), byte delay ticks.
	public static class DmmWriter {
		private const int MaxDelay = 255;

		public static byte[] Write(DmmSong song) {
			if (song == null) throw new ArgumentNullException("song");

			// Every pattern's event records, back to back.
			var notes = new List<byte>(song.Patterns.Count * 64);
			for (int p = 0; p < song.Patterns.Count; p++) AppendPattern(notes, song.Patterns[p]);

			var output = new List<byte>(notes.Count + 64);
			output.Add((byte)'D');
			output.Add((byte)'M');
			output.Add((byte)'M');
			output.Add(0);
			output.Add((byte)song.Version);
			output.Add((byte)Math.Min(255, song.Patterns.Count));
			output.Add((byte)((notes.Count / 4) & 0xFF));
			output.Add((byte)(((notes.Count / 4) >> 8) & 0xFF));
			output.AddRange(notes);

			int orders = Math.Min(255, song.Orders.Count);
			output.Add((byte)orders);
			for (int i = 0; i < orders; i++) output.Add(song.Orders[i]);

			int instruments = Math.Min(255, song.Instruments.Count);
			output.Add((byte)instruments);
			for (int i = 0; i < instruments; i++) {
				output.Add(0);
				string name = song.Instruments[i] ?? "";
				// Names are cut at 15 characters and zero padded, and the reader stops at the
				// first zero.
				for (int c = 0; c < 15; c++) output.Add(c < name.Length ? (byte)name[c] : (byte)0);
			}
			return output.ToArray();
		}

		// A channel list of (At, events...) becomes gap and event records,
		// the gap after the last event filling out to the pattern length.
		private static void AppendPattern(List<byte> notes, DmmPattern pattern) {
			int length = pattern.Length;
			for (int c = 0; c < 8; c++) {
				var events = c < pattern.Channels.Length ? pattern.Channels[c] : new List<DmmEvent>();
				// This sorts the pattern's own lists in place. Of events sharing a row, only the
				// first after sorting is written.
				if (events.Count > 0) events.Sort(ByTime);
				int at = 0;
				for (int e = 0; e < events.Count; e++) {
					var evt = events[e];
					// With Length 0 every event is kept; otherwise events at or past the end are
					// dropped.
					if (length > 0 && evt.At >= length) break;
					if (evt.At < at && e > 0) continue; // already emitted by an earlier note's delay
					int gap = evt.At - at;
					if (gap < 0) gap = 0;
					EmitGap(notes, gap);
					// A rest only moves the position, and the gap before it is its whole record.
					if (evt.Rest) { at = evt.At; continue; }
					notes.Add((byte)Math.Max(0, Math.Min(255, evt.Note)));
					notes.Add((byte)Math.Max(0, Math.Min(255, evt.Instrument)));
					notes.Add((byte)Math.Max(0, Math.Min(127, evt.Volume)));
					notes.Add(1); // delay to the next note; gap records carry the rest
					at = evt.At + 1;
				}
				// Pads the channel to the pattern length so the reader's longest run matches
				// Length.
				if (length > at) EmitGap(notes, length - at);
				// Volume 128 can mark the end because note volumes are capped at 127.
				notes.Add(0); notes.Add(0); notes.Add(128); notes.Add(0); // channel end
			}
		}

		private static int ByTime(DmmEvent a, DmmEvent b) {
			return a.At.CompareTo(b.At);
		}

		// 254 gap records carry delays up to 255 ticks each.
		private static void EmitGap(List<byte> notes, int ticks) {
			while (ticks > 0) {
				// 600 ticks become records of 255, 255 and 90, so the high byte is always 0.
				int chunk = ticks > MaxDelay ? MaxDelay : ticks;
				notes.Add(254);
				notes.Add((byte)((chunk >> 8) & 0xFF));
				notes.Add(0);
				notes.Add((byte)(chunk & 0xFF));
				ticks -= chunk;
			}
		}
	}
}
