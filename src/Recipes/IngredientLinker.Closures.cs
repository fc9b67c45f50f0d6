using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Paprika.Shared.Nutrition;

namespace Recipes
{
    // State holders of the rules whose classes are not among the other parts.
    public static partial class IngredientLinker
    {
        private static class SpanHelpers
        {
            public static string[] Strings;
        }

        private sealed partial class MeasurementSpan
        {
            public IngredientSpan quantity;
            public IngredientSpan unit;
            public int RangeStart;
            public int EndIndex;
        }

        private sealed class ReplacementContext
        {
            public HashSet<string> AllowedTargets;
            public (Measurement, IngredientSpan, Match) ReplacementSource;
            public string ReplacementText;
            public int ReplacementStart;
            public int ReplacementEnd;
            public IngredientSpan ReplacementItem;

            // The quantity span is narrowed to the amount; the unit part becomes ReplacementItem.
            internal IngredientSpan ReplaceSpan(IngredientSpan span) => span.Id == ReplacementSource.Item2.Id
                ? span with { Text = ReplacementText, Start = ReplacementStart, End = ReplacementEnd }
                : span;

            internal Measurement ReplaceItem(Measurement measurement) => measurement.Name == ReplacementSource.Item1.Name
                ? measurement with { Unit = RecipeValidator.FormatSpanKey(ReplacementItem) }
                : measurement;
        }

        private sealed class AppliesToFilter
        {
            public ReplacementContext Context;
            public Measurement TargetItem;

            internal bool MatchesAppliesTo(RichRelation relation) => relation.Kind == RichRelationKind.AppliesTo && relation.Source == TargetItem.Name;
        }

        private sealed class SpanLookup2
        {
            public Dictionary<int, IngredientSpan> SpanByKey;

            internal IngredientSpan FindSpanOrDefault(IngredientSpan span) => SpanByKey.GetValueOrDefault(span.Id, span);
        }

        private sealed class SpanMatcher
        {
            public IngredientSpan TargetSpan;

            internal IngredientSpan ReplaceSpanIfMatch(IngredientSpan span) => span.Id == TargetSpan.Id ? TargetSpan : span;
        }

        private sealed class RelationCheck
        {
            public QuantityResolver Owner;
            public Measurement Item;

            internal bool IsRelated(RichRelation relation) => relation.Source == Item.Name || relation.Target == Item.Name;
        }

        private sealed class OverlapCheck
        {
            public QuantityResolver Owner;
            public int RangeStart;
            public int RangeEnd;

            internal bool Overlaps(IngredientSpan span) => span.Start < RangeEnd && span.End > RangeStart;
        }

        private sealed partial class QuantityResolver
        {
            // The amount of a measurement with the lower-cased text of its unit span.
            internal (string, decimal)? QuantityOf(Measurement measurement)
            {
                if (!ParsedQuantities.TryGetValue(measurement.Name, out QuantityValue quantity) || quantity.Amount is not decimal amount)
                    return null;
                string unit = measurement.Unit != null && SpanByName.TryGetValue(measurement.Unit, out IngredientSpan unitSpan) ? unitSpan.Text.Trim().ToLowerInvariant() : "";
                return (unit, amount);
            }

            internal bool IsComparable((string, decimal)? quantity) => quantity.HasValue && quantity.Value.Item1 == QuantityPair.Item1;

            // Members of a semantic object, following nested objects; a name seen before adds nothing.
            internal HashSet<string> CollectDependents(string name, HashSet<string> visited)
            {
                visited ??= new HashSet<string>(StringComparer.Ordinal);
                HashSet<string> result = new HashSet<string>(StringComparer.Ordinal);
                if (!visited.Add(name) || !Marks.TryGetValue(name, out SemanticObject mark))
                    return result;
                foreach (string tag in mark.Tags)
                {
                    if (Marks.ContainsKey(tag))
                        result.UnionWith(CollectDependents(tag, visited));
                    else
                        result.Add(tag);
                }
                return result;
            }

            internal bool KeepsRelation(RichRelation relation) => !ExcludedTargets.Contains(relation.Source) && !ExcludedTargets.Contains(relation.Target);

            internal bool KeepsMeasurement(Measurement measurement) => !ExcludedOwners.Contains(measurement.Name);

            internal bool KeepsSemanticObject(SemanticObject semantic) => !ExcludedLabels.Contains(semantic.Value);
        }

