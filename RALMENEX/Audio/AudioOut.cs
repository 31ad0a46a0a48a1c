/*
 * Streams interleaved 16-bit stereo PCM to Windows waveOut through the wave mapper. Open sets up
 * the device, an auto-reset completion event, four pinned sample buffers and one unmanaged block
 * of headers, then starts a background thread. That thread wakes on the event or every 100 ms, and
 * under deviceLock asks Renderer to fill each header the device has handed back, then queues it
 * again. Reset takes the same lock to flush and re-prepare the headers. Dispose stops the thread
 * before closing the device and releasing the memory the device points into.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using RALMENEX.Engine;

namespace RALMENEX.Audio {
	// Windows waveOut via P/Invoke, opened at 22050 Hz, 16-bit stereo.
	//
	// The callback-free design: we hand the device a completion event and a
	// dedicated thread does the filling, which is simpler and puts all
	// synthesis on one thread.  Four buffers of ~46 ms each.
	internal sealed class AudioOut : IDisposable {
		public const int SampleRate = 22050;
		public const int Channels = 2;

		// 1024 frames = ~46 ms.
		private const int BufferFrames = 1024;
		/// <summary>
		/// With 4 buffers of 1024 frames, up to about 186 ms of audio sits queued ahead of
		/// playback.
		/// </summary>
		private const int BufferCount = 4;

		private const int WAVE_MAPPER = -1;
		/// <summary>
		/// Tells waveOutOpen that the callback argument is an event handle, which the device
		/// signals as buffers finish.
		/// </summary>
		private const uint CALLBACK_EVENT = 0x00050000;
		/// <summary>
		/// Header flag bits read back from dwFlags: DONE is set when playback of the buffer ends,
		/// PREPARED after waveOutPrepareHeader, and INQUEUE while the device holds the buffer.
		/// </summary>
		private const int WHDR_DONE     = 0x00000001;
		private const int WHDR_PREPARED = 0x00000002;
		private const int WHDR_INQUEUE  = 0x00000010;

		[StructLayout(LayoutKind.Sequential)]
		private struct WAVEFORMATEX {
			public ushort wFormatTag;
			public ushort nChannels;
			public int nSamplesPerSec;
			public int nAvgBytesPerSec;
			public ushort nBlockAlign;
			public ushort wBitsPerSample;
			public ushort cbSize;
		}

		// x64 layout: lpData at 0, dwBufferLength at 8, dwUser at 16,
		// dwFlags at 24, 48 bytes.
		private const int WAVEHDR_SIZE = 48;

		[DllImport("winmm.dll")]
		private static extern int waveOutOpen(out IntPtr handle, int device, ref WAVEFORMATEX format,
			IntPtr callback, IntPtr instance, uint flags);
		[DllImport("winmm.dll")]
		private static extern int waveOutGetNumDevs();
		[DllImport("winmm.dll")]
		private static extern int waveOutClose(IntPtr handle);
		[DllImport("winmm.dll")]
		private static extern int waveOutPrepareHeader(IntPtr handle, IntPtr header, int size);
		[DllImport("winmm.dll")]
		private static extern int waveOutUnprepareHeader(IntPtr handle, IntPtr header, int size);
		[DllImport("winmm.dll")]
		private static extern int waveOutWrite(IntPtr handle, IntPtr header, int size);
		[DllImport("winmm.dll")]
		private static extern int waveOutReset(IntPtr handle);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern IntPtr CreateEvent(IntPtr attributes, bool manualReset, bool initialState, string name);
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool CloseHandle(IntPtr handle);
		[DllImport("kernel32.dll")]
		private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

		/// <summary>
		/// The device reads these arrays directly, so each is pinned through the matching pins
		/// entry for as long as the device is open.
		/// </summary>
		private readonly short[][] buffers = new short[BufferCount][];
		private readonly GCHandle[] pins = new GCHandle[BufferCount];
		private readonly object deviceLock = new object();
		/// <summary>
		/// headers is one unmanaged block of BufferCount WAVEHDRs, WAVEHDR_SIZE bytes apart.
		/// </summary>
		private IntPtr waveOut, doneEvent, headers;
		private Thread thread;
		private volatile bool running, disposed;

		// The mix callback: fills buffer as interleaved stereo frames.
		public Action<short[], int> Renderer;

		/// <summary>
		/// Incremented by the audio thread once per wake-up of Loop, whether or not any buffer was
		/// refilled on that pass.
		/// </summary>
		public int CompletedBuffers;

		public bool IsOpen {
			get { return waveOut != IntPtr.Zero; }
		}

		/// <summary>
		/// Returns true if the device is already open or opens now; on any failure it logs,
		/// releases what it created so far and returns false, leaving IsOpen false.
		/// </summary>
		public bool Open() {
			if (waveOut != IntPtr.Zero) return true;
			if (waveOutGetNumDevs() <= 0) {
				Log.Warn("audio: no output device, running without sound");
				return false;
			}

			var format = new WAVEFORMATEX();
			format.wFormatTag = 1;
			format.nChannels = (ushort)Channels;
			format.nSamplesPerSec = SampleRate;
			format.wBitsPerSample = 16;
			format.nBlockAlign = (ushort)(Channels * 2);
			// Block align is 2 channels times 2 bytes = 4, so the byte rate is 22050 * 4 = 88200.
			format.nAvgBytesPerSec = SampleRate * format.nBlockAlign;
			format.cbSize = 0;

			doneEvent = CreateEvent(IntPtr.Zero, false, false, null);
			if (doneEvent == IntPtr.Zero) {
				Log.Warn("audio: CreateEvent failed, running without sound");
				return false;
			}

			int open = waveOutOpen(out waveOut, WAVE_MAPPER, ref format, doneEvent, IntPtr.Zero, CALLBACK_EVENT);
			if (open != 0) {
				Log.Warn("audio: waveOutOpen failed with code " + open + ", running without sound");
				waveOut = IntPtr.Zero;
				CloseHandle(doneEvent);
				doneEvent = IntPtr.Zero;
				return false;
			}

			for (int i = 0; i < BufferCount; i++) {
				buffers[i] = new short[BufferFrames * Channels];
				pins[i] = GCHandle.Alloc(buffers[i], GCHandleType.Pinned);
			}

			// One contiguous WAVEHDR[count]: the whole array is prepared once
			// and then only re-queued, which keeps dwFlags stable in memory
			// for the completion poll.
			headers = Marshal.AllocHGlobal(WAVEHDR_SIZE * BufferCount);
			for (int i = 0; i < BufferCount; i++) {
				// Each buffer holds 2048 shorts, so its byte length is 4096. Flags start at 0, and
				// prepare then sets PREPARED without INQUEUE, so the first Loop pass fills and
				// queues all four.
				WriteHeader(i, pins[i].AddrOfPinnedObject(), (uint)(buffers[i].Length * 2), 0);
				int prepared = waveOutPrepareHeader(waveOut, HeaderPtr(i), WAVEHDR_SIZE);
				if (prepared != 0) Log.Warn("audio: waveOutPrepareHeader(" + i + ") = " + prepared);
			}

			running = true;
			thread = new Thread(Loop);
			thread.IsBackground = true;
			thread.Name = "ralmenex-audio";
			thread.Priority = ThreadPriority.AboveNormal;
			thread.Start();
			Log.Info("audio: waveOut opened at " + SampleRate + " Hz stereo, " + BufferCount + " buffers");
			return true;
		}

		private IntPtr HeaderPtr(int index) {
			// Computed through ToInt64 so that 64-bit addresses do not overflow the arithmetic.
			return new IntPtr(headers.ToInt64() + index * WAVEHDR_SIZE);
		}

		/// <summary>
		/// Writes a whole WAVEHDR at the x64 offsets, zeroing dwBytesRecorded (12), dwUser (16),
		/// dwLoops (28), lpNext (32) and reserved (40). A re-prepare therefore starts from a blank
		/// header.
		/// </summary>
		private void WriteHeader(int index, IntPtr data, uint length, int flags) {
			IntPtr h = HeaderPtr(index);
			Marshal.WriteIntPtr(h, 0, data);
			Marshal.WriteInt32(h, 8, (int)length);
			Marshal.WriteInt32(h, 12, 0);
			Marshal.WriteIntPtr(h, 16, IntPtr.Zero);
			Marshal.WriteInt32(h, 24, flags);
			Marshal.WriteInt32(h, 28, 0);
			Marshal.WriteIntPtr(h, 32, IntPtr.Zero);
			Marshal.WriteIntPtr(h, 40, IntPtr.Zero);
		}

		private int ReadFlags(int index) {
			return Marshal.ReadInt32(HeaderPtr(index), 24);
		}

		private void Loop() {
			// The event goes nonsignaled once every buffer is queued, so poll
			// it with a timeout instead of trusting an edge we can miss.
			while (running) {
				WaitForSingleObject(doneEvent, 100);
				lock (deviceLock) {
					// Checked again after taking the lock, so once Dispose clears running, no
					// buffer is filled or queued against a device that is being torn down.
					if (!running) break;
					for (int i = 0; i < BufferCount; i++) {
						int flags = ReadFlags(i);
						// Skips buffers the device still holds, as well as headers that are not
						// prepared.
						if ((flags & WHDR_INQUEUE) != 0 || (flags & WHDR_PREPARED) == 0) continue;
						short[] buffer = buffers[i];
						try {
							if (Renderer != null) Renderer(buffer, BufferFrames);
							else Array.Clear(buffer, 0, buffer.Length);
						} catch (Exception e) {
							// On a renderer exception, silence is queued in place of partial data
							// so playback keeps going.
							Array.Clear(buffer, 0, buffer.Length);
							Log.Error("audio: renderer failed", e);
						}
						// Clears DONE but keeps PREPARED, so the driver receives a prepared header
						// that is marked as not yet played.
						Marshal.WriteInt32(HeaderPtr(i), 24, flags & ~WHDR_DONE);
						int wrote = waveOutWrite(waveOut, HeaderPtr(i), WAVEHDR_SIZE);
						if (wrote != 0) Log.Warn("audio: waveOutWrite(" + i + ") = " + wrote);
					}
				}
				CompletedBuffers++;
			}
		}

		/// <summary>
		/// Holding deviceLock keeps Loop from queueing a header between the reset and the
		/// re-prepare. Afterwards every header is prepared and idle, so the next Loop pass refills
		/// all of them.
		/// </summary>
		public void Reset() {
			if (waveOut == IntPtr.Zero) return;
			lock (deviceLock) {
				try {
					// waveOutReset clears every WHDR_INQUEUE bit, so the
					// headers must be re-prepared before they can queue again.
					waveOutReset(waveOut);
					for (int i = 0; i < BufferCount; i++) {
						waveOutUnprepareHeader(waveOut, HeaderPtr(i), WAVEHDR_SIZE);
						WriteHeader(i, pins[i].AddrOfPinnedObject(), (uint)(buffers[i].Length * 2), 0);
						waveOutPrepareHeader(waveOut, HeaderPtr(i), WAVEHDR_SIZE);
					}
				} catch (Exception e) {
					Log.Warn("audio: reset failed: " + Log.Describe(e));
				}
			}
		}

		/// <summary>
		/// Runs only once. The thread is joined for up to 500 ms before the device is reset and
		/// closed. Headers and pinned buffers are freed only after that, because the device may
		/// still be reading them until the reset.
		/// </summary>
		public void Dispose() {
			if (disposed) return;
			disposed = true;
			running = false;
			if (thread != null) { thread.Join(500); thread = null; }
			if (waveOut != IntPtr.Zero) {
				waveOutReset(waveOut);
				for (int i = 0; i < BufferCount; i++) waveOutUnprepareHeader(waveOut, HeaderPtr(i), WAVEHDR_SIZE);
				waveOutClose(waveOut);
				waveOut = IntPtr.Zero;
			}
			if (headers != IntPtr.Zero) Marshal.FreeHGlobal(headers);
			for (int i = 0; i < BufferCount; i++) if (pins[i].IsAllocated) pins[i].Free();
			if (doneEvent != IntPtr.Zero) { CloseHandle(doneEvent); doneEvent = IntPtr.Zero; }
		}
	}
}
