using Microsoft.Data.Sqlite;
using Recipes;
using Xunit;

namespace Paprika.Tests;

public class ImportExportTests
{
    // The SQLite importer names its parameters "@key" in both the SQL and the key.
    [Fact]
    public void SqliteRowsBindParametersByTheirGivenNames()
    {
        using var conn = new SqliteConnection("Data Source=:memory:");
        conn.Open();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "CREATE TABLE ZRKRECIPECATEGORY (Z_PK INTEGER, ZNAME TEXT); CREATE TABLE Z_14CATEGORIES (Z_14RECIPES INTEGER, Z14_CATEGORIES INTEGER);" +
                "INSERT INTO ZRKRECIPECATEGORY VALUES (1, 'Soup'), (2, 'Cake'); INSERT INTO Z_14CATEGORIES VALUES (7, 1), (8, 2);";
            cmd.ExecuteNonQuery();
        }
        var names = conn.QueryRows("SELECT * FROM ZRKRECIPECATEGORY WHERE Z_PK IN (SELECT Z14_CATEGORIES FROM Z_14CATEGORIES WHERE Z_14RECIPES = @idEntity)",
            new Dictionary<string, object> { { "@idEntity", 8L } }).Select(row => row.GetValue<string>("ZNAME")).ToList();
        Assert.Equal(new[] { "Cake" }, names);
    }
}
