/*
 * Turns an XmModule into sound by adding interleaved stereo float samples to a caller's buffer.
 * Render cuts the output into ticks. At each tick boundary, Tick either reads a new row through
 * PlayRow, which sets instruments, notes, volumes and effects per channel, or applies the running
 * volume slides and cuts. Mix then resamples each playing voice with linear interpolation into the
 * buffer. Row and order movement, including pattern jumps and breaks, happens at the end of the
 * last tick of a row.
 */
using System;
using RALMENEX.Audio;

namespace RALMENEX.Utilities {
	// Plays an XmModule into interleaved float stereo at the output rate.
	// Rows advance every `speed` ticks, a tick lasting 2.5 / BPM seconds.
	// The song loops to RestartPosition at its end; Finished only after
	// Stop, or for a module with nothing to play.
	public sealed class XmPlayer {
		private const int Rate = AudioOut.SampleRate;
		// Eight full voices in the middle still fit twice over before clipping.
		private const float Gain = 0.5f;

		private sealed class Voice {
			public XmModule.XmInstrument Instrument;
			public XmModule.XmSample Sample;
			public bool Playing;
			public double Position, Step;
			public int Volume;          // 0..64
			public int Panning = 128;   // 0..255
			public int SlideMemory;     // last Axy parameter
			public int Slide;           // this row's per-tick volume change
			public int CutTick = -1;    // ECx
		}

		private readonly XmModule module;
		private readonly Voice[] voices;
		/// <summary>
		/// order indexes module.Orders, row is the row within that pattern, and tick counts from 0
		/// up to speed.
		/// </summary>
		private int order, row, tick, speed, bpm;
		private int globalVolume = 64;
		/// <summary>
		/// -1 means none; Bxx and Dxx set these during a row, and they take effect when the row
		/// ends.
		/// </summary>
		private int jumpOrder = -1, breakRow = -1;
		/// <summary>
		/// Frames left in the current tick; tickRemainder carries the fraction so that tick lengths
		/// average out exactly.
		/// </summary>
		private int framesLeft;
		private double tickRemainder;
		private bool finished;

		public XmPlayer(XmModule module) {
			this.module = module;
			voices = new Voice[Math.Max(0, module.ChannelCount)];
			for (int c = 0; c < voices.Length; c++) voices[c] = new Voice();
			speed = module.InitialSpeed > 0 ? module.InitialSpeed : 6;
			// Defaults of speed 6 and 125 BPM replace header values that are unusable.
			bpm = module.InitialBpm >= 32 ? module.InitialBpm : 125;
			finished = module.Length <= 0 || voices.Length == 0;
		}

		public bool Finished {
			get { return finished; }
		}

		public int ActiveVoices {
			get {
				int n = 0;
				for (int c = 0; c < voices.Length; c++) if (voices[c].Playing && voices[c].Volume > 0) n++;
				return n;
			}
		}

		public void Stop() {
			finished = true;
			for (int c = 0; c < voices.Length; c++) voices[c].Playing = false;
		}

		// Adds `frames` stereo frames to buffer; false when nothing was rendered.
		public bool Render(float[] buffer, int frames) {
			// Samples are added, not stored, so the caller clears the buffer first; frame f takes
			// entries 2f and 2f+1.
			if (finished) return false;
			int done = 0;
			while (done < frames) {
				if (framesLeft <= 0) {
					Tick();
					// At a rate of 44100, 125 BPM gives 44100*2.5/125 = 882 frames per tick; any
					// fraction carries into the next tick.
					double exact = Rate * 2.5 / bpm + tickRemainder;
					framesLeft = (int)exact;
					tickRemainder = exact - framesLeft;
					continue;
				}
				int n = Math.Min(framesLeft, frames - done);
				for (int c = 0; c < voices.Length; c++) Mix(voices[c], buffer, done, n);
				done += n;
				framesLeft -= n;
			}
			return true;
		}

		private void Tick() {
			if (tick == 0) PlayRow();
			else {
				for (int c = 0; c < voices.Length; c++) {
					var v = voices[c];
					v.Volume = Clamp(v.Volume + v.Slide, 0, 64);
					// ECx silences the voice on tick x of the row.
					if (v.CutTick == tick) v.Volume = 0;
				}
			}
			if (++tick < speed) return;
			tick = 0;
			// A jump alone goes to row 0 of the named order, and a break alone to that row of the
			// next order.
			if (jumpOrder >= 0 || breakRow >= 0) {
				order = jumpOrder >= 0 ? jumpOrder : order + 1;
				row = breakRow >= 0 ? breakRow : 0;
				jumpOrder = breakRow = -1;
			} else if (++row >= Rows(order)) {
				order++;
				row = 0;
			}
			// Past the last order, playback loops to RestartPosition, or to 0 if that is out of
			// range; a break row beyond the new pattern's length falls back to 0.
			if (order >= module.Length) order = module.RestartPosition < module.Length ? module.RestartPosition : 0;
			if (row >= Rows(order)) row = 0;
		}

		private XmModule.XmPattern Pattern(int o) {
			int p = module.Orders[o];
			// An order naming a pattern that does not exist yields null.
			return p < module.Patterns.Length ? module.Patterns[p] : null;
		}

		// A missing pattern plays as 64 empty rows, as in the tracker.
		private int Rows(int o) {
			var p = Pattern(o);
			return p != null && p.Rows > 0 ? p.Rows : 64;
		}

