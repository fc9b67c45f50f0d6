/*
 * Sets IsDerived on each Recipe4 item only as it is enumerated, yielding the same items unchanged
 * otherwise.
 */
using System.Collections.Generic;

namespace Recipes;

public static class ItemFlagExtensions
{
    public static IEnumerable<T> FlagItems<T>(this IEnumerable<T> items) where T : Recipe4
    {
        foreach (var item in items)
        {
            item.IsDerived = true;
            yield return item;
        }
    }
}
