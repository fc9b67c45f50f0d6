/*
 * Rewrites one nutrition line's grouping objects in up to three passes over the UTF-8 bytes of its
 * text, treating span Start and End values as byte offsets. The first pass can group one adjacent
 * pair of separator spans into a new Alternative object when the text between them opens an
 * unclosed parenthesis matching one of two patterns. The second pass extends qualifying
 * Alternative objects by one later span, and the third can fold one Conjoined object under a
 * component-of anchor, retargeting its relations. A SpanGapScope holds the span lookup, the text
 * bytes and the already-grouped keys across all three passes, and the returned flag reports
 * whether any pass changed the line.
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
        /// <summary>
        /// Each pass works on the line the previous pass produced, and the result is the input with
        /// false unless some pass rewrites it.
        /// </summary>
        private static (NutritionLine Extraction, bool Changed) NormalizeIngredient(NutritionLine line)
        {
            SpanGapScope state = new();
            // A line with a non-default Kind is returned untouched.
            if (line.Kind != default)
            {
                return (line, false);
            }

            // Keys come from FormatSpanKey, and ToDictionary throws if two separator spans format
            // to the same key.
            state.SpanById = line.Ingredients.Where(Selectors.Instance.IsIngredientSeparator)
                .ToDictionary(RecipeValidator.FormatSpanKey);
            state.Bytes = System.Text.Encoding.UTF8.GetBytes(line.Text);
            var changed = false;
            // Names starts with every word the existing objects already claim, so spans that are
            // already grouped are never paired again; later passes add to this set.
            state.Names = line.Allergens.SelectMany(Selectors.Instance.GetSeparatorWords).ToHashSet(StringComparer.Ordinal);
            // Sorting by start, then end, then slot gives a fixed pairing order, and Zip with
            // Skip(1) visits neighbours only: spans A, B, C yield (A,B) and (B,C).
            var spans = state.SpanById.Values
                .OrderBy(Selectors.Instance.GetSeparatorStart)
                .ThenBy(Selectors.Instance.GetSeparatorEnd)
                .ThenBy(Selectors.Instance.GetSeparatorSlot)
                .ToArray();
            foreach (var pair in spans.Zip(spans.Skip(1)))
            {
                var pairState = new SpanPairWindow();
                pairState.Pair = pair;
                pairState.FirstKey = RecipeValidator.FormatSpanKey(pair.Item1);
                pairState.SecondKey = RecipeValidator.FormatSpanKey(pair.Item2);
                if (state.Names.Contains(pairState.FirstKey) || state.Names.Contains(pairState.SecondKey)) { continue; }
                // Overlapping spans leave no gap to inspect.
                if (pair.Item1.End > pair.Item2.Start) { continue; }
                var between = Encoding.UTF8.GetString(state.Bytes[pair.Item1.End..pair.Item2.Start]);
                // Only the last '(' in the gap counts, and it must still be open where the second
                // span begins, as in "A ( B".
                var openIndex = between.LastIndexOf('(');
                if (openIndex < 0 || between.Substring(openIndex + 1).Contains(')')) { continue; }
                var asClaim = Regex.IsMatch(between.Substring(openIndex + 1), ResourceStrings.Lookup(192383), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                // GetByteCount turns the character index just past '(' back into a byte offset, so
                // it lines up with span positions.
                var innerStart = pair.Item1.End + Encoding.UTF8.GetByteCount(between.Substring(0, openIndex + 1));
                var maskedBytes = state.Bytes[innerStart..pair.Item2.Start].ToArray();
                foreach (var span in line.Ingredients)
                {
                    // Modifier, quantity and unit/preparation spans lying wholly inside the
                    // parenthesis are blanked with spaces, so the second pattern sees only the
                    // remaining words; the byte count is unchanged, so offsets stay aligned.
                    if (span.Start < innerStart || span.End > pair.Item2.Start || span.Label is not (Paprika.Shared.Nutrition.SpanLabel.Modifier or Paprika.Shared.Nutrition.SpanLabel.Quantity or Paprika.Shared.Nutrition.SpanLabel.UnitFormPreparation))
                        continue;
                    Array.Fill(maskedBytes, (byte)' ', span.Start - innerStart, span.End - span.Start);
                }

                pairState.SourceKeys = line.Equipment.Select(Selectors.Instance.GetSeparatorText).ToHashSet(StringComparer.Ordinal);
                var relationTargets = line.Labels
                    .Where(pairState.AppliesFromSource)
                    .Select(Selectors.Instance.GetSeparatorTarget)
                    .ToHashSet(StringComparer.Ordinal);
                // This route also needs the first span, but not the second, to be the target of a
                // label that passes AppliesFromSource.
                var synonymClaim = relationTargets.Contains(pairState.FirstKey) && !relationTargets.Contains(pairState.SecondKey) && Regex.IsMatch(Encoding.UTF8.GetString(maskedBytes), ResourceStrings.Lookup(192428), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (!asClaim && !synonymClaim)
                {
                    continue;
                }
                var rest = Encoding.UTF8.GetString(state.Bytes[pair.Item2.End..]);
                // The window runs from the second span to the first ')' after it; with no ')' the
                // pair is not grouped.
                var closeIndex = rest.IndexOf(')');
                if (closeIndex < 0) { continue; }
                pairState.Limit = pair.Item2.End + Encoding.UTF8.GetByteCount(rest.Substring(0, closeIndex));
                // If any sorted span passes IsInWindow, the pair is not grouped.
                if (spans.Any(pairState.IsInWindow))
                {
                    continue;
                }
                // A new name must avoid every span key, equipment value and object text already in
                // use; the first retry appends 2, then 3, and so on.
                var used = line.Ingredients.Select(RecipeValidator.FormatSpanKey)
                    .Concat(line.Equipment.Select(Selectors.Instance.GetSeparatorValue))
                    .Concat(line.Allergens.Select(Selectors.Instance.GetSeparatorObjectText))
                    .ToHashSet(StringComparer.Ordinal);
                var name = ResourceStrings.Lookup(192079);
                var increment = 1;
                while (used.Contains(name)) name = $"{ResourceStrings.Lookup(192115)}{++increment}";
                var grouped = line with { Allergens = line.Allergens.Append(new SemanticObject(name, Paprika.Shared.Nutrition.SemanticObjectKind.Alternative, new[] { pairState.FirstKey, pairState.SecondKey })).ToArray() };
                line = grouped;
                // Both keys are marked as grouped, and break ends the pass, so a call adds at most
                // one object here.
                state.Names.Add(pairState.FirstKey);
                state.Names.Add(pairState.SecondKey);
                changed = true; break;
            }

            var semanticObjects = new List<SemanticObject>();
            foreach (var semanticObject in line.Allergens)
            {
                var objectState = new RelationTargetContext();
                objectState.Scope = state;
                objectState.Object = semanticObject;
                // Only Alternative objects with two or more tags, all of them known spans, and
                // with at least one label passing AppliesToObject are considered.
                if (objectState.Object.Kind == Paprika.Shared.Nutrition.SemanticObjectKind.Alternative && objectState.Object.Tags.Count >= 2
                    && objectState.Object.Tags.All(state.SpanById.ContainsKey)
                    && line.Labels.Any(objectState.AppliesToObject))
                {
                    var filter = new RegexSpanFilter();
                    filter.Context = objectState;
                    // Only spans that start after the last member's end may extend the object.
                    filter.StartBound = objectState.Object.Tags.Max(state.GetEnd);
                    var unresolved = state.SpanById.Where(filter.MatchesRegexRange)
                        .Select(Selectors.Instance.GetEntryKey).ToArray();
                    // With zero or several candidates the object is kept unchanged; with exactly
                    // one, that span is appended and marked as grouped.
                    if (unresolved.Length == 1)
                    {
                        var extended = objectState.Object with { Tags = objectState.Object.Tags.Append(unresolved[0]).ToArray() };
                        objectState.Object = extended;
                        state.Names.Add(unresolved[0]);
                        changed = true;
                    }
                }
                // Every object, extended or not, is re-added in its original order.
                semanticObjects.Add(objectState.Object);
            }
            var withObjects = line with { Allergens = semanticObjects };
            line = withObjects;

            // Keyed by object text; ToDictionary throws if two objects share the same text.
            var objectsByValue = line.Allergens.ToDictionary(Selectors.Instance.GetEntryText);
            foreach (var relation in line.Labels.Where(Selectors.Instance.IsComponentOf))
            {
                var matcher = new NameMatcher();
                matcher.Anchor = relation;
                var rewriter = new AlternativeRewriter();
                rewriter.Matcher = matcher;
                // The relation's source must name a Conjoined object with at least two tags, and
                // its target must be a known span, which serves as the anchor.
                if (!objectsByValue.TryGetValue(matcher.Anchor.Source, out rewriter.Target) || !state.SpanById.TryGetValue(matcher.Anchor.Target, out var anchorSpan)
                    || rewriter.Target.Kind != Paprika.Shared.Nutrition.SemanticObjectKind.Conjoined || rewriter.Target.Tags.Count < 2)
                    continue;
                if (!rewriter.Target.Tags.All(state.SpanById.ContainsKey) || line.Allergens.Any(matcher.ContainsName)) continue;
                var members = rewriter.Target.Tags.Select(state.GetSpan).ToArray();
                var ordered = members.OrderBy(Selectors.Instance.GetEntryStart).ToArray();
                // Ordered by start, no neighbouring pair of members may fail the HasNoSeparator
                // check.
                if (ordered.Zip(ordered.Skip(1)).Any(state.HasNoSeparator)) continue;
                var membersStart = members.Min(Selectors.Instance.GetEntryBegin);
                var membersEnd = members.Max(Selectors.Instance.GetEntryFinish);
                var gap = Encoding.UTF8.GetString(SliceBytes(state.Bytes, anchorSpan.End, membersStart));
                var tail = Encoding.UTF8.GetString(state.Bytes[membersEnd..]);
                // The anchor must end at or before the first member, the trimmed text between them
                // must equal the looked-up string exactly, and the text after the last member must
                // match the tail pattern.
                if (anchorSpan.End > membersStart || gap.Trim() != ResourceStrings.Lookup(192020) || !Regex.IsMatch(tail, ResourceStrings.Lookup(192018))) continue;
                var appliesTo = line.Labels.Where(matcher.IsAppliesToAnchor).ToArray();
                if (appliesTo.Length == 0) continue;
                rewriter.AppliesToSet = appliesTo.Select(Selectors.Instance.GetEntrySource).ToHashSet(StringComparer.Ordinal);
                if (!line.Labels.Where(matcher.IsRelatedToAnchor).All(rewriter.IsAnchorOrAppliesToSet)) continue;
                // Labels that are not related to the anchor are kept, and each applies-to label is
                // added again pointing at the object's value unless a label with the same source
                // and target is already there.
                var relations = line.Labels.Where(matcher.IsUnrelatedToAnchor).ToList();
                foreach (var appliesRelation in appliesTo)
                {
                    var relationMatcher = new RelationMatcher();
                    relationMatcher.Parent = rewriter;
                    relationMatcher.Relation = appliesRelation;
                    if (relations.Any(relationMatcher.SameSourceAndTarget)) continue;
                    var retargeted = relationMatcher.Relation with { Target = relationMatcher.Parent.Target.Value };
                    relations.Add(retargeted);
                }
                // The merge drops the anchor span, maps every object through AsAlternative and
                // replaces the labels; break limits this pass to one merge per call.
                var merged = line with
                {
                    Ingredients = line.Ingredients.Where(matcher.KeyDiffersFromAnchor).ToArray(),
                    Allergens = line.Allergens.Select(rewriter.AsAlternative).ToArray(),
                    Labels = relations
                };
                line = merged;
                changed = true;
                break;
            }

            return (line, changed);
        }
    }
}
