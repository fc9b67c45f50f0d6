/*
 * Rewrites a parsed recipe line's spans and relations in three independent passes, each taking a
 * NutritionLine and returning it with a flag that is true only when a new record was built. When a
 * pass's preconditions fail it returns the same instance with false. Each pass loads a helper
 * object's fields and then passes that object's methods to LINQ as predicates or selectors. Every
 * query is materialized at once with ToArray, ToHashSet or ToDictionary, so a method runs only
 * after the fields assigned above it are set. Results are produced with record `with` copies, so
 * the incoming line object is never modified.
 */
namespace Recipes;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Paprika.Shared.Nutrition;

public static partial class IngredientLinker
{
    /// <summary>
    /// Adds a quantity span taken from a parenthesized regex group, and links it to the line's
    /// single referenced ingredient through a new measurement and an AppliesTo relation.
    /// </summary>
    private static (NutritionLine line, bool changed) TryAttachQuantity(NutritionLine line)
    {
        var filter = new IngredientTextFilter();
        var match = ParenthesizedUnitPattern.Match(line.Text);
        // Works only on lines whose Kind is the default value, that match the pattern and that
        // have no measurements yet, so a line gets at most one attached quantity.
        if (line.Kind != default || !match.Success || line.Equipment.Count > 0)
            return (line, false);

        // Bytes is set before IsIngredientNamed runs over the ingredients; exactly one matching
        // span is required, because the new relation targets ReferenceSpans[0].
        filter.Bytes = Encoding.UTF8.GetBytes(line.Text);
        filter.ReferenceSpans = line.Ingredients.Where(filter.IsIngredientNamed).ToArray();
        if (filter.ReferenceSpans.Length != 1)
            return (line, false);

        var group = match.Groups[ResourceStrings.Lookup(133237)];
        // Span offsets are UTF-8 byte positions, not char indexes. For "crème (2 tbsp)" the group
        // starts at char 7, but "è" takes two bytes, so EndLimit is 8 and StartLimit is 8 + 6 =
        // 14.
        filter.EndLimit = Encoding.UTF8.GetByteCount(line.Text.Substring(0, group.Index));
        filter.StartLimit = filter.EndLimit + Encoding.UTF8.GetByteCount(group.Value);

        filter.ExcludedKeys = line.Ingredients
            .Where(filter.IsOtherIngredient)
            .Select(RecipeValidator.FormatSpanKey)
            .ToHashSet(StringComparer.Ordinal);
        // The excluded-word set starts as a copy of the excluded span keys and is then grown,
        // while ExcludedKeys itself stays fixed.
        filter.ExcludedWords = new HashSet<string>(filter.ExcludedKeys, StringComparer.Ordinal);

        // Repeats until a full pass adds nothing. Any allergen that carries a tag already in the
        // set gets its own Value added, so exclusion spreads through chains of tags however they
        // are ordered.
        var grew = true;
        while (grew)
        {
            grew = false;
            foreach (var semantic in line.Allergens)
            {
                if (filter.ExcludedWords.Contains(semantic.Value))
                    continue;

                if (semantic.Tags.Any(filter.ExcludedWords.Contains))
                    grew |= filter.ExcludedWords.Add(semantic.Value);
            }
        }

        // The new span's sequence is one past the highest existing sequence, or 0 when there are
        // no ingredients. It takes the byte range computed above and a confidence of 1.
        var quantity = new IngredientSpan(
            line.Ingredients.Count == 0 ? 0 : line.Ingredients.Max(Selectors.Instance.GetSpanSequence) + 1,
            SpanLabel.Quantity,
            group.Value,
            filter.EndLimit,
            filter.StartLimit,
            1f,
            null,
            null,
            null);

        // The guard above requires Equipment to be empty, so in practice the taken names come from
        // allergen values.
        var takenNames = line.Equipment
            .Select(Selectors.Instance.GetSequenceText)
            .Concat(line.Allergens.Select(Selectors.Instance.GetSequenceValue))
            .ToHashSet(StringComparer.Ordinal);

        var name = ResourceStrings.Lookup(133224);
        var suffix = 2;
        // When the base name is taken, tries the fallback prefix with suffix 2, then 3, and so on,
        // until a name is free.
        while (takenNames.Contains(name))
        {
            name = $"{ResourceStrings.Lookup(132413)}{suffix}";
            suffix++;
        }

        // Relations rejected by IsRelationNotExcluded are dropped, and the new AppliesTo link from
        // the measurement to the single reference span is appended.
        var relations = line.Labels
            .Where(filter.IsRelationNotExcluded)
            .Append(new RichRelation(name, RecipeValidator.FormatSpanKey(filter.ReferenceSpans[0]), RichRelationKind.AppliesTo, 1f))
            .ToArray();

        // Ingredients are re-sorted by start, end and marker, so the appended quantity lands in
        // text order. Equipment is replaced by the one new measurement.
        var result = line with
        {
            Ingredients = line.Ingredients
            .Where(filter.IsKeyNotExcluded)
            .Append(quantity)
            .OrderBy(Selectors.Instance.GetSequenceStart)
            .ThenBy(Selectors.Instance.GetSequenceEnd)
            .ThenBy(Selectors.Instance.SpanMarker)
            .ToArray(),
            Equipment = new[] { new Measurement(name, RecipeValidator.FormatSpanKey(quantity), null) },
            Allergens = line.Allergens.Where(filter.IsGroupNotExcluded).ToArray(),
            Labels = relations
        };
        return (result, true);
    }

