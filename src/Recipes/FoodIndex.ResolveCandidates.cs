/*
 * Links an ingredient to a food record and returns a FoodLinkReview that either names the chosen
 * food or gives the reason none was chosen (no candidates, low confidence or ambiguity). Tag and
 * alias names are handled first by recursively resolving a copy of the ingredient with tags and
 * aliases cleared, then comparing that result with per-tag or per-alias lookups. Otherwise the
 * label is lemmatized into a query, and word sets derived from the ingredient's spans filter and
 * extend it. The query and many recombined name variants are looked up in a SQLite-backed index,
 * and the gathered aliases are ranked, with the top entries judged against score thresholds. A
 * MatchContext carries all shared state, including the open connection, between these steps and
 * the predicate and lookup methods they pass to LINQ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Paprika.Shared.Nutrition;

namespace Recipes;

public sealed partial class FoodIndex : IFoodLinker
{
    private FoodLinkReview ResolveCandidates(Ingredient2 ingredient, int limit, bool includeName)
    {
        // All per-call state lives on this MatchContext; its methods are passed as LINQ predicates
        // and selectors below, so each field they read must be set before the query that uses them
        // runs.
        var context = new MatchContext();
        context.Source = ingredient;
        context.Owner = this;
        context.Limit = limit;
        // The null check runs after the assignment because it validates the copy on the context,
        // which is what every later step reads.
        ArgumentNullException.ThrowIfNull(context.Source, ResourceStrings.Lookup(46039));
        // Limit must lie in 1..50 inclusive; for example 0 or 51 throws, while 1 and 50 are
        // accepted. It caps both the merged match lists and the ranked entries.
        if (context.Limit < 1 || context.Limit > 50)
        {
            throw new ArgumentOutOfRangeException(ResourceStrings.Lookup(46073));
        }

        // A shared instance holding the selector and predicate delegates used throughout the LINQ
        // pipelines below.
        var selectors = DelegateCache2.Instance;
        string labelKey = Tokenize(context.Source.Label);
        HashSet<string> primaryTerms = GetCachedTerms(string.Join(' ', context.Source.Primary.Select(selectors.ItemText)));
        HashSet<string> tagTerms = GetCachedTerms(string.Join(' ', context.Source.Tags));
        // A particular label key combined with certain primary terms, or with a specific pair of
        // tag terms, ends the search with NoCandidates before any database work.
        if (labelKey == ResourceStrings.Lookup(46055))
        {
            // Overlaps needs only one of the listed terms in the primary set, while IsSupersetOf
            // needs both tag terms present together.
            if (primaryTerms.Overlaps([ResourceStrings.Lookup(46048), ResourceStrings.Lookup(45979), ResourceStrings.Lookup(45969), ResourceStrings.Lookup(45962), ResourceStrings.Lookup(45959)])
                || tagTerms.IsSupersetOf([ResourceStrings.Lookup(45952), ResourceStrings.Lookup(45979)]))
            {
                return new FoodLinkReview(null, [], FoodLinkReviewReason.NoCandidates);
            }
        }

        // Tag names are trimmed, filtered by the context predicate and de-duplicated with ordinal
        // comparison, so entries that differ only in case remain separate.
        string[] tagNames = context.Source.Tags
            .Select(selectors.TrimEntry)
            .Where(context.IsNamedDifferently)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        List<string> aliasNames = context.Source.Aliases
            .Select(selectors.TrimName)
            .Where(context.IsNamedDifferentlyAlt)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // The ingredient's own name joins the alias list only when includeName is set, it is
        // non-empty, it tokenizes differently from the label, it has more than one normalized
        // token and it is not already an alias. It goes first so it is looked up before the other
        // aliases.
        if (includeName && context.Source.Name.Length > 0 && Tokenize(context.Source.Name) != Tokenize(context.Source.Label)
            && NormalizeTokens(context.Source.Name).Count > 1 && !aliasNames.Contains(context.Source.Name, StringComparer.Ordinal))
        {
            aliasNames.Insert(0, context.Source.Name);
        }

        // Any tag name sends the call into this branch, and its returns skip the alias branch and
        // the main search entirely.
        if (tagNames.Length != 0)
        {
            var aliasFilter = new AliasMatchFilter();
            aliasFilter.Context = context;
            // Clearing Tags and Aliases keeps the recursive call out of this branch. Because
            // includeName is true there, the name may still reach the alias branch, which recurses
            // once more with includeName false and so ends in the main search; the recursion is
            // therefore at most two levels deep.
            Ingredient2 untagged = aliasFilter.Context.Source with
            {
                Tags = [],
                Aliases = []
            };
            aliasFilter.ExpectedMatch = ResolveCandidates(untagged, aliasFilter.Context.Limit, true);
            // The using block disposes the connection on every return inside it.
            using (SqliteConnection connection = OpenConnection())
            {
                FoodAlias nameAlias = FindFoodByKey(connection, Tokenize(aliasFilter.Context.Source.Name));
                bool matchesNameAlias = false;
                // The untagged result counts as pointing at the name's own alias only when its
                // food id equals the looked-up prefix followed by that alias id. MatchesAlias is
                // then checked across its matches.
                if (aliasFilter.ExpectedMatch.Food is not null && nameAlias is not null
                    && aliasFilter.ExpectedMatch.Food.Id == $"{ResourceStrings.Lookup(46008)}{nameAlias.Id}")
                {
                    matchesNameAlias = aliasFilter.ExpectedMatch.Matches.Any(aliasFilter.MatchesAlias);
                }
                // A food found without tags wins unless it is just the name's own alias, in which
                // case the tags get a chance to override it.
                if (aliasFilter.ExpectedMatch.Food is not null && !matchesNameAlias)
                {
                    return aliasFilter.ExpectedMatch;
                }

                // One review is built per tag name. Only those that carry an alias are kept,
                // de-duplicated by alias value, so two tags reaching the same alias count once.
                FoodLinkReview[] tagReviews = tagNames.Select(aliasFilter.Context.CreateHeader).ToArray();
                FoodLinkReview[] linkedReviews = tagReviews
                    .Where(selectors.HasAlias)
                    .DistinctBy(selectors.AliasValue)
                    .ToArray();
                // Exactly one distinct tag alias is taken as the answer.
                if (linkedReviews.Length == 1)
                {
                    return linkedReviews[0];
                }
                if (linkedReviews.Length > 1)
                {
                    // With several tag aliases, the untagged result's entries come first, followed
                    // by each tag review's entries. Names are de-duplicated on first appearance
                    // and the list is cut to Limit, for example at most 5 matches when Limit is 5.
                    FoodMatch[] matches = new[] { aliasFilter.ExpectedMatch }
                        .Concat(tagReviews)
                        .SelectMany(selectors.ChildEntries)
                        .DistinctBy(selectors.EntryName)
                        .Take(aliasFilter.Context.Limit)
                        .ToArray();
                    return new FoodLinkReview(null, matches, FoodLinkReviewReason.Ambiguous);
                }
                // If no tag yields an alias, the untagged result is returned as is, even when it
                // holds no food.
                return aliasFilter.ExpectedMatch;
            }
        }

        // Reached only with no tag names. The recursive call passes includeName false, so it
        // cannot re-enter this branch.
        if (aliasNames.Count > 0)
        {
            var productLookup = new ProductLookup();
            productLookup.Context = context;
            Ingredient2 draft = productLookup.Context.Source with
            {
                Tags = [],
                Aliases = []
            };
            productLookup.Draft = draft;
            productLookup.ExpectedMatch = ResolveCandidates(productLookup.Draft, productLookup.Context.Limit, false);
            // A matching food in the plain result takes precedence over every alias lookup.
            if (HasMatchingFood(productLookup.ExpectedMatch))
            {
                return productLookup.ExpectedMatch;
            }

            // Each alias is resolved through FindProduct in list order, so an inserted name is
            // tried first. Unusable results are dropped and duplicates collapse on their alias
            // header value.
            FoodLinkReview[] products = aliasNames
                .Select(productLookup.FindProduct)
                .ToArray()
                .Where(productLookup.IsUsable)
                .DistinctBy(selectors.AliasHeaderValue)
                .ToArray();
            if (products.Length == 1)
            {
                return products[0];
            }
            if (products.Length > 1)
            {
                // Ambiguous product results are merged the same way as tags: the plain result's
                // entries first, de-duplicated by entry name, at most Limit.
                FoodMatch[] matches = new[] { productLookup.ExpectedMatch }
                    .Concat(products)
                    .SelectMany(selectors.AliasHeaderChildren)
                    .DistinctBy(selectors.AliasHeaderEntryName)
                    .Take(productLookup.Context.Limit)
                    .ToArray();
                return new FoodLinkReview(null, matches, FoodLinkReviewReason.Ambiguous);
            }
            return productLookup.ExpectedMatch;
        }

        // From here the main search runs: the query is built from the lemmatized label, then word
        // sets shape the lookup variants and filters.
        string separator = ResourceStrings.Lookup(2177);
        string label = context.Source.Label;
        string lemma = Lemmatize(label);
        // HasModifier records whether lemmatizing changed the label's token key. Later it enables
        // the extra tag lookup pass.
        context.HasModifier = Tokenize(lemma) != Tokenize(label);
        // Tertiary spans that carry a size contribute excluded names, which are stripped from the
        // query tokens below.
        context.ExcludedNames = GetCachedTerms(string.Join(' ', context.Source.Tertiary.Where(selectors.HasItemSize).Select(selectors.ItemTextForSearchKey)));
        List<string> remainingTokens = NormalizeTokens(lemma).ToList();
        var leadingStopWords = new List<string>();
        // Leading short stop words are peeled off while more than one token remains, so the last
        // token always survives. Tokens [s, x, y] where s is a stop word become [x, y], and a
        // label made only of stop words keeps its final word.
        while (remainingTokens.Count > 1 && ShortStopWords.Contains(remainingTokens[0]))
        {
            leadingStopWords.Add(remainingTokens[0]);
            remainingTokens.RemoveAt(0);
        }
        string trimmedLemma = lemma;
        if (leadingStopWords.Count > 0)
        {
            string remainder = string.Join(' ', remainingTokens);
            // The remainder is lemmatized again, and any further change also sets HasModifier; the
            // peeled words join the excluded names.
            trimmedLemma = Lemmatize(remainder);
            context.HasModifier |= Tokenize(trimmedLemma) != Tokenize(remainder);
            context.ExcludedNames.UnionWith(leadingStopWords);
        }

        string[] queryTokens = NormalizeTokens(trimmedLemma).Where(context.IsNotExcludedName).ToArray();
        // If every token was excluded, the query falls back to the untrimmed lemma rather than
        // becoming empty.
        context.Query = queryTokens.Length != 0 ? string.Join(' ', queryTokens) : lemma;
        string queryKey = Tokenize(context.Query);
        // ExcludedTerms is the query's own term set. It is tested against many lookups below and,
        // when empty, ends the search.
        context.ExcludedTerms = GetCachedTerms(context.Query);
        context.QueryWords = NormalizeTokens(context.Query);
        // Segments whose names the context treats as expected are dropped, and the remaining
        // segments feed extraTerms and AllowedNames.
        string[] segments = IterateSegments(context.Source).Where(context.IsNotExpectedName).ToArray();
        HashSet<string> extraTerms = GetCachedTerms(string.Join(' ', context.Source.Tertiary.Select(selectors.ItemTextForFilterKey).Concat(segments)));
        HashSet<string> primaryWords = GetCachedTerms(string.Join(' ', context.Source.Primary.Select(selectors.ItemTextForSortKey)));
        // A particular term in the primary words or the query removes the matching segments and
        // one extra term.
        if (primaryWords.Contains(ResourceStrings.Lookup(46005)) || context.ExcludedTerms.Contains(ResourceStrings.Lookup(46005)))
        {
            segments = segments.Where(selectors.IsNotUnknownText).ToArray();
            extraTerms.Remove(ResourceStrings.Lookup(45990));
        }

        // BlockedWords begins as every word of the primary spans plus terms derived from the query
        // and primary words. The rules that follow remove or replace specific words in it.
        context.BlockedWords = context.Source.Primary.SelectMany(selectors.ItemWordSet).ToHashSet(StringComparer.Ordinal);
        context.BlockedWords.UnionWith(DeriveExtraTerms(context.ExcludedTerms, primaryWords));
        IngredientSpan[] orderedPrimary = context.Source.Primary.OrderBy(selectors.ItemSortValue).ToArray();
        // The primary spans are sorted and compared in adjacent pairs; if any pair is a size
        // match, one specific word is unblocked.
        if (orderedPrimary.Zip(orderedPrimary.Skip(1)).Any(selectors.IsSizeMatch))
        {
            context.BlockedWords.Remove(ResourceStrings.Lookup(45652));
        }
        (int, string)[] sizedUnits = orderedPrimary.Select(selectors.ItemSizeAndUnit).Where(selectors.HasUnit).ToArray();
        HashSet<string> units = sizedUnits.Select(selectors.UnitText).ToHashSet(StringComparer.Ordinal);
        // When more than one distinct unit appears, all units are unblocked except the one
        // attached to the smallest size. For example, (2, u) and (1, v) leave only v blocked;
        // MinBy keeps the first item on ties.
        if (units.Count > 1)
        {
            context.BlockedWords.ExceptWith(units);
            context.BlockedWords.Add(sizedUnits.MinBy(selectors.SizeValue).Item2);
        }
        bool hasMeasure = context.Source.Primary.Any(selectors.IsMeasureText);
        // A specific blocked word is released when the primary words include any of several listed
        // terms or any primary span reads as a measure.
        if (context.BlockedWords.Contains(ResourceStrings.Lookup(45708))
            && (primaryWords.Overlaps([ResourceStrings.Lookup(45702), ResourceStrings.Lookup(45696), ResourceStrings.Lookup(45752), ResourceStrings.Lookup(45399), ResourceStrings.Lookup(50855), ResourceStrings.Lookup(50510), ResourceStrings.Lookup(50559)]) || hasMeasure))
        {
            context.BlockedWords.Remove(ResourceStrings.Lookup(45708));
        }
        if (segments.Contains(ResourceStrings.Lookup(45990), StringComparer.Ordinal) && primaryWords.Contains(ResourceStrings.Lookup(50450)))
        {
            context.BlockedWords.Remove(ResourceStrings.Lookup(50196));
        }
        string secondaryText = string.Join(' ', context.Source.Secondary.Select(selectors.ItemTextForGroupKey));
        // This rule needs the blocked word, a primary term and a case-insensitive,
        // culture-invariant regex match on the joined secondary text, all together.
        if (context.BlockedWords.Contains(ResourceStrings.Lookup(50192)) && primaryWords.Contains(ResourceStrings.Lookup(65319))
            && Regex.IsMatch(secondaryText, ResourceStrings.Lookup(65502), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            context.BlockedWords.Remove(ResourceStrings.Lookup(50192));
        }
        // Two words are unblocked only when the query's term set is exactly one specific term.
        if (context.ExcludedTerms.SetEquals([ResourceStrings.Lookup(65486)]))
        {
            context.BlockedWords.ExceptWith([ResourceStrings.Lookup(65480), ResourceStrings.Lookup(65278)]);
        }

        // Extra terms are narrowed to CommonWords before the digit-expanded terms of the extra
        // spans are added, so those additions escape that filter.
        extraTerms.IntersectWith(CommonWords);
        extraTerms.UnionWith(ExpandDigitTerms(string.Join(' ', context.Source.Extras.Select(selectors.ItemTextForSortOrder))));
        List<string> secondaryNames = context.Source.Secondary.Select(selectors.ItemTextForLabel).ToArray().Select(TrimLeadingSegment).ToList();
        string[] pluralNames = secondaryNames.Where(selectors.IsPluralText).ToArray();
        // Plural secondary names replace the full list whenever at least one exists; singular
        // ordered names below follow the same rule.
        if (pluralNames.Length != 0)
        {
            secondaryNames = pluralNames.ToList();
        }
        extraTerms.UnionWith(SelectValidTerms(secondaryNames));
        context.OrderedNames = CollectMatchingSegments(context.Source).ToList();
        IReadOnlyList<string> uniqueTerms = ExtractUniqueTerms(context.Source);
        string[] singularNames = context.OrderedNames.Where(selectors.IsSingularText).ToArray();
        if (singularNames.Length != 0)
        {
            context.OrderedNames = singularNames.ToList();
        }
        // Match positions found from the ordered names are appended, skipping any already present.
        context.OrderedNames.AddRange(FindMatchPositions(context.OrderedNames).Where(context.IsNotOrderedName));

        // The tokenized secondary text is framed by the separator at both ends before the fragment
        // checks below.
        string indexText = string.Concat(separator, Tokenize(string.Join(' ', context.Source.Secondary.Select(selectors.ItemTextForIndexKey))), separator);
        if (new[] { ResourceStrings.Lookup(2228), ResourceStrings.Lookup(2219), ResourceStrings.Lookup(1880) }.Any(indexText.Contains)
            && !indexText.Contains(ResourceStrings.Lookup(1863), StringComparison.Ordinal))
        {
            extraTerms.Add(ResourceStrings.Lookup(1902));
            // A second term is added only when one specific word is neither in the query nor
            // blocked.
            if (!context.ExcludedTerms.Contains(ResourceStrings.Lookup(50192)) && !context.BlockedWords.Contains(ResourceStrings.Lookup(50192)))
            {
                extraTerms.Add(ResourceStrings.Lookup(45990));
            }
        }
        extraTerms.UnionWith(context.BlockedWords);
        // BlockedCodes is a new set copied from extraTerms, which now include every blocked word,
        // plus features from the lemma. Later removals from extraTerms therefore do not reach it,
        // which is why size words are removed from both separately.
        context.BlockedCodes = new HashSet<string>(extraTerms, StringComparer.Ordinal);
        context.BlockedCodes.UnionWith(ExtractFeatures(lemma));
        // Prefix-like digit terms from the query are held back here. They are dropped if the query
        // contains any of three terms, and added to BlockedCodes only once a name pair for the
        // query key is found.
        HashSet<string> prefixTerms = ExpandDigitTerms(context.Query).Where(selectors.IsPrefixText).ToHashSet(StringComparer.Ordinal);
        if (context.ExcludedTerms.Overlaps([ResourceStrings.Lookup(1809), ResourceStrings.Lookup(1801), ResourceStrings.Lookup(7703)]))
        {
            prefixTerms.Clear();
        }
        context.AllowedNames = GetCachedTerms(string.Join(' ', context.Source.Primary.Select(selectors.ItemTextForRankKey).Concat(segments)));
        context.AllowedTags = CollectPrimaryTerms(context.Source);
        HashSet<string> secondaryTerms = CollectSecondaryTerms(context.Source);
        HashSet<string> specialTerms = CollectSpecialTerms(context.Source);
        // An empty query term set returns NoCandidates before any connection is opened.
        if (context.ExcludedTerms.Count == 0)
        {
            return new FoodLinkReview(null, [], FoodLinkReviewReason.NoCandidates);
        }

        // The connection is stored on the context and disposed in the finally block, on every
        // return and exception inside the try.
        context.Connection = OpenConnection();
        try
        {
            if (prefixTerms.Count > 0 && FindNamePair(context.Connection, queryKey) is not null)
            {
                context.BlockedCodes.UnionWith(prefixTerms);
            }
            context.KnownIds = new HashSet<long>();
            context.SummaryCache = new Dictionary<long, AliasTable>();
            // The alias map is seeded from indexed records of the lemma key. Every later source
            // uses TryAdd, so the first record stored for an id is kept, except for the exact
            // alias and the search results further down, which overwrite.
            Dictionary<long, FoodAlias> aliases = LoadFoodsById(context.Connection, Tokenize(lemma))
                .Where(selectors.IsRecordIndexed)
                .ToDictionary(selectors.RecordKey, selectors.RecordValue);
            foreach (FoodAlias alias in LoadFoodsById(context.Connection, queryKey).Values)
            {
                aliases.TryAdd(alias.Id, alias);
            }
            foreach (FoodAlias alias in StreamFoodsByIds(context.Connection, context.ExcludedTerms))
            {
                aliases.TryAdd(alias.Id, alias);
            }
            foreach (FoodAlias alias in StreamFoodsBySet(context.Connection, context.ExcludedTerms))
            {
                aliases.TryAdd(alias.Id, alias);
            }
            foreach (FoodAlias alias in StreamFoodsByNames(context.Connection, context.ExcludedTerms))
            {
                aliases.TryAdd(alias.Id, alias);
            }

            // Search terms are the query terms plus non-prefix blocked codes. The two extra
            // queries run only when this adds something, which avoids repeating lookups already
            // made with ExcludedTerms.
            HashSet<string> searchTerms = context.ExcludedTerms
                .Concat(context.BlockedCodes.Where(selectors.IsNotPrefixText))
                .ToHashSet(StringComparer.Ordinal);
            if (!searchTerms.SetEquals(context.ExcludedTerms))
            {
                foreach (FoodAlias alias in StreamFoodsByIds(context.Connection, searchTerms))
                {
                    aliases.TryAdd(alias.Id, alias);
                }
                foreach (FoodAlias alias in StreamFoodsByNames(context.Connection, searchTerms))
                {
                    aliases.TryAdd(alias.Id, alias);
                }
            }

            string nameKey = Tokenize(context.Source.Name);
            FoodAlias exactAlias = FindFoodByKey(context.Connection, nameKey);
            // The review reason is first read for the name key. With excluded names present and a
            // different query key, the query key fills whichever of the alias and reason is still
            // missing.
            context.ReviewReason = GetReviewReason(context.Connection, nameKey);
            string queryTokenKey = Tokenize(context.Query);
            if (context.ExcludedNames.Count > 0 && queryTokenKey != nameKey)
            {
                if (exactAlias is null)
                {
                    exactAlias = FindFoodByKey(context.Connection, queryTokenKey);
                }
                if (!context.ReviewReason.HasValue)
                {
                    context.ReviewReason = GetReviewReason(context.Connection, queryTokenKey);
                }
            }
            if (exactAlias is not null)
            {
                // The exact alias overwrites any earlier record with its id and is marked as
                // known, until a successful variant lookup below un-marks it.
                aliases[exactAlias.Id] = exactAlias;
                context.KnownIds.Add(exactAlias.Id);
            }

            HashSet<string> queryWords = context.QueryWords.ToHashSet(StringComparer.Ordinal);
            // Query word lookups run only when the word set differs from the term set, which the
            // earlier loops already searched.
            if (queryWords.Count > 0 && !queryWords.SetEquals(context.ExcludedTerms))
            {
                foreach (FoodAlias alias in StreamFoodsBySet(context.Connection, queryWords))
                {
                    aliases.TryAdd(alias.Id, alias);
                }
                foreach (FoodAlias alias in StreamFoodsByNames(context.Connection, queryWords))
                {
                    aliases.TryAdd(alias.Id, alias);
                }
            }

            // Two size-related words are dropped from every set only if a specific segment is
            // present, one of them is blocked, neither is in the query and no extra span overlaps
            // tags.
            bool dropSizeWords = segments.Contains(ResourceStrings.Lookup(45990), StringComparer.Ordinal)
                && context.BlockedWords.Overlaps([ResourceStrings.Lookup(45652), ResourceStrings.Lookup(50192)])
                && !context.ExcludedTerms.Overlaps([ResourceStrings.Lookup(45652), ResourceStrings.Lookup(50192)])
                && !context.Source.Extras.Any(selectors.HasOverlappingTags);
            if (dropSizeWords)
            {
                context.BlockedWords.ExceptWith([ResourceStrings.Lookup(45652), ResourceStrings.Lookup(50192)]);
                extraTerms.ExceptWith([ResourceStrings.Lookup(45652), ResourceStrings.Lookup(50192)]);
                context.BlockedCodes.ExceptWith([ResourceStrings.Lookup(45652), ResourceStrings.Lookup(50192)]);
                context.AllowedNames.ExceptWith([ResourceStrings.Lookup(45652), ResourceStrings.Lookup(50192)]);
            }

            string[] replaceableTerms = context.Source.Primary
                .SelectMany(selectors.ItemTagWords)
                .Where(ReplaceableWords.Contains)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            // Modifiers gather, in this order, extra span tags, ordered names, unique terms,
            // tertiary and segment texts that overlap an anchor, primary descriptions containing a
            // blocked word, and replaceable tag words. Their order sets the order of the variants
            // built from them.
            context.Modifiers = context.Source.Extras.Select(selectors.ItemTextForTagKey)
                .Concat(context.OrderedNames)
                .Concat(uniqueTerms)
                .Concat(context.Source.Tertiary.Select(selectors.ItemTextForSynonymKey).Concat(segments).Where(selectors.HasAnchorOverlap))
                .Concat(context.Source.Primary.Select(selectors.ItemTextForDescriptionKey).Where(context.HasBlockedWord))
                .Concat(replaceableTerms)
                .ToArray();
            if (dropSizeWords)
            {
                context.Modifiers = context.Modifiers.Where(selectors.IsNotTaggedText).ToArray();
            }

            // Variants are tried in insertion order after tokenizing and de-duplication, and the
            // lookup loop stops at the first one that finds foods, so earlier additions take
            // precedence.
            var variants = new List<string>();
            context.ExcludedAliases = new HashSet<string>(StringComparer.Ordinal);
            if (context.ExcludedNames.Count > 0 && nameKey != Tokenize(lemma))
            {
                variants.Add(nameKey);
            }
            if (context.BlockedCodes.Contains(ResourceStrings.Lookup(1902)) && !context.ExcludedTerms.Contains(ResourceStrings.Lookup(50192))
                && !context.BlockedWords.Contains(ResourceStrings.Lookup(50192)))
            {
                variants.Add(string.Concat(ResourceStrings.Lookup(7893), lemma, ResourceStrings.Lookup(7878)));
            }
            // With no modifiers and no extra terms, each special term is placed on either side of
            // the lemma. Otherwise every modifier and special term pair gives three arrangements,
            // for example 2 modifiers and 3 terms give 18 variants.
            if (context.Modifiers.Length == 0 && extraTerms.Count == 0)
            {
                foreach (string term in specialTerms.Order())
                {
                    variants.Add(string.Concat(lemma, separator, term));
                    variants.Add(string.Concat(term, separator, lemma));
                }
            }
            else if (specialTerms.Count > 0)
            {
                foreach (string modifier in context.Modifiers)
                {
                    foreach (string term in specialTerms.Order())
                    {
                        variants.Add($"{modifier}{separator}{lemma}{separator}{term}");
                        variants.Add($"{term}{separator}{modifier}{separator}{lemma}");
                        variants.Add($"{lemma}{separator}{modifier}{separator}{term}");
                    }
                }
            }
            // Only secondary terms that are conjunction words are combined with the lemma, in
            // ordinal order on both sides.
            foreach (string term in secondaryTerms.Where(ConjunctionWords.Contains).Order(StringComparer.Ordinal))
            {
                variants.Add(string.Concat(lemma, separator, term));
                variants.Add(string.Concat(term, separator, lemma));
            }

            var blockedMarkers = new HashSet<string>(
                [
                    ResourceStrings.Lookup(45990), ResourceStrings.Lookup(50192), ResourceStrings.Lookup(45708), ResourceStrings.Lookup(65480),
                    ResourceStrings.Lookup(65278), ResourceStrings.Lookup(7815), ResourceStrings.Lookup(7866), ResourceStrings.Lookup(5365),
                    ResourceStrings.Lookup(4294), ResourceStrings.Lookup(4342), ResourceStrings.Lookup(4324)
                ],
                StringComparer.Ordinal);
            // The start-marker test first checks the exact alias's summary name. Failing that, it
            // searches foods under the name pair of the lemma key.
            bool startsWithMarker = exactAlias is not null
                && Tokenize(context.GetSummary(exactAlias).Item.Name).StartsWith(ResourceStrings.Lookup(12139), StringComparison.Ordinal);
            if (!startsWithMarker)
            {
                AliasPair namePair = FindNamePair(context.Connection, Tokenize(lemma));
                if (namePair is not null)
                {
                    startsWithMarker = StreamFoodsBySearch(context.Connection, namePair.Locale, namePair.Translation).Any(context.HasStartingSummary);
                }
            }
            // Prefixed and suffixed lemma variants are added when a specific secondary term, or a
            // preposition together with the start marker, is present and no blocked marker is
            // among the codes. Their tokenized forms are also recorded in ExcludedAliases.
            if ((secondaryTerms.Contains(ResourceStrings.Lookup(12131))
                    || (secondaryTerms.Overlaps(PrepositionWords.Where(selectors.IsNotEmptyName).ToHashSet(StringComparer.Ordinal)) && startsWithMarker))
                && !context.BlockedCodes.Overlaps(blockedMarkers))
            {
                variants.Add(string.Concat(ResourceStrings.Lookup(12061), lemma));
                variants.Add(string.Concat(lemma, ResourceStrings.Lookup(12089)));
                context.ExcludedAliases.Add(Tokenize(string.Concat(ResourceStrings.Lookup(12061), lemma)));
                context.ExcludedAliases.Add(Tokenize(string.Concat(lemma, ResourceStrings.Lookup(12089))));
            }

            if (context.Modifiers.Length != 0)
            {
                variants.Add(string.Join(' ', context.Modifiers.Append(lemma)));
                variants.Add(string.Join(' ', new[] { lemma }.Concat(context.Modifiers)));
                if (context.ExcludedNames.Count > 0 && Tokenize(context.Source.Name) != Tokenize(lemma))
                {
                    variants.Add(string.Join(' ', context.Modifiers.Append(context.Source.Name)));
                    variants.Add(string.Join(' ', new[] { context.Source.Name }.Concat(context.Modifiers)));
                }
                string[] sortedModifiers = context.Modifiers
                    .Select(Tokenize)
                    .Distinct(StringComparer.Ordinal)
                    .Order(StringComparer.Ordinal)
                    .ToArray();
                // The alphabetized modifier list is added only when it has more than one entry,
                // since with one entry it would repeat the plain modifier variant.
                if (sortedModifiers.Length > 1)
                {
                    variants.Add(string.Join(' ', sortedModifiers.Append(lemma)));
                    variants.Add(string.Join(' ', new[] { lemma }.Concat(sortedModifiers)));
                }
                // Every unordered pair of modifiers gives four variants: two in list order and two
                // with the pair sorted. 3 modifiers make 3 pairs and 12 variants.
                for (int first = 0; first < context.Modifiers.Length; first++)
                {
                    for (int second = first + 1; second < context.Modifiers.Length; second++)
                    {
                        variants.Add($"{context.Modifiers[first]}{separator}{context.Modifiers[second]}{separator}{lemma}");
                        variants.Add($"{lemma}{separator}{context.Modifiers[first]}{separator}{context.Modifiers[second]}");
                        string[] pair = new[] { Tokenize(context.Modifiers[first]), Tokenize(context.Modifiers[second]) }
                            .Order(StringComparer.Ordinal)
                            .ToArray();
                        variants.Add(string.Join(' ', pair.Append(lemma)));
                        variants.Add(string.Join(' ', new[] { lemma }.Concat(pair)));
                    }
                }
                foreach (string modifier in context.Modifiers)
                {
                    var exclusionFilter = new NameExclusionFilter();
                    variants.Add(string.Concat(modifier, separator, lemma));
                    variants.Add(string.Concat(lemma, separator, modifier));
                    if (Tokenize(context.Query) != Tokenize(lemma))
                    {
                        variants.Add(string.Concat(modifier, separator, context.Query));
                        variants.Add(string.Concat(context.Query, separator, modifier));
                    }
                    exclusionFilter.Exclusions = GetCachedTerms(modifier);
                    // When all of a modifier's terms are in the query, the lemma tokens outside
                    // the modifier's terms are also paired with it. For a lemma "a b c" and
                    // modifier "a", this gives "a" with "b c" on each side.
                    if (exclusionFilter.Exclusions.Count > 0 && exclusionFilter.Exclusions.IsSubsetOf(context.ExcludedTerms))
                    {
                        string[] rest = Tokenize(lemma)
                            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                            .Where(exclusionFilter.IsNotExcluded)
                            .ToArray();
                        if (rest.Length != 0)
                        {
                            string joinedRest = string.Join(' ', rest);
                            variants.Add(string.Concat(modifier, separator, joinedRest));
                            variants.Add(string.Concat(joinedRest, separator, modifier));
                        }
                    }
                }

                // Blocked words found among the primary synonym words, plus blocked code-like
                // words, are combined with the lemma as one joined group and one by one.
                HashSet<string> synonymWords = context.Source.Primary
                    .SelectMany(selectors.ItemSynonymWords)
                    .Where(context.BlockedWords.Contains)
                    .ToHashSet(StringComparer.Ordinal);
                synonymWords.UnionWith(context.BlockedWords.Where(selectors.IsCodeText));
                string[] orderedSynonyms = synonymWords.Order(StringComparer.Ordinal).ToArray();
                if (orderedSynonyms.Length > 1)
                {
                    string joinedSynonyms = string.Join(' ', orderedSynonyms);
                    variants.Add(string.Concat(joinedSynonyms, separator, lemma));
                    variants.Add(string.Concat(lemma, separator, joinedSynonyms));
                }
                foreach (string synonym in orderedSynonyms)
                {
                    variants.Add(string.Concat(synonym, separator, lemma));
                    variants.Add(string.Concat(lemma, separator, synonym));
                    if (Tokenize(context.Query) != Tokenize(lemma))
                    {
                        variants.Add(string.Concat(synonym, separator, context.Query));
                        variants.Add(string.Concat(context.Query, separator, synonym));
                    }
                    // One specific synonym also adds a fixed prefix and suffix form of the lemma;
                    // the description loop below applies the same rule.
                    if (synonym == ResourceStrings.Lookup(65278))
                    {
                        variants.Add(string.Concat(ResourceStrings.Lookup(13220), lemma));
                        variants.Add(string.Concat(lemma, ResourceStrings.Lookup(12885)));
                    }
                }
            }

            // Description words are used only when there are no modifiers, in place of the synonym
            // handling above.
            if (context.Modifiers.Length == 0)
            {
                HashSet<string> descriptionWords = context.Source.Primary
                    .SelectMany(selectors.ItemDescriptionWords)
                    .Where(context.BlockedWords.Contains)
                    .ToHashSet(StringComparer.Ordinal);
                descriptionWords.UnionWith(context.BlockedWords.Where(selectors.IsSpecialText));
                string[] orderedDescriptions = descriptionWords.Order(StringComparer.Ordinal).ToArray();
                if (orderedDescriptions.Length > 1)
                {
                    string joinedDescriptions = string.Join(' ', orderedDescriptions);
                    variants.Add(string.Concat(joinedDescriptions, separator, lemma));
                    variants.Add(string.Concat(lemma, separator, joinedDescriptions));
                }
                foreach (string description in orderedDescriptions)
                {
                    variants.Add(string.Concat(description, separator, lemma));
                    variants.Add(string.Concat(lemma, separator, description));
                    if (Tokenize(context.Query) != Tokenize(lemma))
                    {
                        variants.Add(string.Concat(description, separator, context.Query));
                        variants.Add(string.Concat(context.Query, separator, description));
                    }
                    if (description == ResourceStrings.Lookup(65278))
                    {
                        variants.Add(string.Concat(ResourceStrings.Lookup(13220), lemma));
                        variants.Add(string.Concat(lemma, ResourceStrings.Lookup(12885)));
                    }
                }
            }

            // Codes are ordered by lookup count, then ordinally, so the joined string is the same
            // on every run. It is used only when there are at least two codes.
            string[] orderedCodes = context.BlockedCodes
                .OrderBy(selectors.LookupCount)
                .ThenBy(selectors.TextIdentity, StringComparer.Ordinal)
                .ToArray();
            if (orderedCodes.Length > 1)
            {
                string joinedCodes = string.Join(' ', orderedCodes);
                // The lemma tokens that are not blocked codes give one more variant, added only
                // when any are left.
                string unblockedRest = string.Join(' ', Tokenize(lemma).Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(context.IsNotBlockedCode));
                variants.Add(string.Concat(joinedCodes, separator, lemma));
                variants.Add(string.Concat(lemma, separator, joinedCodes));
                if (unblockedRest.Length > 0)
                {
                    variants.Add(string.Concat(joinedCodes, separator, unblockedRest));
                }
            }
            // The bare lemma, the query and the query without its trailing qualifier are tried
            // only when nothing is blocked or every blocked word is known.
            if (context.BlockedWords.Count == 0 || context.BlockedWords.All(selectors.IsKnownText))
            {
                variants.Add(lemma);
                variants.Add(context.Query);
                IReadOnlyList<string> shortenedQuery = DropTrailingQualifier(context.QueryWords);
                if (!shortenedQuery.SequenceEqual(context.QueryWords))
                {
                    variants.Add(string.Join(' ', shortenedQuery));
                }
            }
            variants.AddRange(GenerateLeadingTrimmedVariants(lemma));
            if (Tokenize(context.Query) != Tokenize(lemma))
            {
                variants.AddRange(GenerateLeadingTrimmedVariants(context.Query));
            }

            // ExcludedTags holds the bare lemma, the query key, their leading-trimmed forms and
            // the shortened query. These keys are kept out of allowedVariants and tried in the
            // later tag pass, after the combined variants.
            context.ExcludedTags = new HashSet<string>([Tokenize(lemma), queryKey], StringComparer.Ordinal);
            context.ExcludedTags.UnionWith(GenerateLeadingTrimmedVariants(lemma));
            context.ExcludedTags.UnionWith(GenerateLeadingTrimmedVariants(context.Query));
            IReadOnlyList<string> trimmedQuery = DropTrailingQualifier(context.QueryWords);
            if (!trimmedQuery.SequenceEqual(context.QueryWords))
            {
                context.ExcludedTags.Add(string.Join(' ', trimmedQuery));
            }

            // Variants are tokenized, empty keys are dropped and duplicates are removed, keeping
            // each key's first position.
            string[] variantKeys = variants
                .Select(Tokenize)
                .Where(selectors.IsNonEmptyLength)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            string[] allowedVariants = variantKeys.Where(context.IsNotExcludedTag).ToArray();
            List<(string, AliasPair)> candidates = allowedVariants
                .Select(context.LookupNameWithCandidate)
                .Where(selectors.HasCandidateValue)
                .ToList();
            // Names found by the first candidate pass become ExcludedSynonyms, which keeps the
            // count-based pass from looking them up again.
            context.ExcludedSynonyms = candidates.Select(selectors.TaggedCandidateName).ToHashSet(StringComparer.Ordinal);
            var lookups = new List<(string, AliasPair)>(candidates);
            lookups.AddRange(allowedVariants
                .Where(context.IsNotExcludedSynonym)
                .Where(context.IsNotExcludedAlias)
                .Select(context.LookupNameWithCount)
                .Where(selectors.HasCandidateTag));
            (string, AliasPair)[] tagLookups = variantKeys
                .Where(context.ExcludedTags.Contains)
                .Select(context.LookupNameWithCandidateAlt)
                .Where(selectors.IsCandidateValid)
                .ToArray();
            lookups.AddRange(tagLookups);
            context.ExcludedLabels = tagLookups.Select(selectors.TaggedCandidateText).ToHashSet(StringComparer.Ordinal);
            // The extra tag pass runs only when lemmatizing changed the label, and it skips labels
            // the earlier tag pass already found.
            if (context.HasModifier)
            {
                lookups.AddRange(variantKeys
                    .Where(context.ExcludedTags.Contains)
                    .Where(context.IsNotExcludedLabel)
                    .Select(context.LookupNameWithCountAlt)
                    .Where(selectors.HasCandidateFlag));
            }

            // Lookups are searched in order and the loop breaks after the first one that returns
            // any matching food. For example, if the second key finds foods, the keys after it are
            // never searched.
            foreach ((string key, AliasPair pair) in lookups)
            {
                FoodAlias[] found = StreamFoodsBySearch(context.Connection, pair.Locale, pair.Translation)
                    .Where(context.IsCandidateMatch)
                    .ToArray();
                if (found.Length != 0)
                {
                    // A hit on one of the allowed variants removes the exact alias from the known
                    // ids, though its record stays in the alias map for ranking.
                    if (exactAlias is not null && allowedVariants.Contains(key, StringComparer.Ordinal))
                    {
                        context.KnownIds.Remove(exactAlias.Id);
                    }
                    foreach (FoodAlias alias in found)
                    {
                        aliases[alias.Id] = alias;
                        context.KnownIds.Add(alias.Id);
                    }
                    break;
                }
            }

            // Candidates are built per alias, reduced to one per name and then one per text by
            // PickBestCandidate, and sorted by flags, score, weight and rank. The final ordinal
            // key settles any remaining ties so the order is fixed.
            MatchOptions[] ranked = aliases.Values
                .Select(context.BuildOptions)
                .GroupBy(selectors.CandidateName, StringComparer.Ordinal)
                .Select(PickBestCandidate)
                .GroupBy(selectors.CandidateText, StringComparer.Ordinal)
                .Select(PickBestCandidate)
                .OrderBy(selectors.IsCandidatePreferred)
                .ThenBy(selectors.IsCandidateExcluded)
                .ThenBy(selectors.IsCandidateLinked)
                .ThenByDescending(selectors.CandidateScore)
                .ThenByDescending(selectors.IsCandidateMatched)
                .ThenByDescending(selectors.IsCandidateActive)
                .ThenByDescending(selectors.CandidateWeight)
                .ThenByDescending(selectors.CandidateRank)
                .ThenBy(selectors.CandidateKey, StringComparer.Ordinal)
                .ToArray();
            // Entries are cut to Limit before any of the outcomes below are decided.
            context.Entries = ranked.Take(context.Limit).Select(selectors.CandidateEntry).ToArray();
            if (ranked.Length == 0)
            {
                return context.CreateLinkResult(null, FoodLinkReviewReason.NoCandidates, null);
            }

            MatchOptions best = ranked[0];
            // Rejects the top candidate for any of three flags, or for a score below titleWeight.
            // A substring match can still pass with a score of at least 0.6 within Epsilon; for
            // example, a substring scoring 0.62 passes when titleWeight exceeds 0.62, while a
            // non-substring with the same score is rejected.
            if (best.IsCaseSensitive || best.IsExact || best.IsPlural
                || (best.Item.Score + Epsilon < titleWeight && (!best.IsSubstring || !(best.Item.Score + Epsilon >= 0.6f))))
            {
                return context.CreateLinkResult(null, FoodLinkReviewReason.LowConfidence, null);
            }
            // When a specific code is blocked, the best candidate's MinLength must be at least the
            // number of blocked codes. For example, 4 codes and MinLength 3 give low confidence.
            if (context.BlockedCodes.Contains(ResourceStrings.Lookup(4294)) && best.MinLength < context.BlockedCodes.Count)
            {
                return context.CreateLinkResult(null, FoodLinkReviewReason.LowConfidence, null);
            }
            if (best.IsEnabled)
            {
                return context.CreateLinkResult(best.Item.Food, FoodLinkReviewReason.None, best);
            }

            // The runner-up is the first later candidate that passes IsCandidateUnflagged and may
            // be null. Each win rule below treats a missing runner-up as a win.
            MatchOptions runnerUp = ranked.Skip(1).FirstOrDefault(selectors.IsCandidateUnflagged);
            bool uniqueExactDescription = best.Item.Kind == FoodMatchKind.ExactDescription
                && (runnerUp is null || runnerUp.Item.Kind != FoodMatchKind.ExactDescription);
            bool synonymWins = best.IsSynonym
                && (runnerUp is null || runnerUp.Item.Kind is not (FoodMatchKind.ExactDescription or FoodMatchKind.ExactAlias));
            bool substringWins = best.IsSubstring && (runnerUp is null || !runnerUp.IsSubstring);
            if (uniqueExactDescription || synonymWins || substringWins)
            {
                return context.CreateLinkResult(best.Item.Food, FoodLinkReviewReason.None, best);
            }
            // Equal length bounds and a score gap below bodyWeight (allowing for Epsilon) mark the
            // top two as ambiguous. For example, scores 0.80 and 0.78 differ by 0.02, which is
            // ambiguous whenever bodyWeight exceeds that gap.
            if (runnerUp is not null && best.MinLength == runnerUp.MinLength && best.MaxLength == runnerUp.MaxLength
                && best.Item.Score - runnerUp.Item.Score + Epsilon < bodyWeight)
            {
                return context.CreateLinkResult(null, FoodLinkReviewReason.Ambiguous, null);
            }
            return context.CreateLinkResult(best.Item.Food, FoodLinkReviewReason.None, best);
        }
        finally
        {
            // Connection is assigned just before the try, and this disposes only the connection
            // opened in this call; recursive calls open and dispose their own.
            context.Connection?.Dispose();
        }
    }
}
