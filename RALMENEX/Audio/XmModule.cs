/*
 * Holds a tracker module as flat arrays and parses the .xm byte layout into them. Parse reads the
 * fixed header and the order list, then each pattern's packed cells into five parallel per-cell
 * arrays. Last come the instruments, whose sample headers all precede their delta-coded sample
 * data. Any read past the end of the buffer throws from BitConverter or Decode, and Load turns
 * that into null.
 */
using System;
using System.IO;
using System.Text;

namespace RALMENEX.Audio {
	// The FastTracker II module model the sequencer plays: DmmModule builds
	// one from a .dmm lump, Load reads a real .xm file.  Cells are stored
	// row-major, Rows * ChannelCount per pattern; note 97 is note-off,
	// instrument numbers count from 1.
	public sealed class XmModule {
		public string Name = "";
		public int ChannelCount;
		public bool LinearFrequency;
		public int InitialSpeed = 6;
		public int InitialBpm = 125;
		public int Length;
		public int RestartPosition;
		/// <summary>
		/// Always 256 entries; only the first Length are played.
		/// </summary>
		public byte[] Orders = new byte[256];
		public XmPattern[] Patterns = new XmPattern[0];
		public XmInstrument[] Instruments = new XmInstrument[0];

		public sealed class XmInstrument {
			public byte[] KeyMap = new byte[96];
			public XmSample[] Samples = new XmSample[0];
		}

		public sealed class XmSample {
			public sbyte[] Data = new sbyte[0];
			public int Volume = 64;
			public int Panning = 128;
			public int Finetune;        // 1/128 semitone
			public int RelativeNote;
			public bool Loop;
			public int LoopStart;
			public int LoopLength;
		}

		public sealed class XmPattern {
			public int Rows;
			public byte[] Note;
			public byte[] Instrument;
			public byte[] Volume;
			public byte[] Effect;
			public byte[] Parameter;
		}

		// Reads an .xm file; null when it is not one or it is cut short.
		public static XmModule Load(string path) {
			try {
				return Parse(File.ReadAllBytes(path));
			} catch (Exception) {
				// Music warns about the file itself.
				return null;
			}
		}