    /// <summary>
    /// Replaces a source's relations with links to several adjacent ingredient spans, for the case
    /// where one ingredient was split across consecutive spans after the source's range.
    /// </summary>
    private static (NutritionLine line, bool changed) TryMergeSplitIngredients(NutritionLine line)
    {
        var traverser = new RecipeTraverser();
        // ToDictionary throws on duplicate keys, so span keys, line texts and semantic texts must
        // each be unique within the line.
        traverser.Spans = line.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey);
        var ingredients = line.Ingredients
            .Where(Selectors.Instance.IsIngredientSpan2)
            .OrderBy(Selectors.Instance.SpanStart)
            .ToArray();
        traverser.Ingredients = line.Equipment.ToDictionary(Selectors.Instance.LineText);
        traverser.Groups = line.Allergens.ToDictionary(Selectors.Instance.SemanticText);

        // Needs at least two ingredient spans to merge and at least one equipment entry.
        if (ingredients.Length < 2 || traverser.Ingredients.Count == 0)
            return (line, false);

        var sources = line.Labels
            .Where(traverser.HasRelatedIds)
            .Select(Selectors.Instance.RelationSource)
            .Distinct()
            .ToArray();
        // Each distinct source gets a nullable byte range; sources without one are skipped in the
        // loop below.
        traverser.IngredientRanges = sources.ToDictionary(Selectors.Instance.Identity, traverser.FindIngredientRange);
        traverser.Bytes = Encoding.UTF8.GetBytes(line.Text);

        var relations = line.Labels.ToList();
        var changed = false;

