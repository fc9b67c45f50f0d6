/*
 * Imports a zip archive of JSON recipe entries in two passes. The first pass parses every recipe
 * entry and runs ValidateReferences on it, so one bad uid or photo filename aborts the archive
 * before any recipe is written. Entries that aren't valid JSON are skipped in that pass. The
 * second pass runs ParseJson on each entry; errors other than cancellation or
 * ImportFailedException are logged and the next entry follows. OpenArchive must precede
 * GetRecipeEntryNames and ParseNamedEntries, which share the archive field, while Parse uses a
 * local archive of its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

using Newtonsoft.Json.Linq;

namespace Recipes;

public class ZipRecipeParser3 : JsonRecipeParser
{
    private ZipArchive archive;

    /// <inheritdoc />
    public override int Parse(Stream stream)
    {
        using ZipArchive archive = new(stream, ZipArchiveMode.Read);
        // Counts every entry, not only recipe files.
        TotalCount = archive.Entries.Count;

        var recipeEntries = archive.Entries.Where(IsSingleRecipeFile).ToList();

        ValidateRecipeJsonInArchive(recipeEntries);

        foreach (ZipArchiveEntry entry in recipeEntries)
        {
            using Stream entryStream = entry.Open();
            ImportSingleJsonRecipeFromArchive(entryStream, entry.Name);
        }

        return ImportedCount;
    }

    private static bool IsSingleRecipeFile(ZipArchiveEntry entry)
    {
        return Path.GetExtension(entry.Name).ToLower().TrimStart('.') == ResourceStrings.Lookup(12720);
    }

    private void ValidateRecipeJsonInArchive(IEnumerable<ZipArchiveEntry> recipeFiles)
    {
        foreach (ZipArchiveEntry recipeFile in recipeFiles)
        {
            ThrowIfCancelled();
            JObject obj;
            try
            {
                using Stream recipeStream = recipeFile.Open();
                obj = JObject.Parse(ReadText(recipeStream));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                continue;
            }
            ValidateReferences(obj);
        }
    }

    /// <summary>
    /// Import a single recipe from the zip archive
    /// </summary>
    /// <param name="stream"></param>
    private void ImportSingleJsonRecipeFromArchive(Stream stream, string entryName)
    {
        try
        {
            // Cancellation and validation failures stop the whole archive; any other error only
            // skips this entry.
            ParseJson(stream);
        }
        catch (ImportCanceledException)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (ImportFailedException)
        {
            throw;
        }
        catch (Exception ex)
        {
            TraceLog.LogError(ResourceStrings.Lookup(12704) + entryName + ResourceStrings.Lookup(12393) + ex.Message);
        }
    }

    /// <summary>
    /// Loads zip archive index
    /// </summary>
    /// <param name="stream"></param>
    public void OpenArchive(Stream stream)
    {
        archive = new(stream, ZipArchiveMode.Read);
    }

    /// <summary>
    /// Returns full entry names, filtered by the file-name extension and sorted case-insensitively
    /// with the current culture, in the form ParseNamedEntries looks them up.
    /// </summary>
    public List<string> GetRecipeEntryNames()
    {
        List<string> recipeEntries = new();
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            if (IsSingleRecipeFile(entry))
            {
                recipeEntries.Add(entry.FullName);
            }
        }

        recipeEntries.Sort(StringComparer.CurrentCultureIgnoreCase);
        return recipeEntries;
    }

    public int ParseNamedEntries(List<string> nominatedRecipes)
    {
        // Names with no matching entry are dropped here and skipped below. A name listed twice is
        // validated and imported twice, in the caller's order.
        var recipeList = nominatedRecipes
            .Select(archive.GetEntry)
            .Where(entry => entry != null);

        ValidateRecipeJsonInArchive(recipeList!);

        foreach (var recipe in nominatedRecipes)
        {
            var entry = archive.GetEntry(recipe);
            if (entry != null)
            {
                using Stream entryStream = entry.Open();
                ImportSingleJsonRecipeFromArchive(entryStream, recipe);
            }
        }

        return ImportedCount;
    }
}
