/*
 * Merges the parts of one additive in a nutrition line into a single pivot ingredient span. The
 * method first builds a shared SpanLookupContext from the line's ingredients, equipment and text.
 * It then tries each allergen in turn, passing a fresh CandidateValidator through a series of
 * checks. The first additive that passes every check has its labels rewritten so that relations to
 * the other spans point at the pivot, and those spans are dropped from the ingredients. If no
 * additive passes, the line comes back unchanged with the flag false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Paprika.Shared.Nutrition;

namespace Recipes;

public static partial class IngredientLinker
{
    private static (NutritionLine Line, bool Changed) ResolveAdditives(NutritionLine line)
    {
        var lookup = new SpanLookupContext();
        // A line whose Kind is anything other than the default is returned as it is, marked
        // unchanged.
        if (line.Kind != default)
            return (line, false);

        // ToDictionary throws if two ingredients share a formatted span key, or if two equipment
        // items share a LineLastName key.
        lookup.Spans = line.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey, StringComparer.Ordinal);
        lookup.Measures = line.Equipment.ToDictionary(Selectors.Instance.LineLastName, StringComparer.Ordinal);
        lookup.Names = line.Ingredients
            .Where(Selectors.Instance.IsIngredientSpan3)
            .Select(RecipeValidator.FormatSpanKey)
            .ToHashSet(StringComparer.Ordinal);
        // The keyword set matches case-insensitively, unlike the other lookups, which are ordinal.
        lookup.Keywords = new HashSet<string>(
            [ResourceStrings.Lookup(147722), ResourceStrings.Lookup(147714), ResourceStrings.Lookup(147771), ResourceStrings.Lookup(147758)],
            StringComparer.OrdinalIgnoreCase);
        lookup.Utf8Bytes = Encoding.UTF8.GetBytes(line.Text);

        foreach (var root in line.Allergens)
        {
            // A new validator for each root keeps ListNames, Span, Head and the other
            // per-candidate state from carrying over to the next allergen.
            var validator = new CandidateValidator { Context = lookup };
            // Only additives with at least two parts, all of which are measured items, are
            // candidates.
            if (root.Kind != SemanticObjectKind.Additive ||
                root.Tags.Count < 2 ||
                root.Tags.Any(lookup.IsNotMeasure))
            {
                continue;
            }

            validator.ListNames = new List<string>();
            var formulaIsSufficient = true;
            // Each tag must resolve to exactly one distinct relation target. A tag with no
            // targets, or with two different ones, rejects the whole candidate.
            foreach (var constituentId in root.Tags)
            {
                var filter = new SourceRelationFilter2 { Validator = validator, Source = constituentId };
                var matches = line.Labels
                    .Where(filter.IsAppliesToSource)
                    .Select(Selectors.Instance.RelationTarget2)
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                if (matches.Length != 1)
                {
                    formulaIsSufficient = false;
                    break;
                }
                filter.Validator.ListNames.Add(matches[0]);
            }
            // Parts that resolve to the same target are rejected too. For example, two tags that
            // both lead to one span give 2 names but only 1 distinct name.
            if (!formulaIsSufficient || validator.ListNames.Distinct(StringComparer.Ordinal).Count() != validator.ListNames.Count)
                continue;

            // Sorting by offset, then length, then key gives a fixed order. With spans at offsets
            // 12 and 4, the span at 4 becomes the pivot, and canonical[0] exists because there are
            // at least two tags.
            var canonical = validator.ListNames
                .Select(lookup.GetSpan)
                .OrderBy(Selectors.Instance.SpanOffset)
                .ThenBy(Selectors.Instance.SpanLength)
                .ThenBy(Selectors.Instance.SpanKey)
                .ToArray();
            validator.Span = canonical[0];
            var others = canonical.Skip(1).ToArray();
            validator.Head = StripNoise(validator.Span.Text);
            if (validator.Head.Length == 0 || others.Any(validator.IsNotHead))
                continue;

            validator.RelationTriples = line.Labels.Select(Selectors.Instance.RelationTriple).ToHashSet();
            validator.Pivot = RecipeValidator.FormatSpanKey(validator.Span);
            if (others.Any(validator.NotCorefers) || line.Allergens.Any(validator.IsAlternativeOrRange))
                continue;

            validator.CommentSources = validator.ListNames.Concat(root.Tags).ToHashSet(StringComparer.Ordinal);
            if (line.Labels.Any(validator.HasCommentKeyword) || others.Any(validator.NotMatchesPattern))
                continue;

            validator.ExcludedSources = others.Select(RecipeValidator.FormatSpanKey).ToHashSet(StringComparer.Ordinal);
            var rootComponentIds = validator.ListNames.ToHashSet(StringComparer.Ordinal);
            var relations = new List<RichRelation>();
            var added = new HashSet<(string Source, string Target, RichRelationKind Kind)>();
            // AppliesTo links from the root's tags to its resolved parts are dropped, and any
            // endpoint in an excluded span is moved to the pivot. For example, X→B with B excluded
            // becomes X→pivot, while B→pivot would become pivot→pivot and is skipped.
            foreach (var relation in line.Labels)
            {
                if (relation.Kind == RichRelationKind.AppliesTo &&
                    root.Tags.Contains(relation.Source) &&
                    rootComponentIds.Contains(relation.Target))
                {
                    continue;
                }

                var source = validator.ExcludedSources.Contains(relation.Source) ? validator.Pivot : relation.Source;
                var target = validator.ExcludedSources.Contains(relation.Target) ? validator.Pivot : relation.Target;
                if (source != target && added.Add((source, target, relation.Kind)))
                {
                    var copiedRelation = relation with
                    {
                        Source = source,
                        Target = target
                    };
                    relations.Add(copiedRelation);
                }
            }
            // The root is linked to the pivot with weight 1 unless the rewritten labels already
            // hold that triple.
            if (added.Add((root.Value, validator.Pivot, RichRelationKind.AppliesTo)))
                relations.Add(new RichRelation(root.Value, validator.Pivot, RichRelationKind.AppliesTo, 1f));

            var canonicalSource = line with
            {
                Ingredients = line.Ingredients.Where(validator.NotExcluded).ToArray(),
                Labels = relations
            };
            // Only the first accepted additive is merged in each call.
            return (canonicalSource, true);
        }

        return (line, false);
    }
}
