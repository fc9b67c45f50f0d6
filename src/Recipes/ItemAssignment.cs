/*
 * Pairs a ModelBase target with a ListKind and an active flag, which defaults to true when not
 * passed, and all three stay settable. PendingChangeSet and ImportSession are declared empty.
 */
namespace Recipes;

public class ItemAssignment
{
    private ModelBase target;
    public ModelBase Target
    {
        get { return target; }
        set { target = value; }
    }

    private ListKind kind;
    public ListKind Kind
    {
        get { return kind; }
        set { kind = value; }
    }

    private bool isActive;
    public bool IsActive
    {
        get { return isActive; }
        set { isActive = value; }
    }

    public ItemAssignment(ModelBase target, ListKind kind, bool isActive = true)
    {
        Target = target;
        this.Kind = kind;
        this.IsActive = isActive;
    }
}

public class PendingChangeSet
{
}

public class ImportSession
{
}
