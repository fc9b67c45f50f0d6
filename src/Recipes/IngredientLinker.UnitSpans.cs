/*
 * Five rewrite passes over a NutritionLine. Each returns the line together with a flag that is
 * true only when the line was rebuilt, and otherwise hands back the input unchanged with false.
 * The passes shorten, widen, merge or add unit spans, using regex patterns fetched from
 * ResourceStrings. Span Start and End are UTF-8 byte offsets into line.Text, so each pass slices
 * an encoded byte array and converts regex character indexes to byte counts. Each pass keeps its
 * state in a small helper object whose methods serve as LINQ predicates and projections, and it
 * builds the result with `with` copies.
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
    /// Trims a quantity span to the text of the pattern's first group, but only when a unit span
    /// starts right where the quantity ends, or when exactly one foreign ingredient backs the
    /// measurement.
    /// </summary>
    private static (NutritionLine, bool) ResolveQuantityUnits(NutritionLine line)
    {
        var walker = new SynonymWalker();
        walker.Document = line;
        // ToDictionary throws if two ingredient spans format to the same key, so span keys must be
        // unique within a line.
        var spansByKey = walker.Document.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey);
        walker.EntityByKey = walker.Document.Equipment.ToDictionary(Selectors.Instance.GetRowText);
        walker.SynonymMap = walker.Document.Allergens.ToDictionary(Selectors.Instance.GetRowValue);
        walker.KnownTerms = walker.Document.Ingredients
            .Where(Selectors.Instance.IsIngredientRow)
            .Select(RecipeValidator.FormatSpanKey)
            .ToHashSet(StringComparer.Ordinal);
        // Grouping by pair key and keeping the first object per group means duplicate terms do not
        // throw here, unlike the dictionaries above.
        var objectsByTerm = walker.Document.Allergens
            .Where(Selectors.Instance.IsRangeObject)
            .SelectMany(walker.PairEntitiesWithTerms)
            .GroupBy(Selectors.Instance.GetPairKey)
            .ToDictionary(Selectors.Instance.GetObjectGroupKey, Selectors.Instance.GetFirstObject, StringComparer.Ordinal);
        // Shortened spans are collected by span id and substituted in a single projection once the
        // loop is done.
        walker.SpansById = new Dictionary<int, IngredientSpan>();

        foreach (var span in walker.Document.Ingredients.Where(Selectors.Instance.IsQuantitySpan))
        {
            var quantity = new QuantityClosure();
            quantity.parent = walker;
            quantity.Span = span;
            var filter = new ForeignIngredientFilter();
            filter.Context = quantity;

            // Spans that fail the pattern are left untouched, and group 1 of a match becomes the
            // shortened text.
            var match = Regex.Match(quantity.Span.Text, ResourceStrings.Lookup(31490));
            if (!match.Success)
            {
                continue;
            }

            var measurements = walker.Document.Equipment.Where(quantity.IsQuantityOfSpan).ToArray();
            // The span is skipped unless exactly one equipment entry claims it as its quantity and
            // that entry's name links to exactly one term.
            if (measurements.Length != 1 || walker.CollectLinkedTerms(measurements[0].Name).Count != 1)
            {
                continue;
            }

            filter.Target = measurements[0];
            // The unit must begin at the exact byte where the quantity ends. For example, a
            // quantity ending at 5 qualifies only with a unit span starting at 5.
            var unitFollows = filter.Target.Unit != null
                && spansByKey.TryGetValue(filter.Target.Unit, out var unitSpan)
                && unitSpan.Start == quantity.Span.End;
            var singleForeignMatch = false;
            // This is the fallback when no adjacent unit exists: the semantic object's tags that
            // pass IsForeignIngredient must resolve to exactly one entity, and some ingredient
            // span must match it.
            if (objectsByTerm.TryGetValue(filter.Target.Name, out var semanticObject))
            {
                var unitFilter = new MatchingUnitFilter();
                unitFilter.Outer = filter;
                unitFilter.Ingredients = semanticObject.Tags
                    .Where(filter.IsForeignIngredient)
                    .Select(walker.GetEntity)
                    .ToArray();
                singleForeignMatch = unitFilter.Ingredients.Length == 1
                    && walker.Document.Ingredients.Any(unitFilter.MatchesIngredient);
            }

            if (unitFollows || singleForeignMatch)
            {
                // End is Start plus the byte length of group 1, not its character count. With
                // Start 10 and group "1½", End is 13, because ½ takes two bytes in UTF-8.
                var end = quantity.Span.Start + Encoding.UTF8.GetByteCount(match.Groups[1].Value);
                var shortened = quantity.Span with
                {
                    End = end,
                    Text = match.Groups[1].Value
                };
                walker.SpansById[quantity.Span.Id] = shortened;
            }
        }

        // When no span was shortened, the untouched input is returned with false.
        if (walker.SpansById.Count == 0)
        {
            return (walker.Document, false);
        }

        var result = walker.Document with
        {
            Ingredients = walker.Document.Ingredients.Select(walker.GetSpanOrDefault).ToArray()
        };
        return (result, true);
    }

    /// <summary>
    /// Only lines of the default Kind are handled. Each volume-unit span is extended forward over
    /// the matched text that lies before the next span.
    /// </summary>
    private static (NutritionLine, bool) ExpandMatchedSpans(NutritionLine line)
    {
        var lookup = new SpanLookup();
        if (line.Kind != default)
        {
            return (line, false);
        }

        // The text is encoded once, so every slice below uses the same byte offsets as the spans.
        var bytes = Encoding.UTF8.GetBytes(line.Text);
        lookup.spans = new Dictionary<int, IngredientSpan>();

        foreach (var current in line.Ingredients.Where(Selectors.Instance.IsVolumeUnit))
        {
            var minStart = new MinStartFilter();
            minStart.unit = current;
            var overlap = new OverlapFilter();
            overlap.UnitHolder = minStart;

            // The search window ends at the nearest span starting at or after this unit's end, or
            // at the end of the text. A unit ending at 8 with later spans at 12 and 20 gets the
            // window bytes[8..12].
            var nextStart = line.Ingredients
                .Where(minStart.StartsAtOrAfterUnitEnd)
                .Select(Selectors.Instance.GetIndexStart)
                .DefaultIfEmpty(bytes.Length)
                .Min();
            var match = Regex.Match(
                Encoding.UTF8.GetString(bytes[current.End..nextStart]),
                ResourceStrings.Lookup(31244),
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success)
            {
                continue;
            }

            // The byte length of the matched text is added to the unit's End. With End 8 and a
            // 3-byte match, Limit becomes 11.
            overlap.Limit = current.End + Encoding.UTF8.GetByteCount(match.Value);
            // The extension is dropped if it would collide with any span, as judged by
            // OverlapsUnit.
            if (line.Ingredients.Any(overlap.OverlapsUnit))
            {
                continue;
            }

            // Text is re-decoded from Start to the new End, so the text stays consistent with the
            // offsets.
            var expanded = current with
            {
                End = overlap.Limit,
                Text = Encoding.UTF8.GetString(bytes[current.Start..overlap.Limit])
            };
            lookup.spans[current.Id] = expanded;
        }

        if (lookup.spans.Count == 0)
        {
            return (line, false);
        }

        var result = line with { Ingredients = line.Ingredients.Select(lookup.Resolve).ToArray() };
        return (result, true);
    }

    /// <summary>
    /// Requires the default Kind and exactly one indexed span, which becomes the anchor. The text
    /// after the anchor must match the pattern, and then the anchor is widened leftwards in one of
    /// two ways, chosen by the number of equipment entries.
    /// </summary>
    private static (NutritionLine, bool) SplitQuantityAndUnit(NutritionLine line)
    {
        var rewriter = new UnitRewriter();
        var indexed = line.Ingredients
            .Where(Selectors.Instance.IsIngredientIndex)
            .OrderBy(Selectors.Instance.GetIndexBegin)
            .ThenBy(Selectors.Instance.GetIndexFinish)
            .ToArray();
        if (line.Kind != default || indexed.Length != 1)
        {
            return (line, false);
        }

        rewriter.Anchor = indexed[0];
        var bytes = Encoding.UTF8.GetBytes(line.Text);
        // The anchor's offsets are range-checked before slicing, because an out-of-range array
        // slice throws.
        if (rewriter.Anchor.Start < 0 || rewriter.Anchor.End < rewriter.Anchor.Start || rewriter.Anchor.End > bytes.Length)
        {
            return (line, false);
        }

        if (!Regex.IsMatch(Encoding.UTF8.GetString(bytes[rewriter.Anchor.End..]), ResourceStrings.Lookup(31036)))
        {
            return (line, false);
        }

        // With no equipment, the anchor must be the line's only span. Its Start moves back to
        // where the named group begins in the preceding text.
        if (line.Equipment.Count == 0)
        {
            var replacer = new SpanReplacer();
            replacer.Rewriter = rewriter;
            if (line.Ingredients.Count != 1)
            {
                return (line, false);
            }

            var prefix = Encoding.UTF8.GetString(bytes[..rewriter.Anchor.Start]);
            var prefixMatch = Regex.Match(prefix, ResourceStrings.Lookup(120119));
            if (!prefixMatch.Success)
            {
                return (line, false);
            }

            // The group Index is a character index into prefix, so the text before it is
            // re-measured in bytes. For "é x" with the group at index 2, the slice "é " gives a
            // prefixStart of 3.
            var prefixStart = Encoding.UTF8.GetByteCount(prefix.Substring(0, prefixMatch.Groups[ResourceStrings.Lookup(120194)].Index));
            var widened = rewriter.Anchor with
            {
                Start = prefixStart,
                Text = Encoding.UTF8.GetString(bytes[prefixStart..rewriter.Anchor.End])
            };
            replacer.Replacement = widened;

            var replaced = line with { Ingredients = line.Ingredients.Select(replacer.Replace).ToArray() };
            return (replaced, true);
        }

        if (line.Equipment.Count != 1)
        {
            return (line, false);
        }

        rewriter.Ingredient = line.Equipment[0];
        // SingleOrDefault throws when more than one span matches, so this path assumes at most one
        // quantity span and at most one unit span per ingredient.
        var quantity = line.Ingredients.SingleOrDefault(rewriter.IsQuantityOfIngredient);
        rewriter.unit = line.Ingredients.SingleOrDefault(rewriter.IsUnitOfIngredient);
        // This is false when no unit span exists, because a null unit never equals
        // UnitKind.Unknown.
        rewriter.ReplaceUnits = rewriter.unit?.Unit == UnitKind.Unknown;
        // The expected span counts are quantity plus anchor (2), or quantity, unit and anchor (3)
        // when an Unknown unit is being absorbed. An ingredient that already has a real unit is
        // left alone.
        if (quantity == null
            || (rewriter.Ingredient.Unit != null && !rewriter.ReplaceUnits)
            || line.Ingredients.Count != (rewriter.ReplaceUnits ? 3 : 2))
        {
            return (line, false);
        }

        if (quantity.End > rewriter.Anchor.Start)
        {
            return (line, false);
        }

        int start;
        // When an Unknown unit is absorbed, the new span starts at that unit, and both the
        // unit-to-anchor text and the anchor text must pass their patterns.
        if (rewriter.ReplaceUnits)
        {
            if (rewriter.unit.End > rewriter.Anchor.Start)
            {
                return (line, false);
            }

            var unitText = Encoding.UTF8.GetString(bytes[rewriter.unit.Start..rewriter.Anchor.Start]);
            var anchorText = Encoding.UTF8.GetString(bytes[rewriter.Anchor.Start..rewriter.Anchor.End]);
            if (!Regex.IsMatch(unitText, ResourceStrings.Lookup(120232)) || !Regex.IsMatch(anchorText, ResourceStrings.Lookup(119890)))
            {
                return (line, false);
            }

            start = rewriter.unit.Start;
        }
        else
        {
            // Otherwise the start is the byte offset of the named group within the text between
            // the quantity and the anchor.
            var between = Encoding.UTF8.GetString(bytes[quantity.End..rewriter.Anchor.Start]);
            var betweenMatch = Regex.Match(between, ResourceStrings.Lookup(119934));
            if (!betweenMatch.Success)
            {
                return (line, false);
            }

            start = quantity.End + Encoding.UTF8.GetByteCount(between.Substring(0, betweenMatch.Groups[ResourceStrings.Lookup(120194)].Index));
        }

        var replacement = rewriter.Anchor with
        {
            Start = start,
            Text = Encoding.UTF8.GetString(bytes[start..rewriter.Anchor.End])
        };
        rewriter.Replacement = replacement;

        // The absorbed unit span is filtered out, the anchor is replaced by the widened copy, and
        // every equipment entry is passed through CloneWithoutUnit.
        var result = line with
        {
            Ingredients = line.Ingredients
            .Where(rewriter.IsNotUnitSpan)
            .Select(rewriter.ReplaceSpan)
            .ToArray(),
            Equipment = line.Equipment.Select(rewriter.CloneWithoutUnit).ToArray()
        };
        return (result, true);
    }

    /// <summary>
    /// Adds a Count unit span for a known unit word found in the gap after the single indexed
    /// anchor. The new span either reuses the id of an existing span or takes the next free id.
    /// </summary>
    private static (NutritionLine, bool) AppendUnitSpan(NutritionLine line)
    {
        var linker = new IngredientLinker2();
        var indexed = line.Ingredients.Where(Selectors.Instance.IsIngredientIndexed).ToArray();
        linker.SpanByName = line.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey);
        var pairs = line.Equipment
            .Select(linker.PairWithSpan)
            .Where(Selectors.Instance.HasMatchingQuantity)
            .ToArray();
        // Requires the default Kind, one indexed span, one equipment entry, and exactly one pair
        // with a matching quantity.
        if (line.Kind != default || indexed.Length != 1 || line.Equipment.Count != 1 || pairs.Length != 1)
        {
            return (line, false);
        }

        linker.Anchor = indexed[0];
        var nextStart = line.Ingredients
            .Where(linker.IsAfterAnchor)
            .Select(Selectors.Instance.GetRangeStart)
            .DefaultIfEmpty(Encoding.UTF8.GetByteCount(line.Text))
            .Min();
        // An empty or negative gap means another span begins at or before the anchor's end, so
        // there is nowhere to put a unit.
        if (nextStart <= linker.Anchor.End)
        {
            return (line, false);
        }

        var bytes = Encoding.UTF8.GetBytes(line.Text);
        var gap = Encoding.UTF8.GetString(bytes[linker.Anchor.End..nextStart]);
        var match = Regex.Match(gap, ResourceStrings.Lookup(130127));
        // The captured word must also be in the knownUnitWords set, not just match the pattern.
        if (!match.Success || !knownUnitWords.Contains(match.Groups[1].Value))
        {
            return (line, false);
        }

        var unitText = match.Groups[1].Value;
        // With anchor End 4, gap " pcs" and the group at index 1, unitStart is 5 and unitEnd is 8.
        var unitStart = linker.Anchor.End + Encoding.UTF8.GetByteCount(gap.Substring(0, match.Groups[1].Index));
        var unitEnd = unitStart + Encoding.UTF8.GetByteCount(unitText);
        linker.Ingredient = pairs[0].First;
        linker.Excluded = pairs[0].Second;

        int id;
        // With nothing to replace, the id is one above the largest id, and an empty list yields 0
        // through the -1 default. Otherwise the excluded span's id is reused and that span is
        // filtered out below.
        if (linker.Excluded == null)
        {
            id = line.Ingredients.Select(Selectors.Instance.GetRangeIndex).DefaultIfEmpty(-1).Max() + 1;
        }
        else
        {
            id = linker.Excluded.Id;
        }

        // The new span gets UnitKind.Count and a fixed value of 1f.
        var unitSpan = new IngredientSpan(id, SpanLabel.Unit, unitText, unitStart, unitEnd, 1f, UnitKind.Count, null, null);
        linker.Label = RecipeValidator.FormatSpanKey(unitSpan);

        // The list is re-sorted after appending so the new span sits in offset order.
        var result = line with
        {
            Ingredients = line.Ingredients
            .Where(linker.IsNotExcludedKind)
            .Append(unitSpan)
            .OrderBy(Selectors.Instance.GetRangeBegin)
            .ThenBy(Selectors.Instance.GetRangeFinish)
            .ToArray(),
            Equipment = line.Equipment.Select(linker.Relabel).ToArray()
        };
        return (result, true);
    }

    /// <summary>
    /// Folds a single modifier term into the ingredient's unit. If the unit span exists, the
    /// modifier is merged into it. Otherwise the modifier itself becomes a Count unit span.
    /// </summary>
    private static (NutritionLine, bool) NormalizeUnitPhrase(NutritionLine line)
    {
        var filter = new RelationFilter();
        if (line.Kind != default || line.Equipment.Count != 1 || line.Equipment[0].Quantity == null)
        {
            return (line, false);
        }

        filter.Ingredient = line.Equipment[0];
        filter.SpanByName = line.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey);
        var unitSpan = filter.Ingredient.Unit == null
            ? null
            : filter.SpanByName.GetValueOrDefault(filter.Ingredient.Unit);
        // An existing unit must not be an empty marker, and its simplified text must equal one of
        // two resource strings, or the line is left unchanged.
        if (unitSpan != null && IsEmptyMarker(unitSpan.Text))
        {
            return (line, false);
        }

        if (unitSpan != null)
        {
            var simplified = Simplify(unitSpan.Text);
            if (simplified != ResourceStrings.Lookup(69455) && simplified != ResourceStrings.Lookup(69389))
            {
                return (line, false);
            }
        }

        var modifiers = line.Ingredients.Where(Selectors.Instance.IsModifierTerm).ToArray();
        var ingredients = line.Ingredients.Where(Selectors.Instance.IsIngredientModifier).ToArray();
        // Exactly one modifier term and at least one ingredient modifier are needed. MaxEnd is the
        // earliest ingredient-modifier start, and the term must end by then.
        if (modifiers.Length != 1 || ingredients.Length == 0)
        {
            return (line, false);
        }

        filter.thumb = modifiers[0];
        filter.MaxEnd = ingredients.Min(Selectors.Instance.GetModifierStart);
        if (filter.thumb.End > filter.MaxEnd)
        {
            return (line, false);
        }

        var bytes = Encoding.UTF8.GetBytes(line.Text);
        filter.ExcludedKeys = new HashSet<string>(StringComparer.Ordinal);
        IngredientSpan replacement;
        if (unitSpan != null)
        {
            if (filter.thumb.End > unitSpan.Start)
            {
                return (line, false);
            }

            // Only spaces and hyphens may separate the modifier from the unit. "-" or " " pass,
            // but any other character aborts.
            if (Encoding.UTF8.GetString(bytes[filter.thumb.End..unitSpan.Start]).Trim(' ', '-').Length != 0)
            {
                return (line, false);
            }

            // The merged span keeps the unit span's identity and widens it back to the modifier's
            // start, and the modifier's own span is queued for removal.
            var merged = unitSpan with
            {
                Text = Encoding.UTF8.GetString(bytes[filter.thumb.Start..unitSpan.End]),
                Start = filter.thumb.Start
            };
            replacement = merged;
            filter.ExcludedKeys.Add(RecipeValidator.FormatSpanKey(filter.thumb));
        }
        else
        {
            // The range slice produces a copy, so the blanking below leaves the shared bytes array
            // untouched.
            var gapBytes = bytes[filter.thumb.End..filter.MaxEnd];
            var gap = Encoding.UTF8.GetString(gapBytes);
            var match = Regex.Match(gap, ResourceStrings.Lookup(69380), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            var end = filter.thumb.End;
            if (match.Success)
            {
                // End advances to the close of the named group when it took part in the match.
                // Otherwise the unit covers only the modifier.
                var group = match.Groups[ResourceStrings.Lookup(69455)];
                if (group.Success)
                {
                    end += Encoding.UTF8.GetByteCount(gap.Substring(0, group.Index + group.Length));
                }
            }
            else
            {
                // Fill offsets are relative to thumb.End. A span at 14..18 with thumb.End 10
                // blanks 4 bytes from index 4.
                foreach (var span in line.Ingredients.Where(filter.IsSameKeyWithin))
                {
                    Array.Fill(gapBytes, (byte)' ', span.Start - filter.thumb.End, span.End - span.Start);
                }

                // Once the blanked spans and the pattern's matches are removed, anything left
                // except whitespace aborts the pass.
                if (!string.IsNullOrWhiteSpace(Regex.Replace(Encoding.UTF8.GetString(gapBytes), ResourceStrings.Lookup(66552), "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)))
                {
                    return (line, false);
                }
            }

            // The modifier is relabeled as a Count unit, and its modifier fields are cleared.
            var unit = filter.thumb with
            {
                Label = SpanLabel.Unit,
                Text = Encoding.UTF8.GetString(bytes[filter.thumb.Start..end]),
                End = end,
                Unit = UnitKind.Count,
                Modifier = null,
                ModifierSubtype = null
            };
            replacement = unit;
        }

        // These keys let Relabel and the relation filters redirect links from the old modifier to
        // the replacement span.
        filter.Label = RecipeValidator.FormatSpanKey(replacement);
        filter.SourceLabel = RecipeValidator.FormatSpanKey(filter.thumb);
        // Sources of unit-qualifier relations are removed as spans too, through ExcludedKeys.
        filter.ExcludedTargets = line.Labels
            .Where(filter.IsUnitQualifier)
            .Select(Selectors.Instance.GetModifierSource)
            .ToHashSet(StringComparer.Ordinal);
        filter.ExcludedKeys.UnionWith(filter.ExcludedTargets);

        var result = line with
        {
            Ingredients = line.Ingredients
            .Where(filter.IsNotExcludedKey)
            .Append(replacement)
            .OrderBy(Selectors.Instance.GetModifierBegin)
            .ThenBy(Selectors.Instance.GetModifierFinish)
            .ToArray(),
            Equipment = line.Equipment.Select(filter.Relabel).ToArray(),
            Labels = line.Labels.Where(filter.IsNotExcludedRelation).ToArray()
        };
        return (result, true);
    }
}
