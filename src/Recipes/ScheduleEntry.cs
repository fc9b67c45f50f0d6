/*
 * Links a RecipePhoto with an AisleCategory and a note that defaults to null. Every property keeps
 * a public setter, so the constructor only supplies starting values.
 */
namespace Recipes;

public class ScheduleEntry
{
    private RecipePhoto item;
    public RecipePhoto Item
    {
        get { return item; }
        set { item = value; }
    }

    private AisleCategory category;
    public AisleCategory Category
    {
        get { return category; }
        set { category = value; }
    }

    private string note;
    public string Note
    {
        get { return note; }
        set { note = value; }
    }

    public ScheduleEntry(RecipePhoto item, AisleCategory category, string note = null)
    {
        Item = item;
        this.Category = category;
        Note = note;
    }
}
