/*
 * Holds the small selectors and predicates that the food-matching queries of FoodIndex pass to
 * LINQ, plus the per-pass state those queries read. DelegateCache2 keeps one stateless Instance
 * and a static Func field for each method. A caller binds a method to its field with ??= on first
 * use, then reuses that delegate on later calls. MatchContext holds one matching pass: the source
 * ingredient, the owning FoodIndex, a database connection, several exclusion sets and a summary
 * cache. Its methods test names and words against those sets and call back into the owner for
 * candidate resolution and database lookups. Its fields must be assigned before its methods run,
 * since the methods dereference them without null checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Paprika.Shared.Nutrition;

namespace Recipes
{
    public sealed partial class FoodIndex : IFoodLinker
    {
        /// <summary>
        /// Each static field pairs with an instance method below. The shown call sites fill a field
        /// with ??= the first time it is needed, so the delegate is built once and later queries
        /// reuse it.
        /// </summary>
        [Serializable]
        private sealed class DelegateCache2
        {
            /// <summary>
            /// The fields start null. ItemSizeAndUnit fills IsUnitWordPredicate with ??= on first
            /// use, and ItemHasLinkedWords does the same for IsUsableWordPredicate.
            /// </summary>
            public static Func<IngredientSpan, string> ItemTextSelector;
            public static Func<string, string> TrimmedNameSelector;
            public static Func<string, string> TrimmedTextSelector;
            public static Func<FoodLinkReview, bool> HasAliasPredicate;
            public static Func<FoodLinkReview, string> AliasValueSelector;
            public static Func<FoodLinkReview, IEnumerable<FoodMatch>> ChildEntriesSelector;
            public static Func<FoodMatch, string> EntryNameSelector;
            public static Func<FoodLinkReview, string> AliasHeaderValueSelector;
            public static Func<FoodLinkReview, IEnumerable<FoodMatch>> AliasHeaderChildSelector;
            public static Func<FoodMatch, string> AliasHeaderEntrySelector;
            public static Func<IngredientSpan, bool> HasItemSizeModifier;
            public static Func<IngredientSpan, string> ItemTextForSearch;
            public static Func<IngredientSpan, string> ItemTextForMatch;
            public static Func<IngredientSpan, string> ItemTextForLookup;
            public static Func<string, bool> IsNonEmptyText;
            public static Func<IngredientSpan, IEnumerable<string>> ItemWordsSelector;
            public static Func<IngredientSpan, int> ItemSortKeySelector;
            public static Func<(IngredientSpan, IngredientSpan), bool> SameWordPairPredicate;
            public static Func<string, bool> IsUnitWordPredicate;
            public static Func<IngredientSpan, (int, string)> ItemSizeAndUnitSelector;
            public static Func<(int, string), bool> HasUnitPredicate;
            public static Func<(int, string), string> UnitSelector;
            public static Func<(int, string), int> SizeValueSelector;
            public static Func<IngredientSpan, bool> IsDistinctItemPredicate;
            public static Func<IngredientSpan, string> ItemTextForGroup;
            public static Func<IngredientSpan, string> ItemTextForSort;
            public static Func<IngredientSpan, string> ItemTextForKey;
            public static Func<string, bool> IsStopWordPredicate;
            public static Func<string, bool> IsIgnoredWordPredicate;
            public static Func<IngredientSpan, string> ItemTextForPrefix;
            public static Func<string, bool> IsPrefixWordPredicate;
            public static Func<IngredientSpan, string> ItemTextForIndex;
            public static Func<KeyValuePair<long, FoodAlias>, bool> RecordEntryPredicate;
            public static Func<KeyValuePair<long, FoodAlias>, long> RecordKeySelector;
            public static Func<KeyValuePair<long, FoodAlias>, FoodAlias> RecordValueSelector;
            public static Func<string, bool> IsAnchorWordPredicate;
            public static Func<IngredientSpan, bool> HasDescriptionPredicate;
            public static Func<IngredientSpan, IEnumerable<string>> DescriptionWordsSelector;
            public static Func<IngredientSpan, string> DescriptionTextSelector;
            public static Func<IngredientSpan, string> DescriptionKeySelector;
            public static Func<string, bool> IsSpecialWordPredicate;
            public static Func<IngredientSpan, string> ItemTextForRank;
            public static Func<string, bool> IsPluralWordPredicate;
            public static Func<string, bool> IsSingularWordPredicate;
            public static Func<IngredientSpan, IEnumerable<string>> TagWordsSelector;
            public static Func<string, bool> IsTagWordPredicate;
            public static Func<IngredientSpan, IEnumerable<string>> SynonymWordsSelector;
            public static Func<string, bool> IsSynonymWordPredicate;
            public static Func<string, int> WordLengthSelector;
            public static Func<string, string> WordNormalizer;
            public static Func<string, bool> IsKnownWordPredicate;
            public static Func<string, bool> IsBlankWordPredicate;
            public static Func<(string, AliasPair), bool> TaggedCandidatePredicate;
            public static Func<(string, AliasPair), string> TaggedCandidateNameSelector;
            public static Func<(string, AliasPair), bool> TaggedCandidateHasTagPredicate;
            public static Func<(string, AliasPair), bool> TaggedCandidateIsValidPredicate;
            public static Func<(string, AliasPair), string> TaggedCandidateTextSelector;
            public static Func<(string, AliasPair), bool> TaggedCandidateFlagPredicate;
            public static Func<MatchOptions, string> CandidateNameSelector;
            public static Func<MatchOptions, string> CandidateTextSelector;
            public static Func<MatchOptions, bool> CandidateIsPreferredPredicate;
            public static Func<MatchOptions, bool> CandidateIsExcludedPredicate;
            public static Func<MatchOptions, bool> CandidateIsLinkedPredicate;
            public static Func<MatchOptions, int> CandidateScoreSelector;
            public static Func<MatchOptions, bool> CandidateHasMatchPredicate;
            public static Func<MatchOptions, bool> CandidateIsActivePredicate;
            public static Func<MatchOptions, float> CandidateWeightSelector;
            public static Func<MatchOptions, int> CandidateRankSelector;
            public static Func<MatchOptions, string> CandidateKeySelector;
            public static Func<MatchOptions, FoodMatch> CandidateEntrySelector;
            public static Func<MatchOptions, bool> CandidateHasEntryPredicate;
            public static Func<string, string> TextNormalizer;
            public static Func<string, string> TextCanonicalizer;
            public static Func<string, int, string> TextPaddingSelector;
            public static Func<(string, string, float, HashSet<string>), float> CandidateTupleWeightSelector;
            public static Func<(string, string, float, HashSet<string>), string> CandidateTupleNameSelector;
            public static Func<string, bool> IsCommonWordPredicate;
            public static Func<MatchOptions, bool> CandidateIsCompatiblePredicate;
            public static Func<MatchOptions, bool> CandidateIsRequiredPredicate;
            public static Func<MatchOptions, bool> CandidateIsFallbackPredicate;
            public static Func<MatchOptions, int> CandidateCountSelector;
            public static Func<MatchOptions, bool> CandidateIsOptionalPredicate;
            public static Func<MatchOptions, bool> CandidateIsDirectPredicate;
            public static Func<MatchOptions, int> CandidateDepthSelector;
            public static Func<MatchOptions, int> CandidateOrderSelector;
            public static Func<MatchOptions, string> CandidateLabelSelector;
            public static Func<MatchOptions, float> CandidateConfidenceSelector;
            public static Func<MatchOptions, string> CandidateCodeSelector;
            public static Func<bool, bool> BoolIdentity;
            public static Func<string, bool> IsRecognisedWordPredicate;
            public static Func<string, bool> IsLocalWordPredicate;
            public static Func<string, bool> IsRareWordPredicate;
            public static Func<string, bool> IsLongWordPredicate;
            public static Func<string, bool> IsShortWordPredicate;
            public static Func<IngredientSpan, string> ItemTextForCompare;
            public static Func<IngredientSpan, string> ItemTextForOrder;
            public static Func<string, bool> IsCompoundWordPredicate;
            public static Func<MeasuredItem, bool> LinkHasItemPredicate;
            public static Func<MeasuredItem, IngredientSpan> LinkItemSelector;
            public static Func<IngredientSpan, bool> ItemHasLinkPredicate;
            public static Func<string, bool> IsUsableWordPredicate;
            public static Func<IngredientSpan, bool> ItemIsLinkedPredicate;
            public static Func<MeasuredItem, bool> LinkIsActivePredicate;
            public static Func<MeasuredItem, IEnumerable<string>> LinkWordsSelector;
            public static Func<MeasuredItem, bool> LinkIsDirectPredicate;
            public static Func<MeasuredItem, IEnumerable<string>> LinkSynonymsSelector;
            public static Func<MeasuredItem, bool> LinkIsPreferredPredicate;
            public static Func<MeasuredItem, IEnumerable<string>> LinkAliasesSelector;
            public static Func<string, string> LinkTextNormalizer;
            public static Func<string, HashSet<string>> WordToSetSelector;
            public static Func<HashSet<string>, bool> NonEmptySetPredicate;
            public static Func<string, bool> IsIndexedWordPredicate;
            public static Predicate<string> WordMatchPredicate;
            public static Func<Match, string> MatchGroupTextSelector;
            public static Func<string, int, (string, int)> WordCountTupleSelector;
            public static Func<(int, int, int, string), int> RangeStartSelector;
            public static Func<(int, int, int, string), int> RangeEndSelector;
            public static Func<(int, int, int, string), int> RangeLengthSelector;
            public static Func<(int, int, int, string), string> RangeTextSelector;
            public static Func<string, bool> IsMarkedWordPredicate;
            /// <summary>
            /// This is the target the cached delegates bind to. It has no instance fields, so a
            /// single object serves every caller.
            /// </summary>
            public static readonly DelegateCache2 Instance = new DelegateCache2();

            /// <summary>
            /// Returns the span text unchanged. The ItemTextFor... methods below return the same
            /// value under other names.
            /// </summary>
            internal string ItemText(IngredientSpan span) => span.Text;

            /// <summary>
            /// Removes leading and trailing whitespace only; a null text throws
            /// NullReferenceException.
            /// </summary>
            internal string TrimEntry(string text) => text.Trim();

            internal string TrimName(string text) => text.Trim();

            /// <summary>
            /// Run this filter before AliasValue or AliasHeaderValue. Both read review.Food.Id and
            /// throw when Food is null.
            /// </summary>
            internal bool HasAlias(FoodLinkReview review) => review.Food is not null;

            internal string AliasValue(FoodLinkReview review) => review.Food.Id;

            /// <summary>
            /// Returns the review's Matches sequence as it stands, with no filtering or ordering.
            /// </summary>
            internal IEnumerable<FoodMatch> ChildEntries(FoodLinkReview review) => review.Matches;

            /// <summary>
            /// Reads match.Food.Id, so every match passed in needs a non-null Food.
            /// </summary>
            internal string EntryName(FoodMatch match) => match.Food.Id;

            internal string AliasHeaderValue(FoodLinkReview review) => review.Food.Id;

            internal IEnumerable<FoodMatch> AliasHeaderChildren(FoodLinkReview review) => review.Matches;

            internal string AliasHeaderEntryName(FoodMatch match) => match.Food.Id;

            /// <summary>
            /// True only when the span's Modifier is exactly ModifierKind.ItemSize.
            /// </summary>
            internal bool HasItemSize(IngredientSpan span) => span.Modifier == ModifierKind.ItemSize;

            internal string ItemTextForSearchKey(IngredientSpan span) => span.Text;

            internal string ItemTextForFilterKey(IngredientSpan span) => span.Text;

            internal string ItemTextForSortKey(IngredientSpan span) => span.Text;

            /// <summary>
            /// Uses string ==, an ordinal and case-sensitive comparison. Only the one exact
            /// resource string returns false.
            /// </summary>
            internal bool IsNotUnknownText(string text) => text != ResourceStrings.Lookup(38179);

            /// <summary>
            /// Returns the feature set that ExtractFeatures builds from the span text, typed as a
            /// sequence.
            /// </summary>
            internal IEnumerable<string> ItemWordSet(IngredientSpan span) => ExtractFeatures(span.Text);

            /// <summary>
            /// Sorting by this key orders spans by their start offset in the source text.
            /// </summary>
            internal int ItemSortValue(IngredientSpan span) => span.Start;

            /// <summary>
            /// Checks an adjacent pair of spans. It is true only when three things hold: the first
            /// span tokenizes to one fixed string, the second span's features share a word with a
            /// fixed list of six, and the second starts close after the first ends.
            /// </summary>
            internal bool IsSizeMatch((IngredientSpan, IngredientSpan) pair)
            {
                if (Tokenize(pair.Item1.Text) == ResourceStrings.Lookup(38115)
                    && ExtractFeatures(pair.Item2.Text).Overlaps((new string[]
                    {
                        ResourceStrings.Lookup(38034),
                        ResourceStrings.Lookup(38029),
                        ResourceStrings.Lookup(37854),
                        ResourceStrings.Lookup(42039),
                        ResourceStrings.Lookup(42031),
                        ResourceStrings.Lookup(42025)
                    })))
                {
                    // The gap is the second span's Start minus the first span's End. If the first
                    // ends at 10, a second starting at 12 gives a gap of 2 and matches. A second
                    // starting at 13 gives 3 and fails. An overlapping start at 9 gives -1 and
                    // fails.
                    int gap = pair.Item2.Start - pair.Item1.End;
                    return gap >= 0 && gap <= 2;
                }
                return false;
            }

            /// <summary>
            /// Returns the span's start offset paired with its unit word. The unit is present only
            /// when exactly one feature word passes IsUnitWord and the tokenized span text equals
            /// one of three fixed strings; otherwise it is null.
            /// </summary>
            internal (int, string) ItemSizeAndUnit(IngredientSpan span)
            {
                // The ??= binds Instance.IsUnitWord on the first call, and every later call reuses
                // that delegate.
                string[] units = ExtractFeatures(span.Text)
                    .Where(IsUnitWordPredicate ??= new Func<string, bool>(Instance.IsUnitWord))
                    .ToArray();
                int start = span.Start;
                // With zero unit words hasUnit stays false, so units[0] is never read and no index
                // error occurs. With two unit words the result is also null, even if the token
                // check would pass.
                bool hasUnit = units.Length == 1;
                if (hasUnit)
                {
                    string token = Tokenize(span.Text);
                    hasUnit = token == ResourceStrings.Lookup(42125)
                        || token == ResourceStrings.Lookup(42171)
                        || token == ResourceStrings.Lookup(42162);
                }
                // Item1 is always span.Start. SizeValue below reads it back.
                return (start, hasUnit ? units[0] : null);
            }

            /// <summary>
            /// Exact ordinal comparison against three resource strings, with no case folding.
            /// </summary>
            internal bool IsUnitWord(string word)
                => word == ResourceStrings.Lookup(41814)
                    || word == ResourceStrings.Lookup(41826)
                    || word == ResourceStrings.Lookup(41761);

            /// <summary>
            /// HasUnit is false exactly when ItemSizeAndUnit found no single unit word. UnitText
            /// and SizeValue unpack the other tuple parts.
            /// </summary>
            internal bool HasUnit((int, string) sizeAndUnit) => sizeAndUnit.Item2 != null;

            internal string UnitText((int, string) sizeAndUnit) => sizeAndUnit.Item2;

            internal int SizeValue((int, string) sizeAndUnit) => sizeAndUnit.Item1;

            /// <summary>
            /// The pattern comes from resources and is applied with case-insensitive,
            /// culture-invariant matching.
            /// </summary>
            internal bool IsMeasureText(IngredientSpan span)
                => Regex.IsMatch(span.Text, ResourceStrings.Lookup(41978), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            internal string ItemTextForGroupKey(IngredientSpan span) => span.Text;

            internal string ItemTextForSortOrder(IngredientSpan span) => span.Text;

            internal string ItemTextForLabel(IngredientSpan span) => span.Text;

            /// <summary>
            /// Same matching options as IsMeasureText, with its own pattern.
            /// </summary>
            internal bool IsPluralText(string text)
                => Regex.IsMatch(text, ResourceStrings.Lookup(41918), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            /// <summary>
            /// Same matching options, with a third pattern. The code does not make it the inverse
            /// of IsPluralText.
            /// </summary>
            internal bool IsSingularText(string text)
                => Regex.IsMatch(text, ResourceStrings.Lookup(41483), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            internal string ItemTextForIndexKey(IngredientSpan span) => span.Text;

            /// <summary>
            /// Uses an ordinal prefix test. IsNotPrefixText further down checks a different
            /// resource string, so the two are not negations of each other.
            /// </summary>
            internal bool IsPrefixText(string text) => text.StartsWith(ResourceStrings.Lookup(41523), StringComparison.Ordinal);

            internal string ItemTextForRankKey(IngredientSpan span) => span.Text;

            /// <summary>
            /// A record passes either when its MatchKind is the enum's default value or when
            /// IsYesWord accepts its AliasSource.
            /// </summary>
            internal bool IsRecordIndexed(KeyValuePair<long, FoodAlias> record)
                => record.Value.MatchKind == default || IsYesWord(record.Value.AliasSource);

            internal long RecordKey(KeyValuePair<long, FoodAlias> record) => record.Key;

            internal FoodAlias RecordValue(KeyValuePair<long, FoodAlias> record) => record.Value;

            internal bool IsNotPrefixText(string text) => !text.StartsWith(ResourceStrings.Lookup(41512), StringComparison.Ordinal);

            /// <summary>
            /// ExpandDigitTerms builds a term set from the span text. The span passes if that set
            /// contains either of two fixed strings.
            /// </summary>
            internal bool HasOverlappingTags(IngredientSpan span)
                => ExpandDigitTerms(span.Text).Overlaps((new string[]
                {
                    ResourceStrings.Lookup(41670),
                    ResourceStrings.Lookup(47402)
                }));

            internal IEnumerable<string> ItemTagWords(IngredientSpan span) => NormalizeTokens(span.Text);

            internal string ItemTextForTagKey(IngredientSpan span) => span.Text;

            internal string ItemTextForSynonymKey(IngredientSpan span) => span.Text;

            /// <summary>
            /// True when any cached term of the text is also in CommonWords.
            /// </summary>
            internal bool HasAnchorOverlap(string text) => GetCachedTerms(text).Overlaps(CommonWords);

            internal string ItemTextForDescriptionKey(IngredientSpan span) => span.Text;

            /// <summary>
            /// False when the extracted features contain one fixed string, true otherwise.
            /// </summary>
            internal bool IsNotTaggedText(string text) => !ExtractFeatures(text).Contains(ResourceStrings.Lookup(47557));

            internal bool IsNotEmptyName(string text) => text != ResourceStrings.Lookup(47606);

            internal IEnumerable<string> ItemSynonymWords(IngredientSpan span) => ExtractFeatures(span.Text);

            internal bool IsCodeText(string text) => text == ResourceStrings.Lookup(47592);

            internal IEnumerable<string> ItemDescriptionWords(IngredientSpan span) => ExtractFeatures(span.Text);

            internal bool IsSpecialText(string text) => text == ResourceStrings.Lookup(47250);

            /// <summary>
            /// A word missing from WordWeights yields the table's entry count. With 500 entries, an
            /// unknown word returns 500.
            /// </summary>
            internal int LookupCount(string word) => WordWeights.GetValueOrDefault(word, WordWeights.Count);

            internal string TextIdentity(string text) => text;

            /// <summary>
            /// True for any word in PronounWords and for one extra fixed string.
            /// </summary>
            internal bool IsKnownText(string word) => PronounWords.Contains(word) || word == ResourceStrings.Lookup(47235);

            internal bool IsNonEmptyLength(string text) => text.Length > 0;

            /// <summary>
            /// This predicate and the three below it test the same thing: whether the lookup half
            /// of the pair is non-null. The name and text selectors return the word half, so a
            /// query can keep only words whose lookup found a pair and then project back to the
            /// word.
            /// </summary>
            internal bool HasCandidateValue((string, AliasPair) candidate) => candidate.Item2 is not null;

            internal string TaggedCandidateName((string, AliasPair) candidate) => candidate.Item1;

            internal bool HasCandidateTag((string, AliasPair) candidate) => candidate.Item2 is not null;

            internal bool IsCandidateValid((string, AliasPair) candidate) => candidate.Item2 is not null;

            internal string TaggedCandidateText((string, AliasPair) candidate) => candidate.Item1;

            internal bool HasCandidateFlag((string, AliasPair) candidate) => candidate.Item2 is not null;

            /// <summary>
            /// The MatchOptions selectors map to properties under different names, so read each
            /// body. For example, CandidateName returns Locale, CandidateScore returns MinLength,
            /// and IsCandidateLinked returns IsPlural.
            /// </summary>
            internal string CandidateName(MatchOptions options) => options.Locale;

            /// <summary>
            /// Tokenizes the linked food's name. Item and Item.Food must both be non-null.
            /// </summary>
            internal string CandidateText(MatchOptions options) => Tokenize(options.Item.Food.Name);

            internal bool IsCandidatePreferred(MatchOptions options) => options.IsCaseSensitive;

            internal bool IsCandidateExcluded(MatchOptions options) => options.IsExact;

            internal bool IsCandidateLinked(MatchOptions options) => options.IsPlural;

            internal int CandidateScore(MatchOptions options) => options.MinLength;

            internal bool IsCandidateMatched(MatchOptions options) => options.IsEnabled;

            internal bool IsCandidateActive(MatchOptions options) => options.IsSubstring;

            /// <summary>
            /// The weight is the score stored on the option's FoodMatch.
            /// </summary>
            internal float CandidateWeight(MatchOptions options) => options.Item.Score;

            /// <summary>
            /// Converts the food's category string to an int with ParseFoodForm. CandidateDepth
            /// below computes the same value.
            /// </summary>
            internal int CandidateRank(MatchOptions options) => ParseFoodForm(options.Item.Food.Category);

            internal string CandidateKey(MatchOptions options) => options.Item.Food.Id;

            internal FoodMatch CandidateEntry(MatchOptions options) => options.Item;

            /// <summary>
            /// True only when IsCaseSensitive, IsExact and IsPlural are all false. Any one flag set
            /// makes it false.
            /// </summary>
            internal bool IsCandidateUnflagged(MatchOptions options) => !options.IsCaseSensitive && !options.IsExact && !options.IsPlural;

            /// <summary>
            /// Puts the same resource string on both sides of the text. QuoteEnd below does the
            /// same with a different string.
            /// </summary>
            internal string QuoteStart(string text) => ResourceStrings.Lookup(47059) + text + ResourceStrings.Lookup(47059);

            internal string QuoteEnd(string text) => ResourceStrings.Lookup(47089) + text + ResourceStrings.Lookup(47089);

            /// <summary>
            /// Joins fixed resource pieces with index, and index appears four times. Passing index
            /// 3 puts the digit 3 in each of the four slots.
            /// </summary>
            internal string FormatRangeText(string text, int index)
                => $"{ResourceStrings.Lookup(46630)}{index}{ResourceStrings.Lookup(51449)}{ResourceStrings.Lookup(51031)}{index}{ResourceStrings.Lookup(51054)}{ResourceStrings.Lookup(50998)}{ResourceStrings.Lookup(51153)}{ResourceStrings.Lookup(51172)}{index}{ResourceStrings.Lookup(51449)}{ResourceStrings.Lookup(51135)}{index}{ResourceStrings.Lookup(50799)}";

            internal float CandidateTupleWeight((string, string, float, HashSet<string>) candidate) => candidate.Item3;

            internal string CandidateTupleName((string, string, float, HashSet<string>) candidate) => candidate.Item1;

            /// <summary>
            /// Despite its name, it checks PluralExceptions: it is true when the word is not in
            /// that set.
            /// </summary>
            internal bool IsNotCommonText(string word) => !PluralExceptions.Contains(word);

            /// <summary>
            /// These selectors read the same properties as the earlier group: IsCaseSensitive,
            /// IsExact, IsPlural, MinLength and IsEnabled, in that order.
            /// </summary>
            internal bool IsCandidateRequired(MatchOptions options) => options.IsCaseSensitive;

            internal bool IsCandidateFallback(MatchOptions options) => options.IsExact;

            internal bool IsCandidateOptional(MatchOptions options) => options.IsPlural;

            internal int CandidateCount(MatchOptions options) => options.MinLength;

            internal bool IsCandidateDirect(MatchOptions options) => options.IsEnabled;

            /// <summary>
            /// Returns the IsStrict flag.
            /// </summary>
            internal bool IsCandidateCompatible(MatchOptions options) => options.IsStrict;

            internal int CandidateDepth(MatchOptions options) => ParseFoodForm(options.Item.Food.Category);

            /// <summary>
            /// Returns the option's own Rank property, not a value derived from the food.
            /// </summary>
            internal int CandidateOrder(MatchOptions options) => options.Rank;

            internal string CandidateLabel(MatchOptions options) => options.Category;

            internal float CandidateConfidence(MatchOptions options) => options.Item.Score;

            internal string CandidateCode(MatchOptions options) => options.Item.Food.Id;

            /// <summary>
            /// Identity on bool. Used as a Where predicate, it keeps only true values.
            /// </summary>
            internal bool BoolValue(bool value) => value;

            internal bool IsSpecialCode(string word) => word == ResourceStrings.Lookup(50896);

            /// <summary>
            /// True for exactly five fixed strings, compared ordinally.
            /// </summary>
            internal bool IsCookingVerb(string word)
                => word == ResourceStrings.Lookup(50938)
                    || word == ResourceStrings.Lookup(50932)
                    || word == ResourceStrings.Lookup(50921)
                    || word == ResourceStrings.Lookup(50915)
                    || word == ResourceStrings.Lookup(50842);

            /// <summary>
            /// A null word returns false before any comparison. Otherwise the word must equal one
            /// of ten fixed strings.
            /// </summary>
            internal bool IsLeadingWord(string word)
            {
                if (word == null)
                {
                    return false;
                }

                return word == ResourceStrings.Lookup(50879)
                    || word == ResourceStrings.Lookup(50579)
                    || word == ResourceStrings.Lookup(50575)
                    || word == ResourceStrings.Lookup(50571)
                    || word == ResourceStrings.Lookup(50565)
                    || word == ResourceStrings.Lookup(50623)
                    || word == ResourceStrings.Lookup(50617)
                    || word == ResourceStrings.Lookup(50610)
                    || word == ResourceStrings.Lookup(50607)
                    || word == ResourceStrings.Lookup(50594);
            }

            /// <summary>
            /// Exact match against three fixed strings.
            /// </summary>
            internal bool IsPreparationWord(string word)
                => word == ResourceStrings.Lookup(50249)
                    || word == ResourceStrings.Lookup(50207)
                    || word == ResourceStrings.Lookup(50328);

            /// <summary>
            /// Exact match against three more fixed strings.
            /// </summary>
            internal bool IsCookingTerm(string word)
                => word == ResourceStrings.Lookup(50339)
                    || word == ResourceStrings.Lookup(50128)
                    || word == ResourceStrings.Lookup(59880);

            internal string ItemTextForCompareKey(IngredientSpan span) => span.Text;

            internal string ItemTextForOrderKey(IngredientSpan span) => span.Text;

            /// <summary>
            /// False for null, empty or all-whitespace text.
            /// </summary>
            internal bool HasVisibleText(string text) => !string.IsNullOrWhiteSpace(text);

            /// <summary>
            /// A measured item passes only when its Role is the default and it has an ingredient.
            /// LinkIsActive applies the same test.
            /// </summary>
            internal bool LinkHasItem(MeasuredItem item) => item.Role == default && item.Ingredient is not null;

            /// <summary>
            /// Reads Ingredient with no null check. Filter with LinkHasItem or LinkIsActive first.
            /// </summary>
            internal IngredientSpan LinkItem(MeasuredItem item) => item.Ingredient;

            /// <summary>
            /// A null unit gives false. A unit that is the enum default or Container gives true.
            /// </summary>
            internal bool ItemHasUnitKind(IngredientSpan span)
            {
                UnitKind? unit = span.Unit;
                return unit.HasValue && (unit.Value == default || unit.Value == UnitKind.Container);
            }

            /// <summary>
            /// Builds a new set on each call from CommonWords, leaving out one fixed word and
            /// comparing ordinally. The span passes if its features share any word with that set.
            /// </summary>
            internal bool ItemHasLinkedWords(IngredientSpan span)
                => ExtractFeatures(span.Text).Overlaps(CommonWords
                    .Where(IsUsableWordPredicate ??= new Func<string, bool>(Instance.IsNotSpecialWord))
                    .ToHashSet(StringComparer.Ordinal));

            /// <summary>
            /// True for every word except one fixed string.
            /// </summary>
            internal bool IsNotSpecialWord(string word) => word != ResourceStrings.Lookup(64727);

            /// <summary>
            /// The null-conditional makes a missing ingredient produce null, which matches none of
            /// the three patterns, so the result is false.
            /// </summary>
            internal bool LinkHasStandardUnit(MeasuredItem item)
                => item.Ingredient?.Unit is UnitKind.Weight or UnitKind.Volume or UnitKind.StandardVolume;

            /// <summary>
            /// Splits the ingredient text with SplitQueryTerms. LinkSynonyms and LinkAliases do the
            /// same, and all three need a non-null Ingredient.
            /// </summary>
            internal IEnumerable<string> LinkWords(MeasuredItem item) => SplitQueryTerms(item.Ingredient.Text);

            internal bool LinkIsActive(MeasuredItem item) => item.Role == default && item.Ingredient is not null;

            internal IEnumerable<string> LinkSynonyms(MeasuredItem item) => SplitQueryTerms(item.Ingredient.Text);

            /// <summary>
            /// A non-default Role returns false without looking at the unit.
            /// </summary>
            internal bool LinkIsStandardVolume(MeasuredItem item)
            {
                if (item.Role == default)
                {
                    return item.Ingredient?.Unit == UnitKind.StandardVolume;
                }
                return false;
            }

            internal IEnumerable<string> LinkAliases(MeasuredItem item) => SplitQueryTerms(item.Ingredient.Text);

            /// <summary>
            /// The checks run in order and the first match returns. The first two outputs are each
            /// reached from two input words. A word that matches nothing comes back unchanged.
            /// </summary>
            internal string ExpandAbbreviation(string word)
            {
                if (word == ResourceStrings.Lookup(62436) || word == ResourceStrings.Lookup(62349))
                {
                    return ResourceStrings.Lookup(2037);
                }
                if (word == ResourceStrings.Lookup(62345) || word == ResourceStrings.Lookup(1987))
                {
                    return ResourceStrings.Lookup(2024);
                }
                if (word == ResourceStrings.Lookup(2039))
                {
                    return ResourceStrings.Lookup(2017);
                }
                if (word == ResourceStrings.Lookup(2046))
                {
                    return ResourceStrings.Lookup(1949);
                }
                if (word == ResourceStrings.Lookup(2045))
                {
                    return ResourceStrings.Lookup(1943);
                }
                if (word == ResourceStrings.Lookup(2040))
                {
                    return ResourceStrings.Lookup(1930);
                }
                return word;
            }

            /// <summary>
            /// Keeps the cached terms that CommonWords contains and puts them in an ordinal set.
            /// HasWordSetItems then drops empty results.
            /// </summary>
            internal HashSet<string> WordSet(string text)
                => GetCachedTerms(text).Where(new Func<string, bool>(CommonWords.Contains)).ToHashSet(StringComparer.Ordinal);

            internal bool HasWordSetItems(HashSet<string> words) => words.Count > 0;

            /// <summary>
            /// Drops single-character and empty words. IsMultiCharacter applies the same test.
            /// </summary>
            internal bool IsLongerThanOne(string word) => word.Length > 1;

            /// <summary>
            /// Ordinal prefix test against one fixed marker string.
            /// </summary>
            internal bool StartsWithMarker(string word) => word.StartsWith(ResourceStrings.Lookup(1655), StringComparison.Ordinal);

            /// <summary>
            /// Puts a fixed prefix before the text of capture group 1. If that group did not take
            /// part in the match, its Value is empty and only the prefix remains.
            /// </summary>
            internal string MatchGroupText(Match match) => ResourceStrings.Lookup(1785) + match.Groups[1].Value;

            internal (string, int) MakeWordCount(string word, int count) => (word, count);

            /// <summary>
            /// Item1 through Item4 of the range tuple are read as start, end, length and text by
            /// these four accessors.
            /// </summary>
            internal int RangeStart((int, int, int, string) range) => range.Item1;

            internal int RangeEnd((int, int, int, string) range) => range.Item2;

            internal int RangeLength((int, int, int, string) range) => range.Item3;

            internal string RangeText((int, int, int, string) range) => range.Item4;

            internal bool IsMultiCharacter(string word) => word.Length > 1;

            /// <summary>
            /// Builds and unpacks a text and count pair. The shape matches MakeWordCount.
            /// </summary>
            internal (string, int) MakeTextCount(string text, int count) => (text, count);

            internal string TextCountText((string, int) textCount) => textCount.Item1;

            internal int TextCountValue((string, int) textCount) => textCount.Item2;
        }

        private sealed partial class MatchContext
        {
            /// <summary>
            /// Holds the state of one matching pass. Source is the ingredient being matched, and
            /// its Label is the reference for the name comparisons below.
            /// </summary>
            public Ingredient2 Source;
            /// <summary>
            /// The methods call back into this FoodIndex for candidate resolution and database
            /// lookups.
            /// </summary>
            public FoodIndex Owner;
            public int Limit;
            public HashSet<string> ExcludedNames;
            public HashSet<string> ExcludedTerms;
            public List<string> OrderedNames;
            /// <summary>
            /// Maps alias Id to a loaded summary. Only GetSummary reads and fills it, and it must
            /// be assigned before the first lookup.
            /// </summary>
            public Dictionary<long, AliasTable> SummaryCache;
            /// <summary>
            /// Every database-backed lookup here passes this connection to Owner, so it must be set
            /// before those lookups run.
            /// </summary>
            public SqliteConnection Connection;
            public HashSet<string> BlockedWords;
            public HashSet<string> BlockedCodes;
            public HashSet<string> ExcludedTags;
            public HashSet<string> ExcludedSynonyms;
            public HashSet<string> ExcludedAliases;
            public HashSet<string> ExcludedLabels;
            public string Query;
            public IReadOnlyList<string> QueryWords;
            public HashSet<string> AllowedNames;
            public HashSet<string> AllowedTags;
            public HashSet<long> KnownIds;
            public string[] Modifiers;
            public bool HasModifier;
            public FoodLinkReviewReason? ReviewReason;
            public FoodMatch[] Entries;
            public Func<FoodAlias, bool> RecordFilter;

            /// <summary>
            /// Empty names return false. Otherwise the name and the source Label are compared after
            /// Tokenize, so differences that Tokenize removes don't count. IsNamedDifferentlyAlt
            /// applies the same test.
            /// </summary>
            internal bool IsNamedDifferently(string name) => name.Length > 0 && Tokenize(name) != Tokenize(Source.Label);

            internal bool IsNamedDifferentlyAlt(string name) => name.Length > 0 && Tokenize(name) != Tokenize(Source.Label);

            /// <summary>
            /// Copies Source with its name and label replaced and its tags and aliases emptied,
            /// then resolves that copy with the same Limit. The with expression builds a new value
            /// and leaves Source unchanged.
            /// </summary>
            internal FoodLinkReview CreateHeader(string name)
            {
                FoodIndex owner = Owner;
                Ingredient2 ingredient = Source with
                {
                    Name = name,
                    Label = name,
                    Tags = Array.Empty<string>(),
                    Aliases = Array.Empty<string>()
                };
                return owner.ResolveCandidates(ingredient, Limit, true);
            }

            internal bool IsNotExcludedName(string name) => !ExcludedNames.Contains(name);

            /// <summary>
            /// False only when ExcludedTerms is exactly the one-element set of one fixed string and
            /// the name equals a second fixed string. If ExcludedTerms has any other content, every
            /// name passes.
            /// </summary>
            internal bool IsNotExpectedName(string name)
                => !ExcludedTerms.SetEquals(new[] { ResourceStrings.Lookup(38134) }) || name != ResourceStrings.Lookup(38128);

            /// <summary>
            /// A linear, ordinal search of the ordered list.
            /// </summary>
            internal bool IsNotOrderedName(string name) => !OrderedNames.Contains(name, StringComparer.Ordinal);

            /// <summary>
            /// Memoizes per alias Id. The first call for an Id queries through Owner.GetFoodDetail
            /// and stores the result, and later calls return it without a query. The TryGetValue
            /// check keeps Add from meeting a duplicate key. If GetFoodDetail throws, nothing is
            /// cached. Two aliases with the same Id share one summary.
            /// </summary>
            internal AliasTable GetSummary(FoodAlias alias)
            {
                if (SummaryCache.TryGetValue(alias.Id, out AliasTable summary))
                {
                    return summary;
                }
                summary = Owner.GetFoodDetail(Connection, alias);
                SummaryCache.Add(alias.Id, summary);
                return summary;
            }

            /// <summary>
            /// True if the text's features hit BlockedWords or its cached terms hit
            /// ReplaceableWords.
            /// </summary>
            internal bool HasBlockedWord(string text)
                => ExtractFeatures(text).Overlaps(BlockedWords) || GetCachedTerms(text).Overlaps(ReplaceableWords);

            /// <summary>
            /// May trigger a database lookup through GetSummary. It then tests whether the
            /// tokenized summary name starts with a fixed string.
            /// </summary>
            internal bool HasStartingSummary(FoodAlias alias)
                => Tokenize(GetSummary(alias).Item.Name).StartsWith(ResourceStrings.Lookup(38123), StringComparison.Ordinal);

            /// <summary>
            /// Stems the word with StemSuffix before the lookup, so BlockedCodes has to hold
            /// stemmed forms.
            /// </summary>
            internal bool IsNotBlockedCode(string word) => !BlockedCodes.Contains(StemSuffix(word));

            internal bool IsNotExcludedTag(string word) => !ExcludedTags.Contains(word);

            /// <summary>
            /// Pairs the name with the result of FindNamePair. The tuple shape fits the (string,
            /// AliasPair) predicates in DelegateCache2.
            /// </summary>
            internal (string, AliasPair) LookupNameWithCandidate(string name) => (name, Owner.FindNamePair(Connection, name));

            internal bool IsNotExcludedSynonym(string word) => !ExcludedSynonyms.Contains(word);

            internal bool IsNotExcludedAlias(string word) => !ExcludedAliases.Contains(word);

            /// <summary>
            /// Same pairing as LookupNameWithCandidate, except the lookup goes through
            /// FindNamePairByCode.
            /// </summary>
            internal (string, AliasPair) LookupNameWithCount(string name) => (name, Owner.FindNamePairByCode(Connection, name));

            /// <summary>
            /// Same lookup as LookupNameWithCandidate.
            /// </summary>
            internal (string, AliasPair) LookupNameWithCandidateAlt(string name) => (name, Owner.FindNamePair(Connection, name));

            internal bool IsNotExcludedLabel(string word) => !ExcludedLabels.Contains(word);

            /// <summary>
            /// Same lookup as LookupNameWithCount.
            /// </summary>
            internal (string, AliasPair) LookupNameWithCountAlt(string name) => (name, Owner.FindNamePairByCode(Connection, name));
        }
    }
}
