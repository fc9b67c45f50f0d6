/*
 * Filters and orders Paprika cookbook objects for a list view. Evaluate rejects a cookbook whose
 * Status equals one resource-looked-up string and accepts every other cookbook. Comparer builds a
 * fresh two-key composite sort on each read, chosen by SortKey.
 */
using System.Collections.Generic;

namespace Recipes;

public class CookbookFilter : EntityFilter
{
    private ItemGrouping sortKey;

    public ItemGrouping SortKey
    {
        get { return sortKey; }
        set { sortKey = value; }
    }

    public override bool Evaluate(object item)
    {
        // The cast throws InvalidCastException for anything that is not a Cookbook, so only
        // cookbooks may be passed in.
        var cookbook = (Paprika.Shared.Models.Cookbook) item;
        // String == compares by value, so any Status equal to the looked-up text is excluded,
        // whatever the instance.
        if (cookbook.Status == ResourceStrings.Lookup(24103))
            return false;
        return true;
    }

    public override IComparer<object> Comparer
    {
        get
        {
            // Name sorts by name, then order flag; Id sorts the other way round. Anything
            // else returns null.
            switch (SortKey)
            {
                case ItemGrouping.Name:
                    return new CompositeSortComparer(new IComparer<object>[] {new StringSortComparer<Paprika.Shared.Models.Cookbook>(x => x.Name, true), new LongSortComparer<Paprika.Shared.Models.Cookbook>(x => x.OrderFlag, true)});
                case ItemGrouping.Id:
                    return new CompositeSortComparer(new IComparer<object>[] {new LongSortComparer<Paprika.Shared.Models.Cookbook>(x => x.OrderFlag, true), new StringSortComparer<Paprika.Shared.Models.Cookbook>(x => x.Name, true)});
            }

            // Grouping values other than Name and Id get no comparer.
            return null;
        }
    }
}
