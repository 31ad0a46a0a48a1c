using System;
using RALMENEX.Engine;
using RALMENEX.Game;

// The wire format shared by host and guest. Nothing here knows about sockets or threads:
// a frame is five header bytes - magic "D2", a type byte, a little-endian length -
// followed by an opaque payload, so a corrupted or truncated stream can always be resynced.
namespace RALMENEX.Net {
	public static class NetProtocol {
		public const byte Magic0 = (byte)'D';
		public const byte Magic1 = (byte)'2';
		public const int Version = 2;
		// Largest payload we will ever send or accept.
		public const int MaxFrameSize = 4096;
		public const int HeaderSize = 5;

		public const byte Hello = 1;   // guest -> host: version, password, who we are
		public const byte Welcome = 2; // host -> guest: slot, seed, map, rules
		public const byte Refuse = 3;  // host -> guest: why the connection was turned down
		public const byte Tic = 4;     // both ways: one simulation tick of input
		public const byte Chat = 5;    // both ways: text
		public const byte Bye = 6;     // both ways: clean shutdown
		public const byte Ping = 7;    // latency probe
		public const byte Pong = 8;    // latency reply

		// Refusal codes sent in a Refuse packet. New codes must keep a unique value so a peer
		// on a slightly older build can still print something sensible.
		public const byte RefuseVersion = 1;
		public const byte RefuseFull = 2;
		public const byte RefusePassword = 3;
		public const byte RefuseBanned = 4;
		public const byte RefuseBusy = 5;
		public const byte RefuseData = 6;

		// Digest of the game data, folded into every checksum.
		public static uint ManifestDigest;

		// Text for a refusal code, for the joiner's own log.
		public static string DescribeRefusal(byte code) {
			switch (code) {
				case RefuseVersion: return "version mismatch - both players need the same build";
				case RefuseFull: return "the session is full";
				case RefusePassword: return "wrong password";
				case RefuseBanned: return "you are banned from this host";
				case RefuseBusy: return "the host is already in a game";
				case RefuseData: return "the host has different game data";
				default: return "refused (code " + code + ")";
			}
		}

		// Wraps a payload in the transport header. The payload is copied, so the caller may
		// reuse its buffer immediately. Payloads larger than MaxFrameSize are truncated and
		// are a programming error, not something the wire reports.
		public static byte[] Pack(byte type, byte[] payload) {
			int length = payload == null ? 0 : payload.Length;
			// The cap also keeps the length within the two header bytes, since 4096 is below
			// 65536.
			if (length > MaxFrameSize) length = MaxFrameSize;
			byte[] frame = new byte[HeaderSize + length];
			frame[0] = Magic0;
			frame[1] = Magic1;
			frame[2] = type;
			// Low byte first, e.g. 300 is sent as 0x2C then 0x01.
			frame[3] = (byte)(length & 0xFF);
			frame[4] = (byte)((length >> 8) & 0xFF);
			if (length > 0) Buffer.BlockCopy(payload, 0, frame, HeaderSize, length);
			return frame;
		}

		public static bool TryReadHeader(byte[] header, out byte type, out int length) {
			type = 0; length = 0;
			// On rejection type and length are left at 0.
			if (header.Length < HeaderSize) return false;
			if (header[0] != Magic0 || header[1] != Magic1) return false;
			type = header[2];
			length = header[3] | (header[4] << 8);
			// Two bytes can say up to 65535; anything above MaxFrameSize, e.g. 0xFFFF, is refused
			// as a corrupt header.
			return length >= 0 && length <= MaxFrameSize;
		}

