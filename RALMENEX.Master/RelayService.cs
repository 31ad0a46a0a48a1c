/*
 * Pairs relay clients over TCP. AcceptLoop hands each connection to a pool thread, which reads one
 * framed request and checks it against the source guard. A host is then parked in waiting, and a
 * guest is paired with the host waiting under its session id. Once a pair forms, two Copy threads
 * move bytes in each direction under a per-second rate cap, and the maintenance thread closes
 * channels that are idle or past their lifetime. The waiting map, the channels list and every Peer
 * link change only while gate is held, and Close must also run under it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RALMENEX.Shared;

namespace RALMENEX.Master
{
    // Asked about every source that reaches the relay port.
    internal delegate bool RelaySourceGuard(byte[] host);

    // The raised relay limits of a source, or RelayLimits.None.
    internal delegate RelayLimits RelayLiftLookup(IPAddress address);

    // Listens on the relay port. A host that holds a live lease sends RELAY
    // HOST with its auth and waits; a guest sends RELAY JOIN with the session
    // id from LIST and is paired with the waiting host channel. After the OK
    // reply both streams are raw and the relay copies bytes both ways.
    internal sealed class RelayService
    {
        /// <summary>
        /// Receive and send timeout for the handshake only; Open sets both to 0, meaning no
        /// timeout, once a channel is kept.
        /// </summary>
        private const int HandshakeDeadlineMs = 3000;

        private readonly MasterConfig config;
        private readonly MasterLog log;
        private readonly SessionDirectory directory;
        private readonly RelaySourceGuard guard;
        private readonly RelayLiftLookup lift;
        /// <summary>
        /// Guards waiting, channels and the Peer links, so a copy thread and the maintenance loop
        /// closing the same pair never see it half removed.
        /// </summary>
        private readonly object gate = new object();
        // Host channels waiting for a guest, by session id.
        private readonly Dictionary<string, Channel> waiting = new Dictionary<string, Channel>();
        // Every open channel: waiting hosts and both ends of each pair.
        private readonly List<Channel> channels = new List<Channel>();
        private TcpListener listener;
        /// <summary>
        /// Volatile so the accept, copy and maintenance threads see the write in Stop without
        /// taking gate.
        /// </summary>
        private volatile bool stopping;

        /// <summary>
        /// One TCP end held by the relay. Session is the hex session id. Peer is null while a host
        /// waits and is set on both sides when a guest joins. Opened and LastActive are
        /// MasterServer.Now() readings, which the maintenance loop compares in milliseconds.
        /// </summary>
        private sealed class Channel
        {
            public TcpClient Client;
            public NetworkStream Stream;
            public IPAddress Address;
            public string Session;
            public bool IsHost;
            public Channel Peer;
            public long Opened;
            public long LastActive;
        }

        public RelayService(MasterConfig config, MasterLog log, SessionDirectory directory,
            RelaySourceGuard guard, RelayLiftLookup lift)
        {
            this.config = config;
            this.log = log;
            this.directory = directory;
            this.guard = guard;
            this.lift = lift;
        }

        /// <summary>
        /// relay-port, or the control port + 1 when it is 0.
        /// </summary>
        public int Port { get; private set; }

        public void Start()
        {
            // With Port 5000 and RelayPort 0 the relay listens on 5001.
            Port = config.RelayPort != 0 ? config.RelayPort : config.Port + 1;
            IPAddress bind = MasterConfig.ParseBind(config.Bind);
            listener = new TcpListener(bind, Port);
            listener.Start(64);
            log.Info("relay listening on " + bind + ":" + Port + " sessions=" + config.RelaySessions
                + " rate=" + config.RelayRate + "B/s");
            // Both loops are background threads, so they never keep the process alive; they end
            // once stopping is set.
            new Thread(AcceptLoop) { IsBackground = true, Name = "DPTDOOM relay accept" }.Start();
            new Thread(MaintenanceLoop) { IsBackground = true, Name = "DPTDOOM relay maintenance" }.Start();
        }

        public void Stop()
        {
            // Set before the listener stops, so the accept loop treats the resulting exception as
            // shutdown rather than an error.
            stopping = true;
            if (listener != null)
            {
                try { listener.Stop(); } catch { }
            }
            lock (gate)
            {
                // Iterates a copy because Close removes entries from channels.
                foreach (Channel channel in channels.ToArray()) Close(channel);
            }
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
                    // Only Stop() ends this loop; any other failure is logged as in MasterServer.
                    if (stopping) break;
                    log.Warn("relay accept: " + exception.Message);
                    // A short pause keeps a repeating accept failure from spinning the thread.
                    Thread.Sleep(100);
                    continue;
                }
                // Each handshake runs on a pool thread, so a slow client, allowed up to
                // HandshakeDeadlineMs per read, does not stall accepting.
                ThreadPool.QueueUserWorkItem(_ => Handshake(client));
            }
        }

        private void Handshake(TcpClient client)
        {
            var remote = (IPEndPoint)client.Client.RemoteEndPoint;
            string who = remote.Address + ":" + remote.Port;
            // Becomes true only after AddHost or AddGuest accepts the channel; every early return
            // and exception leaves it false, so finally closes the socket.
            bool kept = false;
            try
            {
                client.NoDelay = true;
                client.ReceiveTimeout = HandshakeDeadlineMs;
                client.SendTimeout = HandshakeDeadlineMs;
                NetworkStream stream = client.GetStream();
                byte[] header = new byte[MasterProtocol.HeaderSize];
                if (!MasterServer.ReadExactly(stream, header, 0, header.Length))
                {
                    log.Event(who + " relay closed before a request");
                    return;
                }
                string headerError = MasterProtocol.HeaderError(header);
                // The operation is the 16-bit field at offset 6. It is read even from a bad
                // header, but it is only used once headerError is null.
                ushort operation = (ushort)MasterProtocol.Get16(header, 6);
                if (headerError == null && operation != MasterProtocol.OpRelayHost && operation != MasterProtocol.OpRelayJoin)
                    headerError = "not a relay operation";
                if (headerError != null)
                {
                    log.Event(who + " relay rejected: " + headerError);
                    // A malformed request is answered with operation 0, not with the operation
                    // read from the header.
                    MasterServer.Reply(stream, 0, null, MasterProtocol.StatusBadRequest);
                    return;
                }
                // The body length comes from the header, so the whole body is read before the
                // source guard is asked.
                byte[] body = new byte[MasterProtocol.RequestLength(header)];
                if (!MasterServer.ReadExactly(stream, body, 0, body.Length))
                {
                    log.Event(who + " relay truncated request");
                    return;
                }
                if (!guard(remote.Address.GetAddressBytes()))
                {
                    log.Event(who + " relay rejected: source not allowed");
                    MasterServer.Reply(stream, operation, null, MasterProtocol.StatusUnauthorized);
                    return;
                }
                var channel = new Channel { Client = client, Stream = stream, Address = remote.Address };
                // For a host the body is its auth; for a guest it is the session id. On success
                // these methods have already sent the OK reply, so nothing more is written here.
                ushort status = operation == MasterProtocol.OpRelayHost ? AddHost(channel, body) : AddGuest(channel, body);
                if (status != MasterProtocol.StatusOk)
                {
                    log.Event(who + " relay rejected: status=" + status);
                    MasterServer.Reply(stream, operation, null, status);
                    return;
                }
                kept = true;
            }
            catch (Exception exception)
            {
                log.Warn(who + " relay connection error: " + exception.Message);
            }
            finally
            {
                if (!kept)
                {
                    try { client.Close(); } catch { }
                }
            }
        }

        private ushort AddHost(Channel channel, byte[] auth)
        {
            // Returns the session id of a live lease matching the auth at the current time, or
            // null.
            byte[] id = directory.Authenticate(auth, MasterServer.Now());
            if (id == null) return MasterProtocol.StatusUnauthorized;
            channel.Session = MasterProtocol.IdToHex(id);
            channel.IsHost = true;
            // Looked up before gate is taken, so the callback never runs under the lock.
            RelayLimits raised = lift(channel.Address);
            lock (gate)
            {
                Channel old;
                // Only one host channel may wait per session id. A stale one that has gone away is
                // closed and replaced.
                if (waiting.TryGetValue(channel.Session, out old))
                {
                    // A host that went away while waiting leaves its place to a new channel.
                    if (!IsGone(old)) return MasterProtocol.StatusConflict;
                    Close(old);
                }
                // For example, with RelayPerSource 2 and no raise, a third host waiting from the
                // same address gets StatusCapacity.
                int waitingHere = 0;
                foreach (Channel other in waiting.Values)
                    if (other.Address.Equals(channel.Address)) waitingHere++;
                // These are the distinct sessions this address already hosts, waiting or paired. A
                // channel for one of them skips the session cap; only a new session counts against
                // RelaySessionsPerSource.
                var ownSessions = new HashSet<string>();
                foreach (Channel other in channels)
                    if (other.IsHost && other.Address.Equals(channel.Address)) ownSessions.Add(other.Session);
                if (waitingHere >= Limit(config.RelayPerSource, raised.LinksPerSource)
                    || (!ownSessions.Contains(channel.Session)
                        && ownSessions.Count >= Limit(config.RelaySessionsPerSource, raised.SessionsPerSource)))
                    return MasterProtocol.StatusCapacity;
                Open(channel);
                waiting.Add(channel.Session, channel);
                // The OK is sent under gate, so it is written before any guest can pair and start
                // the copy threads.
                MasterServer.Reply(channel.Stream, MasterProtocol.OpRelayHost, null, MasterProtocol.StatusOk);
            }
            log.Event(channel.Address + " relay host waiting for session " + channel.Session);
            return MasterProtocol.StatusOk;
        }

        private ushort AddGuest(Channel channel, byte[] id)
        {
            channel.Session = MasterProtocol.IdToHex(id);
            RelayLimits raised = lift(channel.Address);
            Channel host;
            lock (gate)
            {
                // A guest joins only a host that is waiting and still connected. A gone host is
                // left in waiting, for a new host or Close to remove.
                if (!waiting.TryGetValue(channel.Session, out host) || IsGone(host)) return MasterProtocol.StatusConflict;
                // Only guest channels are counted: pairs across all sessions, guests on this
                // session. Each pair therefore counts once.
                int pairs = 0, guests = 0;
                foreach (Channel other in channels)
                {
                    if (other.IsHost) continue;
                    pairs++;
                    if (other.Session == channel.Session) guests++;
                }
                // The total cap uses the guest address's raise, and the per-session cap uses the
                // host address's raise.
                if (pairs >= Limit(config.RelaySessions, raised.SessionsTotal)
                    || guests >= Limit(config.RelayGuestsPerSession, lift(host.Address).GuestsPerSession))
                    return MasterProtocol.StatusCapacity;
                // A host channel leaves waiting once paired, so each host channel serves one
                // guest; a further guest needs another waiting host channel for the session.
                waiting.Remove(channel.Session);
                Open(channel);
                channel.Peer = host;
                host.Peer = channel;
                // The guest's OK goes out before either copy thread starts, so it comes before any
                // relayed bytes.
                MasterServer.Reply(channel.Stream, MasterProtocol.OpRelayJoin, null, MasterProtocol.StatusOk);
            }
            log.Event(channel.Address + " relay joined session " + channel.Session + " hosted by " + host.Address);
            StartCopy(host, channel);
            StartCopy(channel, host);
            return MasterProtocol.StatusOk;
        }

        private void Open(Channel channel)
        {
            // Both times start equal, so a channel that never moves a byte reaches the idle limit
            // counted from its opening.
            channel.Opened = channel.LastActive = MasterServer.Now();
            // The link carries traffic for the life of the session; idleness is judged by the
            // maintenance loop instead.
            channel.Client.ReceiveTimeout = 0;
            channel.Client.SendTimeout = 0;
            channels.Add(channel);
        }

        private static int Limit(int configured, int raised)
        {
            // A raise only loosens a cap: configured 4 with raised 10 gives 10, and with raised 2
            // gives 4.
            return Math.Max(configured, raised);
        }

        private static bool IsGone(Channel channel)
        {
            try
            {
                // A waiting host sends nothing, so a readable socket with no bytes available means
                // the peer closed. A socket error also counts as gone.
                return channel.Client.Client.Poll(0, SelectMode.SelectRead) && channel.Client.Client.Available == 0;
            }
            catch (Exception)
            {
                return true;
            }
        }

        private void StartCopy(Channel from, Channel to)
        {
            // One thread per direction, alive for the whole pair.
            new Thread(() => Copy(from, to)) { IsBackground = true, Name = "DPTDOOM relay copy" }.Start();
        }

        // Copies one direction within relay-rate bytes a second; the first side to close
        // closes the pair.
        private void Copy(Channel from, Channel to)
        {
            // Each direction has its own buffer, so one Read moves at most relay-buffer bytes.
            byte[] buffer = new byte[config.RelayBuffer];
            long windowStart = MasterServer.Now();
            long sent = 0;
            try
            {
                while (!stopping)
                {
                    int read = from.Stream.Read(buffer, 0, buffer.Length);
                    if (read <= 0) break;
                    to.Stream.Write(buffer, 0, read);
                    from.LastActive = to.LastActive = MasterServer.Now();
                    sent += read;
                    // The window is fixed at one second. With RelayRate 1000 and 4000 bytes read
                    // within 200 ms, the thread sleeps 800 ms and starts a new window. The check
                    // runs after the write, so the read that crosses the rate is already sent.
                    long elapsed = MasterServer.Now() - windowStart;
                    if (elapsed >= 1000)
                    {
                        windowStart = MasterServer.Now();
                        sent = 0;
                    }
                    else if (sent >= config.RelayRate)
                    {
                        Thread.Sleep((int)(1000 - elapsed));
                        windowStart = MasterServer.Now();
                        sent = 0;
                    }
                }
            }
            catch (Exception)
            {
                // A closed or reset socket ends the copy like a clean close.
            }
            // Both copy threads reach this block. The first logs and closes both channels; the
            // second finds from no longer in channels, logs nothing, and only repeats the socket
            // closes.
            lock (gate)
            {
                if (channels.Contains(from))
                    log.Event(from.Address + " relay closed session " + from.Session);
                Close(from);
                Close(to);
            }
        }

        private void MaintenanceLoop()
        {
            while (!stopping)
            {
                Thread.Sleep(1000);
                long now = MasterServer.Now();
                lock (gate)
                {
                    foreach (Channel channel in channels.ToArray())
                    {
                        // LastActive is refreshed by both directions, so a pair stays open while
                        // either side sends. A waiting host has no copy thread, so it is closed by
                        // the idle limit if no guest comes.
                        bool idle = now - channel.LastActive > config.RelayIdleSeconds * 1000L;
                        bool old = now - channel.Opened > config.RelayLifetimeSeconds * 1000L;
                        if (!idle && !old) continue;
                        log.Event(channel.Address + " relay " + (old ? "lifetime" : "idle") + " limit closed session " + channel.Session);
                        Close(channel);
                        // Closing the peer makes its copy threads fail on closed sockets, and they
                        // then repeat Close on channels already removed.
                        if (channel.Peer != null) Close(channel.Peer);
                    }
                }
            }
        }

        // Called under the gate.
        private void Close(Channel channel)
        {
            // Removal and the waiting check cope with a channel already closed, so Close may run
            // more than once per channel.
            channels.Remove(channel);
            Channel queued;
            // The waiting entry is removed only when it is this exact channel, so closing an old
            // host never evicts a newer host waiting under the same id.
            if (channel.IsHost && waiting.TryGetValue(channel.Session, out queued) && queued == channel)
                waiting.Remove(channel.Session);
            try { channel.Client.Close(); } catch { }
        }

    }
}
