/*
 * Each method takes one NutritionLine and returns a tuple of the line and a flag: on any failed
 * check it returns the input unchanged with false, otherwise a copy made with `with` and true.
 * Spans in Ingredients are matched to Equipment quantities and units, Allergens tags and Labels
 * endpoints through the key built by RecipeValidator.FormatSpanKey. Span Start and End are UTF-8
 * byte offsets, so regex character indices are converted with GetByteCount before they are
 * compared. The methods share no state and can run in any order.
 */
using System.Collections.Generic;
using System.Linq;
using Paprika.Shared.Nutrition;

namespace Recipes
{
    public static partial class IngredientLinker
    {
        private static (NutritionLine, bool) TryParseCountUnitPair(NutritionLine line)
        {
            // ToDictionary throws if two ingredient spans produce the same key, so keys are
            // assumed unique within a line.
            var spans = line.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey);
            // Bails out unless there are exactly two equipment entries, both with a quantity and a
            // unit key that resolve to spans, and both using the same unit key.
            if (line.Equipment.Count != 2
                || line.Equipment.Any(i => i.Quantity == null || i.Unit == null || !spans.ContainsKey(i.Quantity) || !spans.ContainsKey(i.Unit))
                || line.Equipment.Select(i => i.Unit).Distinct().Count() != 1)
                return (line, false);

            // Sorting by the quantity span's start makes `first` the earlier quantity in the text,
            // which is treated as the low end of the range and `second` as the anchor.
            var measurements = line.Equipment.OrderBy(i => spans[i.Quantity].Start).ToArray();
            var first = measurements[0];
            var second = measurements[1];
            var low = spans[first.Quantity];
            var anchor = spans[second.Quantity];
            // Taking the unit from `first` is enough because the Distinct check above guarantees
            // both entries share it.
            var unit = spans[first.Unit];
            // Only count-type units form this kind of range.
            if (unit.Unit != UnitKind.Count)
                return (line, false);

            var candidates = line.Ingredients
                .Where(i => !i.Unit.HasValue)
                .OrderBy(i => i.Start)
                .ThenBy(i => i.End)
                .ToArray();
            // Exactly one unitless span must lie wholly between the anchor's end and the unit's
            // start. For example, with quantities at bytes 0–1 and 4–5 and the unit at 12–17, the
            // gap span must fall inside 5..12.
            var gaps = candidates.Where(i => i.Start >= anchor.End && i.End <= unit.Start).ToArray();
            if (gaps.Length != 1)
                return (line, false);

            var gap = gaps[0];
            var bytes = System.Text.Encoding.UTF8.GetBytes(line.Text);
            // The bytes between the two quantities must match resource pattern 18635, ignoring
            // case. Only ASCII spaces, tabs and line breaks may separate the anchor, the gap and
            // the unit.
            if (!System.Text.RegularExpressions.Regex.IsMatch(System.Text.Encoding.UTF8.GetString(SliceBytes(bytes, low.End, anchor.Start)), ResourceStrings.Lookup(18635), System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant) ||
                bytes[anchor.End..gap.Start].Any(i => i is not ((int)' ' or (int)'\t' or (int)'\r' or (int)'\n')) ||
                bytes[gap.End..unit.Start].Any(i => i is not ((int)' ' or (int)'\t' or (int)'\r' or (int)'\n')))
            {
                return (line, false);
            }

            // Both quantities must parse as single values with low strictly below high. With "2"
            // and "3" the check passes, while "3" and "2", or "3" and "3", return false.
            var lowAmount = AmountParser.ParseIngredientQuantity(low.Text);
            var highAmount = AmountParser.ParseIngredientQuantity(anchor.Text);
            if (!(lowAmount.Kind == QuantityKind.Single && lowAmount.Amount is { } lowValue && highAmount.Kind == QuantityKind.Single && highAmount.Amount is { } highValue && lowValue < highValue))
                return (line, false);

