/*
 * Display rules for a grocery list view that depend on the filter's Presence value: whether aisle
 * rows or an empty row show, which count label is used, and the default and toggled presence
 * setting.
 */
using System.Security.Cryptography;

namespace Recipes;

public static class ListDisplayRules
{
    /* ************************** Static methods ***************** */

    public static bool HasAisleRows(IngredientFilter filter, int totalCount, int visibleCount)
    {
        return visibleCount > 0 && totalCount > 0 && filter.Presence != ConflictPolicy.KeepRemote;
    }

    public static string GetAisleLabel(IngredientFilter filter, int count)
    {
        if (filter.Presence != ConflictPolicy.Merge)
        {
            return Strings.FormatQuantityCount(count);
        }
        return Strings.FormatImageCount(count);
    }

    public static bool IsEmptyRow(IngredientFilter filter, int totalCount, int visibleCount)
    {
        return visibleCount == 0 && totalCount > 0 && filter.Presence == ConflictPolicy.Merge;
    }

    public static string FormatAisleLabel(int count)
    {
        return Strings.FormatSingleCount(count);
    }

    /// <summary>
    /// Alternates between the two values: Merge becomes KeepRemote, and KeepRemote or any other
    /// value becomes Merge.
    /// </summary>
    public static ConflictPolicy ToggleSortOrder(ConflictPolicy current)
    {
        if (current != ConflictPolicy.Merge)
        {
            return ConflictPolicy.Merge;
        }
        return ConflictPolicy.KeepRemote;
    }

    public static ConflictPolicy GetDefaultSortOrder()
    {
        return (ConflictPolicy)AppSettings2.GroceryListPurchasedFilter2;
    }
}
