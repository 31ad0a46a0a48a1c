/*
 * Runs the control side of a listing server. Run binds a TCP listener, optionally starts a
 * RelayService wired to this server's ban and allow lists, and then starts an accept thread and a
 * maintenance thread that wakes about once a second. Each accepted connection carries one request
 * and one reply on a pool thread: HandleClient reads the header and body, then applies bans,
 * allow-list mode, the relay redirect and the per-address rate limit in that order, and
 * HandleRequest hands listing work to the shared SessionDirectory. The buckets dictionary is
 * shared by the request threads and the maintenance thread and is only touched under its own lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RALMENEX.Shared;

namespace RALMENEX.Master
{
    // Accepts control connections on one TCP port and answers the wire format
    // of MasterProtocol. All listing state lives in SessionDirectory; this
    // class only does sockets, limits and logging.
    internal sealed class MasterServer
    {
        /// <summary>
        /// Used as both the receive and the send timeout, so a silent or slow client holds a pool
        /// thread for at most about this long on each read or write.
        /// </summary>
        private const int RequestDeadlineMs = 3000;
        /// <summary>
        /// A manifest request names its session by the first 16 bytes of the body.
        /// </summary>
        private const int IdLength = 16;

        private readonly MasterConfig config;
        private readonly MasterLog log;
        private readonly SessionDirectory directory;
        private readonly List<AddressRule> bans;
        private readonly List<AddressRule> allowed;
        /// <summary>
        /// Per-source request counters keyed by the IPv4 address as a 32-bit integer; new keys stop
        /// being added at config.RateLimitAddresses.
        /// </summary>
        private readonly Dictionary<uint, RateBucket> buckets = new Dictionary<uint, RateBucket>();
        private TcpListener listener;
        private RelayService relay;
        /// <summary>
        /// Volatile, so the accept and maintenance threads see the write made by Stop without
        /// taking a lock.
        /// </summary>
        private volatile bool stopping;
        /// <summary>
        /// Milliseconds on the monotonic clock from Now, not a wall-clock time.
        /// </summary>
        private long startTime;

        public MasterServer(MasterConfig config, MasterLog log)
        {
            this.config = config;
            this.log = log;
            directory = new SessionDirectory(config.LeaseSeconds);
            var warnings = new List<string>();
            // A missing or malformed rule file does not stop startup; its problems are collected
            // into warnings and logged just below.
            bans = AddressRule.Load(config.BanListPath, warnings);
            allowed = AddressRule.Load(config.AllowListPath, warnings);
            foreach (string warning in warnings) log.Warn(warning);
            // In allow-list mode an empty list would refuse every source, so construction throws
            // instead, and Main reports that as cannot start.
            if (config.AllowListOnly && allowed.Count == 0)
                throw new Exception("access-mode=allowlist needs at least one rule in the allow list");

            // Logged once, so the operator can see that a given address
            // carries a larger relay allowance.
            foreach (AddressRule rule in allowed)
                if (!rule.Lift.IsEmpty)
                    log.Info("allow rule " + DescribeRule(rule) + " raises relay limits: " + rule.Lift.Describe());
        }

        private static string DescribeRule(AddressRule rule)
        {
            // Unpacks the big-endian integer built by AddressRule.ToUInt32 back into four octets,
            // e.g. 0xCB007100 becomes 203.0.113.0.
            byte[] bytes = { (byte)(rule.Network >> 24), (byte)(rule.Network >> 16), (byte)(rule.Network >> 8), (byte)rule.Network };
            IPAddress network = new IPAddress(bytes);
            // A /32 prints as a bare address, anything wider with its prefix.
            return rule.Prefix == 32 ? network.ToString() : network + "/" + rule.Prefix;
        }

        public void Run()
        {
            IPAddress bind = MasterConfig.ParseBind(config.Bind);
            listener = new TcpListener(bind, config.Port);
            listener.Start(64);
            // StartTime is read from the monotonic millisecond clock, so it can only be compared
            // with other Now values.
            startTime = Now();
            log.Info("DRARIMEX.DOOM 2D master v2.3.0 listening on " + bind + ":" + config.Port);
            log.Info("lease=" + config.LeaseSeconds + "s bans=" + bans.Count
                + " allow=" + allowed.Count + " mode=" + (config.AllowListOnly ? "allowlist" : "open"));
            if (config.RelayEnabled)
            {
                // The policy callbacks use this server's ban/allow lists,
                // so the relay honours exactly what the control plane does.
                relay = new RelayService(config, log, directory,
                    new RelaySourceGuard(IsRelaySourceAllowed),
                    new RelayLiftLookup(LiftForRelaySource));
                // The relay is created and started before the accept thread exists, so relay is
                // already set when the first request checks it.
                relay.Start();
            }

            // Both threads are background threads, so neither keeps the process alive once Main
            // returns.
            var acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "DPTDOOM master accept" };
            acceptThread.Start();
            var maintenanceThread = new Thread(MaintenanceLoop) { IsBackground = true, Name = "DPTDOOM master maintenance" };
            maintenanceThread.Start();
        }

        private void AcceptLoop()
        {
            while (!stopping)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception exception)
                {
                    // Stop() closes the listener, which makes AcceptTcpClient throw and ends this
                    // loop. Any other failure is logged, and accepting goes on after a short pause so
                    // that a lasting one (no free descriptors) does not spin.
                    if (stopping) break;
                    log.Warn("accept: " + exception.Message);
                    Thread.Sleep(100);
                    continue;
                }
                // The client variable is declared inside the loop, so each queued closure captures
                // its own connection, and the loop goes straight back to accepting.
                ThreadPool.QueueUserWorkItem(_ => HandleClient(client));
            }
        }

        private void MaintenanceLoop()
        {
            while (!stopping)
            {
                // Pruning and bucket cleanup run about once a second, and a Stop is noticed within
                // one sleep.
                Thread.Sleep(1000);
                try
                {
                    // Listings are pruned against the same millisecond clock that request handling
                    // passes to the directory.
                    directory.Prune(Now());
                    lock (buckets)
                    {
                        // Cleanup runs only once the table has reached its cap, so below the cap
                        // idle buckets are kept.
                        if (buckets.Count >= config.RateLimitAddresses)
                        {
                            // Drop quiet buckets; they carry no state worth keeping.
                            var stale = new List<uint>();
                            long now = Now();
                            // A bucket is stale after six windows without a reset: with a
                            // 10-second window, that is more than 60000 ms since its WindowStart.
                            foreach (var pair in buckets)
                                if (now - pair.Value.WindowStart > config.RateLimitWindowSeconds * 1000L * 6)
                                    stale.Add(pair.Key);
                            foreach (uint key in stale) buckets.Remove(key);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // A failing pass is only logged, and the loop keeps running.
                    log.Warn("maintenance: " + exception.Message);
                }
            }
        }

        private void HandleClient(TcpClient client)
        {
            var remote = client.Client.RemoteEndPoint as IPEndPoint;
            byte[] host = remote != null ? remote.Address.GetAddressBytes() : new byte[4];
            try
            {
                // NoDelay sends the small reply at once instead of waiting to coalesce it with
                // later data.
                client.NoDelay = true;
                client.ReceiveTimeout = RequestDeadlineMs;
                client.SendTimeout = RequestDeadlineMs;
                using (NetworkStream stream = client.GetStream())
                {
                    byte[] header = new byte[MasterProtocol.HeaderSize];
                    if (!ReadExactly(stream, header, 0, header.Length))
                    {
                        log.Event(Describe(host, remote) + " closed before a request");
                        return;
                    }
                    // HeaderError returns null for a usable header and a reason otherwise; the
                    // refusal uses operation 0 because the operation field has not been read yet.
                    string headerError = MasterProtocol.HeaderError(header);
                    if (headerError != null)
                    {
                        log.Event(Describe(host, remote) + " rejected: " + headerError);
                        Reply(stream, 0, new byte[0], MasterProtocol.StatusBadRequest);
                        return;
                    }
                    // The operation code sits at byte offset 6 of the header.
                    ushort operation = (ushort)MasterProtocol.Get16(header, 6);
                    // The body is read in full before any access check, so even a refused request
                    // is consumed before the reply goes out.
                    int bodyLength = MasterProtocol.RequestLength(header);
                    byte[] body = new byte[bodyLength];
                    if (bodyLength > 0 && !ReadExactly(stream, body, 0, bodyLength))
                    {
                        log.Event(Describe(host, remote) + " truncated request");
                        return;
                    }

                    // Bans are checked before the allow list, so a banned address inside an
                    // allowed network is still refused. Both refusals reply with status 2. A relay
                    // request is checked against the relay scope, every other one against control.
                    string scope = operation == MasterProtocol.OpRelayHost || operation == MasterProtocol.OpRelayJoin ? "relay" : "control";
                    if (IsBanned(host, scope))
                    {
                        log.Event(Describe(host, remote) + " rejected: banned source");
                        Reply(stream, operation, new byte[0], MasterProtocol.StatusUnauthorized);
                        return;
                    }
                    // Outside allow-list mode the allow list is not consulted here at all; it then
                    // only matters for relay lifts.
                    if (config.AllowListOnly && !IsAllowed(host, scope))
                    {
                        log.Event(Describe(host, remote) + " rejected: source not in allow list");
                        Reply(stream, operation, new byte[0], MasterProtocol.StatusUnauthorized);
                        return;
                    }

                    // The relay operations are answered even when the control
                    // plane is rate limited: the port is the whole point.
                    if (operation == MasterProtocol.OpRelayHost || operation == MasterProtocol.OpRelayJoin)
                    {
                        // relay is null unless the configuration enabled it, since Run creates it
                        // only then.
                        if (relay != null)
                        {
                            byte[] answer = new byte[2];
                            // The reply body is the relay port as a 16-bit value, sent with
                            // StatusRedirect.
                            MasterProtocol.Put16(answer, 0, relay.Port);
                            log.Event(Describe(host, remote) + " relay redirected to port " + relay.Port);
                            Reply(stream, operation, answer, MasterProtocol.StatusRedirect);
                        }
                        else
                        {
                            log.Event(Describe(host, remote) + " relay rejected: not enabled on this master");
                            Reply(stream, operation, new byte[0], MasterProtocol.StatusBadRequest);
                        }
                        // Relay operations return here and never reach TakeRateLimit, so they
                        // never create or spend a rate bucket.
                        return;
                    }

                    // Only control operations that passed the access checks spend a rate token.
                    if (!TakeRateLimit(host))
                    {
                        log.Event(Describe(host, remote) + " rejected: rate limit");
                        Reply(stream, operation, new byte[0], MasterProtocol.StatusCapacity);
                        return;
                    }
                    HandleRequest(stream, remote, host, operation, body);
                }
            }
            catch (Exception exception)
            {
                // Timeouts and socket errors surface here as exceptions and end only this
                // connection.
                log.Warn(Describe(host, remote) + " connection error: " + exception.Message);
            }
            finally
            {
                // Closing in finally runs on every path, including the early returns inside the
                // using block.
                try { client.Close(); } catch { }
            }
        }

        private void HandleRequest(NetworkStream stream, IPEndPoint remote, byte[] host, ushort operation, byte[] body)
        {
            // One timestamp serves the whole request, so the directory sees a single moment for
            // it.
            long now = Now();
            switch (operation)
            {
                case MasterProtocol.OpList:
                {
                    // The second argument tells the directory whether this master offers a relay.
                    Reply(stream, operation, directory.List(now, relay != null), MasterProtocol.StatusOk);
                    break;
                }
                case MasterProtocol.OpRegister:
                {
                    var secret = new byte[MasterProtocol.AuthSize];
                    // A fresh random secret of AuthSize bytes is drawn from the cryptographic
                    // generator for every register request and passed to the directory together
                    // with the body.
                    using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(secret);
                    byte[] response;
                    ushort status = directory.Register(host, body, secret, now, out response);
                    if (status == MasterProtocol.StatusOk)
                    {
                        // The body is decoded again only for the log line, after the directory has
                        // accepted it.
                        var info = MasterSessionInfo.Decode(body, 0);
                        log.Event(Describe(host, remote) + " registered '" + info.Name + "' " + info.MapText
                            + " port=" + info.Port + " players=" + info.Players);
                    }
                    else
                    {
                        log.Event(Describe(host, remote) + " register rejected: status=" + status);
                    }
                    Reply(stream, operation, response, status);
                    break;
                }
                case MasterProtocol.OpHeartbeat:
                case MasterProtocol.OpRemove:
                {
                    int leaseUsed;
                    // Heartbeat and remove share this path; the flag is true only for remove, and
                    // leaseUsed becomes the reply value.
                    ushort status = directory.Renew(host, body, operation == MasterProtocol.OpRemove, now, out leaseUsed);
                    if (status == MasterProtocol.StatusOk)
                    {
                        log.Event(Describe(host, remote) + (operation == MasterProtocol.OpRemove ? " removed its listing" : " heartbeat"));
                        byte[] ok = new byte[4];
                        // On success the body is leaseUsed as four bytes; on failure it is four
                        // zero bytes, so the reply has the same size either way.
                        MasterProtocol.Put32(ok, 0, (uint)leaseUsed);
                        Reply(stream, operation, ok, MasterProtocol.StatusOk);
                    }
                    else
                    {
                        log.Event(Describe(host, remote) + " heartbeat rejected: status=" + status);
                        Reply(stream, operation, new byte[4], status);
                    }
                    break;
                }
                case MasterProtocol.OpManifest:
                {
                    // A body of at least a secret publishes a manifest; a
                    // shorter one carrying a session id asks for one.
                    if (body.Length >= MasterProtocol.AuthSize)
                    {
                        // The same body is passed twice, once for the credentials and once as the
                        // payload; the logged size is the body length minus AuthSize.
                        ushort status = directory.PublishManifest(host, body, body, body.Length, now);
                        if (status == MasterProtocol.StatusOk)
                            log.Event(Describe(host, remote) + " published its data manifest ("
                                + (body.Length - MasterProtocol.AuthSize) + " bytes)");
                        Reply(stream, operation, new byte[0], status);
                    }
                    else if (body.Length < IdLength)
                    {
                        // A body shorter than both a secret and a session id is refused as a bad
                        // request.
                        Reply(stream, operation, new byte[0], MasterProtocol.StatusBadRequest);
                    }
                    else
                    {
                        // Only the first IdLength bytes name the session; any further bytes below
                        // AuthSize are ignored.
                        var id = new byte[IdLength];
                        Array.Copy(body, id, IdLength);
                        // Whatever GetManifest returns is sent with StatusOk, and Reply turns a
                        // null result into an empty body.
                        Reply(stream, operation, directory.GetManifest(id), MasterProtocol.StatusOk);
                    }
                    break;
                }
                default:
                    // Unknown operations get StatusBadRequest, with the operation echoed back.
                    Reply(stream, operation, new byte[0], MasterProtocol.StatusBadRequest);
                    break;
            }
        }

        internal static void Reply(NetworkStream stream, ushort operation, byte[] body, ushort status)
        {
            if (body == null) body = new byte[0];
            // The header goes first, then the body if it is not empty, then a flush, so the peer
            // gets one whole reply.
            byte[] header = MasterProtocol.Header(operation, body.Length, status);
            stream.Write(header, 0, header.Length);
            if (body.Length > 0) stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        internal static bool ReadExactly(NetworkStream stream, byte[] buffer, int offset, int count)
        {
            int done = 0;
            while (done < count)
            {
                int got = stream.Read(buffer, offset + done, count - done);
                // A read of zero means the peer closed, so a partly filled buffer counts as
                // failure.
                if (got <= 0) return false;
                done += got;
            }
            return true;
        }

        // Only entries that apply to the given path (control or relay) count.
        private bool IsBanned(byte[] host, string scope)
        {
            uint address = AddressRule.ToUInt32(new IPAddress(host));
            // Rule expiry is kept in Unix seconds on the wall clock, unlike the rate and lease
            // timers, which use Now.
            long now = UnixNow();
            foreach (AddressRule rule in bans)
                if (rule.AppliesTo(scope) && rule.Matches(address, now)) return true;
            return false;
        }

        private bool IsAllowed(byte[] host, string scope)
        {
            uint address = AddressRule.ToUInt32(new IPAddress(host));
            long now = UnixNow();
            foreach (AddressRule rule in allowed)
                if (rule.AppliesTo(scope) && rule.Matches(address, now)) return true;
            return false;
        }

        // A relay source is held to the same ban list and allow-list mode as
        // the control connections.
        private bool IsRelaySourceAllowed(byte[] host)
        {
            // The ban list is checked first and allow-list mode second, in the same order as
            // HandleClient, both under the relay scope.
            if (IsBanned(host, "relay")) return false;
            return !config.AllowListOnly || IsAllowed(host, "relay");
        }

        // Relay limits a trusted source may use, or RelayLimits.None for a
        // source with plain allow entries (or none at all).
        private RelayLimits LiftForRelaySource(IPAddress address)
        {
            // The whole allow list is passed in; LiftFor itself skips entries without limits and
            // control-only entries.
            return AddressRule.LiftFor(allowed, address, UnixNow());
        }

        private bool TakeRateLimit(byte[] host)
        {
            uint address = AddressRule.ToUInt32(new IPAddress(host));
            long now = Now();
            lock (buckets)
            {
                RateBucket bucket;
                if (!buckets.TryGetValue(address, out bucket))
                {
                    // A new source is refused once the table is at its cap, before it has a
                    // bucket; sources that already have one keep counting.
                    if (buckets.Count >= config.RateLimitAddresses) return false;
                    bucket = new RateBucket { WindowStart = now };
                    buckets.Add(address, bucket);
                }
                // Fixed window: when more than RateLimitWindowSeconds have passed since
                // WindowStart, the count starts again. With a 10 s window and a limit of 5,
                // requests 1 to 5 pass, a sixth within 10000 ms is refused, and the first one
                // after 10000 ms opens a new window.
                if (now - bucket.WindowStart > config.RateLimitWindowSeconds * 1000L)
                {
                    bucket.WindowStart = now;
                    bucket.Count = 0;
                }
                bucket.Count++;
                return bucket.Count <= config.RateLimitRequests;
            }
        }

        public void Stop()
        {
            // Set before the listener closes, so AcceptLoop treats the exception that follows as
            // shutdown and not as an error.
            stopping = true;
            if (relay != null) relay.Stop();
            if (listener != null)
            {
                try { listener.Stop(); } catch { }
            }
        }

        private sealed class RateBucket
        {
            public long WindowStart;
            public int Count;
        }

        private static string Describe(byte[] host, IPEndPoint remote)
        {
            // Formats the first four bytes as a dotted IPv4 address, adding the port when the
            // endpoint is known.
            string address = host[0] + "." + host[1] + "." + host[2] + "." + host[3];
            return remote != null ? address + ":" + remote.Port : address;
        }

        internal static long Now()
        {
            // Monotonic milliseconds from the Stopwatch tick count, unaffected by wall-clock
            // changes; at 10000000 ticks per second the divisor is 10000.
            return Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000L);
        }

        private static long UnixNow()
        {
            // Whole seconds since 1970 UTC, the unit of AddressRule.Expires.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        public long StartTime { get { return startTime; } }
    }
}