            var terms = new System.Collections.Generic.HashSet<string>([first.Name, second.Name], System.StringComparer.Ordinal);
            // Aborts if either equipment name already appears in a relation or collides with the
            // key of a unitless span, because the new range object would then be ambiguous.
            if (line.Labels.Any(i => terms.Contains(i.Source) || terms.Contains(i.Target)) || candidates.Any(i => terms.Contains(RecipeValidator.FormatSpanKey(i))))
                return (line, false);

            // SetEquals matches objects whose tags are exactly the two equipment names in any
            // order. More than one such object cannot be resolved, so that case returns false.
            var existing = line.Allergens.Where(i => terms.SetEquals(i.Tags)).ToArray();
            IReadOnlyList<SemanticObject> semantics;
            string keyId;
            if (existing.Length > 1)
                return (line, false);
            else if (existing.Length == 1)
            {
                keyId = existing[0].Value;
                // An existing object is reused and only its Kind is switched to Range, so any
                // relations that already point at its Value stay valid.
                semantics = [.. line.Allergens.Select(i => i.Value == keyId ? i with { Kind = SemanticObjectKind.Range } : i)];
            }
            else
            {
                // Collects every span key, equipment name and object value so the new id cannot
                // clash with any of them.
                var used = spans.Keys.Concat(line.Equipment.Select(i => i.Name)).Concat(line.Allergens.Select(i => i.Value)).ToHashSet(System.StringComparer.Ordinal);
                keyId = ResourceStrings.Lookup(17940);
                // If base id 17940 is taken, candidates built from prefix 23752 with counters 2,
                // 3, and so on are tried until one is unused.
                for (var counter = 2; used.Contains(keyId); counter++)
                    keyId = $"{ResourceStrings.Lookup(23752)}{counter}";
                semantics = [.. line.Allergens, new SemanticObject(keyId, SemanticObjectKind.Range, new[] { first.Name, second.Name })];
            }

            // Links the range object to the gap span through an AppliesTo relation with weight
            // 1.0.
            var result = line with
            {
                Allergens = semantics,
                Labels = [.. line.Labels, new RichRelation(keyId, RecipeValidator.FormatSpanKey(gap), RichRelationKind.AppliesTo, 1.0f)],
            };
            return (result, true);
        }

