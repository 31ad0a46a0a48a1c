using System;
using System.Collections.Generic;
using RALMENEX.Shared;

namespace RALMENEX.Master
{
    // The listed sessions. Pool threads and the maintenance thread call in
    // with no outside lock, so every member takes the directory's own lock.
    // A session is known by its 40-byte auth; the first 16 bytes of it are
    // the session id that LIST shows, so a host can name its own session.
    internal sealed class SessionDirectory
    {
        private const int IdLength = 16;

        private readonly int leaseSeconds;
        private readonly object gate = new object();
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();

        private sealed class Session
        {
            public byte[] Host;
            public byte[] Auth;
            public byte[] Info;
            public long Expires;
            public byte[] Manifest = new byte[0];
        }

        public SessionDirectory(int leaseSeconds)
        {
            this.leaseSeconds = leaseSeconds;
        }

        /// <summary>
        /// A third of the lease, so two heartbeats may be lost before the listing expires.
        /// </summary>
        private int HeartbeatSeconds { get { return Math.Max(1, leaseSeconds / 3); } }

        private static string Key(byte[] data)
        {
            return MasterProtocol.IdToHex(Slice(data, 0, IdLength));
        }

        private static byte[] Slice(byte[] data, int offset, int count)
        {
            byte[] part = new byte[count];
            Array.Copy(data, offset, part, 0, count);
            return part;
        }

        private static bool Same(byte[] a, byte[] b)
        {
            // Every byte is compared, so the time taken does not tell how much of a secret matched.
            int diff = a.Length ^ b.Length;
            for (int i = 0; i < a.Length && i < b.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        public ushort Register(byte[] host, byte[] info, byte[] secret, long now, out byte[] response)
        {
            response = new byte[0];
            if (info.Length != MasterProtocol.InfoSize || MasterSessionInfo.Validate(info, 0) != null)
                return MasterProtocol.StatusBadRequest;
            int port = MasterProtocol.Get16(info, 124);
            lock (gate)
            {
                int fromHost = 0;
                foreach (Session session in sessions.Values)
                {
                    if (!Same(session.Host, host)) continue;
                    if (MasterProtocol.Get16(session.Info, 124) == port) return MasterProtocol.StatusConflict;
                    fromHost++;
                }
                if (sessions.Count >= MasterProtocol.MaxServers || fromHost >= MasterProtocol.MaxServersPerIp)
                    return MasterProtocol.StatusCapacity;
                Session added = new Session();
                added.Host = (byte[])host.Clone();
                added.Auth = Slice(secret, 0, MasterProtocol.AuthSize);
                added.Info = (byte[])info.Clone();
                added.Expires = now + leaseSeconds * 1000L;
                string key = Key(added.Auth);
                if (sessions.ContainsKey(key)) return MasterProtocol.StatusConflict;
                sessions.Add(key, added);
                response = new byte[MasterProtocol.LeaseSize];
                Array.Copy(added.Auth, response, MasterProtocol.AuthSize);
                MasterProtocol.Put32(response, 40, (uint)leaseSeconds);
                MasterProtocol.Put32(response, 44, (uint)HeartbeatSeconds);
            }
            return MasterProtocol.StatusOk;
        }

        /// <summary>
        /// A session the directory no longer holds answers OK with a lease of 0, which the host
        /// reads as dropped; a live session with another secret or source is refused.
        /// </summary>
        public ushort Renew(byte[] host, byte[] auth, bool remove, long now, out int leaseUsed)
        {
            leaseUsed = 0;
            lock (gate)
            {
                Session session;
                string key = Key(auth);
                if (!sessions.TryGetValue(key, out session)) return MasterProtocol.StatusOk;
                if (!Same(session.Auth, auth) || !Same(session.Host, host)) return MasterProtocol.StatusUnauthorized;
                if (remove)
                {
                    sessions.Remove(key);
                    return MasterProtocol.StatusOk;
                }
                session.Expires = now + leaseSeconds * 1000L;
                leaseUsed = leaseSeconds;
            }
            return MasterProtocol.StatusOk;
        }

        public void Prune(long now)
        {
            lock (gate)
            {
                var expired = new List<string>();
                foreach (var pair in sessions)
                    if (pair.Value.Expires <= now) expired.Add(pair.Key);
                foreach (string key in expired) sessions.Remove(key);
            }
        }

        public byte[] List(long now, bool relayAvailable)
        {
            lock (gate)
            {
                byte[] body = new byte[4 + sessions.Count * MasterProtocol.RowSize];
                int count = 0;
                foreach (Session session in sessions.Values)
                {
                    if (session.Expires <= now) continue;
                    int offset = 4 + count * MasterProtocol.RowSize;
                    Array.Copy(session.Auth, 0, body, offset, IdLength);
                    Array.Copy(session.Host, 0, body, offset + 16, 4);
                    MasterProtocol.Put32(body, offset + 20, (uint)((session.Expires - now + 999) / 1000));
                    Array.Copy(session.Info, 0, body, offset + 24, MasterProtocol.InfoSize);
                    MasterProtocol.Put32(body, offset + 156, relayAvailable ? MasterProtocol.RelayAvailable : 0u);
                    count++;
                }
                MasterProtocol.Put32(body, 0, (uint)count);
                return Slice(body, 0, 4 + count * MasterProtocol.RowSize);
            }
        }

        public ushort PublishManifest(byte[] host, byte[] auth, byte[] body, int length, long now)
        {
            lock (gate)
            {
                Session session;
                if (!sessions.TryGetValue(Key(auth), out session) || session.Expires <= now
                    || !Same(session.Auth, Slice(auth, 0, MasterProtocol.AuthSize)) || !Same(session.Host, host))
                    return MasterProtocol.StatusUnauthorized;
                int size = Math.Min(length - MasterProtocol.AuthSize, DataManifest.MaxSize);
                session.Manifest = Slice(body, MasterProtocol.AuthSize, size);
            }
            return MasterProtocol.StatusOk;
        }

        /// <summary>
        /// The manifest a session published, or an empty body for an unknown session.
        /// </summary>
        public byte[] GetManifest(byte[] sessionId)
        {
            lock (gate)
            {
                Session session;
                return sessions.TryGetValue(Key(sessionId), out session) ? session.Manifest : new byte[0];
            }
        }

        /// <summary>
        /// The session id of a live session whose whole auth matches, or null; the relay asks
        /// before it lets a host wait for guests.
        /// </summary>
        public byte[] Authenticate(byte[] auth, long now)
        {
            lock (gate)
            {
                Session session;
                if (auth.Length != MasterProtocol.AuthSize || !sessions.TryGetValue(Key(auth), out session)
                    || session.Expires <= now || !Same(session.Auth, auth))
                    return null;
                return Slice(auth, 0, IdLength);
            }
        }
    }
}
