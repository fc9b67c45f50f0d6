/*
 * Reads and synchronizes cookbooks. FetchCookbooks turns the stored cookbook sort setting into a
 * filter for Query, which appends a sort suffix for Name or Id to a base query. FindCookbook
 * returns the first row of a fixed query, and Sync runs two statements keyed by the cookbook's
 * Uid.
 */
using System.Collections.Generic;
using Paprika.Shared.Models;

namespace Recipes;

public class CookbookRepository() : EntityRepository<Cookbook>(ResourceStrings.Lookup(32125))
{
    public IEnumerable<Cookbook> Query(CookbookFilter filter)
    {
        var sql = ResourceStrings.Lookup(32100);
        
        var parameters = new Dictionary<string, object> { [ResourceStrings.Lookup(32052)] = ResourceStrings.Lookup(32047) };
        
        // A SortKey other than Name or Id adds nothing, so the base query runs unchanged.
        switch (filter.SortKey)
        {
            case ItemGrouping.Name:
                sql += ResourceStrings.Lookup(32039);
                break;
            
            case ItemGrouping.Id:
                sql += ResourceStrings.Lookup(32245);
                break;
        }
        
        return Database.QueryMany<Cookbook>(sql, parameters);
    }

    public IEnumerable<Cookbook> FetchCookbooks()
    {
        return Query(new CookbookFilter { SortKey = (ItemGrouping)AppSettings2.CookbookSortOrder2 });
    }

    public Cookbook FindCookbook()
    {
        var sql = ResourceStrings.Lookup(32189);
        
        return Database.QueryFirst<Cookbook>(sql, null);
    }

    public void Sync(Cookbook cookbook)
    {
        // One dictionary serves both statements below, so each must use this same single
        // parameter.
        var parameters = new Dictionary<string, object>
        {
            [ResourceStrings.Lookup(31822)] = cookbook.Uid
        };
        
        // The statements run in this order; if the first throws, the second never runs.
        Database.Execute(ResourceStrings.Lookup(31811), parameters);
        Database.Execute(ResourceStrings.Lookup(31801), parameters);
    }
}
