/*
 * Writes timestamped log lines to monitor.log, to the console when run interactively, and, for
 * errors, to the Windows Application event log, with one lock serializing all writes.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace PowerEdgeMonitor
{
    internal static class Log
    {
        static readonly object Sync = new object();
        internal static bool EventLogEnabled = true;

        public static void Write(string message, bool error = false)
        {
            // The timestamp uses local time, not UTC.
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + (error ? "ERROR " : "INFO ") + message;
            lock (Sync)
            {
                try
                {
                    // A failure to write the file is ignored, so logging does not stop the caller.
                    Directory.CreateDirectory(Settings.DirectoryPath);
                    File.AppendAllText(Path.Combine(Settings.DirectoryPath, "monitor.log"), line + Environment.NewLine);
                }
                catch { }
                if (Environment.UserInteractive) Console.WriteLine(line);
                if (error && EventLogEnabled)
                {
                    // Event log failures are also ignored; EventLogEnabled can switch these
                    // entries off.
                    try { EventLog.WriteEntry("Application", "PowerEdgeMonitor: " + message, EventLogEntryType.Error); }
                    catch { }
                }
            }
        }
    }
}
