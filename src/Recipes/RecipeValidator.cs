/*
 * Checks one annotated line and returns readable error messages, so an empty list means the line
 * passed every check. Span keys, measurement names and allergen object values are added to one
 * shared name set in that order, so every later check can refer to any of them. Spans are checked
 * for byte ranges, overlaps and label-specific fields. Measurements must point at quantity and
 * unit spans, and allergen objects at existing names. Relations are checked for known endpoints
 * and compatible kinds through the local ResolveName, which caches the kinds it finds and detects
 * cycles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Paprika.Shared.Nutrition;

namespace Recipes;
public static class RecipeValidator
{
    public static IReadOnlyList<string> CollectErrors(NutritionLine line)
    {
        var errors = new List<string>();
        // Span offsets are UTF-8 byte offsets into Text, not char indexes, so the bound is the
        // encoded length.
        int byteCount = System.Text.Encoding.UTF8.GetByteCount(line.Text);
        // If two spans format to the same key, the later span replaces the earlier one here and
        // later lookups see only it.
        var spansByKey = new Dictionary<string, IngredientSpan>();
        var measurementsByName = line.Equipment.ToDictionary(m => m.Name);
        var objectsByValue = line.Allergens.ToDictionary(o => o.Value);
        // One name set shared by spans, measurements and allergen objects, so a clash between any
        // two of them is reported as a duplicate.
        var seenNames = new HashSet<string>();
        foreach (var span in line.Ingredients)
        {
            string key = FormatSpanKey(span);
            if (!seenNames.Add(key))
                errors.Add(ResourceStrings.Lookup(46886) + key);
            spansByKey[key] = span;
            // Ranges are half-open and must be non-empty: for a two-byte text, 0..2 passes but
            // 1..1 and 1..3 fail.
            if (span.Start < 0 || span.Start >= span.End || span.End > byteCount)
            {
                errors.Add(ResourceStrings.Lookup(47043) + key + ResourceStrings.Lookup(46606));
            }
            else
            {
                try
                {
                    // The decoder is built to throw on invalid bytes, so a range that cuts a
                    // multi-byte character is caught here. For example, "é" takes two bytes, and a
                    // span of 0..1 fails.
                    new System.Text.UTF8Encoding(false, true).GetString(System.Text.Encoding.UTF8.GetBytes(line.Text), span.Start, span.End - span.Start);
                }
                catch (System.Text.DecoderFallbackException)
                {
                    errors.Add(ResourceStrings.Lookup(47043) + key + ResourceStrings.Lookup(51634));
                }
            }

            // Unit must be set exactly when the label is Unit, and the same rule holds for
            // Modifier below.
            if (span.Label == SpanLabel.Unit && span.Unit is null)
                errors.Add(ResourceStrings.Lookup(51293) + key + ResourceStrings.Lookup(51323));
            if (span.Label != SpanLabel.Unit && span.Unit != null)
                errors.Add(ResourceStrings.Lookup(51220) + key + ResourceStrings.Lookup(51202));
            if (span.Label == SpanLabel.Modifier && span.Modifier is null)
                errors.Add(ResourceStrings.Lookup(51416) + key + ResourceStrings.Lookup(50677));
            if (span.Label != SpanLabel.Modifier && span.Modifier != null)
                errors.Add(ResourceStrings.Lookup(50266) + key + ResourceStrings.Lookup(50243));
            // Subtypes are required and checked only when Position is 4 or more, but a subtype on
            // a non-modifier span is reported at any position.
            if (line.Position >= 4 && span.Label == SpanLabel.Modifier && span.ModifierSubtype is null)
                errors.Add(ResourceStrings.Lookup(60363) + key + ResourceStrings.Lookup(59722));
            if (line.Position >= 4 && span.Label == SpanLabel.Modifier && !IsValidModifierSubtype(span))
                errors.Add(ResourceStrings.Lookup(58843) + key + ResourceStrings.Lookup(5795));
            if (span.Label != SpanLabel.Modifier && span.ModifierSubtype != null)
                errors.Add(ResourceStrings.Lookup(50266) + key + ResourceStrings.Lookup(10916));
        }

        // Compares every pair of spans and reports each overlapping pair once. Touching ranges
        // such as 0..3 and 3..5 give max 3 and min 3, which is not an overlap.
        for (int first = 0; first < line.Ingredients.Count; first++)
        for (int second = first + 1; second < line.Ingredients.Count; second++)
            if (Math.Max(line.Ingredients[first].Start, line.Ingredients[second].Start) < Math.Min(line.Ingredients[first].End, line.Ingredients[second].End))
                errors.Add(ResourceStrings.Lookup(10569));
        var referenceCounts = new Dictionary<string, int>();
        foreach (Measurement measurement in line.Equipment)
        {
            if (!seenNames.Add(measurement.Name))
                errors.Add(ResourceStrings.Lookup(46886) + measurement.Name);
            // A measurement needs at least one of Quantity or Unit, and each one present must name
            // a span with the matching label.
            if (measurement.Quantity is null && measurement.Unit is null)
                errors.Add(ResourceStrings.Lookup(10619) + measurement.Name + ResourceStrings.Lookup(10604));
            if (measurement.Quantity != null)
            {
                // Counts references per span key so quantity and unit spans that no measurement
                // uses can be reported below.
                referenceCounts[measurement.Quantity] = referenceCounts.GetValueOrDefault(measurement.Quantity) + 1;
                if (!spansByKey.TryGetValue(measurement.Quantity, out IngredientSpan quantitySpan) || quantitySpan.Label != SpanLabel.Quantity)
                    errors.Add(ResourceStrings.Lookup(10594));
            }

            if (measurement.Unit != null)
            {
                referenceCounts[measurement.Unit] = referenceCounts.GetValueOrDefault(measurement.Unit) + 1;
                if (!spansByKey.TryGetValue(measurement.Unit, out IngredientSpan unitSpan) || unitSpan.Label != SpanLabel.Unit)
                    errors.Add(ResourceStrings.Lookup(10659));
            }
        }

        foreach (var entry in spansByKey.Where(e => e.Value.Label is SpanLabel.Quantity or SpanLabel.Unit))
        {
            if (referenceCounts.GetValueOrDefault(entry.Key) == 0)
                errors.Add(ResourceStrings.Lookup(10351) + entry.Key + ResourceStrings.Lookup(10457));
        }

        foreach (SemanticObject semanticObject in line.Allergens)
        {
            if (!seenNames.Add(semanticObject.Value))
                errors.Add(ResourceStrings.Lookup(46886) + semanticObject.Value);
            // An allergen object needs at least two tags, all of them different.
            if (semanticObject.Tags.Count < 2)
                errors.Add(ResourceStrings.Lookup(10440) + semanticObject.Value + ResourceStrings.Lookup(10435));
            if (semanticObject.Tags.Distinct().Count() != semanticObject.Tags.Count)
                errors.Add(ResourceStrings.Lookup(10440) + semanticObject.Value + ResourceStrings.Lookup(16148));
        }

        var resolvedNames = new Dictionary<string, string>();
        var resolvingNames = new HashSet<string>();
        foreach (SemanticObject semanticObject in line.Allergens)
        {
            // Runs as a second pass so tags may name objects declared later in the list, because
            // all names are already in seenNames.
            foreach (string unseen in semanticObject.Tags.Where(t => !seenNames.Contains(t)))
                errors.Add(ResourceStrings.Lookup(16161) + unseen + ResourceStrings.Lookup(16319));
            // Resolving here reports cycles and mixed-kind objects even when no relation mentions
            // them.
            ResolveName(semanticObject.Value);
        }

        var relationPairs = new HashSet<(string, string)>();
        foreach (RichRelation relation in line.Labels)
        {
            // Both endpoints must be known names. Otherwise the remaining checks are skipped,
            // because they would resolve nothing.
            if (!seenNames.Contains(relation.Source) || !seenNames.Contains(relation.Target))
            {
                errors.Add(ResourceStrings.Lookup(16294));
                continue;
            }

            if (relation.Source == relation.Target)
                errors.Add(ResourceStrings.Lookup(16100));
            // Pairs are ordered, so a→b and b→a may both appear, but a second a→b is reported
            // whatever its kind.
            if (!relationPairs.Add((relation.Source, relation.Target)))
                errors.Add(ResourceStrings.Lookup(16022));
            // These lookups leave the span null when an endpoint is a measurement or an object,
            // and the label tests below then fail.
            spansByKey.TryGetValue(relation.Source, out IngredientSpan sourceSpan);
            spansByKey.TryGetValue(relation.Target, out IngredientSpan targetSpan);
            string sourceKind = ResolveName(relation.Source);
            string targetKind = ResolveName(relation.Target);
            // Each relation kind allows only certain pairs of resolved kinds or span labels, and
            // any kind not listed is rejected.
            var matches = relation.Kind switch
            {
                RichRelationKind.Modifies => sourceSpan?.Label == SpanLabel.Modifier && ModifierTargetMatches(sourceSpan, targetSpan),
                RichRelationKind.AppliesTo => sourceKind == ResourceStrings.Lookup(16055) && targetKind == ResourceStrings.Lookup(16043) || (sourceKind == ResourceStrings.Lookup(15710) || sourceKind == ResourceStrings.Lookup(15698)) && (targetKind == ResourceStrings.Lookup(16043) || targetKind == ResourceStrings.Lookup(16055)),
                RichRelationKind.Equivalent or RichRelationKind.PerUnit => sourceKind == ResourceStrings.Lookup(16055) && targetKind == ResourceStrings.Lookup(16055),
                RichRelationKind.Yields => (sourceKind == ResourceStrings.Lookup(16055) || sourceKind == ResourceStrings.Lookup(16043)) && (targetKind == ResourceStrings.Lookup(16055) || targetKind == ResourceStrings.Lookup(16043)),
                RichRelationKind.ComponentOf or RichRelationKind.Corefers => sourceKind == ResourceStrings.Lookup(16043) && targetKind == ResourceStrings.Lookup(16043),
                RichRelationKind.SharedHead => sourceSpan?.Label == SpanLabel.Ingredient && targetSpan?.Label == SpanLabel.Ingredient,
                _ => false
            };
            if (!matches)
                errors.Add(ResourceStrings.Lookup(15690) + $"{relation.Kind}" + ResourceStrings.Lookup(15683));
        }

        // An ingredient line must contain at least one span labelled Ingredient.
        if (line.Kind == LineKind.Ingredient && !line.Ingredients.Any(s => s.Label == SpanLabel.Ingredient))
            errors.Add(ResourceStrings.Lookup(15737));

        // Maps a name to a kind string. Spans map by label, measurements map to one fixed kind,
        // and objects take the kind all their tags share. Only successes are cached, so a failing
        // name is checked again, and its error added again, on each call.
        string? ResolveName(string name)
        {
            if (resolvedNames.TryGetValue(name, out var cache)) return cache;
            string? kind = null;
            if (spansByKey.TryGetValue(name, out var s))
            {
                // Spans with other labels resolve to null, so an object tagging them fails the
                // same-kind check.
                kind = s.Label switch { SpanLabel.Ingredient => ResourceStrings.Lookup(46584), SpanLabel.Preparation => ResourceStrings.Lookup(46567), SpanLabel.Comment => ResourceStrings.Lookup(46170), _ => null };
                if (kind != null) resolvedNames[name] = kind;
                return kind;
            }
            if (measurementsByName.ContainsKey(name)) return resolvedNames[name] = ResourceStrings.Lookup(46162);
            if (!objectsByValue.TryGetValue(name, out var e)) return null;
            // resolvingNames holds the objects whose tags are still being resolved. Meeting one of
            // them again means the tags form a cycle, such as A tagging B and B tagging A.
            if (!resolvingNames.Add(name))
            {
                errors.Add(ResourceStrings.Lookup(46150) + name);
                return null;
            }

            string[] childNames = e.Tags.Select(ResolveName).ToArray();
            resolvingNames.Remove(name);
            // The object fails when it has no tags, when its first tag has no kind, or when any
            // tag's kind differs from the first.
            if (childNames.Length == 0 || childNames[0] is null || childNames.Any(c => c != childNames[0]))
            {
                errors.Add(ResourceStrings.Lookup(46192) + name + ResourceStrings.Lookup(46187));
                return null;
            }

            // Table and Batch objects may only group names that resolve to the measurement kind.
            if (e.Kind is SemanticObjectKind.Table or SemanticObjectKind.Batch && childNames[0] != ResourceStrings.Lookup(46162))
            {
                errors.Add($"{e.Kind}" + ResourceStrings.Lookup(46080));
                return null;
            }

            return resolvedNames[name] = childNames[0];
        }

        return errors;
    }

    /// <summary>
    /// Runs the full validation, so its cost matches CollectErrors.
    /// </summary>
    public static bool IsValid(NutritionLine line) => CollectErrors(line).Count == 0;
    /// <summary>
    /// Keys are one-based: Id 0 gives the prefix followed by "1".
    /// </summary>
    public static string FormatSpanKey(IngredientSpan span) => $"{ResourceStrings.Lookup(14038)}{span.Id + 1}";
    /// <summary>
    /// Each modifier kind allows only a fixed set of subtypes. Any other kind, or a null Modifier,
    /// gives false.
    /// </summary>
    private static bool IsValidModifierSubtype(IngredientSpan span) => span.Modifier switch
    {
        ModifierKind.AmountConstraint => span.ModifierSubtype is ModifierSubtype.AmountConstraintKind or ModifierSubtype.MinimumAmount or ModifierSubtype.MaximumAmount,
        ModifierKind.UnitQualifier => span.ModifierSubtype is ModifierSubtype.SizeQualifierKind or ModifierSubtype.UnitQualifierKind,
        ModifierKind.ItemSize => span.ModifierSubtype == ModifierSubtype.CountableItemSize,
        _ => false
    };

    /// <summary>
    /// The target span's label must match what the modifier kind acts on, and a null target (an
    /// endpoint that is not a span) gives false.
    /// </summary>
    private static bool ModifierTargetMatches(IngredientSpan modifier, IngredientSpan? target) => modifier.Modifier switch
    {
        ModifierKind.Quantity or ModifierKind.AmountConstraint => target?.Label == SpanLabel.Quantity,
        ModifierKind.Unit or ModifierKind.UnitQualifier => target?.Label == SpanLabel.Unit,
        ModifierKind.Ingredient or ModifierKind.ItemSize or ModifierKind.FoodQualifier => target?.Label == SpanLabel.Ingredient,
        _ => false
    };
}
