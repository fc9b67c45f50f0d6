/*
 * Four rewrite passes over a NutritionLine, each returning either the input itself with Mutated
 * false or a `with` copy with Mutated true. The text is turned into UTF-8 bytes, and span and
 * measurement positions are used as byte offsets into that array. TrySplitMergedColumns and
 * TryMergeParenthesizedTerms remove measurements along with the ingredient spans and relations
 * tied to them, and the second also removes allergen groups. TryDropSingleRemainder retargets
 * relations onto a single raw-text span, and TryRecoverSplitValues removes relations between
 * entries that lie on both sides of a measurement. Per-call state lives in helper objects whose
 * predicates are passed to LINQ as method groups, so their fields must be filled before the query
 * that reads them runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Recipes
{
    public static partial class IngredientLinker
    {
        /// <summary>
        /// Marks measurements for exclusion in two cases. The first is a unit from a fixed set
        /// enclosed by parentheses. The second is a measurement after its single target span that
        /// matches one of three note patterns. If any allergen group refers to an excluded word,
        /// the whole pass is abandoned.
        /// </summary>
        private static (NutritionLine Parts, bool Mutated) TrySplitMergedColumns(NutritionLine a)
        {
            IngredientScope scope = new IngredientScope();
            scope.Document = a;
            // These ToDictionary calls throw if two items produce the same key, so keys must be
            // unique within the document.
            scope.Spans = scope.Document.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey, StringComparer.Ordinal);
            scope.Ingredients = scope.Document.Equipment.ToDictionary(Selectors.Instance.GetTextValue, StringComparer.Ordinal);
            scope.TargetSpans = scope.Document.Ingredients.Where(Selectors.Instance.IsIngredientTextual).ToDictionary(RecipeValidator.FormatSpanKey, StringComparer.Ordinal);
            // Only lines with the default Kind and at least one textual span are processed.
            if (scope.Document.Kind != default || scope.TargetSpans.Count == 0)
            {
                return (scope.Document, false);
            }

            // All later slices of this array use byte offsets, so a range outside the UTF-8 length
            // of Text throws.
            byte[] bytes = Encoding.UTF8.GetBytes(scope.Document.Text);
            scope.TargetGroups = scope.Ingredients.Keys.ToDictionary(
                Selectors.Instance.CopyThirdText,
                scope.CollectRelatedIds,
                StringComparer.Ordinal);
            scope.ExcludedIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, Measurement> entry in scope.Ingredients)
            {
                FieldState field = new FieldState();
                field.Context = scope;
                field.SourceId = entry.Key;
                Measurement measurement = entry.Value;
                (int Start, int End)? range = field.Context.FindIngredientRange(measurement);
                field.GroupIds = field.Context.TargetGroups[field.SourceId];
                // A measurement is considered only if it has a range and exactly one related
                // target, so the Single call below cannot fail.
                if (!range.HasValue || field.GroupIds.Count != 1)
                {
                    continue;
                }

                // Despite its name, MaxEnd holds the start of the measurement's range. The before
                // and between slices end at it.
                field.MaxEnd = range.Value.Item1;
                int end = range.Value.Item2;
                IngredientSpan target = field.Context.TargetSpans[field.GroupIds.Single()];
                IngredientSpan quantity = measurement.Quantity != null && field.Context.Spans.TryGetValue(measurement.Quantity, out IngredientSpan foundQuantity) ? foundQuantity : null;
                IngredientSpan unit = measurement.Unit != null && field.Context.Spans.TryGetValue(measurement.Unit, out IngredientSpan foundUnit) ? foundUnit : null;
                string unitText = unit?.Text.Trim().ToLowerInvariant() ?? "";
                IngredientSpan[] preceding = field.Context.TargetSpans.Values.Where(field.EndsWithin).ToArray();
                // Takes the text from the latest stop among the preceding spans up to the
                // measurement start. If no span precedes it, the result is empty. A stop beyond
                // MaxEnd would make the range expression throw.
                string before = preceding.Length == 0 ? "" : Encoding.UTF8.GetString(bytes[preceding.Max(x => Selectors.Instance.GetTextStop(x))..field.MaxEnd]);
                // Covers everything from the measurement's end to the end of the text, so it is
                // used below both to look for a closing ')' and to check for trailing blanks.
                string after = Encoding.UTF8.GetString(bytes[end..]);
                // A listed unit inside '(' before and ')' after is dropped only when at least one
                // other measurement remains.
                if (new HashSet<string>(StringComparer.Ordinal)
                    {
                        ResourceStrings.Lookup(194326),
                        ResourceStrings.Lookup(194305),
                        ResourceStrings.Lookup(194361),
                        ResourceStrings.Lookup(194357),
                        ResourceStrings.Lookup(194350),
                        ResourceStrings.Lookup(194345),
                        ResourceStrings.Lookup(194337),
                        ResourceStrings.Lookup(194525),
                        ResourceStrings.Lookup(194518),
                        ResourceStrings.Lookup(194515),
                        ResourceStrings.Lookup(194509),
                        ResourceStrings.Lookup(194504),
                        ResourceStrings.Lookup(194500),
                        ResourceStrings.Lookup(194496)
                    }.Contains(unitText) && before.Contains('(') && after.Contains(')') && field.Context.Ingredients.Count > 1)
                {
                    field.Context.ExcludedIds.Add(field.SourceId);
                }
                else if (field.MaxEnd >= target.End && field.Context.Ingredients.Keys.Any(field.IsOtherTargetInGroup))
                {
                    // This branch is reached only when the measurement starts at or after its
                    // target's end and another key belongs to the same group. `between` is the
                    // text that separates the target from the measurement.
                    string between = Encoding.UTF8.GetString(bytes[target.End..field.MaxEnd]);
                    // Requires no unit, a pattern match on the gap, and a case-insensitive match
                    // on the trailing text.
                    bool isLetterNote = unit == null && System.Text.RegularExpressions.Regex.IsMatch(between, ResourceStrings.Lookup(194557), System.Text.RegularExpressions.RegexOptions.CultureInvariant) && System.Text.RegularExpressions.Regex.IsMatch(
                        after,
                        ResourceStrings.Lookup(194549),
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
                    // Requires no unit, a case-insensitive match on the gap, and nothing but
                    // whitespace after the measurement.
                    bool isOunceNote = unit == null && System.Text.RegularExpressions.Regex.IsMatch(between, ResourceStrings.Lookup(194453), System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant) && string.IsNullOrWhiteSpace(after);
                    // Requires a quantity that parses to exactly zero, one of two unit texts, a
                    // gap match and an empty tail. Any one of the three flags is enough to exclude
                    // the measurement.
                    bool isZeroCups = quantity != null && AmountParser.ParseIngredientQuantity(quantity.Text).Amount == 0m && (unitText == ResourceStrings.Lookup(194479) || unitText == ResourceStrings.Lookup(194124)) && System.Text.RegularExpressions.Regex.IsMatch(between, ResourceStrings.Lookup(133926), System.Text.RegularExpressions.RegexOptions.CultureInvariant) && string.IsNullOrWhiteSpace(after);
                    if (isLetterNote || isOunceNote || isZeroCups)
                    {
                        field.Context.ExcludedIds.Add(field.SourceId);
                    }
                }
            }

            // With nothing excluded, the input is returned unchanged.
            if (scope.ExcludedIds.Count == 0)
            {
                return (scope.Document, false);
            }

            // Allergens are never rewritten by this pass, so it gives up instead of leaving groups
            // that point at removed words.
            if (scope.Document.Allergens.Any(scope.HasExcludedWord))
            {
                return (scope.Document, false);
            }

            // This is the list of measurements that survive, and it is stored as Equipment in the
            // result.
            Measurement[] kept = scope.Document.Equipment.Where(scope.IsNotExcluded).ToArray();
            // Collects every text id still referenced by a surviving measurement.
            scope.SkippedIds = kept.SelectMany(Selectors.Instance.GetTextPair).Where(Selectors.Instance.HasTextValue).ToHashSet(StringComparer.Ordinal);
            // Excluded measurements' ingredient values are dropped only when no kept measurement
            // still uses them, so spans that are shared survive.
            scope.ExcludedKeys = scope.ExcludedIds.SelectMany(scope.GetIngredientValues).Where(scope.IsNotSkipped).ToHashSet(StringComparer.Ordinal);
            scope.BlockedIds = scope.ExcludedIds
                .Concat(scope.ExcludedKeys)
                .ToHashSet(StringComparer.Ordinal);
            // Ingredient spans, measurements and relations are filtered, and the other members are
            // copied from the input as they are.
            NutritionLine result = scope.Document with
            {
                Ingredients = scope.Document.Ingredients.Where(scope.IsKeyNotExcluded).ToArray(),
                Equipment = kept,
                Labels = scope.Document.Labels.Where(scope.IsRelationNotBlocked).ToArray()
            };
            return (result, true);
        }

        /// <summary>
        /// Drops the terms inside the outermost parenthesis pair. It requires exactly one reference
        /// span that ends within the limits and all other textual spans inside them. A relation
        /// must point to the reference, and some inside span must repeat the reference's text.
        /// Affected allergen groups are closed transitively.
        /// </summary>
        private static (NutritionLine Parts, bool Mutated) TryMergeParenthesizedTerms(NutritionLine a)
        {
            MergeState state = new MergeState();
            if (a.Kind != default)
            {
                return (a, false);
            }

            state.Bytes = Encoding.UTF8.GetBytes(a.Text);
            // StartLimit is the first '(' byte and EndLimit is the last ')' byte, so nested or
            // repeated pairs are treated as one outer range.
            state.StartLimit = Array.IndexOf(state.Bytes, (byte)'(');
            state.EndLimit = Array.LastIndexOf(state.Bytes, (byte)')');
            // The slices run only after the ordering checks pass, because the || operator
            // short-circuits. The pass stops if the text after ')' matches one pattern or if the
            // text inside fails the other.
            if (state.StartLimit < 0 || state.EndLimit <= state.StartLimit || System.Text.RegularExpressions.Regex.IsMatch(Encoding.UTF8.GetString(state.Bytes[(state.EndLimit + 1)..]), ResourceStrings.Lookup(133407), System.Text.RegularExpressions.RegexOptions.CultureInvariant) || !System.Text.RegularExpressions.Regex.IsMatch(Encoding.UTF8.GetString(state.Bytes[(state.StartLimit + 1)..state.EndLimit]), ResourceStrings.Lookup(133388), System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant))
            {
                return (a, false);
            }

            IngredientSpan[] textual = a.Ingredients.Where(Selectors.Instance.IsIngredientTextLike).ToArray();
            state.ReferenceSpans = textual.Where(state.EndsWithinLimit).ToArray();
            IngredientSpan[] inside = textual.Where(state.IsInsideLimits).ToArray();
            // Requires one reference span, at least one inside span, and counts that add up to the
            // full textual total.
            if (state.ReferenceSpans.Length != 1 || inside.Length == 0 || (state.ReferenceSpans.Length + inside.Length) != textual.Length)
            {
                return (a, false);
            }

            state.SourceIds = a.Equipment.Select(Selectors.Instance.GetTextLine).ToHashSet(StringComparer.Ordinal);
            if (!a.Labels.Any(state.IsRelationToReference))
            {
                return (a, false);
            }

            if (!inside.Any(state.HasSameTextAsReference))
            {
                return (a, false);
            }

            // Ingredient span keys within the range and the labels of measurements that use them
            // make up the first excluded words.
            state.ExcludedKeys = a.Ingredients
                .Where(state.IsWithinRange)
                .Select(RecipeValidator.FormatSpanKey)
                .ToHashSet(StringComparer.Ordinal);
            state.ExcludedIds = a.Equipment
                .Where(state.HasExcludedIngredient)
                .Select(Selectors.Instance.GetTextLabel)
                .ToHashSet(StringComparer.Ordinal);
            state.ExcludedGroupIds = new HashSet<string>(StringComparer.Ordinal);
            // Repeats until a pass adds no new group id. Termination is guaranteed because the set
            // only grows and the allergens are finite. A group tagging only excluded words is
            // added on one pass, and a group that tags that group's value can only be seen once
            // ExcludedWords is rebuilt on the next pass.
            for (bool changed = true; changed;)
            {
                ClosureState closure = new ClosureState();
                closure.Context = state;
                changed = false;
                closure.ExcludedWords = closure.Context.ExcludedKeys.Concat(closure.Context.ExcludedIds).Concat(closure.Context.ExcludedGroupIds).ToHashSet(StringComparer.Ordinal);
                foreach (SemanticObject group in a.Allergens.Where(closure.IsGroupWithExcludedWord))
                {
                    // A selected group with even one tag outside the excluded words cannot be
                    // removed cleanly, so the whole pass is abandoned.
                    if (!group.Tags.All(closure.ExcludedWords.Contains))
                    {
                        return (a, false);
                    }

                    // Add returns false for ids that are already present, so `changed` only
                    // becomes true when something new is added.
                    changed |= closure.Context.ExcludedGroupIds.Add(group.Value);
                }
            }

            // BlockedIds is the union used by the relation filter, covering span keys, measurement
            // labels and group ids.
            state.BlockedIds = state.ExcludedKeys.Concat(state.ExcludedIds).Concat(state.ExcludedGroupIds).ToHashSet(StringComparer.Ordinal);
            NutritionLine result = a with
            {
                Ingredients = a.Ingredients.Where(state.IsKeyNotExcluded).ToArray(),
                Equipment = a.Equipment.Where(state.IsNotExcluded).ToArray(),
                Allergens = a.Allergens.Where(state.IsGroupNotExcluded).ToArray(),
                Labels = a.Labels.Where(state.IsRelationNotBlocked).ToArray()
            };
            return (result, true);
        }

        /// <summary>
        /// When exactly one matched span is a raw-text match and at least one is not, relations are
        /// retargeted onto that raw span.
        /// </summary>
        private static (NutritionLine Parts, bool Mutated) TryDropSingleRemainder(NutritionLine a)
        {
            RelationRetargeter retargeter = new RelationRetargeter();
            IngredientSpan[] matched = a.Ingredients.Where(Selectors.Instance.IsIngredientMatched).ToArray();
            IngredientSpan[] raw = matched.Where(Selectors.Instance.IsRawTextMatch).ToArray();
            retargeter.TargetIds = matched
                .Except(raw)
                .Select(RecipeValidator.FormatSpanKey)
                .ToHashSet(StringComparer.Ordinal);
            // Zero or several raw spans make the replacement ambiguous, and without non-raw
            // targets there is nothing to redirect.
            if (raw.Length != 1 || retargeter.TargetIds.Count == 0)
            {
                return (a, false);
            }

            retargeter.SourceIds = a.Equipment.Select(Selectors.Instance.GetMatchText).ToHashSet(StringComparer.Ordinal);
            retargeter.ReplacementId = RecipeValidator.FormatSpanKey(raw[0]);
            retargeter.Rewritten = false;
            // ToArray forces RetargetRelation to run over every label before Rewritten is read. A
            // lazy Select would leave the flag unset.
            RichRelation[] labels = a.Labels.Select(retargeter.RetargetRelation).ToArray();
            if (!retargeter.Rewritten)
            {
                return (a, false);
            }

            // Only Labels changes. The spans and measurements stay as they are.
            NutritionLine result = a with { Labels = labels };
            return (result, true);
        }

        /// <summary>
        /// Removes relations from a measurement's entry to the entries before it. This happens when
        /// exactly one related entry follows the measurement, that entry is the nearest one after
        /// it, and nothing but modifiers, preparations or non-alphanumerics lies between them.
        /// </summary>
        private static (NutritionLine Parts, bool Mutated) TryRecoverSplitValues(NutritionLine a)
        {
            RecipeResolver resolver = new RecipeResolver();
            resolver.Document = a;
            // These dictionaries use the default comparer and throw on duplicate keys.
            resolver.Spans = resolver.Document.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey);
            resolver.TargetSpans = resolver.Spans
                .Where(Selectors.Instance.IsIngredientEntryValue)
                .ToDictionary(Selectors.Instance.GetEntryName, Selectors.Instance.GetEntryValueSpan);
            resolver.Ingredients = resolver.Document.Equipment.ToDictionary(Selectors.Instance.GetEntryTextValue);
            resolver.Groups = resolver.Document.Allergens.ToDictionary(Selectors.Instance.GetEntryObjectValue);
            // At least two value spans and two measurements are needed for a split to exist.
            if (resolver.TargetSpans.Count < 2 || resolver.Ingredients.Count < 2)
            {
                return (resolver.Document, false);
            }

            resolver.IngredientRanges = resolver.Ingredients.ToDictionary(Selectors.Instance.GetLineEntryKey, resolver.GetRangeOfEntry);
            Dictionary<string, string[]> related = resolver.Ingredients.Keys.ToDictionary(Selectors.Instance.CopyFourthText, resolver.GetRelatedIds);
            resolver.BlockedPairs = new HashSet<(string, string)>();
            byte[] bytes = Encoding.UTF8.GetBytes(resolver.Document.Text);
            foreach (KeyValuePair<string, string[]> entry in related)
            {
                RangeFilter filter = new RangeFilter();
                filter.Resolver = resolver;
                filter.TargetId = entry.Key;
                // The indexer throws if a key from CopyFourthText has no entry in
                // IngredientRanges.
                filter.Range = filter.Resolver.IngredientRanges[filter.TargetId];
                if (filter.Range.HasValue && entry.Value.Length >= 2)
                {
                    string[] before = entry.Value.Where(filter.EndsBeforeRangeStart).ToArray();
                    string[] after = entry.Value.Where(filter.StartsAfterRangeEnd).ToArray();
                    // Related ids must exist on both sides of the range, with exactly one after
                    // it.
                    if (before.Length != 0 && after.Length == 1)
                    {
                        // Orders the entries after the range by start, then end, then index.
                        // FirstOrDefault yields a null Key when there are none.
                        KeyValuePair<string, IngredientSpan> first = filter.Resolver.TargetSpans
                            .Where(filter.IsEntryAfterRange)
                            .OrderBy(x => Selectors.Instance.GetEntryValueStart(x))
                            .ThenBy(x => Selectors.Instance.GetEntryValueEnd(x))
                            .ThenBy(x => Selectors.Instance.GetEntryValueIndex(x))
                            .FirstOrDefault();
                        // This lookup runs before the nearest-entry check and throws if the id is
                        // not a target span.
                        filter.ReferenceSpan = filter.Resolver.TargetSpans[after[0]];
                        if (first.Key != null && first.Key == after[0])
                        {
                            // Slicing an array with a range allocates a copy, so the filling below
                            // leaves `bytes` intact for later entries.
                            byte[] gap = bytes[filter.Range.Value.Item2..filter.ReferenceSpan.Start];
                            foreach (IngredientSpan span in filter.Resolver.Document.Ingredients.Where(filter.IsModifierOrPreparationInRange))
                            {
                                // Offsets are made relative to the gap. For example, a range
                                // ending at 40 and a span at 43..50 blanks gap positions 3 through
                                // 9. A span that extends past the gap would make Array.Fill throw.
                                Array.Fill(gap, (byte)' ', span.Start - filter.Range.Value.Item2, span.End - span.Start);
                            }

                            // Decodes the blanked gap. Any remaining letter or digit means the two
                            // sides are separate, so no pair is blocked.
                            if (!Encoding.UTF8.GetString(gap).Any(char.IsLetterOrDigit))
                            {
                                foreach (string id in before)
                                {
                                    ReferenceFilter reference = new ReferenceFilter();
                                    reference.Filter = filter;
                                    reference.TargetId = id;
                                    // A pair (entry, earlier id) is recorded only if some relation
                                    // matches the reference predicate.
                                    if (reference.Filter.Resolver.Document.Labels.Any(reference.IsReferenceBeforeRange))
                                    {
                                        reference.Filter.Resolver.BlockedPairs.Add((reference.Filter.TargetId, reference.TargetId));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (resolver.BlockedPairs.Count == 0)
            {
                return (resolver.Document, false);
            }

            // Only the relations named by a blocked pair are removed, and every other member is
            // copied from the input.
            RichRelation[] labels = resolver.Document.Labels.Where(resolver.IsNotBlockedRelation).ToArray();
            NutritionLine result = resolver.Document with { Labels = labels };
            return (result, true);
        }
    }
}
