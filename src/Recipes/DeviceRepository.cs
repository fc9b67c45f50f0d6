/*
 * Reads ApiResponse rows from its table: all of them, the first matching a kind, or the first from
 * a fixed query. Touch stamps one row with the present time through the base SetField.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Recipes;

public class DeviceRepository() : EntityRepository<ApiResponse>(ResourceStrings.Lookup(66991))
{
    /// <summary>
    /// The filter is not used; the result is the same as FetchAll.
    /// </summary>
    public List<ApiResponse> Fetch(AisleOrderFilter filter)
    {
        return FetchAll();
    }
    
    public List<ApiResponse> FetchAll()
    {
        var sql = ResourceStrings.Lookup(77308);
        var parameters = new Dictionary<string, object> { [ResourceStrings.Lookup(77237)] = ResourceStrings.Lookup(73924) };
        
        // ToList hands the caller a concrete List it can index and change.
        return Database.QueryMany<ApiResponse>(sql, parameters).ToList();
    }
    
    public ApiResponse FindByKind(ApiResponse.SlotTime kind)
    {
        var sql = ResourceStrings.Lookup(73980);
        var parameters = new Dictionary<string, object>
        {
            [ResourceStrings.Lookup(73896)] = ResourceStrings.Lookup(73891),
            [ResourceStrings.Lookup(81751)] = (long)kind
        };
        
        return Database.QueryFirst<ApiResponse>(sql, parameters);
    }
    
    public ApiResponse FindCurrent()
    {
        var sql = ResourceStrings.Lookup(78416);
        var parameters = new Dictionary<string, object> { [ResourceStrings.Lookup(78376)] = ResourceStrings.Lookup(78371) };
        
        return Database.QueryFirst<ApiResponse>(sql, parameters);
    }
    
    public void Touch(ApiResponse device)
    {
        // SetField throws for an Id of 0, so the device must already be saved. The time is cut to
        // whole seconds, e.g. 10:15:42.738 is written as 10:15:42.
        SetField(device, ResourceStrings.Lookup(78555), DateTimeExtensions.TruncateToSecond(DateTime.Now));
    }
}
