/*
 * Builds measurement results for recipe ingredient spans by turning range and alternative semantic
 * objects into MeasuredItem values, pairing relations with measurements and assembling modifier
 * details for an ingredient. It also answers many small lookup questions over the analyzer's
 * shared Spans, Infos, Ingredients2, SemanticObjects and Relations collections. Most helpers are
 * one-argument predicates or projections passed to LINQ, and small scope objects (filters, scopes,
 * transforms) carry the extra context a method group cannot capture. Range and alternative
 * building follow the same path: semantic object, then related names from CollectRelatedNames,
 * then keys present in Ingredients2, then one combined or per-item result. Many accessors index a
 * dictionary directly and rely on the caller having checked the key first with a matching Has or
 * Is predicate.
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
    private sealed partial class NutritionAnalyzer
    {
        /// <summary>
        /// Returns null unless the key names a Range semantic object with at least two parseable
        /// quantities, one span per id, and acceptable text between neighbouring spans. Otherwise
        /// it reduces the values to a min and max, so quantities 2 and 3 give a Range from 2 to 3
        /// whose text is the unit texts joined by a hyphen.
        /// </summary>
        internal MeasuredItem BuildRangeMeasurement(string key, MeasurementRole role)
        {
            // The parser's fields are shared state read by its own method groups below, so each
            // assignment must come before the LINQ call that uses it.
            var parser = new QuantityParser();
            if (!SemanticObjects.TryGetValue(key, out var semantic) || semantic.Kind != SemanticObjectKind.Range) return null;
            var ids  = CollectRelatedNames(semantic.Value, ResourceStrings.Lookup(58487), null).Where(Ingredients2.ContainsKey).ToArray();
            var items  = ids.Select(GetMeasurement).ToArray();
            // The flag is cleared before quantities are parsed, and the gap check further down
            // reads it.
            parser.Converted = false;
            var quantities = items.Select(parser.ParseQuantity).ToArray();
            // A single item or any quantity that failed to parse cannot form a range.
            if (items.Length < 2 || quantities.Any(Selectors.Instance.IsNullQuantity)) return null;
            var spans = ids.Select(GetQuantityText).Where(HasSpan).Select(GetSpan).OrderBy(Selectors.Instance.SpanStartPosition).ToArray();
            // If any id lacks quantity text or a span, the spans no longer line up one-to-one with
            // the ids, so the range is dropped.
            if (spans.Length != ids.Length) return null;
            // ReadText works on these bytes, so they must be set before the Zip that calls it.
            parser.Utf8Bytes = Encoding.UTF8.GetBytes(Document.Text);
            // Zipping the sorted spans with themselves shifted by one pairs each span with its
            // neighbour: spans A, B, C give the gaps (A,B) and (B,C).
            var gaps = spans.Zip(spans.Skip(1), parser.ReadText).ToArray();
            // Unmatched gap text is tolerated only when parsing set the Converted flag.
            if (!parser.Converted && gaps.Any(Selectors.Instance.IsNotMatchedPattern)) return null;
            var values = quantities.Select(Selectors.Instance.QuantityValue).ToArray();
            // The first item with a measurement link supplies the unit and Secondary, and the
            // first item is used when none has one.
            var primary = items.FirstOrDefault(Selectors.Instance.HasMeasurementLink) ?? items[0];
            parser.Units = items.Where(Selectors.Instance.HasLinkedSpan).Select(Selectors.Instance.LinkedSpan).ToArray();
            var unit = primary.Ingredient;
            // Fallback is the first linked unit only when every linked unit passes HasUnitMatch;
            // with no linked units, or any mismatch, it stays null.
            parser.Fallback = parser.Units.Length != 0 && parser.Units.All(parser.HasUnitMatch) ? parser.Units[0] : null;
            parser.ContainerUnits = items.Select(parser.UnitOrFallback).ToArray();
            // When any resolved unit is not a container unit, the values are rescaled, by per-item
            // minimums if all have one, else by maximums, and the unit is replaced by a synthetic
            // one with id -1 and zero offsets.
            if (parser.ContainerUnits.Any(parser.IsNotContainerUnit))
            {
                var mins = parser.ContainerUnits.Select(Selectors.Instance.QuantityMin).ToArray();
                var maxes = parser.ContainerUnits.Select(Selectors.Instance.QuantityMax).ToArray();
                if (mins.All(Selectors.Instance.HasQuantityValue2))
                {
                    values = values.Zip(mins, Selectors.Instance.ScaleByAmount).ToArray();
                    unit = new(-1, SpanLabel.Unit, ResourceStrings.Lookup(58372), 0, 0, 1f, UnitKind.StandardVolume);
                }
                else if (maxes.All(Selectors.Instance.HasMaxValue))
                {
                    values = values.Zip(maxes, Selectors.Instance.ScaleByMax).ToArray();
                    unit = new(-1, SpanLabel.Unit, ResourceStrings.Lookup(62635), 0, 0, 1f, UnitKind.StandardMass);
                }
                else return null;
            }
            // The span id comes from the first item even when another item is primary, and the min
            // and max use the possibly rescaled values.
            return new MeasuredItem(role, new QuantityValue(string.Join('-', quantities.Select(Selectors.Instance.QuantityUnitText)), QuantityKind.Range, null, values.Min(), values.Max()), unit, [], primary.Secondary, items[0].QuantitySpanId);
        }

        /// <summary>
        /// Expects the key to exist; callers filter with Ingredients2.ContainsKey first.
        /// </summary>
        internal MeasuredItem GetMeasurement(string key) => Ingredients2[key];

        internal string GetQuantityText(string key) => Ingredients[key].Quantity;

        /// <summary>
        /// Null keys are rejected before the lookup.
        /// </summary>
        internal bool HasSpan(string key) => key != null && Spans.ContainsKey(key);

        internal IngredientSpan GetSpan(string key) => Spans[key];

        /// <summary>
        /// Returns an empty list unless the key names an Alternative semantic object with at least
        /// two distinct candidates. When all candidates share a unit and all have amounts, equal
        /// amounts collapse to one item and unequal ones to a range: 1 cup or 2 cups gives a Range
        /// from 1 to 2 using the first candidate's ingredient. In every other case each candidate
        /// is returned with the requested role.
        /// </summary>
        internal IReadOnlyList<MeasuredItem> GetAlternativeMeasurements(string key, MeasurementRole role)
        {
            var scope = new AlternativeScope2();
            scope.Role = role;
            if (!SemanticObjects.TryGetValue(key, out var semantic) || semantic.Kind != SemanticObjectKind.Alternative) return Array.Empty<MeasuredItem>();
            // Distinct runs before the lookup, so a repeated name counts only once toward the
            // two-candidate minimum.
            scope.Candidates = CollectRelatedNames(semantic.Value, ResourceStrings.Lookup(62341), null).Distinct().Where(Ingredients2.ContainsKey).Select(GetMeasurementByKey).ToArray();
            if (scope.Candidates.Length < 2) return Array.Empty<MeasuredItem>();
            if (scope.Candidates.All(scope.HasSameUnit))
            {
                if (scope.Candidates.All(Selectors.Instance.HasQuantityAmount))
                {
                    var amounts = scope.Candidates.Select(Selectors.Instance.QuantityAmount).ToArray();
                    if (amounts.Distinct().Count() == 1)
                    {
                        // The record copy changes only the role and leaves the stored candidate
                        // untouched.
                        var single = scope.Candidates[0] with { Role = scope.Role };
                        return [single];
                    }
                    return [new(scope.Role, new(string.Join('-', scope.Candidates.Select(Selectors.Instance.QuantityUnitName)), QuantityKind.Range, null, amounts.Min(), amounts.Max()), scope.Candidates[0].Ingredient, [], scope.Candidates[0].Secondary, scope.Candidates[0].QuantitySpanId)];
                }
            }
            return scope.Candidates.Select(scope.WithRole).ToArray();
        }

        internal MeasuredItem GetMeasurementByKey(string key) => Ingredients2[key];

        /// <summary>
        /// Builds the full range measurement only to test that it is not null.
        /// </summary>
        internal bool HasRangeMeasurement(SemanticObject semantic) => semantic.Kind == SemanticObjectKind.Range && BuildRangeMeasurement(semantic.Value, MeasurementRole.Primary) != null;

        internal IEnumerable<(string Source, string Block)> GetRelationPairs(SemanticObject semantic)
        {
            var transform = new AppliesTransform();
            transform.Index = this;
            transform.Node = semantic;
            return Relations.Where(transform.IsAppliesToNode).SelectMany(transform.ExpandAppliesTo);
        }

        /// <summary>
        /// True only when there are at least two names, each splits into exactly one segment, and
        /// all those segments differ: segments [x] and [y] give true, [x] and [x] give false.
        /// </summary>
        internal bool HasConsistentSplits(SemanticObject semantic)
        {
            var names = CollectRelatedNames(semantic.Value, ResourceStrings.Lookup(62375), null);
            // The delegate is created on first use and cached in SplitNames for later calls.
            var splits = names.Select(SplitNames ??= SplitSegments).ToArray();
            if (names.Count >= 2)
            {
                if (splits.All(Selectors.Instance.IsSingleElement)) return splits.Select(Selectors.Instance.FirstElement).Distinct().Count() == splits.Length;
            }
            return false;
        }

        internal string[] SplitSegments(string name)
        {
            var scope = new ComponentScope();
            scope.Index = this;
            scope.Source = name;
            // Collects the distinct target values of relations that TargetsIngredient accepts for
            // this source name.
            return Relations.Where(scope.TargetsIngredient).Select(Selectors.Instance.RelationTargetValue).Distinct().ToArray();
        }

        internal bool HasSpanKey(string key) => key != null && Spans.ContainsKey(key);

        internal IngredientSpan GetSpanByKey(string key) => Spans[key];

        internal IEnumerable<string> GetSourceIds(RichRelation relation) => CollectRelatedNames(relation.Source, ResourceStrings.Lookup(1921), null);

        /// <summary>
        /// The role is Requested when the analysis is completed or the relation is Equivalent,
        /// otherwise Equivalent; the relation helpers below use the same rule.
        /// </summary>
        internal (RichRelation Relation, MeasuredItem Payload) PairRelationWithMeasurement(RichRelation relation) => (relation, CombineAdditives(relation.Source, IsCompleted || relation.Kind == RichRelationKind.Equivalent ? MeasurementRole.Requested : MeasurementRole.Equivalent));

        internal IEnumerable<string> GetTargetIds(RichRelation relation) => CollectRelatedNames(relation.Source, ResourceStrings.Lookup(1963), null);

        internal IReadOnlyList<MeasuredItem> GetRelationMeasurements(RichRelation relation) => GetAlternativeMeasurements(relation.Source, IsCompleted || relation.Kind == RichRelationKind.Equivalent ? MeasurementRole.Requested : MeasurementRole.Equivalent);

        internal IEnumerable<string> GetMeasurementIds((RichRelation Relation, IReadOnlyList<MeasuredItem> Payloads) pair) => CollectRelatedNames(pair.Relation.Source, ResourceStrings.Lookup(1631), null);

        internal MeasuredItem GetPrimaryMeasurement(RichRelation relation) => BuildRangeMeasurement(relation.Source, IsCompleted || relation.Kind == RichRelationKind.Equivalent ? MeasurementRole.Requested : MeasurementRole.Equivalent);

        /// <summary>
        /// Returns the spans of the given label linked to the name through relations, sorted by
        /// start position. Relation sources without a span yield null from FindRelationSpan and are
        /// then handled by the label filter.
        /// </summary>
        internal IngredientSpan[] GetSpansByLabel(string name, SpanLabel label)
        {
            var filter = new SpanLabelFilter();
            filter.SourceName = name;
            filter.Label = label;
            return Relations.Where(filter.IsLabelRelation).Select(FindRelationSpan).Where(filter.HasLabel).Select(Selectors.Instance.IdentitySpan2).OrderBy(Selectors.Instance.SpanStartSnapshot).ToArray();
        }

        internal IngredientSpan FindRelationSpan(RichRelation relation) => Spans.GetValueOrDefault(relation.Source);

        internal Ingredient2 BuildModifierInfo(KeyValuePair<string, IngredientSpan> entry)
        {
            var scope = new ModifierScope();
            var modifiers = GetSpansByLabel(entry.Key, SpanLabel.Modifier);
            var sizes  = modifiers.Where(Selectors.Instance.IsIngredientOrItemSize).ToArray();
            var qualifiers = modifiers.Where(Selectors.Instance.IsFoodQualifier).ToArray();
            // The ingredient span and its size and qualifier modifiers are merged and sorted by
            // start, so the label follows document order.
            var ordered = new[] { entry.Value }.Concat(sizes).Concat(qualifiers).OrderBy(Selectors.Instance.SpanStartIdx);
            scope.Names = new(StringComparer.Ordinal);
            // TryAddName, using an ordinal set, drops repeated texts, and stray spaces, commas and
            // semicolons are trimmed from both ends.
            var label = string.Join(' ', ordered.Select(Selectors.Instance.NormalizedWhitespace).Where(scope.TryAddName)).Trim(' ', ',', ';');
            label = IngredientLinker.NormalizeUnit(Document.Text, label);
            // The composed text goes to the constructor, while the Label property is set from the
            // span's own normalized text; GroupedMeasurements must contain the key.
            return new(entry.Value.Id, label, [entry.Value.Id], IngredientLinker.DistinctIngredients(GroupedMeasurements[entry.Key]), GetSpansByLabel(entry.Key, SpanLabel.Preparation), GetSpansByLabel(entry.Key, SpanLabel.Comment), sizes, entry.Value.Score) { Label = IngredientLinker.NormalizeUnit(Document.Text, entry.Value.Text), Extras = qualifiers };
        }

        internal IReadOnlyList<string> GetSemanticSpanIds(SemanticObject semantic) => CollectRelatedNames(semantic.Value, ResourceStrings.Lookup(1615), null);

        internal HashSet<string> CollectSpanTexts(string name)
        {
            var collector = new ScopeCollector();
            collector.Name = name;
            // Gathers the component key names of the document allergens that match the name, with
            // duplicates removed by the set.
            return Document.Allergens.Where(collector.HasName).Select(Selectors.Instance.ComponentKeyName).ToHashSet();
        }

        /// <summary>
        /// True when the key is missing from either Infos or Spans.
        /// </summary>
        internal bool IsUnmatchedModifier(string key) => !Infos.ContainsKey(key) || !Spans.ContainsKey(key);

        /// <summary>
        /// Lowercases the text and trims spaces, hyphens and slashes so that variants compare
        /// equal.
        /// </summary>
        internal string NormalizeSpanText(string key) => Spans[key].Text.ToLowerInvariant().Trim(' ', '-', '/');

        internal bool IsNotPreparation(string word) => !PreparationWords.Contains(word);

        /// <summary>
        /// The span's end offset is used as the weight.
        /// </summary>
        internal int GetSpanWeight(string key) => Spans[key].End;

        internal bool IsPreparationWord(IngredientSpan span) => span.Label == SpanLabel.Preparation && PreparationWords.Contains(span.Text.ToLowerInvariant());

        internal bool IsComponentKey(IngredientSpan span) => ComponentKeys.Contains(RecipeValidator.FormatSpanKey(span));

        internal bool HasModifierWords(string key) => Infos[key].Parts.Count > 0;

        internal Ingredient2 GetModifier(string key) => Infos[key];

        internal bool IsModifierAbsent(string key) => !Infos.ContainsKey(key);

        internal bool IsModifierMissing(string key) => !Infos.ContainsKey(key);

        internal IngredientSpan GetSpanForEntry(string key) => Spans[key];

        internal bool HasModifierFor(IngredientSpan span) => Infos.ContainsKey(RecipeValidator.FormatSpanKey(span));

        internal IngredientSpan GetSpanForLookup(string key) => Spans[key];

        internal bool IsModifierUnlisted(string key) => !Infos.ContainsKey(key);

        internal IngredientSpan GetSpanForKey(string key) => Spans[key];

        internal int GetSpanValue(string key) => Spans[key].Start;

        internal string[] SplitMatches(string key) => Regex.Matches(Infos[key].Name, ResourceStrings.Lookup(991)).Select(Selectors.Instance.MatchValueThree).ToArray();

        internal IngredientSpan GetSpanForName(string key) => Spans[key];

        internal bool HasModifierKey(IngredientSpan span) => Infos.ContainsKey(RecipeValidator.FormatSpanKey(span));

        internal bool IsComponentOfWithEntry(RichRelation relation) => relation.Kind == RichRelationKind.ComponentOf && ComponentsByKey.ContainsKey(relation.Source);

        internal IngredientSpan GetSpanForId(string key) => Spans[key];

        internal bool IsNotModifier(string key) => !Infos.ContainsKey(key);

        internal bool HasManyMatches(string key) => Regex.Matches(Infos[key].Name, ResourceStrings.Lookup(952)).Count > 2;

        internal bool IsUnresolved(string key) => !Infos.ContainsKey(key) || !Spans.ContainsKey(key);

        internal int GetSpanIndex(string key) => Spans[key].Start;

        internal bool HasUnexpectedMatches(string key)
        {
            // True unless the name yields exactly one distinct lowercased match and that match is
            // in AllowedUnits; two different matches, or none, give true.
            var matches = Regex.Matches(Infos[key].Name, ResourceStrings.Lookup(6444)).Select(Selectors.Instance.LowerMatchValueAlt).ToHashSet();
            if (matches.Count != 1) return true;
            return !matches.IsSubsetOf(AllowedUnits);
        }

        internal IEnumerable<(string Source, string Block)> GetLeafPairs(IReadOnlyList<string> leaves)
        {
            var scope = new LeafScope();
            scope.leaves = leaves;
            return ChildPairs.Where(scope.BothInLeaves);
        }

        internal IEnumerable<(string Source, string Block)> GetPairsFor(string key)
        {
            var filter = new DictLeafTupleFilter();
            filter.Index = this;
            filter.Key = key;
            return ChildPairs.Where(filter.BothInGroup);
        }

        internal IEnumerable<(string Source, string Block)> GetScopedPairs(SemanticObject semantic)
        {
            var filter = new GroupedLeafFilter();
            filter.Index = this;
            filter.Node = semantic;
            return ChildPairs.Where(filter.MatchesGroupedPair);
        }

        /// <summary>
        /// Only the source is tested; the block half of the pair is ignored.
        /// </summary>
        internal bool IsInSkipSet((string Source, string Block) pair)
        {
            var (source, block) = pair;
            return SkipIds.Contains(source);
        }

        /// <summary>
        /// Requires an Infos entry for the source and a ComponentsByKey entry for the target, which
        /// BuildRelationTuple then indexes.
        /// </summary>
        internal bool IsComponentWithEntries(RichRelation relation) => relation.Kind == RichRelationKind.ComponentOf && Infos.ContainsKey(relation.Source) && ComponentsByKey.ContainsKey(relation.Target);

        /// <summary>
        /// The leaves are copied to an array and Emit always starts false.
        /// </summary>
        internal (string Source, string[] Leaves, string AnchorId, float Weight, bool Emit) BuildRelationTuple(RichRelation relation) => (relation.Source, ComponentsByKey[relation.Target].ToArray(), relation.Target, relation.Weight, false);

        internal bool IsIngredientComponent(RichRelation relation) => relation.Kind == RichRelationKind.ComponentOf && Spans.GetValueOrDefault(relation.Source)?.Label == SpanLabel.Ingredient;

        internal bool IsIngredientSpan(string key) => Spans.GetValueOrDefault(key)?.Label == SpanLabel.Ingredient;

        internal IngredientSpan GetSpanForValue(string key) => Spans[key];

        internal bool IsNotModifierEntry(string key) => !Infos.ContainsKey(key);

        internal IngredientSpan GetSpanForItem(string key) => Spans[key];

        internal bool IsNotStopWord(string key)
        {
            // A key without a span counts as not a stop word.
            return !Spans.ContainsKey(key) || !Alternatives.Contains(Spans[key].Text.ToLowerInvariant());
        }

        internal bool HasSpanForRelation(RichRelation relation) => Spans.ContainsKey(relation.Source);

        internal bool IsNotStopWordKey(string key)
        {
            return !Spans.ContainsKey(key) || !Alternatives.Contains(Spans[key].Text.ToLowerInvariant());
        }

        internal IngredientSpan GetSpanForRecord(string key)
        {
            return Spans[key];
        }

        /// <summary>
        /// Start and end are offsets into the UTF-8 bytes of the document text, with end exclusive;
        /// offsets outside the byte array throw.
        /// </summary>
        internal string ExtractTrimmedText(int start, int end)
        {
            var bytes = Encoding.UTF8.GetBytes(Document.Text);
            return Encoding.UTF8.GetString(bytes[start..end]).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Unlike TryIsStopWord, this throws when the key has no span, whereas TryIsStopWord
        /// returns false.
        /// </summary>
        internal bool IsStopWord(string key) => Alternatives.Contains(Spans[key].Text.ToLowerInvariant());

        internal bool TryIsStopWord(string key) => Spans.TryGetValue(key, out var span)         && Alternatives.Contains(span.Text.ToLowerInvariant());

        internal bool IsComponentOfSpan(RichRelation relation) => relation.Kind == RichRelationKind.ComponentOf && SemanticObjects.ContainsKey(relation.Source);

        internal bool HasUniformRelations(RichRelation relation)
        {
            var scope = new ComponentRelationScope();
            scope.Index   = this;
            scope.Relation = relation;
            var ids = CollectRelatedNames(scope.Relation.Source, ResourceStrings.Lookup(6623), null);
            // An empty id list gives false rather than a vacuous true.
            return ids.Count > 0 && ids.All(scope.HasRelationEntry);
        }

        internal bool HasSpanValue(string key)
        {
            var filter = new ModifierTextFilter();
            filter.Index = this;
            // The found span is written into filter.End, which IsBlankModifier reads; && ensures
            // the lookup runs before Any scans the spans.
            return Spans.TryGetValue(key, out filter.End) && Spans.Values.Any(filter.IsBlankModifier);
        }

        internal IngredientSpan GetSpanForToken(string key) => Spans[key];

        /// <summary>
        /// Returns true both when the key has no entry and when its entry has parts; only an
        /// existing entry with zero parts gives false.
        /// </summary>
        internal bool IsModifierEmpty(string key) => !Infos.TryGetValue(key, out var info) || info.Parts.Count > 0;

        internal string GetModifierText(string key) => Infos[key].Name;

        /// <summary>
        /// Expects an Infos entry for the key.
        /// </summary>
        internal IEnumerable<int> GetModifierOffsets(string key) => Infos[key].Indices;
    }
}
