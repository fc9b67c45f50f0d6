/*
 * Wraps text into trimmed lines no longer than maxLength. Each line ends at a sentence end in the
 * back half of the window if there is one. Otherwise it ends at the last space in that half, and
 * otherwise it is cut hard at maxLength.
 */
using System;
using System.Collections.Generic;

namespace Recipes;

public static class TextWrapper
{
    /// <summary>
    /// Splits text into lines of at most the given length, preferring sentence ends, then spaces.
    /// </summary>
    public static List<string> WrapText(string text, int maxLength)
    {
        var lines = new List<string>();
        var remaining = (text ?? "").Trim();

        while (remaining.Length > maxLength)
        {
            var breakIndex = FindSentenceBreak(remaining, maxLength);
            if (breakIndex < 0)
            {
                // Searches backward from maxLength over maxLength/2 + 1 characters; for maxLength
                // 10 that is indexes 10 down to 5.
                breakIndex = remaining.LastIndexOf(' ', maxLength, maxLength / 2 + 1);
            }
            // A break at 0 would make no progress, so it falls back to a hard cut.
            if (breakIndex <= 0)
            {
                breakIndex = maxLength;
            }

            lines.Add(remaining.Substring(0, breakIndex).Trim());
            remaining = remaining.Substring(breakIndex).Trim();
        }

        if (remaining.Length > 0)
        {
            lines.Add(remaining);
        }

        return lines;
    }

    private static int FindSentenceBreak(string text, int maxLength)
    {
        // The returned index is the whitespace itself, so the line keeps its punctuation and stays
        // within maxLength.
        for (var index = Math.Min(maxLength, text.Length - 1); index > maxLength / 2; index--)
        {
            if (char.IsWhiteSpace(text[index]))
            {
                var previous = text[index - 1];
                if (previous == '.' || previous == '!' || previous == '?')
                {
                    return index;
                }
            }
        }

        return -1;
    }
}
