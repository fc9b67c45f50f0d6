/*
 * Runs three repair passes over a NutritionLine, and each returns the document together with a
 * flag saying whether it changed anything. TryCollapseConjoined finds one conjoined group whose
 * terms share a single later owner span, checks the text between them, and appends one relation
 * per term. TryMergeCallSignatures compares exactly two ordered ingredient spans by their tokens
 * and, if they match, drops the spans, equipment and labels gathered around the second.
 * TryRemapRelations points groups that share a resolved member set at one reference group and
 * rewrites labels to match. Each pass fills a helper object (walker, analyzer or resolver) step by
 * step, and the predicates it hands to LINQ read that state, so fields must be set before the
 * queries that use them run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Paprika.Shared.Nutrition;

namespace Recipes;

public static partial class IngredientLinker {
    /// <summary>
    /// Returns the input and false at the first failed check, so only a document that passes every
    /// step gets new labels.
    /// </summary>
    private static (NutritionLine Document, bool Fixed) TryCollapseConjoined(NutritionLine document) {
        var walker = new RecipeGraphWalker { Graph = document };
        if (document.Kind != default) {
            return (document, false);
        }

        // ToDictionary throws on a repeated key, so two ingredients with the same formatted span
        // key raise ArgumentException here instead of returning false.
        walker.SpansByName = document.Ingredients
            .ToDictionary(RecipeValidator.FormatSpanKey, StringComparer.Ordinal);
        walker.SpansById = walker.SpansByName
            .Where(Selectors.Instance.IsIngredientPairEntry)
            .ToDictionary(Selectors.Instance.PairEntryKey, Selectors.Instance.PairEntryValue, StringComparer.Ordinal);
        // A conjoined pair plus its owner needs at least three entries, so fewer cannot produce a
        // candidate.
        if (walker.SpansById.Count < 3) {
            return (document, false);
        }

        walker.IgnoredTexts = new HashSet<string>(new[] {
            ResourceStrings.Lookup(148099),
            ResourceStrings.Lookup(148157),
            ResourceStrings.Lookup(148148),
            ResourceStrings.Lookup(148145),
            ResourceStrings.Lookup(148138),
            ResourceStrings.Lookup(148135),
        }, StringComparer.OrdinalIgnoreCase);
        var candidates = new List<(IngredientSpan[] Terms, IngredientSpan Owner)>();

        foreach (var phrase in document.Allergens) {
            var groupContext = new GroupContext { Scope = walker, Group = phrase };
            if (phrase.Kind != SemanticObjectKind.Conjoined || phrase.Tags.Count < 2) {
                continue;
            }

            if (phrase.Tags.Any(walker.IsUnknownSpanId)) {
                continue;
            }

            // Sorting by start, then end, then marker gives a fixed order, so ordered[^1] is the
            // term that comes last in the text.
            var ordered = phrase.Tags
                .Select(walker.GetSpanById)
                .OrderBy(Selectors.Instance.PairStart)
                .ThenBy(Selectors.Instance.PairEnd)
                .ThenBy(Selectors.Instance.PairMarker)
                .ToArray();
            if (ordered.Any(walker.IsNotIgnoredText)) {
                continue;
            }

            // Null means no term has been seen yet, so the first term's targets seed the set and
            // each later term narrows it by intersection. For example, targets {x, y} and then {y}
            // leave {y}, which is a single owner.
            HashSet<string>? supported = null;
            foreach (var term in ordered) {
                var matcher = new ComponentOfMatcher {
                    Context = groupContext,
                    ComponentId = RecipeValidator.FormatSpanKey(term),
                };
                var relationTargets = document.Labels
                    .Where(matcher.IsMissingComponentLink)
                    .Select(Selectors.Instance.PairTarget)
                    .ToHashSet(StringComparer.Ordinal);
                supported = supported is null
                    ? relationTargets
                    : new HashSet<string>(supported.Intersect(relationTargets), StringComparer.Ordinal);
            }

            // Exactly one shared target is required, because zero or several owners would leave
            // the link ambiguous.
            if (supported?.Count != 1) {
                continue;
            }

            var owner = walker.SpansById[supported.Single()];
            if (owner.Start >= ordered[^1].End) {
                candidates.Add((ordered, owner));
            }
        }

        // Repairs only when exactly one group qualifies across the whole document; several
        // candidates leave it unchanged.
        if (candidates.Count != 1) {
            return (document, false);
        }

        walker.BoundarySpans = candidates[0];
        var (conjoinedTerms, targetIngredient) = candidates[0];
        walker.ProductId = RecipeValidator.FormatSpanKey(targetIngredient);
        var conjoinedKeys = conjoinedTerms
            .Select(RecipeValidator.FormatSpanKey)
            .ToHashSet(StringComparer.Ordinal);
        walker.IngredientsByName = document.Equipment
            .ToDictionary(Selectors.Instance.LinePairText, StringComparer.Ordinal);
        walker.GroupsByName = document.Allergens
            .ToDictionary(Selectors.Instance.GroupPairText, StringComparer.Ordinal);
        walker.SourceIds = walker.IngredientsByName.Keys
            .Concat(walker.GroupsByName.Keys.Where(walker.HasGroupMembers))
            .ToHashSet(StringComparer.Ordinal);
        var appliesTo = document.Labels
            .Where(walker.IsAppliesToKnownComponent)
            .Select(Selectors.Instance.PairWord)
            .ToHashSet(StringComparer.Ordinal);
        // The product must already be among the applies-to words, and no conjoined term may be
        // among them.
        if (!appliesTo.Contains(walker.ProductId) || conjoinedKeys.Overlaps(appliesTo)) {
            return (document, false);
        }

        var products = document.Labels
            .Where(walker.IsAppliesToProductComponent)
            .Select(Selectors.Instance.PairSource)
            .ToHashSet(StringComparer.Ordinal);
        if (products.Count != 1) {
            return (document, false);
        }

        if (products.SelectMany(walker.EnumerateGroupMembers).Any(walker.IsContainerIngredient)) {
            return (document, false);
        }

        if (conjoinedTerms.Any(walker.IsUnlinkedSpan)) {
            return (document, false);
        }

        // Span Start and End are used as UTF-8 byte offsets, so the text is encoded before
        // slicing. For example, a last term ending at 10 and an owner starting at 25 give a
        // 15-byte gap.
        var rawText = Encoding.UTF8.GetBytes(document.Text);
        walker.MinimumEnd = conjoinedTerms[^1].End;
        var repairedBytes = rawText[walker.MinimumEnd..targetIngredient.Start];
        // Spans inside the gap are overwritten with single-byte spaces at offsets relative to
        // MinimumEnd, so the length stays the same. A span at 14..18 blanks indices 4..7.
        foreach (var header in document.Ingredients.Where(walker.IsInBoundary)) {
            Array.Fill(repairedBytes, (byte)' ', header.Start - walker.MinimumEnd, header.End - header.Start);
        }

        var repairedText = Encoding.UTF8.GetString(repairedBytes);
        if (!Regex.IsMatch(repairedText, ResourceStrings.Lookup(148128),
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) {
            return (document, false);
        }

        // Builds one yield relation per term and keeps only those IsUniqueRelation accepts; if
        // none survive, the document is reported as unchanged.
        var addedRelations = conjoinedTerms
            .Select(walker.CreateYieldRelation)
            .Where(walker.IsUniqueRelation)
            .ToArray();
        if (addedRelations.Length == 0) {
            return (document, false);
        }

        // The with expression creates a new record with extra labels, and document itself is not
        // modified.
        var repaired = document with
        {
            Labels = document.Labels.Concat(addedRelations).ToArray()
        };
        return (repaired, true);
    }

    /// <summary>
    /// Returns the input and false on any failed check; on success it returns a copy with filtered
    /// ingredients, equipment and labels.
    /// </summary>
    private static (NutritionLine Document, bool Fixed) TryMergeCallSignatures(NutritionLine document) {
        var analyzer = new RecipeGraphAnalyzer { Graph = document };
        if (document.Kind != default) {
            return (document, false);
        }

        analyzer.SpansByName = document.Ingredients
            .ToDictionary(RecipeValidator.FormatSpanKey, StringComparer.Ordinal);
        var ordered = document.Ingredients
            .Where(Selectors.Instance.IsIngredientPairMember)
            .OrderBy(Selectors.Instance.PairBegin)
            .ThenBy(Selectors.Instance.PairFinish)
            .ThenBy(Selectors.Instance.PairCode)
            .ToArray();
        // Only documents with exactly two member spans are considered; left is the earlier one by
        // begin, finish and code.
        if (ordered.Length != 2) {
            return (document, false);
        }

        var left = ordered[0];
        var right = ordered[1];
        var leftTokens = Tokenize(left.Text);
        var rightTokens = Tokenize(right.Text);
        var headers = new HashSet<string>(new[] {
            ResourceStrings.Lookup(147832),
            ResourceStrings.Lookup(147826),
            ResourceStrings.Lookup(147820),
            ResourceStrings.Lookup(147815),
            ResourceStrings.Lookup(147808),
            ResourceStrings.Lookup(147741),
            ResourceStrings.Lookup(147734),
        }, StringComparer.Ordinal);
        // Left must have at least two tokens and end with a header token. The rest of left, with
        // its last token singularized, must equal right's tokens singularized the same way; for
        // example, [a, b, H] against [a, b] compares [a, b] on both sides.
        if (leftTokens.Length < 2 ||
            !headers.Contains(leftTokens[^1]) ||
            !((ReadOnlySpan<string>)SingularizeLast(leftTokens[..^1])).SequenceEqual(SingularizeLast(rightTokens))) {
            return (document, false);
        }

        var rawText = Encoding.UTF8.GetBytes(document.Text);
        var leftText = Encoding.UTF8.GetString(rawText[left.End..right.Start]);
        var rightText = Encoding.UTF8.GetString(rawText[right.End..]);
        // LastIndexOf returns -1 when a character is missing, so the gap passes only if its last
        // '(' comes after its last ')'. "x (" passes with 2 > -1, while "(a) " fails with 0 <= 2.
        // The text after right must also match the looked-up pattern.
        if (leftText.LastIndexOf('(') <= leftText.LastIndexOf(')') ||
            !Regex.IsMatch(rightText, ResourceStrings.Lookup(147731))) {
            return (document, false);
        }

        analyzer.IngredientsByName = document.Equipment
            .ToDictionary(Selectors.Instance.LinePairCode, StringComparer.Ordinal);
        analyzer.GroupsByName = document.Allergens
            .ToDictionary(Selectors.Instance.GroupPairCode, StringComparer.Ordinal);
        var leftKey = RecipeValidator.FormatSpanKey(left);
        analyzer.ProductId = RecipeValidator.FormatSpanKey(right);
        analyzer.YieldTargetIds = analyzer.GetSourceIdsForName(leftKey);
        var rightSources = analyzer.GetSourceIdsForName(analyzer.ProductId);
        // Yield sources are equipment keys that IsCountOnlyIngredient accepts.
        analyzer.YieldSourceIds = analyzer.IngredientsByName
            .Where(analyzer.IsCountOnlyIngredient)
            .Select(Selectors.Instance.LineKeyEntry)
            .ToHashSet(StringComparer.Ordinal);
        // At least one source and one target are needed, and a source that belongs to any group
        // stops the merge.
        if (analyzer.YieldSourceIds.Count == 0 || analyzer.YieldTargetIds.Count == 0 ||
            analyzer.YieldSourceIds.Any(analyzer.HasGroupContaining)) {
            return (document, false);
        }

        // Proceeds if left's targets overlap right's sources or if a yield relation already
        // exists.
        var appliancePortion = analyzer.YieldTargetIds.Overlaps(rightSources);
        var instructionTime = document.Labels.Any(analyzer.IsYieldRelation);
        if (!appliancePortion && !instructionTime) {
            return (document, false);
        }

        // The modifier keys begin with right's key and then gain each source's non-null quantity
        // and every modifier-relation root. ExcludedNames adds the source ids to these for the
        // label filter.
        analyzer.ModifierSpanKeys = new HashSet<string>(new[] { analyzer.ProductId }, StringComparer.Ordinal);
        foreach (var id in analyzer.YieldSourceIds) {
            var quantity = analyzer.IngredientsByName[id].Quantity;
            if (quantity != null) {
                analyzer.ModifierSpanKeys.Add(quantity);
            }
        }

        var modifierRoots = document.Labels
            .Where(analyzer.IsModifierRelation)
            .Select(Selectors.Instance.PairRoot)
            .ToArray();
        analyzer.ModifierSpanKeys.UnionWith(modifierRoots);
        analyzer.ExcludedNames = new HashSet<string>(analyzer.ModifierSpanKeys, StringComparer.Ordinal);
        analyzer.ExcludedNames.UnionWith(analyzer.YieldSourceIds);

        var repaired = document with
        {
            Ingredients = document.Ingredients.Where(analyzer.IsNotModifierSpan).ToArray(),
            Equipment = document.Equipment.Where(analyzer.IsNotYieldIngredient).ToArray(),
            Labels = document.Labels.Where(analyzer.PassesFilter).ToArray()
        };
        return (repaired, true);
    }

    private static (NutritionLine Document, bool Fixed) TryRemapRelations(NutritionLine document) {
        var resolver = new RelationResolver();
        // Allergens are keyed by root, so a repeated root throws here.
        resolver.KnownNames = document.Equipment
            .Select(Selectors.Instance.LinePairRoot)
            .ToHashSet(StringComparer.Ordinal);
        resolver.SemanticObjects = document.Allergens
            .ToDictionary(Selectors.Instance.GroupPairRoot, StringComparer.Ordinal);
        resolver.Replacements = new Dictionary<string, string>(StringComparer.Ordinal);
        var aliases = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        // Additive groups are resolved with their closure and kept only if they have several
        // members. Grouping by the joined sorted member list collects groups that have the same
        // member set.
        foreach (var group in document.Allergens
                     .Where(Selectors.Instance.IsAdditiveGroup)
                     .Select(resolver.ResolveWithClosure)
                     .Where(Selectors.Instance.HasMultipleMembers)
                     .GroupBy(Selectors.Instance.JoinSortedMembers)) {
            var overlap = new GroupOverlapFilter();
            var entries = group.ToArray();
            overlap.Names = entries
                .Select(Selectors.Instance.GroupOwnerName)
                .ToHashSet(StringComparer.Ordinal);
            // A bucket needs at least two entries, and at least one of them must satisfy HasNameIn
            // against the owner names collected just above.
            if (entries.Length < 2 || !entries.Any(overlap.HasNameIn)) {
                continue;
            }

            // Exactly one entry must pass HasSameMembers to serve as the reference; every entry
            // that differs from it is redirected to the reference's id.
            var references = entries.Where(Selectors.Instance.HasSameMembers).ToArray();
            if (references.Length != 1) {
                continue;
            }

            overlap.Reference = references[0];
            foreach (var entry in entries.Where(overlap.DiffersFromReference)) {
                resolver.Replacements[entry.Item1.Value] = overlap.Reference.Item1.Value;
            }
            aliases[overlap.Reference.Item1.Value] = overlap.Reference.Item2;
        }

        if (resolver.Replacements.Count == 0) {
            return (document, false);
        }

        // Groups that were redirected are removed, and the remaining groups have the replacements
        // applied to them.
        var semanticObjects = document.Allergens
            .Where(resolver.HasNoReplacement)
            .Select(resolver.ApplyReplacements)
            .ToArray();
        var relations = new List<RichRelation>();
        var addedRelations = new HashSet<(string SourceId, string TargetId, RichRelationKind Kind)>();
        foreach (var relation in document.Labels) {
            var pair = new SymmetricPairFilter();
            // Ends that have no replacement keep their own id. A label from g2 to g1, with g2
            // redirected to g1, becomes a self-loop and is dropped.
            pair.Left = resolver.Replacements.GetValueOrDefault(relation.Source, relation.Source);
            pair.Right = resolver.Replacements.GetValueOrDefault(relation.Target, relation.Target);
            if (pair.Left == pair.Right) {
                continue;
            }

            if (relation.Kind == RichRelationKind.Equivalent && aliases.Any(pair.IsPairMatch)) {
                continue;
            }

            // HashSet.Add returns false for a triple it already holds, so the first label with a
            // given source, target and kind is kept and label order is preserved.
            if (addedRelations.Add((pair.Left, pair.Right, relation.Kind))) {
                var remapped = relation with
                {
                    Source = pair.Left,
                    Target = pair.Right
                };
                relations.Add(remapped);
            }
        }

        var repaired = document with
        {
            Allergens = semanticObjects,
            Labels = relations
        };
        return (repaired, true);
    }
}
