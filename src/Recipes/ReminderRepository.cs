/*
 * Lists MealPlan rows, appending an order suffix chosen by the filter's Field. Name and Id each
 * have a suffix, and any other value leaves the base query unchanged.
 */
using System.Collections.Generic;

namespace Recipes;

public class ReminderRepository() : EntityRepository<MealPlan>(ResourceStrings.Lookup(178280))
{
    public IEnumerable<MealPlan> Search(ViewFilter filter)
    {
        var sql = ResourceStrings.Lookup(178274);
        var parameters = new Dictionary<string, object> { [ResourceStrings.Lookup(178230)] = ResourceStrings.Lookup(178225) };
        
        switch (filter.Field)
        {
            case CookbookSortKey.Name:
                sql += ResourceStrings.Lookup(178217);
                break;
            
            case CookbookSortKey.Id:
                sql += ResourceStrings.Lookup(178423);
                break;
        }
        
        return Database.QueryMany<MealPlan>(sql, parameters);
    }
}
