/*
 * Each message gets the local time and the arena set by InitializeLogger, goes to the trace, and
 * is then appended to the log file under a lock. Until InitializeLogger runs, the arena is empty.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace TorveTix.Helpers
{
    /// <summary>
    /// Writes the launcher's log: one file, TorveTix.log in the data folder, each line with the time
    /// and the arena.
    /// </summary>
    public static class Logging
    {
        private static readonly object fileLock = new object();
        private static string arena = "";

        public static void InitializeLogger(string arenaName)
        {
            arena = arenaName ?? "";
            Log("Logger started");
        }

        public static void Log(string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + arena + "] " + message;
            Trace.WriteLine(line);
            try
            {
                // Stops lines from different threads being appended at the same time. It covers
                // only writes made by this class.
                lock (fileLock)
                {
                    Directory.CreateDirectory(GlobalValues.PhenomenaDataPath);
                    File.AppendAllText(Path.Combine(GlobalValues.PhenomenaDataPath, "TorveTix.log"), line + Environment.NewLine);
                }
            }
            catch (Exception e)
            {
                // A failed write is traced and swallowed, so callers never see an exception from
                // the file.
                Trace.WriteLine("Logging : Exception : " + e.Message);
            }
        }

        public static void LogBubbleException(string message)
        {
            Log("Server error: " + message);
        }

        public static void LogException<T>(T exception, bool isFatal)
        {
            // The exception is added through ToString, which for an Exception includes its type,
            // message and stack trace.
            Log((isFatal ? "Fatal: " : "Error: ") + exception);
        }
    }
}
