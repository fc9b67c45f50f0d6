using System;
using System.Globalization;

namespace Recipes;
internal partial class DateHelper
{
    #region Date Format
    private const string DateFormatYearMonthDay = "yyyy-MM-dd";
    private const string DateFormatCorrectTime = "yyyy-MM-dd HH:mm:ss";

    /// <summary>
    /// Converts a DateTime to string in a fixed format 
    /// </summary>
    /// <param name="date">DateTime value to convert</param>
    /// <param name="dateOnly"><c>true</c> to exclude time; otherwise <c>false</c>. The default is <c>false</c></param>
    /// <returns>A string representation of value in a fixed format</returns>
    public static string FormatDate(DateTime? date, bool dateOnly = false) => date?.ToString(dateOnly ? @$"{DateFormatYearMonthDay}" : @$"{DateFormatCorrectTime}", CultureInfo.InvariantCulture);

    /// <summary>
    /// Converts String to Nullable DateTime
    /// </summary>
    /// <param name="date">String value to convert</param>
    /// <returns>DateTime? if it's not null or String.Empty</returns>
    public static DateTime? ParseDate(string date) => string.IsNullOrEmpty(date) ? null : Convert.ToDateTime(date, CultureInfo.InvariantCulture);
    #endregion
    
    #region Days of Week
    /// <summary>
    /// Gets the first day of week for the current thread's culture
    /// </summary>
    public static string FirstDayOfWeekName => CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek.ToString();

    /// <summary>
    /// Gets the first day of week from the settings as DayOfWeek, falling back to the current culture
    /// </summary>
    public static DayOfWeek FirstDayOfWeek => ParseDayOfWeek(AppSettings2.WeekStartDay2) ?? CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;

    /// <summary>
    /// Converts a string to DayOfWeek? (Nullable DayOfWeek)
    /// </summary>
    /// <param name="dayOfWeek">String representation of a DayOfWeek</param>
    /// <returns>A DayOfWeek? value (DayOfWeek?) of the string passed in</returns>
    public static DayOfWeek? ParseDayOfWeek(string dayOfWeek)
    {
        // Matching is exact and case-sensitive: only the seven English names as written parse, so
        // "monday", " Monday" or a localized name yields null, as do null and empty input.
        // FirstDayOfWeek relies on that null to fall back to the culture's first day instead of
        // throwing.
        return dayOfWeek switch
        {
            @"Sunday" => DayOfWeek.Sunday,
            @"Monday" => DayOfWeek.Monday,
            @"Tuesday" => DayOfWeek.Tuesday,
            @"Wednesday" => DayOfWeek.Wednesday,
            @"Thursday" => DayOfWeek.Thursday,
            @"Friday" => DayOfWeek.Friday,
            @"Saturday" => DayOfWeek.Saturday,
            _ => null
        };
    }

    /// <summary>
    /// Gets a list of all days of the week localized for the current culture, but not sorted by First Day of Week
    /// </summary>
    public static string[] DayNames => new string[]
    {
        DateTimeFormatInfo.CurrentInfo.GetDayName(DayOfWeek.Sunday),
        DateTimeFormatInfo.CurrentInfo.GetDayName(DayOfWeek.Monday),
        DateTimeFormatInfo.CurrentInfo.GetDayName(DayOfWeek.Tuesday),
        DateTimeFormatInfo.CurrentInfo.GetDayName(DayOfWeek.Wednesday),
        DateTimeFormatInfo.CurrentInfo.GetDayName(DayOfWeek.Thursday),
        DateTimeFormatInfo.CurrentInfo.GetDayName(DayOfWeek.Friday),
        DateTimeFormatInfo.CurrentInfo.GetDayName(DayOfWeek.Saturday)
    };

    /// <summary>
    /// From a string representation of a day of week passed in as <paramref name="dayOfWeek"/>, returns the translated day of week (for the current locale),
    /// e.g., asking for "Monday" in Germany, returns "Montag". If the day cannot be converted, <c>null</c> is returned.
    /// </summary>
    /// <param name="dayOfWeek">String representation of a day of week correctly capitalized and spelled</param>
    /// <returns>A <c>string</c> representation of the day of week in the current locale or, if the parameter value is unknown, <c>null</c></returns>
    public static string LocalizedDayName(string dayOfWeek)
    {
        // The input must be the English invariant name, not a name already shown to the user;
        // passing the output of DayNames back in returns null in any non-English culture.
        var systemDayOfWeek = ParseDayOfWeek(dayOfWeek);
        // Only the displayed name depends on the current culture, so "Monday" gives "Montag" under
        // de-DE and "Monday" under en-US, while the parsed DayOfWeek value stays the same for
        // both.
        return systemDayOfWeek == null
            ? null
            : DateTimeFormatInfo.CurrentInfo.GetDayName(systemDayOfWeek.Value);
    }
    #endregion
}
