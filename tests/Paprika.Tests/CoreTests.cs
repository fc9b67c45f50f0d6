using System.Linq;
using Recipes;
using Xunit;

namespace Paprika.Tests;

public class CoreTests
{
    [Fact]
    public void RowColumnsFillThePropertiesNamedByTheirColumnAttribute()
    {
        // Settings rows are read through Dapper with this map: column "value" fills Content.
        var map = new ColumnTypeMap(typeof(ConfigEntry));

        Assert.Equal(nameof(ConfigEntry.Content), map.GetMember("value").Property.Name);
        Assert.Equal(nameof(ConfigEntry.Name), map.GetMember("name").Property.Name);
    }

    [Fact]
    public void WrittenColumnsAreTheAttributedPropertiesWithTheRowIdAsKey()
    {
        // RepositoryBase writes every listed column except the key; computed properties such as
        // DisplayName have no column and are never listed.
        var columns = new ColumnMapCache().GetColumns(typeof(TimerEntry));

        Assert.Equal(new[] { "completion_date", "current_time", "id", "name", "recipe_uid", "total_time" },
            columns.Select(c => c.ColumnName).OrderBy(n => n));
        Assert.Equal("id", Assert.Single(columns, c => c.IsPrimaryKey).ColumnName);
        Assert.DoesNotContain(columns, c => c.IsIgnoredOnWrite);
    }
}
