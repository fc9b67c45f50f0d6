/*
 * Reads and appends TimerEntry rows. It derives from RepositoryBase rather than EntityRepository,
 * so none of the sync-aware methods apply.
 */
using System;
using System.Collections.Generic;

namespace Recipes;

public class LogRepository() : RepositoryBase<TimerEntry>(ResourceStrings.Lookup(178633))
{
    public IEnumerable<TimerEntry> Entries(DisplayNameFilter filter)
    {
        // The filter is not used; the same fixed query runs on every call.
        var sql = ResourceStrings.Lookup(178683);
        
        return Database.QueryMany<TimerEntry>(sql, null);
    }
    
    public void RecordTime()
    {
        var sql = ResourceStrings.Lookup(178620);
        // The current time is bound as is, without the whole-second truncation that
        // DeviceRepository.Touch applies.
        var parameters = new Dictionary<string, object> { [ResourceStrings.Lookup(178296)] = DateTime.Now };
        
        Database.Execute(sql, parameters);
    }
}
