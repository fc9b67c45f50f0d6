/*
 * Small helper objects for IngredientLinker, each holding values in public fields and exposing
 * predicates, selectors and replacers for LINQ calls over a document's ingredient spans, labels
 * (RichRelation), allergens (SemanticObject) and measurements. A caller fills the fields first and
 * then passes a method as a delegate; the fields are read only when the delegate runs. Several
 * helpers create a second small object per call to hold the current item, which reaches back
 * through an owner, parent or resolver field for the shared state. Overlap tests treat spans as
 * half-open ranges [Start, End). Synonym expansion recurses through SynonymMap and copies the
 * visited set for each branch.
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
    private sealed partial class MeasurementSpan
    {
        /// <summary>
        /// True when the span is neither the quantity nor the unit and shares at least one position
        /// with [RangeStart, EndIndex). For example, with range 8–12, span 5–9 gives max 8 &lt; min
        /// 9, so it is true; span 5–8 gives 8 &lt; 8, so spans that only touch do not count.
        /// </summary>
        internal bool OverlapsRange(IngredientSpan span)
        {
            return span.Id != quantity.Id && span.Id != unit.Id && Math.Max(span.Start, RangeStart) < Math.Min(span.End, EndIndex);
        }
    }

    /// <summary>
    /// Shared by reference through PredicateContext.state. Span Start and End values are used to
    /// slice TextBytes, so they act as byte offsets into this UTF-8 text.
    /// </summary>
    private sealed class ExcludedTextState
    {
        public HashSet<string> ExcludedIds;
        public byte[] TextBytes;
    }

    private sealed class PredicateContext
    {
        public Measurement Recipe;
        public IngredientSpan unit;
        public IngredientSpan PrecedingUnit;
        public IngredientSpan[] Ingredients;
        public IngredientSpan FallbackSpan;
        public string ExcludedName;
        public ExcludedTextState state;

        /// <summary>
        /// Matches a span that is not excluded by its FormatSpanKey key, whose trimmed text equals
        /// the looked-up string ignoring case, and which follows the unit with only whitespace
        /// between them. The Start &gt;= unit.End test must stay before the slice, because a
        /// reversed range on the array throws ArgumentOutOfRangeException.
        /// </summary>
        internal bool MatchesUnitGap(IngredientSpan span)
        {
            return !state.ExcludedIds.Contains(RecipeValidator.FormatSpanKey(span))
                && span.Text.Trim().Equals(ResourceStrings.Lookup(52830), StringComparison.OrdinalIgnoreCase)
                && span.Start >= unit.End
                && Encoding.UTF8.GetString(state.TextBytes[unit.End..span.Start]).Trim().Length == 0;
        }

        /// <summary>
        /// Accepts any span other than PrecedingUnit that starts at or after its end with only
        /// whitespace between. An adjacent span (Start == PrecedingUnit.End) gives an empty slice
        /// and so passes.
        /// </summary>
        internal bool FollowsWithBlankGap(IngredientSpan span)
        {
            return span.Id != PrecedingUnit.Id
                && span.Start >= PrecedingUnit.End
                && Encoding.UTF8.GetString(state.TextBytes[PrecedingUnit.End..span.Start]).Trim().Length == 0;
        }

        /// <summary>
        /// Matches an AppliesTo relation from Recipe to the first entry of Ingredients. Ingredients
        /// must hold at least one span, or indexing throws.
        /// </summary>
        internal bool IsAppliesToIngredient(RichRelation relation)
        {
            return relation.Kind == RichRelationKind.AppliesTo
                && relation.Source == Recipe.Name
                && relation.Target == RecipeValidator.FormatSpanKey(Ingredients[0]);
        }

        internal bool DiffersFromPreceding(IngredientSpan span)
        {
            return span.Id != PrecedingUnit.Id;
        }

        /// <summary>
        /// For use in Select: swaps the span with the unit's Id for FallbackSpan. The match is by
        /// Id, not by reference, and every other span passes through unchanged.
        /// </summary>
        internal IngredientSpan ReplaceIfUnit(IngredientSpan span)
        {
            return span.Id != unit.Id ? span : FallbackSpan;
        }

        /// <summary>
        /// Drops a relation if ExcludedName appears at either end.
        /// </summary>
        internal bool IsNotExcludedRelation(RichRelation relation)
        {
            return relation.Source != ExcludedName && relation.Target != ExcludedName;
        }
    }

    /// <summary>
    /// Holds the quantity and unit of one measurement, a byte range, and the spans that replace
    /// them.
    /// </summary>
    private sealed class QuantityOverlapFilter
    {
        public IngredientSpan quantity;
        public IngredientSpan unit;
        public int RangeStart;
        public int RangeEnd;
        public IngredientSpan SubstituteQuantity;
        public IngredientSpan SubstituteUnit;

        internal bool OverlapsRange(IngredientSpan span)
        {
            // Same half-open overlap rule as MeasurementSpan, with RangeEnd as the upper bound;
            // the quantity and unit spans themselves never count.
            return span.Id != quantity.Id && span.Id != unit.Id && Math.Max(span.Start, RangeStart) < Math.Min(span.End, RangeEnd);
        }

        /// <summary>
        /// Maps by Id: quantity becomes SubstituteQuantity, unit becomes SubstituteUnit, anything
        /// else is unchanged. The quantity test runs first, so if both share an Id the quantity
        /// substitute wins.
        /// </summary>
        internal IngredientSpan Substitute(IngredientSpan span)
        {
            if (span.Id == quantity.Id)
            {
                return SubstituteQuantity;
            }
            return span.Id == unit.Id ? SubstituteUnit : span;
        }
    }

    private sealed class IngredientNameResolver
    {
        public NutritionLine Document;
        public Dictionary<string, IngredientSpan> SpansByKey;

        /// <summary>
        /// A new closure per measurement captures it. The result keeps every AppliesTo relation
        /// from the measurement's Name whose target is a key of SpansByKey, each mapped by
        /// GetRelationLabel, in the order of Document.Labels and with duplicates kept.
        /// </summary>
        internal string[] ResolveNames(Measurement measurement)
        {
            var closure = new IngredientNameClosure { resolver = this, Entity = measurement };
            return Document.Labels
                .Where(closure.IsIngredientRelation)
                .Select(Selectors.Instance.GetRelationLabel)
                .ToArray();
        }
    }

    private sealed class IngredientNameClosure
    {
        public Measurement Entity;
        public IngredientNameResolver resolver;

        internal bool IsIngredientRelation(RichRelation relation)
        {
            // All three conditions must hold: AppliesTo kind, source equal to the captured
            // measurement's Name, and a target that is a key in the resolver's SpansByKey.
            return relation.Kind == RichRelationKind.AppliesTo && relation.Source == Entity.Name && resolver.SpansByKey.ContainsKey(relation.Target);
        }
    }

    private sealed class AfterReferenceFilter
    {
        public IngredientSpan Reference;

        /// <summary>
        /// True for any span other than Reference that starts at or after Reference ends.
        /// </summary>
        internal bool IsOutsideAfter(IngredientSpan span)
        {
            return span.Id != Reference.Id && span.Start >= Reference.End;
        }
    }

    private sealed class SynonymExpander
    {
        public HashSet<string> KnownTerms;
        public HashSet<string> StopTerms;
        public Dictionary<string, SemanticObject> SynonymMap;
        public HashSet<string> UsedNames;

        /// <summary>
        /// The order of checks matters: a known term returns itself even if it is also a stop term
        /// or already visited; a stop term returns empty; then a repeat on the current path, or a
        /// term absent from SynonymMap, returns empty. Otherwise the result is the union of every
        /// tag's expansion. Each tag gets its own copy of visited, so only a cycle on one path is
        /// cut. For example, with a→{b,c}, b→{a} and c known, expanding a gives {c}: b's branch
        /// meets a again and returns empty.
        /// </summary>
        internal HashSet<string> ExpandSynonyms(string term, HashSet<string> visited = null)
        {
            if (KnownTerms.Contains(term))
            {
                return new HashSet<string> { term };
            }
            if (StopTerms.Contains(term))
            {
                return new HashSet<string>();
            }
            visited ??= new HashSet<string>(StringComparer.Ordinal);
            if (!visited.Add(term) || !SynonymMap.TryGetValue(term, out SemanticObject entry))
            {
                return new HashSet<string>();
            }
            var expanded = new HashSet<string>(StringComparer.Ordinal);
            foreach (string tag in entry.Tags)
            {
                expanded.UnionWith(ExpandSynonyms(tag, new HashSet<string>(visited, StringComparer.Ordinal)));
            }
            return expanded;
        }

        internal bool IsStopRelation(RichRelation relation)
        {
            // True for an AppliesTo relation whose source is a stop term.
            return relation.Kind == RichRelationKind.AppliesTo && StopTerms.Contains(relation.Source);
        }

        /// <summary>
        /// Starts a fresh visited set for each relation, so each target is expanded independently.
        /// </summary>
        internal IEnumerable<string> ExpandRelation(RichRelation relation)
        {
            return ExpandSynonyms(relation.Target, null);
        }

        /// <summary>
        /// HashSet.Add returns false for a name already used, so the loop tries name, then name +
        /// separator + 2, + 3, and so on. The returned name stays in UsedNames. For example, if
        /// "salt" and "salt"+separator+"2" are taken, the call records and returns
        /// "salt"+separator+"3".
        /// </summary>
        internal string MakeUniqueName(string name)
        {
            string candidate = name;
            int suffix = 2;
            while (!UsedNames.Add(candidate))
            {
                candidate = $"{name}{ResourceStrings.Lookup(52839)}{suffix}";
                suffix++;
            }
            return candidate;
        }
    }

    private sealed class SpanRangeFilter2
    {
        public IngredientSpan Reference;
        public int MinStart;
        public int RangeEnd;
        public int RangeStart;
        public Func<IngredientSpan, bool> Predicate;

        /// <summary>
        /// Matches Unit or Ingredient spans other than Reference that end at or before Reference
        /// starts. Because `is` binds tighter than `&amp;&amp;`, the `or` applies only to the
        /// label.
        /// </summary>
        internal bool IsUnitOrIngredientBefore(IngredientSpan span)
        {
            return span.Id != Reference.Id
                && span.End <= Reference.Start
                && span.Label is SpanLabel.Unit or SpanLabel.Ingredient;
        }

        internal bool IsModifierNearby(IngredientSpan span)
        {
            // Matches Modifier, Preparation or Comment spans lying wholly in the window from
            // MinStart to Reference.Start.
            return span.Start >= MinStart
                && span.End <= Reference.Start
                && span.Label is SpanLabel.Modifier or SpanLabel.Preparation or SpanLabel.Comment;
        }

        internal bool OverlapsRange(IngredientSpan span)
        {
            // Half-open overlap with [RangeStart, RangeEnd); spans that only touch the range do
            // not match.
            return span.Start < RangeEnd && RangeStart < span.End;
        }
    }

    private sealed class NameDeduplicator
    {
        public NutritionLine Document;
        public HashSet<string> KnownTerms;
        public HashSet<string> UsedNames;

        /// <summary>
        /// Same shape as IngredientNameResolver.ResolveNames, except that the target must be in
        /// KnownTerms and each relation is mapped by GetTrailTarget.
        /// </summary>
        internal string[] ResolveNames(Measurement measurement)
        {
            var closure = new ResolverClosure { resolver = this, Entity = measurement };
            return Document.Labels
                .Where(closure.IsIngredientRelation)
                .Select(Selectors.Instance.GetTrailTarget)
                .ToArray();
        }

        /// <summary>
        /// Same numbering as SynonymExpander.MakeUniqueName, joined with a different looked-up
        /// separator.
        /// </summary>
        internal string MakeUniqueName(string name)
        {
            string candidate = name;
            int suffix = 2;
            while (!UsedNames.Add(candidate))
            {
                candidate = $"{name}{ResourceStrings.Lookup(52772)}{suffix}";
                suffix++;
            }
            return candidate;
        }
    }

    private sealed class ResolverClosure
    {
        public Measurement Entity;
        public NameDeduplicator resolver;

        internal bool IsIngredientRelation(RichRelation relation)
        {
            // Accepts AppliesTo relations from the captured measurement whose target is in the
            // deduplicator's KnownTerms.
            return relation.Kind == RichRelationKind.AppliesTo && relation.Source == Entity.Name && resolver.KnownTerms.Contains(relation.Target);
        }
    }

    private sealed class EntityCloner
    {
        public Measurement Recipe;

        /// <summary>
        /// Only the measurement whose Name equals Recipe.Name is replaced, by a copy with Unit set
        /// to null. The `with` expression leaves the passed-in object untouched, and every other
        /// measurement is returned as is.
        /// </summary>
        internal Measurement CloneDetached(Measurement measurement)
        {
            if (measurement.Name != Recipe.Name)
            {
                return measurement;
            }
            Measurement clone = measurement with { Unit = null };
            return clone;
        }
    }

    private sealed class UnitSpanFilter
    {
        public IngredientSpan unit;
        public int RangeEnd;
        public int RangeStart;

        internal bool IsAtOrAfterUnit(IngredientSpan span)
        {
            return span.Start >= unit.End;
        }

        internal bool OverlapsRange(IngredientSpan span)
        {
            // Half-open overlap test, the same as SpanRangeFilter2.OverlapsRange.
            return span.Start < RangeEnd && RangeStart < span.End;
        }
    }

    /// <summary>
    /// Shared state for matching quantities. PatternMatcher reads TextBytes, Entities and
    /// TermsByEntity from it through its state field.
    /// </summary>
    private sealed class QuantityIndex
    {
        public Dictionary<string, IngredientSpan> SpansByKey;
        public NutritionLine Document;
        public byte[] TextBytes;
        public Measurement[] Entities;
        public Dictionary<string, HashSet<string>> TermsByEntity;
        public HashSet<string> AllowedTerms;
        public HashSet<string> ExcludedKinds;
        public HashSet<string> ExcludedIds;
        public Func<Measurement, IngredientSpan> SpanSelector;

        internal bool HasQuantityKey(Measurement measurement)
        {
            // Guard for GetQuantitySpan, which indexes SpansByKey directly and throws
            // KeyNotFoundException for a key that is null or absent; filter with this method
            // before selecting.
            return measurement.Quantity != null && SpansByKey.ContainsKey(measurement.Quantity);
        }

        /// <summary>
        /// Collects the GetHeadTarget value of every AppliesTo relation from the measurement into
        /// an ordinal set, so repeated targets collapse to one.
        /// </summary>
        internal HashSet<string> GetLinkedNames(Measurement measurement)
        {
            var closure = new SemanticClosure { Entity = measurement };
            return Document.Labels
                .Where(closure.IsAppliesToEntity)
                .Select(Selectors.Instance.GetHeadTarget)
                .ToHashSet(StringComparer.Ordinal);
        }

        internal IngredientSpan GetQuantitySpan(Measurement measurement)
        {
            return SpansByKey[measurement.Quantity];
        }

        internal bool AllTermsAllowed(SemanticObject semanticObject)
        {
            // Enumerable.All is true for an empty Tags list, so an object with no tags always
            // passes.
            return semanticObject.Tags.All(AllowedTerms.Contains);
        }

        internal bool IsNotAllowedEntity(Measurement measurement)
        {
            return !AllowedTerms.Contains(measurement.Name);
        }

        internal bool IsNotExcludedObject(SemanticObject semanticObject)
        {
            return !ExcludedKinds.Contains(semanticObject.Value);
        }

        internal bool IsUnlinkedRelation(RichRelation relation)
        {
            // Keeps a relation only if neither end is in ExcludedIds.
            return !ExcludedIds.Contains(relation.Source) && !ExcludedIds.Contains(relation.Target);
        }
    }

    private sealed class SemanticClosure
    {
        public Measurement Entity;

        internal bool IsAppliesToEntity(RichRelation relation)
        {
            // Accepts any AppliesTo relation from the captured measurement, whatever its target.
            return relation.Kind == RichRelationKind.AppliesTo && relation.Source == Entity.Name;
        }
    }

    private sealed class PatternMatcher
    {
        public IngredientSpan unit;
        public QuantityIndex state;

        internal bool IsAtOrAfterUnit(IngredientSpan span)
        {
            return span.Start >= unit.End;
        }

        /// <summary>
        /// Four checks run in order: the span must end at or before the unit starts; the bytes
        /// between them must match one looked-up pattern; the text from the unit's end to the end
        /// of the text must match a second pattern, ignoring case and culture; and some entity's
        /// term set must contain the span's key. The first check makes the first slice valid.
        /// Regex.IsMatch succeeds on a match anywhere unless the pattern anchors it.
        /// </summary>
        internal bool MatchesUnitPattern(IngredientSpan span)
        {
            var closure = new PatternClosure { owner = this, Span = span };
            return unit.Start >= closure.Span.End
                && Regex.IsMatch(Encoding.UTF8.GetString(state.TextBytes[closure.Span.End..unit.Start]), ResourceStrings.Lookup(52770))
                && Regex.IsMatch(Encoding.UTF8.GetString(state.TextBytes[unit.End..]), ResourceStrings.Lookup(52946), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                && state.Entities.Any(closure.HasTermForSpan);
        }
    }

    private sealed class PatternClosure
    {
        public IngredientSpan Span;
        public PatternMatcher owner;

        internal bool HasTermForSpan(Measurement measurement)
        {
            // Indexes TermsByEntity directly, so every measurement in Entities needs an entry or
            // KeyNotFoundException is thrown.
            return owner.state.TermsByEntity[measurement.Name].Contains(RecipeValidator.FormatSpanKey(Span));
        }
    }

    private sealed class PairMatcher
    {
        public Dictionary<string, IngredientSpan> SpansByKey;
        public Measurement FirstEntity;
        public Measurement SecondEntity;
        public IngredientSpan Span;
        public string KeyId;
        public string LinkKey;

        internal bool HasUnlinkedQuantity(Measurement measurement)
        {
            // True for a measurement whose quantity key resolves in SpansByKey but which has no
            // unit yet.
            return measurement.Quantity != null && SpansByKey.ContainsKey(measurement.Quantity) && measurement.Unit == null;
        }

        internal int GetQuantityValue(Measurement measurement)
        {
            // Returns the quantity span's start offset, not an amount; call it only where
            // HasUnlinkedQuantity holds, since the dictionary is indexed directly.
            return SpansByKey[measurement.Quantity].Start;
        }

        internal bool IsPairAlternative(SemanticObject semanticObject)
        {
            // The tags, as a set, must equal exactly the two entity names. Repeated tags collapse,
            // and if both entities share a name the expected set has one element.
            return semanticObject.Kind is SemanticObjectKind.Alternative or SemanticObjectKind.Range
                && semanticObject.Tags.ToHashSet(StringComparer.Ordinal).SetEquals([FirstEntity.Name, SecondEntity.Name]);
        }

        internal bool IsLinkToPairSpan(RichRelation relation)
        {
            // Matches an AppliesTo relation from either entity of the pair to the key of Span.
            return relation.Kind == RichRelationKind.AppliesTo
                && relation.Target == RecipeValidator.FormatSpanKey(Span)
                && (relation.Source == FirstEntity.Name || relation.Source == SecondEntity.Name);
        }

        internal bool IsPairRelation(RichRelation relation)
        {
            // Matches an Equivalent or Corefers relation that names either entity at either end.
            return relation.Kind is RichRelationKind.Equivalent or RichRelationKind.Corefers
                && (relation.Source == FirstEntity.Name || relation.Source == SecondEntity.Name
                    || relation.Target == FirstEntity.Name || relation.Target == SecondEntity.Name);
        }

        internal SemanticObject ToRange(SemanticObject semanticObject)
        {
            // Only the object whose Value is KeyId is replaced, by a copy with Kind set to Range;
            // all others pass unchanged.
            if (semanticObject.Value != KeyId)
            {
                return semanticObject;
            }
            SemanticObject range = semanticObject with { Kind = SemanticObjectKind.Range };
            return range;
        }

        internal bool IsNotPairLink(RichRelation relation)
        {
            // `&&` binds tighter than `||`, so the last part means the source is neither entity.
            // The method is true unless the relation is an AppliesTo link from one of the pair to
            // LinkKey.
            return relation.Kind != RichRelationKind.AppliesTo
                || relation.Target != LinkKey
                || relation.Source != FirstEntity.Name && relation.Source != SecondEntity.Name;
        }

        internal bool IsLinkFromKey(RichRelation relation)
        {
            return relation.Source == KeyId && relation.Target == LinkKey && relation.Kind == RichRelationKind.AppliesTo;
        }
    }

    private sealed class SemanticRangeFilter
    {
        public Dictionary<string, IngredientSpan> SpansByKey;
        public IngredientSpan Anchor;
        public IngredientSpan unit;
        public HashSet<string> Terms;
        public IngredientSpan Span;
        public string KeyId;

        internal bool IsMissingQuantityOrLink(Measurement measurement)
        {
            // True when either key is null or absent from SpansByKey; its negation is the
            // precondition for GetQuantityValue.
            return measurement.Quantity == null || measurement.Unit == null
                || !SpansByKey.ContainsKey(measurement.Quantity) || !SpansByKey.ContainsKey(measurement.Unit);
        }

        internal int GetQuantityValue(Measurement measurement)
        {
            return SpansByKey[measurement.Quantity].Start;
        }

        internal bool IsWithinAnchorRange(IngredientSpan span)
        {
            // The span must lie wholly between Anchor's end and the unit's start.
            return Anchor.End <= span.Start && span.End <= unit.Start;
        }

        internal bool HasTermRelation(RichRelation relation)
        {
            return Terms.Contains(relation.Source) || Terms.Contains(relation.Target);
        }

        internal bool IsBeforeUnit(IngredientSpan span)
        {
            // Excludes Span by Id. The test compares Start with unit.End, so a span overlapping
            // the unit also passes.
            return span.Id != Span.Id && span.Start < unit.End;
        }

        internal bool HasTermsSet(SemanticObject semanticObject)
        {
            // Same check as PairMatcher.IsPairAlternative, but against the whole Terms set.
            return semanticObject.Kind is SemanticObjectKind.Alternative or SemanticObjectKind.Range
                && semanticObject.Tags.ToHashSet(StringComparer.Ordinal).SetEquals(Terms);
        }

        internal SemanticObject ToRange(SemanticObject semanticObject)
        {
            if (semanticObject.Value != KeyId)
            {
                return semanticObject;
            }
            SemanticObject range = semanticObject with { Kind = SemanticObjectKind.Range };
            return range;
        }
    }

    private sealed class SpanFilterState
    {
        public int RangeStart;
        public int RangeEnd;
        public HashSet<string> Ids;
        public Dictionary<string, string> Aliases;
        public HashSet<string> ExcludedIds;
        public HashSet<string> ExcludedKinds;
        public Func<string, bool> KeyPredicate;

        internal bool IsIngredientBeforeEnd(IngredientSpan span)
        {
            // Accepts ingredient spans ending at or before RangeStart.
            return span.Label == SpanLabel.Ingredient && span.End <= RangeStart;
        }

        internal bool OverlapsRange(IngredientSpan span)
        {
            // Requires strict containment, not overlap. For example, with range 10–20, span 11–19
            // passes, but 10–15 and 15–20 fail because they touch a boundary.
            return RangeStart < span.Start && span.End < RangeEnd;
        }

        internal bool IsIngredientInIds(IngredientSpan span)
        {
            return span.Label == SpanLabel.Ingredient && Ids.Contains(RecipeValidator.FormatSpanKey(span));
        }

        internal bool HasIdsLink(Measurement measurement)
        {
            // `&&` binds tighter than `||`: true if either the quantity or the unit key is in Ids.
            return measurement.Quantity != null && Ids.Contains(measurement.Quantity)
                || measurement.Unit != null && Ids.Contains(measurement.Unit);
        }

        internal string ResolveAlias(string key)
        {
            // Follows Aliases until the key has no entry; for example, a→b and b→c give c. The map
            // must contain no cycle, since the loop ends only at a key with no alias.
            while (Aliases.TryGetValue(key, out string next))
            {
                key = next;
            }
            return key;
        }

        internal bool IsNotExcludedKey(string key)
        {
            return !ExcludedIds.Contains(key);
        }

        internal bool IsNotIdInSet(IngredientSpan span)
        {
            // Keeps spans whose FormatSpanKey key is not in Ids.
            return !Ids.Contains(RecipeValidator.FormatSpanKey(span));
        }

        internal bool IsNotExcludedKind(Measurement measurement)
        {
            return !ExcludedKinds.Contains(measurement.Name);
        }
    }

    /// <summary>
    /// Holds the same helpers as SpanFilterState, but built around a single CutPoint instead of a
    /// range.
    /// </summary>
    private sealed class SpanCutFilter
    {
        public int CutPoint;
        public HashSet<string> Ids;
        public Dictionary<string, string> Aliases;
        public HashSet<string> ExcludedIds;
        public HashSet<string> ExcludedKinds;
        public Func<string, bool> KeyPredicate;

        internal bool SpansCutPoint(IngredientSpan span)
        {
            // Matches only spans that strictly straddle the cut. For example, at cut 10, span 8–12
            // matches but 8–10 and 10–12 do not.
            return span.Start < CutPoint && span.End > CutPoint;
        }

        internal bool StartsAtOrAfterCut(IngredientSpan span)
        {
            // Spans starting exactly at CutPoint belong to this side.
            return span.Start >= CutPoint;
        }

        internal bool HasIdsLink(Measurement measurement)
        {
            return measurement.Quantity != null && Ids.Contains(measurement.Quantity)
                || measurement.Unit != null && Ids.Contains(measurement.Unit);
        }

        internal string ResolveAlias(string key)
        {
            while (Aliases.TryGetValue(key, out string next))
            {
                key = next;
            }
            return key;
        }

        internal bool IsNotExcludedKey(string key)
        {
            return !ExcludedIds.Contains(key);
        }

        internal bool IsNotIdInSet(IngredientSpan span)
        {
            return !Ids.Contains(RecipeValidator.FormatSpanKey(span));
        }

        internal bool IsNotExcludedKind(Measurement measurement)
        {
            return !ExcludedKinds.Contains(measurement.Name);
        }
    }

    private sealed class AlternativeMatcher
    {
        public NutritionLine Document;
        public HashSet<string> KeyIds;
        public int RangeStart;
        public int RangeEnd;
        public IngredientSpan Reference;
        public IngredientSpan Replacement;

        /// <summary>
        /// Both measurements must have equal Unit values, which includes both being null, and
        /// Allergens must contain a Range whose tags are exactly the two names.
        /// </summary>
        internal bool IsPairMatch((Measurement First, Measurement Second) pair)
        {
            var closure = new PairClosure { Pair = pair };
            return closure.Pair.First.Unit == closure.Pair.Second.Unit && Document.Allergens.Any(closure.IsRangeOfPair);
        }

        internal bool IsUnitAliasSpan(IngredientSpan span)
        {
            // Matches a Quantity span whose key is in KeyIds, that starts exactly at RangeStart
            // and ends before RangeEnd, whose text matches the looked-up pattern, and after which
            // no other ingredient span overlaps the stretch up to RangeEnd.
            var closure = new AliasClosure { owner = this, Span = span };
            return closure.Span.Label == SpanLabel.Quantity
                && KeyIds.Contains(RecipeValidator.FormatSpanKey(closure.Span))
                && closure.Span.Start == RangeStart
                && closure.Span.End < RangeEnd
                && Regex.IsMatch(closure.Span.Text, ResourceStrings.Lookup(52937), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                && !Document.Ingredients.Any(closure.OverlapsAfterSpan);
        }

        internal IngredientSpan ReplaceIfReference(IngredientSpan span)
        {
            // Swaps in Replacement for the span sharing Reference's Id.
            return span.Id != Reference.Id ? span : Replacement;
        }
    }

    private sealed class LabelMatcher
    {
        public int LimitEnd;
        public int ExactStart;
        public int ExactEnd;
        public IngredientSpan[] PrimaryRefs;
        public IngredientSpan[] SecondaryRefs;
        public AlternativeMatcher parent;

        internal bool IsLeadingUnitSpan(IngredientSpan span)
        {
            // A Quantity span at offset 0 that ends before LimitEnd and matches the looked-up
            // pattern (case-sensitive here) qualifies only if no other span in
            // parent.Document.Ingredients overlaps the stretch from its end to LimitEnd, so parent
            // must be set.
            var closure = new LabelClosure { owner = this, Span = span };
            return closure.Span.Label == SpanLabel.Quantity
                && closure.Span.Start == 0
                && closure.Span.End < LimitEnd
                && Regex.IsMatch(closure.Span.Text, ResourceStrings.Lookup(52886))
                && !parent.Document.Ingredients.Any(closure.OverlapsBefore);
        }

        internal bool IsExactSpan(IngredientSpan span)
        {
            // Requires both ends to match exactly.
            return span.Label == SpanLabel.Quantity && span.Start == ExactStart && span.End == ExactEnd;
        }

        internal bool IsPrimaryLinked(Measurement measurement)
        {
            // PrimaryRefs must be non-empty; only its first entry is compared, and the measurement
            // must already have a unit.
            return measurement.Quantity == RecipeValidator.FormatSpanKey(PrimaryRefs[0]) && measurement.Unit != null;
        }

        internal bool IsSecondaryLinked(Measurement measurement)
        {
            return measurement.Quantity == RecipeValidator.FormatSpanKey(SecondaryRefs[0]) && measurement.Unit != null;
        }
    }

    private sealed class LabelClosure
    {
        public IngredientSpan Span;
        public LabelMatcher owner;

        internal bool OverlapsBefore(IngredientSpan other)
        {
            // Despite the check being done from the span, it looks forward: another span
            // overlapping [Span.End, LimitEnd) makes this true.
            return other.Id != Span.Id && Math.Max(other.Start, Span.End) < Math.Min(other.End, owner.LimitEnd);
        }
    }

    private sealed class EntityCollection
    {
        public Measurement[] Items;

        internal IEnumerable<Measurement> Enumerate(Measurement measurement)
        {
            // Ignores its argument and returns the same Items array for every input.
            return Items;
        }
    }

    private sealed class PairClosure
    {
        public (Measurement First, Measurement Second) Pair;

        internal bool IsRangeOfPair(SemanticObject semanticObject)
        {
            // Uses the default comparer for the tag set, unlike the ordinal sets elsewhere.
            return semanticObject.Kind == SemanticObjectKind.Range
                && semanticObject.Tags.ToHashSet().SetEquals(new[] { Pair.First.Name, Pair.Second.Name });
        }
    }

    private sealed class AliasResolver
    {
        public IngredientSpan Reference;

        internal IngredientSpan ReplaceIfSame(IngredientSpan span)
        {
            // Any span sharing Reference's Id is replaced by the Reference instance itself.
            return span.Id != Reference.Id ? span : Reference;
        }
    }

    private sealed class AliasClosure
    {
        public IngredientSpan Span;
        public AlternativeMatcher owner;

        internal bool OverlapsAfterSpan(IngredientSpan other)
        {
            // True when another span overlaps the half-open stretch from Span's end to the owner's
            // RangeEnd.
            return other.Id != Span.Id && Math.Max(other.Start, Span.End) < Math.Min(other.End, owner.RangeEnd);
        }
    }

    private sealed class SynonymWalker
    {
        public HashSet<string> KnownTerms;
        public Dictionary<string, SemanticObject> SynonymMap;
        public NutritionLine Document;
        public Dictionary<string, Measurement> EntityByKey;
        public Dictionary<int, IngredientSpan> SpansById;
        public Func<string, Measurement> EntityLookup;

        /// <summary>
        /// Unlike SynonymExpander.ExpandSynonyms, the visited check comes first and there are no
        /// stop terms, so a known term already on the current path yields an empty set instead of
        /// itself.
        /// </summary>
        internal HashSet<string> ExpandSynonyms(string term, HashSet<string> visited = null)
        {
            var walk = new SynonymWalkState { parent = this, Visited = visited };
            walk.Visited ??= new HashSet<string>(StringComparer.Ordinal);
            if (!walk.Visited.Add(term))
            {
                return new HashSet<string>();
            }
            if (KnownTerms.Contains(term))
            {
                return new HashSet<string> { term };
            }
            if (!SynonymMap.TryGetValue(term, out SemanticObject entry))
            {
                return new HashSet<string>();
            }
            return entry.Tags.SelectMany(walk.ExpandTerm).ToHashSet(StringComparer.Ordinal);
        }

        /// <summary>
        /// Grows the reachable set until a pass adds nothing: an allergen object joins when any of
        /// its tags is reachable, and a PerUnit target joins when its source is reachable. For
        /// example, from x, an object o tagged x adds o, then a PerUnit relation o→p adds p. The
        /// loop ends because the set only grows and is bounded by the document. Finally, the
        /// targets of AppliesTo relations from reachable sources are expanded and merged.
        /// </summary>
        internal HashSet<string> CollectLinkedTerms(string term)
        {
            var reach = new ReachabilityClosure { ReachableIds = new HashSet<string>(new[] { term }, StringComparer.Ordinal) };
            bool changed = true;
            while (changed)
            {
                changed = false;
                foreach (SemanticObject semanticObject in Document.Allergens)
                {
                    if (!reach.ReachableIds.Contains(semanticObject.Value) && semanticObject.Tags.Any(reach.ReachableIds.Contains))
                    {
                        // Add sits on the left of a non-short-circuit `|`, so it always runs and
                        // an earlier true in the pass is kept.
                        changed = reach.ReachableIds.Add(semanticObject.Value) | changed;
                    }
                }
                foreach (RichRelation relation in Document.Labels)
                {
                    if (relation.Kind == RichRelationKind.PerUnit && reach.ReachableIds.Contains(relation.Source) && !reach.ReachableIds.Contains(relation.Target))
                    {
                        changed = reach.ReachableIds.Add(relation.Target) | changed;
                    }
                }
            }
            return Document.Labels
                .Where(reach.IsReachableRelation)
                .SelectMany(ExpandRelationTarget)
                .ToHashSet(StringComparer.Ordinal);
        }

        internal IEnumerable<string> ExpandRelationTarget(RichRelation relation)
        {
            return ExpandSynonyms(relation.Target, null);
        }

        internal IEnumerable<(string, SemanticObject)> PairEntitiesWithTerms(SemanticObject semanticObject)
        {
            var closure = new SynonymPairClosure { Synonym = semanticObject };
            // Yields the pair (tag, object) for each tag that is an EntityByKey key, in tag order.
            return closure.Synonym.Tags.Where(EntityByKey.ContainsKey).Select(closure.PairWithSynonym);
        }

        internal Measurement GetEntity(string key)
        {
            // Throws KeyNotFoundException for an unknown key.
            return EntityByKey[key];
        }

        internal IngredientSpan GetSpanOrDefault(IngredientSpan span)
        {
            // Returns the stored span with the same Id, or the given span when there is none.
            return SpansById.GetValueOrDefault(span.Id, span);
        }
    }

    private sealed class SynonymWalkState
    {
        public HashSet<string> Visited;
        public SynonymWalker parent;

        internal IEnumerable<string> ExpandTerm(string term)
        {
            // Each tag gets its own copy of the visited path, so sibling branches do not block
            // each other.
            return parent.ExpandSynonyms(term, new HashSet<string>(Visited, StringComparer.Ordinal));
        }
    }

    private sealed class ReachabilityClosure
    {
        public HashSet<string> ReachableIds;

        internal bool IsReachableRelation(RichRelation relation)
        {
            // Accepts AppliesTo relations whose source has been reached.
            return relation.Kind == RichRelationKind.AppliesTo && ReachableIds.Contains(relation.Source);
        }
    }

    private sealed class SynonymPairClosure
    {
        public SemanticObject Synonym;

        internal (string, SemanticObject) PairWithSynonym(string term)
        {
            return (term, Synonym);
        }
    }

    private sealed class QuantityClosure
    {
        public IngredientSpan Span;
        public SynonymWalker parent;

        internal bool IsQuantityOfSpan(Measurement measurement)
        {
            // Matches a measurement whose quantity key is the key of Span.
            return measurement.Quantity == RecipeValidator.FormatSpanKey(Span);
        }
    }
}
