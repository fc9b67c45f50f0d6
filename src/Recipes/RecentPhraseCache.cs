/*
 * Resolves a word list through a caller-supplied resolver, first joined onto earlier unresolved
 * inputs and then on its own. Unresolved inputs are kept as pieces of at most three words, with at
 * most three pieces. Any success clears them, and so does a gap longer than HistoryTimeout since
 * the last miss.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Recipes;

/// <summary>
/// Remembers the last unresolved word groups so that a phrase split over several inputs can still be resolved.
/// </summary>
public class RecentPhraseCache
{
    private const int MaxWordsPerPiece = 3;
    private const int MaxPieces = 3;

    public static readonly TimeSpan HistoryTimeout = TimeSpan.FromSeconds(1.2);

    private readonly List<IReadOnlyList<string>> pieces = new List<IReadOnlyList<string>>();

    private DateTime lastUpdate;

    public SearchCriteria Resolve(IReadOnlyList<string> words, DateTime now, Func<IEnumerable<string>, SearchCriteria> resolver)
    {
        if (words == null || words.Count == 0)
        {
            return null;
        }

        // lastUpdate is set only on a miss, so the timeout counts from the most recent unresolved
        // input, not the first.
        if (pieces.Count > 0 && now - lastUpdate > HistoryTimeout)
        {
            pieces.Clear();
        }

        // Start 0 joins every stored piece, so the longest combination is tried first and shorter
        // suffixes of the history after it.
        for (var start = 0; start < pieces.Count; start++)
        {
            var combined = resolver(CombineWithHistory(words, start));
            if (combined != null)
            {
                pieces.Clear();
                return combined;
            }
        }

        var result = resolver(words);
        if (result != null)
        {
            pieces.Clear();
            return result;
        }

        pieces.Add(words.Take(MaxWordsPerPiece).ToList());
        if (pieces.Count > MaxPieces)
        {
            pieces.RemoveAt(0);
        }

        lastUpdate = now;
        return null;
    }

    private IEnumerable<string> CombineWithHistory(IReadOnlyList<string> words, int start)
    {
        IEnumerable<string> prefixes = new[] { "" };

        foreach (var piece in pieces.Skip(start))
        {
            // Pieces [a, b] then [c] give two prefixes, a then c and b then c, with each word
            // followed by the looked-up separator; ToList evaluates each step once.
            prefixes = prefixes.SelectMany(p => piece.Select(w => p + w + ResourceStrings.Lookup(32531))).ToList();
        }

        return prefixes.SelectMany(p => words.Select(w => p + w));
    }

    public void Reset()
    {
        pieces.Clear();
    }
}
