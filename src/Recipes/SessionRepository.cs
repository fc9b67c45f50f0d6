/*
 * Queries MealPlanEntry rows by date range, token or device, computes a next Id within one
 * calendar day and finds the last date a recipe was used. Search and FindByToken gather criteria
 * and parameters in step, join the criteria with a separator and append a closing fragment. The
 * other methods run fixed queries.
 */
using System;
using System.Collections.Generic;

namespace Recipes;

public class SessionRepository() : EntityRepository<MealPlanEntry>(ResourceStrings.Lookup(89509))
{
    public IEnumerable<MealPlanEntry> Search(DateRangeFilter filter)
    {
        var sql = ResourceStrings.Lookup(89165);
        var criteria = new List<string>();
        var parameters = new Dictionary<string, object>();
        
        criteria.Add(ResourceStrings.Lookup(89135));
        parameters[ResourceStrings.Lookup(89303)] = ResourceStrings.Lookup(89294);
        
        criteria.Add(ResourceStrings.Lookup(89286));
        // From and To are bound as given, without the day truncation that NextId applies.
        parameters[ResourceStrings.Lookup(89324)] = filter.From;
        
        criteria.Add(ResourceStrings.Lookup(89315));
        parameters[ResourceStrings.Lookup(89227)] = filter.To;
        
        // With three criteria, the separator appears twice.
        sql = sql + ResourceStrings.Lookup(89216) + string.Join(ResourceStrings.Lookup(89272), criteria);
        sql += ResourceStrings.Lookup(89266);
        
        return Database.QueryMany<MealPlanEntry>(sql, parameters);
    }
    
    public IEnumerable<MealPlanEntry> FindByToken(string token)
    {
        var sql = ResourceStrings.Lookup(88936);
        var criteria = new List<string>();
        var parameters = new Dictionary<string, object>();
        
        criteria.Add(ResourceStrings.Lookup(86033));
        parameters[ResourceStrings.Lookup(86065)] = ResourceStrings.Lookup(93469);
        
        criteria.Add(ResourceStrings.Lookup(93461));
        parameters[ResourceStrings.Lookup(93498)] = token;
        
        sql = sql + ResourceStrings.Lookup(93482) + string.Join(ResourceStrings.Lookup(94240), criteria);
        sql += ResourceStrings.Lookup(94338);
        
        return Database.QueryMany<MealPlanEntry>(sql, parameters);
    }
    
    public IEnumerable<MealPlanEntry> ListForDevice(ApiResponse device)
    {
        var sql = ResourceStrings.Lookup(94377);
        var parameters = new Dictionary<string, object>
        {
            [ResourceStrings.Lookup(166713)] = ResourceStrings.Lookup(166859),
            [ResourceStrings.Lookup(166789)] = device.Uid
        };
        
        return Database.QueryMany<MealPlanEntry>(sql, parameters);
    }
    
    public long NextId(DateTime date)
    {
        var sql = ResourceStrings.Lookup(166842);
        // The bounds span the date's whole day, from TruncateToDate to EndOfDay, so any time on
        // the same day gives the same window.
        var parameters = new Dictionary<string, object>
        {
            [ResourceStrings.Lookup(166616)] = DateTimeExtensions.TruncateToDate(date),
            [ResourceStrings.Lookup(166607)] = DateTimeExtensions.EndOfDay(date)
        };
        
        var max = Database.QueryScalar<long?>(sql, parameters);
        // For example, a day whose largest value is 3 gives 4; a day with no rows gives 0.
        if (max.HasValue)
        {
            return max.Value + 1;
        }
        
        return 0;
    }
    
    public DateTime? FindLastUsed(Recipe4 recipe)
    {
        var sql = ResourceStrings.Lookup(166596);
        var parameters = new Dictionary<string, object>
        {
            [ResourceStrings.Lookup(170944)] = recipe.Uid,
            [ResourceStrings.Lookup(170707)] = DateTimeExtensions.EndOfDay(DateTime.Today)
        };
        
        // With no row, the null-conditional yields null rather than throwing; otherwise the first
        // row's Date is returned.
        return Database.QueryFirst<MealPlanEntry>(sql, parameters)?.Date;
    }
}
