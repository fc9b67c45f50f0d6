/*
 * Keeps a short-lived memory of cross-off commands as word tokens, and uses it to drop ingredient
 * fragments that repeat those commands. RecordCrossedOff adds a new unstamped mention;
 * StampPending gives every unstamped mention the current time. FilterIngredients first discards
 * mentions stamped more than ExpiryWindow earlier. It then keeps each fragment that does not
 * closely match a remaining mention, and also keeps the tail of a fragment whose leading words
 * loosely match one. Matching compares token arrays with a word-level edit distance, and the
 * allowed distance grows with the fragment's word count.
 */
namespace Recipes;

public class IngredientMatcher
{
    /// <summary>
    /// Mentions stay here until RemoveElapsed drops them or Reset clears them; unstamped mentions
    /// are never dropped by expiry.
    /// </summary>
    private readonly List<IngredientMention> mentions = [];

    public void RecordCrossedOff(string commandText, DateTime now)
    {
        // Earlier mentions are stamped before the new one is added, so a mention only starts its
        // expiry window once a later call stamps it.
        StampPending(now);
        mentions.Add(new IngredientMention {
            Tokens = ExpandNumbers(Split(commandText)),
        });
    }

    public void StampPending(DateTime now)
    {
        foreach (var mention in mentions.Where(mention => mention.CrossedOffAt is null))
        {
            mention.CrossedOffAt = now;
        }
    }

    public void Reset()
    {
        mentions.Clear();
    }

    /// <summary>
    /// Returns fragments in their normalized, space-joined form, with duplicates removed in
    /// first-seen order, and skips fragments that normalize to no words.
    /// </summary>
    public IList<string> FilterIngredients(IEnumerable<string> fragments, DateTime now)
    {
        RemoveElapsed(now);

        if (mentions.Count == 0)
        {
            // With no live mentions the input comes back unchanged: it is not normalized, and
            // empty fragments are kept.
            return [.. fragments];
        }

        var result = new List<string>();

        foreach (var fragment in fragments)
        {
            var words = Split(fragment);

            if (words.Length == 0)
            {
                continue;
            }

            var expanded = ExpandNumbers(words);

            if (!MatchesStrongly(expanded))
            {
                // The normalized words are re-joined, so the kept text may differ from the raw
                // fragment.
                result.Add(string.Join(' ', words));
            }

            // Tries every split point. If the words before the split loosely match a mention and
            // contain a content word, and the words after it do not strongly match one, the tail
            // is kept on its own. For example, if a mention's tokens include "flour", the fragment
            // "flour and eggs" keeps "and eggs" at start 1.
            for (var start = 1; start < words.Length; start++)
            {
                var prefix = expanded.Take(start).ToArray();

                if (HasContentWord(prefix) && MatchesLoosely(prefix) && !MatchesStrongly(expanded.Skip(start).ToArray()))
                {
                    result.Add(string.Join(' ', words.Skip(start)));
                }
            }
        }

        return [.. result.Distinct()];
    }

    /// <summary>
    /// Threshold is tokens.Length / 4 in integer division: fragments of 1 to 3 words need distance
    /// 0, and 4 to 7 words allow 1.
    /// </summary>
    private bool MatchesStrongly(string[] tokens)
    {
        return mentions.Any(mention => EditDistance(tokens, mention.Tokens) <= tokens.Length / 4);
    }

    private bool MatchesLoosely(string[] tokens)
    {
        // Threshold is tokens.Length * 2 / 5: 1 to 2 words need 0, 3 to 4 allow 1, and 5 allow 2.
        return mentions.Any(mention => EditDistance(tokens, mention.Tokens) <= tokens.Length * 2 / 5);
    }

    private static bool HasContentWord(string[] words)
    {
        // A prefix made only of CommonWords entries cannot trigger a tail split.
        return words.Any(word => !CommonWords.Contains(word));
    }

    private static string[] Split(string value)
    {
        return IngredientParser.Normalize(value).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
    }

    private static string[] ExpandNumbers(string[] words)
    {
        return [.. words.Select(ExpandNumber)];
    }

    private static string ExpandNumber(string word)
    {
        // Only tokens of at most two ASCII digits whose value is below the table length are
        // replaced; "07" maps to the entry at index 7, and "13" is left as is.
        if (word.Length > 2 || !word.All(c => c >= '0' && c <= '9') || int.Parse(word) >= NumberWordsByLength.Length)
        {
            return word;
        }

        return NumberWordsByLength[int.Parse(word)];
    }

