/*
 * Holds one mutable flag, IsDirty, which starts out false.
 */
namespace Recipes;

public class DirtyState
{
    private bool isDirty;
    public bool IsDirty
    {
        get { return isDirty; }
        set { isDirty = value; }
    }

    public DirtyState()
    {
    }
}
