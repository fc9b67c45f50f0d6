/*
 * Two rewriting steps for a NutritionLine. Each returns the input line with false as soon as a
 * check fails, or a copy built with a with expression and true. TryParseIngredient needs a single
 * ingredient entry and a leading amount in the text. It adds a Quantity span, possibly a Unit
 * span, and either a new Measurement with an AppliesTo relation or a filled-in existing
 * Measurement. TryParseRange pairs two ingredient-lead spans into an Alternative object when the
 * text between them matches a looked-up pattern. Span Start and End are UTF-8 byte offsets, but
 * Regex indices count chars, so positions are converted with Encoding.UTF8.GetByteCount.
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
    private static (NutritionLine, bool) TryParseIngredient(NutritionLine line)
    {
        // Byte values for tab, line feed, carriage return and space, tested directly on the UTF-8
        // bytes when trimming span edges.
        static bool IsBlank(byte value) => value is 9 or 10 or 13 or 32;

        // SizeFilter is filled in step by step: MinSize, Excluded and MaxStart are each assigned
        // before the SizeFilter predicates that are called after them, so reordering these
        // assignments changes what those calls receive.
        var sizes = new SizeFilter();
        sizes.Document = line;
        sizes.Spans = line.Ingredients.Where(Selectors.Instance.IsIngredientEntry).ToArray();
        // A line that already has a Kind, has other than exactly one ingredient entry, or already
        // holds a quantity entry is left alone, so a parsed line is not parsed again.
        if (line.Kind != default ||
            sizes.Spans.Length != 1 ||
            line.Ingredients.Any(Selectors.Instance.IsQuantityEntry))
        {
            return (line, false);
        }

        var match = leadingQuantityPattern.Match(line.Text);
        if (!match.Success)
        {
            return (line, false);
        }

        // amountEnd is a char index into line.Text; a group at Index 0 with Length 3 gives 3.
        var amountGroup = match.Groups[ResourceStrings.Lookup(191423)];
        var amountEnd = amountGroup.Index + amountGroup.Length;
        // When the text after the amount matches this case-insensitive pattern, parsing continues
        // only if some span passes IsCountableItemSize.
        var hasTrailingMarker = Regex.IsMatch(
            line.Text.Substring(amountEnd),
            ResourceStrings.Lookup(191411),
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Converts the char prefix to bytes: for ASCII text it equals amountEnd, and each two-byte
        // char before it adds one.
        sizes.MinSize = Encoding.UTF8.GetByteCount(line.Text.Substring(0, amountEnd));
        var hasCountableItem = line.Ingredients.Any(sizes.IsCountableItemSize);
        if (hasTrailingMarker && !hasCountableItem)
        {
            return (line, false);
        }

        var quantity = AmountParser.ParseIngredientQuantity(amountGroup.Value);
        // Keeps whichever of Amount, Minimum and Maximum pass HasEntryAmount; at least one must
        // remain, and all must be positive, so values 0 and 2 give Min 0 and a rejection.
        var amounts = new decimal?[] { quantity.Amount, quantity.Minimum, quantity.Maximum }
            .Where(Selectors.Instance.HasEntryAmount)
            .Select(Selectors.Instance.GetEntryAmount)
            .ToArray();
        if (amounts.Length == 0 || amounts.Min() <= 0m)
        {
            return (line, false);
        }

        var unitGroup = match.Groups[ResourceStrings.Lookup(191006)];
        // Without a matched unit, any amount above 100 rejects the line; 250 with a unit group
        // continues.
        if (!unitGroup.Success && amounts.Max() > 100m)
        {
            return (line, false);
        }

        Measurement existing = null;
        sizes.Excluded = null;
        // An existing measurement is reused only if there is exactly one, a unit group was
        // matched, it has no Quantity yet, the single IsUnitSpan span (SingleOrDefault throws on
        // several) covers exactly the unit group's byte range, and some label passes
        // IsUnitSizeRelation.
        if (line.Equipment.Count != 0)
        {
            var unitMatcher = new UnitSizeMatcher();
            unitMatcher.Sizes = sizes;
            if (line.Equipment.Count != 1 || !unitGroup.Success)
            {
                return (line, false);
            }

            unitMatcher.Unit = line.Equipment[0];
            var unitStart = Encoding.UTF8.GetByteCount(line.Text.Substring(0, unitGroup.Index));
            var unitEnd = Encoding.UTF8.GetByteCount(line.Text.Substring(0, unitGroup.Index + unitGroup.Length));
            var unitSpan = line.Ingredients.SingleOrDefault(unitMatcher.IsUnitSpan);
            if (unitMatcher.Unit.Quantity != null ||
                unitSpan is null ||
                unitSpan.Start != unitStart ||
                unitSpan.End != unitEnd ||
                !line.Labels.Any(unitMatcher.IsUnitSizeRelation))
            {
                return (line, false);
            }

            existing = unitMatcher.Unit;
            sizes.Excluded = unitSpan;
        }

        // The head ends after the unit group when there is one, otherwise after the amount;
        // MaxStart is that end in bytes.
        var headEnd = unitGroup.Success ? unitGroup.Index + unitGroup.Length : amountEnd;
        sizes.MaxStart = Encoding.UTF8.GetByteCount(line.Text.Substring(0, headEnd));
        var bytes = Encoding.UTF8.GetBytes(line.Text);
        // These results index into bytes to build the quantity span text below.
        var quantityStart = sizes.ByteCountOf(amountGroup.Index);
        var quantityEnd = sizes.ByteCountOf(amountEnd);
        var spans = line.Ingredients.ToArray();
        (string Word, int Start, int End)? unitWord = null;
        // At most one span may pass IsBeforeLimitExcluding. It must start at or before the
        // quantity, extend past the head, and be an Ingredient, Modifier or Preparation span; it
        // is then cut to begin after the head.
        var trailing = line.Ingredients.Where(sizes.IsBeforeLimitExcluding).ToArray();
        if (trailing.Length != 0)
        {
            var replacer = new SpanReplacer2();
            if (trailing.Length != 1)
            {
                return (line, false);
            }

            replacer.Pivot = trailing[0];
            if (replacer.Pivot.Start > quantityStart ||
                replacer.Pivot.End <= sizes.MaxStart ||
                replacer.Pivot.Label is not (SpanLabel.Ingredient or SpanLabel.Modifier or SpanLabel.Preparation))
            {
                return (line, false);
            }

            var start = sizes.MaxStart;
            // Skips blank bytes after the head; a span with nothing left past them rejects the
            // line.
            while (start < replacer.Pivot.End && IsBlank(bytes[start]))
            {
                start++;
            }

            if (start >= replacer.Pivot.End)
            {
                return (line, false);
            }

            var end = replacer.Pivot.End;
            // With no unit group, a Preparation span whose looked-up word group is in
            // knownUnitWords supplies the unit. Example: start 10, group at char 4 of ASCII
            // pivotText, word length 3 gives wordStart 14 and wordEnd 17. A blank at byte 13 makes
            // end 13, unless trimming would leave the span empty.
            if (!unitGroup.Success && replacer.Pivot.Label == SpanLabel.Preparation)
            {
                var pivotText = Encoding.UTF8.GetString(bytes[start..replacer.Pivot.End]);
                var wordMatch = Regex.Match(pivotText, ResourceStrings.Lookup(191003));
                if (wordMatch.Success && knownUnitWords.Contains(wordMatch.Groups[ResourceStrings.Lookup(191006)].Value))
                {
                    var word = wordMatch.Groups[ResourceStrings.Lookup(191006)].Value;
                    var wordStart = start + Encoding.UTF8.GetByteCount(pivotText.Substring(0, wordMatch.Groups[ResourceStrings.Lookup(191006)].Index));
                    var wordEnd = wordStart + Encoding.UTF8.GetByteCount(word);
                    var trimmedEnd = wordStart;
                    while (trimmedEnd > start && IsBlank(bytes[trimmedEnd - 1]))
                    {
                        trimmedEnd--;
                    }

                    if (trimmedEnd > start)
                    {
                        end = trimmedEnd;
                    }

                    unitWord = (word, wordStart, wordEnd);
                }
            }

            // Copies the pivot with the trimmed text and bounds, and ReplaceWhenSameKey swaps it
            // into the span list.
            var replacement = replacer.Pivot with
            {
                Text = Encoding.UTF8.GetString(bytes[start..end]),
                Start = start,
                End = end
            };
            replacer.Replacement = replacement;
            spans = line.Ingredients.Select(replacer.ReplaceWhenSameKey).ToArray();
        }

        // One past the highest existing index, or 0 when there are no spans; the quantity takes
        // this id and a new unit span takes the next.
        var nextId = spans.Select(Selectors.Instance.GetEntryIndex).DefaultIfEmpty(-1).Max() + 1;
        var quantitySpan = new IngredientSpan(
            nextId,
            SpanLabel.Quantity,
            Encoding.UTF8.GetString(bytes[quantityStart..quantityEnd]),
            quantityStart,
            quantityEnd,
            1f,
            null,
            null,
            null);
        var allSpans = spans.Append(quantitySpan).ToList();
        string unitKey = null;
        // A reused measurement keeps the key of its excluded unit span. Otherwise a Unit span is
        // built from the preparation word, which wins, or from the regex unit group, and unitKey
        // stays null when neither exists.
        if (sizes.Excluded is not null)
        {
            unitKey = RecipeValidator.FormatSpanKey(sizes.Excluded);
        }
        else if (unitGroup.Success || unitWord.HasValue)
        {
            var unitText = unitWord?.Word ?? unitGroup.Value;
            var unitStart = unitWord?.Start ?? sizes.ByteCountOf(unitGroup.Index);
            var unitEnd = unitWord?.End ?? sizes.ByteCountOf(unitGroup.Index + unitGroup.Length);
            // The lowercased unit text, with the looked-up pattern removed, is checked against
            // this set: members become Measure, others Item, and a word taken from a preparation
            // span is always Package.
            var normalized = Regex.Replace(unitText.ToLowerInvariant(), ResourceStrings.Lookup(190978), "");
            var measureUnits = new HashSet<string>
            {
                ResourceStrings.Lookup(191035),
                ResourceStrings.Lookup(191196),
                ResourceStrings.Lookup(191178),
                ResourceStrings.Lookup(191172),
                ResourceStrings.Lookup(191225),
                ResourceStrings.Lookup(191206),
                ResourceStrings.Lookup(191133),
                ResourceStrings.Lookup(191122),
                ResourceStrings.Lookup(190941),
                ResourceStrings.Lookup(190932),
                ResourceStrings.Lookup(190923),
                ResourceStrings.Lookup(190972),
                ResourceStrings.Lookup(190966),
                ResourceStrings.Lookup(190956),
                ResourceStrings.Lookup(190944),
                ResourceStrings.Lookup(190870)
            };
            var unitKind = unitWord.HasValue
                ? UnitKind.Package
                : measureUnits.Contains(normalized) ? UnitKind.Measure : UnitKind.Item;
            var unitSpan = new IngredientSpan(
                nextId + 1,
                SpanLabel.Unit,
                Encoding.UTF8.GetString(bytes[unitStart..unitEnd]),
                unitStart,
                unitEnd,
                1f,
                unitKind,
                null,
                null);
            allSpans.Add(unitSpan);
            unitKey = RecipeValidator.FormatSpanKey(unitSpan);
        }

        // Names already used by measurements, objects and span keys; a new measurement tries the
        // base name, then the looked-up prefix followed by 2, 3 and so on until one is free.
        var usedKeys = line.Equipment.Select(Selectors.Instance.GetEntryLine)
            .Concat(line.Allergens.Select(Selectors.Instance.GetEntryObjectText))
            .Concat(allSpans.Select(RecipeValidator.FormatSpanKey))
            .ToHashSet(StringComparer.Ordinal);
        var measurementName = existing?.Name ?? ResourceStrings.Lookup(190858);
        if (existing is null)
        {
            var suffix = 2;
            while (usedKeys.Contains(measurementName))
            {
                measurementName = $"{ResourceStrings.Lookup(190889)}{suffix}";
                suffix++;
            }
        }

        var ingredientKey = RecipeValidator.FormatSpanKey(sizes.Spans[0]);
        Measurement[] measurements;
        // A new measurement links the quantity key with unitKey, which may be null; a reused one
        // keeps its name and other fields and only gains the quantity.
        if (existing is null)
        {
            measurements = new[] { new Measurement(measurementName, RecipeValidator.FormatSpanKey(quantitySpan), unitKey) };
        }
        else
        {
            var updated = existing with { Quantity = RecipeValidator.FormatSpanKey(quantitySpan) };
            measurements = new[] { updated };
        }

        // Only a new measurement gets an AppliesTo relation to the single ingredient span; a
        // reused one keeps the labels as they are.
        IReadOnlyList<RichRelation> relations = existing is not null
            ? line.Labels
            : line.Labels.Append(new RichRelation(measurementName, ingredientKey, RichRelationKind.AppliesTo, 1f)).ToArray();
        // Re-sorts by GetEntryLead then GetEntryTrail so the appended quantity and unit spans sit
        // in text order.
        var result = line with
        {
            Ingredients = allSpans
            .OrderBy(Selectors.Instance.GetEntryLead)
            .ThenBy(Selectors.Instance.GetEntryTrail)
            .ToArray(),
            Equipment = measurements,
            Labels = relations
        };
        return (result, true);
    }

    private static (NutritionLine, bool) TryParseRange(NutritionLine line)
    {
        var overlap = new SetOverlapFilter();
        overlap.Document = line;
        if (line.Kind != default)
        {
            return (line, false);
        }

        // Exactly two lead spans are needed, ordered by start, end and index, and neither may
        // already be referenced by an alternative.
        overlap.Spans = line.Ingredients
            .Where(Selectors.Instance.IsIngredientEntryLead)
            .OrderBy(Selectors.Instance.GetCaptionStart)
            .ThenBy(Selectors.Instance.GetCaptionEnd)
            .ThenBy(Selectors.Instance.GetCaptionIndex)
            .ToArray();
        if (overlap.Spans.Length != 2 || overlap.Spans.Any(overlap.ReferencedByAnyAlternative))
        {
            return (line, false);
        }

        // Each of the two spans must have exactly one label passing IsSourceInKeysWithName against
        // the equipment caption texts; those sources are collected in Required.
        overlap.Keys = line.Equipment.Select(Selectors.Instance.GetCaptionText).ToHashSet(StringComparer.Ordinal);
        overlap.Required = new HashSet<string>(StringComparer.Ordinal);
        foreach (var span in overlap.Spans)
        {
            var sourceFilter = new SourceNameFilter();
            sourceFilter.Sets = overlap;
            sourceFilter.Name = RecipeValidator.FormatSpanKey(span);
            var sources = line.Labels.Where(sourceFilter.IsSourceInKeysWithName).ToArray();
            if (sources.Length != 1)
            {
                return (line, false);
            }

            overlap.Required.Add(sources[0].Source);
        }

        // A line where some existing object passes IsAlternativeCovering is left unchanged.
        if (line.Allergens.Any(overlap.IsAlternativeCovering))
        {
            return (line, false);
        }

        // The range slice is a copy of the bytes between the two spans. Inner spans are blanked at
        // offsets relative to the first span's end: first end 12 and inner span 15..18 fill gap
        // positions 3 to 5. Array.Fill throws if an inner span reaches outside the gap.
        var gap = Encoding.UTF8.GetBytes(line.Text)[overlap.Spans[0].End..overlap.Spans[1].Start];
        foreach (var inner in line.Ingredients.Where(overlap.IsWithinRangeOfKind))
        {
            Array.Fill(gap, (byte)' ', inner.Start - overlap.Spans[0].End, inner.End - inner.Start);
        }

        // Only the gap with inner spans blanked is tested against the pattern, case-insensitively.
        if (!Regex.IsMatch(
                Encoding.UTF8.GetString(gap),
                ResourceStrings.Lookup(190030),
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            return (line, false);
        }

        // Picks a free object name: the base name first, then the looked-up prefix with 2, 3 and
        // so on.
        var usedKeys = line.Ingredients.Select(RecipeValidator.FormatSpanKey)
            .Concat(line.Equipment.Select(Selectors.Instance.GetCaptionValue))
            .Concat(line.Allergens.Select(Selectors.Instance.GetCaptionObjectText))
            .ToHashSet(StringComparer.Ordinal);
        var objectName = ResourceStrings.Lookup(190074);
        var suffix = 2;
        while (usedKeys.Contains(objectName))
        {
            objectName = $"{ResourceStrings.Lookup(189982)}{suffix}";
            suffix++;
        }

        // The new Alternative lists the two span keys in the start order sorted above.
        var result = line with
        {
            Allergens = line.Allergens
            .Append(new SemanticObject(
                objectName,
                SemanticObjectKind.Alternative,
                overlap.Spans.Select(RecipeValidator.FormatSpanKey).ToArray()))
            .ToArray()
        };
        return (result, true);
    }
}
