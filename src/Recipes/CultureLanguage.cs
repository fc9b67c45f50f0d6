using System.Globalization;

namespace Recipes;

/// <summary>
/// Language selection for generated text, derived from the UI culture as a language name only.
/// </summary>
public static class CultureLanguage
{
    /// <summary>
    /// Language wording used when no concrete language is named.
    /// </summary>
    public const string PreferredLanguageFallback = "the user's preferred language";

    /// <summary>
    /// English language name for the current UI culture.
    /// </summary>
    public static string CurrentLanguage
        => GetLanguageName(CultureInfo.CurrentUICulture);

    /// <summary>
    /// English language name for a culture, walking up past regional subcultures to the neutral
    /// parent; a fallback string when the culture is missing or invariant.
    /// </summary>
    public static string GetLanguageName(CultureInfo culture)
    {
        // The invariant culture names no language, so the fallback wording is used.
        if (culture == null || culture.Equals(CultureInfo.InvariantCulture))
        {
            return ResourceStrings.Lookup(55973);
        }
        var current = culture;
        // Stops before the invariant root, so a culture like en-GB resolves to its neutral parent
        // English.
        while (!current.IsNeutralCulture && current.Parent != null && !current.Parent.Equals(CultureInfo.InvariantCulture))
        {
            current = current.Parent;
        }
        string name = current.EnglishName;
        if (!string.IsNullOrEmpty(name))
        {
            return name;
        }
        return ResourceStrings.Lookup(55973);
    }
}
