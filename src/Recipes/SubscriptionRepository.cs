/*
 * Lists Aisle2 rows sorted by a field and fetches a single one. FetchSubscriptions casts the
 * stored pantry-location sort setting to CollectionSortKey and passes it to Search. Search appends
 * a Name or Id order suffix and otherwise leaves the base query unchanged.
 */
using System.Collections.Generic;

namespace Recipes;

public class SubscriptionRepository() : EntityRepository<Aisle2>(ResourceStrings.Lookup(170700))
{
    public IEnumerable<Aisle2> Search(ColumnFilter filter)
    {
        var sql = ResourceStrings.Lookup(170749);
        var parameters = new Dictionary<string, object> { [ResourceStrings.Lookup(170626)] = ResourceStrings.Lookup(167995) };
        
        switch (filter.Field)
        {
            case CollectionSortKey.Name:
                sql += ResourceStrings.Lookup(167987);
                break;
            
            case CollectionSortKey.Id:
                sql += ResourceStrings.Lookup(168189);
                break;
        }
        
        return Database.QueryMany<Aisle2>(sql, parameters);
    }
    
    public IEnumerable<Aisle2> FetchSubscriptions()
    {
        return Search(new ColumnFilter { Field = (CollectionSortKey)AppSettings2.PantryLocationSortOrder2 });
    }
    
    public Aisle2 FindSubscription()
    {
        var sql = ResourceStrings.Lookup(168107);
        
        // No parameters are bound; only the first row of the fixed query is returned.
        return Database.QueryFirst<Aisle2>(sql, null);
    }
}