		private static XmModule Parse(byte[] d) {
			// 80 bytes covers every fixed field read below, up to the BPM word at offset 78.
			if (d.Length < 80 || Encoding.ASCII.GetString(d, 0, 17) != "Extended Module: ") return null;
			var m = new XmModule();
			m.Name = Encoding.ASCII.GetString(d, 17, 20).TrimEnd('\0', ' ');
			// The header size counts from offset 60, so the first pattern starts at 60 +
			// headerSize.
			int headerSize = BitConverter.ToInt32(d, 60);
			m.Length = Math.Min(256, (int)BitConverter.ToUInt16(d, 64));
			m.RestartPosition = BitConverter.ToUInt16(d, 66);
			m.ChannelCount = BitConverter.ToUInt16(d, 68);
			int patterns = BitConverter.ToUInt16(d, 70);
			int instruments = BitConverter.ToUInt16(d, 72);
			m.LinearFrequency = (BitConverter.ToUInt16(d, 74) & 1) != 0;
			m.InitialSpeed = BitConverter.ToUInt16(d, 76);
			m.InitialBpm = BitConverter.ToUInt16(d, 78);
			// Rejects counts outside the bounds used here: 1 to 64 channels, at most 256 patterns
			// and 128 instruments.
			if (m.ChannelCount < 1 || m.ChannelCount > 64 || patterns > 256 || instruments > 128) return null;
			// Copies 256 order bytes, or fewer when the file ends first.
			Buffer.BlockCopy(d, 80, m.Orders, 0, Math.Min(256, d.Length - 80));
			if (m.RestartPosition >= m.Length) m.RestartPosition = 0;

			int at = 60 + headerSize;
			m.Patterns = new XmPattern[patterns];
			for (int p = 0; p < patterns; p++) {
				// Each pattern header gives its own length, the row count at +5 and the packed
				// data size at +7. The cells start length bytes after the header.
				int length = BitConverter.ToInt32(d, at);
				int rows = BitConverter.ToUInt16(d, at + 5);
				int packed = BitConverter.ToUInt16(d, at + 7);
				at += length;
				// An out-of-range row count becomes 64 rows.
				if (rows < 1 || rows > 256) rows = 64;
				var pattern = NewPattern(rows, m.ChannelCount);
				// Parsing stops at end even if cells remain, which stay zero. The pointer is then
				// reset to end, so a short or overlong cell stream never shifts the next pattern.
				int end = at + packed;
				for (int cell = 0; cell < rows * m.ChannelCount && at < end; cell++) {
					int b = d[at++];
					// A set top bit says which of the five fields follow; otherwise all five do.
					int mask = (b & 0x80) != 0 ? b : 0x1F;
					// Without the top bit the byte is itself the note, so the pointer steps back
					// and reads it as the first of five fields. A mask byte 0x83, by contrast,
					// brings only a note and an instrument.
					if ((b & 0x80) == 0) at--;
					if ((mask & 1) != 0) pattern.Note[cell] = d[at++];
					if ((mask & 2) != 0) pattern.Instrument[cell] = d[at++];
					if ((mask & 4) != 0) pattern.Volume[cell] = d[at++];
					if ((mask & 8) != 0) pattern.Effect[cell] = d[at++];
					if ((mask & 16) != 0) pattern.Parameter[cell] = d[at++];
				}
				at = end;
				m.Patterns[p] = pattern;
			}

			m.Instruments = new XmInstrument[instruments];
			for (int i = 0; i < instruments; i++) {
				var ins = new XmInstrument();
				int size = BitConverter.ToInt32(d, at);
				int samples = BitConverter.ToUInt16(d, at + 27);
				// The header size is read only when there are samples; otherwise the sample loop
				// runs zero times and 40 is never used.
				int sampleHeader = samples > 0 ? BitConverter.ToInt32(d, at + 29) : 40;
				if (samples > 0) Buffer.BlockCopy(d, at + 33, ins.KeyMap, 0, 96);
				at += size;
				ins.Samples = new XmSample[samples];
				// Sizes and widths are kept per sample because all headers come before all data.
				var bytes = new int[samples];
				var wide = new bool[samples];
				for (int s = 0; s < samples; s++) {
					var sample = new XmSample();
					bytes[s] = BitConverter.ToInt32(d, at);
					int loopStart = BitConverter.ToInt32(d, at + 4);
					int loopLength = BitConverter.ToInt32(d, at + 8);
					sample.Volume = Math.Min(64, (int)d[at + 12]);
					sample.Finetune = (sbyte)d[at + 13];
					int type = d[at + 14];
					sample.Panning = d[at + 15];
					sample.RelativeNote = (sbyte)d[at + 16];
					wide[s] = (type & 0x10) != 0;
					// Ping-pong loops play as forward loops.
					sample.Loop = (type & 3) != 0 && loopLength > 0;
					int unit = wide[s] ? 2 : 1;
					// Loop points are stored in bytes; 16-bit samples halve them to match Data,
					// which holds one entry per sample.
					sample.LoopStart = loopStart / unit;
					sample.LoopLength = loopLength / unit;
					ins.Samples[s] = sample;
					at += sampleHeader;
				}
				for (int s = 0; s < samples; s++) {
					ins.Samples[s].Data = Decode(d, at, bytes[s], wide[s]);
					at += bytes[s];
					var sample = ins.Samples[s];
					// A loop reaching past the decoded data is turned off.
					if (sample.LoopStart + sample.LoopLength > sample.Data.Length) sample.Loop = false;
				}
				m.Instruments[i] = ins;
			}
			return m;
		}

		internal static XmPattern NewPattern(int rows, int channels) {
			var p = new XmPattern();
			p.Rows = rows;
			int cells = rows * channels;
			p.Note = new byte[cells];
			p.Instrument = new byte[cells];
			p.Volume = new byte[cells];
			p.Effect = new byte[cells];
			p.Parameter = new byte[cells];
			return p;
		}

		// Sample data is delta coded; 16-bit samples keep their high byte.
		private static sbyte[] Decode(byte[] d, int at, int bytes, bool wide) {
			// A negative size or data past the end throws, which Load turns into null.
			if (bytes < 0 || at + bytes > d.Length) throw new EndOfStreamException("sample data cut short");
			var data = new sbyte[wide ? bytes / 2 : bytes];
			int old = 0;
			for (int i = 0; i < data.Length; i++) {
				if (wide) {
					// Each stored value is a difference from the previous sample, wrapping at 16
					// or 8 bits. The 8-bit bytes 10, 5, 251 decode to 10, 15, 10.
					old = (short)(old + BitConverter.ToInt16(d, at + i * 2));
					data[i] = (sbyte)(old >> 8);
				} else {
					old = (sbyte)(old + d[at + i]);
					data[i] = (sbyte)old;
				}
			}
			return data;
		}
	}
}
