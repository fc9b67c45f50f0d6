/*
 * Key-value settings stored as ConfigEntry rows. GetSettingsMap loads every entry into a
 * Name-to-Content dictionary, and GetSettingValue reads one value by key. SaveSetting and
 * DeleteSetting write by key. All statements and parameter names are resource strings.
 */
using System.Collections.Generic;

namespace Recipes;

public class SettingStore : ItemGrouping<ConfigEntry>
{
    public SettingStore() : base(ResourceStrings.Lookup(24517))
    {
    }

    public Dictionary<string, string> GetSettingsMap()
    {
        var di = new Dictionary<string, string>();
        var sql = ResourceStrings.Lookup(28247);
        foreach (var entry in Database.QueryMany<ConfigEntry>(sql, null))
        {
            // The indexer is used instead of Add, so duplicate names keep the last row's Content
            // rather than throwing.
            di[entry.Name] = entry.Content;
        }

        return di;
    }

    public string GetSettingValue(string key)
    {
        var sql = ResourceStrings.Lookup(28321);
        var parameters = new Dictionary<string, object>
        {
            {ResourceStrings.Lookup(28008), key}
        };
        // Returns whatever QuerySingle<string> yields for the key, without conversion.
        return Database.QuerySingle<string>(sql, parameters);
    }

    public void SaveSetting(string key, string value)
    {
        var sql = ResourceStrings.Lookup(27933);
        var parameters = new Dictionary<string, object>
        {
            {ResourceStrings.Lookup(29507), key},
            {ResourceStrings.Lookup(29564), value}
        };
        // Binds the key and value to one resource statement.
        Database.Execute(sql, parameters);
    }

    public void DeleteSetting(string key)
    {
        var sql = ResourceStrings.Lookup(67697);
        var parameters = new Dictionary<string, object>
        {
            {ResourceStrings.Lookup(66635), key}
        };
        // Binds only the key.
        Database.Execute(sql, parameters);
    }
}
