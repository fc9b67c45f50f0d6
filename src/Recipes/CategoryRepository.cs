/*
 * Lists and fetches ItemList rows from the table whose name comes from a resource lookup.
 * FetchCategories turns the stored grocery-list sort setting into a filter for Search. Search
 * appends one of two order suffixes to a base query and binds a single constant parameter.
 * FindCategory and Count run fixed queries with no parameters.
 */
using System.Collections.Generic;

namespace Recipes;

public class CategoryRepository() : EntityRepository<ItemList>(ResourceStrings.Lookup(67100))
{
    public IEnumerable<ItemList> Search(SortFieldFilter filter)
    {
        var sql = ResourceStrings.Lookup(67286);
        var parameters = new Dictionary<string, object> { [ResourceStrings.Lookup(66894)] = ResourceStrings.Lookup(66889) };
        
        // Only Name and Id append a suffix. Any other Field value leaves the base query unchanged,
        // including a stored setting that matches neither member after the cast.
        switch (filter.Field)
        {
            case EntityRepository.Name:
                sql += ResourceStrings.Lookup(66881);
                break;
            
            case EntityRepository.Id:
                sql += ResourceStrings.Lookup(66831);
                break;
        }
        
        return Database.QueryMany<ItemList>(sql, parameters);
    }
    
    public ItemList FindCategory()
    {
        var sql = ResourceStrings.Lookup(67037);
        
        return Database.QueryFirst<ItemList>(sql, null);
    }
    
    public long Count()
    {
        var sql = ResourceStrings.Lookup(67050);
        
        return Database.QueryScalar<long>(sql, null);
    }
    
    public IEnumerable<ItemList> FetchCategories()
    {
        // The setting is cast straight to the enum, so its number must line up with the
        // EntityRepository members for the switch in Search to match.
        return Search(new SortFieldFilter { Field = (EntityRepository)AppSettings2.GroceryListSortOrder2 });
    }
}
