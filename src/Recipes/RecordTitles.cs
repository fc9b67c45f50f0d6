using System.Collections.Generic;
using System.Linq;
namespace Recipes;

/// <summary>
/// Sort orders with resource-driven titles.
/// </summary>
public static class RecordTitles
{
    /// <summary>
    /// Titles follow the order of AllKinds, so an index into Titles matches an index into AllKinds.
    /// </summary>
    public static string[] Titles => [.. AllKinds.Select(kind => kind.GetTitle())];

    /// <summary>
    /// Display title for one sort order.
    /// </summary>
    public static string GetTitle(this SortOrder order) => order switch
    {
        SortOrder.Ascending => Strings.OtherText,
        SortOrder.Descending => Strings.ReviewText,
        SortOrder.ByName => Strings.ApproveText,
        SortOrder.ByDate => Strings.AddressText,
        SortOrder.ByRating => Strings.RejectText,
        SortOrder.ByTime => Strings.ResubmitText ,
        SortOrder.ByServings => Strings.CookbookTypeText ,
        _ => null
    };

    /// <summary>
    /// Used as the source of option order; a sort order left out here gets no title in Titles.
    /// </summary>
    public static List<SortOrder> AllKinds =
    [
        SortOrder.Ascending,
        SortOrder.Descending,
        SortOrder.ByName,
        SortOrder.ByDate,
        SortOrder.ByRating,
        SortOrder.ByTime,
        SortOrder.ByServings
    ];
}

/// <summary>
/// View modes with resource-driven titles.
/// </summary>
public static class StatusTitles
{
    /// <summary>
    /// Titles follow the order of AllStatuses, so an index into Titles matches an index into
    /// AllStatuses.
    /// </summary>
    public static string[] Titles => [.. AllStatuses.Select(mode => mode.GetTitle())];

    /// <summary>
    /// Display title for one view mode.
    /// </summary>
    public static string GetTitle(this ViewMode2 mode) => mode switch
    {
        ViewMode2.List => Strings.UnitText,
        ViewMode2.Grid => Strings.AmountText,
        _ => null
    };

    public static List<ViewMode2> AllStatuses =
    [
        ViewMode2.List,
        ViewMode2.Grid
    ];
}

/// <summary>
/// Export formats with resource-driven titles and interchange names.
/// </summary>
public static class AccountTitles
{
    /// <summary>
    /// Titles follow the order of AllAccounts, so an index into Titles matches an index into
    /// AllAccounts.
    /// </summary>
    public static string[] Titles => [.. AllAccounts.Select(format => format.GetTitle())];

    /// <summary>
    /// Display title for one export format; unknown values give null.
    /// </summary>
    public static string GetTitle(this ExportFormat format) => format switch
    {
        ExportFormat.Text => Strings.DecimalText,
        ExportFormat.Pdf => Strings.FractionText,
        ExportFormat.Markdown => Strings.MixedText,
        _ => null
    };

    /// <summary>
    /// Stored name for this format.
    /// </summary>
    public static string GetName(this ExportFormat format) => format switch
    {
        ExportFormat.Pdf => ResourceStrings.Lookup(56139),
        ExportFormat.Markdown => ResourceStrings.Lookup(56129) ,
        _ => ResourceStrings.Lookup(56176)
    };

    /// <summary>
    /// Format for a stored name; unknown names fall back to text.
    /// </summary>
    public static ExportFormat ParseAccountKind(string name)
    {
        // Any name matching neither stored value, including null, gives Text.
        if (name == ResourceStrings.Lookup(60765))
        {
            return ExportFormat.Pdf;
        }
        if (name == ResourceStrings.Lookup(60752))
        {
            return ExportFormat.Markdown;
        }
        return ExportFormat.Text;
    }

    public static List<ExportFormat> AllAccounts =
    [
        ExportFormat.Text,
        ExportFormat.Pdf,
        ExportFormat.Markdown
    ];
}
