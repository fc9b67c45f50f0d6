using System;
using System.Collections.Generic;

namespace Recipes;

/// <summary>
/// Exports one or more recipes to a file or a stream.
/// </summary>
public class RecipeExport
{
    /// <summary>
    /// Multi-recipe suffix; the single-recipe constructor replaces it.
    /// </summary>
    public string FileSuffix = ResourceStrings.Lookup(58501);

    public RecipeExport(List<Recipe4> c)
    {
        recipes = c;
    }

    public RecipeExport(Recipe4 c)
    {
        FileSuffix = ResourceStrings.Lookup(58536);
        recipes = new List<Recipe4> { c };
    }

    /// <summary>File name: the recipe's title for a single recipe, else a count label; optionally with an extension.</summary>
    public string GetFileName(bool withExtension = true)
    {
        var t = "";
        // A single recipe is named after its title; zero or several use the count label.
        if (recipes.Count == 1)
        {
            t = recipes[0].FileTitle;
        }
        else
        {
            t = Strings.FormatEmailCount(recipes.Count);
        }

        if (withExtension)
        {
            t += ResourceStrings.Lookup(58191);
        }

        return t;
    }

    public string GetCountLabel() => Strings.FormatLinkCount(recipes.Count);

    /// <summary>Writes the export into the app folder, replacing an existing file, and returns its path.</summary>
    public string SaveToFolder()
    {
        System.IO.Directory.CreateDirectory(AppPaths.EmptyPath);
        var file = GetFileName();
        var path = System.IO.Path.Combine(AppPaths.EmptyPath, file);
        // An existing file at the path is deleted first, so the export replaces it.
        if (System.IO.File.Exists(path))
        {
            System.IO.File.Delete(path);
        }

        var exporter = new ZipExporter();
        exporter.ExportToFile(recipes, path);
        return path;
    }

    public System.IO.MemoryStream ToStream()
    {
        var exporter = new ZipExporter();
        return exporter.ExportToStream(recipes);
    }

    private List<Recipe4> recipes;
}

public static class RandomText
{
    /// <summary>Cryptographically random bytes of the given length.</summary>
    public static byte[] GetRandomBytes(int length) => System.Security.Cryptography.RandomNumberGenerator.GetBytes(length);

    /// <summary>Random string drawn from the default character set.</summary>
    public static string GetRandomString(int length) => GetRandomString(length, ResourceStrings.Lookup(58231));

    public static string GetRandomString(int length, string chars)
    {
        var set = chars.ToCharArray();
        // Eight random bytes per character, read as one unsigned 64-bit value each.
        var bytes = GetRandomBytes(length * 8);
        var result = new char[length];
        for (var i = 0; i < length; i++)
        {
            // Reducing a 64-bit value modulo the set size leaves a negligible bias for small sets.
            // An empty character set makes this a division by zero.
            var value = BitConverter.ToUInt64(bytes, i * 8) % (uint)set.Length;
            result[i] = set[value];
        }

        return new string(result);
    }
}
