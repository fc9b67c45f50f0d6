using System.Text.RegularExpressions;

namespace Recipes;

public static class CharExtensions
{
    /// <summary>
    /// Determines whether the specified character matches the word-character pattern.
    /// </summary>
    /// <param name="source">The character to test.</param>
    /// <returns>true if the character matches; otherwise, false.</returns>
    public static bool IsWordCharacter(this char source)
    {
        // Tests only a single-character string, so a pattern anchored to whole words behaves as a
        // character test.
        return Regex.IsMatch(source.ToString(), ResourceStrings.Lookup(19768));
    }

    /// <summary>
    /// Determine whether the character is a newline.
    /// </summary>
    /// <param name="character"></param>
    /// <returns></returns>
    public static bool IsLineBreak(this char character)
    {
        switch (character)
        {
            case '\n':
            case '\r':
            case '\v':
            case '\u2028':
                return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true if the specified character has category WhiteSpace; otherwise, false.
    /// </summary>
    /// <param name="c"></param>
    /// <returns></returns>
    public static bool IsWhitespace(this char c)
    {
        return char.IsWhiteSpace(c);
    }

    public static bool IsPunctuationOrSymbol(this char c)
    {
        // Also counts the characters with codes 186 and 176, which are not punctuation under
        // Unicode rules.
        return char.IsPunctuation(c) || c == 186 || c == 176;
    }
}
