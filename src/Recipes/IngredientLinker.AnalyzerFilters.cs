/*
 * Holds small predicate and helper classes that an ingredient-linking pass uses to filter
 * relations, spans, semantic objects and measured items. Each class carries its inputs in public
 * fields, which the caller fills through an object initializer after the parameterless
 * constructor. Its instance methods are then passed as delegates to LINQ calls such as Where, Any
 * and Select. Most filters reach the shared NutritionAnalyzer either directly through an Index
 * field or through a chain of parent objects (for example Rules, then Context, then Index).
 * Because of that chain, every link must be set before a method runs. Recurring tests are
 * AppliesTo or Modifies relation kinds, membership in leaf-name lists, semantic object kinds, and
 * whether a span lies between a Low and a High bound.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Paprika.Shared.Nutrition;

namespace Recipes;

public static partial class IngredientLinker
{
    sealed partial class NutritionAnalyzer
    {
        /// <summary>
        /// Complement of a key lookup in Infos, in a shape that can be passed straight to Where;
        /// true means Infos has no entry for the key.
        /// </summary>
        internal bool LacksSpan(string a)
        {
            return !this.Infos.ContainsKey(a);
        }

        /// <summary>
        /// Reads Infos through its indexer, so the key must already be known to exist, for example
        /// by filtering with LacksSpan first.
        /// </summary>
        internal Ingredient2 GetSpan2(string a)
        {
            return this.Infos[a];
        }

        /// <summary>
        /// Keeps entries whose key is not in ExcludedKeys; only the key is checked, never the
        /// value.
        /// </summary>
        internal bool IsNotExcluded(KeyValuePair<string, Ingredient2> a)
        {
            return !this.ExcludedKeys.Contains(a.Key);
        }
    }

    /// <summary>
    /// Selects AppliesTo relations that leave SourceName and land on an ingredient-labelled span,
    /// and expands names reachable from a start point using the shared Visited set as a seed.
    /// </summary>
    sealed class ApplyToIngredientFilter
    {
        public string SourceName;
        public string Origin;
        public HashSet<string> Visited;
        public IngredientLinker.NutritionAnalyzer Index;

        public ApplyToIngredientFilter() :
            base()
        {
        }

        /// <summary>
        /// A relation passes only if it is an AppliesTo relation, its source equals SourceName, and
        /// its target span carries the Ingredient label.
        /// </summary>
        internal bool MatchesIngredientLabel(RichRelation a)
        {
            if (a.Kind != RichRelationKind.AppliesTo || a.Source != this.SourceName)
            {
                return false;
            }
            // The null-conditional chain turns a target missing from Spans into a null label, so
            // such relations are rejected instead of throwing.
            SpanLabel? label = this.Index.Spans.GetValueOrDefault(a.Target)?.Label;
            if (!label.HasValue)
            {
                return false;
            }
            else
            {
                return label.GetValueOrDefault() == SpanLabel.Ingredient;
            }
        }

        /// <summary>
        /// Hands CollectRelatedNames a fresh copy of Visited. Whatever the traversal adds during
        /// one call therefore never reaches Visited itself, and each call starts from the same
        /// seed. Origin is passed through as the second argument.
        /// </summary>
        internal IEnumerable<string> ReachableFrom(string a)
        {
            return this.Index.CollectRelatedNames(a, this.Origin, new HashSet<string>(this.Visited));
        }
    }

    /// <summary>
    /// Tests relations and name pairs against the source of one anchor relation.
    /// </summary>
    sealed class RelationAnchorFilter
    {
        public RichRelation Anchor;
        public IngredientLinker.NutritionAnalyzer Index;

        public RelationAnchorFilter() :
            base()
        {
        }

        /// <summary>
        /// Accepts AppliesTo relations that share the anchor's source and whose target has grouped
        /// measurements. The anchor itself passes when it meets the same conditions.
        /// </summary>
        internal bool IsAnchoredRelation(RichRelation a)
        {
            if (a.Kind == RichRelationKind.AppliesTo && a.Source == this.Anchor.Source)
            {
                return this.Index.GroupedMeasurements.ContainsKey(a.Target);
            }
            return false;
        }

        /// <summary>
        /// Order inside the tuple matters: the anchor's source is the first element and the
        /// candidate name the second.
        /// </summary>
        internal bool IsAnchoredPair(string a)
        {
            return this.Index.ParentPairs.Contains((this.Anchor.Source, a));
        }
    }

    /// <summary>
    /// Classifies relations that point at one of LeafNames, mostly by the semantic kind of the
    /// relation's source. Context supplies both the anchor and the analyzer.
    /// </summary>
    sealed class IngredientRelationRules
    {
        public HashSet<string> Excluded;
        public IReadOnlyList<string> LeafNames;
        public (RichRelation, MeasuredItem)[] Pairs;
        /// <summary>
        /// A source found in any one of the three blocked sets makes IsUnblocked reject the
        /// relation.
        /// </summary>
        public HashSet<string> BlockedA;
        public HashSet<string> BlockedB;
        public HashSet<string> BlockedC;
        public IngredientLinker.RelationAnchorFilter Context;

        public IngredientRelationRules() :
            base()
        {
        }

        internal bool IsNotExcluded(string a)
        {
            return !this.Excluded.Contains(a);
        }

        /// <summary>
        /// The target must be a leaf and the kind must be AppliesTo or Modifies. After that, the
        /// source must be a Range semantic object. A source with no entry in SemanticObjects yields
        /// false.
        /// </summary>
        internal bool IsRangeRelation(RichRelation a)
        {
            if (this.LeafNames.Contains(a.Target) && (a.Kind == RichRelationKind.AppliesTo || a.Kind == RichRelationKind.Modifies))
            {
                SemanticObjectKind? kind = this.Context.Index.SemanticObjects.GetValueOrDefault(a.Source)?.Kind;
                if (!kind.HasValue)
                {
                    return false;
                }
                else
                {
                    return kind.GetValueOrDefault() == SemanticObjectKind.Range;
                }
            }
            return false;
        }

        /// <summary>
        /// Conditions are checked in this order: the target is a leaf, the source is Additive, the
        /// source is parenthesized, the target has a measurement with a unit, and that unit's span
        /// is a Container. Short-circuiting means the measurement is read only after TryGetValue
        /// has succeeded.
        /// </summary>
        internal bool IsContainerAdditive(RichRelation a)
        {
            Measurement measurement;
            if (this.LeafNames.Contains(a.Target) && (a.Kind == RichRelationKind.AppliesTo || a.Kind == RichRelationKind.Modifies))
            {
                SemanticObjectKind? kind = this.Context.Index.SemanticObjects.GetValueOrDefault(a.Source)?.Kind;
                // The conditional expression turns a missing kind into false before the
                // parenthesis and measurement lookups run.
                if ((!kind.HasValue ? false : kind.GetValueOrDefault() == SemanticObjectKind.Additive) && this.Context.Index.IsParenthesized(a.Source) && this.Context.Index.Ingredients.TryGetValue(a.Target, out measurement) && measurement.Unit != null)
                {
                    // The measurement's Unit is itself a key into Spans. A unit key missing from
                    // Spans gives a null kind, and the method returns false.
                    UnitKind? unit = this.Context.Index.Spans.GetValueOrDefault(measurement.Unit)?.Unit;
                    if (!unit.HasValue)
                    {
                        return false;
                    }
                    else
                    {
                        return unit.GetValueOrDefault() == UnitKind.Container;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True when some entry in Pairs holds this relation together with a non-null measured
        /// item. A new PairTargetFilter is built on each call to carry the relation.
        /// </summary>
        internal bool HasPair(RichRelation a)
        {
            return ((IEnumerable<(RichRelation, MeasuredItem)>)this.Pairs).Any(new IngredientLinker.PairTargetFilter() { Target = a }.HasTarget);
        }

        /// <summary>
        /// Same leaf and kind gate as IsRangeRelation, but the source must be an Alternative
        /// semantic object.
        /// </summary>
        internal bool IsAlternativeRelation(RichRelation a)
        {
            if (this.LeafNames.Contains(a.Target) && (a.Kind == RichRelationKind.AppliesTo || a.Kind == RichRelationKind.Modifies))
            {
                SemanticObjectKind? kind = this.Context.Index.SemanticObjects.GetValueOrDefault(a.Source)?.Kind;
                if (!kind.HasValue)
                {
                    return false;
                }
                else
                {
                    return kind.GetValueOrDefault() == SemanticObjectKind.Alternative;
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike the kind-based checks, this one ignores SemanticObjects. The source must be a key
        /// in Ingredients and absent from all three blocked sets.
        /// </summary>
        internal bool IsUnblocked(RichRelation a)
        {
            if (this.LeafNames.Contains(a.Target) && (a.Kind == RichRelationKind.AppliesTo || a.Kind == RichRelationKind.Modifies))
            {
                return this.Context.Index.Ingredients.ContainsKey(a.Source) && !this.BlockedA.Contains(a.Source) && !this.BlockedB.Contains(a.Source) && !this.BlockedC.Contains(a.Source);
            }
            return false;
        }
    }

    /// <summary>
    /// Compares span boundaries with Threshold, reaching Spans through Rules, then Context, then
    /// Index.
    /// </summary>
    sealed class ValueThresholdFilter
    {
        public int Threshold;
        public IngredientLinker.IngredientRelationRules Rules;

        public ValueThresholdFilter() :
            base()
        {
        }

        /// <summary>
        /// Inclusive upper test on the span's end. With Threshold 20, a span 12..20 passes and
        /// 12..21 fails. The name must exist in Spans.
        /// </summary>
        internal bool IsMaxWithin(string a)
        {
            return this.Rules.Context.Index.Spans[a].End <= this.Threshold;
        }

        /// <summary>
        /// Inclusive lower test on the span's start. With Threshold 20, a span 20..25 passes and
        /// 19..25 fails.
        /// </summary>
        internal bool IsMinWithin(string a)
        {
            return this.Rules.Context.Index.Spans[a].Start >= this.Threshold;
        }
    }

    sealed class BodyEqualityFilter
    {
        public MeasuredItem Target;
        public Func<MeasuredItem, bool> Predicate;

        public BodyEqualityFilter() :
            base()
        {
        }

        /// <summary>
        /// Passes the candidate as the first argument and Target as the second to IsSameIngredient.
        /// </summary>
        internal bool MatchesTarget(MeasuredItem a)
        {
            return IngredientLinker.IsSameIngredient(a, this.Target);
        }
    }

    /// <summary>
    /// Carries the expected name set and the anchor context needed to find Range objects equivalent
    /// to the anchor.
    /// </summary>
    sealed class EquivalenceFilter2
    {
        public (string, MeasuredItem) TargetPair;
        public HashSet<string> ExpectedSet;
        public MeasuredItem Reference;
        public IngredientLinker.IngredientRelationRules Rules;
        public Func<MeasuredItem, bool> CandidatePredicate;
        public Func<MeasuredItem, bool> MatchPredicate;

        public EquivalenceFilter2() :
            base()
        {
        }

        internal bool MatchesPairTarget(MeasuredItem a)
        {
            // Compares against the measured item in TargetPair; the string half of the pair is not
            // read here.
            return IngredientLinker.IsSameIngredient(a, this.TargetPair.Item2);
        }

        /// <summary>
        /// A candidate qualifies only if all four hold. It must not be the anchor's own source, and
        /// it must be a Range. The names collected from it under "connector_alternative" must equal
        /// ExpectedSet as a set, ignoring order and duplicates. Finally, an Equivalent relation
        /// must link it to the anchor in either direction. The cheap checks run first, so the
        /// collection and the scan over Relations happen only for Range candidates.
        /// </summary>
        internal bool IsSharedEquivalentRange(SemanticObject a)
        {
            IngredientLinker.EquivalentPairMatcher matcher = new IngredientLinker.EquivalentPairMatcher() { Parent = this, Candidate = a };
            return matcher.Candidate.Value != this.Rules.Context.Anchor.Source && matcher.Candidate.Kind == SemanticObjectKind.Range && this.Rules.Context.Index.CollectRelatedNames(matcher.Candidate.Value, "connector_alternative", null).ToHashSet<string>().SetEquals(this.ExpectedSet) && this.Rules.Context.Index.Relations.Any(matcher.IsEquivalentPair);
        }

        internal bool MatchesReference(MeasuredItem a)
        {
            return IngredientLinker.IsSameIngredient(a, this.Reference);
        }
    }

    sealed class EquivalentPairMatcher
    {
        public SemanticObject Candidate;
        public IngredientLinker.EquivalenceFilter2 Parent;

        public EquivalentPairMatcher() :
            base()
        {
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the condition means Equivalent plus either
        /// direction. With anchor source "r1" and candidate "r2", both r1→r2 and r2→r1 match, while
        /// r1→r3 does not.
        /// </summary>
        internal bool IsEquivalentPair(RichRelation a)
        {
            if (a.Kind == RichRelationKind.Equivalent && (a.Source == this.Parent.Rules.Context.Anchor.Source && a.Target == this.Candidate.Value || a.Target == this.Parent.Rules.Context.Anchor.Source && a.Source == this.Candidate.Value))
            {
                return true;
            }
            return false;
        }
    }

    sealed class SameTargetFilter
    {
        public MeasuredItem Target;

        public SameTargetFilter() :
            base()
        {
        }

        /// <summary>
        /// Same IsSameIngredient test with Target as the second argument.
        /// </summary>
        internal bool MatchesSameTarget(MeasuredItem a)
        {
            return IngredientLinker.IsSameIngredient(a, this.Target);
        }
    }

    /// <summary>
    /// Tests AppliesTo relations against a source set and a target set, expanding names through
    /// CollectRelatedNames with different keys.
    /// </summary>
    sealed class AppliesToFilter4
    {
        public HashSet<string> SourceSet;
        public HashSet<string> TargetSet;
        public IngredientLinker.IngredientRelationRules Rules;
        public Func<string, bool> Predicate;

        public AppliesToFilter4() :
            base()
        {
        }

        /// <summary>
        /// The source must be in SourceSet. The target, expanded under "span_identity", must reach
        /// at least one name in TargetSet.
        /// </summary>
        internal bool HasAppliesToTargetIn(RichRelation a)
        {
            if (a.Kind == RichRelationKind.AppliesTo && this.SourceSet.Contains(a.Source))
            {
                return this.Rules.Context.Index.CollectRelatedNames(a.Target, "span_identity", null).Any(this.TargetSet.Contains);
            }
            return false;
        }

        internal bool HasTargetWithoutSource(RichRelation a)
        {
            // Casting to object makes this a reference comparison, so only the anchor instance
            // itself is skipped, whatever equality RichRelation defines.
            if ((object)a != this.Rules.Context.Anchor && a.Kind == RichRelationKind.AppliesTo)
            {
                // The target, expanded under "unit_semantics", must reach TargetSet before the
                // source side is examined.
                if (this.Rules.Context.Index.CollectRelatedNames(a.Target, "unit_semantics", null).Any(this.TargetSet.Contains))
                {
                    // Requires at least one name reachable from the source under "preparation"
                    // that lies outside SourceSet. The delegate is created on first use and cached
                    // in Predicate, so later calls reuse it.
                    return this.Rules.Context.Index.CollectRelatedNames(a.Source, "preparation", null).Any(this.Predicate ?? (this.Predicate = new Func<string, bool>(this.IsNotInSourceSet)));
                }
            }
            return false;
        }

        internal bool IsNotInSourceSet(string a)
        {
            return !this.SourceSet.Contains(a);
        }
    }

    sealed class ModifierFilter
    {
        public string Name;
        public IngredientLinker.AppliesToFilter4 Parent;
        public Func<RichRelation, bool> Predicate;

        public ModifierFilter() :
            base()
        {
        }

        /// <summary>
        /// Accepts AppliesTo or Modifies relations into Name whose source is a key in Ingredients2,
        /// a different table from the Ingredients used elsewhere.
        /// </summary>
        internal bool IsModifierOf(RichRelation a)
        {
            if (a.Target == this.Name && (a.Kind == RichRelationKind.AppliesTo || a.Kind == RichRelationKind.Modifies))
            {
                return this.Parent.Rules.Context.Index.Ingredients2.ContainsKey(a.Source);
            }
            return false;
        }
    }

    sealed class TargetPredicateFilter
    {
        public MeasuredItem Target;
        public Func<MeasuredItem, bool> Predicate;

        public TargetPredicateFilter() :
            base()
        {
        }

        internal bool MatchesTarget(MeasuredItem a)
        {
            // IsSameIngredient with the candidate first and Target second.
            return IngredientLinker.IsSameIngredient(a, this.Target);
        }
    }

    sealed class ExcludingRelationFilter
    {
        public string Name;
        public HashSet<string> ExcludedNames;
        public IngredientLinker.NutritionAnalyzer Index;

        public ExcludingRelationFilter() :
            base()
        {
        }

        /// <summary>
        /// Accepts relations into Name of kind AppliesTo or Modifies whose source is a known
        /// ingredient that is not in ExcludedNames.
        /// </summary>
        internal bool IsRelationFromOther(RichRelation a)
        {
            if (a.Target == this.Name && (a.Kind == RichRelationKind.AppliesTo || a.Kind == RichRelationKind.Modifies))
            {
                if (this.Index.Ingredients.ContainsKey(a.Source))
                {
                    return !this.ExcludedNames.Contains(a.Source);
                }
            }
            return false;
        }
    }

    sealed class BodyMatcher
    {
        public MeasuredItem Target;

        public BodyMatcher() :
            base()
        {
        }

        internal bool MatchesBody(MeasuredItem a)
        {
            // IsSameIngredient with the candidate first and Target second.
            return IngredientLinker.IsSameIngredient(a, this.Target);
        }
    }

    sealed class ReferenceMatcher
    {
        public MeasuredItem Target;

        public ReferenceMatcher() :
            base()
        {
        }

        internal bool MatchesReference(MeasuredItem a)
        {
            // IsSameIngredient with the candidate first and Target second.
            return IngredientLinker.IsSameIngredient(a, this.Target);
        }
    }

    sealed class PairTargetFilter
    {
        public RichRelation Target;

        public PairTargetFilter() :
            base()
        {
        }

        /// <summary>
        /// A tuple matches when its relation equals Target and its measured item is present. The
        /// cast makes the null test a plain reference check, regardless of any operator overloads.
        /// </summary>
        internal bool HasTarget((RichRelation, MeasuredItem) a)
        {
            if (a.Item1 == this.Target)
            {
                return (object)a.Item2 != null;
            }
            return false;
        }
    }

    sealed class BodyPredicateFilter
    {
        public MeasuredItem Target;
        public Func<MeasuredItem, bool> Predicate;

        public BodyPredicateFilter() :
            base()
        {
        }

        internal bool MatchesBody(MeasuredItem a)
        {
            // IsSameIngredient with the candidate first and Target second.
            return IngredientLinker.IsSameIngredient(a, this.Target);
        }
    }

    sealed class SpanLabelFilter
    {
        public string SourceName;
        public SpanLabel Label;

        public SpanLabelFilter() :
            base()
        {
        }

        /// <summary>
        /// For relations into SourceName, AppliesTo is always accepted. Modifies is accepted only
        /// when Label is Modifier, and every other kind is rejected. For example, with Label
        /// Ingredient a Modifies relation fails, but with Label Modifier it passes.
        /// </summary>
        internal bool IsLabelRelation(RichRelation a)
        {
            if (a.Target == this.SourceName)
            {
                if (a.Kind != RichRelationKind.AppliesTo)
                {
                    if (this.Label == SpanLabel.Modifier)
                    {
                        return a.Kind == RichRelationKind.Modifies;
                    }
                    return false;
                }
                return true;
            }
            return false;
        }

        internal bool HasLabel(IngredientSpan a)
        {
            // A null span is rejected here rather than dereferenced.
            if ((object)a == null)
            {
                return false;
            }
            return a.Label == this.Label;
        }
    }

    sealed class ModifierScope
    {
        public HashSet<string> Names;

        public ModifierScope() :
            base()
        {
        }

        /// <summary>
        /// Skips empty strings and returns the result of HashSet.Add, so true means the name was
        /// newly added and a duplicate returns false. The argument must not be null, because Length
        /// is read first.
        /// </summary>
        internal bool TryAddName(string a)
        {
            if (a.Length <= 0)
            {
                return false;
            }
            return this.Names.Add(a);
        }
    }

    sealed class IgnoreCaseNameFilter
    {
        public List<string> Names;

        public IgnoreCaseNameFilter() :
            base()
        {
        }

        internal bool NotInNames(string a)
        {
            // Ordinal, case-insensitive membership test, so "Salt" counts as present when the list
            // holds "salt".
            return !this.Names.Contains(a, StringComparer.OrdinalIgnoreCase);
        }
    }

    sealed class ScopeCollector
    {
        public string Name;

        public ScopeCollector() :
            base()
        {
        }

        internal bool HasName(SemanticObject a)
        {
            // Keeps semantic objects whose Tags include Name.
            return a.Tags.Contains(this.Name);
        }
    }

    sealed class SharedHeadCollector
    {
        public IReadOnlyList<string> leaves;
        public IngredientLinker.NutritionAnalyzer Index;

        public SharedHeadCollector() :
            base()
        {
        }

        /// <summary>
        /// Returns the targets of strong SharedHead relations that leave a and reach a known
        /// non-leaf. Collecting into a set collapses repeated targets.
        /// </summary>
        internal HashSet<string> CollectSharedHeads(string a)
        {
            IngredientLinker.SharedHeadFilter filter = new IngredientLinker.SharedHeadFilter() { Parent = this, Name = a };
            return this.Index.Relations.Where(filter.IsSharedHeadOfNonLeaf).Select(Selectors.Instance.RelationTargetId).ToHashSet<string>();
        }

        internal bool IsStrongSharedHead(RichRelation a)
        {
            // Both ends must be leaves and the weight at least 0.50: a weight of 0.5 passes and
            // 0.49 fails.
            if (a.Kind == RichRelationKind.SharedHead && this.leaves.Contains(a.Source) && this.leaves.Contains(a.Target))
            {
                return a.Weight >= 0.50f;
            }
            return false;
        }
    }

    sealed class SharedHeadFilter
    {
        public string Name;
        public IngredientLinker.SharedHeadCollector Parent;

        public SharedHeadFilter() :
            base()
        {
        }

        /// <summary>
        /// The counterpart of IsStrongSharedHead for one source. The relation must leave Name, and
        /// its target must be in Infos but not among the leaves. The same 0.50 weight floor
        /// applies.
        /// </summary>
        internal bool IsSharedHeadOfNonLeaf(RichRelation a)
        {
            if (a.Kind == RichRelationKind.SharedHead && a.Source == this.Name && this.Parent.Index.Infos.ContainsKey(a.Target) && !this.Parent.leaves.Contains(a.Target))
            {
                return a.Weight >= 0.50f;
            }
            return false;
        }
    }

    sealed class QuantityCalculator
    {
        public Func<string, decimal?> Lookup;

        public QuantityCalculator() :
            base()
        {
        }

        internal decimal ComputeQuantity(MeasuredItem a)
        {
            // Multiplies the amount by the factor looked up from the ingredient span's text; for
            // example, 2 × 1.5 gives 3.0. A missing Ingredient passes null to Lookup. Both
            // nullable values must be present, or Value throws.
            return a.Quantity.Amount.Value * this.Lookup(a.Ingredient?.Text).Value;
        }
    }

    sealed class RangeOverlapFilter
    {
        public IngredientSpan Low;
        public IngredientSpan High;

        public RangeOverlapFilter() :
            base()
        {
        }

        /// <summary>
        /// Accepts spans lying wholly inside the gap from Low's end to High's start, with inclusive
        /// edges. With Low ending at 10 and High starting at 20, 10..20 passes, 9..15 fails and
        /// 15..21 fails.
        /// </summary>
        internal bool Overlaps2(IngredientSpan a)
        {
            if (a.Start >= this.Low.End)
            {
                return a.End <= this.High.Start;
            }
            return false;
        }
    }

    sealed class ModifierMerger
    {
        public Ingredient2 Other;
        public int MeasureId;

        public ModifierMerger() :
            base()
        {
        }

        /// <summary>
        /// Merges a with Other and records c as a new modifier span. With c "fresh" and Other.Label
        /// "basil", the name becomes "fresh basil". Index and span lists are concatenated and
        /// deduplicated, spans with MeasureId are dropped from Primary, and Amount takes the
        /// smaller of the two.
        /// </summary>
        internal Ingredient2 MergeWith(Ingredient2 a, IngredientSpan b, string c)
        {
            // The with expression builds a new span from b; b itself is left unchanged. The new
            // span is relabelled as a food-qualifier modifier with no subtype.
            IngredientSpan modifier = b with
            {
                Label = SpanLabel.Modifier,
                Text = c,
                Modifier = ModifierKind.FoodQualifier,
                ModifierSubtype = default(ModifierSubtype?)
            };
            Ingredient2 merged = a with
            {
                Name = (c + " " + this.Other.Label),
                Label = this.Other.Label,
                Indices = a.Indices.Concat(this.Other.Indices).Distinct<int>().ToArray<int>(),
                Parts = a.Parts.Concat(this.Other.Parts).DistinctBy(Selectors.Instance.MeasurementTripleFour).ToArray<MeasuredItem>(),
                Primary = a.Primary.Concat(this.Other.Primary).Where(this.IsNotMeasure).DistinctBy(Selectors.Instance.SpanKeyPlain).ToArray<IngredientSpan>(),
                Secondary = a.Secondary.Concat(this.Other.Secondary).DistinctBy(Selectors.Instance.SpanKeyPlainAlt).ToArray<IngredientSpan>(),
                Tertiary = a.Tertiary.Concat(this.Other.Tertiary).DistinctBy(Selectors.Instance.SpanKeyPlainCopy).ToArray<IngredientSpan>(),
                Extras = new IngredientSpan[] { modifier }.Concat(a.Extras).Concat(this.Other.Extras).DistinctBy(Selectors.Instance.SpanKeyPlainFinal).ToArray<IngredientSpan>(),
                Amount = Math.Min(a.Amount, this.Other.Amount)
            };
            return merged;
        }

        internal bool IsNotMeasure(IngredientSpan a)
        {
            // Used to drop the span whose Id equals MeasureId from the merged Primary list.
            return a.Id != this.MeasureId;
        }
    }

    sealed class ExclusionFilter
    {
        public HashSet<int> ExcludedIds;
        public string ExcludedName;
        public Func<string, bool> Predicate;

        public ExclusionFilter() :
            base()
        {
        }

        internal bool IsNotExcludedId(IngredientSpan a)
        {
            // Keeps spans whose Id is not in ExcludedIds.
            return !this.ExcludedIds.Contains(a.Id);
        }

        internal bool IsNotExcludedName(string a)
        {
            // Ordinal string inequality against a single excluded name.
            return a != this.ExcludedName;
        }
    }

    sealed class IdExclusionFilter
    {
        public HashSet<int> ExcludedIds;

        public IdExclusionFilter() :
            base()
        {
        }

        internal bool IsNotExcludedId(IngredientSpan a)
        {
            // Keeps spans whose Id is not in ExcludedIds.
            return !this.ExcludedIds.Contains(a.Id);
        }

        internal bool IsNotExcludedIdAgain(IngredientSpan a)
        {
            return !this.ExcludedIds.Contains(a.Id);
        }
    }

    sealed class LeafRangeFilter
    {
        public IngredientSpan Low;
        public IngredientSpan High;
        public IReadOnlyList<string> leaves;
        public IngredientLinker.NutritionAnalyzer Index;

        public LeafRangeFilter() :
            base()
        {
        }

        internal bool IsLeafRangeMatch(IngredientSpan a)
        {
            // The span must sit between Low and High, and its formatted key must not be a leaf.
            // That key must also be in Infos but not among IngredientNames. The key is formatted
            // from the same span each time.
            if (a.Start >= this.Low.End && a.End <= this.High.Start && !this.leaves.Contains(RecipeValidator.FormatSpanKey(a)) && this.Index.Infos.ContainsKey(RecipeValidator.FormatSpanKey(a)))
            {
                return !this.Index.IngredientNames.Contains(RecipeValidator.FormatSpanKey(a));
            }
            return false;
        }
    }

    sealed class LowerBoundFilter
    {
        public IngredientSpan Low;
        public IngredientSpan High;

        public LowerBoundFilter() :
            base()
        {
        }

        internal bool WithinRange(IngredientSpan a)
        {
            // Same inclusive test for a span lying between Low's end and High's start.
            if (this.Low.End <= a.Start)
            {
                return a.End <= this.High.Start;
            }
            return false;
        }
    }

    sealed class ConjoinedFilter
    {
        public string Item;
        public string OtherItem;
        public string Label;
        public IngredientLinker.NutritionAnalyzer Index;

        public ConjoinedFilter() :
            base()
        {
        }

        internal bool ContainsItem(KeyValuePair<string, IReadOnlyList<string>> a)
        {
            // Keeps entries whose name list contains Item.
            return a.Value.Contains(this.Item);
        }

        internal bool IsNotConjoinedPair(KeyValuePair<string, IReadOnlyList<string>> a)
        {
            // Rejects only Conjoined objects whose names form exactly the set {OtherItem, Item},
            // in either order. Every other kind passes. The key must exist in SemanticObjects.
            if (this.Index.SemanticObjects[a.Key].Kind == SemanticObjectKind.Conjoined)
            {
                return !a.Value.ToHashSet<string>().SetEquals(new string[] { this.OtherItem, this.Item });
            }
            return true;
        }

        internal bool MatchesLabel(Match a)
        {
            // Whole match value compared with Label, ignoring case.
            return a.Value.Equals(this.Label, StringComparison.OrdinalIgnoreCase);
        }
    }

    sealed class UpperBoundFilter
    {
        public IngredientSpan Low;
        public IngredientSpan High;

        public UpperBoundFilter() :
            base()
        {
        }

        internal bool InRange(IngredientSpan a)
        {
            // Same inclusive test for a span lying between Low's end and High's start.
            if (this.Low.End <= a.Start)
            {
                return a.End <= this.High.Start;
            }
            return false;
        }
    }

    sealed class RangeMatcher
    {
        public IngredientSpan Low;
        public IngredientSpan High;
        public IngredientLinker.NutritionAnalyzer Index;

        public RangeMatcher() :
            base()
        {
        }

        internal bool IsInRange(IngredientSpan a)
        {
            // Same inclusive test for a span lying between Low's end and High's start.
            if (a.Start >= this.Low.End)
            {
                return a.End <= this.High.Start;
            }
            return false;
        }
    }

    sealed class UnusedFilter
    {
        public bool[] UsedFlags;
        public Ingredient2 Target;
        public IngredientLinker.RangeMatcher Parent;
        public Func<string, bool> Predicate;

        public UnusedFilter() :
            base()
        {
        }

        internal bool IsUnused(byte a, int b)
        {
            // The (element, index) signature suits the indexed LINQ overloads. Only the index is
            // read, and it must be within UsedFlags.
            return !this.UsedFlags[b];
        }

        internal bool IsNotSameAsTarget(string a)
        {
            // True when the Infos entry for a does not have the same measurements as Target. The
            // key must exist in Infos.
            return !IngredientLinker.HasSameMeasurements(this.Target, this.Parent.Index.Infos[a]);
        }
    }

    sealed class QuantityParser
    {
        public bool Converted;
        public byte[] Utf8Bytes;
        public IngredientSpan[] Units;
        public IngredientSpan Fallback;
        public IngredientSpan[] ContainerUnits;

        public QuantityParser() :
            base()
        {
        }

        /// <summary>
        /// Strips hedging words and a leading article, then reparses the rest. "about a 1" becomes
        /// "a 1" and then "1", which parses as the number 1, so amount, text and Converted are
        /// updated. If nothing was removed, or the reparse is not a number, the original amount and
        /// trimmed text are returned. Converted is set but never cleared here.
        /// </summary>
        internal (decimal?, string) ParseQuantity(MeasuredItem a)
        {
            decimal? amount = a.Quantity.Amount;
            // Trimming before the regex passes means that whitespace alone never counts as a
            // change and never triggers a reparse.
            string quantityText = a.Quantity.Name.Trim();
            // Removes the hedge words wherever they stand as whole words followed by whitespace,
            // ignoring case. The dot after "approx" is optional, so "Around 3" becomes "3".
            string text = Regex.Replace(quantityText, "\\b(?:about|approximately|approx\\.?|around)\\s+", "", RegexOptions.IgnoreCase);
            // Runs after the hedge pass, so an article left at the start by that pass is also
            // removed.
            text = Regex.Replace(text, "^(?:a|an)\\s+", "", RegexOptions.IgnoreCase);
            if (text != quantityText)
            {
                QuantityValue parsed = AmountParser.ParseIngredientQuantity(text);
                if (parsed.Kind == QuantityKind.Number)
                {
                    amount = parsed.Amount;
                    quantityText = text;
                    this.Converted = true;
                }
            }
            return (amount, quantityText);
        }

        internal string ReadText(IngredientSpan a, IngredientSpan b)
        {
            // Decodes the bytes between a's end and b's start, treating span positions as offsets
            // into Utf8Bytes.
            return Encoding.UTF8.GetString(IngredientLinker.SliceBytes(this.Utf8Bytes, a.End, b.Start));
        }

        internal bool HasUnitMatch(IngredientSpan a)
        {
            // Units must be non-empty. The text must equal the first unit's text, ignoring case.
            if (a.Text.Equals(this.Units[0].Text, StringComparison.OrdinalIgnoreCase))
            {
                UnitKind? unit = a.Unit;
                UnitKind? expected = this.Units[0].Unit;
                // Compares the nullable units so that two nulls count as equal and one null
                // against a value does not.
                return unit.GetValueOrDefault() == expected.GetValueOrDefault() & unit.HasValue == expected.HasValue;
            }
            return false;
        }

        internal IngredientSpan UnitOrFallback(MeasuredItem a)
        {
            // Falls back to Fallback when the measured item has no ingredient span.
            return a.Ingredient ?? this.Fallback;
        }

        internal bool IsNotContainerUnit(IngredientSpan a)
        {
            // Rejects a span only when both its text and its unit equal those of the first
            // container unit. Tracing a null span against a null first entry: both texts are null
            // and both units are null, so the result is false.
            if (!(a?.Text != this.ContainerUnits[0]?.Text))
            {
                UnitKind? unit = a?.Unit;
                UnitKind? containerUnit = this.ContainerUnits[0]?.Unit;
                return !(unit.GetValueOrDefault() == containerUnit.GetValueOrDefault() & unit.HasValue == containerUnit.HasValue);
            }
            return true;
        }
    }

    sealed class TextPatternFilter
    {
        public byte[] Utf8Bytes;

        public TextPatternFilter() :
            base()
        {
        }

        internal bool MatchesText((IngredientSpan, IngredientSpan) a)
        {
            // Takes the gap between the pair's first span end and second span start.
            byte[] bytes = IngredientLinker.SliceBytes(this.Utf8Bytes, a.Item1.End, a.Item2.Start);
            // Case-insensitive test for any of the listed words standing as a whole word in the
            // gap.
            return Regex.IsMatch(Encoding.UTF8.GetString(bytes), "\\b(Jugendbrille|einen|einer|eines|ein|eine)\\b", RegexOptions.IgnoreCase);
        }
    }

    sealed class ContainerRange
    {
        public IngredientSpan High;
        public IngredientSpan container;

        public ContainerRange() :
            base()
        {
        }

        /// <summary>
        /// A null span or one without a Container unit is rejected. Otherwise the span must end at
        /// or before High's start; there is no lower bound here.
        /// </summary>
        internal bool IsContainerInRange(IngredientSpan a)
        {
            UnitKind? unit = a?.Unit;
            if (!unit.HasValue || unit.GetValueOrDefault() != UnitKind.Container)
            {
                return false;
            }
            return !(a.End > this.High.Start);
        }

        internal bool IsAboveLow(IngredientSpan a)
        {
            // Inclusive test that the span lies between the container's end and High's start.
            if (a.Start >= this.container.End)
            {
                return !(a.End > this.High.Start);
            }
            return false;
        }
    }

    sealed class ExcludedRangeFilter
    {
        public IngredientSpan[] Bounds;
        public IngredientLinker.NutritionAnalyzer Index;

        public ExcludedRangeFilter() :
            base()
        {
        }

        internal bool IsIndexed(IngredientSpan a)
        {
            // The span's key must be in Infos, and the span must end at or before the first
            // bound's start.
            if (this.Index.Infos.ContainsKey(RecipeValidator.FormatSpanKey(a)))
            {
                return !(a.End > this.Bounds[0].Start);
            }
            return false;
        }

        internal bool MatchesText(IngredientSpan a)
        {
            // Re-encodes the whole document on every call, and span positions are used as byte
            // offsets. a.End must not pass Bounds[0].Start, which IsIndexed checks, or the range
            // slice throws.
            byte[] bytes = Encoding.UTF8.GetBytes(this.Index.Document.Text);
            // The gap must begin with whitespace followed by "stored" as a whole word, ignoring
            // case.
            return Regex.IsMatch(Encoding.UTF8.GetString(bytes[a.End..this.Bounds[0].Start]), "^\\s+stored\\b", RegexOptions.IgnoreCase);
        }
    }

    sealed class LastWordMatcher
    {
        public string[] Words;

        public LastWordMatcher() :
            base()
        {
        }

        /// <summary>
        /// Compares the last element of a with the last of Words, ignoring case, so ["fresh",
        /// "Basil"] against ["basil"] gives true. An empty array or a null last element gives
        /// false. Words must be non-empty.
        /// </summary>
        internal bool EndsWithWord(string[] a)
        {
            bool? result;
            if (a.LastOrDefault() == null)
            {
                result = default(bool?);
            }
            else
            {
                string[] words = this.Words;
                result = new bool?(a.LastOrDefault().Equals(words[words.Length - 1], StringComparison.OrdinalIgnoreCase));
            }
            if (result.HasValue)
            {
                return result.GetValueOrDefault();
            }
            return false;
        }
    }

    sealed class AlternativeFilter3
    {
        public RichRelation Anchor;
        public IngredientLinker.NutritionAnalyzer Index;

        public AlternativeFilter3() :
            base()
        {
        }

        internal bool IsAlternativeOfAnchor(SemanticObject a)
        {
            // Matches the semantic object for the anchor's source, but only when it is an
            // Alternative.
            if (a.Value == this.Anchor.Source)
            {
                return a.Kind == SemanticObjectKind.Alternative;
            }
            return false;
        }
    }

    sealed partial class HeadMatcher
    {
        public Ingredient2 Target;
        public string head;
        public IngredientLinker.AlternativeFilter3 Parent;

        public HeadMatcher() :
            base()
        {
        }

        /// <summary>
        /// True when a is unknown to Spans or Infos, or when its Infos entry differs in
        /// measurements from Target. Short-circuiting ensures the Infos indexer only runs for keys
        /// that exist.
        /// </summary>
        internal bool IsNotTargetHead(string a)
        {
            return !this.Parent.Index.Spans.ContainsKey(a) || !this.Parent.Index.Infos.ContainsKey(a) || !IngredientLinker.HasSameMeasurements(this.Target, this.Parent.Index.Infos[a]);
        }
    }
}
