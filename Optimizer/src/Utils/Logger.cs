/*
 * Appends timestamped lines to one log file per process under the roaming application-data folder.
 * The file name is fixed from the clock when the type first initializes, in the form
 * log_yyyyMMdd_HHmmss.txt. All three entry points create the folder if needed, write under one
 * shared lock, and swallow every exception, so logging never throws into callers.
 */
using System;
using System.IO;

namespace Optimizer.Utils
{
    public static class Logger
    {
        private static readonly string LogDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Optimizer", "logs");
        private static readonly string LogFile = Path.Combine(LogDir, $"log_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
        private static readonly object _lock = new object();

        /// <summary>
        /// Log a detailed entry with context information
        /// </summary>
        public static void LogEntry(string action, string detail, TimeSpan? duration = null, string level = "INFO")
        {
            try
            {
                if (!Directory.Exists(LogDir))
                    Directory.CreateDirectory(LogDir);

                // When a duration is given, it is appended in seconds with two decimals, formatted
                // in the current culture: 1.5 seconds becomes " | Duration: 1.50s" with a dot
                // decimal separator.
                string entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {action} - {detail}{(duration.HasValue ? $" | Duration: {duration.Value.TotalSeconds:F2}s" : "")}";

                lock (_lock)
                {
                    File.AppendAllText(LogFile, entry + Environment.NewLine);
                }
            }
            catch { }
        }

        public static void Log(Exception ex)
        {
            try
            {
                if (!Directory.Exists(LogDir))
                    Directory.CreateDirectory(LogDir);

                // A null exception is logged as the word null; otherwise ToString writes the type,
                // message and stack trace.
                string entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [ERROR] {ex?.ToString() ?? "null"}";
                lock (_lock)
                {
                    File.AppendAllText(LogFile, entry + Environment.NewLine);
                }
            }
            catch { }
        }

        public static void Log(string message)
        {
            try
            {
                if (!Directory.Exists(LogDir))
                    Directory.CreateDirectory(LogDir);

                string entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [INFO] {message}";
                lock (_lock)
                {
                    File.AppendAllText(LogFile, entry + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
