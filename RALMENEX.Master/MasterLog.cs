/*
 * Writes timestamped lines to the console and, when a path was given and could be opened, appends
 * the same lines to a UTF-8 file. Every line goes through Write, which stamps UTC time and the
 * level, then prints under one lock so lines from concurrent callers never interleave. Event lines
 * can be switched off through EventsEnabled, while Info and Warn always print.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace RALMENEX.Master
{
    // Console plus an optional log file. One line per event.
    internal sealed class MasterLog : IDisposable
    {
        private readonly object sync = new object();
        private readonly StreamWriter writer;
        private bool eventsEnabled = true;

        public bool EventsEnabled { get { return eventsEnabled; } set { eventsEnabled = value; } }

        public MasterLog(string path)
        {
            // A null path leaves writer null, so Write only prints to the console.
            if (path == null) return;
            try
            {
                string directory = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory)) Directory.CreateDirectory(directory);
                // Append mode keeps the lines of earlier runs, FileShare.Read lets other tools
                // read the file while it is open, and AutoFlush sends each line on as soon as it
                // is written.
                writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read), Encoding.UTF8);
                writer.AutoFlush = true;
            }
            catch (Exception exception)
            {
                // When opening fails, construction still succeeds and the log falls back to the
                // console alone.
                Console.Error.WriteLine("Cannot open log '" + path + "': " + exception.Message);
            }
        }

        public void Info(string message) { Write("info", message); }
        public void Event(string message) { if (eventsEnabled) Write("event", message); }
        public void Warn(string message) { Write("warn", message); }

        private void Write(string level, string message)
        {
            string line = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
                + " " + level + " " + message;
            lock (sync)
            {
                Console.WriteLine(line);
                if (writer != null)
                {
                    // A failed file write is swallowed, so logging never throws into the caller.
                    try { writer.WriteLine(line); } catch { }
                }
            }
        }

        public void Dispose()
        {
            if (writer != null) { try { writer.Dispose(); } catch { } }
        }
    }
}
