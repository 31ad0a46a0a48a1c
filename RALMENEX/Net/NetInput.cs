using System;
using RALMENEX.Engine;
using NetSettings = RALMENEX.Engine.Config.NetSettings;
using RALMENEX.Game;
using RALMENEX.Shared;

namespace RALMENEX.Net {
	// The seam between the network session and the game: local input is sent from here,
	// and the remote player's input is handed to the game.
	internal static class NetInput {
		/// <summary>
		/// Null means single player: every publishing and waiting method below returns early while
		/// it is null.
		/// </summary>
		public static NetSession Session;
		public static int RemotePlayer = 2;
		public static int LocalPlayer = 1;
		// The other player's packed buttons for the tick the game simulates this frame.
		public static bool HasRemoteInput;
		public static ushort RemoteBits;

		public static bool Desync;
		public static int Waiting;

		// Relay hosting: the lease that keeps the session listed on the master, and where
		// it was registered.
		static MasterLease Lease;
		static MasterSessionInfo LeaseInfo;
		static string LeaseHost;
		static int LeasePort;
		static System.Threading.Thread LeaseThread;

		const int connectAttempts = 6;

		public static bool Active { get { return Session != null && Session.Active; } }

		// Connect according to the settings. Returns false and explains on failure; the game
		// then stays single player. Everything that makes two runs identical has to be agreed
		// here, before the first simulated tick: the map, and the seed behind the randomness.
		public static bool Start(NetSettings settings) {
			// Networking switched off counts as success, so the caller carries on in single player
			// rather than reporting an error.
			if (settings == null || !settings.Enabled) return true;

			Session = new NetSession();
			Lease = null;
			bool ok;
			if (settings.Host) {
				if (settings.Relay && !string.IsNullOrEmpty(settings.Master)) {
					// A failed registration leaves Lease null, so no heartbeat thread is started
					// later for a direct host.
					if (!RegisterOnMaster(settings)) {
						Console.WriteLine("net: could not register on the master; hosting directly");
						ok = Session.StartHost(settings.Port, settings.Password, settings.Map, settings.Deathmatch,
							line => Console.WriteLine("net: " + line));
					} else {
						// Must follow a successful RegisterOnMaster, which set Lease, LeaseHost
						// and LeasePort used here.
						ok = HostThroughRelay(settings);
					}
				} else {
					ok = Session.StartHost(settings.Port, settings.Password, settings.Map, settings.Deathmatch,
						line => Console.WriteLine("net: " + line));
				}
			} else {
				System.IO.Stream relayed = null;
				// A session id from the master: come in through its relay, falling back to a
				// direct connection when that fails.
				if (!string.IsNullOrEmpty(settings.RelaySession) && !string.IsNullOrEmpty(settings.Master)) {
					Console.WriteLine("net: opening a relay channel through " + settings.Master);
					// Up to six tries with 400 ms between them; only the last failure is printed,
					// and there is no pause after it.
					for (int attempt = 1; attempt <= connectAttempts && relayed == null; attempt++) {
						try {
							relayed = MasterClient.RelayJoin(SplitHost(settings.Master), SplitPort(settings.Master),
								MasterProtocol.IdFromHex(settings.RelaySession), 8000).Stream;
						} catch (Exception ex) {
							if (attempt == connectAttempts) Console.WriteLine("net: relay failed (" + ex.Message + "), trying a direct connection");
							else System.Threading.Thread.Sleep(400);
						}
					}
					if (relayed != null) Console.WriteLine("net: relay channel open");
				}
				// With relayed still null this connects directly to Address and Port.
				ok = Session.StartGuest(settings.Address, settings.Port, settings.Password, relayed,
					line => Console.WriteLine("net: " + line));
			}
			if (!ok) {
				Console.WriteLine("net: " + Session.Failure);
				// Disposing and clearing the session keeps later calls no-ops and Active false.
				Session.Dispose();
				Session = null;
				return false;
			}

			LocalPlayer = Session.LocalPlayer;
			// The other slot of two: local 1 gives remote 2, anything else gives remote 1.
			RemotePlayer = Session.LocalPlayer == 1 ? 2 : 1;
			// Seeded before the first simulated tick so both machines draw the same random
			// sequence.
			Rng.Seed(Session.Seed);
			Console.WriteLine("net: connected as player " + LocalPlayer + ", seed " + Session.Seed
				+ ", map " + Session.StartMap + (Session.Deathmatch ? ", deathmatch" : ", coop"));
			// A registered host keeps its listing alive on the master's heartbeat schedule.
			if (settings.Host && Lease != null) {
				LeaseThread = new System.Threading.Thread(LeaseLoop);
				LeaseThread.IsBackground = true;
				LeaseThread.Name = "ralmenex-lease";
				LeaseThread.Start();
			}
			return true;
		}

