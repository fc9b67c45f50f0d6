/*
 * Four rewrite passes over a NutritionLine, each returning the line paired with a flag that is
 * true only when it built a changed copy, and otherwise the unchanged input with false. Each pass
 * indexes the line's spans by RecipeValidator.FormatSpanKey, resolves each measurement's Quantity
 * and Unit keys to spans, tests their layout in the UTF-8 bytes of the text, and acts only on one
 * qualifying match. Span Start and End are byte offsets, so every regex group index (a char index)
 * is converted with Encoding.UTF8.GetByteCount on the preceding text. Changes are made with record
 * `with` copies, never in place.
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
    /// Merges two measurements into one. For an owner with quantity and unit spans, a partner whose
    /// unit span fits one of four layouts is folded in: the partner is dropped, its relations move
    /// to the owner, and an AppliesTo relation is added from the owner.
    /// </summary>
    private static (NutritionLine, bool) ResolveQuantityUnitPairs(NutritionLine line)
    {
        RelationProcessor processor = new RelationProcessor();
        processor.Graph = line;
        // Only lines of the default Kind with exactly two measurements qualify.
        if (processor.Graph.Kind != default || processor.Graph.Equipment.Count != 2)
        {
            return (processor.Graph, false);
        }

        // ToDictionary throws ArgumentException if two spans format to the same key.
        Dictionary<string, IngredientSpan> spansByKey = processor.Graph.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey);
        // Sorted by start, then end, so element 0 starts earliest and element ^1 starts latest.
        // The trailingUnit test indexes both ends.
        IngredientSpan[] ingredientSpans = processor.Graph.Ingredients
            .Where(Selectors.Instance.IsIngredientSpan)
            .OrderBy(Selectors.Instance.GetStart)
            .ThenBy(Selectors.Instance.GetEnd)
            .ToArray();
        // An empty array would make the [0] and [^1] indexing below throw.
        if (ingredientSpans.Length == 0)
        {
            return (processor.Graph, false);
        }

        // Spans are sliced from this byte array, so span offsets must be UTF-8 byte positions, not
        // char indexes.
        processor.Bytes = Encoding.UTF8.GetBytes(processor.Graph.Text);
        Dictionary<string, RichRelation[]> relationsByName = processor.Graph.Equipment.ToDictionary(
            Selectors.Instance.GetText,
            processor.RelationsFor,
            StringComparer.Ordinal);

        // These three are set together on the first matching pair; if nothing matches they stay
        // null and the method returns unchanged.
        Measurement owner = null;
        processor.Target = null;
        string appliesToTarget = null;

        foreach (Measurement measurement in processor.Graph.Equipment)
        {
            RelationFilterState state = new RelationFilterState();
            state.Content = processor;
            state.Owner = measurement;

            // Measurements missing either key, or whose keys name no span, cannot anchor a pair.
            if (state.Owner.Quantity == null || state.Owner.Unit == null) continue;
            if (!spansByKey.TryGetValue(state.Owner.Quantity, out IngredientSpan quantitySpan)) continue;
            if (!spansByKey.TryGetValue(state.Owner.Unit, out IngredientSpan unitSpan)) continue;

            foreach (Measurement other in processor.Graph.Equipment.Where(state.IsOtherAnnotated))
            {
                AppliesToFilterState otherState = new AppliesToFilterState();
                otherState.Parent = state;
                otherState.Measurement = other;
                ContentFilterState check = new ContentFilterState();
                check.Context = otherState;

                if (!spansByKey.TryGetValue(other.Unit, out check.Span)) continue;
                // The partner's unit span must be of kind Count or Unknown.
                if (!(check.Span.Unit is UnitKind.Count or UnitKind.Unknown)) continue;

                HashSet<string> ownerTargets = relationsByName[state.Owner.Name]
                    .Where(state.IsAppliesToTarget)
                    .Select(Selectors.Instance.GetTargetName)
                    .ToHashSet(StringComparer.Ordinal);
                HashSet<string> otherTargets = relationsByName[other.Name]
                    .Where(otherState.IsAppliesToAnnotation)
                    .Select(Selectors.Instance.GetTargetLabel)
                    .ToHashSet(StringComparer.Ordinal);

                // True only when the owner's unit span has a Unit whose underlying enum value is 0
                // or 1.
                bool unitIsMeasured = unitSpan.Unit is { } unitKind && (int)unitKind is 0 or 1;

                // Requires the same quantity key on both, equal non-empty target sets, the partner
                // unit at or after the owner unit with only IsWhiteSpaceByte bytes between, and
                // some ingredient span passing AllBytesInRangeMatch. Example: owner unit ends at
                // 10, partner starts at 11, so byte 10 alone is tested.
                bool sharedTargets = other.Quantity == state.Owner.Quantity
                    && unitIsMeasured
                    && ownerTargets.Count > 0
                    && ownerTargets.SetEquals(otherTargets)
                    && unitSpan.End <= check.Span.Start
                    && processor.Bytes[unitSpan.End..check.Span.Start].All(Selectors.Instance.IsWhiteSpaceByte)
                    && ingredientSpans.Any(check.AllBytesInRangeMatch);

                bool singleTarget = ownerTargets.Count == 1 && ownerTargets.SetEquals(otherTargets);
                // GetValueOrDefault yields null when the single target name is not a span key,
                // which fails the two layouts below.
                IngredientSpan targetSpan = singleTarget ? spansByKey.GetValueOrDefault(ownerTargets.Single()) : null;

                // Partner has no quantity and the order is owner unit, partner unit, then target
                // span. Only blank bytes may separate the two units, and the text from the partner
                // to the target must match the looked-up mask.
                bool spannedByPair = other.Quantity == null
                    && singleTarget
                    && targetSpan != null
                    && unitIsMeasured
                    && unitSpan.End <= check.Span.Start
                    && check.Span.End <= targetSpan.Start
                    && processor.Bytes[unitSpan.End..check.Span.Start].All(Selectors.Instance.IsBlankByte)
                    && processor.MatchesMaskedText(check.Span.End, targetSpan.Start, ResourceStrings.Lookup(53522));

                // Order here is owner unit, target span, then partner unit. One pattern is tested
                // on the text between target and partner, another on everything from the partner's
                // end to the end of the line.
                bool wrappedByTarget = other.Quantity == null
                    && singleTarget
                    && targetSpan != null
                    && unitIsMeasured
                    && unitSpan.End <= targetSpan.Start
                    && targetSpan.End <= check.Span.Start
                    && Regex.IsMatch(Encoding.UTF8.GetString(processor.Bytes[targetSpan.End..check.Span.Start]), ResourceStrings.Lookup(53272))
                    && Regex.IsMatch(Encoding.UTF8.GetString(processor.Bytes[check.Span.End..]), ResourceStrings.Lookup(53306));

                // The owner has no relations at all and the partner has exactly one target. The
                // owner's unit sits before the first sorted ingredient span with only whitespace
                // bytes between, and the partner starts at or after the end of the last sorted
                // span.
                bool trailingUnit = other.Quantity == null
                    && relationsByName[state.Owner.Name].Length == 0
                    && otherTargets.Count == 1
                    && unitSpan.End <= ingredientSpans[0].Start
                    && processor.Bytes[unitSpan.End..ingredientSpans[0].Start].All(Selectors.Instance.IsWhitespaceCharByte)
                    && check.Span.Start >= ingredientSpans[^1].End
                    && processor.MatchesMaskedText(ingredientSpans[^1].End, check.Span.Start, ResourceStrings.Lookup(53297));

                // The first partner meeting any layout wins; the break here and the check after
                // the inner loop stop both loops.
                if (sharedTargets || spannedByPair || wrappedByTarget || trailingUnit)
                {
                    owner = state.Owner;
                    processor.Target = other;
                    // With sharedTargets the AppliesTo target comes from the owner's relations,
                    // otherwise from the partner's. First throws InvalidOperationException if none
                    // satisfies IsAppliesToSubject.
                    check.Annotation = sharedTargets ? state.Owner : other;
                    appliesToTarget = relationsByName[check.Annotation.Name].First(check.IsAppliesToSubject).Target;
                    break;
                }
            }

            if (owner != null) break;
        }

        // The merge is abandoned if any allergen or relation is reported by ContainsTarget or
        // IsTargetRelation for the partner.
        if (owner == null
            || processor.Target == null
            || appliesToTarget == null
            || processor.Graph.Allergens.Any(processor.ContainsTarget)
            || processor.Graph.Labels.Any(processor.IsTargetRelation))
        {
            return (processor.Graph, false);
        }

        processor.Excluded = new HashSet<string>(StringComparer.Ordinal);
        // The partner's unit span is removed only when no other measurement is reported by
        // IsOtherSameLabel.
        if (processor.Target.Unit != null && !processor.Graph.Equipment.Any(processor.IsOtherSameLabel))
        {
            processor.Excluded.Add(processor.Target.Unit);
        }

        List<RichRelation> relations = new List<RichRelation>();
        // Deduplicates by (source, target, kind), so redirected copies cannot duplicate an
        // existing relation.
        HashSet<(string, string, RichRelationKind)> seen = new HashSet<(string, string, RichRelationKind)>();
        foreach (RichRelation relation in processor.Graph.Labels)
        {
            // Relations pointing at the partner are dropped outright.
            if (relation.Target == processor.Target.Name) continue;

            // Relations from the partner are re-sourced to the owner. Example: partner→X becomes
            // owner→X, and it is dropped if X is the owner itself.
            string source = relation.Source == processor.Target.Name ? owner.Name : relation.Source;
            if (source != relation.Target && seen.Add((source, relation.Target, relation.Kind)))
            {
                RichRelation copy = relation with { Source = source };
                relations.Add(copy);
            }
        }

        // Added with weight 1f unless an identical AppliesTo already exists.
        if (seen.Add((owner.Name, appliesToTarget, RichRelationKind.AppliesTo)))
        {
            relations.Add(new RichRelation(owner.Name, appliesToTarget, RichRelationKind.AppliesTo, 1f));
        }

        // The result drops excluded spans and the partner measurement, and NeitherExcluded filters
        // the relations.
        NutritionLine result = processor.Graph with
        {
            Ingredients = processor.Graph.Ingredients.Where(processor.IsNotExcluded).ToArray(),
            Equipment = processor.Graph.Equipment.Where(processor.IsNotTarget).ToArray(),
            Labels = relations.Where(processor.NeitherExcluded).ToArray()
        };
        return (result, true);
    }

    /// <summary>
    /// Splits one quantity span into an amount span and a new Count unit span. This happens when
    /// the line has a single ingredient token and exactly one measurement fits the fixed unit-word
    /// set and the quantity pattern.
    /// </summary>
    private static (NutritionLine, bool) InsertParsedUnitSpan(NutritionLine line)
    {
        ReplacementContext context = new ReplacementContext();
        if (line.Kind != default)
        {
            return (line, false);
        }

        Dictionary<string, IngredientSpan> spansByKey = line.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey);
        context.AllowedTargets = line.Ingredients
            .Where(Selectors.Instance.IsIngredientToken)
            .Select(RecipeValidator.FormatSpanKey)
            .ToHashSet(StringComparer.Ordinal);
        // Zero or several ingredient tokens leave the line unchanged; exactly one also keeps the
        // Max call below from seeing an empty sequence.
        if (context.AllowedTargets.Count != 1)
        {
            return (line, false);
        }

        // Matching ignores case.
        HashSet<string> unitWords = new HashSet<string>(
            new[]
            {
                ResourceStrings.Lookup(60907),
                ResourceStrings.Lookup(60830),
                ResourceStrings.Lookup(60824),
                ResourceStrings.Lookup(60821),
                ResourceStrings.Lookup(60815),
                ResourceStrings.Lookup(60809),
                ResourceStrings.Lookup(60803),
                ResourceStrings.Lookup(60832)
            },
            StringComparer.OrdinalIgnoreCase);
        Regex quantityRegex = new Regex(ResourceStrings.Lookup(60418), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        List<(Measurement, IngredientSpan, Match)> candidates = new List<(Measurement, IngredientSpan, Match)>();

        foreach (Measurement measurement in line.Equipment)
        {
            AppliesToFilter filter = new AppliesToFilter();
            filter.Context = context;
            filter.TargetItem = measurement;

            if (filter.TargetItem.Quantity == null || filter.TargetItem.Unit == null) continue;
            if (!spansByKey.TryGetValue(filter.TargetItem.Quantity, out IngredientSpan quantitySpan)) continue;
            if (!spansByKey.TryGetValue(filter.TargetItem.Unit, out IngredientSpan unitSpan)) continue;
            // The unit text is trimmed and then TrimEnd('s') removes every trailing 's', not just
            // one, before the set lookup.
            if (unitSpan.Unit != UnitKind.Count || !unitWords.Contains(unitSpan.Text.Trim().TrimEnd('s'))) continue;

            HashSet<string> targets = line.Labels
                .Where(filter.MatchesAppliesTo)
                .Select(Selectors.Instance.GetRelationTarget)
                .ToHashSet(StringComparer.Ordinal);
            Match match = quantityRegex.Match(quantitySpan.Text);
            // The AppliesTo targets must equal the single allowed key, and the amount group must
            // parse with the default Kind.
            if (targets.SetEquals(filter.Context.AllowedTargets)
                && match.Success
                && AmountParser.ParseIngredientQuantity(match.Groups[ResourceStrings.Lookup(60237)].Value).Kind == default)
            {
                candidates.Add((filter.TargetItem, quantitySpan, match));
            }
        }

        // No candidate, or more than one, leaves the line unchanged.
        if (candidates.Count != 1)
        {
            return (line, false);
        }

        context.ReplacementSource = candidates[0];
        string quantityText = context.ReplacementSource.Item2.Text;
        context.ReplacementText = context.ReplacementSource.Item3.Groups[ResourceStrings.Lookup(60237)].Value;
        string unitText = context.ReplacementSource.Item3.Groups[ResourceStrings.Lookup(60226)].Value;
        // Group Index counts chars within the quantity text, so the prefix is re-encoded to get a
        // byte offset. Example: span Start 20 and a two-char ASCII prefix gives 22; one two-byte
        // char also gives 22.
        context.ReplacementStart = context.ReplacementSource.Item2.Start
            + Encoding.UTF8.GetByteCount(quantityText.Substring(0, context.ReplacementSource.Item3.Groups[ResourceStrings.Lookup(60237)].Index));
        context.ReplacementEnd = context.ReplacementStart + Encoding.UTF8.GetByteCount(context.ReplacementText);
        int unitStart = context.ReplacementSource.Item2.Start
            + Encoding.UTF8.GetByteCount(quantityText.Substring(0, context.ReplacementSource.Item3.Groups[ResourceStrings.Lookup(60226)].Index));
        int unitEnd = unitStart + Encoding.UTF8.GetByteCount(unitText);
        // The new span takes an ordinal one above the current maximum, so it cannot collide with
        // an existing one.
        context.ReplacementItem = new IngredientSpan(
            line.Ingredients.Max(Selectors.Instance.GetSpanOrdinal) + 1,
            SpanLabel.Unit,
            unitText,
            unitStart,
            unitEnd,
            1f,
            UnitKind.Count,
            null,
            null);

        // The context carries the replacement range, text and source measurement for ReplaceSpan
        // and ReplaceItem. The appended span is resorted by start, end and slot.
        NutritionLine result = line with
        {
            Ingredients = line.Ingredients
            .Select(context.ReplaceSpan)
            .Append(context.ReplacementItem)
            .OrderBy(Selectors.Instance.GetSpanStart)
            .ThenBy(Selectors.Instance.GetSpanEnd)
            .ThenBy(Selectors.Instance.GetSpanSlot)
            .ToArray(),
            Equipment = line.Equipment.Select(context.ReplaceItem).ToArray()
        };
        return (result, true);
    }

    /// <summary>
    /// Narrows quantity spans that parse as Unresolved to the amount group of one of two patterns,
    /// keeping the narrowed span only when that amount parses as an exact positive value.
    /// </summary>
    private static (NutritionLine, bool) ResolveUnresolvedQuantities(NutritionLine line)
    {
        SpanLookup2 lookup = new SpanLookup2();
        Dictionary<string, IngredientSpan> spansByKey = line.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey);
        lookup.SpanByKey = new Dictionary<int, IngredientSpan>();

        foreach (Measurement measurement in line.Equipment)
        {
            if (measurement.Quantity == null || measurement.Unit == null) continue;
            if (!spansByKey.TryGetValue(measurement.Quantity, out IngredientSpan quantitySpan)) continue;
            if (!spansByKey.TryGetValue(measurement.Unit, out IngredientSpan unitSpan)) continue;
            // Only quantities that end before their unit starts are considered.
            if (quantitySpan.End > unitSpan.Start) continue;
            if (AmountParser.ParseIngredientQuantity(quantitySpan.Text).Kind != QuantityKind.Unresolved) continue;

            Match match = Regex.Match(quantitySpan.Text, ResourceStrings.Lookup(60313), RegexOptions.CultureInvariant);
            if (!match.Success)
            {
                // The second pattern is tried only when the first fails.
                match = Regex.Match(quantitySpan.Text, ResourceStrings.Lookup(59914), RegexOptions.CultureInvariant);
            }

            if (!match.Success) continue;

            string amountText = match.Groups[ResourceStrings.Lookup(60151)].Value;
            QuantityValue amount = AmountParser.ParseIngredientQuantity(amountText);
            // Zero or negative amounts, or a non-Exact parse, are skipped.
            if (amount.Kind != QuantityKind.Exact || amount.Amount is not > 0m) continue;

            int start = quantitySpan.Start + Encoding.UTF8.GetByteCount(quantitySpan.Text.Substring(0, match.Groups[ResourceStrings.Lookup(60151)].Index));
            IngredientSpan resolved = quantitySpan with
            {
                Text = amountText,
                Start = start,
                End = start + Encoding.UTF8.GetByteCount(amountText)
            };
            // Keyed by span Id; a later measurement with the same quantity span overwrites an
            // earlier result.
            lookup.SpanByKey[quantitySpan.Id] = resolved;
        }

        if (lookup.SpanByKey.Count == 0)
        {
            return (line, false);
        }

        // FindSpanOrDefault swaps in narrowed spans by Id and keeps the rest.
        NutritionLine result = line with { Ingredients = line.Ingredients.Select(lookup.FindSpanOrDefault).ToArray() };
        return (result, true);
    }

    /// <summary>
    /// Finds a mass unit written between a quantity and a unit whose normalised text is one of two
    /// looked-up names. It relocates that unit span onto the captured text as StandardMass when
    /// there is exactly one such candidate.
    /// </summary>
    private static (NutritionLine, bool) ExtractMassUnitSpan(NutritionLine line)
    {
        SpanMatcher matcher = new SpanMatcher();
        Dictionary<string, IngredientSpan> spansByKey = line.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey);
        byte[] bytes = Encoding.UTF8.GetBytes(line.Text);
        List<(IngredientSpan, int, int, string)> candidates = new List<(IngredientSpan, int, int, string)>();

        foreach (Measurement measurement in line.Equipment)
        {
            // Created per measurement because OverlapsRange reads this instance's range fields.
            MeasurementSpan range = new MeasurementSpan();
            if (measurement.Quantity == null || measurement.Unit == null) continue;
            if (!spansByKey.TryGetValue(measurement.Quantity, out range.quantity)) continue;
            if (!spansByKey.TryGetValue(measurement.Unit, out range.unit)) continue;
            if (range.quantity.End > range.unit.Start) continue;

            // The unit text is lowercased and one pattern's matches are deleted before comparing
            // to the two names.
            string unitName = Regex.Replace(range.unit.Text.ToLowerInvariant(), ResourceStrings.Lookup(59886), "");
            if (unitName != ResourceStrings.Lookup(58909) && unitName != ResourceStrings.Lookup(5211)) continue;

            string between = Encoding.UTF8.GetString(bytes[range.quantity.End..range.unit.Start]);
            Match match = Regex.Match(between, ResourceStrings.Lookup(4973), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success) continue;

            string massText = match.Groups[ResourceStrings.Lookup(5081)].Value;
            // Converts the group's char index within the gap into a byte offset from the
            // quantity's end.
            range.RangeStart = range.quantity.End + Encoding.UTF8.GetByteCount(between.Substring(0, match.Groups[ResourceStrings.Lookup(5081)].Index));
            range.EndIndex = range.RangeStart + Encoding.UTF8.GetByteCount(massText);
            // A capture overlapping any existing span is rejected so spans cannot collide.
            if (!line.Ingredients.Any(range.OverlapsRange))
            {
                candidates.Add((range.unit, range.RangeStart, range.EndIndex, massText));
            }
        }

        if (candidates.Count != 1)
        {
            return (line, false);
        }

        (IngredientSpan unitSpan, int massStart, int massEnd, string massUnitText) = candidates[0];
        // The copy keeps every other property of the unit span, including its Id, and only moves
        // and retypes it.
        IngredientSpan massSpan = unitSpan with
        {
            Text = massUnitText,
            Start = massStart,
            End = massEnd,
            Unit = UnitKind.StandardMass
        };
        matcher.TargetSpan = massSpan;

        NutritionLine result = line with { Ingredients = line.Ingredients.Select(matcher.ReplaceSpanIfMatch).ToArray() };
        return (result, true);
    }
}
