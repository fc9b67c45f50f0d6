using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Paprika.Shared.Nutrition;

namespace Recipes;

public static partial class IngredientLinker
{
    private static (NutritionLine, bool) ExtractImpliedCount(NutritionLine line)
    {
        Dictionary<string, IngredientSpan> spansByKey = line.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey);
        // ExcludedIds is built here but not read in this method.
        var state = new { TextBytes = Encoding.UTF8.GetBytes(line.Text), ExcludedIds = line.Allergens.SelectMany(i => i.Tags).ToHashSet(StringComparer.Ordinal) };
        var unitSpans = line.Ingredients.Where(i => i.Label == SpanLabel.Unit).ToArray();
        foreach (var measurement in line.Equipment)
        {
            var context = (unit: default(IngredientSpan), precedingUnit: default(IngredientSpan), ingredients: default(IngredientSpan[]), fallbackSpan: default(IngredientSpan), excludedName: default(string));
            if (measurement.Unit != null && spansByKey.TryGetValue(measurement.Unit, out context.unit)
                && context.unit.Text.Trim().Equals(ResourceStrings.Lookup(5117), StringComparison.OrdinalIgnoreCase))
            {
                IngredientSpan[] candidates;
                candidates = unitSpans.Where(i => i.Unit == UnitKind.Count).ToArray();

                if (candidates.Length == 1)
                {
                    context.precedingUnit = candidates[0];
                    context.ingredients = unitSpans.Where(i => i.Unit != UnitKind.Count).ToArray();
                    // Merging needs exactly one unit without the flag, and a Modifies relation
                    // from this measurement to the flagged unit.
                    if (context.ingredients.Length == 1 && line.Labels.Any(i => i.Kind == RichRelationKind.Modifies && i.Source == measurement.Name && i.Target == RecipeValidator.FormatSpanKey(context.precedingUnit)))
                    {
                        var extendedUnit = context.unit with
                        {

                            // The unit span is widened up to the flagged span's end, which assumes the
                            // flagged span lies after the unit.
                            Text = Encoding.UTF8.GetString(state.TextBytes.AsSpan(context.unit.Start..context.precedingUnit.End)),
                            End = context.precedingUnit.End,
                            Unit = UnitKind.Count
                        };
                        context.fallbackSpan = extendedUnit;
                        context.excludedName = RecipeValidator.FormatSpanKey(context.precedingUnit);
                        var result = line with
                        {
                            // The flagged span is dropped and the widened unit replaces the original
                            // by id. The relation to the dropped span is removed too, so no label
                            // points at a missing key.
                            Ingredients = line.Ingredients.Where(i => i.Id != context.precedingUnit.Id).Select(
                            j => (j.Id == context.unit.Id)
                                ? context.fallbackSpan
                                : j).ToArray(),
                            Labels = line.Labels.Where(i => !(i.Source == measurement.Name && i.Target == context.excludedName)).ToArray()
                        };
                        return (result, true);
                    }
                }
            }
        }

