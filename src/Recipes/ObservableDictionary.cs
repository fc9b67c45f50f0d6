using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Recipes;

/// <summary>
/// A collection whose values can be found by key.
/// </summary>
/// <typeparam name="TVal"></typeparam>
public class ObservableDictionary<TVal> : ObservableCollection<TVal> {
    /// <summary>
    /// Mirrors a source collection as mapped values, keyed through keySelector; Group3 items are
    /// skipped.
    /// </summary>
    protected ObservableCollection<object> Collection;
    private Dictionary<object, TVal> lookup;
    protected Func<object, object> keySelector;
    protected Func<object, TVal> valueSelector;

    protected Dictionary<object, TVal> Lookup {
        get => lookup;
        set => lookup = value;
    }

    /// <summary>
    /// Create an Observable Dictionary based on an existing <see cref="ObservableCollection{object}"/>.
    /// The dictionary will register for Collection changes events, so it will be real time.
    /// </summary>
    /// <param name="collection">The source collection</param>
    /// <param name="selector">A function to select the key of a source item</param>
    /// <param name="creator">A function to create the value for a source item</param>
    public ObservableDictionary(ObservableCollection<object> collection, Func<object, object> selector, Func<object, TVal> creator) {
        Collection = collection;
        // The subscription is never removed, so the source keeps this object alive.
        Collection.CollectionChanged += OnSourceChanged;
        keySelector = selector;
        valueSelector = creator;
        Rebuild();
    }

    protected void Rebuild() {
        Lookup = new();
        foreach (var item in Collection) {
            AddMapped(item);
        }
    }

    /// <summary>
    /// Only the first item of each change is handled, so multi-item changes map just one item.
    /// </summary>
    protected void OnSourceChanged(object? sender, NotifyCollectionChangedEventArgs e) {
        switch (e.Action) {
            case NotifyCollectionChangedAction.Add:
                AddMapped(e.NewItems[0]);
                break;
            case NotifyCollectionChangedAction.Remove:
                RemoveMapped(e.OldItems[0]);
                break;
            case NotifyCollectionChangedAction.Move:
                RemoveMapped(e.OldItems[0]);
                AddMapped(e.NewItems[0]);
                break;
            case NotifyCollectionChangedAction.Replace:
                RemoveMapped(e.OldItems[0]);
                AddMapped(e.NewItems[0]);
                break;
            case NotifyCollectionChangedAction.Reset:
                // Reset clears the values and Lookup, then re-reads the source.
                Clear();
                Rebuild();
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// A duplicate key overwrites the lookup entry yet adds a second value to the list.
    /// </summary>
    protected void AddMapped(object? newItem) {
        if (newItem is Group3) {
            return;
        }
        var key = keySelector(newItem);
        var value = valueSelector(newItem);
        Lookup[key] = value;
        Add(value);
    }

    protected void RemoveMapped(object? oldItem) {
        if (oldItem is Group3) {
            return;
        }
        var key = keySelector(oldItem);
        // Throws when the key is absent.
        var value = Lookup[key];
        Lookup.Remove(key);
        base.Remove(value);
    }

    /// <summary>
    /// Finds the value for an item's key or returns null.
    /// </summary>
    /// <param name="key">The item whose key to find</param>
    /// <returns>Null if not found</returns>
    public TVal Find(object key) {
        // The argument is a source item and goes through keySelector before lookup.
        var ownerKey = keySelector(key);
        return DictionaryExtensions.GetValueOrNull(Lookup, ownerKey);
    }
}
