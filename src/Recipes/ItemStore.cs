/*
 * Repository for SavedSearch rows. GetAllItems runs one resource-stored query with a single bound
 * parameter, and both the parameter's name and its value are resource strings.
 */
using System.Collections.Generic;

namespace Recipes;

public class ItemStore : EntityRepository<SavedSearch>
{
    public ItemStore() : base(ResourceStrings.Lookup(24393))
    {
    }

    public IEnumerable<SavedSearch> GetAllItems()
    {
        var sql = ResourceStrings.Lookup(24140);
        var parameters = new Dictionary<string, object>
        {
            { ResourceStrings.Lookup(21163), ResourceStrings.Lookup(107661) }
        };
        return Database.QueryMany<SavedSearch>(sql, parameters);
    }
}