        private static (NutritionLine, bool) TryMergeGroupedItems(NutritionLine line)
        {
            if (line.Kind != LineKind.Ingredient)
                return (line, false);

            // Pattern 23112 must match, and its named group 23140 must also match pattern 23068,
            // ignoring case.
            var m = System.Text.RegularExpressions.Regex.Match(line.Text, ResourceStrings.Lookup(23112), System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (!m.Success || !System.Text.RegularExpressions.Regex.IsMatch(m.Groups[ResourceStrings.Lookup(23140)].Value, ResourceStrings.Lookup(23068), System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant))
                return (line, false);

            // Converts the match bounds to byte offsets. For example, if "é" (two bytes) precedes
            // the match, a character index of 3 becomes byte offset 4.
            var rangeStart = System.Text.Encoding.UTF8.GetByteCount(line.Text[..m.Index]);
            var rangeEnd = System.Text.Encoding.UTF8.GetByteCount(line.Text[..(m.Index + m.Length)]);
            if (!line.Ingredients.Any(i => i.Start < rangeEnd))
                return (line, false);

            // Selects spans that overlap or merely touch the matched byte range, since both bounds
            // are inclusive. At least one such span is needed, and at least one span must remain
            // outside it, or nothing is changed.
            var ids = line.Ingredients.Where(i => i.End >= rangeStart && i.Start <= rangeEnd).Select(RecipeValidator.FormatSpanKey).ToHashSet(System.StringComparer.Ordinal);
            if (ids.Count == 0 || !line.Ingredients.Any(i => !ids.Contains(RecipeValidator.FormatSpanKey(i))))
                return (line, false);

            // Equipment entries whose quantity or unit refers to a removed span are dropped too,
            // and their names join the excluded keys.
            var excludedNames = line.Equipment.Where(i => ids.Contains(i.Quantity) || ids.Contains(i.Unit)).Select(i => i.Name).ToHashSet(System.StringComparer.Ordinal);
            var excluded = ids.ToHashSet(System.StringComparer.Ordinal);
            excluded.UnionWith(excludedNames);
            Dictionary<string, string> aliases = new(System.StringComparer.Ordinal);
            // Follows alias links until a key has no alias or maps to itself.
            string ResolveAlias(string key) => aliases.TryGetValue(key, out var target) && target != key ? ResolveAlias(target) : key;
            var semantics = line.Allergens.ToList();
            // Repeats until a pass changes nothing. Each pass rewrites tags through aliases and
            // drops excluded keys. An object left with no tags becomes excluded, and one left with
            // a single tag becomes an alias for that tag; both leave the list, and either can
            // alter objects that reference them. For example, with E1 excluded, R[E1,E2] becomes
            // an alias of E2, and S[R,E3] turns into S[E2,E3] on the next pass.
            while (true)
            {
                var changed = false;
                List<SemanticObject> remaining = [];
                foreach (var semantic in semantics)
                {
                    var tags = semantic.Tags.Select(ResolveAlias).Where(i => !excluded.Contains(i)).Distinct(System.StringComparer.Ordinal).ToArray();
                    if (tags.Length == 0)
                    {
                        excluded.Add(semantic.Value);
                        changed = true;
                    }
                    else if (tags.Length == 1)
                    {
                        aliases[semantic.Value] = tags[0];
                        changed = true;
                    }
                    else
                    {
                        remaining.Add(semantic with {Tags = tags});
                        // Kept objects only count as a change when cleaning actually altered their
                        // tags, which is what lets the loop stop.
                        changed |= !tags.SequenceEqual(semantic.Tags);
                    }
                }

                semantics = remaining;
                if (changed == false)
                    break;
            }

            List<RichRelation> relations = [];
            var seen = new HashSet<(string, string, RichRelationKind)>();
            // Remaps each relation's endpoints through the aliases. Relations that touch excluded
            // keys, that become self-links, or that repeat an earlier (source, target, kind)
            // triple are dropped; the first occurrence is kept.
            foreach (var relation in line.Labels)
            {
                var source = ResolveAlias(relation.Source);
                var target = ResolveAlias(relation.Target);
                if (!excluded.Contains(source) && !excluded.Contains(target) && source != target && seen.Add((source, target, relation.Kind)))
                    relations.Add(relation with {Source = source, Target = target});
            }

            // Keeps only spans outside the matched range, with the pruned equipment, objects and
            // relations.
            var result = line with
            {
                Ingredients = [.. line.Ingredients.Where(i => !ids.Contains(RecipeValidator.FormatSpanKey(i)))],
                Equipment = [.. line.Equipment.Where(i => !excludedNames.Contains(i.Name))],
                Allergens = semantics,
                Labels = relations,
            };
            return (result, true);
        }

        private static (NutritionLine, bool) TryResolveDuplicateSplit(NutritionLine line)
        {
            if (line.Kind != LineKind.Ingredient)
                return (line, false);

            List<int> cuts = [];
            // Looks for separator pattern 23006 where the whitespace-normalized text before the
            // separator equals the text after it, meaning the line repeats itself. The character
            // index just past the separator is recorded as a cut.
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(line.Text, ResourceStrings.Lookup(23006)))
            {
                var before = NormalizeWhitespace(line.Text[..m.Index]);
                var after = NormalizeWhitespace(line.Text[(m.Index + m.Length)..]);
                if (before.Length > 0 && before == after)
                    cuts.Add(m.Index + m.Length);
            }

            if (cuts.Count == 0)
            {
                // Pattern 22998 is tried only when the first pattern yields no cut.
                foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(line.Text, ResourceStrings.Lookup(22998)))
                {
                    var before = NormalizeWhitespace(line.Text[..m.Index]);
                    var after = NormalizeWhitespace(line.Text[(m.Index + m.Length)..]);
                    if (before.Length > 0 && before == after)
                        cuts.Add(m.Index + m.Length);
                }
            }
            // Zero cuts or several cuts leave the line unchanged.
            if (cuts.Count != 1)
                return (line, false);

