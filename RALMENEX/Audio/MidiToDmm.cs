using System;
using System.Collections.Generic;

namespace RALMENEX.Audio {
	// MIDI/MUS notes to a DMM song: times snap to the DMM grid of 64 ticks
	// a second, the notes share the eight DMM channels (a note takes the
	// first channel free at its start, or cuts the one that ends soonest),
	// and each MIDI channel plays the instrument named for it.
	public static class MidiToDmm {
		private const int Ticks = DmmModule.TicksPerSecond;
		private const int MaxPatterns = 64;     // the most DmmModule.Load accepts
		private const int PatternRows = 256;
		// About four records a note (gap, note, gap, cut) must stay under the
		// 65535 the header counts.
		private const int MaxNotes = 12000;

		public static DmmSong Convert(List<MidiNote> notes, string[] channelInstruments) {
			var song = new DmmSong();
			song.Version = 0;
			var instrument = new int[16];
			for (int c = 0; c < 16; c++) {
				string name = channelInstruments != null && c < channelInstruments.Length ? channelInstruments[c] : null;
				if (name == null) name = channelInstruments != null && channelInstruments.Length > 0 && channelInstruments[0] != null
					? channelInstruments[0] : Instruments.PlainNames[0];
				int index = song.Instruments.IndexOf(name);
				if (index < 0) {
					index = song.Instruments.Count;
					song.Instruments.Add(name);
				}
				// DMM notes number their instruments from 1.
				instrument[c] = index + 1;
			}

			var events = new List<DmmEvent>[DmmModule.Channels];
			var busy = new int[events.Length];
			var lastOn = new int[events.Length];
			for (int v = 0; v < events.Length; v++) {
				events[v] = new List<DmmEvent>();
				lastOn[v] = -1;
			}
			int rows = 1;
			for (int i = 0; i < notes.Count && i < MaxNotes; i++) {
				var n = notes[i];
				int at = (int)Math.Round(n.Start * Ticks);
				int off = Math.Max(at + 1, (int)Math.Round((n.Start + n.Length) * Ticks));
				if (at < 0) continue;
				int voice = -1;
				for (int v = 0; v < events.Length && voice < 0; v++)
					if (busy[v] <= at && lastOn[v] < at) voice = v;
				if (voice < 0)
					for (int v = 0; v < events.Length; v++)
						if (lastOn[v] < at && (voice < 0 || busy[v] < busy[voice])) voice = v;
				if (voice < 0) continue;
				// The previous note is cut where it ends, unless this one starts right there.
				if (lastOn[voice] >= 0 && busy[voice] < at) events[voice].Add(new DmmEvent { At = busy[voice] });
				events[voice].Add(new DmmEvent { At = at, Note = n.Note, Instrument = instrument[n.Channel & 15], Volume = Math.Max(1, Math.Min(127, n.Velocity)) });
				lastOn[voice] = at;
				busy[voice] = off;
				if (off > rows) rows = off;
			}
			for (int v = 0; v < events.Length; v++)
				if (lastOn[v] >= 0) events[v].Add(new DmmEvent { At = busy[v] });

			// Patterns of 256 rows, longer ones when 64 of those do not hold the song.
			int length = PatternRows;
			while (length * MaxPatterns < rows) length += PatternRows;
			int count = (rows + length - 1) / length;
			for (int p = 0; p < count; p++) {
				var pattern = new DmmPattern();
				pattern.Length = Math.Min(length, rows - p * length);
				song.Patterns.Add(pattern);
				song.Orders.Add((byte)p);
			}
			// The end marker loops the song to its start.
			song.Orders.Add(255);
			for (int v = 0; v < events.Length; v++) {
				for (int e = 0; e < events[v].Count; e++) {
					var ev = events[v][e];
					int p = ev.At / length;
					if (p >= count) continue;
					ev.At -= p * length;
					song.Patterns[p].Channels[v].Add(ev);
				}
			}
			return song;
		}

		// MIDI bytes to DMM bytes that DmmModule reads back, or null with the reason.
		public static byte[] ConvertAndVerify(byte[] midi, out string detail) {
			if (midi == null || midi.Length < 14 || midi[0] != 'M' || midi[1] != 'T' || midi[2] != 'h' || midi[3] != 'd') {
				detail = "не MIDI-файл";
				return null;
			}
			List<MidiNote> notes = MidiFile.Read(midi);
			if (notes.Count == 0) {
				detail = "в файле нет нот";
				return null;
			}
			// The game's own bank: the percussion channel gets the noise burst.
			string[] channels = new string[16];
			for (int c = 0; c < channels.Length; c++) channels[c] = Instruments.PlainNames[c % 5];
			channels[9] = Instruments.PlainNames[5];
			DmmSong song = Convert(notes, channels);
			byte[] dmm = DmmWriter.Write(song);
			if (DmmModule.Load(dmm, null) == null) {
				detail = "DMM не читается обратно";
				return null;
			}
			detail = Math.Min(notes.Count, MaxNotes) + " нот, " + song.Patterns.Count + " блоков, " + dmm.Length + " байт";
			return dmm;
		}
	}
}
