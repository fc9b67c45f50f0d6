/*
 * Queries MealPlanEntry2 rows by store, name, path or device, and computes a next Id per key. Each
 * lookup binds a constant parameter from the resource table alongside the caller's value and
 * returns every matching row. NextId reads a nullable maximum and steps one past it.
 */
using System.Collections.Generic;

namespace Recipes;

public class ImageRepository() : EntityRepository<MealPlanEntry2>(ResourceStrings.Lookup(78545))
{
    /// <summary>
    /// filter.Store is dereferenced, so a null Store throws before any query runs.
    /// </summary>
    public IEnumerable<MealPlanEntry2> Search(StoreFilter filter)
    {
        var sql = ResourceStrings.Lookup(78586);
        var parameters = new Dictionary<string, object>
        {
            [ResourceStrings.Lookup(78261)] = ResourceStrings.Lookup(78252),
            [ResourceStrings.Lookup(78244)] = filter.Store.Uid
        };
        
        return Database.QueryMany<MealPlanEntry2>(sql, parameters);
    }
    
    /// <summary>
    /// Unlike the inherited FindByName, this returns every match and does not short-circuit on a
    /// null or empty name.
    /// </summary>
    public IEnumerable<MealPlanEntry2> FindByName2(string name)
    {
        var sql = ResourceStrings.Lookup(77906);
        var parameters = new Dictionary<string, object>
        {
            [ResourceStrings.Lookup(86002)] = ResourceStrings.Lookup(85997),
            [ResourceStrings.Lookup(85989)] = name
        };
        
        return Database.QueryMany<MealPlanEntry2>(sql, parameters);
    }
    
    public IEnumerable<MealPlanEntry2> FindByPath(string path)
    {
        var sql = ResourceStrings.Lookup(85903);
        var parameters = new Dictionary<string, object>
        {
            [ResourceStrings.Lookup(85609)] = ResourceStrings.Lookup(85600),
            [ResourceStrings.Lookup(85528)] = path
        };
        
        return Database.QueryMany<MealPlanEntry2>(sql, parameters);
    }
    
    /// <summary>
    /// Only the device's Uid is bound, so the passed object needs nothing else set.
    /// </summary>
    public IEnumerable<MealPlanEntry2> ListForDevice(ApiResponse device)
    {
        var sql = ResourceStrings.Lookup(85519);
        var parameters = new Dictionary<string, object>
        {
            [ResourceStrings.Lookup(85699)] = ResourceStrings.Lookup(89562),
            [ResourceStrings.Lookup(89554)] = device.Uid
        };
        
        return Database.QueryMany<MealPlanEntry2>(sql, parameters);
    }
    
    public long NextId(string key)
    {
        var sql = ResourceStrings.Lookup(89547);
        var parameters = new Dictionary<string, object> { [ResourceStrings.Lookup(89516)] = key };
        
        // Null means no row matched the key. For example, a maximum of 7 yields 8, and no rows
        // yields 0.
        var max = Database.QueryScalar<long?>(sql, parameters);
        if (max.HasValue)
        {
            return max.Value + 1;
        }
        
        return 0;
    }
}