            var cut = System.Text.Encoding.UTF8.GetByteCount(line.Text[..cuts[0]]);
            // Any span that contains or touches the cut byte offset blocks the split.
            if (line.Ingredients.Any(i => i.Start <= cut && i.End >= cut))
                return (line, false);

            // Spans of the repeated copy after the cut are the ones removed. From here on the
            // pruning of equipment, objects and relations follows the same steps as
            // TryMergeGroupedItems.
            var ids = line.Ingredients.Where(i => i.Start >= cut).Select(RecipeValidator.FormatSpanKey).ToHashSet(System.StringComparer.Ordinal);
            if (ids.Count == 0)
                return (line, false);

            var excludedNames = line.Equipment.Where(i => ids.Contains(i.Quantity) || ids.Contains(i.Unit)).Select(i => i.Name).ToHashSet(System.StringComparer.Ordinal);
            var excluded = ids.ToHashSet(System.StringComparer.Ordinal);
            excluded.UnionWith(excludedNames);
            Dictionary<string, string> aliases = new(System.StringComparer.Ordinal);
            string ResolveAlias(string key) => aliases.TryGetValue(key, out var target) && target != key ? ResolveAlias(target) : key;
            var semantics = line.Allergens.ToList();
            while (true)
            {
                var changed = false;
                List<SemanticObject> remaining = [];
                foreach (var semantic in semantics)
                {
                    var tags = semantic.Tags.Select(ResolveAlias).Where(i => !excluded.Contains(i)).Distinct(System.StringComparer.Ordinal).ToArray();
                    if (tags.Length == 0)
                    {
                        excluded.Add(semantic.Value);
                        changed = true;
                    }
                    else if (tags.Length == 1)
                    {
                        aliases[semantic.Value] = tags[0];
                        changed = true;
                    }
                    else
                    {
                        remaining.Add(semantic with {Tags = tags});
                        changed |= !tags.SequenceEqual(semantic.Tags);
                    }
                }

                semantics = remaining;
                if (changed == false)
                    break;
            }

            List<RichRelation> relations = [];
            var seen = new HashSet<(string, string, RichRelationKind)>();
            foreach (var relation in line.Labels)
            {
                var source = ResolveAlias(relation.Source);
                var target = ResolveAlias(relation.Target);
                if (!excluded.Contains(source) && !excluded.Contains(target) && source != target && seen.Add((source, target, relation.Kind)))
                    relations.Add(relation with {Source = source, Target = target});
            }

