/*
 * Compares item names after normalization. Text is tokenized with WordMatcher, then a leading
 * "the" or "a" and a trailing "section" are removed, but only while more than one word remains.
 * For example, "the pantry section" becomes "pantry", while "the" stays "the".
 */
namespace Recipes;

public static class ItemNames
{
    public static bool SameItem(string left, string right)
    {
        var normalizedRight = Normalize(right);
        // Two names that both normalize to nothing never count as the same item.
        return normalizedRight.Length > 0 && normalizedRight == Normalize(left);
    }

    public static bool IsIgnoredName(string value)
    {
        return ignoredNames.Contains(Normalize(value));
    }

    private static string Normalize(string text)
    {
        var words = WordMatcher.Tokenize(text);

        if (words.Count > 1)
        {
            if (words[0] == "the" || words[0] == "a")
            {
                words.RemoveAt(0);
            }
        }

        if (words.Count > 1 && words[^1] == "section")
        {
            words.RemoveAt(words.Count - 1);
        }

        return string.Join(' ', words);
    }

    private static readonly HashSet<string> ignoredNames = [
        ResourceStrings.Lookup(130835),
        ResourceStrings.Lookup(67584),
        ResourceStrings.Lookup(67638),
    ];
}
