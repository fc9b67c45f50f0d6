/*
 * Maps several enums to display strings and, for TimerAction, to a fixed serialized form that can
 * be parsed back. Each GetTitle switch returns a text from Strings or ResourceStrings. It returns
 * null for any value it does not list, so callers must handle null. The AllValues lists give each
 * type's members in a fixed order for iteration. For TimerState, FormatLabel builds a label from
 * BaseLabel, a looked-up string and the scope's label from NutritionLabelExtensions, except for
 * Cancelled, which gets a whole text of its own.
 */
using System.Collections.Generic;

namespace Recipes
{
    public static class ThumbnailExtensions
    {
        /// <summary>
        /// Off and On map to the two thumbnail strings; any other value, such as an integer cast
        /// outside the enum, gives null.
        /// </summary>
        public static string GetTitle(this SyncMode enumVal)
        {
            switch (enumVal)
            {
                case SyncMode.Off:
                    return Strings.ThumbnailLeft;
                case SyncMode.On:
                    return Strings.ThumbnailRight;
                default:
                    return null;
            }
        }
        /// <summary>
        /// Lists the members in the same order as the switch. A new SyncMode member must be added
        /// here as well as in GetTitle, or code that iterates this list will not see it.
        /// </summary>
        public static List<SyncMode> AllValues = new List<SyncMode> () {SyncMode.Off, SyncMode.On};
    }

    public static class StatusExtensions
    {
        /// <summary>
        /// Same pattern as SyncMode: two known values map to label texts, and anything else gives
        /// null.
        /// </summary>
        public static string GetTitle(this ToggleOption enumVal)
        {
            switch (enumVal)
            {
                case ToggleOption.Off:
                    return Strings.ThumbnailTopLabelText;
                case ToggleOption.On:
                    return Strings.ThumbnailBottomLabelText;
                default:
                    return null;

            }
        }

        public static List<ToggleOption> AllValues = new List<ToggleOption>() { ToggleOption.Off,ToggleOption.On };
    }

    public static class ExportFormatExtensions
    {
        /// <summary>
        /// Joins three localized column names with a comma and a space. The result depends on the
        /// current localization and cannot be passed to ParseExportFormat, which only accepts
        /// GetName's spellings.
        /// </summary>
        public static string GetTitle(this TimerAction enumVal)
        {
            switch (enumVal)
            {
                case TimerAction.Start:
                    return $"{Strings.Name}, {Strings.Rating}, {Strings.Categories}";
                case TimerAction.Pause:
                    return $"{Strings.Name}, {Strings.Rating}, {Strings.Source}";
                case TimerAction.Stop:
                    return $"{Strings.Name}, {Strings.Categories}, {Strings.Source}";
                default:
                    return null;

            }
        }
        /// <summary>
        /// Fixed, culture-independent spellings with no spaces, exactly the three strings
        /// ParseExportFormat matches. An undefined value falls back to Start's text, so GetName
        /// followed by ParseExportFormat always yields a defined member. For example,
        /// (TimerAction)9 gives "Name,Rating,Categories", which parses to Start.
        /// </summary>
        public static string GetName(this TimerAction enumVal)
        {
            switch (enumVal)
            {
                case TimerAction.Start:
                    return "Name,Rating,Categories";
                case TimerAction.Pause:
                    return "Name,Rating,Source";
                case TimerAction.Stop:
                    return "Name,Categories,Source";
                default:
                    return "Name,Rating,Categories";

            }
        }
        /// <summary>
        /// Accepts only the three exact, case-sensitive spellings GetName writes. Anything else,
        /// including null or empty, yields Start, so parsing never throws.
        /// </summary>
        public static TimerAction ParseExportFormat(string value)
        {
            if (value == "Name,Rating,Categories")
            {
                return TimerAction.Start;
            }
            if (value == "Name,Rating,Source")
            {
                return TimerAction.Pause;
            }
            if (value == "Name,Categories,Source")
            {
                return TimerAction.Stop;
            }
            return TimerAction.Start;
        }
    }
    public static class ImageSizeExtensions
    {
        /// <summary>
        /// Three known values map to label texts; undefined values give null.
        /// </summary>
        public static string GetTitle(this ReminderMode enumVal)
        {
            switch (enumVal)
            {
                case ReminderMode.None:
                    return Strings.ThumbnailCenterLabelText;
                case ReminderMode.Daily:
                    return Strings.ThumbnailEdgeText;
                case ReminderMode.Weekly:
                    return Strings.ThumbnailCornerText;
                default:
                    return null;

            }
        }

        public static List<ReminderMode> AllValues = new List<ReminderMode>() { ReminderMode.None, ReminderMode.Daily, ReminderMode.Weekly };
    }
    public static class MeasureExtensions
    {
        /// <summary>
        /// Idle and Running read from Strings, and the other three use numeric resource lookups;
        /// undefined values give null.
        /// </summary>
        public static string GetTitle(this TimerState enumVal)
        {
            switch (enumVal)
            {
                case TimerState.Idle:
                    return Strings.ThumbnailGapText;
                case TimerState.Running:
                    return Strings.ThumbnailOffsetText;
                case TimerState.Paused:
                    return ResourceStrings.Lookup(64530);
                case TimerState.Finished:
                    return ResourceStrings.Lookup(64529);
                case TimerState.Cancelled:
                    return ResourceStrings.Lookup(8157);
                default:
                    return null;
            }
        }
        /// <summary>
        /// Cancelled ignores BaseLabel and returns one of two whole strings, chosen by whether
        /// scope is Favorites. Every other state, including undefined values, yields BaseLabel,
        /// then a looked-up string, then the scope's label. A null BaseLabel concatenates as empty,
        /// so that branch never returns null.
        /// </summary>
        public static string FormatLabel(this TimerState enumVal, SearchScope scope)
        {
            bool isFavorites = scope == SearchScope.Favorites;
            if (enumVal == TimerState.Cancelled)
            {
                if (!isFavorites)
                {
                    return ResourceStrings.Lookup(8145);
                }
                return ResourceStrings.Lookup(11161);
            }
            return BaseLabel(enumVal) + ResourceStrings.Lookup(11149) + NutritionLabelExtensions.GetLabel(scope);
        }
        /// <summary>
        /// FormatLabel calls this directly as a static method. Its Cancelled case is only reached
        /// by outside callers, since FormatLabel handles Cancelled before calling it.
        /// </summary>
        public static string BaseLabel(this TimerState enumVal)
        {
            switch (enumVal)
            {
                case TimerState.Idle:
                    return ResourceStrings.Lookup(11136);
                case TimerState.Running:
                    return ResourceStrings.Lookup(18791);
                case TimerState.Paused:
                    return ResourceStrings.Lookup(18919);
                case TimerState.Finished:
                    return ResourceStrings.Lookup(18914);
                case TimerState.Cancelled:
                    return ResourceStrings.Lookup(18913);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Every member the switches handle, in declaration order.
        /// </summary>
        public static List<TimerState> AllValues = new List<TimerState>() { TimerState.Idle, TimerState.Running, TimerState.Paused,TimerState.Finished,TimerState.Cancelled };
    }
}