        return (line, false);
    }

    private static (NutritionLine, bool) ExtractTrailingUnit(NutritionLine line)
    {
        Dictionary<string, IngredientSpan> spansByKey = line.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey);
        var textBytes = Encoding.UTF8.GetBytes(line.Text);
        foreach (var measurement in line.Equipment)
        {
            var context = (unit: default(IngredientSpan), quantity: default(IngredientSpan), rangeStart: default(int), rangeEnd: default(int), substituteQuantity: default(IngredientSpan), substituteUnit: default(IngredientSpan));

            if (measurement.Quantity == null || measurement.Unit == null || !spansByKey.TryGetValue(measurement.Quantity, out context.quantity)
                || !spansByKey.TryGetValue(measurement.Unit, out context.unit)
                || !new[] { ResourceStrings.Lookup(4670), ResourceStrings.Lookup(4660) }.Contains(context.quantity.Text.Trim().ToLowerInvariant())
                || !new[] { ResourceStrings.Lookup(4652), ResourceStrings.Lookup(4644), ResourceStrings.Lookup(10128), ResourceStrings.Lookup(9803), ResourceStrings.Lookup(9794), ResourceStrings.Lookup(9848) }.Contains(context.unit.Text.Trim().ToLowerInvariant())
                || context.quantity.End > context.unit.Start || Encoding.UTF8.GetString(textBytes.AsSpan(context.quantity.End..context.unit.Start)).Trim().Length != 0)
            {
                continue;
            }

            var trailingText = Encoding.UTF8.GetString(textBytes.AsSpan(context.unit.End..));
            var match = Regex.Match(trailingText, ResourceStrings.Lookup(9841), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success)
            {
                continue;
            }

            var unitText = match.Groups[ResourceStrings.Lookup(9585)].Value;
            // Span Start/End are UTF-8 byte offsets, while the regex match index is a char index
            // into the decoded tail, so the prefix before the group is re-encoded to get its byte
            // length; adding the char index directly would misplace the span after any multi-byte
            // character.
            context.rangeStart = context.unit.End + Encoding.UTF8.GetByteCount(trailingText[..match.Groups[ResourceStrings.Lookup(9585)].Index]);
            context.rangeEnd = context.rangeStart + Encoding.UTF8.GetByteCount(unitText);

            // If a span already covers exactly the unit word found after the unit, the measurement
            // is left as it is.
            if (line.Ingredients.Any(j => j.Start == context.rangeStart && j.End == context.rangeEnd))
            {
                continue;
            }

            var quantityText = Encoding.UTF8.GetString(textBytes.AsSpan(context.quantity.Start..context.unit.End));
            // Proceeds only when quantity plus unit together do not parse to a quantity kind,
            // meaning the unit text is really part of the amount.
            if (AmountParser.ParseIngredientQuantity(quantityText).Kind != default)
            {
                continue;
            }

            var unitWord = unitText.Trim().ToLowerInvariant();
            // Words in MassUnits become weight; any other matched word is treated as volume.
            var unitKind = MassUnits.Contains(unitWord) ? UnitKind.Weight : UnitKind.Volume;

            // The quantity span grows to swallow the old unit text, and the unit span moves onto
            // the word found after it. Both keep their ids, so existing relations stay valid.
            context.substituteQuantity = context.quantity with
            {
                Text = quantityText,
                End = context.unit.End
            };

            context.substituteUnit = context.unit with
            {
                Text = unitText,
                Start = context.rangeStart,
                End = context.rangeEnd,
                Unit = unitKind
            };

            var result = line with { Ingredients = line.Ingredients.Select(j => j.Id == context.unit.Id ? context.substituteUnit : (j.Id == context.quantity.Id ? context.substituteQuantity : j)).ToArray() };
            return (result, true);
        }

        return (line, false);
    }

    private static (NutritionLine, bool) SplitEmbeddedUnits(NutritionLine line)
    {
        _ = line.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey);
        Dictionary<string, IngredientSpan> spansByKey = line.Ingredients.Where(i => i.Label == SpanLabel.Unit).ToDictionary(RecipeValidator.FormatSpanKey);
        Dictionary<string, string[]> targetsByName = line.Equipment.ToDictionary(i => i.Name, i => Enumerable.ToArray(from j in line.Labels
                                                                                                     where j.Kind == RichRelationKind.Modifies && j.Target == i.Name
                                                                                                     select j.Source), StringComparer.Ordinal);
        // New spans get ids above the current maximum, so uz stays unique; an empty list starts at
        // 0.
        var nextIndex = line.Ingredients.Count == 0 ? 0 : line.Ingredients.Max(i => i.Id) + 1;
        var textBytes = Encoding.UTF8.GetBytes(line.Text);
        var spans = line.Ingredients.ToList();
        var measurements = new List<Measurement>();
        var changed = false;
        foreach (var measurement in line.Equipment)
        {
            string[] targets = targetsByName[measurement.Name];
            // Only measurements that have a quantity, no unit, and exactly one Modifies target are
            // candidates; all others are copied through unchanged.
            if (measurement.Quantity == null || measurement.Unit != null || targets.Length != 1)
            {
                measurements.Add(measurement);
                continue;
            }

            // Indexing throws if the single target is not a unit span, because spansByKey holds
            // unit spans only.
            var reference = spansByKey[targets[0]];

            // The search for a unit word stops at the next quantity span after the referenced
            // span, or at the end of the text, so a word belonging to a later quantity is not
            // taken.
            var searchEnd = Enumerable.Min(Enumerable.DefaultIfEmpty(from x in line.Ingredients
                                                                     where x.Label == SpanLabel.Quantity && x.Start >= reference.End
                                                                     select x.Start, textBytes.Length));
            var tail = Encoding.UTF8.GetString(textBytes.AsSpan(reference.End..searchEnd));
            var match = Regex.Match(tail, ResourceStrings.Lookup(9699), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success || !knownUnitWords.Contains(match.Groups[ResourceStrings.Lookup(15180)].Value))
            {
                measurements.Add(measurement);
                continue;
            }

            var word = match.Groups[ResourceStrings.Lookup(15180)].Value;
            // The char index of the group in tail is turned into a byte offset from reference.End,
            // because spans are addressed in UTF-8 bytes.
            var wordStart = reference.End + Encoding.UTF8.GetByteCount(tail[..match.Groups[ResourceStrings.Lookup(15180)].Index]);
            var wordEnd = wordStart + Encoding.UTF8.GetByteCount(word);
            var unitSpan = new IngredientSpan(nextIndex++, SpanLabel.Unit, word, wordStart, wordEnd, 1f, UnitKind.Count, null, null);
            spans.Add(unitSpan);
            var updated = measurement with { Unit = RecipeValidator.FormatSpanKey(unitSpan) };
            measurements.Add(updated);
            changed = true;
        }

        if (!changed)
        {
            return (line, false);
        }

        var result = line with
        {
            // Spans are re-sorted by position, then by id, because the new span was appended at the
            // end of the list.
            Ingredients = spans.OrderBy(i => i.Start).ThenBy(i => i.End).ThenBy(i => i.Id).ToArray(),
            Equipment = measurements
        };
        return (result, true);
    }

    private static (NutritionLine, bool) DetectBareQuantities(NutritionLine line)
    {
        if (line.Kind != default)
        {
            return (line, false);
        }

        IngredientSpan[] unitSpans = (from i in line.Ingredients
                                      where i.Label == SpanLabel.Unit
                                      orderby i.Start, i.End, i.Id
                                      select i).ToArray();
        // Fewer than two unit spans leaves nothing to tag, because the loop below skips the first
        // unit.
        if (unitSpans.Length < 2)
        {
            return (line, false);
        }

        var knownTerms = unitSpans.Select(RecipeValidator.FormatSpanKey).ToHashSet(StringComparer.Ordinal);
        var stopTerms = line.Equipment.Select(i => i.Name).ToHashSet(StringComparer.Ordinal);
        var synonymMap = line.Allergens.ToDictionary(i => i.Value, StringComparer.Ordinal);
        // Units already targeted by a relation from a measurement are treated as claimed. A
        // relation that points at an allergen entry claims every known unit listed in that entry.
        var claimedUnits = line.Labels.Where(IsStopRelation).SelectMany(ExpandRelation).ToHashSet(StringComparer.Ordinal);

        HashSet<string> usedNames = line.Ingredients.Select(RecipeValidator.FormatSpanKey).Concat(line.Equipment.Select(i => i.Name)).Concat(line.Allergens.Select(i => i.Value)).ToHashSet(StringComparer.Ordinal);
        var textBytes = Encoding.UTF8.GetBytes(line.Text);
        var spans = line.Ingredients.ToList();
        var measurements = line.Equipment.ToList();
        var relations = line.Labels.ToList();
        var nextIndex = line.Ingredients.Count == 0 ? 0 : line.Ingredients.Max(i => i.Id) + 1;
        var pattern = new Regex(ResourceStrings.Lookup(15273), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        var changed = false;
        // Starts at 1, so the first unit in text order is never given a new quantity.
        for (var index = 1; index < unitSpans.Length; index++)
        {
            var reference = unitSpans[index];
            var referenceKey = RecipeValidator.FormatSpanKey(reference);
            if (claimedUnits.Contains(referenceKey))
            {
                continue;
            }

            var minStart = Enumerable.Max(Enumerable.DefaultIfEmpty(from i in spans
                                                                    where i.End <= reference.Start && (i.Label == SpanLabel.Unit || i.Label == SpanLabel.Ingredient)
                                                                    select i.End, 0));
            // The window runs from the end of the nearest unit or ingredient span before this
            // unit, or from 0 if there is none, up to the unit's start. It is a copy, so blanking
            // modifiers below leaves textBytes intact.
            var window = textBytes[minStart..reference.Start];
            foreach (var modifier in spans.Where(i => i.Label == SpanLabel.Modifier && i.Start >= minStart && i.End <= reference.Start))
            {
                // Modifier bytes are overwritten with spaces rather than removed, so the window
                // keeps its length and match indexes still map onto the original byte offsets.
                Array.Fill(window, (byte)' ', modifier.Start - minStart, modifier.End - modifier.Start);
            }

            var windowText = Encoding.UTF8.GetString(window);
            var match = pattern.Match(windowText);
            // Only a match starting at the very beginning of the window is used, so the quantity
            // must directly follow the previous unit or ingredient.
            if (!match.Success || match.Index != 0)
            {
                continue;
            }

            var quantityText = match.Groups[ResourceStrings.Lookup(12349)].Value;
            var amount = AmountParser.ParseIngredientQuantity(quantityText);
            var values = Enumerable.ToArray(from i in new decimal?[] { amount.Amount, amount.Minimum, amount.Maximum }
                                            where i != null
                                            select i!.Value);
            // Rejects quantities that parse to no value, and any range whose smallest bound is
            // zero or negative; for example, a parsed range of 0 to 2 is skipped.
            if (values.Length == 0 || Enumerable.Min(values) <= 0.0m)
            {
                continue;
            }

            // Same conversion as elsewhere: the group index counts chars of windowText, but spans
            // store byte offsets, so it is measured in UTF-8 bytes from minStart.
            var rangeStart = minStart + Encoding.UTF8.GetByteCount(windowText[..match.Groups[ResourceStrings.Lookup(12349)].Index]);
            var rangeEnd = rangeStart + Encoding.UTF8.GetByteCount(quantityText);
            if (spans.Any(j => j.Start == rangeStart && j.End == rangeEnd))
            {
                continue;
            }

            IngredientSpan quantitySpan = new IngredientSpan(nextIndex++, SpanLabel.Quantity, quantityText, rangeStart, rangeEnd, 1f, null, null, null);
            // usedNames covers span keys, measurement names and allergen values, so the generated
            // name cannot collide with any of them; MakeUniqueName tries suffixes 1, 2, ... until
            // one is free.
            var name = MakeUniqueName(ResourceStrings.Lookup(12338));
            spans.Add(quantitySpan);
            measurements.Add(new Measurement(name, RecipeValidator.FormatSpanKey(quantitySpan), null));
            relations.Add(new RichRelation(name, referenceKey, RichRelationKind.AppliesTo, 1f));
            // Marks the unit as claimed so that no later pass pairs a second quantity with it.
            claimedUnits.Add(referenceKey);

            changed = true;
        }

        if (!changed)
        {
            return (line, false);
        }

        var result = line with
        {
            Ingredients = spans.OrderBy(i => i.Start).ThenBy(i => i.End).ThenBy(i => i.Id).ToArray(),
            Equipment = measurements,
            Labels = relations
        };
        return (result, true);

        bool IsStopRelation(RichRelation relation)
            => stopTerms.Contains(relation.Source) && (knownTerms.Contains(relation.Target) || synonymMap.ContainsKey(relation.Target));

        IEnumerable<string> ExpandRelation(RichRelation relation)
            => synonymMap.TryGetValue(relation.Target, out var semantic)
                ? semantic.Tags.Where(knownTerms.Contains)
                : new[] { relation.Target };

        string MakeUniqueName(string prefix)
        {
            for (var suffix = 1; ; suffix++)
            {
                var candidate = prefix + suffix;
                if (usedNames.Add(candidate))
                {
                    return candidate;
                }
            }
        }
    }
}
