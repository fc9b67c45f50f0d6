/*
 * Pairs a name with an optional AisleTag; GroceryService.GetCatalogEntries sets Mapping only for
 * stored labels, so IsLinked is false for suggestion-only entries.
 */
namespace Recipes;

public class CatalogEntry
{
    private string name;
    private AisleTag mapping;

    public string Name
    {
        get
        {
            return this.name;
        }
        set
        {
            this.name = value;
        }
    }

    public AisleTag Mapping
    {
        get
        {
            return this.mapping;
        }
        set
        {
            this.mapping = value;
        }
    }

    public bool IsLinked
    {
        get
        {
            return this.Mapping != null;
        }
    }
}
