/*
 * Imports recipes from a YAML stream whose root is either one mapping or a sequence of mappings;
 * each mapping becomes a Recipe4 through ParseRecipe. Sequence entries that are not mappings are
 * skipped, but they still count in TotalCount. Any other root shape imports nothing. Each recipe
 * is checked for cancellation and the import limit before it is built, and its photo, categories
 * and normalization follow in a fixed order.
 */
using System.IO;
using YamlDotNet.Serialization;
using System.Collections.Generic;

namespace Recipes;

internal class RecipeYamlParser : RecipeImporter
{
    public override int Parse(Stream stream)
    {
        using (StreamReader reader = new StreamReader(stream))
        {
            Deserializer deserializer = new Deserializer();
            object document = deserializer.Deserialize(reader);
            if (document is Dictionary<object, object> recipeValues)
            {
                this.ParseRecipe(recipeValues);
                this.ImportedCount++;
            }
            else if (document is List<object> recipeList)
            {
                // TotalCount is set only for a sequence root; a single mapping only raises
                // ImportedCount.
                this.TotalCount = recipeList.Count;
                foreach (object item in recipeList)
                {
                    if (item is Dictionary<object, object> values)
                    {
                        this.ParseRecipe(values);
                        this.ImportedCount++;
                    }
                }
            }
        }
        // Returns ImportedCount, which lives on the instance, so a second Parse on the same
        // importer adds to the first call's count.
        return this.ImportedCount;
    }

    /// <summary>
    /// Cancellation and the limit are checked before any field is read, so a stopped import builds
    /// no partial recipe.
    /// </summary>
    private void ParseRecipe(Dictionary<object, object> values)
    {
        this.ThrowIfCancelled();
        this.CheckLimit(1);
        Recipe4 recipe = new Recipe4()
        {
            Name = (string)DictionaryExtensions.GetValueOrNull<object, object>(values, ResourceStrings.Lookup(103747)),
            CookTime = (string)DictionaryExtensions.GetValueOrNull<object, object>(values, ResourceStrings.Lookup(103804)),
            PrepTime = (string)DictionaryExtensions.GetValueOrNull<object, object>(values, ResourceStrings.Lookup(103790)),
            TotalTime = (string)DictionaryExtensions.GetValueOrNull<object, object>(values, ResourceStrings.Lookup(103706)),
            Difficulty = (string)DictionaryExtensions.GetValueOrNull<object, object>(values, ResourceStrings.Lookup(103697)),
            Ingredients = (string)DictionaryExtensions.GetValueOrNull<object, object>(values, ResourceStrings.Lookup(103684)),
            Directions = (string)DictionaryExtensions.GetValueOrNull<object, object>(values, ResourceStrings.Lookup(103736)),
            Notes = (string)DictionaryExtensions.GetValueOrNull<object, object>(values, ResourceStrings.Lookup(103727)),
            Description = (string)DictionaryExtensions.GetValueOrNull<object, object>(values, ResourceStrings.Lookup(103713)),
            Source = (string)DictionaryExtensions.GetValueOrNull<object, object>(values, ResourceStrings.Lookup(103893)),
            Servings = (string)DictionaryExtensions.GetValueOrNull<object, object>(values, ResourceStrings.Lookup(103884)),
            SourceUrl = (string)DictionaryExtensions.GetValueOrNull<object, object>(values, ResourceStrings.Lookup(103877)),
            ImageUrl = (string)DictionaryExtensions.GetValueOrNull<object, object>(values, ResourceStrings.Lookup(103926)),
            NutritionalInfo = (string)DictionaryExtensions.GetValueOrNull<object, object>(values, ResourceStrings.Lookup(103910))
        };
        string ratingText = (string)DictionaryExtensions.GetValueOrNull<object, object>(values, ResourceStrings.Lookup(103831));
        int rating;
        if (ratingText != null && int.TryParse(ratingText, out rating))
        {
            // Parsed ratings are clamped to 0–5: "9" gives 5, "-2" gives 0, and text that isn't an
            // integer leaves Rating unset.
            recipe.Rating = global::System.Math.Max(0, global::System.Math.Min(rating, 5));
        }
        string favoriteText = (string)DictionaryExtensions.GetValueOrNull<object, object>(values, ResourceStrings.Lookup(103822));
        bool favorite;
        // Only text that bool.TryParse accepts, such as "true" or "False", sets OnFavorites; other
        // values leave it unset.
        if (favoriteText != null && bool.TryParse(favoriteText, out favorite))
        {
            recipe.OnFavorites = favorite;
        }
        string photoData = DictionaryExtensions.GetValueOrNull<object, object>(values, ResourceStrings.Lookup(103811)) as string;
        List<RecipePhoto> photos = new List<RecipePhoto>();
        if (photoData != null)
        {
            // Convert.FromBase64String throws FormatException on text that isn't valid base64,
            // which stops the whole parse.
            byte[] photoBytes = global::System.Convert.FromBase64String(photoData);
            if (photoBytes != null)
            {
                this.AddImage(photoBytes, recipe, photos, ImageService.ExifOrientation.Normal, false);
            }
        }
        // Each category entry is cast to string, so a sequence holding nested mappings or lists
        // would throw InvalidCastException here.
        if (DictionaryExtensions.GetValueOrNull<object, object>(values, ResourceStrings.Lookup(103869)) is List<object> categories)
        {
            foreach (object category in categories)
            {
                this.AssignCategory((string)category, recipe);
            }
        }
        // Images are saved after categories are assigned and before NormalizeRecipe runs on the
        // finished recipe.
        this.SaveImages(photos);
        this.NormalizeRecipe(recipe, true);
    }
}
