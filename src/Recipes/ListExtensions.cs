/*
 * Index-based helpers on List<T>. InsertSorted and FindSortedIndex need the list already sorted by
 * the same comparer, since both use List.BinarySearch and turn its complemented miss result into
 * an insertion point. Slice and both ReplaceRange overloads take a half-open range [start, end).
 */
using System;
using System.Collections.Generic;

namespace Recipes;

public static class ListExtensions
{
    public static int InsertSorted<T>(this List<T> list, T item, IComparer<T> comparer)
    {
        // A negative result is the bitwise complement of the first larger element's index:
        // inserting 5 into [1,3,7] yields ~2, so 5 goes at index 2. When an equal item is found,
        // the new item is inserted at that index, ahead of the match.
        int num = list.BinarySearch(item, comparer);
        if (num < 0)
        {
            list.Insert(~num, item);
            return ~num;
        }

        list.Insert(num, item);
        return num;
    }

    public static int FindSortedIndex<T>(this List<T> list, T item, IComparer<T> comparer)
    {
        int num = list.BinarySearch(item, comparer);
        if (num >= 0) return num;
        return ~num;
    }

    public static List<T> Slice<T>(this List<T> list, int start, int end)
    {
        // Count is end - start, so end is exclusive: Slice(1,3) returns items 1 and 2.
        return list.GetRange(start, end - start);
    }

    public static void ReplaceRange<T>(this List<T> list, int start, int end, IEnumerable<T> items)
    {
        list.RemoveRange(start, end - start);
        list.InsertRange(start, items);
    }

    public static void ReplaceRange<T>(this List<T> list, int start, int end, T item)
    {
        list.RemoveRange(start, end - start);
        list.Insert(start, item);
    }

    /// <summary>
    ///     reversed
    /// </summary>
    public static IEnumerable<T> Reversed<T>(this List<T> list)
    {
        // Reverses a copy, leaving the original list's order untouched.
        List<T> obj = new(list);
        obj.Reverse();
        return obj;
    }

    public static void RemoveLast<T>(this List<T> list)
    {
        list.RemoveAt(list.Count - 1);
    }

    public static List<T> SelectByIndices<T>(this List<T> list, IEnumerable<int> indices)
    {
        List<T> result = new();
        foreach (int item in indices) result.Add(list[item]);

        return result;
    }

    public static void MoveItem<T>(this List<T> list, int from, int to)
    {
        T item = list[from];
        list.RemoveAt(from);
        // to indexes the list after removal: moving from 0 to 2 in [a,b,c,d] gives [b,c,a,d].
        list.Insert(to, item);
    }

    public static T TakeAt<T>(this List<T> list, int index)
    {
        T result = list[index];
        list.RemoveAt(index);
        return result;
    }

    /// <summary>
    ///     index of the first matching item
    /// </summary>
    public static int IndexWhere<T>(this List<T> list, Func<T, bool> predicate)
    {
        for (int i = 0; i < list.Count; i++)
            if (predicate(list[i]))
                return i;

        return -1;
    }
}
