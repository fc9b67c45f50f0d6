/*
 * Holds trimmed recipe text for category suggestions; null inputs become empty strings, and
 * IsEmpty ignores Servings and Notes.
 */
namespace Recipes;

/// <summary>
/// Trimmed recipe fields used to ask for category suggestions.
/// </summary>
public class RecipeDraft3
{
    public string Name { get; private set; }
    public string Url { get; private set; }
    public string Ingredients { get; private set; }
    public string Servings { get; private set; }
    public string Notes { get; private set; }

    public RecipeDraft3(string name, string url, string ingredients,
        string servings = null, string notes = null)
    {
        Name = name?.Trim() ?? "";
        Url = url?.Trim() ?? "";
        Ingredients = ingredients?.Trim() ?? "";
        Servings = servings?.Trim() ?? "";
        Notes = notes?.Trim() ?? "";
    }

    public static string GetTextOrDefault(NutrientSet set, string fallback)
    {
        // Returns the fallback when the set is null or its label is null or empty.
        var name = set?.Label ?? "";
        return name.Length > 0 ? name : fallback;
    }

    public bool IsEmpty =>
        Name.Length == 0 && Url.Length == 0 && Ingredients.Length == 0;
}
