/*
 * Sets up and runs a two-player connection. A Start method does the handshake: the host checks the
 * guest's Hello for version, password and data digest, then sends Welcome with seed, map and mode,
 * or Refuse. After it, ReadLoop stores the other side's per-tick buttons and checksums in
 * dictionaries under sync, and answers pings. The game thread sends with SendInput, pulls with
 * TryAdvance and compares with VerifyChecksums. Any failure ends the session through End, which
 * sets Failure and clears Active instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RALMENEX.Engine;
using RALMENEX.Shared;

namespace RALMENEX.Net {
	// One two-player lock-step session, over a TCP connection or a stream the master relays.
	// The handshake runs on the caller's thread; after it a background thread reads the
	// other side's frames, and the game takes its input tick by tick.
	internal sealed class NetSession : IDisposable {
		/// <summary>
		/// The read limit during the handshake only; after admission it is set to 0, so ReadLoop
		/// can wait indefinitely.
		/// </summary>
		const int HandshakeMs = 10000;
		const int PasswordSize = 32;
		/// <summary>
		/// Written in the checksum tick field to mean that no checksum rides with this input.
		/// </summary>
		const uint NoChecksum = 0xFFFFFFFF;

		TcpListener listener;
		TcpClient client;
		Stream stream;
		/// <summary>
		/// sendLock keeps frames from the game thread and ReadLoop's Pong replies from
		/// interleaving; sync guards the dictionaries and the pending checksum.
		/// </summary>
		readonly object sendLock = new object();
		readonly object sync = new object();
		// The other side's buttons by tick, and both sides' checksums not yet compared.
		readonly Dictionary<int, ushort> inputs = new Dictionary<int, ushort>();
		readonly Dictionary<int, uint> localSums = new Dictionary<int, uint>();
		readonly Dictionary<int, uint> remoteSums = new Dictionary<int, uint>();
		// A checksum travels with the next tick's input.
		uint pendingTick = NoChecksum, pendingSum;
		/// <summary>
		/// Read by ReadLoop and RefuseLoop on other threads.
		/// </summary>
		volatile bool active;
		bool disposed;

		public bool Active { get { return active; } }
		public string Failure { get; private set; }
		public int LocalPlayer { get; private set; }
		public uint Seed { get; private set; }
		public int StartMap { get; private set; }
		public bool Deathmatch { get; private set; }
		public int DesyncTick { get; private set; }
		public uint DesyncLocal { get; private set; }
		public uint DesyncRemote { get; private set; }
		public int PingMs { get; private set; }

		public NetSession() {
			// -1 means that no mismatch has been seen.
			DesyncTick = -1;
		}

		// Listens on the port until a player is admitted; players who give the wrong version,
		// password or data are refused and the wait goes on.
		public bool StartHost(int port, string password, int map, bool deathmatch, Action<string> log) {
			try {
				listener = new TcpListener(IPAddress.Any, port);
				listener.Start();
				log("waiting for the other player on port " + port);
				// A refused player is closed and the accept loop waits for the next.
				while (client == null) {
					TcpClient c = listener.AcceptTcpClient();
					c.NoDelay = true;
					c.ReceiveTimeout = HandshakeMs;
					if (Admit(c.GetStream(), password, map, deathmatch, log, c.Client.RemoteEndPoint.ToString())) client = c;
					else c.Close();
				}
				// ReadLoop reads this same connection with no time limit.
				client.ReceiveTimeout = 0;
				stream = client.GetStream();
			} catch (Exception ex) {
				Failure = "hosting on port " + port + " failed: " + ex.Message;
				return false;
			}
			Begin();
			// Whoever comes later is told that the session is full.
			Thread t = new Thread(RefuseLoop);
			t.IsBackground = true;
			t.Start();
			return true;
		}

		// The host's side on the relay host channel: the guest's bytes arrive on this stream.
		public bool StartHostOnStream(Stream relayStream, string password, int map, bool deathmatch, Action<string> log) {
			stream = relayStream;
			try {
				log("waiting for the other player through the relay");
				if (!Admit(stream, password, map, deathmatch, log, "the relay")) {
					Failure = "the player through the relay was refused";
					return false;
				}
			} catch (Exception ex) {
				Failure = "relay hosting failed: " + ex.Message;
				return false;
			}
			Begin();
			return true;
		}

		public bool StartGuest(string address, int port, string password, Stream relayed, Action<string> log) {
			try {
				if (relayed != null) stream = relayed;
				else {
					log("connecting to " + address + ":" + port);
					client = new TcpClient();
					client.NoDelay = true;
					client.Connect(address, port);
					client.ReceiveTimeout = HandshakeMs;
					stream = client.GetStream();
				}
				// Hello layout: the version in 2 bytes, the password padded to 32 bytes, then the
				// 4-byte data digest, 38 bytes in all.
				byte[] hello = new byte[2 + PasswordSize + 4];
				NetProtocol.PutU16(hello, 0, NetProtocol.Version);
				NetProtocol.PutText(hello, 2, PasswordSize, password);
				NetProtocol.PutU32(hello, 2 + PasswordSize, DataDigest());
				Send(NetProtocol.Hello, hello);
				byte type;
				byte[] p = ReadFrame(stream, out type);
				if (p == null) { Failure = "the host closed the connection"; return false; }
				if (type == NetProtocol.Refuse) {
					Failure = "refused: " + NetProtocol.DescribeRefusal(p.Length > 0 ? p[0] : (byte)0);
					return false;
				}
				if (type != NetProtocol.Welcome || p.Length < 8) { Failure = "the host did not answer the handshake"; return false; }
				// Welcome layout: byte 0 the player number, bytes 1 to 4 the seed, 5 to 6 the map,
				// and bit 0 of byte 7 deathmatch. The host sends 2, so the guest becomes player 2.
				LocalPlayer = p[0];
				Seed = NetProtocol.GetU32(p, 1);
				StartMap = NetProtocol.GetU16(p, 5);
				Deathmatch = (p[7] & 1) != 0;
				if (client != null) client.ReceiveTimeout = 0;
			} catch (Exception ex) {
				Failure = "joining " + (relayed != null ? "through the relay" : address + ":" + port) + " failed: " + ex.Message;
				return false;
			}
			Begin();
			return true;
		}

		// Reads the guest's Hello and answers Welcome or Refuse; true when admitted.
		bool Admit(Stream s, string password, int map, bool deathmatch, Action<string> log, string from) {
			byte type;
			byte[] p = ReadFrame(s, out type);
			if (p == null) throw new IOException("the other side closed the connection");
			byte code = 0;
			// Checks run in order: a wrong frame type, short payload or version counts as a
			// version refusal, then the password, then the data digest. Code 0 admits.
			if (type != NetProtocol.Hello || p.Length < 2 + PasswordSize + 4 || NetProtocol.GetU16(p, 0) != NetProtocol.Version) code = NetProtocol.RefuseVersion;
			else if (NetProtocol.GetText(p, 2, PasswordSize) != Wire(password)) code = NetProtocol.RefusePassword;
			else if (NetProtocol.GetU32(p, 2 + PasswordSize) != DataDigest()) code = NetProtocol.RefuseData;
			if (code != 0) {
				log("refused a player from " + from + ": " + NetProtocol.DescribeRefusal(code));
				Write(s, NetProtocol.Pack(NetProtocol.Refuse, new byte[] { code }));
				return false;
			}
			LocalPlayer = 1;
			// A fresh seed for each admission is sent to the guest so both sides simulate alike.
			Seed = Rng.NewSeed();
			StartMap = map;
			Deathmatch = deathmatch;
			byte[] w = new byte[8];
			w[0] = 2;
			NetProtocol.PutU32(w, 1, Seed);
			NetProtocol.PutU16(w, 5, map);
			w[7] = (byte)(deathmatch ? 1 : 0);
			Write(s, NetProtocol.Pack(NetProtocol.Welcome, w));
			log("player 2 joined from " + from);
			return true;
		}

		/// <summary>
		/// Each later connection gets one frame read, a RefuseFull answer and a close; its errors
		/// are ignored. Stopping the listener in Dispose ends the loop through the outer catch.
		/// </summary>
		void RefuseLoop() {
			try {
				while (active) {
					TcpClient c = listener.AcceptTcpClient();
					try {
						c.ReceiveTimeout = HandshakeMs;
						byte type;
						ReadFrame(c.GetStream(), out type);
						Write(c.GetStream(), NetProtocol.Pack(NetProtocol.Refuse, new byte[] { NetProtocol.RefuseFull }));
					} catch {
					}
					c.Close();
				}
			} catch {
				// The listener was stopped.
			}
		}

		// The password as it survives the fixed-width text field.
		static string Wire(string text) {
			byte[] b = new byte[PasswordSize];
			NetProtocol.PutText(b, 0, PasswordSize, text);
			return NetProtocol.GetText(b, 0, PasswordSize);
		}

		// Both sides must play on the same data; the digest also goes into every checksum.
		static uint DataDigest() {
			// Also stores the digest in NetProtocol.ManifestDigest as it returns it.
			NetProtocol.ManifestDigest = DataManifest.Digest(DataFiles.Build());
			return NetProtocol.ManifestDigest;
		}

		void Begin() {
			active = true;
			Thread t = new Thread(ReadLoop);
			t.IsBackground = true;
			t.Name = "ralmenex-net";
			t.Start();
		}

		void ReadLoop() {
			try {
				while (active) {
					byte type;
					byte[] p = ReadFrame(stream, out type);
					if (p == null) { End("the other player's connection closed"); return; }
					switch (type) {
						case NetProtocol.Tic:
							// Tic payload: tick u32 at 0, buttons u16 at 4, checksum tick u32 at 6
							// and checksum at 10. Shorter frames are dropped.
							if (p.Length < 14) break;
							lock (sync) {
								inputs[(int)NetProtocol.GetU32(p, 0)] = (ushort)NetProtocol.GetU16(p, 4);
								uint sumTick = NetProtocol.GetU32(p, 6);
								if (sumTick != NoChecksum) remoteSums[(int)sumTick] = NetProtocol.GetU32(p, 10);
							}
							break;
						case NetProtocol.Ping:
							Send(NetProtocol.Pong, p);
							break;
						case NetProtocol.Pong:
							// The Pong echoes the sender's TickCount: sent at 1000 and back at
							// 1045 gives 45 ms.
							if (p.Length >= 4) PingMs = Environment.TickCount - (int)NetProtocol.GetU32(p, 0);
							break;
						case NetProtocol.Bye:
							End("the other player left");
							return;
					}
				}
			} catch (Exception ex) {
				End("connection lost: " + ex.Message);
			}
		}

		void End(string why) {
			// Only the first reason is kept, and later calls do nothing.
			if (!active) return;
			if (Failure == null) Failure = why;
			active = false;
		}

		/// <summary>
		/// Returns null when the stream ends, either in the header or in the payload; a header that
		/// fails to parse throws instead.
		/// </summary>
		static byte[] ReadFrame(Stream s, out byte type) {
			byte[] head = new byte[NetProtocol.HeaderSize];
			int length;
			type = 0;
			if (!ReadAll(s, head)) return null;
			if (!NetProtocol.TryReadHeader(head, out type, out length)) throw new IOException("a corrupt frame arrived");
			byte[] payload = new byte[length];
			return ReadAll(s, payload) ? payload : null;
		}

		static bool ReadAll(Stream s, byte[] buffer) {
			for (int at = 0; at < buffer.Length;) {
				// Read may return fewer bytes than asked, so it loops; 0 means that the other side
				// closed.
				int n = s.Read(buffer, at, buffer.Length - at);
				if (n <= 0) return false;
				at += n;
			}
			return true;
		}

		static void Write(Stream s, byte[] frame) {
			s.Write(frame, 0, frame.Length);
			// Flushed per frame so small lock-step frames leave at once.
			s.Flush();
		}

		void Send(byte type, byte[] payload) {
			try {
				// A failed write ends the session rather than throwing; callers see Active and
				// Failure.
				lock (sendLock) Write(stream, NetProtocol.Pack(type, payload));
			} catch (Exception ex) {
				End("sending failed: " + ex.Message);
			}
		}

		public void SendInput(int tick, ushort bits) {
			byte[] p = new byte[14];
			NetProtocol.PutU32(p, 0, (uint)tick);
			NetProtocol.PutU16(p, 4, bits);
			lock (sync) {
				// The latest pending checksum rides in this frame and is then cleared, so each is
				// sent once.
				NetProtocol.PutU32(p, 6, pendingTick);
				NetProtocol.PutU32(p, 10, pendingSum);
				pendingTick = NoChecksum;
			}
			Send(NetProtocol.Tic, p);
		}

		// The other player's buttons for the tick, once they have arrived.
		public bool TryAdvance(int tick, out ushort bits) {
			lock (sync) {
				// False until the other side's frame for this tick has come, so the caller waits;
				// taking it removes it, and the dictionary does not grow.
				if (!inputs.TryGetValue(tick, out bits)) return false;
				inputs.Remove(tick);
				return true;
			}
		}

		public void SendChecksum(int tick, uint checksum) {
			lock (sync) {
				localSums[tick] = checksum;
				pendingTick = (uint)tick;
				pendingSum = checksum;
			}
		}

		// Compares the ticks of the last `window` that both sides have summed; the first
		// difference is kept. A tick leaving the window is forgotten.
		public void VerifyChecksums(int tick, int window) {
			lock (sync) {
				// A tick is dropped once both sides' sums have been compared, or when it is the
				// oldest in the window even if one is missing. With tick 100 and window 35, ticks
				// 65 to 100 are checked and 65 is always forgotten.
				for (int t = tick - window; t <= tick; t++) {
					uint mine, theirs;
					if (localSums.TryGetValue(t, out mine) && remoteSums.TryGetValue(t, out theirs)) {
						if (mine != theirs && DesyncTick < 0) { DesyncTick = t; DesyncLocal = mine; DesyncRemote = theirs; }
					} else if (t != tick - window) continue;
					localSums.Remove(t);
					remoteSums.Remove(t);
				}
			}
		}

		public void SendPing() {
			byte[] p = new byte[4];
			NetProtocol.PutU32(p, 0, (uint)Environment.TickCount);
			Send(NetProtocol.Ping, p);
		}

		public void Dispose() {
			if (disposed) return;
			disposed = true;
			// Bye is sent only while the session is still up; each close is guarded so that one
			// failure does not skip the others.
			if (active) Send(NetProtocol.Bye, null);
			active = false;
			try { if (listener != null) listener.Stop(); } catch { }
			try { if (stream != null) stream.Close(); } catch { }
			try { if (client != null) client.Close(); } catch { }
		}
	}
}
