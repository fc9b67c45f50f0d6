/*
 * Imports recipes from an uploaded SQLite database. Parse copies the stream to a temporary file,
 * opens it without connection pooling and turns every ZRKRECIPE row into a new recipe.
 * Ingredients, directions and categories come from helper queries keyed by the row's Z_PK, and a
 * photo is downloaded when a URL is present. The connection lives in the temporaryDatabase field
 * so the Bind helpers can query it, which means they only work while Parse holds it open. A
 * finally block closes the connection and deletes the temporary file whatever happens during the
 * import.
 */
using System.Collections.Generic;
using System.IO;

using Microsoft.Data.Sqlite;

namespace Recipes;

internal class SqliteRecipeParser : RecipeImporter
{
    private SqliteConnection temporaryDatabase;

    public override int Parse(Stream stream)
    {
        string filepath = Path.GetTempFileName();
        // The copy must be closed before SQLite opens the file, because the file stream is held
        // with FileShare.None.
        using (var fileStream = new FileStream(filepath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 4096))
        {
            stream.CopyTo(fileStream);
        }

        try
        {
            // Without pooling, Close releases the file handle, so the temp file can be deleted.
            temporaryDatabase = new SqliteConnection("Data Source=" + filepath + ";Pooling=False");
            temporaryDatabase.Open();

            string selectSql = "SELECT * FROM ZRKRECIPE";
            foreach (ColumnReader row in SqliteExtensions.QueryRows(temporaryDatabase, selectSql, null))
            {
                ThrowIfCancelled();
                // Each row is checked against the limit before it is built. Rows are never matched
                // against stored recipes, so every row yields a new Recipe4.
                CheckLimit(1);
                long ent = row.GetValue<long>("Z_PK");
                Recipe4 recipe = new Recipe4();
                recipe.Name = row.GetValue<string>("ZNAME", "");
                recipe.Description = row.GetValue<string>("ZDESC", "");
                recipe.Servings = row.GetValue<string>("ZSERVINGS", "");
                recipe.CookTime = row.GetValue<string>(ResourceStrings.Lookup(20161), "");
                recipe.TotalTime = row.GetValue<string>("ZTOTALTIME", "");
                recipe.Notes = row.GetValue<string>("ZNOTES", "");
                recipe.Source = row.GetValue<string>("ZSOURCE", "");
                recipe.SourceUrl = row.GetValue<string>("ZSOURCEURL", "");
                // Ingredients, steps and categories are looked up by the row's Z_PK value.
                recipe.Ingredients = BindIngredients(ent);
                recipe.Directions = BindSteps(ent);

                foreach (string categoryName in BindCategories(ent))
                {
                    AssignCategory(categoryName, recipe);
                }

                string photoUrl = row.GetValue<string>("ZPHOTOURLLARGE", "");
                if (!string.IsNullOrEmpty(photoUrl))
                {
                    try
                    {
                        // Blocks on the download. Any failure is logged and the recipe is still
                        // imported without a thumbnail.
                        byte[] imgData = ImageService.Instance.DownloadBytesWithReferrerAsync(photoUrl, null).Result;
                        AddThumbnail(imgData, recipe);
                    }
                    catch (System.Exception ex)
                    {
                        TraceLog.LogError(ResourceStrings.Lookup(19253) + photoUrl + ResourceStrings.Lookup(19243) + ex.Message);
                    }
                }

                NormalizeRecipe(recipe, true);
                ImportedCount++;
            }
        }
        finally
        {
            // Guards against a failure before the connection was assigned.
            if (temporaryDatabase != null)
            {
                temporaryDatabase.Close();
            }
            // Cleanup imported file
            if (File.Exists(filepath))
            {
                File.Delete(filepath);
            }
        }

        return ImportedCount;
    }

