/*
 * Maps each ConflictPolicy value to a display string from Strings, and builds a fixed list of the
 * three policies with a parallel array of their titles in the same order.
 */
using System.Collections.Generic;
using System.Linq;

namespace Recipes;

public static class CategoryTitles
{
    public static string GetTitle(this ConflictPolicy policy)
    {
        switch (policy)
        {
            case ConflictPolicy.KeepLocal:
                return Strings.FreezerText;
            case ConflictPolicy.KeepRemote:
                return Strings.CounterText;
            case ConflictPolicy.Merge:
                return Strings.CupboardText;
        }

        // Any value outside the three listed cases gets a null title.
        return null;
    }

    /// <summary>
    /// Static initializers run in textual order, so this list must stay above Titles; if Titles
    /// came first, Select would run on a null list. Titles[i] is always the title of
    /// AllCategories[i].
    /// </summary>
    public static List<ConflictPolicy> AllCategories = new List<ConflictPolicy> {ConflictPolicy.KeepLocal, ConflictPolicy.KeepRemote, ConflictPolicy.Merge};
    public static string[] Titles = AllCategories.Select(x => x.GetTitle()).ToArray();
}
