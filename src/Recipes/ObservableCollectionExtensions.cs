using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Recipes;

/// <summary>
///  Extensions to the observable collection. 
/// </summary>
public static class ObservableCollectionExtensions
{
    /* ***************** Extension methods ***************** */

    /// <summary>
    ///     Sorts the items of the observable collection using the provided sorting comparer.
    /// </summary>
    /// <param name="collection">Observable collection</param>
    /// <param name="comp">Comparer</param>
    public static void SortInPlace<TCollectionType>(this ObservableCollection<TCollectionType> collection, IComparer<TCollectionType> comp, int startIndex = 0)
    {
        var sorted = new List<TCollectionType>(collection);
        // Only items from startIndex onward are sorted; earlier items keep their places.
        sorted.Sort(startIndex, sorted.Count - startIndex, comp);

        for (var i = 0; i < sorted.Count; i++)
        {
            // Move keeps bindings attached to the same instances instead of resetting the
            // collection. The search starts at i, so items already placed are never matched
            // again. Each pass costs O(n), giving O(n²) overall.
            var originalIndex = i;
            while (!EqualityComparer<TCollectionType>.Default.Equals(collection[originalIndex], sorted[i]))
            {
                originalIndex++;
            }
            if (originalIndex != i)
            {
                collection.Move(originalIndex, i);
            }
        }
    }

    /// <summary>
    /// Adds the elements of the specified collection to the end of the ObservableCollection.
    /// </summary>
    /// <param name="collection">The ObservableCollection instance to which items will be added. Cannot be null.</param>
    /// <param name="items">The list of items to add to the collection. Cannot be null, though it may be empty.</param>
    public static void AddRange<TCollectionType>(this ObservableCollection<TCollectionType> collection, List<TCollectionType> items)
    {
        foreach (var item in items)
        {
            // Raises one change notification for each item, not a single batch notification.
            collection.Add(item);
        }
    }

    /// <summary>
    /// Inserts all items from the specified list into the collection at their respective index positions, starting from
    /// index 0.
    /// </summary>
    /// <remarks>Items are inserted in the order they appear in the provided list, beginning at index 0 of the
    /// collection. This method does not replace existing items; it expands the collection by inserting new elements at the
    /// specified positions.</remarks>
    /// <typeparam name="TCollectionType">The type of elements contained in both the collection and the list.</typeparam>
    /// <param name="collection">The target collection into which the items will be inserted. Cannot be null.</param>
    /// <param name="itemsToInsert">The list of items to insert into the collection. Items are inserted in order, starting at index 0. Cannot be null.</param>
    public static void InsertRange<TCollectionType>(this ObservableCollection<TCollectionType> collection, List<TCollectionType> itemsToInsert)
    {
        for (var i = 0; i < itemsToInsert.Count(); i++)
        {
            // Inserting at index i puts the list at the front in its own order; for example,
            // inserting [a, b] into [x] gives [a, b, x].
            collection.Insert(i, itemsToInsert[i]);
        }
    }
}