		// Little-endian field helpers. Fixed little-endian so two machines always agree on a
		// value regardless of their own byte order.
		public static void PutU16(byte[] buffer, int at, int value) {
			// Only the low 16 bits of value are kept.
			buffer[at] = (byte)(value & 0xFF);
			buffer[at + 1] = (byte)((value >> 8) & 0xFF);
		}
		public static int GetU16(byte[] buffer, int at) {
			return buffer[at] | (buffer[at + 1] << 8);
		}
		public static void PutU32(byte[] buffer, int at, uint value) {
			buffer[at] = (byte)(value & 0xFF);
			buffer[at + 1] = (byte)((value >> 8) & 0xFF);
			buffer[at + 2] = (byte)((value >> 16) & 0xFF);
			buffer[at + 3] = (byte)((value >> 24) & 0xFF);
		}
		public static uint GetU32(byte[] buffer, int at) {
			// The last shift can set the int sign bit; the cast to uint gives the same bit pattern
			// back.
			return (uint)(buffer[at] | (buffer[at + 1] << 8) | (buffer[at + 2] << 16) | (buffer[at + 3] << 24));
		}

		// Fixed-width text fields, zero padded. Strings are never length-prefixed on the wire
		// so a packet's description is the same whatever is in it.
		public static void PutText(byte[] buffer, int at, int length, string text) {
			Array.Clear(buffer, at, length);
			if (string.IsNullOrEmpty(text)) return;
			// Leaves at least one zero byte, e.g. a 20-character text in a 16-byte field keeps 15
			// bytes plus a terminator. Characters above 255 keep only their low byte.
			int n = Math.Min(text.Length, length - 1);
			for (int i = 0; i < n; i++) buffer[at + i] = (byte)text[i];
		}
		public static string GetText(byte[] buffer, int at, int length) {
			int end = at;
			while (end < at + length && buffer[end] != 0) end++;
			// Bytes above 127 do not come back as the characters that were written.
			return System.Text.Encoding.ASCII.GetString(buffer, at, end - at);
		}

		// A digest of the simulation state both machines must agree on: the random generator,
		// the map and clock, the game data, the players and the monsters. FNV-1a, byte by byte.
		public static uint Checksum() {
			// FNV-1a offset basis; 16777619 in Mix is the FNV prime.
			uint hash = 2166136261u;
			hash = Mix(hash, Rng.State);
			hash = Mix(hash, (uint)Game.Game.Map);
			hash = Mix(hash, Game.Game.Time);
			hash = Mix(hash, ManifestDigest);
			hash = MixPlayer(hash, Game.Game.Pl1);
			// Player 2 is mixed only in two-player games, so both machines must agree on TwoPl or
			// every checksum differs.
			if (Game.Game.TwoPl) hash = MixPlayer(hash, Game.Game.Pl2);
			hash = Monsters.MixInto(hash);
			return hash;
		}

		static uint MixPlayer(uint hash, PlayerData p) {
			// Signed fields are cast bit for bit, so negative positions and velocities hash as
			// their two's complement pattern.
			hash = Mix(hash, (uint)p.O.X);
			hash = Mix(hash, (uint)p.O.Y);
			hash = Mix(hash, (uint)p.O.XV);
			hash = Mix(hash, (uint)p.O.YV);
			hash = Mix(hash, (uint)p.Life);
			hash = Mix(hash, (uint)p.Armor);
			hash = Mix(hash, (uint)p.St);
			hash = Mix(hash, (uint)p.Wpns);
			return hash;
		}

		public static uint Mix(uint hash, uint value) {
			// Low byte first regardless of the machine's byte order, so both peers hash a value
			// identically.
			hash ^= value & 0xFF;
			hash *= 16777619u;
			hash ^= (value >> 8) & 0xFF;
			hash *= 16777619u;
			hash ^= (value >> 16) & 0xFF;
			hash *= 16777619u;
			hash ^= (value >> 24) & 0xFF;
			hash *= 16777619u;
			return hash;
		}

		// The buttons of one tick, packed as they travel in a Tic packet.
		[Flags]
		public enum InputBits : ushort {
			/// <summary>
			/// Each value is a single bit; thirteen are used, which fits in the ushort that travels
			/// in a Tic packet.
			/// </summary>
			None = 0,
			Left = 1,
			Right = 2,
			Up = 4,
			Down = 8,
			Fire = 16,
			Jump = 32,
			Use = 64,
			NextWeapon = 128,
			PrevWeapon = 256,
			Menu = 512,
			MenuConfirm = 1024,
			MenuUp = 2048,
			MenuDown = 4096,
		}
	}
}
