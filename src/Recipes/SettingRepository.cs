/*
 * Stores NutrientSet values keyed by a string held in RecipeUid, one row per key. Reads go through
 * FindSettingByKey, and writes go through the private Save, which builds its statement from the
 * repository schema. An empty value can be handled in three ways depending on the caller: a blank
 * row is written, the row is deleted, or nothing happens.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Recipes;

public class SettingRepository : ItemGrouping<RecipeNutrition>
{
    public SettingRepository() : base(ResourceStrings.Lookup(17532))
    {
    }

    public RecipeNutrition FindSettingByKey(string key)
    {
        var query = ResourceStrings.Lookup(17510);
        var parameters = new Dictionary<string, object>();
        parameters[ResourceStrings.Lookup(17626)] = key;
        return Database.QuerySingle<RecipeNutrition>(query, parameters);
    }

    /// <summary>
    /// Null is returned for a null key, a missing row, or a row without data.
    /// </summary>
    public NutrientSet GetSettingValue(string key)
    {
        if (key == null)
        {
            return null;
        }

        var setting = FindSettingByKey(key);
        if (setting == null || !setting.HasData)
        {
            return null;
        }

        return setting.Nutrients;
    }

    public void SetSetting(string key, NutrientSet value)
    {
        var existing = FindSettingByKey(key);
        // A null or empty value replaces a row that has data with a blank row for the same key;
        // Nutrients and Version are left unset. If there is no row, or the row already lacks data,
        // nothing is written.
        if (value == null || value.IsEmpty)
        {
            if (existing != null && existing.HasData)
            {
                Save(new RecipeNutrition { RecipeUid = key });
            }

            return;
        }

        // Direct writes always record version 2.
        var setting = new RecipeNutrition { RecipeUid = key, Nutrients = value, Version = 2L };
        Save(setting);
    }

    public void SetSettingFromToken(string key, JToken token)
    {
        var value = RecipeNutrition.FromJson(token, out long version);
        // An empty parsed value deletes the row here, whereas UpdateSettingFromToken keeps a blank
        // row.
        if (value.IsEmpty)
        {
            DeleteSetting(key);
            return;
        }

        Save(new RecipeNutrition { RecipeUid = key, Nutrients = value, Version = version });
    }

    public void UpdateSettingFromToken(string key, JToken token)
    {
        // A null token leaves the stored setting untouched.
        if (token is null)
        {
            return;
        }

        var value = RecipeNutrition.FromJson(token, out long version);
        if (value.IsEmpty)
        {
            SetSetting(key, null);
            return;
        }

        Save(new RecipeNutrition { RecipeUid = key, Nutrients = value, Version = version });
    }

    public void DeleteSetting(string key)
    {
        var query = ResourceStrings.Lookup(17617);
        var parameters = new Dictionary<string, object>();
        parameters[ResourceStrings.Lookup(17597)] = key;
        Database.Execute(query, parameters);
    }

    public void DeleteUnlockedSetting(string key)
    {
        // Only a row that exists but has no data is deleted. Rows with data are kept.
        var existing = FindSettingByKey(key);
        if (existing != null && !existing.HasData)
        {
            DeleteSetting(key);
        }
    }

    private void Save(RecipeNutrition setting)
    {
        // Every schema column not marked IsIgnoredOnWrite is written. Each value name is the
        // property name with the same looked-up prefix, so the setting object's properties supply
        // the values by name.
        var columns = LoadSchema().Where(column => !column.IsIgnoredOnWrite).ToList();
        var columnNames = string.Join(ResourceStrings.Lookup(17580), columns.Select(column => column.ColumnName));
        var valueNames = string.Join(ResourceStrings.Lookup(17580), columns.Select(column => ResourceStrings.Lookup(17267) + column.PropertyName));

        Database database = Database;
        database.Execute($"{ResourceStrings.Lookup(17246)}{columnNames}{ResourceStrings.Lookup(17278)}{valueNames}{ResourceStrings.Lookup(17269)}", setting);
    }
}
