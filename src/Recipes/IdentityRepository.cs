/*
 * Reads Aisle rows: all of them, a numeric value for a key, one row by key, a default row and a
 * count. Each method runs one fixed query from a resource lookup, some with a constant parameter
 * alongside the caller's value.
 */
using System.Collections.Generic;

namespace Recipes;

public class IdentityRepository() : EntityRepository<Aisle>(ResourceStrings.Lookup(31973))
{
    /// <summary>
    /// The filter is not used; this returns FetchAll's result.
    /// </summary>
    public IEnumerable<Aisle> Fetch(ItemOrderFilter filter)
    {
        return FetchAll();
    }
    
    public IEnumerable<Aisle> FetchAll()
    {
        var sql = ResourceStrings.Lookup(31892);
        var parameters = new Dictionary<string, object> { [ResourceStrings.Lookup(31272)] = ResourceStrings.Lookup(31267) };
        
        return Database.QueryMany<Aisle>(sql, parameters);
    }
    
    public long NextId(string key)
    {
        var sql = ResourceStrings.Lookup(31451);
        var parameters = new Dictionary<string, object> { [ResourceStrings.Lookup(31386)] = key };
        
        // The scalar is returned as read, with no null check or increment. This differs from the
        // nullable max-plus-one pattern in ImageRepository and RecipeRepository.
        return Database.QueryScalar<long>(sql, parameters);
    }
    
    public Aisle FindByKey(string key)
    {
        var sql = ResourceStrings.Lookup(31382);
        var parameters = new Dictionary<string, object>
        {
            [ResourceStrings.Lookup(30946)] = ResourceStrings.Lookup(30877),
            [ResourceStrings.Lookup(29440)] = key
        };
        
        return Database.QueryFirst<Aisle>(sql, parameters);
    }
    
    public Aisle FindDefault(bool includeAll = false)
    {
        var sql = ResourceStrings.Lookup(29501);
        var parameters = new Dictionary<string, object>();
        
        // By default, an extra clause and its parameter are added. Passing includeAll true drops
        // both and takes the first row of the base query.
        if (!includeAll)
        {
            sql += ResourceStrings.Lookup(29632);
            parameters[ResourceStrings.Lookup(29675)] = ResourceStrings.Lookup(29666);
        }
        
        return Database.QueryFirst<Aisle>(sql, parameters);
    }
    
    public int Count()
    {
        var sql = ResourceStrings.Lookup(29594);
        
        // The count comes back as int, while CategoryRepository reads its count as long.
        return Database.QueryScalar<int>(sql, null);
    }
}
