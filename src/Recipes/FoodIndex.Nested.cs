/*
 * Nested helpers for FoodIndex's food matching: small filter objects whose fields a caller fills
 * in, and whose methods are then handed to LINQ Where, All or Any calls as token predicates, plus
 * lazy row sources. MatchContext decides whether an alias is a candidate by running its blocked
 * codes through TokenSetFilter against qualifier, name and ingredient token sets.
 * CandidateSelector scores an alias after CandidateTokenFilter splits the query tokens. The
 * enumerable classes run their SQLite command or scan only when enumeration starts, yielding
 * FoodAlias rows through ReadFoodRecord or container tokens. Each filter's fields must be assigned
 * before its predicate runs, because the methods read them directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using Paprika.Shared.Nutrition;

namespace Recipes;

public sealed partial class FoodIndex
{
    private sealed partial class MatchContext
    {
        /// <summary>
        /// Splits BlockedCodes into codes with no conflict against the qualifier's terms and the
        /// remaining ones. The remaining codes are then checked against the food name, or against
        /// name plus ingredients. The result is true only when MatchesCategoryRules rejects the
        /// remaining set and every remaining code outside the final term set is a plural exception.
        /// Example: if every blocked code matches the qualifier, remaining is empty, All returns
        /// true so ingredients are not added, outside is empty, and the result rests on
        /// MatchesCategoryRules alone.
        /// </summary>
        internal bool IsCandidateMatch(FoodAlias alias)
        {
            // Each of the filter's three sets is assigned just before the predicate that reads it,
            // so this order of assignments must be kept.
            var filter = new TokenSetFilter();
            var food = GetSummary(alias).Item;
            filter.NameFilterSet = ExpandDigitTerms(alias.Qualifier);
            var matched = BlockedCodes.Where(filter.MatchesNameSet).ToHashSet(StringComparer.Ordinal);
            var remaining = BlockedCodes.Except(matched).ToHashSet(StringComparer.Ordinal);
            var names = new List<string> { food.Name };
            filter.AliasFilterSet = ExpandDigitTerms(food.Name);
            // Ingredients join the name list only when no remaining code is a pronoun word and at
            // least one remaining code conflicts with the food name's terms. InsertRange at 0 puts
            // them ahead of the name in the joined text.
            if (!remaining.Overlaps(PronounWords) && !remaining.All(filter.MatchesAliasSet))
            {
                names.InsertRange(0, food.Ingredients);
            }

            filter.ExtraFilterSet = ExpandDigitTerms(string.Join(' ', names));
            var outside = remaining.Where(filter.IsOutsideSet).ToHashSet(StringComparer.Ordinal);
            // Passes the set that was just built from the joined names, so rule checks see
            // ingredient terms whenever they were added.
            return !MatchesCategoryRules(remaining, filter.ExtraFilterSet)
                   && (outside.Count == 0 || outside.IsSubsetOf(PluralExceptions));
        }

        internal MatchOptions BuildOptions(FoodAlias alias)
        {
            // The final flag is true when the alias Id is one of KnownIds. GetSummary is evaluated
            // again here rather than reused from IsCandidateMatch.
            return BuildMatchOptions(Query, ExcludedTerms, QueryWords, BlockedCodes, AllowedNames, AllowedTags, GetSummary(alias), alias, KnownIds.Contains(alias.Id));
        }

        internal FoodLinkReview CreateLinkResult(Food food, FoodLinkReviewReason reason, MatchOptions options = null)
        {
            // An override needs options that are non-null and enabled, and also either at least
            // one modifier or HasModifier.
            var hasOverride = options != null && options.IsEnabled && (Modifiers.Length != 0 || HasModifier);
            // A stored ReviewReason wins over the passed reason and drops the food to null.
            // Example: with ReviewReason set and options null, the result is FoodLinkReview(null,
            // Entries, ReviewReason.Value).
            if (ReviewReason.HasValue && !hasOverride)
            {
                return new FoodLinkReview(null, Entries, ReviewReason.Value);
            }

            return new FoodLinkReview(food, Entries, reason);
        }
    }

    /// <summary>
    /// Accepts a match only if it is the expected food, found as an exact alias, and its matched
    /// text tokenizes like the context's source name. ExpectedMatch.Food must be non-null.
    /// </summary>
    private sealed class AliasMatchFilter
    {
        public FoodLinkReview ExpectedMatch;
        public MatchContext Context;

        internal bool MatchesAlias(FoodMatch match)
        {
            return match.Food.Id == ExpectedMatch.Food.Id
                   && match.Kind == FoodMatchKind.ExactAlias
                   && Tokenize(match.MatchedText) == Tokenize(Context.Source.Name);
        }
    }

    private sealed class ProductLookup
    {
        public Ingredient2 Draft;
        public FoodLinkReview ExpectedMatch;
        public MatchContext Context;

        internal FoodLinkReview FindProduct(string name)
        {
            var owner = Context.Owner;
            // The with-expression builds a new draft with Name and Label both set to the probe
            // name, leaving Draft itself as it was.
            var draft = Draft with
            {
                Name = name,
                Label = name
            };
            return owner.ResolveCandidates(draft, Context.Limit, false);
        }

        internal bool IsUsable(FoodLinkReview review)
        {
            // The && binds tighter than the ||. A review with a food passes if no food was
            // expected and the draft has parts, or otherwise if HasMatchingFood accepts it.
            return review.Food != null && (ExpectedMatch.Food == null && Draft.Parts.Count > 0 || HasMatchingFood(review));
        }
    }

    private sealed class LinkedItemFilter
    {
        public FoodLinkReview ExpectedLink;

        /// <summary>
        /// Only exact matches for the expected food's Id pass, so ExpectedLink.Food must be
        /// non-null.
        /// </summary>
        internal bool IsLinkedEntry(FoodMatch match)
        {
            return match.Food.Id == ExpectedLink.Food.Id && match.IsExact;
        }
    }

    private sealed class NameExclusionFilter
    {
        public HashSet<string> Exclusions;

        internal bool IsNotExcluded(string token)
        {
            // The token is stemmed with StemSuffix before the lookup, so Exclusions must hold
            // stemmed forms.
            return !Exclusions.Contains(StemSuffix(token));
        }
    }

    /// <summary>
    /// Each predicate wraps the single token in a one-element ordinal set so HasNoConflicts can
    /// compare it with a whole set. IsOutsideSet is the negation of the same test.
    /// </summary>
    private sealed class TokenSetFilter
    {
        public HashSet<string> NameFilterSet;
        public HashSet<string> AliasFilterSet;
        public HashSet<string> ExtraFilterSet;

        internal bool MatchesNameSet(string token)
        {
            return HasNoConflicts(new HashSet<string>([token], StringComparer.Ordinal), NameFilterSet);
        }

        internal bool MatchesAliasSet(string token)
        {
            return HasNoConflicts(new HashSet<string>([token], StringComparer.Ordinal), AliasFilterSet);
        }

        internal bool IsOutsideSet(string token)
        {
            return !HasNoConflicts(new HashSet<string>([token], StringComparer.Ordinal), ExtraFilterSet);
        }
    }

    /// <summary>
    /// Holds the query-side term sets for one source alias. Its predicates are passed over tokens,
    /// and BuildCandidate creates a CandidateTokenFilter that reads PrimaryTerms through its
    /// Parent.
    /// </summary>
    private sealed class CandidateSelector
    {
        public FoodAlias Source;
        public AliasTable Aliases;
        public string QueryName;
        public IReadOnlySet<string> Tokens;
        public HashSet<string> PrimaryTerms;
        public HashSet<string> SecondaryTerms;
        public HashSet<string> BlockedTerms;
        public HashSet<string> PreferredTerms;
        public HashSet<string> NameSet;
        public HashSet<string> AliasSet;
        public HashSet<string> ExtraSet;

        /// <summary>
        /// An alias is rejected only when its source equals the looked-up string, ignoring case,
        /// and the alias neither tokenizes like QueryName nor is the source's own qualifier. A null
        /// source never equals that string, so aliases missing from the lookup are allowed.
        /// </summary>
        internal bool IsAllowedAlias(string alias)
        {
            string source;
            if (alias != Source.Qualifier)
            {
                source = Aliases.Lookup.GetValueOrDefault(alias);
            }
            else
            {
                // For the source's own qualifier, Source.AliasSource takes precedence and the
                // lookup table is only the fallback. Other aliases use the table alone and get
                // null when absent.
                source = Source.AliasSource ?? Aliases.Lookup.GetValueOrDefault(alias);
            }

            return !string.Equals(source, ResourceStrings.Lookup(38045), StringComparison.OrdinalIgnoreCase)
                   || Tokenize(alias) == Tokenize(QueryName)
                   || alias == Source.Qualifier;
        }

        internal (string, string, float, HashSet<string>) BuildCandidate(string alias)
        {
            var filter = new CandidateTokenFilter();
            filter.Parent = this;
            filter.RequiredTokens = GetCachedTerms(alias);
            // Tokens go to MatchedTokens when the alias does not require them but they are both
            // primary terms and article words. Every other token stays in remaining.
            filter.MatchedTokens = Tokens.Where(filter.IsOptionalMatch).ToHashSet(StringComparer.Ordinal);
            var remaining = Tokens.Where(filter.IsUnmatched).ToHashSet(StringComparer.Ordinal);
            // If the split leaves nothing the alias requires, it is undone: matched is cleared and
            // every token is scored. Example: Tokens {a, b} with alias terms {b} and a optional:
            // remaining {b} overlaps, so a stays matched. If b were also optional, remaining would
            // be empty and both return.
            if (!remaining.Overlaps(filter.RequiredTokens))
            {
                filter.MatchedTokens.Clear();
                remaining = Tokens.ToHashSet(StringComparer.Ordinal);
            }

            string source;
            if (alias != Source.Qualifier)
            {
                source = Aliases.Lookup.GetValueOrDefault(alias);
            }
            else
            {
                source = Source.AliasSource ?? Aliases.Lookup.GetValueOrDefault(alias);
            }

            // Ordinal sorting makes the scored text independent of the order in which Tokens are
            // enumerated.
            var score = ComputeScore(string.Join(' ', remaining.Order(StringComparer.Ordinal)), remaining, alias);
            return (alias, source, score, filter.MatchedTokens);
        }

        internal bool IsKnownSelection(string token)
        {
            return HeadWords.Contains(token) && SecondaryTerms.Contains(token);
        }

        internal bool IsNotBlocked(string token)
        {
            return !BlockedTerms.Contains(token);
        }

        internal bool IsNotPreferred(string token)
        {
            return !PreferredTerms.Contains(token);
        }

        internal bool InNameSet(string token)
        {
            return HasNoConflicts(new HashSet<string>([token], StringComparer.Ordinal), NameSet);
        }

        internal bool InAliasSet(string token)
        {
            return HasNoConflicts(new HashSet<string>([token], StringComparer.Ordinal), AliasSet);
        }

        /// <summary>
        /// Same conflict test as IsNotInExtraSet, but also requires the token to be a plural
        /// exception.
        /// </summary>
        internal bool IsSupportedExtra(string token)
        {
            return PluralExceptions.Contains(token) && !HasNoConflicts(new HashSet<string>([token], StringComparer.Ordinal), ExtraSet);
        }

        internal bool IsNotInExtraSet(string token)
        {
            return !HasNoConflicts(new HashSet<string>([token], StringComparer.Ordinal), ExtraSet);
        }

        internal bool IsExtraListed(string token)
        {
            // Both conditions are plain membership tests, with no conflict check.
            return ExtraSet.Contains(token) && AllStopWords.Contains(token);
        }
    }

    /// <summary>
    /// Parent and RequiredTokens must be set before IsOptionalMatch runs. MatchedTokens must be set
    /// before IsUnmatched runs, because it reads that set.
    /// </summary>
    private sealed class CandidateTokenFilter
    {
        public HashSet<string> RequiredTokens;
        public HashSet<string> MatchedTokens;
        public CandidateSelector Parent;

        internal bool IsOptionalMatch(string token)
        {
            return !RequiredTokens.Contains(token) && Parent.PrimaryTerms.Contains(token) && ArticleWords.Contains(token);
        }

        internal bool IsUnmatched(string token)
        {
            return !MatchedTokens.Contains(token);
        }
    }

    private sealed class ExcludedSetFilter
    {
        public IReadOnlySet<string> ExcludedSet;

        internal bool IsNotExcluded(string token)
        {
            return !ExcludedSet.Contains(token);
        }
    }

    private sealed class ExcludedSetMatcher
    {
        public IReadOnlySet<string> ExcludedSet;

        internal bool IsExcluded(string token)
        {
            // Returns true when HasNoConflicts finds no conflict between the token and
            // ExcludedSet.
            return HasNoConflicts(new HashSet<string>([token], StringComparer.Ordinal), ExcludedSet);
        }
    }

    private sealed class KnownTokenFilter
    {
        public IReadOnlySet<string> KnownSet;
        public IReadOnlyCollection<string> KnownList;

        internal bool IsKnown(string token)
        {
            // The set is checked first, and the collection lookup runs only when the set misses.
            return KnownSet.Contains(token) || KnownList.Contains(token);
        }
    }

    /// <summary>
    /// All three predicates apply the same test: the token is in Tokens and not in AllowedSet.
    /// </summary>
    private sealed class TokenListFilter
    {
        public HashSet<string> Tokens;
        public IReadOnlySet<string> AllowedSet;

        internal bool IsMatchingToken(string token)
        {
            return Tokens.Contains(token) && !AllowedSet.Contains(token);
        }

        internal bool IsUnlistedToken(string token)
        {
            return Tokens.Contains(token) && !AllowedSet.Contains(token);
        }

        internal bool IsPendingToken(string token)
        {
            return Tokens.Contains(token) && !AllowedSet.Contains(token);
        }
    }

    private sealed class SequenceMatcher
    {
        public IReadOnlyList<string> Sequence;
        public int Position;

        internal bool MatchesAt(string token, int offset)
        {
            // Position + offset must fall within Sequence, since the indexer is used without a
            // bounds check.
            return token == Sequence[Position + offset];
        }
    }

    private sealed class CandidateAllowFilter
    {
        public HashSet<string> Candidates;
        public IReadOnlySet<string> AllowedSet;

        internal bool IsCandidateAllowed(string token)
        {
            return Candidates.Contains(token) && AllowedSet.Contains(token);
        }

        internal bool IsSpecialTerm(string token)
        {
            // Reads FoodIndex's static ExcludedTerms, not a field of this filter.
            return FoodIndex.ExcludedTerms.Contains(token) && !AllowedSet.Contains(token);
        }
    }

    private sealed class EligibleTokenFilter
    {
        public HashSet<string> Tokens;
        public IReadOnlySet<string> AllowedSet;
        public IReadOnlyCollection<string> BlockedList;

        internal bool IsEligibleToken(string token)
        {
            return Tokens.Contains(token) && !AllowedSet.Contains(token) && !BlockedList.Contains(token);
        }
    }

    private sealed class UnknownTokenFilter
    {
        public IReadOnlySet<string> KnownTokens;

        internal bool IsUnknown(string token)
        {
            return !KnownTokens.Contains(token);
        }
    }

    private sealed class TextMatchFilter
    {
        public HashSet<string> SkippedTokens;
        public string Text;
        public IReadOnlySet<string> ReservedSet;

        internal bool IsNotSkipped(string token)
        {
            return !SkippedTokens.Contains(token);
        }

        internal bool ContainsText(string token)
        {
            // A substring test, so a token also matches inside a longer word of Text.
            return Text.Contains(token, StringComparison.Ordinal);
        }

        internal bool IsNotSkippedToken(string token)
        {
            return !SkippedTokens.Contains(token);
        }

        internal bool IsNotReserved(string token)
        {
            return !ReservedSet.Contains(token);
        }

        internal bool IsNotReservedToken(string token)
        {
            return !ReservedSet.Contains(token);
        }
    }

    private sealed class PrefixFilter
    {
        public string Prefix;
        public string ExcludedText;

        internal bool MatchesPrefix(string token)
        {
            // The token must be a leading part of Prefix, and its trimmed form must not begin
            // ExcludedText. Example: with Prefix "tomato paste", the token "tomato" passes the
            // first test.
            return Prefix.StartsWith(token, StringComparison.Ordinal) && !ExcludedText.StartsWith(token.Trim(), StringComparison.Ordinal);
        }
    }

    private sealed class UnitModeFilter
    {
        public string Mode;

        internal bool IsAllowedMode(string unit)
        {
            // In any mode except the looked-up one, every unit passes. In that mode only the two
            // looked-up units are refused.
            if (Mode != ResourceStrings.Lookup(38060))
            {
                return true;
            }

            return !(unit == ResourceStrings.Lookup(37759) || unit == ResourceStrings.Lookup(37674));
        }
    }

    private sealed class TokenReplacer
    {
        public string[] IgnoredTokens;
        public string Text;
        public HashSet<string> Tokens;

        internal void ReplaceTokens(string replacement, string[] words, string[] replaced)
        {
            // The set is left alone unless the replacement is an ignored token or one of the words
            // appears delimited in Text. When it changes, the replaced tokens are removed from the
            // shared Tokens set and the replacement is added.
            if (!IgnoredTokens.Contains(replacement, StringComparer.Ordinal) && !words.Any(ContainsWord))
            {
                return;
            }

            Tokens.ExceptWith(replaced);
            Tokens.Add(replacement);
        }

        internal bool ContainsWord(string word)
        {
            // The same looked-up string goes on both sides of the word, so only occurrences with
            // that delimiter on each side count.
            return Text.Contains(ResourceStrings.Lookup(37668) + word + ResourceStrings.Lookup(37668), StringComparison.Ordinal);
        }
    }

    private sealed class ContainerTokenEnumerable : IEnumerable<string>
    {
        public Ingredient2 SourceInput;

        public ContainerTokenEnumerable(int state)
        {
        }

        public IEnumerator<string> GetEnumerator()
        {
            return Enumerate(SourceInput);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// An iterator, so none of this runs until the first MoveNext. The ??= assignments create
        /// each cached delegate once and reuse it afterwards.
        /// </summary>
        private static IEnumerator<string> Enumerate(Ingredient2 source)
        {
            var linked = source.Parts
                .Where(DelegateCache2.LinkHasItemPredicate ??= DelegateCache2.Instance.LinkHasItem)
                .Select(DelegateCache2.LinkItemSelector ??= DelegateCache2.Instance.LinkItem)
                .ToArray();

            // Yields nothing when some linked item fails ItemHasUnitKind and the source's terms
            // include any of the four looked-up terms.
            if (!linked.All(DelegateCache2.ItemHasLinkPredicate ??= DelegateCache2.Instance.ItemHasUnitKind)
                && GetCachedTerms(JoinDocumentTokens(source)).Overlaps([
                    ResourceStrings.Lookup(37666),
                    ResourceStrings.Lookup(37413),
                    ResourceStrings.Lookup(37599),
                    ResourceStrings.Lookup(37593)
                ]))
            {
                yield break;
            }

            // When no primary item has linked words this is true, and parts with a non-default
            // Role are then examined too. Otherwise only default-Role parts are.
            var skipContainers = !source.Primary.Any(DelegateCache2.ItemIsLinkedPredicate ??= DelegateCache2.Instance.ItemHasLinkedWords);

            foreach (var part in source.Parts)
            {
                if (part.Role != default && !skipContainers)
                {
                    continue;
                }

                if (part.Ingredient?.Unit == UnitKind.Container
                    && GetCachedTerms(part.Ingredient.Text).Overlaps([
                        ResourceStrings.Lookup(37584),
                        ResourceStrings.Lookup(37580),
                        ResourceStrings.Lookup(37579)
                    ]))
                {
                    // One token is yielded for each qualifying container part, so the same token
                    // can appear more than once.
                    yield return ResourceStrings.Lookup(37575);
                }
            }
        }
    }

    private sealed class AliasRowsByNames : IEnumerable<FoodAlias>
    {
        public IReadOnlyCollection<string> NameList;
        public SqliteConnection ConnectionSource;
        public FoodIndex Owner;

        public AliasRowsByNames(int state)
        {
        }

        public IEnumerator<FoodAlias> GetEnumerator()
        {
            return Enumerate(Owner, ConnectionSource, NameList);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private static IEnumerator<FoodAlias> Enumerate(FoodIndex owner, SqliteConnection connection, IReadOnlyCollection<string> names)
        {
            // Fewer than two names end enumeration before any command is created.
            if (names.Count < 2)
            {
                yield break;
            }

            using var command = connection.CreateCommand();
            command.CommandText = ResourceStrings.Lookup(44147);
            // Names are sorted ordinally, passed through QuoteEnd and joined into one parameter
            // value, so the same name set always produces the same text.
            command.Parameters.AddWithValue(
                ResourceStrings.Lookup(43065),
                string.Join(
                    ResourceStrings.Lookup(43047),
                    names.Order(StringComparer.Ordinal).Select(DelegateCache2.TextCanonicalizer ??= DelegateCache2.Instance.QuoteEnd)));
            command.Parameters.AddWithValue(ResourceStrings.Lookup(43041), owner.maxResults);

            // The using declarations keep the command and reader alive until enumeration ends or
            // the enumerator is disposed.
            using var reader = command.ExecuteReader();
            var rowIndex = 0;
            while (reader.Read())
            {
                // Row indexes start at 0 and rise by one per row read.
                yield return ReadFoodRecord(reader, rowIndex++);
            }
        }
    }

    private sealed class AliasRowsByPrefix : IEnumerable<FoodAlias>
    {
        public SqliteConnection ConnectionSource;
        public FoodIndex Owner;
        public string QueryInput;
        public string LookupInput;

        public AliasRowsByPrefix(int state)
        {
        }

        public IEnumerator<FoodAlias> GetEnumerator()
        {
            return Enumerate(Owner, ConnectionSource, QueryInput, LookupInput);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private static IEnumerator<FoodAlias> Enumerate(FoodIndex owner, SqliteConnection connection, string query, string lookup)
        {
            using var command = connection.CreateCommand();

            long number = 0L;
            // A numeric lookup needs schema version 5 or later, the looked-up prefix, and only
            // digits after the fourth character. NumberStyles.None rejects signs and whitespace.
            // Example: a tail of "123" gives 123, while "-5" or " 12" fall back to the text
            // command.
            var byNumber = owner.schemaVersion >= 5
                           && query.StartsWith(ResourceStrings.Lookup(43197), StringComparison.Ordinal)
                           && long.TryParse(query.AsSpan(4), NumberStyles.None, CultureInfo.InvariantCulture, out number);

            command.CommandText = byNumber ? ResourceStrings.Lookup(54435) : ResourceStrings.Lookup(49774);
            command.Parameters.AddWithValue(ResourceStrings.Lookup(54192), lookup);
            if (byNumber)
            {
                // The numeric command binds the number instead of the query text and maxResults.
                command.Parameters.AddWithValue(ResourceStrings.Lookup(54186), number);
            }
            else
            {
                command.Parameters.AddWithValue(ResourceStrings.Lookup(54183), query);
                command.Parameters.AddWithValue(ResourceStrings.Lookup(59403), owner.maxResults);
            }

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Rows from this source carry a null row index.
                yield return ReadFoodRecord(reader, null);
            }
        }
    }

    private sealed partial class AliasRowEnumerable : IEnumerable<FoodAlias>, IEnumerable, IEnumerator<FoodAlias>, IEnumerator, IDisposable
    {
        private int State;
        private FoodAlias Current;
        private int ThreadId;
        private SqliteConnection Connection;
        public SqliteConnection Connection2;
        private IReadOnlyCollection<string> Names;
        public IReadOnlyCollection<string> NameList;
        public FoodIndex Owner;
        private SqliteCommand Command;
        private SqliteDataReader Reader;
        private int RowIndex;

        /// <summary>
        /// Stores the initial state together with the id of the thread that created the instance.
        /// </summary>
        public AliasRowEnumerable(int state)
        {
            State = state;
            ThreadId = Environment.CurrentManagedThreadId;
        }
    }
}
