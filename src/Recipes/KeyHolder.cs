/*
 * Holds one AppSettings2.Key, given at construction and settable afterwards.
 */
namespace Recipes;

internal class KeyHolder
{
    private AppSettings2.Key keyValue;
    public AppSettings2.Key KeyValue
    {
        get { return keyValue; }
        set { keyValue = value; }
    }

    public KeyHolder(AppSettings2.Key key)
    {
        KeyValue = key;
    }
}
