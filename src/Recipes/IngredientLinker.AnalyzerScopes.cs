/*
 * Small classes nested in IngredientLinker each keep, in public fields, the values that one or
 * more predicates or projections need, and expose instance methods that are passed to LINQ calls
 * as delegates (Where, Any, All, Select, SelectMany). Most of the tests compare span offsets
 * against a Start/End window, keys built by RecipeValidator.FormatSpanKey, relation kinds, and
 * lookups in a shared NutritionAnalyzer index. Several classes reach another instance through a
 * Holder or Chain field, so they read whatever values that object currently holds. No field is
 * initialized here, so callers must fill every field a method reads before passing the method on.
 * MergeSpans.MergeGroups writes back into Index.Infos and Index.Ranges, and a few members store a
 * delegate in a field the first time they need it.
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
    private sealed partial class HeadMatcher
    {
        internal bool MatchesHead(IngredientSpan span)
        {
            // The text is scanned with a looked-up pattern, and only the last match's selected
            // value is compared with head, ignoring case. With no matches, LastOrDefault gives
            // null, the ?. chain yields null, and "== true" turns that into false.
            return Regex.Matches(span.Text, ResourceStrings.Lookup(53484))
                .Select(Selectors.Instance.MatchValueSix)
                .LastOrDefault()?.Equals(head, StringComparison.OrdinalIgnoreCase) == true;
        }
    }

    /// <summary>
    /// Holds the scope that names are paired with, so that ToPair and IsNotPaired build and test
    /// the same (name, Scope) tuple.
    /// </summary>
    private sealed class PairScope
    {
        public string Scope;
        public NutritionAnalyzer Index;
        public Func<string, bool> UnpairedFilter;

        internal (string, string) ToPair(string name)
        {
            return (name, Scope);
        }

        internal bool IsNotPaired(string name)
        {
            // A name counts as unpaired only when the exact (name, Scope) tuple is missing from
            // Index.ChildPairs. Pairs in the other order do not count.
            return !Index.ChildPairs.Contains((name, Scope));
        }
    }

    private sealed class LeafSourcePairFilter
    {
        public IReadOnlyList<string> leaves;
        public PairScope PairContext;

        /// <summary>
        /// Picks relations that run from any leaf into the scope held by PairContext, so the scope
        /// is read from the shared PairScope at call time.
        /// </summary>
        internal bool MatchesLeafSourceInScope(RichRelation relation)
        {
            return leaves.Contains(relation.Source) && relation.Target == PairContext.Scope;
        }
    }

    private sealed class LeafPairFilter
    {
        public IReadOnlyList<string> leaves;
        public string Scope;

        internal bool BothLeaves(RichRelation relation)
        {
            // Both ends must be leaves. The direction of the relation does not matter.
            return leaves.Contains(relation.Source) && leaves.Contains(relation.Target);
        }

        internal bool IsOtherThanScope(string name)
        {
            return name != Scope;
        }
    }

    private sealed class LeafScope
    {
        public IReadOnlyList<string> leaves;

        internal bool BothInLeaves((string, string) pair)
        {
            // Item1 and Item2 are tested against the same leaf list. Example: with leaves [a, b],
            // the pair (b, a) passes and (a, c) fails.
            return leaves.Contains(pair.Item1) && leaves.Contains(pair.Item2);
        }
    }

    private sealed class AlternativeScope2
    {
        public MeasuredItem[] Candidates;
        public MeasurementRole Role;

        /// <summary>
        /// Compares against Candidates[0], so Candidates must hold at least one item. Because of
        /// the null-conditional access, two items with a null Ingredient count as equal.
        /// </summary>
        internal bool HasSameUnit(MeasuredItem item)
        {
            return item.Ingredient?.Text == Candidates[0].Ingredient?.Text
                && item.Ingredient?.Unit == Candidates[0].Ingredient?.Unit;
        }

        /// <summary>
        /// Shaped for Select's (item, index) overload. Example: three items map to Role,
        /// Alternative, Alternative.
        /// </summary>
        internal MeasuredItem WithRole(MeasuredItem item, int index)
        {
            MeasuredItem clone = item with
            {
                Role = index == 0 ? Role : MeasurementRole.Alternative
            };
            return clone;
        }
    }

    private sealed class DictLeafTupleFilter
    {
        public string Key;
        public NutritionAnalyzer Index;

        /// <summary>
        /// Key must be present in Index.ComponentsByKey, or the indexer throws
        /// KeyNotFoundException.
        /// </summary>
        internal bool BothInGroup((string, string) pair)
        {
            return Index.ComponentsByKey[Key].Contains(pair.Item1) && Index.ComponentsByKey[Key].Contains(pair.Item2);
        }
    }

    private sealed class GroupedLeafFilter
    {
        public SemanticObject Node;
        public NutritionAnalyzer Index;

        internal bool MatchesGroupedPair((string, string) pair)
        {
            // GetValueOrDefault makes a missing Node.Value key give false. The && then stops
            // before the plain indexer on the second line, so that indexer only runs when the key
            // exists.
            return Index.ComponentsByKey.GetValueOrDefault(Node.Value)?.Contains(pair.Item1) == true
                && Index.ComponentsByKey[Node.Value].Contains(pair.Item2);
        }
    }

    private sealed class ScopeTupleFactory
    {
        public string Scope;
        public NutritionAnalyzer Index;

        /// <summary>
        /// The mirror of PairScope.IsNotPaired. It is true only when (name, Scope) is already in
        /// Index.ChildPairs.
        /// </summary>
        internal bool IsPaired(string name)
        {
            return Index.ChildPairs.Contains((name, Scope));
        }

        internal (string, string) ToPairValue(string name)
        {
            return (name, Scope);
        }
    }

    private sealed class CorefersFilter
    {
        public RichRelation Relation;
        public NutritionAnalyzer Index;

        internal bool IsCorefersOfRelation(RichRelation relation)
        {
            // Matches Corefers relations that share the held relation's source and whose target
            // already has an entry in Index.Infos.
            return relation.Kind == RichRelationKind.Corefers && relation.Source == Relation.Source && Index.Infos.ContainsKey(relation.Target);
        }
    }

    private sealed class SpanReplacer3
    {
        public IngredientSpan Label;

        internal MeasuredItem WithLabel(MeasuredItem item)
        {
            // Copies the item with its Ingredient swapped for Label. The item passed in is left
            // unchanged.
            MeasuredItem clone = item with { Ingredient = Label };
            return clone;
        }
    }

    private sealed class SpanRangeFilter
    {
        public IngredientSpan RangeEnd;
        public IngredientSpan RangeStart;
        public string Text;
        public NutritionAnalyzer Index;

        /// <summary>
        /// Despite the names, the window runs from the end of RangeEnd to the start of RangeStart.
        /// Example: with RangeEnd ending at 10 and RangeStart starting at 30, a span 12..18 passes
        /// the offset tests. It must also be an Ingredient span whose key is in neither
        /// IngredientNames nor Additives, and whose text equals Text ignoring case.
        /// </summary>
        internal bool IsIngredientInRange(IngredientSpan span)
        {
            return span.Label == SpanLabel.Ingredient
                && RangeEnd.End <= span.Start
                && span.End <= RangeStart.Start
                && !Index.IngredientNames.Contains(RecipeValidator.FormatSpanKey(span))
                && !Index.Additives.Contains(RecipeValidator.FormatSpanKey(span))
                && span.Text.Equals(Text, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class AlternativeFilter4
    {
        public RichRelation Relation;
        public NutritionAnalyzer Index;
        public Func<SemanticObject, bool> LeafMatchFilter;

        internal bool IsAlternativeOfRelation(SemanticObject node)
        {
            // The node must be an Alternative with at least two tags, and its first tag must be
            // the relation's target.
            if (node.Kind == SemanticObjectKind.Alternative && node.Tags.Count >= 2 && node.Tags[0] == Relation.Target)
            {
                // Every tag must pass Index.IsSpanKeyName. On first use that delegate is built
                // from Index.IsIngredientSpan and stored on Index, so later calls reuse it.
                return node.Tags.All(Index.IsSpanKeyName ?? (Index.IsSpanKeyName = new Func<string, bool>(Index.IsIngredientSpan)));
            }
            return false;
        }
    }

    /// <summary>
    /// Holds one span by reference, so every filter that shares this holder sees the same Span.
    /// Changing Span changes the bound for all of them.
    /// </summary>
    private sealed class SpanHolder
    {
        public IngredientSpan Span;
    }

    private sealed class PrecedingSpanFilter
    {
        public int Limit;
        public SpanHolder Holder;
        public Func<IngredientSpan, bool> SpanFilter;

        internal bool IsPrecedingContent(IngredientSpan span)
        {
            // Takes Quantity, Unit, Modifier or Preparation spans that start at or after the held
            // span's end and end no later than Limit. Example: held span ending at 5 and Limit 20
            // accept 6..12 and reject 15..22.
            return span.Start >= Holder.Span.End && !(span.End > Limit)
                && span.Label is SpanLabel.Quantity or SpanLabel.Unit or SpanLabel.Modifier or SpanLabel.Preparation;
        }
    }

    private sealed class WindowFilter2
    {
        public IngredientSpan Start;
        public IngredientSpan End;
        public NutritionAnalyzer Index;
        public Func<IngredientSpan, bool> CandidateFilter;

        internal bool IsBeforeStart(string name)
        {
            // The name is looked up with the Spans indexer, so an unknown name throws instead of
            // returning false.
            return Index.Spans[name].Start < Start.End;
        }

        internal bool IsInWindow(IngredientSpan span)
        {
            // The window runs from Start.End to End.Start, both ends inclusive, and only
            // non-ingredient detail labels pass.
            return span.Start >= Start.End && !(span.End > End.Start)
                && span.Label is SpanLabel.Quantity or SpanLabel.Unit or SpanLabel.Modifier or SpanLabel.Preparation;
        }
    }

    private sealed class EquivalentFilter
    {
        public SemanticObject Node;
        public Func<RichRelation, bool> RelationFilter;

        internal bool IsEquivalentOfNode(RichRelation relation)
        {
            // Equivalent relations count from either side, whether the node's value is the source
            // or the target.
            return relation.Kind == RichRelationKind.Equivalent && (relation.Source == Node.Value || relation.Target == Node.Value);
        }
    }

    private sealed class SpanEndFilter
    {
        public IngredientSpan End;
        public NutritionAnalyzer Index;

        internal bool IsKeyedWithinEnd(IngredientSpan span)
        {
            // Accepts spans ending no later than End starts that have an entry in Index.Infos.
            // There is no lower bound.
            return span.End <= End.Start && Index.Infos.ContainsKey(RecipeValidator.FormatSpanKey(span));
        }
    }

    private sealed class IngredientExclusion
    {
        public IngredientSpan Start;
        public SpanEndFilter Holder;
        public Func<IngredientSpan, bool> CandidateFilter;

        internal bool IsNonIngredientSpan(IngredientSpan span)
        {
            // The upper bound is read through Holder.End, so it follows whatever span the shared
            // SpanEndFilter holds when the test runs.
            return span.Start >= Start.End && span.End <= Holder.End.Start && span.Label != SpanLabel.Ingredient;
        }
    }

    private sealed class LeafArrayFilter
    {
        public string[] leaves;
        public string[] Heads;

        internal bool IsLeafSourceNotLeaf(RichRelation relation)
        {
            // Picks relations that leave the leaf set, where the source is a leaf and the target
            // is not.
            return leaves.Contains(relation.Source) && !leaves.Contains(relation.Target);
        }
    }

    private sealed class HeadLeafFilter
    {
        public string leaf;
        public LeafArrayFilter Holder;

        internal bool MatchesHeadLeaf(RichRelation relation)
        {
            // Heads must hold at least one element. Only the first head is compared.
            return relation.Source == leaf && relation.Target == Holder.Heads[0];
        }
    }

    private sealed class AppliesNodeFilter
    {
        public RichRelation Relation;
        public NutritionAnalyzer Index;
        public Func<SemanticObject, bool> NodeFilter;

        internal bool IsNodeOfRelation(SemanticObject node)
        {
            // Compares only the node value with the relation source. Neither kind nor tags are
            // checked.
            return node.Value == Relation.Source;
        }
    }

    private sealed class CorefersChain
    {
        public string Source;
        public AppliesNodeFilter Holder;

        internal bool IsCorefersFromSource(RichRelation relation)
        {
            // Index comes from the shared AppliesNodeFilter, so this and IsYieldsToSource read the
            // same index.
            return relation.Kind == RichRelationKind.Corefers && relation.Source == Source && Holder.Index.Infos.ContainsKey(relation.Target);
        }

        internal bool IsYieldsToSource(RichRelation relation)
        {
            // Matches a Yields relation that runs from the held relation's target back to Source.
            return relation.Kind == RichRelationKind.Yields && relation.Source == Holder.Relation.Target && relation.Target == Source;
        }
    }

    private sealed class MergeSpans
    {
        public Ingredient2 FirstGroup;
        public Ingredient2 SecondGroup;
        public IngredientSpan Start;
        public IngredientSpan End;
        public HashSet<int> ExcludedIds;
        public CorefersChain Chain;
        public Func<IngredientSpan, bool> StartFilter;
        public Func<IngredientSpan, bool> EndFilter;

        /// <summary>
        /// Builds one Ingredient2 from FirstGroup, with each array concatenated and deduplicated.
        /// All other fields keep FirstGroup's values.
        /// </summary>
        internal void MergeGroups()
        {
            Dictionary<string, Ingredient2> infos = Chain.Holder.Index.Infos;
            string key = Chain.Holder.Relation.Target;
            // Distinct and DistinctBy keep the first occurrence, so FirstGroup's entries win over
            // SecondGroup's. Example: Indices {1,2} and {2,3} give {1,2,3}, and Amounts 200 and
            // 150 give 150.
            Ingredient2 merged = FirstGroup with
            {
                Indices = FirstGroup.Indices.Concat(SecondGroup.Indices).Distinct().ToArray(),
                Primary = FirstGroup.Primary.Concat(SecondGroup.Primary).DistinctBy(Selectors.Instance.SpanKeyAt25).ToArray(),
                Secondary = FirstGroup.Secondary.Concat(SecondGroup.Secondary).DistinctBy(Selectors.Instance.SpanKeyAt26).ToArray(),
                Tertiary = FirstGroup.Tertiary.Concat(SecondGroup.Tertiary).DistinctBy(Selectors.Instance.SpanKeyAt27).ToArray(),
                Extras = FirstGroup.Extras.Concat(SecondGroup.Extras).DistinctBy(Selectors.Instance.SpanKeyAt28).ToArray(),
                Amount = Math.Min(FirstGroup.Amount, SecondGroup.Amount)
            };
            // Replaces any entry already stored under the held relation's target.
            infos[key] = merged;
            // Records the chain's source in Index.Ranges after the merged entry is stored.
            Chain.Holder.Index.Ranges.Add(Chain.Source);
        }

        internal bool IsInSpanRange(IngredientSpan span)
        {
            return span.Start >= Start.End && !(span.End > End.Start)
                && span.Label is SpanLabel.Quantity or SpanLabel.Unit or SpanLabel.Modifier or SpanLabel.Preparation;
        }

        internal bool IsAfterStartNotSource(IngredientSpan span)
        {
            // Excludes the span whose key equals the held relation's target. There is no upper
            // bound here.
            return span.Start >= Start.End && RecipeValidator.FormatSpanKey(span) != Chain.Holder.Relation.Target;
        }

        internal bool IsNotExcluded(IngredientSpan span)
        {
            // Membership is tested by span Id, not by the formatted key.
            return !ExcludedIds.Contains(span.Id);
        }
    }

    private sealed class SpanWindowFilter
    {
        public IngredientSpan End;
        public MergeSpans Holder;
        public Func<IngredientSpan, bool> Filter;

        internal bool IsContentWithinWindow(IngredientSpan span)
        {
            // The lower bound comes from the shared MergeSpans' Start and the upper bound from
            // this filter's own End.
            return span.Start >= Holder.Start.End && span.End <= End.Start && span.Label != SpanLabel.Ingredient;
        }
    }

    private sealed class ComponentRelationScope
    {
        public RichRelation Relation;
        public NutritionAnalyzer Index;

        internal bool HasRelationEntry(string name)
        {
            // True only when (name, relation target) is in Index.ComparisonPairs, in that order.
            return Index.ComparisonPairs.Contains((name, Relation.Target));
        }
    }

    private sealed class KeyValueSpanFilter
    {
        public IngredientSpan Start;
        public IngredientSpan End;

        internal bool BothOnGroup(KeyValuePair<string, Ingredient2> entry)
        {
            // Selects the Infos entry whose Indices hold both window spans' Ids, meaning both
            // spans are already in the same group.
            return entry.Value.Indices.Contains(Start.Id) && entry.Value.Indices.Contains(End.Id);
        }
    }

    private sealed class AppliesTransform
    {
        public SemanticObject Node;
        public NutritionAnalyzer Index;
        public Func<string, IEnumerable<(string, string)>> Expander;

        internal bool IsAppliesToNode(RichRelation relation)
        {
            return relation.Kind == RichRelationKind.AppliesTo && relation.Source == Node.Value;
        }

        internal IEnumerable<(string, string)> ExpandAppliesTo(RichRelation relation)
        {
            // For each name related to the relation target, ExpandTarget pairs every name related
            // to Node.Value with that target. Example: targets {a, b} and node names {x, y} yield
            // (x,a), (y,a), (x,b), (y,b).
            return Index.CollectRelatedNames(relation.Target, ResourceStrings.Lookup(56752), null)
                .SelectMany(Expander ?? (Expander = new Func<string, IEnumerable<(string, string)>>(ExpandTarget)));
        }

        internal IEnumerable<(string, string)> ExpandTarget(string target)
        {
            // A separate factory per target fixes the second tuple item before the lazy Select
            // runs.
            TupleFactory factory = new TupleFactory();
            factory.Value = target;
            return Index.CollectRelatedNames(Node.Value, ResourceStrings.Lookup(56743), null)
                .Select(new Func<string, (string, string)>(factory.ToTuple));
        }
    }

    private sealed class FirstDefinitionFilter
    {
        public RichRelation Relation;
        public IngredientSpan Start;
        public Ingredient2 Target;
        public IngredientSpan End;
        public NutritionAnalyzer Index;
        public Func<IngredientSpan, bool> Filter;

        internal bool IsDefinedTarget(IngredientSpan span)
        {
            string key = RecipeValidator.FormatSpanKey(span);
            // Looks for an earlier span that ends before Start begins. It must not be the relation
            // target, must have an Infos entry with no Parts, and its name must equal Target's
            // name ignoring case.
            return span.End <= Start.Start
                && key != Relation.Target
                && Index.Infos.TryGetValue(key, out Ingredient2 info)
                && info.Parts.Count == 0
                && info.Name.Equals(Target.Name, StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsContentWithinEnd(IngredientSpan span)
        {
            return span.Start >= Start.End && span.End <= End.Start && span.Label != SpanLabel.Ingredient;
        }
    }

    private sealed class TargetWindowFilter
    {
        public RichRelation Relation;
        public IngredientSpan Start;
        public Ingredient2 Target;
        public IngredientSpan End;
        public NutritionAnalyzer Index;
        public Func<IngredientSpan, bool> Filter;

        internal bool MatchesTargetInWindow(IngredientSpan span)
        {
            string key = RecipeValidator.FormatSpanKey(span);
            // Unlike IsDefinedTarget, this searches forward from Start.End with no upper bound. It
            // also requires HasSameMeasurements against Target.
            return span.Start >= Start.End
                && key != Relation.Target
                && Index.Infos.TryGetValue(key, out Ingredient2 info)
                && info.Name.Equals(Target.Name, StringComparison.OrdinalIgnoreCase)
                && HasSameMeasurements(info, Target);
        }

        internal bool IsContentWithinWindow(IngredientSpan span)
        {
            return span.Start >= Start.End && span.End <= End.Start && span.Label != SpanLabel.Ingredient;
        }
    }

    private sealed class SuffixSpanFilter
    {
        public IngredientSpan End;
        public string Suffix;
        public IngredientSpan Start;
        public NutritionAnalyzer Index;
        public Func<IngredientSpan, bool> Filter;

        internal bool EndsWithSuffix(IngredientSpan span)
        {
            string key = RecipeValidator.FormatSpanKey(span);
            // Rejects spans ending after End starts, spans without an Infos entry, and entries
            // that have no Parts.
            if (span.End > End.Start || !Index.Infos.TryGetValue(key, out Ingredient2 info) || info.Parts.Count == 0)
            {
                return false;
            }
            // Passing a null separator array splits on whitespace, and RemoveEmptyEntries drops
            // repeated spaces.
            string[] words = info.Name.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Needs at least two words, with the last one equal to Suffix ignoring case. Example:
            // "brown sugar" matches suffix "sugar", but "sugar" alone does not.
            return words.Length >= 2 && words[words.Length - 1].Equals(Suffix, StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsContentWithinRange(IngredientSpan span)
        {
            return span.Start >= Start.End && span.End <= End.Start && span.Label != SpanLabel.Ingredient;
        }
    }

    private sealed class SuffixFilter
    {
        public IngredientSpan End;
        public string Suffix;
        public IngredientSpan Start;
        public NutritionAnalyzer Index;
        public Func<IngredientSpan, bool> Filter;

        internal bool EndsWithSuffixInRange(IngredientSpan span)
        {
            string key = RecipeValidator.FormatSpanKey(span);
            // Same test as SuffixSpanFilter.EndsWithSuffix, except that entries without Parts are
            // allowed.
            if (span.End > End.Start || !Index.Infos.TryGetValue(key, out Ingredient2 info))
            {
                return false;
            }
            string[] words = info.Name.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            return words.Length >= 2 && words[words.Length - 1].Equals(Suffix, StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsContentWithinRange(IngredientSpan span)
        {
            return span.Start >= Start.End && span.End <= End.Start && span.Label != SpanLabel.Ingredient;
        }
    }

    private sealed class RelationGroupFilter
    {
        public string Scope;
        public NutritionAnalyzer Index;

        internal bool IsAppliesToMember(RichRelation relation)
        {
            AppliesSourceFilter sourceFilter = new AppliesSourceFilter();
            sourceFilter.Relation = relation;
            // Accepts an AppliesTo relation into Scope whose source names a piece of equipment in
            // the document.
            return sourceFilter.Relation.Kind == RichRelationKind.AppliesTo
                && sourceFilter.Relation.Target == Scope
                && Index.Document.Equipment.Any(new Func<Measurement, bool>(sourceFilter.IsRelationSource));
        }

        internal bool IsComponentOfScope(RichRelation relation)
        {
            ComponentFilter componentFilter = new ComponentFilter();
            // Accepts a ComponentOf relation from Scope whose target is either a key in Infos or a
            // span already included in some group's Indices.
            return relation.Kind == RichRelationKind.ComponentOf
                && relation.Source == Scope
                && (Index.Infos.ContainsKey(relation.Target)
                    || Index.Spans.TryGetValue(relation.Target, out componentFilter.Label)
                    && Index.Infos.Values.Any(new Func<Ingredient2, bool>(componentFilter.ContainsLabel)));
        }
    }

    private sealed class AppliesSourceFilter
    {
        public RichRelation Relation;

        internal bool IsRelationSource(Measurement measurement)
        {
            return measurement.Name == Relation.Source;
        }
    }

    private sealed class ComponentFilter
    {
        public IngredientSpan Label;

        internal bool ContainsLabel(Ingredient2 ingredient)
        {
            return ingredient.Indices.Contains(Label.Id);
        }
    }

    private sealed class SuffixGroupFilter
    {
        public IngredientSpan Start;
        public Ingredient2 Group;
        public string Suffix;
        public NutritionAnalyzer Index;

        internal bool EndsWithSuffixOfGroup(IngredientSpan span)
        {
            string key = RecipeValidator.FormatSpanKey(span);
            // Only spans starting at or after Start.End, with an Infos entry whose measurements
            // match Group, go on to the suffix test.
            if (span.Start < Start.End || !Index.Infos.TryGetValue(key, out Ingredient2 info) || !HasSameMeasurements(info, Group))
            {
                return false;
            }
            string[] words = info.Name.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            return words.Length >= 2 && words[words.Length - 1].Equals(Suffix, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class AppliesTargetFilter
    {
        public RichRelation Relation;
        public NutritionAnalyzer Index;

        internal bool IsAppliesToRelation(RichRelation relation)
        {
            return relation.Kind == RichRelationKind.AppliesTo && relation.Target == Relation.Source;
        }
    }

    private sealed class ModifierFilter2
    {
        public HashSet<string> Members;
        public HashSet<string> Targets;
        public AppliesTargetFilter Holder;

        internal bool HasQuantityMember(Measurement measurement)
        {
            // A member passes only when its Quantity is set.
            return Members.Contains(measurement.Name) && measurement.Quantity != null;
        }

        internal bool IsModifierRelation(RichRelation relation)
        {
            // The source must resolve to a Modifier span whose text matches the looked-up pattern,
            // ignoring case. A missing span fails TryGetValue and gives false.
            return relation.Kind == RichRelationKind.Modifies
                && Targets.Contains(relation.Target)
                && Holder.Index.Spans.TryGetValue(relation.Source, out IngredientSpan span)
                && span.Label == SpanLabel.Modifier
                && Regex.IsMatch(span.Text, ResourceStrings.Lookup(56399), RegexOptions.IgnoreCase);
        }
    }

    private sealed class TupleFactory
    {
        public string Value;

        internal (string, string) ToTuple(string name)
        {
            return (name, Value);
        }
    }

    private sealed class ModifierTextFilter
    {
        public IngredientSpan End;
        public NutritionAnalyzer Index;

        internal bool IsBlankModifier(IngredientSpan span)
        {
            // Requires a Modifier span ending before End, whose text matches the pattern, with
            // nothing but whitespace between the two spans. Offsets index TextBytes directly. When
            // span.End equals End.Start, the slice is empty and the test passes.
            return span.Label == SpanLabel.Modifier
                && span.End <= End.Start
                && Regex.IsMatch(span.Text, ResourceStrings.Lookup(55272), RegexOptions.IgnoreCase)
                && string.IsNullOrWhiteSpace(Encoding.UTF8.GetString(Index.TextBytes[span.End..End.Start]));
        }
    }

    private sealed class LeafRangeFilter2
    {
        public int Limit;
        public string[] Leaves;
        public NutritionAnalyzer Index;

        internal bool IsLeafWithinLimit(IngredientSpan span)
        {
            // Keeps keyed spans that end by Limit, except those already listed in Leaves.
            return span.End <= Limit
                && Index.Infos.ContainsKey(RecipeValidator.FormatSpanKey(span))
                && !Leaves.Contains(RecipeValidator.FormatSpanKey(span));
        }
    }

    private sealed class ComponentScope
    {
        public string Source;
        public NutritionAnalyzer Index;

        internal bool TargetsIngredient(RichRelation relation)
        {
            if (relation.Kind == RichRelationKind.AppliesTo && relation.Source == Source)
            {
                // A target with no span gives a null label, so the comparison yields false.
                return Index.Spans.GetValueOrDefault(relation.Target)?.Label == SpanLabel.Ingredient;
            }
            return false;
        }
    }

    private sealed class SelfRelationFilter
    {
        public Measurement Owner;
        public Measurement Other;
        public RichRelation[] Exclusions;

        internal bool IsRelationOfOwner(RichRelation relation)
        {
            // Matches relations touching Owner at either end, whatever their kind.
            return relation.Source == Owner.Name || relation.Target == Owner.Name;
        }

        internal bool IsRelationOfOther(RichRelation relation)
        {
            return relation.Source == Other.Name || relation.Target == Other.Name;
        }

        internal bool IsAppliesFromOther(RichRelation relation)
        {
            return relation.Source == Other.Name && relation.Kind == RichRelationKind.AppliesTo;
        }

        internal bool IsNotOther(Measurement measurement)
        {
            return measurement.Name != Other.Name;
        }

        internal RichRelation WithOwnerSource(RichRelation relation)
        {
            // Relations not listed in Exclusions pass through unchanged. Listed ones are copied
            // with Owner as their source.
            if (!Exclusions.Contains(relation))
            {
                return relation;
            }
            RichRelation clone = relation with { Source = Owner.Name };
            return clone;
        }
    }

    private sealed class RelationProcessor
    {
        public NutritionLine Graph;
        public byte[] Bytes;
        public Measurement Target;
        public HashSet<string> Excluded;

        /// <summary>
        /// A new owner filter is built for each call, so one measurement's test never leaks into
        /// another's.
        /// </summary>
        internal RichRelation[] RelationsFor(Measurement measurement)
        {
            RelationOwnerFilter ownerFilter = new RelationOwnerFilter();
            ownerFilter.Owner = measurement;
            return Graph.Labels.Where(new Func<RichRelation, bool>(ownerFilter.InvolvesOwner)).ToArray();
        }

        internal bool MatchesMaskedText(int start, int end, string pattern)
        {
            RangeFilterState state = new RangeFilterState();
            state.MinStart = start;
            state.MaxEnd = end;
            // Copies only the bytes from start to end, so offsets inside the copy are shifted by
            // start.
            byte[] masked = Bytes[state.MinStart..state.MaxEnd].ToArray();
            foreach (IngredientSpan span in Graph.Ingredients.Where(state.ExtraFilter ?? (state.ExtraFilter = new Func<IngredientSpan, bool>(state.MatchesRangeAndLabel))))
            {
                // Each selected span is overwritten with spaces at the same length, which keeps
                // the remaining text at its original offsets. Example: range 10..30 and span
                // 14..19 blank copy bytes 4 through 8. A span outside the range would make
                // Array.Fill throw.
                Array.Fill(masked, (byte)' ', span.Start - state.MinStart, span.End - span.Start);
            }
            // The masked bytes are decoded as UTF-8 and matched ignoring case with invariant
            // culture.
            return Regex.IsMatch(Encoding.UTF8.GetString(masked), pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        internal bool ContainsTarget(SemanticObject node)
        {
            return node.Tags.Contains(Target.Name);
        }

        internal bool IsTargetRelation(RichRelation relation)
        {
            // Only HasQuantity and HasUnit relations on either end of Target count.
            return (relation.Kind is RichRelationKind.HasQuantity or RichRelationKind.HasUnit)
                && (relation.Source == Target.Name || relation.Target == Target.Name);
        }

        internal bool IsOtherSameLabel(Measurement measurement)
        {
            // Compares Unit values, and never matches Target itself.
            return measurement.Name != Target.Name && measurement.Unit == Target.Unit;
        }

        internal bool IsNotExcluded(IngredientSpan span)
        {
            return !Excluded.Contains(RecipeValidator.FormatSpanKey(span));
        }

        internal bool IsNotTarget(Measurement measurement)
        {
            return measurement.Name != Target.Name;
        }

        internal bool NeitherExcluded(RichRelation relation)
        {
            // A relation is dropped if either end is in Excluded.
            return !Excluded.Contains(relation.Source) && !Excluded.Contains(relation.Target);
        }
    }

    private sealed class RelationOwnerFilter
    {
        public Measurement Owner;

        internal bool InvolvesOwner(RichRelation relation)
        {
            // Direction and kind are ignored. Any relation naming the owner at either end counts.
            return relation.Source == Owner.Name || relation.Target == Owner.Name;
        }
    }
}
