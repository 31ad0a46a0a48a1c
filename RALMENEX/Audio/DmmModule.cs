	/*
	 * Converts a .dmm song into an XmModule for the XM sequencer. Load checks the header, copies
	 * the 4-byte event records, then reads the optional order list and the 16-byte instrument name
	 * records. Each instrument name goes through the caller's loader and ReadDmi into a single
	 * sample. ReadPattern decodes each stored pattern into events with absolute rows, and
	 * BuildPatterns cuts it into 256-row XM patterns. Load then expands the order list into those
	 * pattern indices and maps the 0xFF loop marker to a restart position.
	 */
	using System;
	using System.Collections.Generic;
	using System.Text;

namespace RALMENEX.Audio {
	// Reader for the .dmm format this project's own writer produces.
	internal static class DmmModule {
		public const int TicksPerSecond = 64;
		/// <summary>
		/// Used both as the XM channel count and as the number of channel-end records that close
		/// one stored pattern.
		/// </summary>
		public const int Channels = 8;
		private const int MaxRowsPerPattern = 256;

		public static bool LooksLikeDmm(byte[] data) {
			// Requires more than 12 bytes and the four-byte signature D, M, M, zero.
			return data != null && data.Length > 12 && data[0] == 'D' && data[1] == 'M' && data[2] == 'M' && data[3] == 0;
		}

		// Parses the written .dmm into an XmModule (the shared sequencer's
		// model), repacking notes into 256-row slots and resolving instrument
		// names through a caller-supplied loader.
		public static XmModule Load(byte[] data, Func<string, byte[]> sampleLoader) {
			if (!LooksLikeDmm(data)) return null;
			int at = 4;
			int version = data[at++];
			int patterns = data[at++];
			int notesUnits = BitConverter.ToUInt16(data, at);
			at += 2;
			if (patterns <= 0 || patterns > 64) return null;
			// The event block must fit entirely within the data. The order list and instrument
			// records after it are optional and are read only while bytes remain.
			if (notesUnits <= 0 || at + notesUnits * 4 > data.Length) return null;
			var notes = new byte[notesUnits * 4];
			Buffer.BlockCopy(data, at, notes, 0, notes.Length);
			at += notes.Length;

			var orders = new List<int>();
			if (at < data.Length) {
				int count = data[at++];
				for (int i = 0; i < count && at < data.Length; i++) orders.Add(data[at++]);
			}
			var instruments = new List<string>();
			if (at < data.Length) {
				int count = data[at++];
				for (int i = 0; i < count; i++) {
					// Each instrument record is 16 bytes: one padding byte, then up to 15 ASCII
					// name bytes ending at the first zero. A record that would run past the end
					// stops the list.
					if (at + 16 > data.Length) break;
					int len = 0;
					while (len < 15 && data[at + 1 + len] != 0) len++;
					instruments.Add(Encoding.ASCII.GetString(data, at + 1, len));
					at += 16;
				}
			}

			var module = new XmModule();
			module.Name = "DMM";
			module.ChannelCount = Channels;
			module.LinearFrequency = true;
			// With speed 1 and XM's tick rate of BPM * 2 / 5, BPM 160 gives 64 ticks per second,
			// one row per tick, which matches TicksPerSecond.
			module.InitialSpeed = 1;
			module.InitialBpm = 160;
			module.Instruments = new XmModule.XmInstrument[instruments.Count];
			for (int i = 0; i < instruments.Count; i++) {
				var ins = new XmModule.XmInstrument();
				var dmi = sampleLoader == null ? null : sampleLoader(instruments[i]);
				if (dmi != null) {
					XmModule.XmSample sample = ReadDmi(dmi);
					if (sample != null) {
						ins.Samples = new[] { sample };
						// Points every key at the single loaded sample. An instrument whose name
						// fails to load or decode keeps its default XmInstrument.
						for (int n = 0; n < ins.KeyMap.Length; n++) ins.KeyMap[n] = 0;
					}
				}
				module.Instruments[i] = ins;
			}

			// Unpack every pattern into 256-row slots.
			var patternList = new List<XmModule.XmPattern>();
			var patternOrders = new List<byte[]>();
			{
				int pos = 0;
				for (int p = 0; p < patterns && pos < notesUnits; p++) {
					var events = new List<Event>();
					int length = ReadPattern(notes, ref pos, events);
					// Example: a stored pattern 600 rows long becomes 3 slots (256, 256 and 88
					// rows), and refs lists those three slot indices.
					if (length <= 0) length = 1;
					int firstSlot = patternList.Count;
					int slotCount = BuildPatterns(module, events, length, patternList);
					var refs = new byte[slotCount];
					for (int i = 0; i < slotCount; i++) refs[i] = (byte)(firstSlot + i);
					patternOrders.Add(refs);
				}
			}
			module.Patterns = patternList.ToArray();

			// Orderlist with loop support.
			module.Length = 0;
			module.RestartPosition = 0;
			// Maps an order-list position to the XM order position where its expansion begins. The
			// value stays -1 for entries that were skipped.
			var unitToOrder = new int[orders.Count + 1];
			for (int i = 0; i < unitToOrder.Length; i++) unitToOrder[i] = -1;
			bool sawLoop = false;
			for (int o = 0; o < orders.Count; o++) {
				int unit = orders[o];
				if (unit == 0xFF) {
					// The byte after 0xFF is an order-list position, not a pattern. Example:
					// orders {0, 1, 0xFF, 1}, where pattern 0 spans 3 slots and pattern 1 spans 1:
					// position 1 starts at XM order 3, so RestartPosition becomes 3.
					int target = o + 1 < orders.Count ? orders[o + 1] : 0;
					module.RestartPosition = target < unitToOrder.Length && unitToOrder[target] >= 0 ? unitToOrder[target] : 0;
					sawLoop = true;
					break;
				}
				if (unit >= patternOrders.Count) continue;
				if (module.Length >= 256) break;
				unitToOrder[o] = module.Length;
				var refs = patternOrders[unit];
				for (int i = 0; i < refs.Length && module.Length < 256; i++)
					module.Orders[module.Length++] = refs[i];
			}
			// If there is no loop marker, playback restarts at 0. If no order entry was usable,
			// all patterns are played in stored order.
			if (!sawLoop || module.Length == 0) {
				if (module.Length == 0) {
					for (int i = 0; i < patternOrders.Count; i++) {
						var refs = patternOrders[i];
						for (int j = 0; j < refs.Length && module.Length < 256; j++)
							module.Orders[module.Length++] = refs[j];
					}
				}
				module.RestartPosition = 0;
			}
			if (module.RestartPosition >= module.Length) module.RestartPosition = 0;
			return module;
		}

