using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Recipes
{
    /// <summary>
    /// Timing of spans and marks. Events go to the perf log file given with --perf-log and to the
    /// added sinks (such as <see cref="PerfEventSource"/>); with neither active nothing is measured.
    /// </summary>
    internal static class Profiler
    {
        private static readonly object sync = new object();
        private static readonly List<ITimingTracker> sinks = new List<ITimingTracker>();
        private static StreamWriter log;
        private static long startTimestamp = Stopwatch.GetTimestamp();
        private static int mainThreadId;
        private static double thresholdMs = -1d;
        private static bool enabled;

        /// <summary>Raised when <see cref="IsEnabled2"/> changes; may be raised off the UI thread.</summary>
        public static event Action EnabledChanged;

        public static bool IsEnabled2 => enabled;

        /// <summary>
        /// Starts timing: opens the perf log at <paramref name="logPath"/> (none when null), records
        /// the main thread and the shortest span written (negative: all spans).
        /// </summary>
        public static void Start(string logPath, int threadId, double minimumDurationMs)
        {
            lock (sync)
            {
                startTimestamp = Stopwatch.GetTimestamp();
                mainThreadId = threadId;
                thresholdMs = minimumDurationMs;
                if (logPath != null && log == null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logPath)));
                    log = new StreamWriter(new FileStream(logPath, FileMode.Create, FileAccess.Write, FileShare.Read)) { AutoFlush = true };
                    log.WriteLine("start_ms\tduration_ms\tkind\tname\tdetail\tthread");
                }
            }
            UpdateEnabled();
        }

        public static void AddSink(ITimingTracker sink)
        {
            lock (sync)
                sinks.Add(sink);
            UpdateEnabled();
        }

        public static void Stop()
        {
            lock (sync)
            {
                log?.Dispose();
                log = null;
            }
            UpdateEnabled();
        }

        /// <summary>Recomputes whether anything listens and raises EnabledChanged on a change.</summary>
        public static void UpdateEnabled()
        {
            bool now;
            lock (sync)
            {
                now = log != null;
                foreach (var sink in sinks)
                    now |= sink.IsEnabled;
            }
            if (now == enabled)
                return;
            enabled = now;
            EnabledChanged?.Invoke();
        }

        public static long GetTimestamp() => Stopwatch.GetTimestamp();

        /// <summary>Starts a timed span, ended by disposing the returned scope.</summary>
        public static ProfileScope Begin2(string name, string detail)
        {
            if (!enabled)
                return default;
            long now = Stopwatch.GetTimestamp();
            foreach (var sink in Sinks())
                sink.Begin(name, detail, now);
            return new ProfileScope(name, detail, now);
        }

        /// <summary>Ends a span that began at <paramref name="beginTimestamp"/> (from GetTimestamp).</summary>
        public static void Finish(string name, string detail, long beginTimestamp)
        {
            if (!enabled)
                return;
            long now = Stopwatch.GetTimestamp();
            Report(new ProfileEvent(LogLevel.Debug, name, detail, ToMs(beginTimestamp - startTimestamp), ToMs(now - beginTimestamp)));
        }

        /// <summary>Records a point in time, measured from the start.</summary>
        public static void Mark(string name, string detail)
        {
            if (!enabled)
                return;
            Report(new ProfileEvent(LogLevel.Info, name, detail, ToMs(Stopwatch.GetTimestamp() - startTimestamp), 0d));
        }

        /// <summary>Records a time the UI thread was blocked.</summary>
        public static void ReportDuration(double durationMs)
        {
            if (!enabled)
                return;
            Report(new ProfileEvent(LogLevel.Error, "UI thread blocked", null, ToMs(Stopwatch.GetTimestamp() - startTimestamp) - durationMs, durationMs));
        }

        private static void Report(in ProfileEvent evt)
        {
            if (evt.Kind == LogLevel.Debug && evt.DurationMs < thresholdMs)
                return;
            foreach (var sink in Sinks())
                sink.Complete(in evt);
            lock (sync)
            {
                int thread = Environment.CurrentManagedThreadId;
                log?.WriteLine(string.Join("\t",
                    evt.StartMs.ToString("F1", CultureInfo.InvariantCulture),
                    evt.DurationMs.ToString("F1", CultureInfo.InvariantCulture),
                    evt.Kind, evt.Name, evt.Detail,
                    thread == mainThreadId ? "main" : thread.ToString(CultureInfo.InvariantCulture)));
            }
        }

        private static ITimingTracker[] Sinks()
        {
            lock (sync)
                return sinks.FindAll(s => s.IsEnabled).ToArray();
        }

        private static double ToMs(long ticks) => ticks * 1000d / Stopwatch.Frequency;
    }

    /// <summary>A finished span, mark or UI-thread block; <see cref="Kind"/> tells which.</summary>
    internal readonly struct ProfileEvent
    {
        public ProfileEvent(LogLevel kind, string name, string detail, double startMs, double durationMs)
        {
            Kind = kind;
            Name = name;
            Detail = detail;
            StartMs = startMs;
            DurationMs = durationMs;
        }

        public LogLevel Kind { get; }
        public string Name { get; }
        public string Detail { get; }
        public double StartMs { get; }
        public double DurationMs { get; }
    }
}
