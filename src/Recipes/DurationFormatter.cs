/*
 * Builds duration text from whole minutes or from seconds, joining numbers with unit pieces from
 * the resource table and Strings.
 */
namespace Recipes;
using System;
using System.Linq;
using System.Text;

internal class DurationFormatter
{
    /// <summary>
    /// Splits by integer division: 125 gives 2 hours and 5 minutes.
    /// </summary>
    public static string FormatMinutes(int iTotalMinutes)
    {
        int hours = iTotalMinutes / 60;
        int minutes = iTotalMinutes % 60;
        return FormatHoursMinutes(hours, minutes);
    }

    public static string FormatHoursMinutes(int iHours, int iMinutes)
    {
        // Handle the edge case where both hours and minutes are zero
        if (iHours == 0 && iMinutes == 0)
        {
            return ResourceStrings.Lookup(64192) + Strings.MuteText;
        }
        StringBuilder? sb = new StringBuilder();
        string hourText;
        // Parts are written only for positive counts, so -30 minutes from FormatMinutes gives an
        // empty string.
        if (iHours > 0)
        {
            hourText = iHours == 1 ? Strings.UnfavoriteText : Strings.FavoriteText;
            sb.Append($"{iHours}{ResourceStrings.Lookup(64255)}{hourText}");
        }
        if (iMinutes > 0)
        {
            if (sb.Length > 0)
            {
                sb.Append(ResourceStrings.Lookup(64255));
            }
            sb.Append($"{iMinutes}{ResourceStrings.Lookup(64255)}{Strings.MuteText}");
        }
        return sb.ToString();
    }

    public static string FormatSeconds(double arlMilliSeconds)
    {
        TimeSpan lrtTimeSpan= TimeSpan.FromSeconds(arlMilliSeconds);
        // The format depends on length: 4000 gives 1.11 hours and takes the first format, while 90
        // takes the second.
        return lrtTimeSpan.ToString(lrtTimeSpan.TotalHours >= 1 ? ResourceStrings.Lookup(63783) : ResourceStrings.Lookup(64152));
    }

}
