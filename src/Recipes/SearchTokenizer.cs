/*
 * Breaks raw search text into terms and compares text word by word in a normalised form. Tokenize
 * walks the characters, toggling a quote mode on any quote character and cutting on whitespace or
 * separators outside quotes. SplitSearchTerms keeps only the terms that NormalizeWords turns into
 * at least one word. NormalizeWords lower-cases, removes combining marks and folds accented Latin
 * letters through StripDiacritic, and ContainsSequence matches the resulting word lists with the
 * last query word treated as a prefix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Recipes;

/// <summary>
/// Splits search text into terms and normalises words for matching.
/// </summary>
public static class SearchTokenizer
{
    /// <summary>
    /// Any of these opens or closes a quoted part, so an opening typographic quote can be closed by
    /// a straight one.
    /// </summary>
    private static readonly char[] QuoteChars = { '"', '“', '”', '„' };
    /// <summary>
    /// ASCII, full-width and ideographic commas split terms the same way whitespace does.
    /// </summary>
    private static readonly char[] SeparatorChars = { ',', '，', '、' };

    /// <summary>
    /// Splits text on whitespace and separators, keeping quoted parts together.
    /// </summary>
    public static List<string> Tokenize(string text)
    {
        var tokens = new List<string>();
        var buffer = new StringBuilder();
        bool inQuotes = false;
        string source = text ?? "";

        for (int i = 0; i < source.Length; i++)
        {
            char c = source[i];
            // A quote flushes the buffer and is itself never kept, so a"b yields the separate
            // tokens a and b.
            if (Array.IndexOf(QuoteChars, c) >= 0)
            {
                Flush();
                inQuotes = !inQuotes;
                continue;
            }
            // Inside quotes, whitespace and separators stay in the buffer, and an unclosed quote
            // keeps the rest of the text as one token.
            if (!inQuotes && (char.IsWhiteSpace(c) || Array.IndexOf(SeparatorChars, c) >= 0))
            {
                Flush();
                continue;
            }
            buffer.Append(c);
        }
        Flush();
        return tokens;

        void Flush()
        {
            // Splitting on an empty char array splits on whitespace, so inner whitespace runs
            // collapse to one looked-up joiner. A buffer of only spaces becomes empty and is
            // skipped.
            string token = string.Join(ResourceStrings.Lookup(61883), buffer.ToString().Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries));
            if (token.Length > 0)
                tokens.Add(token);
            buffer.Clear();
        }
    }

    /// <summary>
    /// Tokenizes text and drops terms that contain no words.
    /// </summary>
    public static List<string> SplitSearchTerms(string text)
    {
        // A term made only of punctuation, such as --, has no letters or digits, so it is dropped.
        return Tokenize(text).Where(term => NormalizeWords(term).Count > 0).ToList();
    }

    public static string JoinTerms(IEnumerable<string> terms)
    {
        // Each term has every occurrence of the prefix string removed, then is wrapped in that
        // prefix and a closing string before the terms are joined.
        return string.Join(ResourceStrings.Lookup(61834), terms.Select(term => ResourceStrings.Lookup(61529) + term.Replace(ResourceStrings.Lookup(61529), "") + ResourceStrings.Lookup(61527)));
    }

    /// <summary>
    /// Lower-cases text, strips diacritics and splits it into words.
    /// </summary>
    public static List<string> NormalizeWords(string text)
    {
        var words = new List<string>();
        if (string.IsNullOrEmpty(text))
            return words;

        var current = new StringBuilder();
        foreach (Rune rune in text.EnumerateRunes())
        {
            // Combining diacritical marks
            if (rune.Value >= 0x300 && rune.Value <= 0x36F)
                continue;

            // Letters, digits, letter numbers, other numbers and private-use characters extend the
            // current word, and anything else ends it, so punctuation runs never create empty
            // words; for example, Crème-brûlée becomes creme and brulee.
            var category = Rune.GetUnicodeCategory(rune);
            if (Rune.IsLetterOrDigit(rune) || category == UnicodeCategory.LetterNumber || category == UnicodeCategory.OtherNumber || category == UnicodeCategory.PrivateUse)
            {
                current.Append(Rune.ToLowerInvariant(StripDiacritic(rune)).ToString());
            }
            else if (current.Length > 0)
            {
                words.Add(current.ToString());
                current.Clear();
            }
        }
        if (current.Length > 0)
            words.Add(current.ToString());
        return words;
    }

    private static Rune StripDiacritic(Rune rune)
    {
        // Only runes from U+00C0 to U+1EFF are decomposed. A rune is replaced only when it
        // decomposes into exactly one ASCII letter plus one combining mark, so é becomes e, while
        // ß has no decomposition and is returned unchanged.
        if (rune.Value < 0xC0 || rune.Value > 0x1EFF)
            return rune;

        string decomposed = rune.ToString().Normalize(NormalizationForm.FormD);
        if (decomposed.Length == 2 && decomposed[0] < 128 && char.IsLetter(decomposed[0]) && decomposed[1] >= 0x300 && decomposed[1] <= 0x36F)
            return new Rune(decomposed[0]);
        return rune;
    }

    /// <summary>
    /// True when the words contain the sequence, the last word matching as a prefix.
    /// </summary>
    public static bool ContainsSequence(IReadOnlyList<string> words, IReadOnlyList<string> sequence)
    {
        // An empty query matches nothing rather than everything.
        if (sequence.Count == 0)
            return false;

        int last = sequence.Count - 1;
        // Only starts where the whole sequence fits are tried. Earlier words must match exactly
        // and only the last may match as a prefix, so the words chicken soup contain chick and
        // chicken so, but not chick soup.
        for (int start = 0; start + last < words.Count; start++)
        {
            bool matches = true;
            for (int i = 0; i < last && matches; i++)
                matches = words[start + i] == sequence[i];
            if (matches && words[start + last].StartsWith(sequence[last], StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    public static bool ContainsSequence(string text, string query)
    {
        // Both sides go through the same normalisation, so case and accents are ignored on either
        // side.
        return ContainsSequence(NormalizeWords(text), NormalizeWords(query));
    }
}
