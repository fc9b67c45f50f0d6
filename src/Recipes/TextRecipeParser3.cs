/*
 * Imports plain-text recipes packed in a zip archive. Parse opens every entry whose extension
 * matches a configured value, and ImportSingleTextRecipe reads it line by line. Lines with a known
 * prefix set one field, three marker lines switch which list the following lines are collected
 * into, and other lines before any marker are dropped. FinalizeRecipe applies the collected lists
 * and categories, but it is only reached when the name prefix was seen. As a result, each entry
 * produces at most one recipe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace Recipes;

/// <summary>
/// Once upon a time, the Paprika single recipe export was a plain text file.
/// </summary>
internal class TextRecipeParser3 : RecipeImporter
{
    
    #region methods

    /// <inheritdoc />
    public override int Parse(Stream stream)
    {
        using ZipArchive archive = new(stream, ZipArchiveMode.Read);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Only the entry's file name is examined, lowered and without its dot, so folder names
            // inside the archive do not matter.
            if (Path.GetExtension(entry.Name).ToLower().TrimStart('.') == ResourceStrings.Lookup(12314))
            {
                using Stream entryStream = entry.Open();
                ImportSingleTextRecipe(entryStream);
            }
        }

        return ImportedCount;
    }

    /// <summary>
    /// Imports recipe as plain text
    /// </summary>
    /// <param name="stream"></param>
    private void ImportSingleTextRecipe(Stream stream)
    {
        Recipe4 recipe = new Recipe4();
        // Tracks which section the next unprefixed lines belong to: Title collects ingredients,
        // Description collects directions, Notes collects notes, and None discards them.
        SearchField strutState = SearchField.None;

        bool recipeStarted = false;
        List<string> ingredientLines = new();
        List<string> directionsLines = new();
        List<string> notesLines = new();
        List<string> categoryNames = new();

        foreach (string line in StreamExtensions.ReadLines(stream, null))
        {
            string trimmedLine = line.Trim();
            // Prefixes are tested in order and the first match wins, so a line starting with an
            // earlier prefix never reaches a later test. This branch marks the recipe as started
            // even when its value is empty.
            if (trimmedLine.StartsWith(ResourceStrings.Lookup(12290)))
            {
                // recipe import begins
                recipeStarted = true;
                string value = SplitByValue(trimmedLine);
                if (!string.IsNullOrEmpty(value))
                {
                    recipe.Name = value;
                }
            }
            else if (trimmedLine.StartsWith(ResourceStrings.Lookup(23325)))
            {
                string value = SplitByValue(trimmedLine);
                if (!string.IsNullOrEmpty(value))
                {
                    recipe.Description = value;
                }

            }
            else if (trimmedLine.StartsWith(ResourceStrings.Lookup(23310)))
            {
                string value = SplitByValue(trimmedLine);
                if (!string.IsNullOrEmpty(value))
                {
                    recipe.Source = value;
                }

            }
            else if (trimmedLine.StartsWith(ResourceStrings.Lookup(23302)))
            {
                string value = SplitByValue(trimmedLine);
                if (!string.IsNullOrEmpty(value))
                {
                    recipe.SourceUrl = value;
                }

            }
            else if (trimmedLine.StartsWith(ResourceStrings.Lookup(23204)))
            {
                string value = SplitByValue(trimmedLine);
                if (!string.IsNullOrEmpty(value))
                {
                    recipe.Servings = value;
                }

            }
            else if (trimmedLine.StartsWith(ResourceStrings.Lookup(22879)))
            {
                string value = SplitByValue(trimmedLine);
                if (!string.IsNullOrEmpty(value))
                {
                    recipe.CookTime = value;
                }

            }
            else if (trimmedLine.StartsWith(ResourceStrings.Lookup(24722)))
            {
                string value = SplitByValue(trimmedLine);
                if (!string.IsNullOrEmpty(value))
                {
                    recipe.TotalTime = value;
                }

            }
            else if (trimmedLine.StartsWith(ResourceStrings.Lookup(24764)))
            {
                string value = SplitByValue(trimmedLine);
                if (!string.IsNullOrEmpty(value))
                {
                    // Categories on one line are split by a regular expression, and every
                    // resulting piece, empty ones included, is kept.
                    string[] categories = Regex.Split(value, ResourceStrings.Lookup(24752));
                    foreach (string category in categories)
                    {
                        categoryNames.Add(category);
                    }
                }

            }
            else if (trimmedLine.StartsWith(ResourceStrings.Lookup(24744)))
            {
                string value = SplitByValue(trimmedLine);
                if (string.IsNullOrEmpty(value))
                {
                    continue;
                }
                try
                {
                    // Blocks on the download. A failure is logged and parsing moves on to the next
                    // line, leaving the recipe without a thumbnail.
                    var thumbnail = ImageService.Instance.DownloadBytesWithReferrerAsync(value, null).Result;
                    AddThumbnail(thumbnail, recipe);
                }
                catch (Exception ex)
                {
                    TraceLog.LogError(ResourceStrings.Lookup(24739) + value + ResourceStrings.Lookup(32601) + ex.Message);
                    continue;
                }

            }
            else if (trimmedLine.StartsWith(ResourceStrings.Lookup(32631)))
            {
                strutState = SearchField.Title;
            }
            else if (trimmedLine.StartsWith(ResourceStrings.Lookup(32616)))
            {
                strutState = SearchField.Description;
            }
            else if (trimmedLine.StartsWith(ResourceStrings.Lookup(32538)))
            {
                strutState = SearchField.Notes;
                // The Notes marker may carry inline text, which becomes the first note line; the
                // Title and Description markers ignore text on their own line.
                string value = SplitByValue(trimmedLine);
                if (!string.IsNullOrEmpty(value))
                {
                    notesLines.Add(value);
                }
            }
            else
            {
                switch (strutState)
                {
                    case SearchField.None:
                        continue;
                    case SearchField.Title:
                        ingredientLines.Add(trimmedLine);
                        break;
                    case SearchField.Description:
                        directionsLines.Add(trimmedLine);
                        break;
                    case SearchField.Notes:
                        notesLines.Add(trimmedLine);
                        break;
                }
            }
        }

        // Entries that never showed the name prefix are skipped silently and do not count against
        // the limit.
        if (recipeStarted == true)
        {
            FinalizeRecipe(recipe, ingredientLines, directionsLines, notesLines, categoryNames);
        }
    }

    /// <summary>
    /// Returns the trimmed text after the character at the separator's first position, or null when
    /// the separator is absent. Callers treat null and empty alike.
    /// </summary>
    private string SplitByValue(string line)
    {
        int separatorPos = line.IndexOf(ResourceStrings.Lookup(32697));
        if (separatorPos >= 0 && separatorPos < line.Length)
        {
            return line.Substring(separatorPos + 1).Trim();
        }
        return null;
    }

    /// <summary>
    /// Cancellation and the import limit are checked once per recipe, after its whole entry has
    /// been read. All three lists are joined with the same separator, and repeated category names
    /// reach AssignCategory each time.
    /// </summary>
    private void FinalizeRecipe(Recipe4 recipe, List<string> ingredientLines, List<string> directionsLines, List<string> notesLines, List<string> categoryNames)
    {
        ThrowIfCancelled();
        CheckLimit(1);

        recipe.Ingredients = string.Join(ResourceStrings.Lookup(30737), ingredientLines);
        recipe.Directions = string.Join(ResourceStrings.Lookup(30737), directionsLines);
        recipe.Notes = string.Join(ResourceStrings.Lookup(30737), notesLines);
        foreach (string categoryName in categoryNames)
        {
            AssignCategory(categoryName, recipe);
        }

        NormalizeRecipe(recipe, true);
        ImportedCount++;
    }
    #endregion
}