		private void PlayRow() {
			var p = Pattern(order);
			for (int c = 0; c < voices.Length; c++) {
				var v = voices[c];
				v.Slide = 0;
				v.CutTick = -1;
				// Cells are stored row by row with one per channel.
				int cell = row * module.ChannelCount + c;
				if (p == null || p.Note == null || cell >= p.Note.Length) continue;
				int note = p.Note[cell], ins = p.Instrument[cell], vol = p.Volume[cell];
				int fx = p.Effect[cell], param = p.Parameter[cell];

				// Instrument numbers start at 1, and out-of-range numbers clear the instrument.
				if (ins > 0) v.Instrument = ins <= module.Instruments.Length ? module.Instruments[ins - 1] : null;
				// Note 97 is key-off and stops the voice; 1 to 96 start a note.
				if (note == 97) v.Playing = false;
				else if (note >= 1 && note <= 96) Trigger(v, note);
				// An instrument number resets the volume and panning to its sample's.
				if (ins > 0 && v.Sample != null) {
					v.Volume = v.Sample.Volume;
					v.Panning = v.Sample.Panning;
				}

				// Volume column: 0x10 to 0x50 sets 0 to 64, 6x and 7x slide per tick, 8x and 9x
				// change it once, and Cx pans x*17, so F gives 255.
				if (vol >= 0x10 && vol <= 0x50) v.Volume = vol - 0x10;
				else if (vol >= 0x60 && vol < 0x70) v.Slide = -(vol & 15);
				else if (vol >= 0x70 && vol < 0x80) v.Slide = vol & 15;
				else if (vol >= 0x80 && vol < 0x90) v.Volume = Clamp(v.Volume - (vol & 15), 0, 64);
				else if (vol >= 0x90 && vol < 0xA0) v.Volume = Clamp(v.Volume + (vol & 15), 0, 64);
				else if (vol >= 0xC0 && vol < 0xD0) v.Panning = (vol & 15) * 17;

				switch (fx) {
				case 0x08: v.Panning = param; break;
				case 0x0A:
					if (param != 0) v.SlideMemory = param;
					// The up nibble wins: A30 adds 3 per tick and A05 takes 5. A00 reuses the last
					// parameter.
					v.Slide = (v.SlideMemory >> 4) != 0 ? v.SlideMemory >> 4 : -(v.SlideMemory & 15);
					break;
				case 0x0B: jumpOrder = param < module.Length ? param : 0; break;
				case 0x0C: v.Volume = Math.Min(64, param); break;
				// The parameter is read as two decimal digits, so 0x21 breaks to row 21.
				case 0x0D: breakRow = (param >> 4) * 10 + (param & 15); break;
				case 0x0E:
					int x = param & 15;
					if ((param >> 4) == 0xA) v.Volume = Clamp(v.Volume + x, 0, 64);
					else if ((param >> 4) == 0xB) v.Volume = Clamp(v.Volume - x, 0, 64);
					else if ((param >> 4) == 0xC) {
						if (x == 0) v.Volume = 0;
						else v.CutTick = x;
					}
					break;
				case 0x0F:
					// F00 is ignored, values below 32 set ticks per row, and higher ones set the
					// BPM.
					if (param > 0 && param < 32) speed = param;
					else if (param >= 32) bpm = param;
					break;
				case 0x10: globalVolume = Math.Min(64, param); break;
				}
			}
		}

		private void Trigger(Voice v, int note) {
			var ins = v.Instrument;
			// KeyMap maps note-1 to a sample; 255 stands for no instrument and fails the bounds
			// test, so the voice stops.
			int k = ins == null ? 255 : ins.KeyMap[note - 1];
			XmModule.XmSample s = ins != null && k < ins.Samples.Length ? ins.Samples[k] : null;
			if (s == null || s.Data == null || s.Data.Length == 0) {
				v.Playing = false;
				return;
			}
			v.Sample = s;
			v.Position = 0;
			v.Playing = true;
			// C-4 of a sample with no relative note or finetune plays at 8363 Hz.
			double semitones = note - 1 + s.RelativeNote - 48 + s.Finetune / 128.0;
			v.Step = 8363.0 * Math.Pow(2, semitones / 12) / Rate;
		}

		private void Mix(Voice v, float[] buffer, int offset, int frames) {
			if (!v.Playing) return;
			var s = v.Sample;
			sbyte[] data = s.Data;
			int length = data.Length;
			// A loop counts only if it has length and fits inside the data; otherwise the sample
			// plays once and stops at its end.
			bool loop = s.Loop && s.LoopLength > 0 && s.LoopStart + s.LoopLength <= length;
			int end = loop ? s.LoopStart + s.LoopLength : length;
			// With voice and global volume at 64, a full-scale sample of 127 contributes about
			// Gain, that is 0.5.
			float volume = v.Volume / 64f * globalVolume / 64f * Gain / 128f;
			// Panning is linear: 0 is all left, 255 all right, and 128 nearly even.
			float left = volume * (255 - v.Panning) / 255f;
			float right = volume * v.Panning / 255f;
			double pos = v.Position;
			for (int f = 0; f < frames; f++) {
				if (pos >= end) {
					if (!loop) {
						v.Playing = false;
						break;
					}
					// Wrapping keeps the overshoot, so the pitch stays correct across the loop
					// point.
					pos = s.LoopStart + (pos - end) % s.LoopLength;
				}
				int i = (int)pos;
				// The neighbour used for interpolation is the loop start at a loop's end, or the
				// same sample at the end of a one-shot.
				int next = i + 1 < end ? i + 1 : (loop ? s.LoopStart : i);
				float x = data[i] + (data[next] - data[i]) * (float)(pos - i);
				buffer[(offset + f) * 2] += x * left;
				buffer[(offset + f) * 2 + 1] += x * right;
				pos += v.Step;
			}
			v.Position = pos;
		}

		private static int Clamp(int value, int low, int high) {
			return value < low ? low : (value > high ? high : value);
		}
	}
}
