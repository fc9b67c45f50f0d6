/*
 * Persists NameRevision records through the base class's Database. SaveGroup writes one name and
 * revision, GetGroupMap reads all rows into a dictionary keyed by Name, and ClearGroups runs a
 * statement with no parameters. All SQL text and parameter names are resource strings.
 */
using System.Collections.Generic;

namespace Recipes;

public class GroupStore : ItemGrouping<NameRevision>
{
    public GroupStore() : base(ResourceStrings.Lookup(66523))
    {
    }

    public void SaveGroup(NameRevision group)
    {
        var sql = ResourceStrings.Lookup(82978);
        var parameters = new Dictionary<string, object>
        {
            {ResourceStrings.Lookup(87640), group.Name},
            {ResourceStrings.Lookup(86829), group.Revision}
        };
        Database.Execute(sql, parameters);
    }

    public Dictionary<string, NameRevision> GetGroupMap()
    {
        var categories = new Dictionary<string, NameRevision>();
        var sql = ResourceStrings.Lookup(87021);
        foreach (var category in Database.QueryMany<NameRevision>(sql, null))
        {
            // The indexer is used instead of Add, so rows sharing a Name do not throw; the last
            // row returned wins.
            categories[category.Name] = category;
        }

        return categories;
    }

    public void ClearGroups()
    {
        var sql = ResourceStrings.Lookup(86958);
        Database.Execute(sql, null);
    }
}