		// Walks the 4-byte event record, returning the longest channel run.
		private static int ReadPattern(byte[] notes, ref int at, List<Event> events) {
			int units = notes.Length / 4;
			int ticks = 0;
			int longest = 0;
			int ch = 0;
			while (at < units && ch < Channels) {
				int n = notes[at * 4];
				int i = notes[at * 4 + 1];
				int v = notes[at * 4 + 2];
				int delay = notes[at * 4 + 3];
				at++;
				if (v == 128) {
					if (ticks > longest) longest = ticks;
					ch++;
					ticks = 0;
					continue;
				}
				if (n == 254) { // gap: high byte in the instrument slot, low byte in the delay
					int gap = (i << 8) | delay;
					ticks += gap == 0 ? MaxRowsPerPattern : gap;
					continue;
				}
				if (n != 255) {
					events.Add(new Event { Row = ticks, Channel = ch, Note = n, Instrument = i, Volume = v, Cut = v == 0 });
				}
				ticks += delay == 0 ? MaxRowsPerPattern : delay;
			}
			if (ticks > longest) longest = ticks;
			if (longest > 38400) longest = 38400;
			return longest;
		}

		// Splits a pattern of any length into contiguous 256-row slots.
		private static int BuildPatterns(XmModule module, List<Event> events, int length, List<XmModule.XmPattern> patterns) {
			int slots = (length + MaxRowsPerPattern - 1) / MaxRowsPerPattern;
			if (slots < 1) slots = 1;
			// XM caps at 256 patterns.
			int budget = 256 - patterns.Count;
			if (slots > budget) slots = budget;
			if (slots <= 0) return 0;
			var slot = new XmModule.XmPattern[slots];
			for (int i = 0; i < slots; i++) {
				var p = new XmModule.XmPattern();
				p.Rows = MaxRowsPerPattern;
				int cells = p.Rows * Channels;
				p.Note = new byte[cells];
				p.Instrument = new byte[cells];
				p.Volume = new byte[cells];
				p.Effect = new byte[cells];
				p.Parameter = new byte[cells];
				slot[i] = p;
			}
			for (int e = 0; e < events.Count; e++) {
				var ev = events[e];
				if (ev.Row < 0) continue;
				int s = ev.Row / MaxRowsPerPattern;
				if (s >= slots) s = slots - 1;
				int row = ev.Row % MaxRowsPerPattern;
				var p = slot[s];
				int c = ev.Channel;
				if (c < 0) c = 0;
				if (c >= Channels) c = Channels - 1;
				int cell = row * Channels + c;
				if (ev.Cut) {
					p.Note[cell] = 97; // note-off
					continue;
				}
				// Example: DMM note 60 becomes XM note 37, and volume 127 becomes set-volume
				// parameter 63.
				int note = ev.Note - 23;
				if (note < 1) note = 1;
				if (note > 96) note = 96;
				p.Note[cell] = (byte)note;
				p.Instrument[cell] = (byte)Math.Min(255, ev.Instrument);
				p.Effect[cell] = 12; // set volume
				p.Parameter[cell] = (byte)Math.Min(64, ev.Volume / 2);
			}
			int remainder = length - (slots - 1) * MaxRowsPerPattern;
			// Only a partial final slot is shortened. Example: 600 rows gives 600 - 512 = 88. When
			// slots were cut by the budget, the remainder exceeds 256, so the slot keeps its full
			// 256 rows.
			if (remainder > 0 && remainder < MaxRowsPerPattern) slot[slots - 1].Rows = remainder;
			for (int i = 0; i < slots; i++) patterns.Add(slot[i]);
			return slots;
		}

