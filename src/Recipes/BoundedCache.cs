/*
 * Stores key/value pairs under one lock shared by reads and writes, and holds at most capacity
 * entries: a Put that finds the dictionary full clears all of it first, even when that key is
 * already present.
 */
namespace Recipes;
internal sealed class BoundedCache<TKey, TValue> where TKey : notnull
{
    private readonly int capacity;
    private readonly object syncRoot = new();
    private readonly Dictionary<TKey, TValue> entries = [];
    public BoundedCache(int capacity)
    {
        this.capacity = capacity;
    }
    public bool TryGet(TKey key, out TValue value)
    {
        lock (syncRoot)
        {
            return entries.TryGetValue(key, out value!);
        }
    }
    public void Put(TKey key, TValue value)
    {
        lock (syncRoot)
        {
            if (entries.Count >= capacity)
                entries.Clear();
            entries[key] = value;
        }
    }
}
