/*
 * Starts the master server from the command line. Options are parsed into nullable locals, the
 * configuration file is loaded, and each option that was given then overrides the loaded value
 * after a range check, so the command line wins over the file. It then opens the log, builds and
 * runs a MasterServer, and blocks until Ctrl+C. Exit code 0 means a normal stop or help or version
 * output; 2 means a bad command line, a bad configuration, or a failure to start or listen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace RALMENEX.Master
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string configFile = null;
            string bind = null;
            // Nullable, so an option left off the command line leaves the loaded configuration
            // value untouched.
            int? port = null;
            int? lease = null;
            string logPath = null;
            bool? relay = null;
            int? relayPort = null;
            int? relaySessions = null;
            int? relayPerSource = null;
            int? relayRate = null;
            int? relayBuffer = null;
            int? relayIdle = null;
            int? relayLifetime = null;
            int? relayGuests = null;
            int? relaySessionsPerSource = null;
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--config": configFile = Next(args, ref i); break;
                        case "--bind": bind = Next(args, ref i); break;
                        // int.Parse throws on a value that is not a number, and Next throws on a
                        // missing one; the catch below turns either into exit code 2.
                        case "--port": port = int.Parse(Next(args, ref i), CultureInfo.InvariantCulture); break;
                        case "--lease-seconds": lease = int.Parse(Next(args, ref i), CultureInfo.InvariantCulture); break;
                        case "--log": logPath = Next(args, ref i); break;
                        case "--relay": relay = true; break;
                        // Giving a relay port also turns the relay on, as --relay would.
                        case "--relay-port": relayPort = int.Parse(Next(args, ref i), CultureInfo.InvariantCulture); relay = true; break;
                        case "--relay-sessions": relaySessions = int.Parse(Next(args, ref i), CultureInfo.InvariantCulture); break;
                        case "--relay-per-source": relayPerSource = int.Parse(Next(args, ref i), CultureInfo.InvariantCulture); break;
                        case "--relay-rate": relayRate = int.Parse(Next(args, ref i), CultureInfo.InvariantCulture); break;
                        case "--relay-buffer": relayBuffer = int.Parse(Next(args, ref i), CultureInfo.InvariantCulture); break;
                        case "--relay-idle-seconds": relayIdle = int.Parse(Next(args, ref i), CultureInfo.InvariantCulture); break;
                        case "--relay-lifetime-seconds": relayLifetime = int.Parse(Next(args, ref i), CultureInfo.InvariantCulture); break;
                        case "--relay-guests-per-session": relayGuests = int.Parse(Next(args, ref i), CultureInfo.InvariantCulture); break;
                        case "--relay-sessions-per-source": relaySessionsPerSource = int.Parse(Next(args, ref i), CultureInfo.InvariantCulture); break;
                        // These return before any configuration is read, so they work even when no
                        // config file is usable.
                        case "--version": Console.WriteLine("DRARIMEX.DOOM 2D master v2.3.0"); return 0;
                        case "--help": case "-h": Usage(); return 0;
                        // Any unrecognised argument, a stray value included, prints the usage text
                        // and exits with 2.
                        default: Console.Error.WriteLine("Unknown option: " + args[i]); Usage(); return 2;
                    }
                }
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("Bad command line: " + exception.Message);
                return 2;
            }

            var warnings = new List<string>();
            MasterConfig config;
            // configFile stays null when --config was absent; problems Load collects in warnings
            // are logged later, once the log exists, while an exception ends the program.
            try { config = MasterConfig.Load(configFile, warnings); }
            catch (Exception exception)
            {
                Console.Error.WriteLine("Configuration error: " + exception.Message);
                return 2;
            }
            if (bind != null) config.Bind = bind;
            if (port != null)
            {
                // Port and lease are checked inline; the relay options below go through Check,
                // which throws, so the one catch reports the first bad value.
                if (port.Value < 1 || port.Value > 65535) { Console.Error.WriteLine("--port must be 1..65535"); return 2; }
                config.Port = port.Value;
            }
            if (lease != null)
            {
                if (lease.Value < 3 || lease.Value > 300) { Console.Error.WriteLine("--lease-seconds must be 3..300"); return 2; }
                config.LeaseSeconds = lease.Value;
            }
            if (logPath != null) config.LogPath = logPath;
            try
            {
                // relay is non-null after --relay or --relay-port; the command line can only turn
                // the relay on, never off.
                if (relay != null) config.RelayEnabled = true;
                if (relayPort != null) { config.RelayPort = Check(relayPort, 1, 65535, "--relay-port"); config.RelayEnabled = true; }
                if (relaySessions != null) config.RelaySessions = Check(relaySessions, 1, 64, "--relay-sessions");
                if (relayPerSource != null) config.RelayPerSource = Check(relayPerSource, 1, 16, "--relay-per-source");
                if (relayRate != null) config.RelayRate = Check(relayRate, 4096, 1048576, "--relay-rate");
                if (relayBuffer != null) config.RelayBuffer = Check(relayBuffer, 512, 65536, "--relay-buffer");
                if (relayIdle != null) config.RelayIdleSeconds = Check(relayIdle, 10, 3600, "--relay-idle-seconds");
                if (relayLifetime != null) config.RelayLifetimeSeconds = Check(relayLifetime, 60, 86400, "--relay-lifetime-seconds");
                if (relayGuests != null) config.RelayGuestsPerSession = Check(relayGuests, 1, 16, "--relay-guests-per-session");
                if (relaySessionsPerSource != null) config.RelaySessionsPerSource = Check(relaySessionsPerSource, 1, 16, "--relay-sessions-per-source");
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception.Message);
                return 2;
            }
            // When neither the file nor the command line names a log, it goes into the portable
            // data directory.
            if (config.LogPath == null)
                config.LogPath = Path.Combine(RALMENEX.Shared.PortablePaths.GetDataDirectory(), "ralmenex-master.log");

            // The log is disposed on every exit from this block, including the early returns when
            // the server cannot start.
            using (var log = new MasterLog(config.LogPath))
            {
                log.EventsEnabled = config.LogEvents;
                // Warnings from loading the configuration are written only now, because the log
                // did not exist before.
                foreach (string warning in warnings) log.Warn(warning);
                MasterServer server;
                try { server = new MasterServer(config, log); }
                catch (Exception exception) { log.Warn("cannot start: " + exception.Message); return 2; }
                bool stop = false;
                // Setting e.Cancel keeps the process alive after Ctrl+C, so the loop below can
                // stop the server and log in order; stop is polled every 200 ms.
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop = true; };
                try { server.Run(); }
                catch (Exception exception) { log.Warn("cannot listen: " + exception.Message); return 2; }
                while (!stop) Thread.Sleep(200);
                // Stop closes the relay and the listener; the accept and maintenance threads are
                // background threads and do not hold the process open.
                server.Stop();
                log.Info("stopped");
            }
            return 0;
        }

        private static int Check(int? value, int min, int max, string name)
        {
            // Bounds are inclusive: --relay-sessions 64 passes and 65 throws. Callers only pass
            // options that were set, so value.Value never sees null.
            if (value.Value < min || value.Value > max)
                throw new Exception(name + " must be " + min + ".." + max);
            return value.Value;
        }

        private static string Next(string[] args, ref int index)
        {
            index++;
            // Reports the option that lacked a value, e.g. a trailing --port with nothing after
            // it.
            if (index >= args.Length) throw new Exception("missing value for " + args[index - 1]);
            return args[index];
        }

        private static void Usage()
        {
            // These lines only print text; the defaults they name are not read from here.
            Console.WriteLine("DRARIMEX.DOOM 2D master server 2.3.0");
            Console.WriteLine();
            Console.WriteLine("Usage: ralmenex-master [options]");
            Console.WriteLine();
            Console.WriteLine("  --config <file>        read bind/port/lease/relay/banlist/allowlist from a file");
            Console.WriteLine("  --bind <ipv4>          listen address (default 127.0.0.1)");
            Console.WriteLine("  --port <1..65535>      listen port (default 25145)");
            Console.WriteLine("  --lease-seconds <3..300>  listing lifetime (default 60)");
            Console.WriteLine("  --log <file>           log file (default user/ralmenex-master.log)");
            Console.WriteLine("  --relay                accept relay attach (host without a port forward)");
            Console.WriteLine("  --relay-port <1..65535>  relay listener (default: control port + 1)");
            Console.WriteLine("  --relay-sessions <1..64>  concurrent relay pairs (default 8)");
            Console.WriteLine("  --relay-per-source <1..16>  waiting hosts per source address (default 4)");
            Console.WriteLine("  --relay-rate <4096..1048576>  bytes per second per direction (default 65536)");
            Console.WriteLine("  --relay-buffer <512..65536>  relay copy buffer (default 4096)");
            Console.WriteLine("  --relay-idle-seconds <10..3600>  silence before a relay closes (default 120)");
            Console.WriteLine("  --relay-lifetime-seconds <60..86400>  hard relay cap (default 21600)");
            Console.WriteLine("  --relay-guests-per-session <1..16>  guest tunnels per session (default 3)");
            Console.WriteLine("  --relay-sessions-per-source <1..16>  relayed sessions per address (default 2)");
            Console.WriteLine("  --version              print the version");
            Console.WriteLine("  --help                 print this text");
        }
    }
}
