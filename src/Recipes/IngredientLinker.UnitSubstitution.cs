/*
 * Two rewrite passes over a NutritionLine, each returning the document with a flag that says
 * whether anything changed. TrySubstituteUnits looks at the allergen objects accepted by
 * resolver.IsRangeOfKnownNames that are not already connected. For each one it looks for a single
 * swap of one tag for an equipment name with the same resolved unit, then applies the swaps
 * through resolver.ExpandWords. TryMergeAlternatives2 turns two-tag Alternative objects whose
 * spans are joined by a dash or "to" into Range objects, and moves their one listed relation onto
 * them. When nothing qualifies, both return the input instance with false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Paprika.Shared.Nutrition;

namespace Recipes;

public static partial class IngredientLinker
{
    private static (NutritionLine Document, bool Changed) TrySubstituteUnits(NutritionLine document)
    {
        QuantityResolver2 resolver = new QuantityResolver2();
        // ToDictionary throws on duplicate keys, so each key selector must give unique keys across
        // the document.
        resolver.SpansById = document.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey);
        resolver.IngredientsByName = document.Equipment.ToDictionary(Selectors.Instance.LineTokenName);
        resolver.SemanticsByName = document.Allergens.Where(resolver.IsRangeOfKnownNames).ToDictionary(Selectors.Instance.GroupTokenLabel);
        // At least two range objects are needed before anything can be linked, so the document is
        // returned unchanged.
        if (resolver.SemanticsByName.Count < 2)
        {
            return (document, false);
        }

        resolver.TextBytes = Encoding.UTF8.GetBytes(document.Text);
        // These connected names serve as anchors: a range that is not yet connected is only
        // rewritten when exactly one anchor links to its other tag.
        HashSet<string> connectedNames = resolver.SemanticsByName.Values.Where(resolver.AreRangeEndpointsConnected).Select(Selectors.Instance.GroupCursorName).ToHashSet(StringComparer.Ordinal);
        if (connectedNames.Count == 0)
        {
            return (document, false);
        }

        HashSet<string> groupItems = document.Allergens.SelectMany(Selectors.Instance.GroupCursorItems).ToHashSet(StringComparer.Ordinal);
        HashSet<string> relationItems = document.Labels.SelectMany(Selectors.Instance.RelationCursorArray).ToHashSet(StringComparer.Ordinal);
        resolver.KnownNames = document.Labels.Where(Selectors.Instance.IsEquivalentLink).Select(Selectors.Instance.JoinedRelationKey).ToHashSet(StringComparer.Ordinal);
        resolver.ExpandedWords = new Dictionary<string, IReadOnlyList<string>>();
        foreach ((string sourceName, SemanticObject range) in resolver.SemanticsByName)
        {
            EntryScope scope = new EntryScope();
            scope.Resolver = resolver;
            scope.SourceName = sourceName;
            if (connectedNames.Contains(scope.SourceName))
            {
                continue;
            }

            List<IReadOnlyList<string>> candidates = [];
            // Each tag is tried as the kept end. With tags ["a","b"], position 0 keeps "a" and
            // requires "b", so a candidate replaces Tags[1] and gives ["a", item]. Position 1 does
            // the reverse.
            for (int position = 0; position < 2; position++)
            {
                LinkFilter filter = new LinkFilter();
                filter.Context = scope;
                string ingredientName = range.Tags[position];
                filter.RequiredWord = range.Tags[1 - position];
                string[] matches = connectedNames.Where(filter.IsLinkedTo).ToArray();
                (string NormalizedName, UnitKind Kind)? sourceUnit = resolver.ResolveUnitName(ingredientName);
                // The match must be unambiguous and the kept tag must resolve to a unit, otherwise
                // this position adds no candidates.
                if (matches.Length != 1 || !sourceUnit.HasValue)
                {
                    continue;
                }

                foreach (string item in resolver.IngredientsByName.Keys)
                {
                    // Items already used by any group, any relation or this range are never
                    // offered as replacements.
                    if (groupItems.Contains(item) || relationItems.Contains(item) || range.Tags.Contains(item))
                    {
                        continue;
                    }

                    (string NormalizedName, UnitKind Kind)? candidateUnit = resolver.ResolveUnitName(item);
                    // Comparing the nullable tuples requires the same normalized name and kind,
                    // and a null candidate unit never equals the non-null source unit.
                    if (candidateUnit != sourceUnit || !resolver.IsConnected(ingredientName, item))
                    {
                        continue;
                    }

                    string[] endpoints = [.. range.Tags];
                    endpoints[1 - position] = item;
                    candidates.Add(endpoints);
                }
            }

            // Candidates from both positions are pooled, so a range with two or more possible
            // swaps is left as it is.
            if (candidates.Count == 1)
            {
                resolver.ExpandedWords[scope.SourceName] = candidates[0];
            }
        }

        if (resolver.ExpandedWords.Count == 0)
        {
            return (document, false);
        }

        // The with expression copies the record and replaces only Allergens.
        NutritionLine updated = document with
        {
            Allergens = document.Allergens.Select(resolver.ExpandWords).ToArray()
        };
        return (updated, true);
    }

    private static (NutritionLine Document, bool Changed) TryMergeAlternatives2(NutritionLine document)
    {
        MergeContext context = new MergeContext();
        context.SpansById = document.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey, StringComparer.Ordinal);
        context.IngredientsByName = document.Equipment.ToDictionary(Selectors.Instance.LineMarkerText, StringComparer.Ordinal);
        byte[] textBytes = Encoding.UTF8.GetBytes(document.Text);
        List<RichRelation> relations = document.Labels.ToList();
        context.SemanticsByKey = new Dictionary<string, SemanticObject>(StringComparer.Ordinal);
        foreach (SemanticObject semanticObject in document.Allergens)
        {
            AlternativeScope scope = new AlternativeScope();
            scope.SemanticObject = semanticObject;
            // Only Alternative objects with exactly two tags, both present among the equipment
            // names, go on.
            if (scope.SemanticObject.Kind != SemanticObjectKind.Alternative || scope.SemanticObject.Tags.Count != 2 || !scope.SemanticObject.Tags.All(context.IngredientsByName.ContainsKey))
            {
                continue;
            }

            IngredientSpan[] spans = scope.SemanticObject.Tags.Select(context.ResolveSpanFor).ToArray();
            if (spans.Any(Selectors.Instance.IsNullEntry))
            {
                continue;
            }

            // Sorting by begin offset puts the earlier span first for the gap check below.
            IngredientSpan[] ordered = [.. spans.Cast<IngredientSpan>().OrderBy(Selectors.Instance.EntryBegin)];
            // Span offsets index the UTF-8 bytes. Overlapping spans are rejected, and the bytes
            // between them must contain a dash variant or the word "to" in any case. In "2 to 3"
            // the gap " to " matches, while an empty gap never does.
            if (ordered[0].End > ordered[1].Start || !System.Text.RegularExpressions.Regex.IsMatch(Encoding.UTF8.GetString(RuntimeHelpers.GetSubArray(textBytes, new Range(ordered[0].End, ordered[1].Start))), @"(?:-|–|−|－|﹣|\bto\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                continue;
            }

            RichRelation[] listed = [.. relations.Where(scope.IsAppliesToListed)];
            RichRelation[] self = [.. relations.Where(scope.IsAppliesToSelf)];
            // Exactly one relation must apply through the listed tags and none to the object
            // itself, otherwise retargeting would be ambiguous.
            if (listed.Length != 1 || self.Length != 0)
            {
                continue;
            }

            RichRelation relation = listed[0];
            _ = relations.Remove(relation);
            RichRelation retargeted = relation with
            {
                Source = scope.SemanticObject.Value
            };
            // The retargeted relation is added only when no equal relation is already in the list,
            // which keeps the list free of duplicates.
            if (!relations.Contains(retargeted))
            {
                relations.Add(retargeted);
            }

            // Stored by Value so that GetExpandedOrSelf can later swap in the Range version.
            context.SemanticsByKey[scope.SemanticObject.Value] = scope.SemanticObject with
            {
                Kind = SemanticObjectKind.Range
            };
        }

        if (context.SemanticsByKey.Count == 0)
        {
            return (document, false);
        }

        // Labels takes the edited relation list, so removals and retargets take effect together
        // with the new allergen kinds.
        NutritionLine merged = document with
        {
            Allergens = document.Allergens.Select(context.GetExpandedOrSelf).ToArray(),
            Labels = relations
        };
        return (merged, true);
    }
}