    /// <summary>
    /// Cost of aligning all of source against the best contiguous run of target. The first row
    /// starts at zero and the minimum is taken over the last row, so unmatched target words before
    /// and after the run are free. Source ["flour"] against ["cross","off","the","flour"] gives 0.
    /// An empty source also gives 0.
    /// </summary>
    private static int EditDistance(string[] source, string[] target)
    {
        var previous = new int[target.Length + 1];
        var current = new int[target.Length + 1];

        for (var i = 1; i <= source.Length; i++)
        {
            current[0] = i;

            for (var j = 1; j <= target.Length; j++)
            {
                var substitution = previous[j - 1] + (source[i - 1] == target[j - 1] ? 0 : 1);
                current[j] = Math.Min(substitution, Math.Min(previous[j] + 1, current[j - 1] + 1));
            }

            (previous, current) = (current, previous);
        }

        // After the final swap, previous holds the last computed row.
        return previous.Min();
    }

    private void RemoveElapsed(DateTime now)
    {
        // Only stamped mentions expire, and only when strictly more than ExpiryWindow has passed.
        mentions.RemoveAll(mention => mention.CrossedOffAt.HasValue && now - mention.CrossedOffAt.Value > ExpiryWindow);
    }

    public static readonly TimeSpan ExpiryWindow = TimeSpan.FromSeconds(12);
    /// <summary>
    /// Words that do not count as content in HasContentWord.
    /// </summary>
    private static readonly HashSet<string> CommonWords = new()
    {
        ResourceStrings.Lookup(170628), ResourceStrings.Lookup(170685), ResourceStrings.Lookup(170680),
        ResourceStrings.Lookup(170676), ResourceStrings.Lookup(170672), ResourceStrings.Lookup(170671),
        ResourceStrings.Lookup(170667), ResourceStrings.Lookup(170662), ResourceStrings.Lookup(170659),
        ResourceStrings.Lookup(170334), ResourceStrings.Lookup(170333), ResourceStrings.Lookup(170328),
        ResourceStrings.Lookup(170327), ResourceStrings.Lookup(170322), ResourceStrings.Lookup(170318),
        ResourceStrings.Lookup(170315), ResourceStrings.Lookup(170308), ResourceStrings.Lookup(170307),
        ResourceStrings.Lookup(170366), ResourceStrings.Lookup(170362), ResourceStrings.Lookup(170361),
        ResourceStrings.Lookup(170357), ResourceStrings.Lookup(170353), ResourceStrings.Lookup(170348),
        ResourceStrings.Lookup(170345), ResourceStrings.Lookup(170338), ResourceStrings.Lookup(170336),
        ResourceStrings.Lookup(170268), ResourceStrings.Lookup(170267), ResourceStrings.Lookup(170260),
        ResourceStrings.Lookup(170259), ResourceStrings.Lookup(170252), ResourceStrings.Lookup(170248),
        ResourceStrings.Lookup(170247), ResourceStrings.Lookup(170243), ResourceStrings.Lookup(170302),
        ResourceStrings.Lookup(170298), ResourceStrings.Lookup(170297), ResourceStrings.Lookup(170290),
        ResourceStrings.Lookup(170289), ResourceStrings.Lookup(170284), ResourceStrings.Lookup(170281),
        ResourceStrings.Lookup(170274)
    };

    /// <summary>
    /// Lookup table indexed by the parsed value in ExpandNumber; its length bounds which numbers
    /// are replaced.
    /// </summary>
    private static readonly string[] NumberWordsByLength = [
        ResourceStrings.Lookup(170462), ResourceStrings.Lookup(170450), ResourceStrings.Lookup(170443),
        ResourceStrings.Lookup(170439), ResourceStrings.Lookup(170480), ResourceStrings.Lookup(169841),
        ResourceStrings.Lookup(169834), ResourceStrings.Lookup(169830), ResourceStrings.Lookup(169824),
        ResourceStrings.Lookup(169754), ResourceStrings.Lookup(169751), ResourceStrings.Lookup(169784),
        ResourceStrings.Lookup(169924)
    ];

    private class IngredientMention
    {
        /// <summary>
        /// Tokens are normalized and number-expanded the same way as fragments, so the edit
        /// distance compares like with like.
        /// </summary>
        public string[] Tokens = [];
        public DateTime? CrossedOffAt;
    }
}
