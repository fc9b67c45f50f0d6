/*
 * Lazily yields the text of each successive match of the regex in the input.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Recipes;

/// <summary>
///     regex extensions
/// </summary>
public static class RegexExtensions
{
    public static IEnumerable<string> MatchValues(this Regex pattern, string text)
    {
        foreach (Match item in pattern.Matches(text)) yield return item.Value;
    }
}
