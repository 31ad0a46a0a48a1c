using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace RALMENEX.Master
{
    // One line of the ban or allow list. IPv4 only. Lines are:
    //
    //   203.0.113.7            one address
    //   203.0.113.0/24         a whole network
    //   203.0.113.7 until 2024-01-01T00:00:00Z    expires on its own
    //   203.0.113.0/24 scope relay                scope must be both, control or relay
    //
    // An allow entry may also raise the relay's own limits for the source
    // address it matches. Append limit clauses to an allow entry:
    //
    //   203.0.113.14 guests-per-session 5 sessions-per-source 4 links-per-source 12
    //
    // Each value must be 1..1024. Several matching entries take the largest
    // value of each field.
    internal sealed class AddressRule
    {
        public uint Network;
        public int Prefix;            // 0..32
        public long Expires;          // unix seconds, 0 = permanent
        public string Scope = "both"; // both, control or relay
        public RelayLimits Lift = RelayLimits.None;

        /// <summary>Whether the entry counts on the given path, control or relay.</summary>
        public bool AppliesTo(string path)
        {
            return Scope == "both" || Scope == path;
        }

        public bool Matches(uint address, long now)
        {
            // An entry stops matching at its expiry second itself.
            if (Expires != 0 && now >= Expires) return false;
            // Prefix 0 is handled apart because C# masks a 32-bit shift count to its low five
            // bits, so shifting by 32 would shift by 0 and give all ones instead of no bits.
            // Example: Prefix 24 gives 0xFFFFFFFF << 8 = 0xFFFFFF00.
            uint mask = Prefix == 0 ? 0u : 0xFFFFFFFFu << (32 - Prefix);
            return (address & mask) == (Network & mask);
        }

        public bool Matches(IPAddress address, long now)
        {
            // Only IPv4 addresses can match; anything else never matches any rule.
            if (address == null || address.AddressFamily != AddressFamily.InterNetwork) return false;
            return Matches(ToUInt32(address), now);
        }

        // Every relay limit a trusted source's matching allow rules grant, or
        // RelayLimits.None when none do. Only permanent or still-valid allow
        // entries can lift anything, so an expired grant falls back to the
        // plain caps on its own.
        public static RelayLimits LiftFor(List<AddressRule> rules, IPAddress address, long now)
        {
            if (rules == null || address == null) return RelayLimits.None;
            RelayLimits result = RelayLimits.None;
            foreach (AddressRule rule in rules)
            {
                // Entries without limit clauses, or limited to control, are skipped before matching,
                // so they never change the result.
                if (rule.Lift.IsEmpty || !rule.AppliesTo("relay")) continue;
                if (!rule.Matches(address, now)) continue;
                // The first matching lift is taken as it is; later matches merge into it field by
                // field.
                if (result.IsEmpty)
                {
                    result = rule.Lift;
                    continue;
                }
                // Conflicting values take the largest, not the first.
                result = new RelayLimits
                {
                    GuestsPerSession = Math.Max(result.GuestsPerSession, rule.Lift.GuestsPerSession),
                    SessionsPerSource = Math.Max(result.SessionsPerSource, rule.Lift.SessionsPerSource),
                    LinksPerSource = Math.Max(result.LinksPerSource, rule.Lift.LinksPerSource),
                    SessionsTotal = Math.Max(result.SessionsTotal, rule.Lift.SessionsTotal)
                };
            }
            return result;
        }

        public static List<AddressRule> Load(string path, List<string> warnings)
        {
            var rules = new List<AddressRule>();
            // A null path means no list is configured. A missing file only warns and yields an
            // empty list.
            if (path == null) return rules;
            if (!File.Exists(path)) { warnings.Add("rule file not found: " + path); return rules; }
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                // After trimming, blank lines and lines starting with '#' are skipped. A bad line
                // is reported and dropped while the rest still loads.
                if (line.Length == 0 || line[0] == '#') continue;
                AddressRule rule;
                string error;
                if (TryParse(line, out rule, out error)) rules.Add(rule);
                else warnings.Add("bad rule '" + line + "': " + error);
            }
            return rules;
        }

        public static bool TryParse(string text, out AddressRule rule, out string error)
        {
            rule = null;
            error = null;
            string[] parts = text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) { error = "empty rule"; return false; }

            string address = parts[0];
            // Without a slash the entry covers one address, as /32.
            int prefix = 32;
            int slash = address.IndexOf('/');
            IPAddress ip;
            if (!IPAddress.TryParse(slash < 0 ? address : address.Substring(0, slash), out ip)
                || ip.AddressFamily != AddressFamily.InterNetwork)
            {
                error = "not an IPv4 address";
                return false;
            }
            if (slash >= 0)
            {
                if (!int.TryParse(address.Substring(slash + 1), out prefix) || prefix < 0 || prefix > 32)
                {
                    error = "bad prefix";
                    return false;
                }
            }

            rule = new AddressRule { Network = ToUInt32(ip), Prefix = prefix, Expires = 0 };
            // Clauses may come in any order. A keyword that is the last token has no value and
            // ends in an error.
            for (int i = 1; i < parts.Length; i++)
            {
                if (parts[i] == "until" && i + 1 < parts.Length)
                {
                    long expires;
                    if (!TryParseUtc(parts[i + 1], out expires)) { error = "bad UTC timestamp"; return false; }
                    rule.Expires = expires;
                    i++;
                }
                else if (parts[i] == "scope" && i + 1 < parts.Length)
                {
                    string scope = parts[i + 1];
                    if (scope != "both" && scope != "control" && scope != "relay")
                    {
                        error = "bad scope";
                        return false;
                    }
                    rule.Scope = scope;
                    i++;
                }
                else if (TryParseLift(parts, ref i, rule, out error))
                {
                    if (error != null) return false;
                }
                else
                {
                    error = "unexpected token '" + parts[i] + "'";
                    return false;
                }
            }
            return true;
        }

        // The per-source lifts, each a number from 1 to 1024.
        private static bool TryParseLift(string[] parts, ref int i, AddressRule rule, out string error)
        {
            error = null;
            string token = parts[i];
            if (token != "guests-per-session" && token != "sessions-per-source"
                && token != "links-per-source" && token != "sessions-total") return false;
            if (i + 1 >= parts.Length)
            {
                error = "'" + token + "' needs a number";
                return true;
            }
            int value;
            if (!int.TryParse(parts[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                || value < 1 || value > 1024)
            {
                error = "'" + token + "' must be a number from 1 to 1024";
                return true;
            }
            if (rule.Lift.IsEmpty) rule.Lift = new RelayLimits();
            switch (token)
            {
                case "guests-per-session": rule.Lift.GuestsPerSession = value; break;
                case "sessions-per-source": rule.Lift.SessionsPerSource = value; break;
                case "links-per-source": rule.Lift.LinksPerSource = value; break;
                // The default can only be sessions-total, the one keyword left after the check
                // above.
                default: rule.Lift.SessionsTotal = value; break;
            }
            i = i + 1;
            return true;
        }

        private static bool TryParseUtc(string text, out long seconds)
        {
            seconds = 0;
            DateTime parsed;
            // Only the exact form yyyy-MM-ddTHH:mm:ssZ is accepted. AssumeUniversal with
            // AdjustToUniversal keeps the result in UTC, so the local time zone never shifts it.
            if (!DateTime.TryParseExact(text, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed)) return false;
            // Whole seconds since the Unix epoch. Example: one day after the epoch gives 86400.
            seconds = (long)(parsed - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            return true;
        }

        public static uint ToUInt32(IPAddress address)
        {
            byte[] b = address.GetAddressBytes();
            return (uint)((b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3]);
        }
    }
}