    /// <summary>
    /// Builds the ingredients text. Each row from the first query contributes its ZINGREDIENT text
    /// with a suffix, followed by the amount-and-text lines of rows whose Z14_ORDEBY equals that
    /// row's Z14_PARENT. All pieces are joined with one separator and trimmed, so an entity without
    /// rows yields an empty string.
    /// </summary>
    private string BindIngredients(long idEntity)
    {
        List<string> result = new();
        string selectIngredientsSql = "SELECT * FROM ZRKRECIPEINGREDIENT WHERE Z_ENT = @idEntity AND Z_OPT IS 1 ORDER BY Z_OPT ASC";
        Dictionary<string, object> whereEntity = new Dictionary<string, object> { { "@idEntity", idEntity } };

        foreach (ColumnReader row in SqliteExtensions.QueryRows(temporaryDatabase, selectIngredientsSql, whereEntity))
        {
            long idUidIngredient = row.GetValue<long>("Z14_PARENT");
            string? ingredient = row.GetValue<string>("ZINGREDIENT");
            if (!string.IsNullOrEmpty(ingredient))
            {
                result.Add(ingredient + ResourceStrings.Lookup(18997));
            }

            // Reassigning the variable does not change the outer loop, whose query text was
            // already passed to QueryRows.
            selectIngredientsSql = "SELECT * FROM ZRKRECIPEINGREDIENT WHERE Z_ENT = @idEntity AND Z14_ORDEBY = @idUidIngredient";
            Dictionary<string, object> whereOrderby = new Dictionary<string, object> { { "@idEntity", idEntity }, { "@idUidIngredient", idUidIngredient } };
            foreach (ColumnReader rowIng in SqliteExtensions.QueryRows(temporaryDatabase, selectIngredientsSql, whereOrderby))
            {
                string amount = rowIng.GetValue<string>(ResourceStrings.Lookup(28276));
                string ing = rowIng.GetValue<string>(ResourceStrings.Lookup(31078));
                result.Add((amount + ResourceStrings.Lookup(31152) + ing).Trim());
            }
        }
        return string.Join(ResourceStrings.Lookup(31150), result).Trim();
    }

    /// <summary>
    /// Follows the same two-level pattern as BindIngredients. Each step row adds its direction with
    /// a suffix, then the rows the second query finds for that row's group value are added
    /// unchanged. Everything is joined with one separator and trimmed.
    /// </summary>
    private string BindSteps(long idEntity)
    {
        List<string> result = new();
        string selectStepsSql = "SELECT * FROM ZRKRECIPESTEP WHERE Z_ENT = @idEntity";
        Dictionary<string, object> where = new Dictionary<string, object> { { "@idEntity", idEntity } };
        foreach (ColumnReader row in SqliteExtensions.QueryRows(temporaryDatabase, selectStepsSql, where))
        {
            long idGroup = row.GetValue<long>(ResourceStrings.Lookup(30724));
            string direction = row.GetValue<string>("ZDIRECTION");
            if (!string.IsNullOrEmpty(direction))
            {
                result.Add(direction + ResourceStrings.Lookup(30781));
            }

            selectStepsSql = ResourceStrings.Lookup(30779);
            Dictionary<string, object> whereGroup = new Dictionary<string, object> { { ResourceStrings.Lookup(30961), idGroup } };
            foreach (ColumnReader rowStep in SqliteExtensions.QueryRows(temporaryDatabase, selectStepsSql, whereGroup))
            {
                string step = rowStep.GetValue<string>(ResourceStrings.Lookup(30953));
                result.Add(step);
            }
        }
        return string.Join(ResourceStrings.Lookup(103975), result).Trim();
    }

    /// <summary>
    /// Resolves categories through the Z_14CATEGORIES link table. Blank names are dropped but
    /// duplicates are kept, and each name later goes to AssignCategory.
    /// </summary>
    private List<string> BindCategories(long idEntity)
    {
        List<string> result = new();
        string selectCategoriesSql = "SELECT * FROM ZRKRECIPECATEGORY WHERE Z_PK IN (SELECT Z14_CATEGORIES FROM Z_14CATEGORIES WHERE Z_14RECIPES = @idEntity)";
        Dictionary<string, object> where = new Dictionary<string, object> { { "@idEntity", idEntity } };
        foreach (ColumnReader row in SqliteExtensions.QueryRows(temporaryDatabase, selectCategoriesSql, where))
        {
            string name = row.GetValue<string>("ZNAME");
            if (!string.IsNullOrEmpty(name))
            {
                result.Add(name);
            }
        }
        return result;
    }
}