		// Decodes a .dmi into a playable XM sample.
		private static XmModule.XmSample ReadDmi(byte[] dmi) {
			if (dmi == null || dmi.Length < 8) return null;
			int length = BitConverter.ToUInt16(dmi, 0);
			int rate = BitConverter.ToUInt16(dmi, 2);
			int loopStart = BitConverter.ToUInt16(dmi, 4);
			int loopLength = BitConverter.ToUInt16(dmi, 6);
			// Returns null unless the header's sample count is nonzero and all of those bytes are
			// present. A loop is enabled only when it lies within the sample.
			if (length <= 0 || 8 + length > dmi.Length) return null;
			if (rate < 4000 || rate > 48000) rate = 11025;
			var sample = new XmModule.XmSample();
			sample.Data = new sbyte[length];
			for (int i = 0; i < length; i++) sample.Data[i] = (sbyte)dmi[8 + i];
			sample.Volume = 64;
			sample.Panning = 128;
			sample.Loop = loopLength > 0 && loopStart + loopLength <= length;
			sample.LoopStart = loopStart;
			sample.LoopLength = loopLength;
			// Pitch relative to 8363 Hz, four octaves up, split into whole
			// semitones and 1/128-semitone finetune.
			double relNote = 48 + 12 * Math.Log(rate / 8363.0, 2);
			int relWhole = (int)Math.Round(relNote);
			// Example: 11025 Hz gives 48 + 12 * log2(11025 / 8363) ≈ 52.78, which rounds to note
			// 53 with finetune round(-0.216 * 128) = -28.
			int ft = (int)Math.Round((relNote - relWhole) * 128);
			sample.RelativeNote = relWhole;
			sample.Finetune = ft;
			return sample;
		}

		/// <summary>
		/// Holds one decoded note, with Row counted as an absolute tick from the start of its
		/// stored pattern.
		/// </summary>
		private sealed class Event {
			public int Row, Channel, Note, Instrument, Volume;
			public bool Cut;
		}
	}
}
