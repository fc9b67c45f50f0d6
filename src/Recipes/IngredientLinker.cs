/*
 * Rewrites parsed ingredient lines by relabelling, splitting and merging their spans, measurements
 * and relations. Each pass takes a NutritionLine and returns it with a flag that is true only when
 * a new line was built. New lines are made with record `with` copies, so the input line is never
 * mutated. Span Start and End are UTF-8 byte offsets into the line text, which is why positions
 * are computed with Encoding.UTF8 byte counts and byte slices rather than character indexes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Recipes
{
    public static partial class IngredientLinker
    {
        const string NumberPattern = @"(?:\d+(?:\.\d+)?(?:\s*[¼½¾⅓⅔⅛⅜⅝⅞])?|(?:\d+|[Il])\s*/\s*\d+|[¼½¾⅓⅔⅛⅜⅝⅞]|one|two|three|four|five|six|seven|eight|nine|ten)";

        const string UnitPattern = @"(?:milligrams?|mg|kilograms?|kg|grams?|g|ounces?|oz|pounds?|lbs?|millilit(?:er|re)s?|ml|lit(?:er|re)s?|l|decilit(?:er|re)s?|dl|teaspoons?|tsp|tablespoons?|tbsp|fluid\s+ounces?|fl\s*oz|cups?|pints?|pt|quarts?|qt|gallons?|gal)";

        /// <summary>
        /// Returns a copy of bytes in [start, end), or an empty array when start is past end, so
        /// callers can slice between two spans without checking their order first. Equal bounds
        /// also give an empty array.
        /// </summary>
        static byte[] SliceBytes(byte[] bytes, int start, int end)
        {
            if (start > end)
                return Array.Empty<byte>();

            return bytes[start..end];
        }

        /// <summary>
        /// Sets each Unit span's kind from its text, checking mass words, then volume words, then
        /// count words. A span that matches none keeps its kind. For example, "two cups." is
        /// trimmed to "two cups", the leading count word is stripped to leave "cups", and the span
        /// becomes StandardVolume if VolumeUnits holds "cups".
        /// </summary>
        static (NutritionLine Detail, bool Modified) ConvertToStandardUnits(NutritionLine line)
        {
            // Keyed by span Id, so the rebuilt list keeps the original span order and swaps only
            // the changed spans.
            var replacements = new Dictionary<int, IngredientSpan>();
            var countWords = new[]
            {
                ResourceStrings.Lookup(45824),
                ResourceStrings.Lookup(45882),
                ResourceStrings.Lookup(45871),
                ResourceStrings.Lookup(45864),
                ResourceStrings.Lookup(45861),
                ResourceStrings.Lookup(45856),
                ResourceStrings.Lookup(46047),
                ResourceStrings.Lookup(46043),
                ResourceStrings.Lookup(45876),
                ResourceStrings.Lookup(46026),
            };
            foreach (var span in line.Ingredients.Where(unitSpan => unitSpan.Label == Paprika.Shared.Nutrition.SpanLabel.Unit))
            {
                // The leading article or number word is removed only when a known unit word
                // follows it, so "a" alone or "one large" is left unchanged.
                var unitText = Regex
                      .Replace(span.Text.Trim().TrimEnd('.').ToLowerInvariant(), @"^(?:a|an|one|two|three|four|five|six|seven|eight|nine|ten)\s+(?=(?:milligrams?|mg|kilograms?|kg|grams?|g|ounces?|oz|pounds?|lbs?|millilit(?:er|re)s?|ml|lit(?:er|re)s?|l|decilit(?:er|re)s?|dl|teaspoons?|tsp|tablespoons?|tbsp|fluid\s+ounces?|fl\s*oz|cups?|pints?|pt|quarts?|qt|gallons?|gal)\b)", "");
                var unitKind = MassUnits.Contains(unitText) ? Paprika.Shared.Nutrition.UnitKind.StandardMass
                        : VolumeUnits.Contains(unitText) ? Paprika.Shared.Nutrition.UnitKind.StandardVolume
                        : knownUnitWords.Contains(unitText) || countWords.Contains(unitText) ? Paprika.Shared.Nutrition.UnitKind.Count
                        : (Paprika.Shared.Nutrition.UnitKind?)null;
                // An existing Container kind is kept when the text only classifies as Count, so a
                // container is not downgraded to a plain count.
                if (unitKind is not null && span.Unit != unitKind && !(unitKind == Paprika.Shared.Nutrition.UnitKind.Count && span.Unit == Paprika.Shared.Nutrition.UnitKind.Container))
                    replacements[span.Id] = span with { Unit = unitKind };
            }

            if (replacements.Count == 0)
                return (line, false);

            NutritionLine updated = line with
            {
                Ingredients = [..line.Ingredients.Select(span => replacements.TryGetValue(span.Id, out var replacement) ? replacement : span) ]
            };
            return (updated, true);
        }

        /// <summary>
        /// Splits a Unit span such as "two cups" into a new quantity span "two" and a shortened
        /// unit span "cups". It then links the quantity to the one measurement that uses this unit
        /// and has no quantity.
        /// </summary>
        static (NutritionLine Detail, bool Modified) AddMissingQuantities(NutritionLine line)
        {
            if (line.Kind != Paprika.Shared.Nutrition.LineKind.Ingredient)
                return (line, false);

            // Measurements are grouped by unit key so the loop can require exactly one measurement
            // per unit. A unit shared by several measurements is skipped because it is unclear
            // which one the number belongs to.
            var measurementsByUnit = line.Equipment.Where(measurement => measurement.Unit is not null).GroupBy(measurement => measurement.Unit, StringComparer.Ordinal)
                      .ToDictionary(unitGroup => unitGroup.Key, unitGroup => unitGroup.ToArray(), StringComparer.Ordinal);
            var spans = line.Ingredients.ToList();
            var measurements = line.Equipment.ToList();
            // New span Ids start one above the current maximum, or at 0 for an empty list, so they
            // cannot clash with existing Ids.
            var nextId = line.Ingredients.Count == 0 ? 0 : line.Ingredients.Max(span => span.Id) + 1;
            var modified = false;
            // The match is case-sensitive, so "Two cups" is not split. The word group runs to the
            // last non-space character of the span text.
            var quantityPattern = new Regex(@"\b(?<quantity>one|two|three|four|five|six|seven|eight|nine|ten)\b\s+(?<word>.*\S)\s*$", RegexOptions.CultureInvariant);
            foreach (var unitSpan in line.Ingredients.Where(span => span.Label == Paprika.Shared.Nutrition.SpanLabel.Unit))
            {
                var unitKey = RecipeValidator.FormatSpanKey(unitSpan);
                if (!measurementsByUnit.TryGetValue(unitKey, out var targets) || targets.Length != 1 || targets[0].Quantity is not null)
                    continue;

                var match = quantityPattern.Match(unitSpan.Text);
                if (!match.Success)
                    continue;

                var word = match.Groups[@"word"].Value;
                var lowerWord = word.ToLowerInvariant();
                // The remaining word is checked against the vocabulary for the span's own kind.
                // Count and Container spans also accept "can of", "cans of" and "package of", and
                // any other kind is rejected.
                var isKnownUnit = unitSpan.Unit is Paprika.Shared.Nutrition.UnitKind.StandardMass ? MassUnits.Contains(lowerWord) : unitSpan.Unit is Paprika.Shared.Nutrition.UnitKind.StandardVolume ? VolumeUnits.Contains(lowerWord) : unitSpan.Unit is Paprika.Shared.Nutrition.UnitKind.Count or Paprika.Shared.Nutrition.UnitKind.Container ? knownUnitWords.Contains(lowerWord) || lowerWord == @"can of" || lowerWord == @"cans of" || lowerWord == @"package of" : false;
                var quantityText = match.Groups[@"quantity"].Value;
                var quantity = AmountParser.ParseIngredientQuantity(quantityText);
                var amounts = new[]
                {
                    quantity.Amount,
                    quantity.Minimum,
                    quantity.Maximum,
                }.Where(amount => amount is > 0m).Select(amount => amount!.Value).ToArray();
                if (!isKnownUnit || amounts.Length == 0 || amounts.Min() <= decimal.Zero)
                    continue;

                // Group indexes are character positions, so each prefix is converted to a byte
                // count. With Start 10 and text "two cups", the quantity covers bytes 10 to 13 and
                // "cups" covers 14 to 18.
                var quantityStart = unitSpan.Start + Encoding.UTF8.GetByteCount(unitSpan.Text[..match.Groups[@"quantity"].Index]);
                var quantityEnd = quantityStart + Encoding.UTF8.GetByteCount(quantityText);
                var wordStart = unitSpan.Start + Encoding.UTF8.GetByteCount(unitSpan.Text[..match.Groups[@"word"].Index]);
                var wordEnd = wordStart + Encoding.UTF8.GetByteCount(word);
                var id = nextId++;
                var quantitySpan = new IngredientSpan(id, default, quantityText, quantityStart, quantityEnd, 1F, null, null, null);
                measurements = measurements.Select(measurement => measurement == targets[0] ? measurement with { Quantity = RecipeValidator.FormatSpanKey(quantitySpan) } : measurement).ToList();
                // The unit span keeps its Id but is narrowed to the word. The quantity span is
                // appended here and moved into place by the final sort.
                spans = [..spans.Select(span => span.Id == unitSpan.Id ? span with { Text = word, Start = wordStart, End = wordEnd } : span), quantitySpan];
                modified = true;
            }

            if (!modified)
                return (line, false);

            // The sort by Start, End and then Id restores text order, with Id breaking ties so the
            // result is deterministic.
            NutritionLine updated = line with
            {
                Ingredients = [..spans.OrderBy(span => span.Start).ThenBy(span => span.End).ThenBy(span => span.Id)],
                Equipment = measurements,
            };
            return (updated, true);
        }

        /// <summary>
        /// Turns an ingredient word that directly follows a bare quantity, such as "cloves" after
        /// "2", into that quantity's unit. This happens only when the word is a component of an
        /// equivalent amount whose text starts with a number and the same unit. It stops after the
        /// first change, so each call changes at most one measurement.
        /// </summary>
        static (NutritionLine Detail, bool Modified) AttachQuantityToIngredient(NutritionLine line)
        {
            const string unitMatchPattern = @"^\s*(?<value>\d+(?:\.\d+)?|[¼½¾⅓⅔⅛⅜⅝⅞]|\d+\s*/\s*\d+)\s*(?<unit>(?:milligrams?|mg|kilograms?|kg|grams?|g|ounces?|oz|pounds?|lbs?|millilit(?:er|re)s?|ml|lit(?:er|re)s?|l|decilit(?:er|re)s?|dl|teaspoons?|tsp|tablespoons?|tbsp|fluid\s+ounces?|fl\s*oz|cups?|pints?|pt|quarts?|qt|gallons?|gal)\b)";
            if (line.Kind != Paprika.Shared.Nutrition.LineKind.Ingredient)
                return (line, false);

            // ToDictionary throws on duplicate keys, so every span must format to a distinct key.
            var spansByKey = line.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey);
            var textBytes = Encoding.UTF8.GetBytes(line.Text);
            foreach (var measurement in line.Equipment)
            {
                if (measurement.Quantity is null || measurement.Unit is not null || !spansByKey.TryGetValue(measurement.Quantity, out var quantity))
                    continue;

                // A follower is a span that starts at or after the quantity's end with only
                // whitespace bytes between them. A span that starts exactly at the end also
                // counts, because the empty slice passes the check.
                var followers = line.Ingredients.Where(span => span.Start >= quantity.End && string.IsNullOrWhiteSpace(Encoding.UTF8.GetString(SliceBytes(textBytes, quantity.End, span.Start)))).ToArray();
                if (followers.Length != 1)
                    continue;

                var ingredientSpan = followers[0];
                var targetUnit = RecipeValidator.FormatSpanKey(ingredientSpan);
                var components = line.Labels
                    .Where(relation => relation.Source == targetUnit && relation.Kind == Paprika.Shared.Nutrition.RichRelationKind.ComponentOf)
                    .Select(relation => relation.Target)
                    .Distinct()
                    .ToArray();
                if (components.Length != 1)
                    continue;

                var equivalentId = components[0];
                // The component target must itself be the target of an Equivalent relation before
                // its text is compared with the word.
                if (!line.Labels.Any(relation => relation.Kind == Paprika.Shared.Nutrition.RichRelationKind.Equivalent && relation.Target == equivalentId))
                    continue;

                var componentName = Singularize(ingredientSpan.Text);
                // The pattern is anchored at the start without Multiline, so it yields at most one
                // match, such as the "g" in "10 g".
                var units = Regex.Matches(spansByKey[equivalentId].Text, unitMatchPattern).Select(unitMatch => unitMatch.Groups[@"unit"].Value).ToArray();
                // Multi-word names are rejected. Otherwise the singularized unit must equal the
                // singularized word, ignoring case.
                if (componentName.Contains(' ') || !units.Any(unit => string.Equals(Singularize(unit), componentName, StringComparison.OrdinalIgnoreCase)))
                    continue;

                var updated = line with
                {
                    Ingredients = [..line.Ingredients.Select(span => span.Id == ingredientSpan.Id ? span with
                    {
                        Label = Paprika.Shared.Nutrition.SpanLabel.Unit,
                    } : span)],
                    Equipment = [..line.Equipment.Select(item => item == measurement ? item with
                    {
                        Unit = targetUnit,
                    } : item)],
                    Labels = [..line.Labels.Where(relation => !(relation.Source == targetUnit && relation.Kind == Paprika.Shared.Nutrition.RichRelationKind.ComponentOf))],
                };

                return (updated, true);
            }

            return (line, false);
        }

        /// <summary>
        /// Merges two measurements that share a unit when exactly one of them has a quantity. The
        /// quantity-less one is removed, and its AppliesTo relations are moved onto the one with
        /// the quantity. Only the first qualifying group is merged per call.
        /// </summary>
        static (NutritionLine Detail, bool Modified) CollapseGroupedLines(NutritionLine line)
        {
            foreach (var unitGroup in line.Equipment.Where(measurement => measurement.Unit is not null).GroupBy(measurement => measurement.Unit, StringComparer.Ordinal))
            {
                var withQuantity = unitGroup.Where(measurement => measurement.Quantity is not null).ToArray();
                var withoutQuantity = unitGroup.Where(measurement => measurement.Quantity is null).ToArray();
                if (withQuantity.Length != 1 || withoutQuantity.Length != 1)
                    continue;

                var owner = withQuantity[0];
                var other = withoutQuantity[0];
                var ownerHasRelations = line.Labels.Any(relation => relation.Source == owner.Name);
                var otherRelations = line.Labels.Where(relation => relation.Source == other.Name).ToArray();
                var exclusions = otherRelations.Where(relation => relation.Kind == Paprika.Shared.Nutrition.RichRelationKind.AppliesTo).ToArray();
                // The merge is skipped if the owner already has outgoing relations, if the other
                // has none, or if any of the other's relations is not AppliesTo.
                if (ownerHasRelations || exclusions.Length == 0 || exclusions.Length != otherRelations.Length)
                    continue;

                var updated = line with
                {
                    Equipment = [..line.Equipment.Where(measurement => !ReferenceEquals(measurement, other))],
                    Labels = [..line.Labels.Select(relation => exclusions.Contains(relation) ? relation with
                    {
                        Source = owner.Name,
                    } : relation)],
                };

                return (updated, true);
            }

            return (line, false);
        }
    }
}
