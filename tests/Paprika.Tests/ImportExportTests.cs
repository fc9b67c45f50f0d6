using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Recipes;
using Xunit;

namespace Paprika.Tests;

public class ImportExportTests
{
    // Importers are made without their constructor, which asks the database for the current cookbook.
    private static T Bare<T>() => (T)RuntimeHelpers.GetUninitializedObject(typeof(T));

    private class JsonProbe : JsonRecipeParser
    {
        public void Validate(JObject item) => ValidateReferences(item);
        public string Read(Stream stream) => ReadText(stream);
    }

    // A small database in the other app's layout: two recipes, each in its own category.
    private static string BuildRecipeDatabase()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sqlite");
        using var conn = new SqliteConnection("Data Source=" + path + ";Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "CREATE TABLE ZRKRECIPE (Z_PK INTEGER, Z_ENT INTEGER, ZNAME TEXT);" +
            "CREATE TABLE ZRKRECIPECATEGORY (Z_PK INTEGER, ZNAME TEXT); CREATE TABLE Z_14CATEGORIES (Z_14RECIPES INTEGER, Z14_CATEGORIES INTEGER);" +
            "INSERT INTO ZRKRECIPE VALUES (1, 14, 'Soup'), (2, 14, 'Cake');" +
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
    }

    [Fact]
    public void ImportStopsWhenTheDailyQuotaIsUsedUp()
    {
        var parser = Bare<SqliteRecipeParser>();
        parser.LimitCheck = count => false;
        using var stream = File.OpenRead(BuildRecipeDatabase());

        var stopped = Assert.Throws<ImportCanceledException>(() => parser.Parse(stream));
        Assert.Equal(0, stopped.ImportedCount);
    }

    [Fact]
    public void ExportedGzipJsonReadsBackAndPlainJsonToo()
    {
        string json = "{\"name\":\"Soup\",\"cook_time\":\"30 min\"}";
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var entry = new BinaryWriter(archive.CreateEntry("Soup.json.gz").Open()))
            entry.Write(json.CompressGzip());
        zip.Position = 0;
        var parser = Bare<JsonProbe>();

        using (var archive = new ZipArchive(zip, ZipArchiveMode.Read))
        using (var entry = archive.GetEntry("Soup.json.gz").Open())
            Assert.Equal(json, parser.Read(entry));
        Assert.Equal(json, parser.Read(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json))));
    }

    [Fact]
    public void RecipeTimesAreFreeText()
    {
        Bare<JsonProbe>().Validate(JObject.Parse("{\"name\":\"Soup\",\"cook_time\":\"30 min\",\"prep_time\":\"1 h 10\"}"));
    }

    [Fact]
    public void MailHasOneSenderAndSkipsBlankRecipients()
    {
        var create = typeof(MailSender).GetMethod("CreateMessage", BindingFlags.NonPublic | BindingFlags.Static);
        var message = (MimeKit.MimeMessage)create.Invoke(null, new object[] { " me@example.com ", "Soup", "<p>Soup</p>", new[] { "a@example.com", " ", "b@example.com" }, null });

        Assert.Single(message.From);
        Assert.Equal(new[] { "a@example.com", "b@example.com" }, message.To.Mailboxes.Select(m => m.Address));
    }

    [Fact]
    public void MailSettingsReadBackAsStored()
    {
        Assert.Equal(MailSender.MailProvider.Gmail, MailProviderExtensions.ParseProvider(MailSender.MailProvider.Gmail.GetName()));
        Assert.Equal(MailSender.SecurityMode.StartTls, SecurityModeExtensions.ParseSecurityMode(MailSender.SecurityMode.StartTls.GetName()));
        Assert.Equal(MailSender.MailProvider.Smtp, MailProviderExtensions.ParseProvider(null));
    }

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
