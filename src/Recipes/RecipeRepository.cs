/*
 * Builds filtered, sorted queries over RecipeItem rows and reads related name lists. Search
 * collects criteria in a list with matching parameters, joins them with a separator fragment, then
 * appends an order suffix. The other methods run fixed queries keyed by a list, an Aisle or a key,
 * and NextId steps past a nullable maximum.
 */
using System.Collections.Generic;

namespace Recipes;

public class RecipeRepository() : EntityRepository<RecipeItem>(ResourceStrings.Lookup(100480))
{
    public IEnumerable<RecipeItem> Search(IngredientFilter filter)
    {
        var sql = ResourceStrings.Lookup(100107);
        
        var criteria = new List<string>();
        
        var parameters = new Dictionary<string, object>();
        
        // The first two criteria are always added, so the joined clause is never empty.
        // filter.Unit is dereferenced here.
        criteria.Add(ResourceStrings.Lookup(100247));
        parameters[ResourceStrings.Lookup(100279)] = ResourceStrings.Lookup(99912);
        
        criteria.Add(ResourceStrings.Lookup(99852));
        parameters[ResourceStrings.Lookup(99894)] = filter.Unit.Uid;
        
        switch (filter.Presence)
        {
            // KeepRemote and Merge add the same criterion and differ only in the boolean bound to
            // it, true or false. KeepLocal adds neither criterion nor parameter.
            case ConflictPolicy.KeepRemote:
                criteria.Add(ResourceStrings.Lookup(99887));
                parameters[ResourceStrings.Lookup(100055)] = true;
                break;
            
            case ConflictPolicy.Merge:
                criteria.Add(ResourceStrings.Lookup(99887));
                parameters[ResourceStrings.Lookup(100055)] = false;
                break;
            
            case ConflictPolicy.KeepLocal:
                break;
        }
        
        switch (filter.GroupBy)
        {
            // Daily adds a criterion with no new parameter, Weekly adds one that binds
            // filter.Category, and Never adds nothing.
            case ReminderRepeat.Daily:
                criteria.Add(ResourceStrings.Lookup(100038));
                break;
            
            case ReminderRepeat.Weekly:
                criteria.Add(ResourceStrings.Lookup(99572));
                parameters[ResourceStrings.Lookup(99465)] = filter.Category;
                break;
            
            case ReminderRepeat.Never:
                break;
        }
        
        // A null or blank search adds neither criterion nor parameter. Otherwise the text is
        // wrapped on both sides by the same lookup fragment, untrimmed, whereas SearchRepository
        // trims.
        if (filter.Search != null && !StringExtensions.IsBlank(filter.Search))
        {
            parameters[ResourceStrings.Lookup(99494)] = ResourceStrings.Lookup(108158) + filter.Search + ResourceStrings.Lookup(108158);
            criteria.Add(ResourceStrings.Lookup(108156));
        }
        
        // The separator goes only between criteria, so two fixed criteria plus one optional
        // criterion give two separators.
        sql = sql + ResourceStrings.Lookup(108042) + string.Join(ResourceStrings.Lookup(108034), criteria);
        // This fragment is appended whatever the sort; the switch below may add to it.
        sql += ResourceStrings.Lookup(116858);
        
        // A Sort other than Metric or Imperial leaves the query ending with the fragment above.
        switch (filter.Sort)
        {
            case RepositoryBase.Metric:
                sql += ResourceStrings.Lookup(116849);
                break;
            
            case RepositoryBase.Imperial:
                sql += ResourceStrings.Lookup(116991);
                break;
        }

        return Database.QueryMany<RecipeItem>(sql, parameters);
    }

    public long NextId(string key)
    {
        var sql = ResourceStrings.Lookup(116516);
        var parameters = new Dictionary<string, object> { [ResourceStrings.Lookup(116610)] = key };
        
        // For example, a maximum of 12 gives 13; no matching row gives 0.
        var max = Database.QueryScalar<long?>(sql, parameters);
        if (max.HasValue)
        {
            return max.Value + 1;
        }
        
        return 0;
    }

    public IEnumerable<string> FetchRecipeNames(ItemList list)
    {
        var sql = ResourceStrings.Lookup(116667);
        
        var parameters = new Dictionary<string, object>
        {
            [ResourceStrings.Lookup(116420)] = list.Uid,
            [ResourceStrings.Lookup(119520)] = ResourceStrings.Lookup(119451)
        };
        
        return Database.QueryMany<string>(sql, parameters);
    }

    public IEnumerable<string> ListNames(ItemList list)
    {
        var sql = ResourceStrings.Lookup(119443);
        
        // Compared with FetchRecipeNames, this binds an extra boolean true alongside a constant
        // and the list's Uid, and runs a different looked-up query.
        var parameters = new Dictionary<string, object>
        {
            [ResourceStrings.Lookup(119049)] = true,
            [ResourceStrings.Lookup(119103)] = ResourceStrings.Lookup(119094),
            [ResourceStrings.Lookup(119086)] = list.Uid
        };

        return Database.QueryMany<string>(sql, parameters);
    }
    
    public IEnumerable<RecipeItem> ListForUser(Aisle aisle)
    {
        var sql = ResourceStrings.Lookup(129635);
        
        var parameters = new Dictionary<string, object>
        {
            [ResourceStrings.Lookup(129694)] = ResourceStrings.Lookup(129689),
            [ResourceStrings.Lookup(129368)] = aisle.Uid
        };
        
        return Database.QueryMany<RecipeItem>(sql, parameters);
    }
}
