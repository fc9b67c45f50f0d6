/*
 * Links a RecipePhoto with a RecipeCollection held as Source, an AisleSortKey and a note. The
 * constructor assigns all four, with the note defaulting to null. Every setter is public, so
 * callers may change any of them afterwards.
 */
namespace Recipes;

public class ScheduledEntry
{
    private RecipePhoto item;
    public RecipePhoto Item
    {
        get { return item; }
        set { item = value; }
    }

    private RecipeCollection source;
    public RecipeCollection Source
    {
        get { return source; }
        set { source = value; }
    }

    private AisleSortKey kind;
    public AisleSortKey Kind
    {
        get { return kind; }
        set { kind = value; }
    }

    private string note;
    public string Note
    {
        get { return note; }
        set { note = value; }
    }

    public ScheduledEntry(RecipePhoto item, RecipeCollection source, AisleSortKey kind, string note = null)
    {
        Item = item;
        this.Kind = kind;
        Note = note;
        Source = source;
    }
}