        private sealed class CountMergeScope
        {
            public IngredientSpan Anchor;
            public string AnchorKey;
            public Dictionary<string, IngredientSpan> SpansByKey;
            public HashSet<string> LinkedKeys;
            public Measurement Primary;
            public HashSet<string> MergedKeys;
            public Dictionary<string, SemanticObject> ObjectsByKey;
            public HashSet<string> ExcludedObjects;
            public HashSet<string> RemovedKeys;

            internal bool MatchesRelation(RichRelation relation) => relation.Kind == RichRelationKind.AppliesTo && relation.Target == AnchorKey;

            // The primary applies to the anchor and its quantity comes before the anchor.
            internal bool IsPrimaryCandidate(Measurement measurement) => LinkedKeys.Contains(measurement.Name)
                && measurement.Quantity != null && SpansByKey.TryGetValue(measurement.Quantity, out IngredientSpan quantity) && quantity.End <= Anchor.Start;

            internal bool IsMerged(Measurement measurement) => measurement.Name != Primary.Name && measurement.Quantity != null;

            internal bool NeedsUnitCheck(Measurement measurement) => !MergedKeys.Contains(measurement.Name);

            internal HashSet<string> CollectMembers(string name, HashSet<string> visited)
            {
                visited ??= new HashSet<string>(StringComparer.Ordinal);
                HashSet<string> result = new HashSet<string>(StringComparer.Ordinal);
                if (!visited.Add(name) || !ObjectsByKey.TryGetValue(name, out SemanticObject semantic))
                    return result;
                foreach (string tag in semantic.Tags)
                {
                    if (ObjectsByKey.ContainsKey(tag))
                        result.UnionWith(CollectMembers(tag, visited));
                    else
                        result.Add(tag);
                }
                return result;
            }

            internal bool KeepsObject(SemanticObject semantic) => !ExcludedObjects.Contains(semantic.Value);

            internal bool KeepsRelation(RichRelation relation) => !RemovedKeys.Contains(relation.Source) && !RemovedKeys.Contains(relation.Target);
        }

        private sealed class SplitScope
        {
            public Dictionary<string, IngredientSpan> SpansByKey;
        }

        private sealed class QuantityLinkScope
        {
            public SplitScope Parent;
            public Measurement Link;
            public (IngredientSpan Ingredient, int Start, int End, int NameEnd) Match;

            internal bool IsRelated(RichRelation relation) => relation.Source == Link.Name;

            internal bool IsMatchedSpan(IngredientSpan span) => span.Id == Match.Ingredient.Id;
        }

        private sealed class UnitSplitScope
        {
            public NutritionLine Recipe;
            public int AmountStart;
            public int UnitEnd;
            public byte[] Bytes;

            internal int ToByteOffset(int charIndex) => Encoding.UTF8.GetByteCount(Recipe.Text.AsSpan(0, charIndex));

            internal (int Start, int End) MakeRange(int start, int end) => (start, end);

            internal bool IsSplitCandidate(IngredientSpan span) => span.Start < UnitEnd && span.End > AmountStart;
        }

        private sealed class SplitSpanScope
        {
            public IngredientSpan Span;
            public string SpanKey;

            internal bool IsSpan(IngredientSpan span) => span.Id == Span.Id;

            internal bool TouchesSpan(RichRelation relation) => relation.Source == SpanKey || relation.Target == SpanKey;

            internal bool IsOutgoing(RichRelation relation) => relation.Source == SpanKey;

            internal bool IsIncoming(RichRelation relation) => relation.Target == SpanKey;
        }

        private sealed class SplitPartScope
        {
            public string PartKey;

            internal RichRelation RetargetSource(RichRelation relation) => relation with { Source = PartKey };

            internal RichRelation RetargetTarget(RichRelation relation) => relation with { Target = PartKey };
        }

        private sealed partial class QuantityResolver3
        {
            internal bool IsQuantityCandidate(string name) => !ProtectedIds.Contains(name) && ComputeNormalizedAmount(name).HasValue;
        }

        private sealed partial class NameBoundsPair
        {
            internal bool IsRelationFromName(RichRelation relation) => relation.Source == Name;

            internal bool IsUnclaimedDescendant(string id) => id != Alias && !BoundsFilter.Resolver.ExcludedIds.Contains(id);
        }

        private sealed partial class BestCandidateFinder
        {
            internal bool IsBlockingGroup(SemanticObject semantic) => semantic.Tags.Contains(BestCandidate.Key);
        }
    }
}