        // Sources are visited in order of their range start, using GetStartOrMax.
        foreach (var source in sources.OrderBy(traverser.GetStartOrMax))
        {
            var factory = new RelationFactory { TargetId = source };
            var after = new RangeAfterFilter { Context = factory };
            after.Range = traverser.IngredientRanges[after.Context.TargetId];
            if (!after.Range.HasValue)
                continue;

            var related = traverser.ResolveRelatedIds(after.Context.TargetId, null)
                .Select(traverser.GetIngredientText)
                .Where(traverser.HasSpanKey)
                .Select(traverser.GetSpanByKey)
                .ToArray();
            // Skips a source with no resolvable related spans, or with any related span for which
            // IsNotSmallUnit holds.
            if (related.Length == 0 || related.Any(Selectors.Instance.IsNotSmallUnit))
                continue;

            // The search window ends at the smallest start among entries chosen by
            // IsEntryStartingBeforeRange, or at the end of the text when there are none.
            after.EndLimit = traverser.IngredientRanges
                .Where(after.IsEntryStartingBeforeRange)
                .Select(Selectors.Instance.EntryStartOfRange)
                .DefaultIfEmpty(traverser.Bytes.Length)
                .Min();

            var candidates = ingredients.Where(after.IsWithinRangeEnd).ToArray();
            if (candidates.Length < 2)
                continue;

            // Decodes the bytes between the range's second component and the first candidate's
            // start. That gap must match the pattern, with case ignored and invariant culture.
            var between = Encoding.UTF8.GetString(traverser.Bytes[after.Range.Value.Item2..candidates[0].Start]);
            if (!Regex.IsMatch(between, ResourceStrings.Lookup(132318), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                continue;

            // Zip pairs each candidate with the next one, so for A, B, C it checks (A, B) and (B,
            // C); every gap must pass.
            if (!candidates.Zip(candidates.Skip(1)).All(traverser.MatchesBetweenSpans))
                continue;

            // Relations matched by IsRelationToTarget are removed, and one relation is added for
            // each candidate span.
            relations.RemoveAll(after.Context.IsRelationToTarget);
            relations.AddRange(candidates.Select(after.Context.CreateRelation));
            changed = true;
        }

        if (!changed)
            return (line, false);

        var result = line with { Labels = relations };
        return (result, true);
    }

    /// <summary>
    /// Moves an AppliesTo link from a span ending before a measurement's range to the nearest
    /// ingredient span after it, or drops the link when the measurement is already group-related to
    /// that span.
    /// </summary>
    private static (NutritionLine line, bool changed) TryResolveIngredientLinks(NutritionLine line)
    {
        var graph = new IngredientGraph();
        graph.Document = line;
        graph.Spans = graph.Document.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey, StringComparer.Ordinal);
        graph.TargetSpans = graph.Document.Ingredients
            .Where(Selectors.Instance.IsIngredientEntry2)
            .ToDictionary(RecipeValidator.FormatSpanKey, StringComparer.Ordinal);
        graph.Ingredients = graph.Document.Equipment.ToDictionary(Selectors.Instance.EntryLineText, StringComparer.Ordinal);
        graph.Groups = graph.Document.Allergens.ToDictionary(Selectors.Instance.EntrySemanticText, StringComparer.Ordinal);

        // Skips lines with fewer than two target spans or measurements, and lines that already
        // contain a grouped relation.
        if (graph.TargetSpans.Count < 2
            || graph.Ingredients.Count < 2
            || graph.Document.Labels.Any(Selectors.Instance.IsGroupedRelation))
            return (graph.Document, false);

        graph.IngredientRanges = graph.Ingredients.Keys
            .ToDictionary(Selectors.Instance.ToTextIdentity, graph.FindIngredientRange, StringComparer.Ordinal);
        var relatedIds = graph.Ingredients.Keys
            .ToDictionary(Selectors.Instance.KeepText, graph.GetRelatedIds, StringComparer.Ordinal);
        graph.GroupRelations = graph.Ingredients.Keys
            .ToDictionary(Selectors.Instance.PassThroughText, graph.FindRelatedIngredients, StringComparer.Ordinal);
        graph.Bytes = Encoding.UTF8.GetBytes(graph.Document.Text);

        // Both maps are keyed by (measurement text, first span key), which matches the (Source,
        // Target) of the relations rewritten below.
        var retargets = new Dictionary<(string, string), string>();
        var removals = new HashSet<(string, string)>();

        foreach (var ingredient in graph.Ingredients.Keys)
        {
            var checker = new ConflictChecker { Text = graph, Ingredient = ingredient };
            var range = checker.Text.IngredientRanges[checker.Ingredient];
            if (!range.HasValue)
                continue;

            (checker.MaxEnd, checker.MinStart) = range.Value;

            // Proceeds only when exactly one related id passes EndsBeforeLimit, so the choice of
            // link to move is unambiguous.
            var firstNames = relatedIds[checker.Ingredient].Where(checker.EndsBeforeLimit).ToArray();
            if (firstNames.Length != 1)
                continue;

            checker.FirstName = firstNames[0];
            // Picks the earliest span after the limit by start, then end, then marker. The text
            // between MinStart and its start must pass ValidateCleanedRange.
            var candidate = checker.Text.TargetSpans.Values
                .Where(checker.StartsAfterLimit)
                .OrderBy(Selectors.Instance.ItemStart)
                .ThenBy(Selectors.Instance.ItemEnd)
                .ThenBy(Selectors.Instance.ItemMarker)
                .FirstOrDefault();
            if (candidate is null || !checker.Text.ValidateCleanedRange(checker.MinStart, candidate.Start))
                continue;

            checker.SecondName = RecipeValidator.FormatSpanKey(candidate);
            if (!checker.Text.Ingredients.Keys.Any(checker.OverlapsFirstName)
                || checker.Text.Ingredients.Keys.Any(checker.ConflictsWithSecond)
                || checker.Text.Document.Labels.Any(checker.IsConflictingRelation))
                continue;

            var pair = (checker.Ingredient, checker.FirstName);
            // When the group relations already include the new target, the link is removed instead
            // of retargeted, which avoids a duplicate link.
            if (checker.Text.GroupRelations[checker.Ingredient].Contains(checker.SecondName))
                removals.Add(pair);
            else
                retargets[pair] = checker.SecondName;
        }

        if (retargets.Count == 0 && removals.Count == 0)
            return (graph.Document, false);

        var relations = new List<RichRelation>();
        // Rebuilds the labels in their original order, keeping only the first relation for each
        // (Source, Target) pair of any kind.
        var seen = new HashSet<(string, string)>();
        foreach (var relation in graph.Document.Labels)
        {
            var key = (relation.Source, relation.Target);
            if (relation.Kind == RichRelationKind.AppliesTo && removals.Contains(key))
                continue;

            var kept = relation;
            if (relation.Kind == RichRelationKind.AppliesTo && retargets.TryGetValue(key, out var target))
            {
                var retargeted = relation with { Target = target };
                kept = retargeted;
            }

            // If (q, a) is retargeted to (q, b) and a later (q, b) already exists, the later one
            // is dropped.
            if (seen.Add((kept.Source, kept.Target)))
                relations.Add(kept);
        }

        var result = graph.Document with { Labels = relations.ToArray() };
        return (result, true);
    }
}
