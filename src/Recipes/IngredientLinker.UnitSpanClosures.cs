/*
 * Small holder classes for the ingredient linker, each keeping the values that one group of
 * predicates or projections reads, so its methods can be passed as delegates to LINQ calls such as
 * Where, Select and Any over spans, measurements and relations. A measurement's Quantity and Unit
 * hold span keys, which are looked up in SpanByName or compared with RecipeValidator.FormatSpanKey
 * of a span. Span offsets are UTF-8 byte positions, as the ByteOffset helpers and the byte slicing
 * in QuantityMatcher show. Some holders reach another through a field, so the inner one must be
 * filled before the outer one's methods run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Paprika.Shared.Nutrition;

namespace Recipes
{
    public static partial class IngredientLinker
    {
        /// <summary>
        /// Picks out names of other known entities: a name passes only when it is not the target
        /// measurement's own name and is a key of Context.parent.EntityByKey.
        /// </summary>
        private sealed class ForeignIngredientFilter
        {
            public Measurement Target;
            public QuantityClosure Context;

            internal bool IsForeignIngredient(string name)
            {
                return name != Target.Name && Context.parent.EntityByKey.ContainsKey(name);
            }
        }

        /// <summary>
        /// Reads the target and context through Outer, so Outer and its Target and Context must be
        /// set before MatchesIngredient runs.
        /// </summary>
        private sealed class MatchingUnitFilter
        {
            public Measurement[] Ingredients;
            public ForeignIngredientFilter Outer;

            /// <summary>
            /// True for a quantity span that starts exactly where the context span ends, whose key
            /// equals the first ingredient's Quantity, while that ingredient's Unit equals the
            /// target's Unit. Ingredients[0] is only read after the label and position checks pass,
            /// but it throws if the array is empty by then.
            /// </summary>
            internal bool MatchesIngredient(IngredientSpan span)
            {
                return span.Label == SpanLabel.Quantity
                    && span.Start == Outer.Context.Span.End
                    && Ingredients[0].Quantity == RecipeValidator.FormatSpanKey(span)
                    && Ingredients[0].Unit == Outer.Target.Unit;
            }
        }

        private sealed class SpanLookup
        {
            public Dictionary<int, IngredientSpan> spans;

            /// <summary>
            /// Returns the span stored under this span's Id, or the span itself when the dictionary
            /// has no entry for that Id.
            /// </summary>
            internal IngredientSpan Resolve(IngredientSpan span)
            {
                return spans.GetValueOrDefault(span.Id, span);
            }
        }

        private sealed class MinStartFilter
        {
            public IngredientSpan unit;

            /// <summary>
            /// The boundary is inclusive: a span starting at exactly unit.End passes.
            /// </summary>
            internal bool StartsAtOrAfterUnitEnd(IngredientSpan span)
            {
                return span.Start >= unit.End;
            }
        }

        private sealed class OverlapFilter
        {
            public int Limit;
            public MinStartFilter UnitHolder;

            /// <summary>
            /// Tests whether the half-open ranges [span.Start, span.End) and [unit.End, Limit)
            /// intersect, ignoring the unit span itself. For example, with unit.End 10 and Limit
            /// 20, a span 8–12 gives max(8,10)=10 &lt; min(12,20)=12, so it overlaps; a span 20–25
            /// gives 20 &lt; 20, so it does not.
            /// </summary>
            internal bool OverlapsUnit(IngredientSpan span)
            {
                return span.Id != UnitHolder.unit.Id && Math.Max(span.Start, UnitHolder.unit.End) < Math.Min(span.End, Limit);
            }
        }

        /// <summary>
        /// Bundles the tests used when a unit is moved or dropped: matching the ingredient's
        /// quantity and unit spans by key and label, filtering out the unit span, swapping the
        /// anchor span for its replacement, and clearing Unit on measurements.
        /// </summary>
        private sealed class UnitRewriter
        {
            public IngredientSpan Anchor;
            public Measurement Ingredient;
            public bool ReplaceUnits;
            public IngredientSpan unit;
            public IngredientSpan Replacement;

            /// <summary>
            /// Both the key and the label must match, so a unit span whose key happens to equal the
            /// quantity key does not pass.
            /// </summary>
            internal bool IsQuantityOfIngredient(IngredientSpan span)
            {
                return RecipeValidator.FormatSpanKey(span) == Ingredient.Quantity && span.Label == SpanLabel.Quantity;
            }

            internal bool IsUnitOfIngredient(IngredientSpan span)
            {
                return RecipeValidator.FormatSpanKey(span) == Ingredient.Unit && span.Label == SpanLabel.Unit;
            }

            /// <summary>
            /// When ReplaceUnits is false every span is kept; otherwise only the span whose Id
            /// equals the unit's Id is dropped.
            /// </summary>
            internal bool IsNotUnitSpan(IngredientSpan span)
            {
                return !ReplaceUnits || span.Id != unit.Id;
            }

            /// <summary>
            /// Spans are matched by Id, not by key or position, so only the anchor span itself is
            /// swapped and every other span is returned as it was.
            /// </summary>
            internal IngredientSpan ReplaceSpan(IngredientSpan span)
            {
                if (span.Id != Anchor.Id)
                {
                    return span;
                }
                return Replacement;
            }

            /// <summary>
            /// The with expression produces a copy with Unit set to null, leaving the input
            /// measurement unchanged; when ReplaceUnits is false the same measurement is returned.
            /// </summary>
            internal Measurement CloneWithoutUnit(Measurement measurement)
            {
                if (!ReplaceUnits)
                {
                    return measurement;
                }
                Measurement copy = measurement with { Unit = null };
                return copy;
            }
        }

        /// <summary>
        /// Swaps the span whose Id matches Rewriter.Anchor for Replacement; Rewriter must be set
        /// first, and this Replacement can differ from the one held by the rewriter.
        /// </summary>
        private sealed class SpanReplacer
        {
            public IngredientSpan Replacement;
            public UnitRewriter Rewriter;

            internal IngredientSpan Replace(IngredientSpan span)
            {
                if (span.Id != Rewriter.Anchor.Id)
                {
                    return span;
                }
                return Replacement;
            }
        }

        private sealed class IngredientLinker2
        {
            public Dictionary<string, IngredientSpan> SpanByName;
            public IngredientSpan Anchor;
            public IngredientSpan Excluded;
            public Measurement Ingredient;
            public string Label;

            /// <summary>
            /// The null check comes first because GetValueOrDefault throws on a null key; an
            /// unknown unit key also pairs the measurement with null.
            /// </summary>
            internal (Measurement First, IngredientSpan Second) PairWithSpan(Measurement measurement)
            {
                return (measurement, measurement.Unit == null ? null : SpanByName.GetValueOrDefault(measurement.Unit));
            }

            /// <summary>
            /// True for spans other than the anchor that start at or after the anchor's end.
            /// </summary>
            internal bool IsAfterAnchor(IngredientSpan span)
            {
                return span.Id != Anchor.Id && span.Start >= Anchor.End;
            }

            /// <summary>
            /// With no Excluded span every span passes; otherwise spans sharing the excluded span's
            /// key are dropped.
            /// </summary>
            internal bool IsNotExcludedKind(IngredientSpan span)
            {
                return Excluded is null || RecipeValidator.FormatSpanKey(span) != RecipeValidator.FormatSpanKey(Excluded);
            }

            /// <summary>
            /// Only the measurement named like Ingredient gets Unit set to Label; all others are
            /// returned unchanged.
            /// </summary>
            internal Measurement Relabel(Measurement measurement)
            {
                if (measurement.Name != Ingredient.Name)
                {
                    return measurement;
                }
                Measurement copy = measurement with { Unit = Label };
                return copy;
            }
        }

        private sealed class RelationFilter
        {
            public IngredientSpan thumb;
            public int MaxEnd;
            public string Label;
            public Dictionary<string, IngredientSpan> SpanByName;
            public HashSet<string> ExcludedKeys;
            public Measurement Ingredient;
            public string SourceLabel;
            public HashSet<string> ExcludedTargets;
            public Func<IngredientSpan, bool> Predicate;

            /// <summary>
            /// Despite the name, the span's key must differ from thumb's key, and the span must lie
            /// inside [thumb.End, MaxEnd], both ends inclusive.
            /// </summary>
            internal bool IsSameKeyWithin(IngredientSpan span)
            {
                return RecipeValidator.FormatSpanKey(span) != RecipeValidator.FormatSpanKey(thumb) && span.Start >= thumb.End && span.End <= MaxEnd;
            }

            /// <summary>
            /// True only for an AppliesTo relation targeting Label whose source span is a
            /// UnitQualifier modifier of subtype UnitSize. A source key with no span yields a null
            /// modifier, so the relation is rejected rather than throwing.
            /// </summary>
            internal bool IsUnitQualifier(RichRelation relation)
            {
                if (relation.Kind == RichRelationKind.AppliesTo && relation.Target == Label)
                {
                    ModifierKind? modifier = SpanByName.GetValueOrDefault(relation.Source)?.Modifier;
                    if (modifier == ModifierKind.UnitQualifier)
                    {
                        ModifierSubtype? subtype = SpanByName.GetValueOrDefault(relation.Source)?.ModifierSubtype;
                        return subtype == ModifierSubtype.UnitSize;
                    }
                }
                return false;
            }

            /// <summary>
            /// Drops spans whose key is in ExcludedKeys and the span whose key equals Label itself.
            /// </summary>
            internal bool IsNotExcludedKey(IngredientSpan span)
            {
                return !ExcludedKeys.Contains(RecipeValidator.FormatSpanKey(span)) && RecipeValidator.FormatSpanKey(span) != Label;
            }

            internal Measurement Relabel(Measurement measurement)
            {
                if (measurement.Name != Ingredient.Name)
                {
                    return measurement;
                }
                Measurement copy = measurement with { Unit = Label };
                return copy;
            }

            /// <summary>
            /// Drops any relation with SourceLabel at either end, and any relation whose source is
            /// listed in ExcludedTargets.
            /// </summary>
            internal bool IsNotExcludedRelation(RichRelation relation)
            {
                return relation.Source != SourceLabel && relation.Target != SourceLabel && !ExcludedTargets.Contains(relation.Source);
            }
        }

        /// <summary>
        /// Holds one parse step's text, span table, byte range [Start, End), split point, owner
        /// name, label and exclusion sets, shared by the filters and rewrites below.
        /// </summary>
        private sealed class ParseState
        {
            public string Text;
            public Dictionary<string, IngredientSpan> SpanByName;
            public int Start;
            public int End;
            public int Split2;
            public string Owner;
            public string Label;
            public HashSet<string> Excluded;
            public bool RequireTarget;
            public string Target;
            public Func<Measurement, bool> IngredientPredicate;
            public Func<SemanticObject, bool> MarkPredicate;

            /// <summary>
            /// Converts a character count into a UTF-8 byte offset by measuring the prefix. For
            /// example, a prefix of three characters ending in a two-byte letter gives 4. It throws
            /// if length is larger than Text.
            /// </summary>
            internal int ByteOffset(int length)
            {
                return Encoding.UTF8.GetByteCount(Text.Substring(0, length));
            }

            /// <summary>
            /// Matches a unitless measurement whose quantity span covers exactly [Start, End); a
            /// missing quantity, or a key with no span, returns false before any lookup can throw.
            /// </summary>
            internal bool IsRangeMatch(Measurement measurement)
            {
                if (measurement.Unit != null || measurement.Quantity == null || !SpanByName.TryGetValue(measurement.Quantity, out IngredientSpan quantity))
                {
                    return false;
                }
                return quantity.Start == Start && quantity.End == End;
            }

            internal bool IsModifierSpan(IngredientSpan span)
            {
                // Split2 must lie strictly inside the span. A modifier spanning 4–10 matches a
                // split at 7 but not one at 4 or 10, so a span that only touches the split is not
                // treated as cut by it.
                bool isModifier = span.Label is SpanLabel.Modifier or SpanLabel.Preparation or SpanLabel.Descriptor;
                return isModifier && span.Start < Split2 && Split2 < span.End;
            }

            internal bool IsOwner(Measurement measurement)
            {
                return measurement.Name == Owner;
            }

            internal bool IsOwnerMark(SemanticObject mark)
            {
                return mark.Value == Owner;
            }

            /// <summary>
            /// Same rewrite as the other Relabel methods, keyed on Owner instead of an ingredient.
            /// </summary>
            internal Measurement Relabel(Measurement measurement)
            {
                if (measurement.Name != Owner)
                {
                    return measurement;
                }
                Measurement copy = measurement with { Unit = Label };
                return copy;
            }

            internal bool IsPerUnit(RichRelation relation)
            {
                return relation.Kind == RichRelationKind.PerUnit && relation.Source == Owner;
            }

            /// <summary>
            /// Drops relations touching any excluded name. When RequireTarget is set it also drops
            /// the single AppliesTo relation from Owner to Target, the one IsAppliesToTarget
            /// selects, so the two methods split the relations between them.
            /// </summary>
            internal bool IsUnrelated(RichRelation relation)
            {
                return !Excluded.Contains(relation.Source)
                    && !Excluded.Contains(relation.Target)
                    && (!RequireTarget || relation.Kind != RichRelationKind.AppliesTo || relation.Source != Owner || relation.Target != Target);
            }

            internal bool IsAppliesToTarget(RichRelation relation)
            {
                return relation.Kind == RichRelationKind.AppliesTo && relation.Source == Owner && relation.Target == Target;
            }
        }

        private sealed class OwnerExclusion
        {
            public string Owner;
            public Func<Measurement, bool> Predicate;

            internal bool IsNotOwner(Measurement measurement)
            {
                return measurement.Name != Owner;
            }
        }

        private sealed class EquivalenceFilter
        {
            public Measurement Candidate;
            public OwnerExclusion OwnerHolder;

            /// <summary>
            /// Direction matters: only an Equivalent relation from the candidate's name to the
            /// owner matches, not the reverse.
            /// </summary>
            internal bool IsEquivalent(RichRelation relation)
            {
                return relation.Kind == RichRelationKind.Equivalent && relation.Source == Candidate.Name && relation.Target == OwnerHolder.Owner;
            }
        }

        private sealed class IngredientMatcher
        {
            public Dictionary<string, IngredientSpan> SpanByName;
            public Measurement Ingredient;
            public HashSet<string> Targets;
            public string Target;
            public IngredientSpan Unit;
            public string Text;
            public int Start;
            public int Split3;
            public HashSet<string> ExcludedQuantities;
            public HashSet<string> ExcludedOwners;
            public string NewQuantity;
            public string Label;
            public HashSet<string> ExcludedRelations;

            /// <summary>
            /// Same pairing as IngredientLinker2.PairWithSpan: the unit span, or null for a missing
            /// or unknown unit key.
            /// </summary>
            internal (Measurement First, IngredientSpan Second) PairWithSpan(Measurement measurement)
            {
                return (measurement, measurement.Unit == null ? null : SpanByName.GetValueOrDefault(measurement.Unit));
            }

            internal bool IsAppliesToTarget(RichRelation relation)
            {
                // Accepts an AppliesTo relation from the ingredient to any name in Targets.
                return relation.Kind == RichRelationKind.AppliesTo && relation.Source == Ingredient.Name && Targets.Contains(relation.Target);
            }

            internal bool IsTargetKind(IngredientSpan span)
            {
                return RecipeValidator.FormatSpanKey(span) == Target;
            }

            internal bool IsNotTargetKind(IngredientSpan span)
            {
                return RecipeValidator.FormatSpanKey(span) != Target;
            }

            internal bool IsBeforeUnit(IngredientSpan span)
            {
                return span.Start < Unit.End;
            }

            /// <summary>
            /// Same UTF-8 prefix conversion as ParseState.ByteOffset, over this matcher's Text.
            /// </summary>
            internal int ByteOffset(int length)
            {
                return Encoding.UTF8.GetByteCount(Text.Substring(0, length));
            }

            /// <summary>
            /// Keeps spans fully inside [Start, Split3], both ends inclusive.
            /// </summary>
            internal bool IsWithinRange(IngredientSpan span)
            {
                return span.Start >= Start && span.End <= Split3;
            }

            /// <summary>
            /// Selects other measurements whose quantity or unit key is in ExcludedQuantities. The
            /// &amp;&amp; binds tighter than ||, so each null check guards its own lookup.
            /// </summary>
            internal bool IsLinked(Measurement measurement)
            {
                return measurement.Name != Ingredient.Name
                    && (measurement.Quantity != null && ExcludedQuantities.Contains(measurement.Quantity)
                        || measurement.Unit != null && ExcludedQuantities.Contains(measurement.Unit));
            }

            internal bool IsNotExcluded(IngredientSpan span)
            {
                return !ExcludedQuantities.Contains(RecipeValidator.FormatSpanKey(span));
            }

            internal bool IsOwnerAllowed(Measurement measurement)
            {
                return !ExcludedOwners.Contains(measurement.Name);
            }

            /// <summary>
            /// Sets both Quantity and Unit on the ingredient's copy; others pass through unchanged.
            /// </summary>
            internal Measurement Rewrite(Measurement measurement)
            {
                if (measurement.Name != Ingredient.Name)
                {
                    return measurement;
                }
                Measurement copy = measurement with
                {
                    Quantity = NewQuantity,
                    Unit = Label
                };
                return copy;
            }

            internal bool IsRelationAllowed(RichRelation relation)
            {
                return !ExcludedRelations.Contains(relation.Source) && !ExcludedRelations.Contains(relation.Target);
            }
        }

        private sealed class UnitResolver
        {
            public Dictionary<string, Measurement> Ingredients;
            public Dictionary<string, IngredientSpan> SpanByName;
            public IngredientSpan Reference;
            public IngredientSpan Anchor;
            public IngredientSpan Replacement;

            /// <summary>
            /// Collects the ingredient's quantity and unit spans that exist, then returns the
            /// smallest GetStepOffsetStart and largest GetStepOffsetEnd among them. It returns null
            /// when neither key resolves, and throws if name is not in Ingredients.
            /// </summary>
            internal (int, int)? ResolveRange(string name)
            {
                Measurement ingredient = Ingredients[name];
                IngredientSpan[] spans = new[] { ingredient.Quantity, ingredient.Unit }
                    .Where(HasSpan)
                    .Select(GetSpan)
                    .ToArray();
                if (spans.Length != 0)
                {
                    return (spans.Min(span => Selectors.Instance.GetStepOffsetStart(span)), spans.Max(span => Selectors.Instance.GetStepOffsetEnd(span)));
                }
                return null;
            }

            /// <summary>
            /// Guards GetSpan: null keys are filtered out before ContainsKey, which would throw on
            /// null.
            /// </summary>
            internal bool HasSpan(string name)
            {
                return name != null && SpanByName.ContainsKey(name);
            }

            internal IngredientSpan GetSpan(string name)
            {
                return SpanByName[name];
            }

            internal bool IsNotReference(IngredientSpan span)
            {
                return span.Id != Reference.Id;
            }

            /// <summary>
            /// Swaps only the anchor span, matched by Id, for Replacement.
            /// </summary>
            internal IngredientSpan Substitute(IngredientSpan span)
            {
                if (span.Id != Anchor.Id)
                {
                    return span;
                }
                return Replacement;
            }
        }

        private sealed class RelationKindFilter
        {
            public string SourceA;
            public string SourceB;
            public IngredientSpan Span;

            /// <summary>
            /// Accepts relations from either source whose kind is Alternative, Corefers or
            /// ComponentOf.
            /// </summary>
            internal bool IsPairedKind(RichRelation relation)
            {
                return (relation.Source == SourceA || relation.Source == SourceB)
                    && relation.Kind is RichRelationKind.Alternative or RichRelationKind.Corefers or RichRelationKind.ComponentOf;
            }
        }

        private sealed class TargetRelationFilter
        {
            public string Target;

            internal bool IsTargetRelation(RichRelation relation)
            {
                return relation.Target == Target && relation.Kind is RichRelationKind.AppliesTo or RichRelationKind.PerUnit;
            }
        }

        private sealed class RangeKindFilter
        {
            public (int, int)? Range;
            public RelationKindFilter RelationHolder;
            public Func<IngredientSpan, bool> Predicate;

            /// <summary>
            /// Keeps modifier or preparation spans lying between the end of Range and the start of
            /// the relation holder's span. Range.Value throws when Range is null, so a range must
            /// have been resolved first.
            /// </summary>
            internal bool IsModifierOrPreparation(IngredientSpan span)
            {
                return span.Start >= Range.Value.Item2
                    && span.End <= RelationHolder.Span.Start
                    && span.Label is SpanLabel.Modifier or SpanLabel.Preparation;
            }
        }

        private sealed class QuantityMatcher
        {
            public Dictionary<string, IngredientSpan> SpanByName;
            public IngredientSpan Anchor;
            public Measurement[] Ingredients;
            public IngredientSpan LastSpan;
            public byte[] Bytes;
            public IngredientSpan Unit;
            public int End;
            public Measurement Ingredient;
            public string NewQuantity;

            /// <summary>
            /// A measurement with a count or container unit but no quantity, whose unit span starts
            /// at or after the anchor's end. The short-circuit &amp;&amp; leaves unitSpan null only
            /// when matches is already false, so the final read of unitSpan.Start is reached only
            /// after a successful lookup.
            /// </summary>
            internal bool IsUnitlessMatch(Measurement measurement)
            {
                IngredientSpan unitSpan = null;
                bool matches = measurement.Quantity == null
                    && measurement.Unit != null
                    && SpanByName.TryGetValue(measurement.Unit, out unitSpan)
                    && unitSpan.Unit is UnitKind.Count or UnitKind.Container;
                return matches && unitSpan.Start >= Anchor.End;
            }

            /// <summary>
            /// Ignores the first ingredient; any other measurement passes when its quantity is
            /// absent or has no span.
            /// </summary>
            internal bool IsNotKnownQuantity(Measurement measurement)
            {
                return measurement.Name != Ingredients[0].Name && (measurement.Quantity == null || !SpanByName.ContainsKey(measurement.Quantity));
            }

            /// <summary>
            /// Keeps comment spans ending at or before LastSpan.Start whose text matches one
            /// resource pattern and whose bytes up to LastSpan.Start, decoded as UTF-8, match
            /// another. The end check runs first, so the slice is only taken once it cannot run
            /// past LastSpan.Start.
            /// </summary>
            internal bool IsCommentRange(IngredientSpan span)
            {
                return span.Label == SpanLabel.Comment
                    && span.End <= LastSpan.Start
                    && Regex.IsMatch(span.Text, ResourceStrings.Lookup(52911), RegexOptions.CultureInvariant)
                    && Regex.IsMatch(Encoding.UTF8.GetString(Bytes[span.Start..LastSpan.Start]), ResourceStrings.Lookup(52900), RegexOptions.CultureInvariant);
            }

            /// <summary>
            /// Intersection of [span.Start, span.End) with [Unit.Start, End), excluding the unit
            /// span itself; unlike OverlapFilter this range starts at the unit's start, not its
            /// end.
            /// </summary>
            internal bool OverlapsUnit(IngredientSpan span)
            {
                return span.Id != Unit.Id && Math.Max(span.Start, Unit.Start) < Math.Min(span.End, End);
            }

            internal bool IsNotUnit(IngredientSpan span)
            {
                return span.Id != Unit.Id;
            }

            /// <summary>
            /// Replaces only the ingredient's Quantity, keeping its Unit.
            /// </summary>
            internal Measurement Rewrite(Measurement measurement)
            {
                if (measurement.Name != Ingredient.Name)
                {
                    return measurement;
                }
                Measurement copy = measurement with { Quantity = NewQuantity };
                return copy;
            }

            /// <summary>
            /// Drops every relation that has the unit's key at either end.
            /// </summary>
            internal bool IsNotUnitSource(RichRelation relation)
            {
                return relation.Source != RecipeValidator.FormatSpanKey(Unit) && relation.Target != RecipeValidator.FormatSpanKey(Unit);
            }
        }

        private sealed partial class QuantityResolver
        {
            public Dictionary<string, IngredientSpan> SpanByName;
            public IngredientSpan Anchor;
            public HashSet<string> Owners;
            public Measurement Ingredient;
            public NutritionLine Relations;
            public Measurement[] Ingredients;
            public byte[] Bytes;
            public IngredientSpan[] Spans;
            public Dictionary<string, QuantityValue> ParsedQuantities;
            public (string, decimal) QuantityPair;
            public HashSet<string> ExcludedKeys;
            public Dictionary<string, SemanticObject> Marks;
            public HashSet<string> ExcludedTargets;
            public HashSet<string> ExcludedOwners;
            public HashSet<string> ExcludedLabels;

            /// <summary>
            /// Despite its name, this returns true when the measurement has no quantity key or its
            /// key has no span.
            /// </summary>
            internal bool HasQuantity(Measurement measurement)
            {
                return measurement.Quantity == null || !SpanByName.ContainsKey(measurement.Quantity);
            }

            /// <summary>
            /// Requires a quantity key present in SpanByName; a missing key throws, and a null one
            /// throws ArgumentNullException.
            /// </summary>
            internal QuantityValue ParseQuantity(Measurement measurement)
            {
                return AmountParser.ParseIngredientQuantity(SpanByName[measurement.Quantity].Text);
            }

            internal bool IsAppliesToAnchor(RichRelation relation)
            {
                return relation.Kind == RichRelationKind.AppliesTo && relation.Target == RecipeValidator.FormatSpanKey(Anchor);
            }

            /// <summary>
            /// Keeps measurements owned by a name in Owners whose quantity span ends at or before
            /// the anchor starts; the quantity key must resolve.
            /// </summary>
            internal bool IsBeforeAnchorOwner(Measurement measurement)
            {
                return SpanByName[measurement.Quantity].End <= Anchor.Start && Owners.Contains(measurement.Name);
            }

            internal bool IsNotBeyondAnchor(Measurement measurement)
            {
                return measurement.Name != Ingredient.Name && SpanByName[measurement.Quantity].End <= Anchor.Start;
            }

            internal bool StartsAfterAnchor(Measurement measurement)
            {
                return SpanByName[measurement.Quantity].Start >= Anchor.End;
            }

            internal int StartOf(Measurement measurement)
            {
                return SpanByName[measurement.Quantity].Start;
            }

            /// <summary>
            /// Passes this resolver and the measurement to a RelationCheck and returns true only
            /// when none of Relations.Labels satisfies its IsRelated test.
            /// </summary>
            internal bool IsUnrelatedToRelations(Measurement measurement)
            {
                RelationCheck check = new RelationCheck();
                check.Owner = this;
                check.Item = measurement;
                return !Relations.Labels.Any(check.IsRelated);
            }

            /// <summary>
            /// Builds the gap after ingredient index: it starts at the end of its unit span, or its
            /// quantity span when the unit is absent or unknown, and runs to the next ingredient's
            /// quantity start or the end of Bytes. For example, a quantity at 0–1, a unit at 2–5
            /// and a next quantity at 20 give [5, 20). Both quantity keys must resolve.
            /// </summary>
            internal bool HasOverlappingSpan(int index)
            {
                OverlapCheck check = new OverlapCheck();
                check.Owner = this;
                IngredientSpan quantity = SpanByName[Ingredients[index].Quantity];
                string unit = Ingredients[index].Unit;
                check.RangeStart = Math.Max(quantity.End, unit != null && SpanByName.TryGetValue(unit, out IngredientSpan unitSpan) ? unitSpan.End : quantity.End);
                check.RangeEnd = index + 1 < Ingredients.Length ? SpanByName[Ingredients[index + 1].Quantity].Start : Bytes.Length;
                return Spans.Any(check.Overlaps);
            }
        }
    }
}
