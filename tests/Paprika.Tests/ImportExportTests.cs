using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using Recipes;
using Xunit;

namespace Paprika.Tests;

public class ImportExportTests
{
    // Importers are made without their constructor, which asks the database for the current cookbook.
    private static T Bare<T>() => (T)RuntimeHelpers.GetUninitializedObject(typeof(T));

    // A small database in the other app's layout: recipes 1 and 2, each in its own category, and
    // an empty recipe table.
    private static string BuildRecipeDatabase()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sqlite");
        using var conn = new SqliteConnection("Data Source=" + path + ";Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "CREATE TABLE ZRKRECIPE (Z_PK INTEGER); CREATE TABLE ZRKRECIPECATEGORY (Z_PK INTEGER, ZNAME TEXT); CREATE TABLE Z_14CATEGORIES (Z_14RECIPES INTEGER, Z14_CATEGORIES INTEGER);" +
            "INSERT INTO ZRKRECIPECATEGORY VALUES (5, 'Starters'), (6, 'Baking'); INSERT INTO Z_14CATEGORIES VALUES (1, 5), (2, 6);";
        cmd.ExecuteNonQuery();
        return path;
    }

    [Fact]
    public void SqliteImporterReadsTheCategoriesOfEachRecipe()
    {
        string path = BuildRecipeDatabase();
        using var conn = new SqliteConnection("Data Source=" + path + ";Pooling=False");
        conn.Open();
        var parser = Bare<SqliteRecipeParser>();
        typeof(SqliteRecipeParser).GetField("temporaryDatabase", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(parser, conn);
        var bind = typeof(SqliteRecipeParser).GetMethod("BindCategories", BindingFlags.NonPublic | BindingFlags.Instance);

        Assert.Equal(new[] { "Baking" }, (List<string>)bind.Invoke(parser, new object[] { 2L }));
        Assert.Equal(new[] { "Starters" }, (List<string>)bind.Invoke(parser, new object[] { 1L }));

        // Parse copies the stream to a temp file and deletes it at the end; no handle may stay
        // open on it, or the delete fails on Windows.
        static string[] DeletedFiles() => new DirectoryInfo("/proc/self/fd").GetFiles().Select(f => f.LinkTarget).Where(t => t != null && t.EndsWith(" (deleted)")).ToArray();
        var before = DeletedFiles();
        using (var stream = File.OpenRead(path))
        {
            Assert.Equal(0, Bare<SqliteRecipeParser>().Parse(stream));
        }
        Assert.Empty(DeletedFiles().Except(before));
    }

    [Fact]
    public void MailHasOneSenderAndSkipsBlankRecipients()
    {
        var create = typeof(MailSender).GetMethod("CreateMessage", BindingFlags.NonPublic | BindingFlags.Static);
        var message = (MimeKit.MimeMessage)create.Invoke(null, new object[] { " me@example.com ", "Soup", "<p>Soup</p>", new[] { "a@example.com", " ", "b@example.com" }, null });

        Assert.Single(message.From);
        Assert.Equal(new[] { "a@example.com", "b@example.com" }, message.To.Mailboxes.Select(m => m.Address));
    }

    // The export dialog accepts a typed file name only when IsValidFileName holds; an import names
    // its source after the host of an http or https address.
    [Fact]
    public void PlainFileNamesAreValidAndHttpAddressesGiveTheirHost()
    {
        Assert.True(StringExtensions.IsValidFileName("Dinner recipes"));
        Assert.False(StringExtensions.IsValidFileName(""));
        Assert.Equal("Example.com", StringExtensions.ExtractHost("http://www.example.com/pie"));
        Assert.Equal("Example.com", StringExtensions.ExtractHost("https://www.example.com/pie"));
    }
}
