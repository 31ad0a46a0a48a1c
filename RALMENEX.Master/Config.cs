/*
 * Builds the directory server's settings from a key = value text file, starting from the field
 * defaults and overriding them one line at a time. Each line is validated as it is read: numbers
 * go through ParseInt with a per-key range, and file paths go through Resolve. Unreadable lines
 * and unknown keys are appended to the caller's warnings list, while a bad value throws and stops
 * loading. ParseBind checks the stored bind text separately. RelayLimits carries four relay
 * bounds, where zero means that bound is off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using RALMENEX.Shared;

namespace RALMENEX.Master
{
    // Key = value only. Lines may be empty or start with '#' or ';'; relative
    // paths are resolved against the config file's own directory.
    internal sealed class MasterConfig
    {
        public string BanListPath;
        public string AllowListPath;
        public bool AllowListOnly;
        public string LogPath;
        public bool RelayEnabled;
        public int RelayPort;

        public static MasterConfig Load(string path, List<string> warnings)
        {
            MasterConfig config = new MasterConfig();
            // A null path means no config file, so the defaults are returned as they are and no
            // warnings are added.
            if (path == null) return config;
            if (!File.Exists(path)) throw new Exception("cannot open config '" + path + "'");
            // The full path is taken first so that a relative config path still yields a usable
            // directory for Resolve.
            string baseDir = Path.GetDirectoryName(Path.GetFullPath(path));
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                // Only whole lines count as comments; text after a value such as "port = 80 # x"
                // stays in the value, and here ParseInt then rejects it.
                if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                int eq = line.IndexOf('=');
                // This catches both a missing '=' (IndexOf gives -1) and an empty key such as "=5"
                // (index 0).
                if (eq <= 0) { warnings.Add("ignored config line: " + line); continue; }
                // Keys ignore case but values do not, so "access-mode = Open" throws. A repeated
                // key overwrites the earlier one, so the last line wins.
                string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                string value = line.Substring(eq + 1).Trim();
                switch (key)
                {
                    case "bind": config.Bind = value; break;
                    case "port": config.Port = ParseInt(value, 1, 65535, "port"); break;
                    case "lease-seconds": config.LeaseSeconds = ParseInt(value, 3, 300, "lease-seconds"); break;
                    // The cap is the protocol's MaxServers, 128, so the server never admits more
                    // clients than a LIST reply can hold rows for.
                    case "max-clients": config.MaxClients = ParseInt(value, 1, MasterProtocol.MaxServers, "max-clients"); break;
                    case "banlist": config.BanListPath = Resolve(baseDir, value); break;
                    case "allowlist": config.AllowListPath = Resolve(baseDir, value); break;
                    case "access-mode":
                        if (value == "allowlist") config.AllowListOnly = true;
                        else if (value == "open") config.AllowListOnly = false;
                        else throw new Exception("access-mode must be 'open' or 'allowlist'");
                        break;
                    case "log": config.LogPath = Resolve(baseDir, value); break;
                    case "log-events":
                        if (value == "on" || value == "yes" || value == "true") config.LogEvents = true;
                        else if (value == "off" || value == "no" || value == "false") config.LogEvents = false;
                        else throw new Exception("log-events must be 'on' or 'off'");
                        break;
                    case "rate-limit-requests": config.RateLimitRequests = ParseInt(value, 1, 100000, "rate-limit-requests"); break;
                    case "rate-limit-window-seconds": config.RateLimitWindowSeconds = ParseInt(value, 1, 3600, "rate-limit-window-seconds"); break;
                    case "rate-limit-addresses": config.RateLimitAddresses = ParseInt(value, 16, 1048576, "rate-limit-addresses"); break;
                    case "relay":
                        if (value == "on" || value == "yes" || value == "true") config.RelayEnabled = true;
                        else if (value == "off" || value == "no" || value == "false") config.RelayEnabled = false;
                        else throw new Exception("relay must be 'on' or 'off'");
                        break;
                    // Setting relay-port also switches relaying on. Because lines apply in order,
                    // "relay = off" placed after it still turns relaying off, but placed before it
                    // is overridden.
                    case "relay-port": config.RelayPort = ParseInt(value, 1, 65535, "relay-port"); config.RelayEnabled = true; break;
                    case "relay-sessions": config.RelaySessions = ParseInt(value, 1, 64, "relay-sessions"); break;
                    case "relay-per-source": config.RelayPerSource = ParseInt(value, 1, 16, "relay-per-source"); break;
                    case "relay-rate": config.RelayRate = ParseInt(value, 4096, 1048576, "relay-rate"); break;
                    case "relay-buffer": config.RelayBuffer = ParseInt(value, 512, 65536, "relay-buffer"); break;
                    case "relay-idle-seconds": config.RelayIdleSeconds = ParseInt(value, 10, 3600, "relay-idle-seconds"); break;
                    case "relay-lifetime-seconds": config.RelayLifetimeSeconds = ParseInt(value, 60, 86400, "relay-lifetime-seconds"); break;
                    case "relay-guests-per-session": config.RelayGuestsPerSession = ParseInt(value, 1, 16, "relay-guests-per-session"); break;
                    case "relay-sessions-per-source": config.RelaySessionsPerSource = ParseInt(value, 1, 16, "relay-sessions-per-source"); break;
                    default: warnings.Add("ignored unknown config key: " + key); break;
                }
            }
            return config;
        }
        private static string Resolve(string baseDirectory, string value)
        {
            // A rooted value is kept unchanged; for example "bans.txt" beside /etc/m/master.cfg
            // becomes /etc/m/bans.txt.
            return Path.IsPathRooted(value) ? value : Path.Combine(baseDirectory, value);
        }
        private static int ParseInt(string value, int min, int max, string name)
        {
            int parsed;
            // Parsing uses the invariant culture and integer style, so a sign and surrounding
            // spaces are accepted but "0x10" or "1,000" fail. For example, "70000" for port throws
            // "port must be 1..65535".
            if (!int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out parsed) || parsed < min || parsed > max)
                throw new Exception(name + " must be " + min.ToString() + ".." + max.ToString());
            return parsed;
        }
        public static IPAddress ParseBind(string text)
        {
            IPAddress address;
            if (!IPAddress.TryParse(text, out address)) throw new Exception("bind must be a numeric IPv4 address");
            if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) throw new Exception("bind must be an IPv4 address");
            return address;
        }
        /// <summary>
        /// These initializers run before Load assigns anything, so they are the values used for
        /// every key the file leaves out.
        /// </summary>
        public string Bind = "127.0.0.1";
        public int Port = MasterProtocol.DefaultPort;
        public int LeaseSeconds = 60;
        public bool LogEvents = true;
        public int MaxClients = 24;
        public int RateLimitRequests = 60;
        public int RateLimitWindowSeconds = 10;
        public int RateLimitAddresses = 512;
        public int RelaySessions = 8;
        public int RelayPerSource = 4;
        public int RelayRate = 64 * 1024;
        public int RelayBuffer = 4 * 1024;
        public int RelayIdleSeconds = 120;
        public int RelayLifetimeSeconds = 21600;
        public int RelayGuestsPerSession = 3;
        public int RelaySessionsPerSource = 2;
    }

    // Operator bounds on relayed sessions (0 means that dimension is not
    // limited by this directory).
    internal sealed class RelayLimits
    {
        /// <summary>
        /// A shared all-zero instance, so IsEmpty is true and Describe returns "none".
        /// </summary>
        public static readonly RelayLimits None = new RelayLimits();
        public int GuestsPerSession;
        public int SessionsPerSource;
        public int LinksPerSource;
        public int SessionsTotal;
        /// <summary>
        /// True only when all four bounds are zero, meaning the directory places no relay limits at
        /// all.
        /// </summary>
        public bool IsEmpty { get { return GuestsPerSession == 0 && SessionsPerSource == 0 && LinksPerSource == 0 && SessionsTotal == 0; } }
        public string Describe()
        {
            List<string> parts = new List<string>();
            if (GuestsPerSession > 0) parts.Add("guests/session=" + GuestsPerSession.ToString());
            if (SessionsPerSource > 0) parts.Add("sessions/source=" + SessionsPerSource.ToString());
            if (LinksPerSource > 0) parts.Add("links/source=" + LinksPerSource.ToString());
            if (SessionsTotal > 0) parts.Add("sessions/total=" + SessionsTotal.ToString());
            // Only the nonzero bounds are listed, joined by spaces. For example, GuestsPerSession
            // 3 and SessionsTotal 8 give "guests/session=3 sessions/total=8".
            return parts.Count > 0 ? string.Join(" ", parts.ToArray()) : "none";
        }
    }
}
