/*
 * Helper objects for an ingredient linker carry the keys, byte ranges and key sets that LINQ
 * predicates and projections need, so those callbacks can be plain instance methods. RecipeParser
 * is the hub: ExpandRelations walks semantic items through their tags down to line or span keys.
 * Most filter classes hold a back-reference to the parser so their predicates can call it. Gap
 * checks copy a UTF-8 byte slice of the document text, blank out Modifier or Preparation spans
 * inside it, and test what text remains. Callers must set every field before handing a predicate
 * to LINQ.
 */
#nullable disable
using Paprika.Shared.Nutrition;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Recipes
{
    public static partial class IngredientLinker
    {
        private sealed partial class EmptyGapFilter
        {
            internal bool IsEmptyGap(string key)
            {
                // A fresh closure per call carries the gap end, so the cached ModifierFilter
                // delegate never outlives one check.
                var closure = new GapClosure();
                closure.Parent = this;
                // The indexer throws KeyNotFoundException when the key has no span.
                closure.GapEnd = Context.Counter.SpanByName[key];
                // A gap end that starts before the anchor ends leaves no text between them, so it
                // counts as empty.
                if (closure.GapEnd.Start < AnchorSpan.End)
                {
                    return true;
                }

                // Span offsets are used as UTF-8 byte positions, so the slice is taken from the
                // encoded bytes rather than from the string.
                var gap = Encoding.UTF8.GetBytes(Context.Counter.Document.Text)[AnchorSpan.End..closure.GapEnd.Start];
                // Only Preparation spans lying wholly between the anchor end and the gap start are
                // blanked, which keeps every fill inside the slice.
                foreach (var span in Context.Counter.Document.Ingredients.Where(closure.ModifierFilter ??= closure.IsBlankableSpan))
                {
                    // Offsets are shifted by AnchorSpan.End into the slice's coordinates. For
                    // example, with the anchor ending at 10 and a span at 12..17, bytes 2 through
                    // 6 become spaces.
                    Array.Fill(gap, (byte)' ', span.Start - AnchorSpan.End, span.End - span.Start);
                }

                // The gap is empty when nothing but spaces, punctuation or other non-alphanumeric
                // characters is left after blanking.
                return !Encoding.UTF8.GetString(gap).Any(char.IsLetterOrDigit);
            }

            internal bool MatchesEmptyGap(KeyValuePair<string, int> entry)
            {
                // The count test runs first and short-circuits, so the costlier gap check only
                // runs for entries whose value equals Count.
                return entry.Value == Count && IsEmptyGap(entry.Key);
            }
        }

        /// <summary>
        /// Captures the gap end and its owning filter for IsBlankableSpan. Parent and GapEnd must
        /// be assigned before the predicate runs.
        /// </summary>
        private sealed class GapClosure
        {
            public IngredientSpan GapEnd;
            public EmptyGapFilter Parent;
            public Func<IngredientSpan, bool> ModifierFilter;

            internal bool IsBlankableSpan(IngredientSpan span)
            {
                // A span qualifies when it is a Preparation span other than the anchor itself and
                // lies wholly between the anchor end and the gap start, with both bounds
                // inclusive.
                return span.Id != Parent.AnchorSpan.Id
                    && span.Label == SpanLabel.Preparation
                    && span.Start >= Parent.AnchorSpan.End
                    && span.End <= GapEnd.Start;
            }
        }

        /// <summary>
        /// Holds the parsed lines, spans, items and relations for one document. Its members resolve
        /// keys to lines or spans and derive byte extents from them. The delegate fields cache
        /// method-group conversions that are created on first use.
        /// </summary>
        private sealed class RecipeParser
        {
            public Dictionary<string, Measurement> IngredientLines;
            public Dictionary<string, IngredientSpan> Spans;
            public Dictionary<string, SemanticObject> Items;
            public NutritionLine Document;
            public List<RichRelation> Relations;
            public HashSet<string> BlockedNames;
            public HashSet<string> IgnoredNames;
            public KeyValuePair<string, IngredientSpan>[] SpanEntries;
            public Func<string, IEnumerable<string>> ExpandKeys;
            public Func<string, bool> IsSpanKey;
            public Func<string, IngredientSpan> SpanLookup;
            public Func<RichRelation, IEnumerable<string>> RelationKeys;
            public Func<string, int> SpanStartSelector;
            public Func<string, int> SpanEndSelector;

            /// <summary>
            /// Depth-first expansion of a key into leaf keys. The visited set guards against cycles
            /// along one path. Each neighbour receives a copy of that set, so sibling branches may
            /// reach the same key while a cycle such as A→B→A stops at its second A. Results are
            /// deduplicated.
            /// </summary>
            internal IReadOnlyList<string> ExpandRelations(string key, string relationKind, HashSet<string> visited = null)
            {
                var walk = new RelationWalk();
                walk.Owner = this;
                walk.RelationKind = relationKind;
                walk.Visited = visited ?? new HashSet<string>();
                // A key already on the current path yields nothing, which ends the recursion.
                if (!walk.Visited.Add(key))
                {
                    return Array.Empty<string>();
                }

                // Only the two kinds tested here turn a leaf into a result. Under any other kind,
                // a key that is not an item yields an empty list.
                if (walk.RelationKind == ResourceStrings.Lookup(51833) && IngredientLines.ContainsKey(key))
                {
                    return new[] { key };
                }

                if (walk.RelationKind == ResourceStrings.Lookup(51819)
                    && Spans.GetValueOrDefault(key)?.Label == SpanLabel.Ingredient)
                {
                    return new[] { key };
                }

                // Keys that are neither matching leaves nor known items contribute nothing.
                if (!Items.TryGetValue(key, out var item))
                {
                    return Array.Empty<string>();
                }

                return item.Tags.SelectMany(walk.ExpandNeighbors).Distinct().ToArray();
            }

            internal IEnumerable<string> GetQuantityAndUnitKeys(string key)
            {
                // Either element may be null when the line lacks a quantity or unit. Callers
                // filter nulls before any span lookup.
                return new[] { IngredientLines[key].Quantity, IngredientLines[key].Unit };
            }

            internal bool ContainsSpanKey(string key)
            {
                return key != null && Spans.ContainsKey(key);
            }

            internal IngredientSpan LookupSpan(string key)
            {
                return Spans[key];
            }

            internal IEnumerable<string> AppliesToKeys(RichRelation relation)
            {
                return ExpandRelations(relation.Target, ResourceStrings.Lookup(51742));
            }

            internal string BlankedText(int start, int end)
            {
                var filter = new BlankableRangeFilter();
                filter.StartBound = start;
                filter.EndBound = end;
                // The bounds are UTF-8 byte offsets, and the slice is a copy, so blanking never
                // touches Document.Text.
                var bytes = Encoding.UTF8.GetBytes(Document.Text)[filter.StartBound..filter.EndBound];
                // Modifier and Preparation spans lying wholly inside [start, end] are overwritten
                // with spaces. A span from 5 to 9 with start 0 fills 4 bytes from index 5.
                foreach (var span in Document.Ingredients.Where(filter.BlankableFilter ??= filter.IsBlankableInRange))
                {
                    Array.Fill(bytes, (byte)' ', span.Start - filter.StartBound, span.End - span.Start);
                }

                return Encoding.UTF8.GetString(bytes);
            }

            internal bool RangeIsWordsOnly(int start, int end)
            {
                // Holds when every regex match in the blanked range, lower-cased, is a stop word.
                // A range with no matches also yields true.
                return Regex.Matches(BlankedText(start, end), ResourceStrings.Lookup(51692))
                    .Select(Selectors.Instance.MatchLowerCase)
                    .All(Selectors.Instance.IsStopWord);
            }

            internal (int, int)? FindExtent(string key)
            {
                // The reachable set begins with the key's own expansion and is grown until it
                // stops changing.
                var reached = ExpandRelations(key, ResourceStrings.Lookup(56764)).ToHashSet();
                while (true)
                {
                    // Overlap tests inside one pass use the previous set, so a chain L1~L2~L3
                    // needs two growing passes plus a final one that confirms no change.
                    var next = reached.ToHashSet();
                    foreach (var relation in Relations.Where(Selectors.Instance.IsEquivalentRelation))
                    {
                        var sources = ExpandRelations(relation.Source, ResourceStrings.Lookup(56764));
                        var targets = ExpandRelations(relation.Target, ResourceStrings.Lookup(56764));
                        // Both sides of an equivalence relation join the set when either side
                        // already shares a key with it.
                        if (reached.Overlaps(sources) || reached.Overlaps(targets))
                        {
                            next.UnionWith(sources.Concat(targets));
                        }
                    }

                    // Each pass only adds keys from a finite pool, so the loop reaches a fixed
                    // point and stops.
                    if (next.SetEquals(reached))
                    {
                        break;
                    }

                    reached = next;
                }

                // Only reached keys that name ingredient lines count. Their quantity and unit keys
                // that have spans give the extent.
                var spans = reached
                    .Where(IngredientLines.ContainsKey)
                    .SelectMany(GetLineOperandKeys)
                    .Where(ContainsSpanKeyFilter)
                    .Select(LookupSpanFromKey)
                    .ToArray();
                if (spans.Length != 0)
                {
                    // The extent runs from the smallest start to the largest end that the
                    // selectors return over the collected spans.
                    return (spans.Min(Selectors.Instance.LeadingStart), spans.Max(Selectors.Instance.LeadingEnd));
                }

                // Null signals that no line in the group has a located quantity or unit.
                return null;
            }

            internal IEnumerable<string> GetLineOperandKeys(string key)
            {
                return new[] { IngredientLines[key].Quantity, IngredientLines[key].Unit };
            }

            internal bool ContainsSpanKeyFilter(string key)
            {
                return key != null && Spans.ContainsKey(key);
            }

            internal IngredientSpan LookupSpanFromKey(string key)
            {
                return Spans[key];
            }

            internal bool IsFreeStandingKey(string key)
            {
                // A key counts when it is neither blocked nor ignored and expands to at least one
                // leaf.
                return !BlockedNames.Contains(key)
                    && !IgnoredNames.Contains(key)
                    && ExpandRelations(key, ResourceStrings.Lookup(56411)).Count > 0;
            }

            internal (string, (int, int)?) PairWithExtent(string key)
            {
                return (key, FindExtent(key));
            }

            internal bool IsAppliesToWithTarget(RichRelation relation)
            {
                return relation.Kind == RichRelationKind.AppliesTo
                    && ExpandRelations(relation.Target, ResourceStrings.Lookup(56511)).Count > 0;
            }

            internal IEnumerable<string> SourceKeys(RichRelation relation)
            {
                return ExpandRelations(relation.Source, ResourceStrings.Lookup(56498));
            }

            internal (SemanticObject, int, string[]) TagItem(SemanticObject item, int index)
            {
                return (item, index, ExpandRelations(item.Value, ResourceStrings.Lookup(60747)).ToArray());
            }

            internal (string, string[], int, int, int) SummarizeItem((SemanticObject, int, string[]) entry)
            {
                // Builds a tuple of the item value, its keys, their earliest start, their latest
                // end and the original index. Item3 must be non-empty, since Min and Max throw on
                // an empty sequence, and every key must be in Spans.
                return (
                    entry.Item1.Value,
                    entry.Item3,
                    entry.Item3.Min(SpanStartSelector ??= StartOfSpan),
                    entry.Item3.Max(SpanEndSelector ??= EndOfSpan),
                    entry.Item2);
            }

            internal int StartOfSpan(string key)
            {
                return Spans[key].Start;
            }

            internal int EndOfSpan(string key)
            {
                return Spans[key].End;
            }

            /// <summary>
            /// Decides whether text before limit can be tied to the nearest preceding span. It
            /// needs a candidate span, connecting text that matches a pattern, and no allergen
            /// group that blocks it.
            /// </summary>
            internal bool CanAttachUnit(int limit, IReadOnlyCollection<string> excludedKeys)
            {
                var finder = new BestCandidateFinder();
                finder.Context = this;
                finder.LimitEnd = limit;
                finder.ExcludedKeySet = excludedKeys;
                // Candidates end at or before limit and are not excluded. The first one after a
                // descending sort by the selector is kept.
                finder.BestCandidate = SpanEntries
                    .Where(finder.IsBeforeLimit)
                    .OrderByDescending(Selectors.Instance.KeyedSpanEnd)
                    .FirstOrDefault();
                // An empty sequence gives the default pair, whose Key is null, so no candidate
                // means false.
                if (finder.BestCandidate.Key == null)
                {
                    return false;
                }

                // IsBeforeLimit guarantees the candidate ends at or before LimitEnd, so the byte
                // range is never reversed.
                var gap = Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(Document.Text)[finder.BestCandidate.Value.End..finder.LimitEnd]);
                // The text between the candidate and the limit must match the pattern, ignoring
                // case. Otherwise the link is refused.
                if (!Regex.IsMatch(gap, ResourceStrings.Lookup(60797), RegexOptions.IgnoreCase))
                {
                    return false;
                }

                return !Document.Allergens.Any(finder.IsBlockingGroup);
            }
        }

        /// <summary>
        /// Carries the relation kind and the current path's visited keys into each recursive
        /// ExpandRelations call.
        /// </summary>
        private sealed class RelationWalk
        {
            public string RelationKind;
            public HashSet<string> Visited;
            public RecipeParser Owner;

            internal IEnumerable<string> ExpandNeighbors(string key)
            {
                // Copying the visited set keeps one branch's keys from hiding them in its
                // siblings.
                return Owner.ExpandRelations(key, RelationKind, new HashSet<string>(Visited));
            }
        }

        private sealed class ScopedSpanFilter
        {
            public KeyValuePair<string, IngredientSpan> CandidateSpan;
            public RangeScope Scope;

            /// <summary>
            /// Holds when the range starts at or after the scope's end and strictly before the
            /// candidate span. With a scope of (5,12) and a candidate at 30, a range starting at 12
            /// passes and one starting at 30 fails.
            /// </summary>
            internal bool IsWithinRange((int, int) range)
            {
                return Scope.Range.Item2 <= range.Item1 && range.Item1 < CandidateSpan.Value.Start;
            }

            internal bool IsScopedRelation(RichRelation relation)
            {
                // The relation must be AppliesTo, its target must expand to include the candidate
                // key, and its source must expand to at least one key.
                return relation.Kind == RichRelationKind.AppliesTo
                    && Scope.Context.ExpandRelations(relation.Target, ResourceStrings.Lookup(51778)).Contains(CandidateSpan.Key)
                    && Scope.Context.ExpandRelations(relation.Source, ResourceStrings.Lookup(51280)).Count > 0;
            }
        }

        private sealed class SummaryFilter
        {
            public (string, string[], int, int, int) Summary;
            public ScopedSpanFilter ScopeFilter;

            internal bool IsInsideSummary((int, int) range)
            {
                // Both bounds are strict, so with a summary spanning 10 to 40, the range (10,20)
                // is rejected and (11,20) passes.
                return Summary.Item3 < range.Item1 && range.Item2 < Summary.Item4;
            }
        }

        private sealed class DirectRelationFilter
        {
            public string TargetKey;
            public HashSet<string> ExcludedKeys;

            internal bool IsDirectRelationTo(RichRelation relation)
            {
                // Kind == default matches the enum's zero value, so only relations with that kind
                // and this exact target pass.
                return relation.Kind == default && relation.Target == TargetKey;
            }

            internal bool IsUnitQualifierCandidate(KeyValuePair<string, IngredientSpan> entry)
            {
                // Picks Modifier spans marked UnitQualifier whose keys have not been excluded.
                return entry.Value.Label == SpanLabel.Modifier
                    && entry.Value.Modifier == ModifierKind.UnitQualifier
                    && !ExcludedKeys.Contains(entry.Key);
            }

            internal RichRelation CreateModifiesRelation(KeyValuePair<string, IngredientSpan> entry)
            {
                // Each new relation points from the span to TargetKey with weight 1.
                return new RichRelation(entry.Key, TargetKey, RichRelationKind.Modifies, 1f);
            }
        }

        private sealed class AllowedSourceFilter
        {
            public HashSet<string> AllowedSources;
            public HashSet<string> ExcludedItems;
            public RecipeParser Parser;

            internal bool IsAppliesToAllowed(RichRelation relation)
            {
                // An AppliesTo relation passes only when its source is allowed and its target is
                // an ingredient line.
                return relation.Kind == RichRelationKind.AppliesTo
                    && AllowedSources.Contains(relation.Source)
                    && Parser.IngredientLines.ContainsKey(relation.Target);
            }
        }

        private sealed class RequiredKeyFilter
        {
            public string RequiredKey;
            public AllowedSourceFilter Filter;

            internal bool HasRequiredKey(SemanticObject item)
            {
                // Excluded items are skipped before the costlier expansion runs.
                return !Filter.ExcludedItems.Contains(item.Value)
                    && Filter.Parser.ExpandRelations(item.Value, ResourceStrings.Lookup(51184)).Contains(RequiredKey);
            }
        }

        private sealed class SourceRelationBuilder
        {
            public int MinStart;
            public int MaxEnd;
            public string SourceKey;
            public HashSet<string> BlockedKeys;

            /// <summary>
            /// Together with EndsAtOrBeforeMax this gives inclusive containment in [MinStart,
            /// MaxEnd].
            /// </summary>
            internal bool StartsAtOrAfterMin(KeyValuePair<string, IngredientSpan> entry)
            {
                return entry.Value.Start >= MinStart;
            }

            internal bool EndsAtOrBeforeMax(KeyValuePair<string, IngredientSpan> entry)
            {
                return entry.Value.End <= MaxEnd;
            }

            internal bool IsRelationFromSource(RichRelation relation)
            {
                // Matches the AppliesTo relations that already leave SourceKey.
                return relation.Kind == RichRelationKind.AppliesTo && relation.Source == SourceKey;
            }

            internal bool IsNotBlocked(KeyValuePair<string, IngredientSpan> entry)
            {
                return !BlockedKeys.Contains(entry.Key);
            }

            internal RichRelation CreateAppliesTo(KeyValuePair<string, IngredientSpan> entry)
            {
                // The new relation runs from SourceKey to the span with weight 1.
                return new RichRelation(SourceKey, entry.Key, RichRelationKind.AppliesTo, 1f);
            }
        }

        private sealed class HeadRelationFilter
        {
            public string HeadKey;
            public HashSet<string> ExcludedSources;
            public HashSet<string> ExcludedTargets;
            public RecipeParser Context;

            internal bool IsQualifyingRelation(RichRelation relation)
            {
                // A relation qualifies when its source expands to something and its target's
                // expansion includes the head key.
                return relation.Kind == RichRelationKind.AppliesTo
                    && Context.ExpandRelations(relation.Source, ResourceStrings.Lookup(51083)).Count > 0
                    && Context.ExpandRelations(relation.Target, ResourceStrings.Lookup(50783)).Contains(HeadKey);
            }

            internal bool IsFreeKey(string key)
            {
                // Usable keys are not excluded on either side and expand to at least one key.
                return !ExcludedSources.Contains(key)
                    && !ExcludedTargets.Contains(key)
                    && Context.ExpandRelations(key, ResourceStrings.Lookup(50770)).Count > 0;
            }

            internal RichRelation CreateAppliesToHead(string key)
            {
                return new RichRelation(key, HeadKey, RichRelationKind.AppliesTo, 1f);
            }
        }

        private sealed class BlankableRangeFilter
        {
            public int StartBound;
            public int EndBound;
            public Func<IngredientSpan, bool> BlankableFilter;

            /// <summary>
            /// Containment is inclusive at both ends, so a span ending exactly at EndBound is
            /// blanked.
            /// </summary>
            internal bool IsBlankableInRange(IngredientSpan span)
            {
                return span.Start >= StartBound
                    && span.End <= EndBound
                    && span.Label is SpanLabel.Modifier or SpanLabel.Preparation;
            }
        }

        private sealed partial class BestCandidateFinder
        {
            public int LimitEnd;
            public IReadOnlyCollection<string> ExcludedKeySet;
            public KeyValuePair<string, IngredientSpan> BestCandidate;
            public RecipeParser Context;

            internal bool IsBeforeLimit(KeyValuePair<string, IngredientSpan> entry)
            {
                // The span must end at or before LimitEnd, which keeps the later byte slice valid,
                // and its key must not be excluded.
                return entry.Value.End <= LimitEnd && !ExcludedKeySet.Contains(entry.Key);
            }
        }

        private sealed class RangeScope
        {
            public string ExcludedKey;
            public (int, int) Range;
            public RecipeParser Context;

            internal bool IsOtherKey((string, (int, int)) entry)
            {
                // Keeps every entry whose key differs from ExcludedKey.
                return entry.Item1 != ExcludedKey;
            }

            internal bool StartsAtOrAfterRangeEnd(KeyValuePair<string, IngredientSpan> entry)
            {
                // Spans starting exactly at the range end still pass.
                return entry.Value.Start >= Range.Item2;
            }
        }

        private sealed class IngredientKeyCollector
        {
            public NutritionLine Document;
            public HashSet<string> KnownKeys;
            public HashSet<string> SkippedKeys;
            public HashSet<string> ProtectedKeys;
            public Dictionary<string, HashSet<string>> KeyGroups;
            public Func<Measurement, bool> IngredientFilter;
            public Func<Measurement, bool> IngredientPredicate;

            internal HashSet<string> CollectRelatedKeys(Measurement measurement)
            {
                var filter = new IngredientRelationFilter2();
                filter.Owner = this;
                filter.Ingredient = measurement;
                // Collects the projected values of AppliesTo relations that lead from this
                // measurement's name to a known key.
                return Document.Labels
                    .Where(filter.IsRelationOfIngredient)
                    .Select(Selectors.Instance.RelationHeading)
                    .ToHashSet();
            }

            internal bool IsSkipped(Measurement measurement)
            {
                // A line is skipped when its name is in either the skipped or the protected set.
                return SkippedKeys.Contains(measurement.Name) || ProtectedKeys.Contains(measurement.Name);
            }

            internal bool IsSingleGroup(Measurement measurement)
            {
                // The indexer throws when the name has no group, so every measurement checked here
                // must already be grouped.
                return KeyGroups[measurement.Name].Count == 1;
            }
        }

        private sealed class IngredientRelationFilter2
        {
            public Measurement Ingredient;
            public IngredientKeyCollector Owner;

            internal bool IsRelationOfIngredient(RichRelation relation)
            {
                // Source matching is by measurement name, and the target must be a known key.
                return relation.Kind == RichRelationKind.AppliesTo
                    && relation.Source == Ingredient.Name
                    && Owner.KnownKeys.Contains(relation.Target);
            }
        }

        private sealed class ReferenceLineFilter
        {
            public Measurement ReferenceLine;

            internal bool IsDifferentKey(Measurement measurement)
            {
                return measurement.Name != ReferenceLine.Name;
            }

            internal Measurement WithoutUnit(Measurement measurement)
            {
                // Lines other than the reference line pass through unchanged.
                if (measurement.Name != ReferenceLine.Name)
                {
                    return measurement;
                }

                // The with expression leaves the original measurement unchanged and returns a copy
                // whose Unit is null.
                var copy = measurement with { Unit = null };
                return copy;
            }
        }

        private sealed class UnitSpanMatcher
        {
            public NutritionLine Document;
            public int UnitStart;
            public int UnitEnd;
            public int StartLimit;
            public int EndLimit;
            public HashSet<string> SpanKeySet;
            public string TargetKey;
            public HashSet<string> PrimaryKeys;
            public HashSet<string> SecondaryKeys;
            public HashSet<string> UsedKeys;
            public HashSet<string> ExcludedRelationKeys;
            public Func<string, bool> KeyFilter;

            internal Match MatchDocument(Regex regex)
            {
                return regex.Match(Document.Text);
            }

            internal bool IsMatchingUnitSpan(IngredientSpan span)
            {
                // Requires a Unit span at exactly [UnitStart, UnitEnd] whose unit is Weight or
                // Volume.
                return span.Label == SpanLabel.Unit
                    && span.Start == UnitStart
                    && span.End == UnitEnd
                    && span.Unit is UnitKind.Weight or UnitKind.Volume;
            }

            internal bool IsStartingSpan(IngredientSpan span)
            {
                // Takes unlabelled spans, whose label is the zero value, that lie wholly inside
                // [StartLimit, EndLimit].
                return span.Label == default && StartLimit <= span.Start && span.End <= EndLimit;
            }

            internal bool OverlapsRange(IngredientSpan span)
            {
                // Overlap is strict, so with limits of (10,20) a span from 20 to 25 does not
                // count. Quantity spans never count.
                return span.Start < EndLimit && span.End > StartLimit && span.Label != SpanLabel.Quantity;
            }

            internal bool HasQuantityInKeySet(Measurement measurement)
            {
                // A line passes only when its quantity key is set and present in SpanKeySet.
                return measurement.Quantity != null && SpanKeySet.Contains(measurement.Quantity);
            }

            internal bool HasUnitDifferentFrom(Measurement measurement)
            {
                return measurement.Unit != null && measurement.Unit != TargetKey;
            }

            internal bool IsExcludedKey(string key)
            {
                return PrimaryKeys.Contains(key) || SecondaryKeys.Contains(key);
            }

            internal bool IsNotSecondary(SemanticObject item)
            {
                return !SecondaryKeys.Contains(item.Value);
            }

            internal bool IsBlockedKey(string key)
            {
                return PrimaryKeys.Contains(key) || SecondaryKeys.Contains(key);
            }

            internal string MakeUniqueKey(string key)
            {
                // Returns the key itself when it is unused. Otherwise it appends a separator and a
                // counter starting at 2, trying key+sep+2, then key+sep+3, until one is free.
                var candidate = key;
                var suffix = 2;
                while (UsedKeys.Contains(candidate))
                {
                    candidate = $"{key}{ResourceStrings.Lookup(50802)}{suffix}";
                    suffix++;
                }

                // The chosen key is reserved right away, so a later call with the same base gets
                // the next suffix.
                UsedKeys.Add(candidate);
                return candidate;
            }

            internal bool IsUnlinkedRelation(RichRelation relation)
            {
                // A relation passes only when neither endpoint is excluded.
                return !ExcludedRelationKeys.Contains(relation.Source) && !ExcludedRelationKeys.Contains(relation.Target);
            }

            internal bool IsSpanKeyNotInSet(IngredientSpan span)
            {
                // The span's key is built by RecipeValidator.FormatSpanKey and must be missing
                // from SpanKeySet.
                return !SpanKeySet.Contains(RecipeValidator.FormatSpanKey(span));
            }

            internal bool IsNotPrimary(Measurement measurement)
            {
                return !PrimaryKeys.Contains(measurement.Name);
            }

            internal bool IsNotSecondaryItem(SemanticObject item)
            {
                return !SecondaryKeys.Contains(item.Value);
            }
        }

        private sealed partial class KeyCollector
        {
            public HashSet<string> KnownKeys;
            public Dictionary<string, SemanticObject> ItemMap;
            public Dictionary<string, Measurement> LineMap;
            public Dictionary<string, IngredientSpan> SpanMap;
            public NutritionLine Document;
            public HashSet<string> UsedKeys;
            public Func<string, (string, HashSet<string>)> ExpandToKeys;

            /// <summary>
            /// Expands a key into known keys through item tags, comparing names ordinally. The
            /// excluded set stops a key from being expanded twice.
            /// </summary>
            internal HashSet<string> CollectKeys(string key, HashSet<string> excluded = null)
            {
                var finder = new CandidateFinder();
                finder.NameGenerator = this;
                finder.ExcludedNames = excluded ?? new HashSet<string>(StringComparer.Ordinal);
                // A key seen before yields an empty set, which ends the recursion.
                if (!finder.ExcludedNames.Add(key))
                {
                    return new HashSet<string>();
                }

                if (KnownKeys.Contains(key))
                {
                    // Known keys are leaves and return themselves.
                    return new HashSet<string> { key };
                }

                if (!ItemMap.TryGetValue(key, out var item))
                {
                    return new HashSet<string>();
                }

                // Each tag is expanded by the candidate finder, and the results are merged without
                // duplicates.
                return item.Tags.SelectMany(finder.FindCandidates).ToHashSet(StringComparer.Ordinal);
            }

            internal (int, int)? FindExtentOfLine(string key)
            {
                // Throws KeyNotFoundException when the key is not a line.
                var line = LineMap[key];
                // Null quantity or unit keys and keys without spans are dropped. The extent runs
                // from the smallest start to the largest end.
                var spans = new[] { line.Quantity, line.Unit }
                    .Where(HasSpanKey)
                    .Select(GetSpanFor)
                    .ToArray();
                if (spans.Length != 0)
                {
                    return (spans.Min(Selectors.Instance.TokenStart), spans.Max(Selectors.Instance.TokenEnd));
                }

                // Null means the line has neither a located quantity nor a located unit.
                return null;
            }

            internal bool HasSpanKey(string key)
            {
                return key != null && SpanMap.ContainsKey(key);
            }

            internal IngredientSpan GetSpanFor(string key)
            {
                return SpanMap[key];
            }

            internal UnitKind? FindUnitKind(string key)
            {
                var line = LineMap[key];
                // Both keys must be set and have spans, and the unit must be Weight or Volume.
                // Otherwise the result is null.
                if (line.Quantity == null
                    || line.Unit == null
                    || !SpanMap.TryGetValue(line.Quantity, out var quantitySpan)
                    || !SpanMap.TryGetValue(line.Unit, out var unitSpan)
                    || unitSpan.Unit is not (UnitKind.Weight or UnitKind.Volume))
                {
                    return null;
                }

                // The quantity span's text is parsed into an amount.
                var amount = AmountParser.ParseIngredientQuantity(quantitySpan.Text);
                // Only an amount of the zero kind that is strictly positive counts. A parsed
                // amount of 0 gives null, as does any other kind.
                if (amount.Kind == default && amount.Amount > 0m)
                {
                    return unitSpan.Unit;
                }

                return null;
            }

            internal HashSet<string> CollectKeysWithNeighbors(string key)
            {
                var filter = new RelationFilter2();
                filter.NameGenerator = this;
                filter.RequiredWord = key;
                // The source names are the names of allergen groups that pass HasRequiredWord,
                // plus the key itself.
                filter.SourceNames = Document.Allergens
                    .Where(filter.HasRequiredWord)
                    .Select(Selectors.Instance.GroupTokenName)
                    .Append(filter.RequiredWord)
                    .ToHashSet();
                // The result holds the projected names of the label relations that
                // IsCoveredRelation accepts, compared ordinally.
                return Document.Labels
                    .Where(filter.IsCoveredRelation)
                    .Select(Selectors.Instance.RelationTokenName)
                    .ToHashSet(StringComparer.Ordinal);
            }
        }
    }
}
