using System;
using System.Diagnostics;
using System.IO;

namespace Recipes
{
    /// <summary>
    /// Application log: lines at or above <see cref="MinimumLevel"/> go to the debug output and,
    /// once <see cref="Initialize"/> has run, to the log file in <see cref="AppPaths.LogDirectory"/>.
    /// </summary>
    public static class TraceLog
    {
        private const string FileName = "log.txt";
        private const long MaxFileSize = 4L * 1024 * 1024;
        private static readonly object sync = new object();
        private static StreamWriter writer;

        /// <summary>Lowest level written; set with --log-level for one run.</summary>
        public static TraceLevel MinimumLevel { get; set; } = TraceLevel.Info;

        /// <summary>
        /// Reads a --log-level value: off, error, warning (warn), info, verbose (debug); case is ignored.
        /// </summary>
        public static bool TryParseLevel(string text, out TraceLevel level)
        {
            switch (text?.Trim().ToLowerInvariant())
            {
                case "off": case "none": level = TraceLevel.Off; return true;
                case "error": level = TraceLevel.Error; return true;
                case "warning": case "warn": level = TraceLevel.Warning; return true;
                case "info": level = TraceLevel.Info; return true;
                case "verbose": case "debug": level = TraceLevel.Verbose; return true;
                default: level = MinimumLevel; return false;
            }
        }

        /// <summary>Opens the log file; a file past its size limit is started afresh.</summary>
        public static void Initialize()
        {
            lock (sync)
            {
                if (writer != null)
                    return;
                try
                {
                    Directory.CreateDirectory(AppPaths.LogDirectory);
                    string path = Path.Combine(AppPaths.LogDirectory, FileName);
                    bool append = !File.Exists(path) || new FileInfo(path).Length < MaxFileSize;
                    writer = new StreamWriter(new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                }
                catch (IOException ex)
                {
                    Debug.WriteLine("Log file unavailable: " + ex.Message);
                }
                catch (UnauthorizedAccessException ex)
                {
                    Debug.WriteLine("Log file unavailable: " + ex.Message);
                }
            }
        }

        public static void LogInfo(string message) => Write(TraceLevel.Info, message, null);

        public static void LogWarning(string message) => Write(TraceLevel.Warning, message, null);

        public static void LogError(string message) => Write(TraceLevel.Error, message, null);

        public static void LogError(string message, Exception exception) => Write(TraceLevel.Error, message, exception);

        private static void Write(TraceLevel level, string message, Exception exception)
        {
            if (level > MinimumLevel || MinimumLevel == TraceLevel.Off)
                return;
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
            if (exception != null)
                line += Environment.NewLine + exception;
            Debug.WriteLine(line);
            lock (sync)
            {
                writer?.WriteLine(line);
            }
        }
    }
}
