/*
 * Three repair passes over a NutritionLine, each returning the line together with a flag that says
 * whether it changed. Each pass first indexes the line's spans, measurements (Equipment), allergen
 * groups and relations (Labels) into a small scope object. It then hands that object's predicate
 * methods to LINQ, so every scope field a predicate reads must be set before that query runs. The
 * first pass removes names that follow a single range span, the second excludes container and
 * quantity pairs whose amounts agree and resolves comment spans to aliases, and the third adds one
 * AppliesTo relation between two ordered sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Paprika.Shared.Nutrition;

namespace Recipes;

public static partial class IngredientLinker
{
    /// <summary>
    /// Acts only when exactly one span passes IsIngredientRange and the whole line text does not
    /// match the guard pattern; otherwise the line comes back unchanged with false.
    /// </summary>
    private static (NutritionLine Line, bool Changed) TryLinkUnitIngredients(NutritionLine line)
    {
        NameClosure scope = new NameClosure();
        IngredientSpan[] rangeSpans = line.Ingredients.Where(Selectors.Instance.IsIngredientRange).ToArray();
        if (rangeSpans.Length != 1 || Regex.IsMatch(line.Text, ResourceStrings.Lookup(148681), RegexOptions.IgnoreCase))
        {
            return (line, false);
        }

        scope.RootSpan = rangeSpans[0];
        // ToDictionary throws if two entries produce the same key, so these lookups assume unique
        // keys.
        scope.Spans = line.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey);
        scope.IngredientsByName = line.Equipment.ToDictionary(Selectors.Instance.LineRange);
        scope.Sections = line.Allergens.ToDictionary(Selectors.Instance.GroupRange);
        // At least one label must satisfy IsMatchingRelation, or the line is returned unchanged.
        if (!line.Labels.Any(scope.IsMatchingRelation))
        {
            return (line, false);
        }

        // Span offsets are used as indexes into this UTF-8 byte array, so Start and End are
        // treated as byte positions, not char positions.
        byte[] bytes = Encoding.UTF8.GetBytes(line.Text);
        scope.ExcludedIngredients = [];
        foreach (string name in scope.IngredientsByName.Keys)
        {
            AlternativeFilter2 filter = new AlternativeFilter2
            {
                Resolver = scope,
                RequiredName = name
            };
            (int, int)? bounds = filter.Resolver.GetSpanBounds(filter.RequiredName);
            // Only names whose span starts strictly after the root span's end are considered; if
            // the root ends at 10, a name starting at 10 is skipped and one starting at 11 is
            // checked.
            if (!bounds.HasValue || bounds.Value.Item1 <= filter.Resolver.RootSpan.End)
            {
                continue;
            }

            string between = Encoding.UTF8.GetString(bytes[filter.Resolver.RootSpan.End..bounds.Value.Item1]);
            // Gap text between the root and the name that matches this pattern rules the name out.
            if (Regex.IsMatch(between, ResourceStrings.Lookup(148705), RegexOptions.IgnoreCase))
            {
                continue;
            }

            // A name is excluded only when the gap matches the third pattern and either contains
            // '(' or no allergen group treats the name as a required alternative.
            if ((between.Contains('(') || !line.Allergens.Any(filter.IsRequiredAlternative)) &&
                Regex.IsMatch(between, ResourceStrings.Lookup(148667), RegexOptions.IgnoreCase))
            {
                filter.Resolver.ExcludedIngredients.Add(filter.RequiredName);
            }
        }

        if (scope.ExcludedIngredients.Count == 0)
        {
            return (line, false);
        }

        // Both sets are built after the loop, so they reflect the final ExcludedIngredients; the
        // relation filter below then uses the combined names of excluded ingredients and fully
        // excluded groups.
        scope.ExcludedGroups = line.Allergens.Where(scope.IsFullyExcluded).Select(Selectors.Instance.GroupRangeName).ToHashSet();
        scope.ExcludedRelationNames = scope.ExcludedIngredients.Concat(scope.ExcludedGroups).ToHashSet();

        // The with expression copies the record and replaces only these three collections; ToArray
        // makes each filter run here, while the scope is fully populated.
        NutritionLine repaired = line with
        {
            Equipment = line.Equipment.Where(scope.IsIngredientIncluded).ToArray(),
            Allergens = line.Allergens.Where(scope.IsGroupIncluded).ToArray(),
            Labels = line.Labels.Where(scope.IsRelationIncluded).ToArray()
        };
        return (repaired, true);
    }

    /// <summary>
    /// Requires exactly one span that passes IsIngredientRangeItem; its key becomes RootId, the
    /// target of any relations this pass adds.
    /// </summary>
    private static (NutritionLine Line, bool Changed) TryLinkQuantitiesToNames(NutritionLine line)
    {
        QuantityResolver3 scope = new QuantityResolver3();
        IngredientSpan[] rangeSpans = line.Ingredients.Where(Selectors.Instance.IsIngredientRangeItem).ToArray();
        if (rangeSpans.Length != 1)
        {
            return (line, false);
        }

        scope.RootId = RecipeValidator.FormatSpanKey(rangeSpans[0]);
        scope.SpansByName = line.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey);
        scope.IngredientsByName = line.Equipment.ToDictionary(Selectors.Instance.LineRangeName);
        // Every item of every allergen group is protected; aliases and targets found in this set
        // are skipped below.
        scope.ProtectedIds = line.Allergens.SelectMany(Selectors.Instance.GroupRangeItems).ToHashSet();
        scope.SourceBytes = Encoding.UTF8.GetBytes(line.Text);
        // Each measurement name starts with an empty set, and each equivalence label is then added
        // in both directions, giving an undirected neighbour map.
        scope.ChildrenByName = scope.IngredientsByName.Keys.ToDictionary(Selectors.Instance.RangeIdentity, Selectors.Instance.NewStringSet);
        foreach (RichRelation relation in line.Labels.Where(scope.IsEquivalentBetweenKnown))
        {
            scope.ChildrenByName[relation.Source].Add(relation.Target);
            scope.ChildrenByName[relation.Target].Add(relation.Source);
        }

        HashSet<string> appliesToRoot = line.Labels.Where(scope.IsAppliesToRoot).Select(Selectors.Instance.SetSource).ToHashSet();
        scope.ExcludedIds = [];
        List<RichRelation> added = [];
        foreach (string name in line.Equipment.Select(Selectors.Instance.LineSetSource).Where(appliesToRoot.Contains))
        {
            // Names with no normalized amount, or already excluded by an earlier match, are
            // skipped.
            decimal? total = scope.ComputeNormalizedAmount(name);
            if (!total.HasValue || scope.ExcludedIds.Contains(name))
            {
                continue;
            }

            decimal totalAmount = total.Value;
            string[] containers = scope.ChildrenByName[name].Where(scope.HasContainerUnit).ToArray();
            string[] candidates = scope.ChildrenByName[name].Where(scope.IsQuantityCandidate).ToArray();
            List<(string Container, string Candidate)> matches = [];
            foreach (string container in containers)
            {
                string quantityKey = scope.IngredientsByName[container].Quantity;
                // A container counts only if its Quantity key resolves to a span, because the gap
                // text is measured from that span.
                if (quantityKey == null || !scope.SpansByName.TryGetValue(quantityKey, out IngredientSpan quantitySpan))
                {
                    continue;
                }

                decimal? baseQuantity = scope.GetBaseQuantity(container);
                // A zero or negative base quantity is skipped, so the product compared below comes
                // from a positive base.
                if (!baseQuantity.HasValue || baseQuantity.Value <= 0m)
                {
                    continue;
                }

                decimal baseAmount = baseQuantity.Value;
                foreach (string candidate in candidates)
                {
                    (int, int)? bounds = scope.GetQuantitySpanBounds(candidate);
                    if (!bounds.HasValue)
                    {
                        continue;
                    }

                    decimal? factor = scope.ComputeNormalizedAmount(candidate);
                    if (!factor.HasValue)
                    {
                        continue;
                    }

                    int from;
                    int to;
                    // The gap runs between the two spans in whichever order they appear: a
                    // quantity span at 20–23 with a candidate at 5–9 gives 9..20, and a quantity
                    // span at 5–8 with a candidate at 20–24 gives 8..20.
                    if (quantitySpan.Start > bounds.Value.Item1)
                    {
                        from = bounds.Value.Item2;
                        to = quantitySpan.Start;
                    }
                    else
                    {
                        from = quantitySpan.End;
                        to = bounds.Value.Item1;
                    }

                    string between = Encoding.UTF8.GetString(SliceBytes(scope.SourceBytes, from, to));
                    if (!Regex.IsMatch(between, ResourceStrings.Lookup(148236), RegexOptions.IgnoreCase))
                    {
                        continue;
                    }

                    // Match when the relative difference is at most 2% of the larger value: total
                    // 500 with product 490 gives 10/500 = 0.02 and matches, while 488 gives 0.024
                    // and does not; the largest > 0 test avoids dividing by zero.
                    decimal product = baseAmount * factor.Value;
                    decimal largest = Math.Max(totalAmount, product);
                    if (largest > 0m && Math.Abs(totalAmount - product) / largest <= 0.02m)
                    {
                        matches.Add((container, candidate));
                    }
                }
            }

            // Only a single unambiguous match excludes both the container and the candidate; two
            // or more matches exclude nothing for this name.
            if (matches.Count == 1)
            {
                scope.ExcludedIds.Add(matches[0].Container);
                scope.ExcludedIds.Add(matches[0].Candidate);
            }
        }

        // Both patterns are built once, outside the loop, and reused for every comment span.
        Regex forwardPattern = new Regex(ResourceStrings.Lookup(148274), RegexOptions.IgnoreCase);
        Regex swapPattern = new Regex(ResourceStrings.Lookup(148044), RegexOptions.IgnoreCase);
        foreach (IngredientSpan span in line.Ingredients.Where(Selectors.Instance.IsCommentSpan))
        {
            SpanBoundsFilter boundsFilter = new SpanBoundsFilter
            {
                Resolver = scope,
                ReferenceSpan = span
            };
            NameBoundsPair pair = new NameBoundsPair { BoundsFilter = boundsFilter };
            pair.Name = RecipeValidator.FormatSpanKey(pair.BoundsFilter.ReferenceSpan);
            string[] targets = line.Labels.Where(pair.IsRelationFromName).Select(Selectors.Instance.SetTarget).Distinct().ToArray();
            // If labels from this span's name point to exactly one distinct target, that target is
            // the alias.
            pair.Alias = targets.Length == 1 ? targets[0] : null;
            if (pair.Alias == null)
            {
                // Otherwise the fallback picks the measurement name with the highest RangeUpper,
                // with ties broken by descending ordinal name so the choice is deterministic; it
                // yields null when nothing passes HasUnmatchedTail.
                pair.Alias = scope.IngredientsByName.Keys
                    .Select(scope.PairWithBounds)
                    .Where(boundsFilter.HasUnmatchedTail)
                    .OrderByDescending(Selectors.Instance.RangeUpper)
                    .ThenByDescending(Selectors.Instance.RangeName, StringComparer.Ordinal)
                    .Select(Selectors.Instance.RangeLabel)
                    .FirstOrDefault();
            }

            if (pair.Alias == null || scope.ExcludedIds.Contains(pair.Alias) || scope.ProtectedIds.Contains(pair.Alias))
            {
                continue;
            }

            // The alias must have exactly one descendant that IsUnclaimedDescendant accepts; zero
            // or several make the span ambiguous.
            string[] descendants = scope.CollectDescendants(pair.Alias).Where(pair.IsUnclaimedDescendant).ToArray();
            if (descendants.Length != 1)
            {
                continue;
            }

            string target = descendants[0];
            if (scope.ProtectedIds.Contains(target))
            {
                continue;
            }

            // The swap pattern is checked first and reverses roles, so the original alias becomes
            // the excluded target; a span matching neither pattern is skipped.
            if (swapPattern.IsMatch(span.Text))
            {
                string swapped = target;
                target = pair.Alias;
                pair.Alias = swapped;
            }
            else if (!forwardPattern.IsMatch(span.Text))
            {
                continue;
            }

            scope.ExcludedIds.Add(target);
            if (appliesToRoot.Contains(target))
            {
                // The new relation links the alias to the root, and only when the excluded target
                // had itself applied to the root.
                added.Add(new RichRelation(pair.Alias, scope.RootId, RichRelationKind.AppliesTo, 1f));
            }
        }

        if (scope.ExcludedIds.Count == 0)
        {
            return (line, false);
        }

        List<RichRelation> relations = line.Labels.Where(scope.IsRelationUnprotected).ToList();
        foreach (RichRelation relation in added)
        {
            // Contains uses RichRelation's equality, so an added relation equal to an existing one
            // is not appended twice.
            if (!relations.Contains(relation))
            {
                relations.Add(relation);
            }
        }

        // Allergens are left unchanged by this pass; only measurements and labels are filtered.
        NutritionLine repaired = line with
        {
            Equipment = line.Equipment.Where(scope.IsIngredientUnprotected).ToArray(),
            Labels = relations
        };
        return (repaired, true);
    }

    /// <summary>
    /// Runs only when the line's Kind is the default value of its type.
    /// </summary>
    private static (NutritionLine Line, bool Changed) TryPairTwoIngredients(NutritionLine line)
    {
        PreparationScope scope = new PreparationScope();
        scope.Graph = line;
        if (scope.Graph.Kind != default)
        {
            return (scope.Graph, false);
        }

        Dictionary<string, IngredientSpan> spansByKey = scope.Graph.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey, StringComparer.Ordinal);
        // Sets are ordered by start, then end, then marker, so the earlier set becomes the
        // component and the later one the product.
        IngredientSpan[] sets = scope.Graph.Ingredients
            .Where(Selectors.Instance.IsIngredientSet)
            .OrderBy(Selectors.Instance.SetFirstStart)
            .ThenBy(Selectors.Instance.SetFirstEnd)
            .ThenBy(Selectors.Instance.SetFirstMarker)
            .ToArray();
        if (sets.Length != 2)
        {
            return (scope.Graph, false);
        }

        IngredientSpan component = sets[0];
        scope.IngredientSpan = sets[1];
        scope.ComponentId = RecipeValidator.FormatSpanKey(component);
        scope.ProductId = RecipeValidator.FormatSpanKey(scope.IngredientSpan);
        // The component text is trimmed, lowercased and rewritten by a regex before it is compared
        // with three fixed strings.
        string componentText = Regex.Replace(component.Text.Trim().ToLowerInvariant(), ResourceStrings.Lookup(148118), ResourceStrings.Lookup(148114));
        // A component that ends after the product starts is rejected before its text is checked.
        bool rejected = component.End > scope.IngredientSpan.Start;
        if (!rejected)
        {
            rejected = !(componentText == ResourceStrings.Lookup(148112) ||
                componentText == ResourceStrings.Lookup(148109) ||
                componentText == ResourceStrings.Lookup(148102));
        }

        // Also requires a component-of-product label and no allergen group that mentions either
        // id.
        if (rejected || !scope.Graph.Labels.Any(scope.IsComponentOfProduct) || scope.Graph.Allergens.Any(scope.MentionsComponentOrProduct))
        {
            return (scope.Graph, false);
        }

        scope.PreparationSources = scope.Graph.Equipment.Select(Selectors.Instance.LineSetFirst).ToHashSet(StringComparer.Ordinal);
        HashSet<string> componentSources = scope.Graph.Labels.Where(scope.IsAppliesToComponent).Select(Selectors.Instance.SetFirstSource).ToHashSet(StringComparer.Ordinal);
        HashSet<string> productSources = scope.Graph.Labels.Where(scope.IsAppliesToProduct).Select(Selectors.Instance.SetFirstOrigin).ToHashSet(StringComparer.Ordinal);
        // No label may apply to the component, and exactly one source may apply to the product;
        // that source becomes the target ingredient.
        if (componentSources.Count != 0 || productSources.Count != 1)
        {
            return (scope.Graph, false);
        }

        scope.TargetIngredientId = productSources.Single();
        // Exactly one measurement must have the target ingredient as key.
        Measurement[] targetMeasurements = scope.Graph.Equipment.Where(scope.IsTargetIngredient).Take(2).ToArray();
        // Take(2) is enough to tell one match from several without scanning every measurement.
        if (targetMeasurements.Length != 1)
        {
            return (scope.Graph, false);
        }

        Measurement measurement = targetMeasurements[0];
        // The measurement needs a quantity key that resolves to a span and must have no unit.
        if (measurement.Quantity == null || measurement.Unit != null || !spansByKey.TryGetValue(measurement.Quantity, out IngredientSpan quantitySpan))
        {
            return (scope.Graph, false);
        }

        QuantityKind kind = AmountParser.ParseIngredientQuantity(quantitySpan.Text).Kind;
        // Only quantities parsed as Unknown or Count pass; any other kind leaves the line
        // unchanged.
        if (kind is not (QuantityKind.Unknown or QuantityKind.Count))
        {
            return (scope.Graph, false);
        }

        // Exactly one span may satisfy IsPreparationSpan.
        if (scope.Graph.Ingredients.Count(scope.IsPreparationSpan) != 1)
        {
            return (scope.Graph, false);
        }

        // Appends one AppliesTo relation from the target ingredient to the component, with weight
        // 1f, and keeps all other collections as they were.
        NutritionLine repaired = scope.Graph with
        {
            Labels = scope.Graph.Labels
            .Concat(new[] { new RichRelation(scope.TargetIngredientId, scope.ComponentId, RichRelationKind.AppliesTo, 1f) })
            .ToArray()
        };
        return (repaired, true);
    }
}
