/*
 * Talks to a master server over TCP using the framing in MasterProtocol. Each request is a 16-byte
 * header plus a body, and each reply is a header whose length and status fields describe the body
 * that follows. MasterSessionInfo packs a hosted session into the 132-byte record that Register
 * sends and that List finds inside each row, and Validate checks such a record byte by byte. Short
 * exchanges go through Exchange, which throws MasterException for any non-OK status. RelayHost and
 * RelayJoin go through OpenRelay, which may follow one redirect and hands back the still-open
 * connection as a RelayLink. Connect, WriteAll and ReadExactly share one deadline computed from
 * the caller's timeout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

namespace RALMENEX.Shared
{
    /// <summary>
    /// The defaults describe a two-player session on MAP01 at port 5041 with GameProtocol 3, and
    /// both 20-byte arrays start zeroed.
    /// </summary>
    public sealed class MasterSessionInfo
    {
        public string Name = "DRARIMEX.DOOM COOP";
        public byte[] BuildFingerprint = new byte[20];
        public byte[] ResourceDigest = new byte[20];
        public string MapText = "MAP01";
        public int Port = 5041;
        public int Players = 2;
        public int GameProtocol = MasterProtocol.GameProtocol;
        // Host rule toggles, one bit each.
        public int RuleBits;

        /// <summary>
        /// Layout: name at 0-63, build fingerprint at 64-83 and resource digest at 84-103. Bytes
        /// 104-115 stay zero, then the map sits at 116-123, the port at 124-125, and players, rule
        /// bits and game protocol at 126-128. WriteAscii keeps at most 63 name and 7 map
        /// characters, and the byte casts keep only the low 8 bits. Both arrays must hold at least
        /// 20 bytes or Array.Copy throws.
        /// </summary>
        public byte[] Encode()
        {
            byte[] body = new byte[MasterProtocol.InfoSize];
            MasterProtocol.WriteAscii(body, 0, 64, Name);
            Array.Copy(BuildFingerprint, 0, body, 64, 20);
            Array.Copy(ResourceDigest, 0, body, 84, 20);
            MasterProtocol.WriteAscii(body, 116, 8, MapText);
            MasterProtocol.Put16(body, 124, Port);
            body[126] = (byte)Players;
            body[127] = (byte)RuleBits;
            body[128] = (byte)GameProtocol;
            // body[129..131] reserved, zero
            return body;
        }

        /// <summary>
        /// Reads the same offsets back without any checks, because Validate is the separate gate.
        /// The buffer must hold 132 bytes from offset, and the new object's own arrays receive the
        /// copied bytes.
        /// </summary>
        public static MasterSessionInfo Decode(byte[] buffer, int offset)
        {
            MasterSessionInfo info = new MasterSessionInfo();
            info.Name = MasterProtocol.ReadAscii(buffer, offset, 64);
            Array.Copy(buffer, offset + 64, info.BuildFingerprint, 0, 20);
            Array.Copy(buffer, offset + 84, info.ResourceDigest, 0, 20);
            info.MapText = MasterProtocol.ReadAscii(buffer, offset + 116, 8);
            info.Port = MasterProtocol.Get16(buffer, offset + 124);
            info.Players = buffer[offset + 126];
            info.RuleBits = buffer[offset + 127];
            info.GameProtocol = buffer[offset + 128];
            return info;
        }

        // Null when acceptable, otherwise a short reason naming the rule that failed.
        public static string Validate(byte[] buffer, int offset)
        {
            string name = MasterProtocol.ReadAscii(buffer, offset, 64);
            // An all-zero name field reads as empty and is refused here.
            if (name.Length == 0 || !MasterProtocol.IsPrintableAscii(name)) return "invalid-name";

            string map = MasterProtocol.ReadAscii(buffer, offset + 116, 8);
            if (map.Length == 0 || !MasterProtocol.IsPrintableAscii(map)) return "invalid-map-text";

            // Port 0 is refused.
            if (MasterProtocol.Get16(buffer, offset + 124) == 0) return "invalid-game-port";
            byte players = buffer[offset + 126];
            if (players < 1 || players > 4) return "invalid-player-count";
            // Any value above 31 means a bit above the lowest five is set.
            if (buffer[offset + 127] > 31) return "unknown-rule-bits";
            // The protocol byte must equal GameProtocol exactly, so a record from any other level
            // fails here.
            if (buffer[offset + 128] != MasterProtocol.GameProtocol) return "game-protocol-mismatch";
            for (int index = offset + 129; index < offset + 132; index++)
            {
                if (buffer[index] != 0) return "nonzero-reserved";
            }
            // Bytes 104-115, which Encode leaves zero, must also be zero.
            for (int index = offset + 104; index < offset + 116; index++)
            {
                if (buffer[index] != 0) return "nonzero-reserved";
            }
            if (!map.StartsWith("MAP", StringComparison.Ordinal)) return "invalid-map-name";
            int mapNumber;
            // The map must be MAP followed by two characters that parse to 1 through 99. "MAP01"
            // passes as 1, "MAP00" fails the range and "MAP7" fails the length.
            if (map.Length != 5 || !int.TryParse(map.Substring(3), out mapNumber) || mapNumber < 1 || mapNumber > 99) return "invalid-map-name";
            return null;
        }
    }

    public sealed class MasterServerEntry
    {
        public byte[] Id = new byte[16];
        public byte[] Address = new byte[4];
        public uint LeaseSecondsLeft;
        public MasterSessionInfo Info;
        public bool RelayAvailable;
        public string AddressText { get { return Address[0] + "." + Address[1] + "." + Address[2] + "." + Address[3]; } }
    }

    // Synchronous client used by listeners and the publishing side. Every
    // request/response exchange runs on its own connection which is closed
    // before returning, and the timeout bounds every blocking call.
    public static class MasterClient
    {
        public const int DefaultTimeoutMs = 4000;

        /// <summary>
        /// A reply too short for its count, with a count above MaxServers, or with fewer than count
        /// full rows yields an empty list. Network failures and non-OK statuses still throw from
        /// Exchange.
        /// </summary>
        public static List<MasterServerEntry> List(string host, int port, int timeoutMs)
        {
            byte[] body = Exchange(host, port, MasterProtocol.OpList, new byte[0], timeoutMs);
            List<MasterServerEntry> entries = new List<MasterServerEntry>();
            if (body.Length < 4) return entries;
            // A count with the top bit set turns negative in the int cast and is caught by count <
            // 0.
            int count = (int)MasterProtocol.Get32(body, 0);
            if (count < 0 || count > MasterProtocol.MaxServers || body.Length < 4 + count * MasterProtocol.RowSize) return entries;
            for (int index = 0; index < count; index++)
            {
                // Each 160-byte row holds the id at 0, the address at 16, the remaining lease
                // seconds at 20, the session record at 24 and the relay field at 156.
                int offset = 4 + index * MasterProtocol.RowSize;
                MasterServerEntry entry = new MasterServerEntry();
                Array.Copy(body, offset, entry.Id, 0, 16);
                Array.Copy(body, offset + 16, entry.Address, 0, 4);
                entry.LeaseSecondsLeft = MasterProtocol.Get32(body, offset + 20);
                entry.Info = MasterSessionInfo.Decode(body, offset + 24);
                // Any nonzero relay field counts as available.
                entry.RelayAvailable = MasterProtocol.Get32(body, offset + 156) != 0;
                entries.Add(entry);
            }
            return entries;
        }

        /// <summary>
        /// Sends the encoded session record and reads a 48-byte lease: 40 auth bytes, then the
        /// lease and heartbeat intervals at offsets 40 and 44. Heartbeat, Remove, PublishManifest
        /// and RelayHost take that auth. A reply shorter than LeaseSize throws instead of returning
        /// a partial lease.
        /// </summary>
        public static MasterLease Register(string host, int port, MasterSessionInfo info, int timeoutMs)
        {
            byte[] body = Exchange(host, port, MasterProtocol.OpRegister, info.Encode(), timeoutMs);
            if (body.Length < MasterProtocol.LeaseSize) throw new Exception("The master returned a truncated lease.");
            MasterLease lease = new MasterLease();
            lease.Auth = new byte[MasterProtocol.AuthSize];
            Array.Copy(body, lease.Auth, MasterProtocol.AuthSize);
            lease.LeaseSeconds = (int)MasterProtocol.Get32(body, 40);
            lease.HeartbeatSeconds = (int)MasterProtocol.Get32(body, 44);
            return lease;
        }

        public static int Heartbeat(string host, int port, byte[] auth, int timeoutMs)
        {
            byte[] body = Exchange(host, port, MasterProtocol.OpHeartbeat, auth, timeoutMs);
            // A reply shorter than 4 bytes gives 0. Otherwise the result is the reply's first
            // little-endian field.
            if (body.Length < 4) return 0;
            return (int)MasterProtocol.Get32(body, 0);
        }

        public static void Remove(string host, int port, byte[] auth, int timeoutMs)
        {
            // The reply body is ignored, and failures still surface as exceptions from Exchange.
            Exchange(host, port, MasterProtocol.OpRemove, auth, timeoutMs);
        }

        // OpManifest carries the host's data list after the session's auth.
        // Any failure is reported as false.
        public static bool PublishManifest(string host, int port, byte[] auth, byte[] manifest, int timeoutMs)
        {
            // These checks run before connecting, so a short auth or an oversized manifest returns
            // false with no network traffic.
            if (auth == null || auth.Length < MasterProtocol.AuthSize) return false;
            if (manifest == null) manifest = new byte[0];
            if (manifest.Length > DataManifest.MaxSize) return false;
            // Only the first AuthSize bytes of auth are sent. An empty manifest gives a 40-byte
            // body, which is the smallest publish length RequestLength accepts.
            byte[] body = new byte[MasterProtocol.AuthSize + manifest.Length];
            Array.Copy(auth, body, MasterProtocol.AuthSize);
            Array.Copy(manifest, 0, body, MasterProtocol.AuthSize, manifest.Length);
            try
            {
                Exchange(host, port, MasterProtocol.OpManifest, body, timeoutMs);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends a 16-byte session id under the same OpManifest code used for publishing, and
        /// RequestLength tells the two uses apart by body length. Null means no manifest was
        /// obtained, including on an empty reply. A reply whose count byte is 0 yields an empty
        /// list instead.
        /// </summary>
        public static List<DataManifest.Entry> FetchManifest(string host, int port, byte[] sessionId, int timeoutMs)
        {
            if (sessionId == null || sessionId.Length < 16) return null;
            byte[] body = new byte[16];
            Array.Copy(sessionId, body, 16);
            try
            {
                byte[] reply = Exchange(host, port, MasterProtocol.OpManifest, body, timeoutMs);
                if (reply == null || reply.Length == 0) return null;
                return DataManifest.Decode(reply, 0);
            }
            catch
            {
                return null;
            }
        }

        public static RelayLink RelayHost(string host, int port, byte[] auth, int timeoutMs)
        {
            // The host side authenticates with its lease auth, while RelayJoin names the session
            // by its 16-byte id.
            return OpenRelay(host, port, MasterProtocol.OpRelayHost, auth, timeoutMs);
        }

        public static RelayLink RelayJoin(string host, int port, byte[] sessionId, int timeoutMs)
        {
            return OpenRelay(host, port, MasterProtocol.OpRelayJoin, sessionId, timeoutMs);
        }

        // Opens a raw byte stream to the master that stays usable after the handshake.
        // A redirect is followed exactly once, and the timeout bounds every blocking
        // call so a stalled master cannot hold a join hostage.
        private static RelayLink OpenRelay(string host, int port, ushort operation, byte[] payload, int timeoutMs)
        {
            // One deadline covers both attempts, so a redirect does not restart the timeout.
            int deadline = Environment.TickCount + timeoutMs;
            int target = port;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                TcpClient client = Connect(host, target, deadline);
                try
                {
                    NetworkStream stream = client.GetStream();
                    // The header announces the payload length, and RequestLength accepts only 40
                    // bytes for a relay host and 16 for a relay join.
                    byte[] header = MasterProtocol.Header(operation, payload.Length, MasterProtocol.StatusOk);
                    WriteAll(stream, header, deadline);
                    WriteAll(stream, payload, deadline);
                    stream.Flush();

                    byte[] reply = new byte[MasterProtocol.HeaderSize];
                    ReadExactly(stream, reply, 0, reply.Length, deadline);
                    // The status sits at offset 12 and the body length at offset 8, as Header lays
                    // them out.
                    ushort status = (ushort)MasterProtocol.Get16(reply, 12);
                    int length = (int)MasterProtocol.Get32(reply, 8);
                    // A length with the top bit set becomes negative after the int cast, and
                    // anything above MaxBodySize is refused before the buffer is allocated.
                    if (length < 0 || length > MasterProtocol.MaxBodySize)
                    {
                        throw new Exception("The master sent an invalid relay response length.");
                    }
                    byte[] body = new byte[length];
                    ReadExactly(stream, body, 0, length, deadline);

                    // On the first attempt, the first two bytes of a redirect body give a new port
                    // on the same host. A redirect on the second attempt falls through to the
                    // status check and throws.
                    if (status == MasterProtocol.StatusRedirect && attempt == 0)
                    {
                        if (body.Length < 2)
                        {
                            throw new Exception("The master sent a relay redirect without a port.");
                        }
                        // The first connection is closed before the loop reconnects to the new
                        // port.
                        client.Close();
                        target = MasterProtocol.Get16(body, 0);
                        continue;
                    }
                    if (status != MasterProtocol.StatusOk)
                    {
                        throw new MasterException(status, DescribeRelayStatus(status));
                    }
                    // Zero removes the socket timeouts, so once returned the link is no longer
                    // bound by the handshake deadline.
                    client.ReceiveTimeout = 0;
                    client.SendTimeout = 0;
                    return new RelayLink(client, stream);
                }
                catch
                {
                    // A refusal, a timeout or a connection closed mid-handshake leaves the socket to
                    // close.
                    try { client.Close(); } catch { }
                    throw;
                }
            }
            throw new Exception("The master kept redirecting the relay request.");
        }

        /// <summary>
        /// Uses BeginConnect with a bounded wait instead of a blocking connect, so the deadline
        /// also bounds connection setup. NoDelay is set first so small frames are sent without
        /// Nagle batching.
        /// </summary>
        private static TcpClient Connect(string host, int port, int deadline)
        {
            TcpClient client = new TcpClient();
            client.NoDelay = true;
            IAsyncResult pending = client.BeginConnect(host, port, null, null);
            if (!pending.AsyncWaitHandle.WaitOne(Remaining(deadline), false))
            {
                try { client.Close(); } catch { }
                // A timeout surfaces as a SocketException carrying TimedOut, after the socket is
                // closed.
                throw new SocketException((int)SocketError.TimedOut);
            }
            try
            {
                client.EndConnect(pending);
            }
            catch
            {
                // A refused or unreachable host still leaves the socket to close.
                try { client.Close(); } catch { }
                throw;
            }
            return client;
        }

        /// <summary>
        /// Both using blocks close the connection on every path, including the exceptions for a bad
        /// length, a closed connection or a non-OK status. The body is read in full before the
        /// status is checked, so an error reply is consumed even though its content is discarded.
        /// </summary>
        private static byte[] Exchange(string host, int port, ushort operation, byte[] payload, int timeoutMs)
        {
            int deadline = Environment.TickCount + timeoutMs;
            using (TcpClient client = Connect(host, port, deadline))
            using (NetworkStream stream = client.GetStream())
            {
                byte[] header = MasterProtocol.Header(operation, payload.Length, MasterProtocol.StatusOk);
                WriteAll(stream, header, deadline);
                WriteAll(stream, payload, deadline);
                stream.Flush();

                byte[] reply = new byte[MasterProtocol.HeaderSize];
                ReadExactly(stream, reply, 0, reply.Length, deadline);
                ushort status = (ushort)MasterProtocol.Get16(reply, 12);
                int length = (int)MasterProtocol.Get32(reply, 8);
                if (length < 0 || length > MasterProtocol.MaxBodySize)
                {
                    throw new Exception("The master sent an invalid response length.");
                }
                byte[] body = new byte[length];
                ReadExactly(stream, body, 0, length, deadline);
                if (status != MasterProtocol.StatusOk)
                {
                    throw new MasterException(status, DescribeStatus(status));
                }
                return body;
            }
        }

        /// <summary>
        /// Never returns less than 1, so an expired deadline still passes a positive 1 ms timeout
        /// to the wait and stream calls instead of 0 or a negative value. With 3 ms left it returns
        /// 3, and with -50 it returns 1.
        /// </summary>
        private static int Remaining(int deadline)
        {
            int remaining = deadline - Environment.TickCount;
            return remaining < 1 ? 1 : remaining;
        }

        private static void WriteAll(Stream stream, byte[] buffer, int deadline)
        {
            // The whole buffer is written in one call, bounded by the time left.
            stream.WriteTimeout = Remaining(deadline);
            stream.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Loops because a single Read may return fewer bytes than asked, and each pass resets
        /// ReadTimeout to the time left. A Read returning 0 means the peer closed before count
        /// bytes arrived.
        /// </summary>
        private static void ReadExactly(Stream stream, byte[] buffer, int offset, int count, int deadline)
        {
            int done = 0;
            while (done < count)
            {
                stream.ReadTimeout = Remaining(deadline);
                int read = stream.Read(buffer, offset + done, count - done);
                if (read <= 0) throw new Exception("The master closed the connection.");
                done += read;
            }
        }

        /// <summary>
        /// Messages for the non-OK statuses of ordinary exchanges. Unknown codes show their number.
        /// </summary>
        private static string DescribeStatus(ushort status)
        {
            switch (status)
            {
                case MasterProtocol.StatusBadRequest: return "the request was rejected as malformed";
                case MasterProtocol.StatusUnauthorized: return "the session lease is not valid";
                case MasterProtocol.StatusConflict: return "another session with the same identity exists";
                case MasterProtocol.StatusCapacity: return "the master is full";
                case MasterProtocol.StatusRedirect: return "the master redirected the request";
                default: return "status " + status;
            }
        }

        /// <summary>
        /// The same codes read differently for relay requests. Anything else, including a second
        /// redirect, falls back to DescribeStatus.
        /// </summary>
        private static string DescribeRelayStatus(ushort status)
        {
            switch (status)
            {
                case MasterProtocol.StatusBadRequest: return "relay is not enabled on this master";
                case MasterProtocol.StatusUnauthorized: return "the session lease is not valid for relay";
                case MasterProtocol.StatusConflict: return "no waiting host for this session id, or this host is already attached";
                case MasterProtocol.StatusCapacity: return "the relay is full";
                default: return DescribeStatus(status);
            }
        }
    }

    // A raw bidirectional byte stream to a master that accepted a relay
    // request. Dispose closes the connection.
    public sealed class RelayLink : IDisposable
    {
        private readonly TcpClient client;
        /// <summary>
        /// This is the NetworkStream from the handshake, with the reply header and body already
        /// consumed, so the first bytes a caller reads come after the handshake.
        /// </summary>
        public Stream Stream
        {
            get;
            private set;
        }

        public RelayLink(TcpClient client, Stream stream)
        {
            this.client = client;
            this.Stream = stream;
        }

        /// <summary>
        /// Each close swallows its own exception, so Dispose never throws and the client is closed
        /// even if closing the stream fails.
        /// </summary>
        public void Dispose()
        {
            try { Stream.Close(); } catch { }
            try { client.Close(); } catch { }
        }
    }

    public sealed class MasterLease
    {
        /// <summary>
        /// Filled by Register. Auth is the 40-byte value that the lease-bound calls send back.
        /// </summary>
        public byte[] Auth;
        public int LeaseSeconds;
        public int HeartbeatSeconds;
    }

    public sealed class MasterException : Exception
    {
        public ushort Status
        {
            get;
            private set;
        }
        /// <summary>
        /// Status keeps the raw reply code, so callers can tell a full master (StatusCapacity) from
        /// an invalid lease (StatusUnauthorized).
        /// </summary>
        public MasterException(ushort status, string message) : base(message) { Status = status; }
    }
}