		// Register with the master and keep the lease alive. Returns false when the master
		// is unreachable; the host can still play, only direct connections work then.
		static bool RegisterOnMaster(NetSettings settings) {
			string h = SplitHost(settings.Master);
			int p = SplitPort(settings.Master);
			MasterSessionInfo info = new MasterSessionInfo();
			info.Name = "DRARIMEX.DOOM 2D " + (settings.Deathmatch ? "DM" : "COOP");
			// Two-digit map number, e.g. map 3 gives "MAP03".
			info.MapText = "MAP" + settings.Map.ToString("00");
			info.Port = settings.Port;
			info.Players = 2;
			info.GameProtocol = 3;

			try {
				Lease = MasterClient.Register(h, p, info, 5000);
				LeaseInfo = info;
				LeaseHost = h;
				LeasePort = p;
				string idHex = MasterProtocol.IdToHex(Lease.Auth).Substring(0, 32);
				Console.WriteLine("net: registered on the master, session id " + idHex);
				Console.WriteLine("net: share this id to be joined through the relay");
				// Failures here are only logged, so registration still succeeds without a
				// manifest.
				PublishManifest(h, p);
				return true;
			} catch (Exception ex) {
				Console.WriteLine("net: master registration failed: " + ex.Message);
				Lease = null;
				return false;
			}
		}

		// Publish what this build is made of, so a joiner can find out they do not have it
		// while deciding whether to join - rather than after accepting, when the answer is a
		// closed socket and no explanation.
		static void PublishManifest(string host, int port) {
			try {
				System.Collections.Generic.List<DataManifest.Entry> entries = DataFiles.Build();
				byte[] bytes = DataManifest.Encode(entries);
				if (MasterClient.PublishManifest(host, port, Lease.Auth, bytes, 4000)) {
					Console.WriteLine("net: published the data manifest: " + DataManifest.Describe(entries));
				} else {
					Console.WriteLine("net: the master does not accept a data manifest; guests will find out on connect");
				}
			} catch (Exception ex) {
				Console.WriteLine("net: could not publish the data manifest: " + ex.Message);
			}
		}

		static bool HostThroughRelay(NetSettings settings) {
			try {
				Console.WriteLine("net: opening the relay host channel ...");
				RelayLink link = MasterClient.RelayHost(LeaseHost, LeasePort, Lease.Auth, 8000);
				return Session.StartHostOnStream(link.Stream, settings.Password, settings.Map, settings.Deathmatch,
					line => Console.WriteLine("net: " + line));
			} catch (Exception ex) {
				Console.WriteLine("net: relay hosting failed: " + ex.Message);
				return false;
			}
		}

		static void LeaseLoop() {
			// Never more often than every 5 seconds: HeartbeatSeconds 2 gives 5000 ms, 30 gives
			// 30000 ms.
			int every = Math.Max(5, Lease.HeartbeatSeconds) * 1000;
			while (Session != null && Lease != null) {
				System.Threading.Thread.Sleep(every);
				// Checked again after sleeping, since Stop may have cleared the session meanwhile.
				if (Session == null || Lease == null) break;
				try {
					// Zero or less ends renewal for good; an exception only logs and retries on
					// the next interval.
					if (MasterClient.Heartbeat(LeaseHost, LeasePort, Lease.Auth, 5000) <= 0) {
						// The master no longer knows the session; stop renewing it.
						Console.WriteLine("net: the master dropped the session lease");
						break;
					}
				} catch (Exception ex) {
					Console.WriteLine("net: heartbeat failed: " + ex.Message);
				}
			}
		}

		// Block until the other player's input for this tick has arrived. Returns false if
		// the session ended while waiting, which abandons the match to the menu.
		public static bool WaitForTick(int tick) {
			// Offline play never blocks.
			if (Session == null) return true;
			while (true) {
				ushort bits;
				if (Session.TryAdvance(tick, out bits)) {
					// Waiting counts 1 ms polls in the current wait and restarts at zero once
					// input arrives.
					Waiting = 0;
					RemoteBits = bits;
					HasRemoteInput = true;
					return true;
				}
				if (!Session.Active) {
					Console.WriteLine("net: session ended: " + (Session.Failure ?? "unknown reason"));
					return false;
				}
				Waiting++;
				System.Threading.Thread.Sleep(1);
			}
		}

		// Send the local player's input for a tick to the other player.
		public static void PublishInput(int tick, PlayerData local) {
			if (Session == null) return;
			Session.SendInput(tick, Kbd.PackLocal(local));
		}

		public static void PublishChecksum(int tick, uint checksum) {
			if (Session == null) return;
			Session.SendChecksum(tick, checksum);
			Session.VerifyChecksums(tick, 4);
			// Only the first divergence is printed; Desync stays set after that.
			if (Session.DesyncTick >= 0 && !Desync) {
				Desync = true;
				Console.WriteLine("net: DESYNC at tick " + Session.DesyncTick
					+ " (local " + Session.DesyncLocal.ToString("X8") + ", remote "
					+ Session.DesyncRemote.ToString("X8") + ")");
			}
		}

		public static void Stop() {
			if (Session == null) return;
			Session.Dispose();
			Session = null;
			// Cleared so the game cannot apply remote buttons or a desync left from the ended session.
			HasRemoteInput = false;
			Desync = false;
		}

		public static string Status() {
			if (Session == null) return "offline";
			if (Desync) return "DESYNC";
			return "player " + LocalPlayer + ", ping " + Session.PingMs + " ms";
		}

		static string SplitHost(string address) {
			int colon = address.IndexOf(':');
			// Host is everything before the first colon, e.g. "master:9000" gives "master".
			return colon < 0 ? address : address.Substring(0, colon);
		}

		static int SplitPort(string address) {
			int colon = address.IndexOf(':');
			// Port 25145 is used when there is no colon or the part after it is not a number, e.g.
			// "master:x".
			if (colon < 0) return MasterProtocol.DefaultPort;
			int p;
			return int.TryParse(address.Substring(colon + 1), out p) ? p : MasterProtocol.DefaultPort;
		}
	}
}
