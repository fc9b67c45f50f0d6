/*
 * Looks up AisleTag rows: one by name, several by a prefix, or all tied to an Aisle's Uid. Each
 * query pairs a constant resource-table parameter with the caller's value.
 */
using System.Collections.Generic;

namespace Recipes;

public class LabelRepository() : EntityRepository<AisleTag>(ResourceStrings.Lookup(29616))
{
    public AisleTag FindLabel(string name)
    {
        var sql = ResourceStrings.Lookup(29190);
        var parameters = new Dictionary<string, object>
        {
            [ResourceStrings.Lookup(29352)] = ResourceStrings.Lookup(29347),
            [ResourceStrings.Lookup(29019)] = name
        };
        
        // Only the first matching row is returned, so duplicate names yield just one tag.
        return Database.QueryFirst<AisleTag>(sql, parameters);
    }
    
    public IEnumerable<AisleTag> SearchLabels(string prefix)
    {
        var sql = ResourceStrings.Lookup(29004);
        var parameters = new Dictionary<string, object>
        {
            [ResourceStrings.Lookup(29157)] = ResourceStrings.Lookup(29084),
            [ResourceStrings.Lookup(29076)] = prefix + ResourceStrings.Lookup(29073)
        };
        
        return Database.QueryMany<AisleTag>(sql, parameters);
    }
    
    public IEnumerable<AisleTag> ListForUser(Aisle aisle)
    {
        var sql = ResourceStrings.Lookup(29060);
        var parameters = new Dictionary<string, object>
        {
            [ResourceStrings.Lookup(101240)] = ResourceStrings.Lookup(100498),
            [ResourceStrings.Lookup(100490)] = aisle.Uid
        };
        
        return Database.QueryMany<AisleTag>(sql, parameters);
    }
}
