/*
 * These three rewrites each take a NutritionLine and return it with a Changed flag; each builds a
 * new line only when every one of its checks passes, and otherwise returns the input unchanged
 * with false. The count merge keeps one primary measurement when every other measurement that has
 * a quantity is a positive count after the single named ingredient, and it filters allergens and
 * labels through the scope's keep predicates. The embedded split cuts a numeric prefix out of an
 * ingredient or product span that sits directly before an ounce or fluid-ounce unit. The
 * quantity-and-unit split creates a quantity span, a unit span and a measurement for a line that
 * has none. Spans are identified by RecipeValidator.FormatSpanKey, and their offsets are UTF-8
 * byte positions in line.Text, so all text slicing goes through byte arrays.
 */
using Paprika.Shared.Nutrition;

namespace Recipes
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    public static partial class IngredientLinker
    {
        /// <summary>
        /// Requires a default Kind, exactly one named ingredient to act as the anchor, at least two
        /// measurements, text after the anchor that matches a looked-up pattern, and exactly one
        /// primary candidate. For example, measurements [primary, "2" with a count unit after the
        /// anchor, one with no quantity] merge only the second one.
        /// </summary>
        static (NutritionLine Recipe, bool Changed) TryMergeCountIngredients(NutritionLine line)
        {
            IngredientSpan unitSpan = default;
            IngredientLinker.CountMergeScope scope = new();
            IngredientSpan[] anchors = line.Ingredients.Where(Selectors.Instance.IsIngredientNamed).ToArray();
            if (line.Kind != default || anchors.Length != 1 || line.Equipment.Count < 2)
                return (line, false);
            scope.Anchor = anchors[0];
            scope.AnchorKey = RecipeValidator.FormatSpanKey(scope.Anchor);
            // ToDictionary throws on a duplicate key, so every span must format to a distinct key.
            scope.SpansByKey = line.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey);
            var bytes = Encoding.UTF8.GetBytes(line.Text);
            // Slicing bytes[End..] would throw if the anchor ended past the encoded text.
            if (scope.Anchor.End > bytes.Length)
                return (line, false);
            var tail = Encoding.UTF8.GetString(bytes[scope.Anchor.End..]);
            if (!Regex.IsMatch(tail, ResourceStrings.Lookup(173495), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                return (line, false);
            scope.LinkedKeys = line.Labels.Where(scope.MatchesRelation).Select(Selectors.Instance.GetNameSource).ToHashSet(StringComparer.Ordinal);
            Measurement[] primaries = line.Equipment.Where(scope.IsPrimaryCandidate).ToArray();
            if (primaries.Length != 1)
                return (line, false);
            scope.Primary = primaries[0];
            var merged = new List<Measurement>();
            foreach (var measurement in line.Equipment)
            {
                // The primary and quantity-less measurements are neither merged nor a reason to
                // reject.
                if (measurement.Name == scope.Primary.Name || measurement.Quantity == null)
                    continue;
                // A merge requires a quantity span that starts at or after the anchor's end, and a
                // unit span whose kind is Count.
                if (scope.SpansByKey.TryGetValue(measurement.Quantity, out var quantitySpan) && quantitySpan.Start >= scope.Anchor.End && measurement.Unit != null && scope.SpansByKey.TryGetValue(measurement.Unit, out var countSpan) && countSpan.Unit is UnitKind.Count)
                {
                    var parsed = AmountParser.ParseIngredientQuantity(quantitySpan.Text);
                    if (parsed.Kind == default && parsed.Amount is > 0)
                    {
                        merged.Add(measurement);
                        continue;
                    }
                }
                // One measurement that fails the count test rejects the whole line instead of
                // merging only some of them.
                return (line, false);
            }
            if (merged.Count == 0)
                return (line, false);
            // MergedKeys is built from Equipment through scope.IsMerged and is an ordinal set,
            // which the allergen checks below use.
            scope.MergedKeys = line.Equipment.Where(scope.IsMerged).Select(Selectors.Instance.GetNameLine).ToHashSet(StringComparer.Ordinal);
            // Every measurement selected by NeedsUnitCheck must resolve to a weight or volume unit
            // span, or the merge is abandoned.
            foreach (var measurement in line.Equipment.Where(scope.NeedsUnitCheck))
                if (measurement.Unit == null || !scope.SpansByKey.TryGetValue(measurement.Unit, out unitSpan) || unitSpan.Unit is not (UnitKind.Weight or UnitKind.Volume))
                    return (line, false);
            scope.ObjectsByKey = line.Allergens.ToDictionary(Selectors.Instance.GetNameObjectLabel);
            scope.ExcludedObjects = new HashSet<string>(StringComparer.Ordinal);
            foreach (var semantic in line.Allergens)
            {
                var members = scope.CollectMembers(semantic.Value, null);
                // An allergen whose members include both a merged key and the primary's name makes
                // the whole merge fail.
                if (members.Overlaps(scope.MergedKeys) && members.Contains(scope.Primary.Name))
                    return (line, false);
                // An allergen with a nonempty member set made up only of merged keys is marked for
                // removal.
                if (members.Count > 0 && members.IsSubsetOf(scope.MergedKeys))
                    scope.ExcludedObjects.Add(semantic.Value);
            }
            // The merged measurement keys and the excluded allergen values go into one ordinal set
            // before the result is built.
            scope.RemovedKeys = scope.MergedKeys.Concat(scope.ExcludedObjects).ToHashSet(StringComparer.Ordinal);
            // The with expression copies every other member of the line, and the equipment shrinks
            // to the primary alone.
            NutritionLine result = line with
            {
                Equipment = new[] { scope.Primary },
                Allergens = line.Allergens.Where(scope.KeepsObject).ToArray(),
                Labels = line.Labels.Where(scope.KeepsRelation).ToArray()
            };
            return (result, true);
        }
        /// <summary>
        /// Returns the unit unchanged unless its trimmed text equals a looked-up string, ignoring
        /// case, and the text matches ParenthesizedUnitPattern; in that case it returns a different
        /// looked-up string.
        /// </summary>
        static string NormalizeUnit(string text, string unit)
        {
            if (!unit.Trim().Equals(ResourceStrings.Lookup(172653), StringComparison.OrdinalIgnoreCase) || !ParenthesizedUnitPattern.IsMatch(text))
                return unit;
            return ResourceStrings.Lookup(172643);
        }
        /// <summary>
        /// Each measurement with a unit but no quantity, at least one related label, and a unit
        /// span labelled Unit of kind Ounce or Fluid_Ounce can take its quantity from a single
        /// adjacent ingredient or product span whose whole text matches EmbeddedQuantityPattern.
        /// </summary>
        static (NutritionLine Recipe, bool Changed) TrySplitEmbeddedQuantities(NutritionLine line)
        {
            IngredientSpan unitSpan = default;
            IngredientLinker.SplitScope scope = new();
            if (line.Kind != default)
                return (line, false);
            scope.SpansByKey = line.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey);
            var bytes = Encoding.UTF8.GetBytes(line.Text);
            var spans = line.Ingredients.ToList();
            var measurements = line.Equipment.ToArray();
            var added = new List<IngredientSpan>();
            // Holds the original keys of spans already split, so a later measurement cannot split
            // the same span a second time.
            var consumed = new HashSet<string>(StringComparer.Ordinal);
            // New ids continue past the highest existing index; for indexes 0, 1 and 4 the first
            // new id is 5, and for no spans it is 0.
            var nextId = line.Ingredients.Count == 0 ? 0 : line.Ingredients.Max(Selectors.Instance.GetNameIndex) + 1;
            for (var index = 0; index < line.Equipment.Count; index++)
            {
                var link = new IngredientLinker.QuantityLinkScope();
                link.Parent = scope;
                link.Link = line.Equipment[index];
                // The TryGetValue call writes to unitSpan, which the inner loop then reads for the
                // unit's start offset.
                if (link.Link.Quantity == null && link.Link.Unit != null && line.Labels.Any(link.IsRelated) &&
                    link.Parent.SpansByKey.TryGetValue(link.Link.Unit, out unitSpan) && unitSpan.Label == SpanLabel.Unit && unitSpan.Unit is UnitKind.Ounce or UnitKind.Fluid_Ounce)
                {
                    var candidates = new List<(IngredientSpan Ingredient, int Start, int End, int NameEnd)>();
                    foreach (var current in line.Ingredients)
                    {
                        SpanCapture capture;
                        capture.CapturedSpan = current;
                        TextCapture text;
                        var key = RecipeValidator.FormatSpanKey(capture.CapturedSpan);
                        if (consumed.Contains(key) || capture.CapturedSpan.Label is not (SpanLabel.Ingredient or SpanLabel.Product))
                            continue;
                        // Spans that end after the unit starts are skipped, and the gap must be
                        // whitespace only; an empty gap, as with adjacent spans, passes.
                        if (capture.CapturedSpan.End > unitSpan.Start || !string.IsNullOrWhiteSpace(Encoding.UTF8.GetString(bytes[capture.CapturedSpan.End..unitSpan.Start])))
                            continue;
                        text.Text = Encoding.UTF8.GetString(bytes[capture.CapturedSpan.Start..capture.CapturedSpan.End]);
                        var match = EmbeddedQuantityPattern.Match(text.Text);
                        // The pattern has to cover the span's whole text from its first character.
                        if (!match.Success || match.Index != 0 || match.Length != text.Text.Length)
                            continue;
                        var parsed = AmountParser.ParseIngredientQuantity(match.Groups[ResourceStrings.Lookup(172563)].Value);
                        var values = new[] { parsed.Amount, parsed.Minimum, parsed.Maximum }.Where(Selectors.Instance.HasWeight).Select(Selectors.Instance.GetWeight).ToArray();
                        // The check runs on every present weight value, so a range is kept only
                        // when its smallest value is positive. The candidate records the quantity
                        // group's byte range and the end of the name group.
                        if (values.Length != 0 && values.Min() > 0)
                            candidates.Add((capture.CapturedSpan, GetByteStart(match.Groups[ResourceStrings.Lookup(172563)], ref capture, ref text), GetByteEnd(match.Groups[ResourceStrings.Lookup(172563)], ref capture, ref text), GetByteEnd(match.Groups[ResourceStrings.Lookup(172549)], ref capture, ref text)));
                    }
                    // No candidate or more than one candidate leaves this measurement unchanged.
                    if (candidates.Count == 1)
                    {
                        var candidate = candidates[0];
                        link.Match = candidate;
                        var quantity = new IngredientSpan(nextId++, SpanLabel.Quantity, Encoding.UTF8.GetString(bytes[candidate.Start..candidate.End]), candidate.Start, candidate.End, 1f, null);
                        added.Add(quantity);
                        var position = spans.FindIndex(link.IsMatchedSpan);
                        // The original span keeps its start and is cut back to the end of the
                        // name, and the new quantity span covers the numeric part.
                        var trimmed = candidate.Ingredient with
                        {
                            Text = Encoding.UTF8.GetString(bytes[candidate.Ingredient.Start..candidate.NameEnd]),
                            End = candidate.NameEnd
                        };
                        spans[position] = trimmed;
                        var relinked = link.Link with { Quantity = RecipeValidator.FormatSpanKey(quantity) };
                        measurements[index] = relinked;
                        consumed.Add(RecipeValidator.FormatSpanKey(candidate.Ingredient));
                    }
                }
            }
            if (added.Count == 0)
                return (line, false);
            spans.AddRange(added);
            // The appended quantity spans have to be sorted back among the existing spans by start
            // and then end.
            spans.Sort(Selectors.Instance.CompareSpansByStartThenEnd);
            NutritionLine result = line with
            {
                Ingredients = spans,
                Equipment = measurements
            };
            return (result, true);
        }
        /// <summary>
        /// Applies only when the line has a default Kind, no measurements, exactly one weighed
        /// ingredient, no span of leading kind, and exactly one QuantityPattern match in its text.
        /// </summary>
        static (NutritionLine Recipe, bool Changed) TrySplitQuantityAndUnit(NutritionLine line)
        {
            var scope = new IngredientLinker.UnitSplitScope();
            scope.Recipe = line;
            IngredientSpan[] weighed = scope.Recipe.Ingredients.Where(Selectors.Instance.IsIngredientWeighed).ToArray();
            if (scope.Recipe.Kind != default || scope.Recipe.Equipment.Count != 0 || weighed.Length != 1 || scope.Recipe.Ingredients.Any(Selectors.Instance.IsLeadingKind))
                return (scope.Recipe, false);
            var matches = QuantityPattern.Matches(scope.Recipe.Text);
            if (matches.Count != 1)
                return (scope.Recipe, false);
            var match = matches[0];
            var amountGroup = match.Groups[ResourceStrings.Lookup(172311)];
            var unitGroup = match.Groups[ResourceStrings.Lookup(172326)];
            // Regex group positions are character indexes, and ToByteOffset turns them into the
            // byte offsets that the spans use.
            scope.AmountStart = scope.ToByteOffset(amountGroup.Index);
            var amountEnd = scope.ToByteOffset(amountGroup.Index + amountGroup.Length);
            var unitStart = scope.ToByteOffset(unitGroup.Index);
            scope.UnitEnd = scope.ToByteOffset(unitGroup.Index + unitGroup.Length);
            scope.Bytes = Encoding.UTF8.GetBytes(scope.Recipe.Text);
            var ingredient = weighed[0];
            // If the quantity lies wholly after the ingredient, the gap must match
            // UnitAfterQuantityPattern. If the unit ends before the ingredient, the prefix before
            // the amount must match a looked-up pattern. Any overlap with the ingredient rejects
            // the line.
            if (scope.AmountStart >= ingredient.End)
            {
                var between = Encoding.UTF8.GetString(scope.Bytes[ingredient.End..scope.AmountStart]);
                if (!UnitAfterQuantityPattern.IsMatch(between))
                    return (scope.Recipe, false);
            }
            else if (scope.UnitEnd <= ingredient.Start)
            {
                var before = Encoding.UTF8.GetString(scope.Bytes[..scope.AmountStart]);
                if (!Regex.IsMatch(before, ResourceStrings.Lookup(172323), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                    return (scope.Recipe, false);
            }
            else
                return (scope.Recipe, false);
            // A match for this looked-up pattern anywhere in the text blocks the split.
            if (Regex.IsMatch(scope.Recipe.Text, ResourceStrings.Lookup(172503), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                return (scope.Recipe, false);
            var parsed = AmountParser.ParseIngredientQuantity(amountGroup.Value);
            var values = new[] { parsed.Amount, parsed.Minimum, parsed.Maximum }.Where(Selectors.Instance.HasDecimalValue).Select(Selectors.Instance.GetDecimalValue).ToArray();
            if (values.Length == 0 || values.Min() <= 0)
                return (scope.Recipe, false);
            // At most one existing span may qualify as a split candidate, and that span must fail
            // IsNotComment.
            var existing = scope.Recipe.Ingredients.Where(scope.IsSplitCandidate).ToArray();
            if (existing.Length > 1 || existing.Any(Selectors.Instance.IsNotComment))
                return (scope.Recipe, false);
            var spans = scope.Recipe.Ingredients.ToList();
            var relations = scope.Recipe.Labels.ToList();
            // DefaultIfEmpty(-1) makes the first id 0 when there are no spans.
            var nextId = scope.Recipe.Ingredients.Select(Selectors.Instance.GetCommentIndex).DefaultIfEmpty(-1).Max() + 1;
            if (existing.Length == 1)
            {
                var split = new IngredientLinker.SplitSpanScope();
                split.Span = existing[0];
                // The existing span is cut around the amount-to-unit range, and
                // IsFirstBeforeSecond drops empty pieces. For example, span 0..20 with the amount
                // at 5 and the unit ending at 12 gives the pieces 0..5 and 12..20.
                var parts = new[] { scope.MakeRange(split.Span.Start, scope.AmountStart), scope.MakeRange(scope.UnitEnd, split.Span.End) }.Where(Selectors.Instance.IsFirstBeforeSecond).ToArray();
                split.SpanKey = RecipeValidator.FormatSpanKey(split.Span);
                // The original span and every label touching it are removed, then the loop below
                // adds retargeted copies for each piece.
                spans.RemoveAll(split.IsSpan);
                relations.RemoveAll(split.TouchesSpan);
                for (var part = 0; part < parts.Length; part++)
                {
                    var piece = new IngredientLinker.SplitPartScope();
                    var (start, end) = parts[part];
                    // The first piece keeps the original Id, and every later piece gets a fresh
                    // id.
                    var copy = split.Span with
                    {
                        Id = part == 0 ? split.Span.Id : nextId++,
                        Text = Encoding.UTF8.GetString(scope.Bytes[start..end]),
                        Start = start,
                        End = end
                    };
                    piece.PartKey = RecipeValidator.FormatSpanKey(copy);
                    spans.Add(copy);
                    // Each piece receives its own copies of the original span's outgoing and
                    // incoming labels.
                    relations.AddRange(scope.Recipe.Labels.Where(split.IsOutgoing).Select(piece.RetargetSource));
                    relations.AddRange(scope.Recipe.Labels.Where(split.IsIncoming).Select(piece.RetargetTarget));
                }
            }
            var quantity = new IngredientSpan(nextId++, SpanLabel.Quantity, Encoding.UTF8.GetString(scope.Bytes[scope.AmountStart..amountEnd]), scope.AmountStart, amountEnd, 1f, null);
            // The unit text is lowercased and stripped by a looked-up pattern before it is checked
            // against the weight set.
            var unitText = Regex.Replace(unitGroup.Value.ToLowerInvariant(), ResourceStrings.Lookup(172513), "");
            var weightUnits = new HashSet<string>
            {
                ResourceStrings.Lookup(172445),
                ResourceStrings.Lookup(172435),
                ResourceStrings.Lookup(172422),
                ResourceStrings.Lookup(172421),
                ResourceStrings.Lookup(172474),
                ResourceStrings.Lookup(172464),
                ResourceStrings.Lookup(172062),
                ResourceStrings.Lookup(172038),
                ResourceStrings.Lookup(172032),
                ResourceStrings.Lookup(172094),
                ResourceStrings.Lookup(172088),
                ResourceStrings.Lookup(172254),
                ResourceStrings.Lookup(172274),
                ResourceStrings.Lookup(176848),
                ResourceStrings.Lookup(176843),
                ResourceStrings.Lookup(176838)
            };
            // A unit found in the set is marked as Ounce, and any other unit as Fluid_Ounce.
            var unit = new IngredientSpan(nextId++, SpanLabel.Unit, Encoding.UTF8.GetString(scope.Bytes[unitStart..scope.UnitEnd]), unitStart, scope.UnitEnd, 1f, weightUnits.Contains(unitText) ? UnitKind.Ounce : UnitKind.Fluid_Ounce);
            spans.AddRange([quantity, unit]);
            spans.Sort(Selectors.Instance.CompareSpansByPositionThenOffset);
            var takenKeys = scope.Recipe.Equipment.Select(Selectors.Instance.GetAddText).Concat(scope.Recipe.Allergens.Select(Selectors.Instance.GetAddValue));
            var usedKeys = new HashSet<string>(takenKeys.Concat(spans.Select(RecipeValidator.FormatSpanKey)), StringComparer.Ordinal);
            var measurementKey = ResourceStrings.Lookup(176834);
            // If the base key collides with a measurement text, an allergen value or a span key,
            // the loop tries a looked-up prefix followed by 2, 3 and so on until it finds an
            // unused key.
            for (var suffix = 2; usedKeys.Contains(measurementKey); suffix++)
                measurementKey = $"{ResourceStrings.Lookup(176866)}{suffix}";
            // The new measurement is linked to the weighed ingredient by an AppliesTo label with
            // confidence 1.
            relations.Add(new RichRelation(measurementKey, RecipeValidator.FormatSpanKey(ingredient), RichRelationKind.AppliesTo, 1f));
            var result = scope.Recipe with
            {
                Ingredients = spans,
                Equipment = [new Measurement(measurementKey, RecipeValidator.FormatSpanKey(quantity), RecipeValidator.FormatSpanKey(unit))],
                Labels = relations
            };
            return (result, true);
        }
    }
}
