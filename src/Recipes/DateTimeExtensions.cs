/*
 * Date arithmetic and formatting helpers on DateTime. Week boundaries come from StartOfWeek, which
 * rolls a date back to DateHelper.FirstDayOfWeek; IsSameWeek, EndOfWeek, GetWeekDays and
 * GetWeekRangeText all build on it, and StartOfCalendarMonth applies the same offset to a month's
 * first day. The Format methods pass format strings fetched from ResourceStrings to
 * DateTime.ToString, so their output follows the current culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Recipes;

/// <summary>
///     extension methods on DateTime
/// </summary>
public static class DateTimeExtensions
{
    /// <summary>
    ///     是否是同一天
    /// </summary>
    public static bool IsSameDay(this DateTime date, DateTime other)
    {
        // Compares calendar fields only, so time of day and Kind play no part; 1 Mar 08:00 and 1
        // Mar 23:30 match.
        return date.Year == other.Year && date.Month == other.Month && date.Day == other.Day;
    }

    /// <summary>
    ///     this week same ?
    /// </summary>
    public static bool IsSameWeek(this DateTime date, DateTime other)
    {
        // Two dates share a week when both roll back to the same week start; this relies on
        // StartOfWeek truncating the time, or differing times would never compare equal.
        return date.StartOfWeek() == other.StartOfWeek();
    }

    /// <summary>
    ///     同一月份
    /// </summary>
    public static bool IsSameMonth(this DateTime date, DateTime other)
    {
        return date.Year == other.Year && date.Month == other.Month;
    }

    /// <summary>
    ///     strip time
    /// </summary>
    public static DateTime TruncateToDate(this DateTime date)
    {
        // Builds a new value at midnight of the same day; this constructor gives
        // DateTimeKind.Unspecified whatever the input's Kind.
        return new DateTime(date.Year, date.Month, date.Day);
    }

    /// <summary>
    ///     day end time
    /// </summary>
    public static DateTime EndOfDay(this DateTime date)
    {
        // Returns 23:59:59 of the same day with a zero millisecond part.
        return new DateTime(date.Year, date.Month, date.Day, 23, 59, 59);
    }

    /// <summary>
    ///     previous day
    /// </summary>
    public static DateTime PreviousDay(this DateTime date)
    {
        return date.AddDays(-1);
    }

    /// <summary>
    ///     next day
    /// </summary>
    public static DateTime NextDay(this DateTime date)
    {
        return date.AddDays(1);
    }

    /// <summary>
    ///     previous week
    /// </summary>
    public static DateTime PreviousWeek(this DateTime date)
    {
        return date.AddDays(-7);
    }

    /// <summary>
    ///     next week
    /// </summary>
    public static DateTime NextWeek(this DateTime date)
    {
        return date.AddDays(7);
    }

    /// <summary>
    ///     previous month
    /// </summary>
    public static DateTime PreviousMonth(this DateTime date)
    {
        // AddMonths clamps to the target month's last day, so 31 Mar becomes 28 or 29 Feb.
        return date.AddMonths(-1);
    }

    /// <summary>
    ///     next month
    /// </summary>
    public static DateTime NextMonth(this DateTime date)
    {
        // Same clamping applies: 31 Jan becomes the last day of February.
        return date.AddMonths(1);
    }

    /// <summary>
    ///     calendar week first date
    /// </summary>
    public static DateTime StartOfWeek(this DateTime date)
    {
        DateTime dateTime = date.TruncateToDate();
        // Days back to the week start; adding 7 before % 7 keeps the result in 0..6 when the
        // weekday's number is below the first day's. With Monday (1) as first day and a Sunday
        // (0): (0 - 1 + 7) % 7 = 6, so the Sunday rolls back six days.
        int num = ((int)dateTime.DayOfWeek - (int)DateHelper.FirstDayOfWeek + 7) % 7;
        return dateTime.AddDays(-num);
    }

    /// <summary>
    ///     calendar week last date
    /// </summary>
    public static DateTime EndOfWeek(this DateTime date)
    {
        // Returns midnight of the week's seventh day, not its final moment.
        return date.StartOfWeek().AddDays(6);
    }

    /// <summary>
    ///     calendar week days
    /// </summary>
    public static List<DateTime> GetWeekDays(this DateTime date)
    {
        // Seven consecutive midnights beginning at the week start.
        return date.StartOfWeek().GetDays(7);
    }

    /// <summary>
    ///     [date,date+days)
    /// </summary>
    public static List<DateTime> GetDays(this DateTime date, int days)
    {
        List<DateTime> list = new();
        // Each entry keeps the input's time of day; zero or negative days give an empty list.
        for (int i = 0; i < days; i++) list.Add(date.AddDays(i));

        return list;
    }

    /// <summary>
    ///     month first date
    /// </summary>
    public static DateTime StartOfMonth(this DateTime date)
    {
        return new DateTime(date.Year, date.Month, 1);
    }

    /// <summary>
    ///     month end date
    /// </summary>
    public static DateTime EndOfMonth(this DateTime date)
    {
        DateTime dateTime = date.StartOfMonth();
        // First of next month minus one day follows month lengths and leap years: February 2024
        // gives the 29th.
        return dateTime.AddMonths(1).AddDays(-1);
    }

    /// <summary>
    ///     calendar month first date
    /// </summary>
    public static DateTime StartOfCalendarMonth(this DateTime date)
    {
        DateTime dateTime = date.StartOfMonth();
        // Same offset as StartOfWeek but counted from the 1st, so the result may fall in the
        // previous month, giving the first cell of a month grid that begins on
        // DateHelper.FirstDayOfWeek.
        int num = ((int)dateTime.DayOfWeek - (int)DateHelper.FirstDayOfWeek + 7) % 7;
        return dateTime.AddDays(-num);
    }

    /// <summary>
    ///     本周日期范围,格式化字符串
    /// </summary>
    public static string GetWeekRangeText(this DateTime date)
    {
        string text = date.StartOfWeek().ToShortDateString();
        string text2 = date.EndOfWeek().ToShortDateString();
        // Joins both short dates of the current culture with a separator string from
        // ResourceStrings.
        return text + ResourceStrings.Lookup(19953) + text2;
    }

    /// <summary>
    /// Each Format method below passes a format string looked up from ResourceStrings to ToString
    /// under the current culture.
    /// </summary>
    public static string FormatDateOnly(this DateTime date)
    {
        return date.ToString(ResourceStrings.Lookup(19949));
    }

    public static string FormatTimeOnly(this DateTime date)
    {
        return date.ToString(ResourceStrings.Lookup(19944));
    }

    public static string FormatSortable(this DateTime date)
    {
        return date.ToString(ResourceStrings.Lookup(19870));
    }

    public static string FormatLongDateNoYear(this DateTime date)
    {
        string longDatePattern = CultureInfo.CurrentCulture.DateTimeFormat.LongDatePattern;
        // Removes parts of the current culture's long date pattern with a regex taken from
        // ResourceStrings, then swaps one string for another and trims the remainder.
        longDatePattern = Regex.Replace(longDatePattern, ResourceStrings.Lookup(19850), "");
        longDatePattern = longDatePattern.Replace(ResourceStrings.Lookup(19892), ResourceStrings.Lookup(19889));
        longDatePattern = longDatePattern.Trim();
        // If nothing is left of the pattern, a fallback format from ResourceStrings is used
        // instead.
        return date.ToString(longDatePattern.Length > 0 ? longDatePattern : ResourceStrings.Lookup(19885));
    }

    public static string FormatYearMonth(this DateTime date)
    {
        return date.ToString(ResourceStrings.Lookup(19883));
    }

    public static string FormatMonthDay(this DateTime date)
    {
        return date.ToString(ResourceStrings.Lookup(19881));
    }

    public static string FormatShortTime(this DateTime date)
    {
        return date.ToString(ResourceStrings.Lookup(19879));
    }

    public static string FormatLongTime(this DateTime date)
    {
        return date.ToString(ResourceStrings.Lookup(19875));
    }

    /// <summary>
    ///     strip millisecond
    /// </summary>
    public static DateTime TruncateToSecond(this DateTime date)
    {
        // 10,000,000 ticks make one second, so subtracting the remainder drops the sub-second part
        // while keeping Kind; 12:00:05.750 becomes 12:00:05.
        return new DateTime(date.Ticks - date.Ticks % 10000000, date.Kind);
    }
}