            var result = line with
            {
                Ingredients = [.. line.Ingredients.Where(i => !ids.Contains(RecipeValidator.FormatSpanKey(i)))],
                Equipment = [.. line.Equipment.Where(i => !excludedNames.Contains(i.Name))],
                Allergens = semantics,
                Labels = relations,
            };
            return (result, true);
        }

        private static (NutritionLine, bool) TryExtractRangeQuantity(NutritionLine line)
        {
            if (line.Kind != LineKind.Ingredient)
                return (line, false);

            // The first form needs pattern 22494 with groups 22448 and 32731.
            var rm = System.Text.RegularExpressions.Regex.Match(line.Text, ResourceStrings.Lookup(22494), System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (rm.Success)
            {
                var limit = rm.Groups[ResourceStrings.Lookup(22448)];
                var exact = rm.Groups[ResourceStrings.Lookup(32731)];
                // The byte offset where the limit group begins is the point the primary span is
                // trimmed back to.
                var limitEnd = System.Text.Encoding.UTF8.GetByteCount(line.Text[..limit.Index]);
                var exactStart = System.Text.Encoding.UTF8.GetByteCount(line.Text[..exact.Index]);
                var exactEnd = System.Text.Encoding.UTF8.GetByteCount(line.Text[..(exact.Index + exact.Length)]);
                // The primary span must strictly contain that offset, and the secondary span must
                // exactly cover the exact group.
                var primary = line.Ingredients.Where(i => i.Start < limitEnd && i.End > limitEnd).ToArray();
                var secondary = line.Ingredients.Where(i => i.Start == exactStart && i.End == exactEnd).ToArray();
                if (primary.Length == 1 && secondary.Length == 1)
                {
                    var primaryLinked = line.Equipment.Where(i => i.Quantity == RecipeValidator.FormatSpanKey(primary[0]) || i.Unit == RecipeValidator.FormatSpanKey(primary[0])).ToArray();
                    var secondaryLinked = line.Equipment.Where(i => i.Quantity == RecipeValidator.FormatSpanKey(secondary[0]) || i.Unit == RecipeValidator.FormatSpanKey(secondary[0])).ToArray();
                    // Proceeds only if exactly one pair (an equipment entry tied to the primary
                    // span and one tied to the secondary span) has both names in some object's
                    // tags.
                    if (primaryLinked.SelectMany(_ => secondaryLinked, (i, k) => new { First = i, Second = k }).Where(p => line.Allergens.Any(s => s.Tags.Contains(p.First.Name) && s.Tags.Contains(p.Second.Name))).Select(p => (p.First, p.Second)).ToArray().Length == 1)
                    {
                        var bytes = System.Text.Encoding.UTF8.GetBytes(line.Text);
                        // Cuts the primary span's end back to limitEnd and re-slices its text from
                        // the UTF-8 bytes. It is then swapped in by matching Id.
                        var replacement = primary[0] with { End = limitEnd, Text = System.Text.Encoding.UTF8.GetString(bytes[primary[0].Start..limitEnd]) };
                        var trimmed = line with { Ingredients = [.. line.Ingredients.Select(i => i.Id == replacement.Id ? replacement : i)] };
                        return (trimmed, true);
                    }
                }
            }

            // When the first form does not apply, pattern 32725 is tried instead.
            var m = System.Text.RegularExpressions.Regex.Match(line.Text, ResourceStrings.Lookup(32725), System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (!m.Success)
                return (line, false);

            var g = m.Groups[ResourceStrings.Lookup(32131)];
            var rangeStart = System.Text.Encoding.UTF8.GetByteCount(line.Text[..g.Index]);
            var rangeEnd = System.Text.Encoding.UTF8.GetByteCount(line.Text[..(g.Index + g.Length)]);
            var keyIds = line.Equipment.Where(i => i.Quantity != null).Select(i => i.Quantity).ToHashSet(System.StringComparer.Ordinal);
            // Exactly one span used as an equipment quantity must end exactly where group 32131
            // begins.
            var references = line.Ingredients.Where(i => i.End == rangeStart && keyIds.Contains(RecipeValidator.FormatSpanKey(i))).ToArray();
            if (references.Length != 1)
                return (line, false);

            var reference = references[0];
            var lineBytes = System.Text.Encoding.UTF8.GetBytes(line.Text);
            // Extends that span over the group, for example a quantity at bytes 0–1 followed by a
            // group at 1–4 becomes 0–4 with its text re-sliced.
            var extended = reference with {End = rangeEnd, Text = System.Text.Encoding.UTF8.GetString(lineBytes[reference.Start..rangeEnd])};
            var result = line with { Ingredients = [.. line.Ingredients.Select(i => i == reference ? extended : i)] };
            return (result, true);
        }
    }
}
