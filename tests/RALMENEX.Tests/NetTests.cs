/*
 * Starts the game as separate processes to check networked play: a host and guest connecting
 * directly over a free local port, and a guest joining through the master's relay with the session
 * id the host prints. Each Window collects both output streams into one buffer. The tests poll
 * that buffer with regex patterns, in the order the game prints them.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace RALMENEX.Tests
{
    // Two game windows in lock-step on 127.0.0.1, directly and through the master's relay.
    public class NetTests
    {
        /// <summary>
        /// Owns one game process; disposing kills it, so a failing assertion leaves no game
        /// running.
        /// </summary>
        sealed class Window : IDisposable
        {
            readonly Process process;
            readonly StringBuilder output = new StringBuilder();

            public Window(string arguments)
            {
                process = GameTests.Start("ralmenex.exe", "-nosound " + arguments);
                // Both handlers run on other threads, so appending and reading lock the same
                // builder.
                DataReceivedEventHandler take = (sender, e) => { lock (output) output.AppendLine(e.Data); };
                process.OutputDataReceived += take;
                process.ErrorDataReceived += take;
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            public string Output { get { lock (output) return output.ToString(); } }

            public bool HasExited { get { return process.HasExited; } }

            public string WaitFor(string pattern)
            {
                // Polls 300 times at 100 ms, about 30 seconds, before failing with the whole
                // output.
                for (int i = 0; i < 300; i++)
                {
                    Match match = Regex.Match(Output, pattern);
                    // Returns the first capture group if the pattern has one, else the whole
                    // match; "session id ([0-9a-f]{32})" yields just the 32 hex digits.
                    if (match.Success) return match.Groups[match.Groups.Count > 1 ? 1 : 0].Value;
                    Thread.Sleep(100);
                }
                throw new Exception("no '" + pattern + "' in:\n" + Output);
            }

            public void Dispose()
            {
                // Kill throws if the process has already exited; that is ignored.
                try { process.Kill(); } catch { }
            }
        }

        [Fact]
        public void HostAndGuestPlayTheHostsMapInStepUntilOneLeaves()
        {
            int port = MasterTests.FreePort();
            using (var host = new Window("-net host -port " + port + " -map 2"))
            {
                host.WaitFor("waiting for the other player");
                using (var refused = new Window("-net join -address 127.0.0.1 -port " + port + " -password wrong"))
                    refused.WaitFor("net: .*(password|пароль)");
                using (var guest = new Window("-net join -address 127.0.0.1 -port " + port))
                {
                    guest.WaitFor("connected as player 2");
                    host.WaitFor("connected as player 1");
                    // Keeps both players running eight seconds, so any DESYNC line can appear in
                    // either output.
                    Thread.Sleep(8000);
                    Assert.DoesNotContain("DESYNC", host.Output + guest.Output);
                }
                // The guest is gone; the host plays on alone.
                Thread.Sleep(2000);
                Assert.False(host.HasExited);
            }
        }

        [Fact]
        public void GuestJoinsThroughTheRelayWithTheSessionIdTheHostPrints()
        {
            using (var master = new MasterTests.Master("--relay"))
            using (var host = new Window("-net host -relay -master 127.0.0.1:" + master.Port))
            {
                string id = host.WaitFor("session id ([0-9a-f]{32})");
                host.WaitFor("waiting for the other player through the relay");
                using (var guest = new Window("-net join -master 127.0.0.1:" + master.Port + " -relay-session " + id))
                {
                    guest.WaitFor("relay channel open");
                    guest.WaitFor("connected as player 2");
                }
            }
        }
    }
}
