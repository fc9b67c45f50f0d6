/*
 * Publishes the app's timing measurements as EventSource events, turning each completed
 * ProfileEvent into a measure, database, mark or UI-thread event. The single Instance is both the
 * event provider and an ITimingTracker. Begin and Complete check whether the keyword and level are
 * enabled before writing, so a category with no listener writes nothing. When a listener changes
 * its subscription, OnEventCommand asks Profiler to recompute whether tracking is on.
 */
using System;
using System.Diagnostics.Tracing;

namespace Recipes;

/// <summary>
/// EventSource экспортируется в ETW как провайдер <c>Paprika-Perf</c>.
/// </summary>
[EventSource(Name = "Paprika-Perf")]
internal sealed class PerfEventSource : EventSource, ITimingTracker
{
    /// <summary>
    /// The constructor is private, so this is the only instance of the provider.
    /// </summary>
    public static readonly PerfEventSource Instance = new();

    private PerfEventSource()
    {
    }

    // ====================================================================
    // События (WriteEvent). Индекс = event id; Keywords фильтруют категории.
    // ====================================================================

    [Event(1, Level = EventLevel.Informational, Keywords = Keywords.Measure)]
    public void MeasureStart(string name, string detail) => WriteEvent(1, name, detail);

    /// <summary>
    /// The id in each Event attribute must equal the id passed to WriteEvent, and the arguments are
    /// written in the order the parameters are declared.
    /// </summary>
    [Event(2, Level = EventLevel.Informational, Keywords = Keywords.Measure)]
    public void MeasureStop(string name, string detail, double durationMs) =>
        WriteEvent(2, name, detail, durationMs);

    [Event(3, Level = EventLevel.Informational, Keywords = Keywords.Database)]
    public void DatabaseQuery(string name, string sql, double durationMs) =>
        WriteEvent(3, name, sql, durationMs);

    [Event(4, Level = EventLevel.Informational, Keywords = Keywords.Mark)]
    public void Mark(string name, string detail, double sinceStartMs) =>
        WriteEvent(4, name, detail, sinceStartMs);

    [Event(5, Level = EventLevel.Warning, Keywords = Keywords.UiThread)]
    public void UiThreadBlocked(double durationMs) => WriteEvent(5, durationMs);

    protected override void OnEventCommand(EventCommandEventArgs command)
    {
        Profiler.UpdateEnabled();
    }

    /// <summary>
    /// True when any listener has enabled this source at any level or keyword.
    /// </summary>
    bool ITimingTracker.IsEnabled => IsEnabled();

    [NonEvent]
    void ITimingTracker.Begin(string eventName, string detail, long beginTimestamp)
    {
        // Database events get no start event; they are reported once, as DatabaseQuery, when they
        // complete.
        if (IsDatabaseEvent(eventName))
        {
            return;
        }
        if (IsEnabled(EventLevel.Informational, Keywords.Measure))
        {
            // A null detail is written as an empty string, so the event always carries a string.
            MeasureStart(eventName, detail ?? "");
        }
    }

    [NonEvent]
    void ITimingTracker.Complete(in ProfileEvent evt)
    {
        // The kind selects the event: Debug means a finished measurement, Info a mark and Error a
        // blocked UI thread. Any other kind writes nothing.
        switch (evt.Kind)
        {
            case LogLevel.Debug:
                if (IsDatabaseEvent(evt.Name))
                {
                    if (IsEnabled(EventLevel.Informational, Keywords.Database))
                    {
                        DatabaseQuery(evt.Name, evt.Detail ?? "", evt.DurationMs);
                    }
                }
                else if (IsEnabled(EventLevel.Informational, Keywords.Measure))
                {
                    MeasureStop(evt.Name, evt.Detail ?? "", evt.DurationMs);
                }
                break;
            case LogLevel.Info:
                if (IsEnabled(EventLevel.Informational, Keywords.Mark))
                {
                    // Marks report the offset from the start, not a duration.
                    Mark(evt.Name, evt.Detail ?? "", evt.StartMs);
                }
                break;
            case LogLevel.Error:
                if (IsEnabled(EventLevel.Warning, Keywords.UiThread))
                {
                    UiThreadBlocked(evt.DurationMs);
                }
                break;
        }
    }

    /// <summary>
    /// Uses an ordinal prefix test on the name, and a null name is never a database event.
    /// </summary>
    [NonEvent]
    private static bool IsDatabaseEvent(string name) => name != null && name.StartsWith(ResourceStrings.Lookup(120430), StringComparison.Ordinal);

    /// <summary>
    /// These are distinct bit flags, so a listener can enable any combination; for example, 3
    /// enables Measure and Database.
    /// </summary>
    public static class Keywords
    {
        public const EventKeywords Measure = (EventKeywords)1L;
        public const EventKeywords Database = (EventKeywords)2L;
        public const EventKeywords UiThread = (EventKeywords)4L;
        public const EventKeywords Mark = (EventKeywords)8L;
    }
}
