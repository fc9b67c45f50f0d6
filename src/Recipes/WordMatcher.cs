using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Recipes;

public static class WordMatcher
{
    /// <summary>
    /// Strips HTML tags, decodes entities and cleans the remaining text.
    /// </summary>
    public static string CleanText(string html)
        => StringExtensions.ToCleanText(WebUtility.HtmlDecode(HtmlTagRegex.Replace(html ?? "", ""))) ?? "";

    /// <summary>
    /// Returns True if the cleaned text ends with the trailing marker.
    /// </summary>
    public static bool HasTrailingMarker(string html)
        => CleanText(html).EndsWith("PHONE");

    /// <summary>
    /// Returns True if the text holds at least one word that is not a stop word.
    /// </summary>
    public static bool HasNonStopWord(string text)
        => Tokenize(text).Any(w => !StopWords.Contains(w));

    /// <summary>
    /// Returns the index of the paragraph that contains the most words of the search text (at least half of them).
    /// On a tie, a paragraph for which the predicate returns true is preferred.
    /// If no paragraph matches, null is returned.
    /// </summary>
    public static int? FindBestMatchIndex(IList<string> paragraphs, string searchText, Func<int, bool> predicate)
    {
        // Stop words and duplicates are dropped so the half-threshold counts distinct meaningful
        // words only; with none left, no paragraph could qualify and null is returned.
        var searchWords = Tokenize(searchText).Where(w => !StopWords.Contains(w)).Distinct().ToList();
        if (searchWords.Count == 0)
            return null;

        int? bestIndex = null;
        var bestCount = 0;
        var bestPreferred = false;

        for (var index = 0; index < paragraphs.Count; index++)
        {
            // Paragraphs ending with the trailing marker are never candidates, even if they would
            // match best.
            if (HasTrailingMarker(paragraphs[index]))
                continue;

            var paragraphWords = Tokenize(CleanText(paragraphs[index]));
            var count = searchWords.Count(s => paragraphWords.Any(w => IsSameWord(s, w)));

            // At least half the search words must appear: with 5 search words a paragraph needs 3
            // (3 * 2 = 6 >= 5); with 4 words, 2 are enough.
            if (count != 0 && count * 2 >= searchWords.Count)
            {
                var preferred = predicate(index);
                // A higher count always wins; on an equal count only a preferred paragraph
                // replaces a non-preferred one, so among equals the earliest preferred index, or
                // else the earliest index, is kept.
                if (count > bestCount || (count == bestCount && preferred && !bestPreferred))
                {
                    bestIndex = index;
                    bestCount = count;
                    bestPreferred = preferred;
                }
            }
        }

        return bestIndex;
    }

    /// <summary>
    /// Collects the distinct meaningful words of the given texts.
    /// </summary>
    public static IEnumerable<string> ExpandWords(IEnumerable<string> texts)
        => texts.Where(t => !HasTrailingMarker(t))
                .SelectMany(t => Tokenize(CleanText(t)))
                .Where(w => w.Length > 2 && !StopWords.Contains(w) && !w.All(char.IsDigit))
                .Distinct();

    /// <summary>Normalizes text into lower-case words for matching.</summary>
    public static List<string> Tokenize(string text)
    {
        // Lower-casing comes first, so the replacements and regexes below only ever see lower-case
        // text.
        var normalized = (text ?? "").ToLowerInvariant()
            .Replace(ResourceStrings.Lookup(67493), "")
            .Replace(ResourceStrings.Lookup(77431), "")
            .Replace(ResourceStrings.Lookup(82980), ResourceStrings.Lookup(83080));
        normalized = SeparatorRegex.Replace(normalized, ResourceStrings.Lookup(83080));
        normalized = NoiseRegex.Replace(normalized, ResourceStrings.Lookup(83080)).Trim();
        // Runs of spaces left by the replacements give empty entries, which are dropped; empty or
        // null input yields an empty list.
        return normalized.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    /// <summary>
    /// The check is symmetric, so either word may carry one of the two looked-up suffixes; only a
    /// single suffix step is tried.
    /// </summary>
    private static bool IsSameWord(string first, string second)
        => first == second
           || first + ResourceStrings.Lookup(83078) == second
           || second + ResourceStrings.Lookup(83078) == first
           || first + ResourceStrings.Lookup(83133) == second
           || second + ResourceStrings.Lookup(83133) == first;

    /// <summary>
    /// Tokens are lower-cased before lookup, so entries here match only in lower case.
    /// </summary>
    private static readonly HashSet<string> StopWords = new()
    {
        ResourceStrings.Lookup(83128), ResourceStrings.Lookup(83126), ResourceStrings.Lookup(83125),
        ResourceStrings.Lookup(83121), ResourceStrings.Lookup(83116), ResourceStrings.Lookup(82027),
        ResourceStrings.Lookup(82022), ResourceStrings.Lookup(82018), ResourceStrings.Lookup(81945)
    };

    private static readonly Regex HtmlTagRegex = new(ResourceStrings.Lookup(81936), RegexOptions.Compiled);

    private static readonly Regex SeparatorRegex = new(ResourceStrings.Lookup(81928), RegexOptions.Compiled);

    private static readonly Regex NoiseRegex = new(ResourceStrings.Lookup(81979), RegexOptions.Compiled);
}
