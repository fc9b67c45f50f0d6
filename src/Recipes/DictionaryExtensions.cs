/*
 * Reads a dictionary entry, giving the value type's default when the key is absent.
 */
using System.Collections.Generic;

namespace Recipes;

public static class DictionaryExtensions
{
    public static TValue GetValueOrNull<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
    {
        dictionary.TryGetValue(key, out TValue value);
        return value;
    }
}
