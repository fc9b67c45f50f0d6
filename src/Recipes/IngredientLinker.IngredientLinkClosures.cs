/*
 * Small state-holding classes whose instance methods serve as LINQ predicates and projections over
 * the spans, measurements, semantic groups and relations of a nutrition line. Their public fields
 * are set by the caller, and must be set before any method that reads them is passed into a query;
 * nothing here initializes them. Three patterns repeat across the classes. Character ranges are
 * built from the spans of a measurement's Quantity and Unit ids. Group ids are resolved
 * recursively into target or ingredient ids, with a separate visited set for each branch. Spans,
 * relations and measurements are filtered against exclusion and block sets.
 */
namespace Recipes;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Paprika.Shared.Nutrition;

public static partial class IngredientLinker {
	private sealed partial class SpanFilterContext {
		/// <summary>
		/// Resolves id through CollectKeys and gathers the Quantity and Unit ids of each resulting
		/// ingredient. It keeps the ids that have a span and returns the smallest applied start and
		/// the largest applied end. Every id CollectKeys returns must be a key of Ingredients, or
		/// the indexer throws.
		/// </summary>
		internal (int, int)? FindSpanRange(string id) {
			var found = CollectKeys(id, null).SelectMany(GetIngredientTexts).Where(HasSpan).Select(GetSpan).ToArray();
			// No resolved ingredient has a span, so there is no range and the method returns null.
			if (found.Length != 0)
				return (found.Min(Selectors.Instance.GetAppliedStart), found.Max(Selectors.Instance.GetAppliedEnd));
			return null;
		}

		internal IEnumerable<string> GetIngredientTexts(string id) => new[] { Ingredients[id].Quantity, Ingredients[id].Unit };

		/// <summary>
		/// The null check comes first because Dictionary.ContainsKey throws on a null key, and
		/// Quantity or Unit may be null.
		/// </summary>
		internal bool HasSpan(string id) => id != null && SpanIndex.ContainsKey(id);

		internal IngredientSpan GetSpan(string id) => SpanIndex[id];

		/// <summary>
		/// Requires an AppliesTo relation pointing at Name whose source resolves to at least one
		/// key. A source that resolves to nothing is not treated as linked.
		/// </summary>
		internal bool IsLinkedToTarget(RichRelation relation) =>
			relation.Kind == RichRelationKind.AppliesTo && relation.Target == Name && CollectKeys(relation.Source, null).Count > 0;

		/// <summary>
		/// A null range fails the pattern, so ids without spans never count as ending before the
		/// anchor. A range ending exactly at Anchor.Start does count.
		/// </summary>
		internal bool EndsBeforeReference(string id) => FindSpanRange(id) is { } range && range.Item2 <= Anchor.Start;

		/// <summary>
		/// True when the span starts at or after Anchor.End. For example, with Anchor.End at 40, a
		/// span starting at 40 passes and one starting at 39 does not.
		/// </summary>
		internal bool IsNotBeforeReference(string id) => id != null && SpanIndex.ContainsKey(id) && !(SpanIndex[id].Start < Anchor.End);

		internal IngredientSpan LookupSpan(string id) => SpanIndex[id];

		internal (int, int) GetRange(string id) => Ranges[id];

		internal int GetIndex(string id) => Sizes[id];

		internal IngredientSpan GetRelationSpan(RichRelation relation) => SpanIndex[relation.Source];

		internal bool OverlapsExcluded(SemanticObject obj) => CollectKeys(obj.Value, null).Overlaps(ExcludedIds);

		/// <summary>
		/// Non-alternative objects always pass. An alternative passes only when its keys, minus the
		/// excluded ids, are not all inside AlternativeTargets. If every key is excluded, the
		/// remaining set is empty, which is a subset of any set, so the alternative is rejected.
		/// </summary>
		internal bool IsNotAlternativeOutside(SemanticObject obj) {
			var keys = CollectKeys(obj.Value, null);
			keys.ExceptWith(ExcludedIds);
			return obj.Kind != SemanticObjectKind.Alternative || !keys.IsSubsetOf(AlternativeTargets);
		}

		/// <summary>
		/// The Kind pattern is checked first. A Corefers or Equivalent relation is excluded when
		/// either end is an excluded id; other kinds never are.
		/// </summary>
		internal bool IsExcludedRelation(RichRelation relation) =>
			relation.Kind is RichRelationKind.Corefers or RichRelationKind.Equivalent
			&& (ExcludedIds.Contains(relation.Source) || ExcludedIds.Contains(relation.Target));

		internal bool IsNotExcluded(Measurement measurement) => !ExcludedIds.Contains(measurement.Name);

		internal IEnumerable<string> GetIngredientValues(string id) => new[] { Ingredients[id].Quantity, Ingredients[id].Unit };

		internal bool IsNotSkipped(string id) => id != null && !Blocked.Contains(id);

		internal bool IsKeyNotExcluded(IngredientSpan span) => !ExcludedKeys.Contains(RecipeValidator.FormatSpanKey(span));

		internal bool IsGroupNotExcluded(SemanticObject obj) => !ExcludedGroupIds.Contains(obj.Value);

		/// <summary>
		/// Drops a relation when either end is in Blocked2, so one blocked id removes every
		/// relation touching it.
		/// </summary>
		internal bool IsRelationNotBlocked(RichRelation relation) => !Blocked2.Contains(relation.Source) && !Blocked2.Contains(relation.Target);
	}

	private sealed class CommentRelationFilter {
		public string TargetId;
		public SpanFilterContext Context;

		/// <summary>
		/// ContainsKey guards the indexer, so a relation whose source has no span is rejected
		/// instead of throwing.
		/// </summary>
		internal bool IsCommentRelation(RichRelation relation) =>
			relation.Kind == RichRelationKind.AppliesTo && relation.Target == TargetId
			&& Context.SpanIndex.ContainsKey(relation.Source) && Context.SpanIndex[relation.Source].Label == SpanLabel.Comment;
	}

	private sealed class IngredientScope {
		public Dictionary<string, IngredientSpan> Spans;
		public NutritionLine Document;
		public Dictionary<string, IngredientSpan> TargetSpans;
		public Dictionary<string, HashSet<string>> TargetGroups;
		public HashSet<string> ExcludedIds;
		public Dictionary<string, Measurement> Ingredients;
		public HashSet<string> SkippedIds;
		public HashSet<string> ExcludedKeys;
		public HashSet<string> BlockedIds;

		/// <summary>
		/// Same min and max construction as the other range helpers, but taken directly from the
		/// given measurement's Quantity and Unit without resolving groups.
		/// </summary>
		internal (int, int)? FindIngredientRange(Measurement measurement) {
			var found = new[] { measurement.Quantity, measurement.Unit }.Where(HasSpan).Select(GetSpan).ToArray();
			if (found.Length != 0)
				return (found.Min(Selectors.Instance.GetTextStart), found.Max(Selectors.Instance.GetTextEnd));
			return null;
		}

		internal bool HasSpan(string id) => id != null && Spans.ContainsKey(id);

		internal IngredientSpan GetSpan(string id) => Spans[id];

		/// <summary>
		/// Returns the distinct targets of AppliesTo relations from id whose target is a key of
		/// TargetSpans. The ordinal set collapses repeated relations to the same target.
		/// </summary>
		internal HashSet<string> CollectRelatedIds(string id) {
			var filter = new RelationSourceFilter { Context = this, SourceId = id };
			return Document.Labels.Where(filter.IsRelationFromSource).Select(Selectors.Instance.GetTextTarget).ToHashSet(StringComparer.Ordinal);
		}

		/// <summary>
		/// True when any tag of the object is an excluded id.
		/// </summary>
		internal bool HasExcludedWord(SemanticObject obj) => obj.Tags.Any(ExcludedIds.Contains);

		internal bool IsNotExcluded(Measurement measurement) => !ExcludedIds.Contains(measurement.Name);

		internal IEnumerable<string> GetIngredientValues(string id) => new[] { Ingredients[id].Quantity, Ingredients[id].Unit };

		internal bool IsNotSkipped(string id) => id != null && !SkippedIds.Contains(id);

		internal bool IsKeyNotExcluded(IngredientSpan span) => !ExcludedKeys.Contains(RecipeValidator.FormatSpanKey(span));

		internal bool IsRelationNotBlocked(RichRelation relation) => !BlockedIds.Contains(relation.Source) && !BlockedIds.Contains(relation.Target);
	}

	private sealed class RelationSourceFilter {
		public string SourceId;
		public IngredientScope Context;

		internal bool IsRelationFromSource(RichRelation relation) =>
			relation.Kind == RichRelationKind.AppliesTo && relation.Source == SourceId && Context.TargetSpans.ContainsKey(relation.Target);
	}

	private sealed class FieldState {
		public string SourceId;
		public int MaxEnd;
		public HashSet<string> GroupIds;
		public IngredientScope Context;

		/// <summary>
		/// The end is inclusive: a span ending exactly at MaxEnd is accepted.
		/// </summary>
		internal bool EndsWithin(IngredientSpan span) => span.End <= MaxEnd;

		/// <summary>
		/// Compares group membership as sets, so order and duplicates do not matter. Every id
		/// tested must be a key of TargetGroups, or the indexer throws.
		/// </summary>
		internal bool IsOtherTargetInGroup(string id) => id != SourceId && Context.TargetGroups[id].SetEquals(GroupIds);
	}

	private sealed class MergeState {
		public int StartLimit;
		public int EndLimit;
		public HashSet<string> SourceIds;
		public IngredientSpan[] ReferenceSpans;
		public byte[] Bytes;
		public HashSet<string> ExcludedKeys;
		public HashSet<string> ExcludedGroupIds;
		public HashSet<string> ExcludedIds;
		public HashSet<string> BlockedIds;

		/// <summary>
		/// Compares the span's end with StartLimit, not EndLimit, so only spans that finish at or
		/// before the lower limit pass.
		/// </summary>
		internal bool EndsWithinLimit(IngredientSpan span) => span.End <= StartLimit;

		/// <summary>
		/// The lower bound is exclusive and the upper bound inclusive. With StartLimit 10 and
		/// EndLimit 20, a span 11..20 passes, while 10..15 and 12..21 fail.
		/// </summary>
		internal bool IsInsideLimits(IngredientSpan span) => span.Start > StartLimit && !(span.End > EndLimit);

		/// <summary>
		/// ReferenceSpans must hold at least one span. Only its first element's key is matched as
		/// the relation target.
		/// </summary>
		internal bool IsRelationToReference(RichRelation relation) =>
			relation.Kind == RichRelationKind.AppliesTo && SourceIds.Contains(relation.Source)
			&& relation.Target == RecipeValidator.FormatSpanKey(ReferenceSpans[0]);

		/// <summary>
		/// Span offsets index Bytes directly, so they are byte offsets. The slice is decoded as
		/// UTF-8 and lower-cased invariantly, and the regex matches are joined with single spaces.
		/// Two spans therefore compare equal when their matched pieces agree, whatever case or
		/// separators surround them.
		/// </summary>
		internal string NormalizeText(IngredientSpan span) =>
			string.Join(' ', Regex.Matches(Encoding.UTF8.GetString(Bytes[span.Start..span.End]).ToLowerInvariant(), ResourceStrings.Lookup(52374), RegexOptions.CultureInvariant)
				.Select(Selectors.Instance.GetMatchValue));

		internal bool HasSameTextAsReference(IngredientSpan span) => NormalizeText(span) == NormalizeText(ReferenceSpans[0]);

		internal bool IsWithinRange(IngredientSpan span) => span.Start > StartLimit && !(span.End > EndLimit);

		/// <summary>
		/// &amp;&amp; binds tighter than ||, so this is true when either the non-null Quantity or
		/// the non-null Unit id is in ExcludedKeys.
		/// </summary>
		internal bool HasExcludedIngredient(Measurement measurement) =>
			measurement.Quantity != null && ExcludedKeys.Contains(measurement.Quantity) || measurement.Unit != null && ExcludedKeys.Contains(measurement.Unit);

		internal bool IsKeyNotExcluded(IngredientSpan span) => !ExcludedKeys.Contains(RecipeValidator.FormatSpanKey(span));

		internal bool IsNotExcluded(Measurement measurement) => !ExcludedIds.Contains(measurement.Name);

		internal bool IsGroupNotExcluded(SemanticObject obj) => !ExcludedGroupIds.Contains(obj.Value);

		internal bool IsRelationNotBlocked(RichRelation relation) => !BlockedIds.Contains(relation.Source) && !BlockedIds.Contains(relation.Target);
	}

	private sealed class ClosureState {
		public HashSet<string> ExcludedWords;
		public MergeState Context;
		public Func<SemanticObject, bool> GroupPredicate;

		/// <summary>
		/// A group whose value is already in ExcludedGroupIds returns false even if its tags
		/// contain excluded words. Otherwise it returns true when any tag is an excluded word.
		/// </summary>
		internal bool IsGroupWithExcludedWord(SemanticObject obj) {
			if (!Context.ExcludedGroupIds.Contains(obj.Value))
				return obj.Tags.Any(ExcludedWords.Contains);
			return false;
		}
	}

	private sealed class RelationRetargeter {
		public HashSet<string> SourceIds;
		public HashSet<string> TargetIds;
		public bool Rewritten;
		public string ReplacementId;

		/// <summary>
		/// Meant for Select over relations. Only AppliesTo relations from a source in SourceIds to
		/// a target in TargetIds are redirected to ReplacementId. The with expression yields a
		/// modified copy. Rewritten is set on the first match and never cleared here, so callers
		/// can test it after enumeration to learn whether anything changed.
		/// </summary>
		internal RichRelation RetargetRelation(RichRelation relation) {
			if (relation.Kind == RichRelationKind.AppliesTo && SourceIds.Contains(relation.Source) && TargetIds.Contains(relation.Target)) {
				Rewritten = true;
				var copy = relation with { Target = ReplacementId };
				return copy;
			}
			return relation;
		}
	}

	private sealed class RecipeResolver {
		public Dictionary<string, IngredientSpan> TargetSpans;
		public Dictionary<string, SemanticObject> Groups;
		public Dictionary<string, IngredientSpan> Spans;
		public NutritionLine Document;
		public Dictionary<string, Measurement> Ingredients;
		public Dictionary<string, (int, int)?> IngredientRanges;
		public HashSet<(string, string)> BlockedPairs;

		/// <summary>
		/// Target-span ids resolve to themselves. Other ids must be groups, and their tags are
		/// resolved recursively. For example, if G has tags [A, H], A is a target, and H has tags
		/// [G, B] with B a target, then G gives A, and H gives nothing for G (already visited) and
		/// B, so the result is [A, B].
		/// </summary>
		internal IReadOnlyList<string> ResolveIds(string id, HashSet<string> visited = null) {
			var step = new ResolverStep { Resolver = this, Visited = visited };
			if (TargetSpans.ContainsKey(id))
				return new[] { id };
			step.Visited ??= new HashSet<string>(StringComparer.Ordinal);
			// Returning empty for an id already on the current path stops cycles. Ids that are
			// neither targets nor groups also yield nothing.
			if (!step.Visited.Add(id) || !Groups.TryGetValue(id, out var group))
				return Array.Empty<string>();
			// Each tag is resolved with its own copy of the visited set, so sibling branches can
			// reach the same group. Distinct removes the repeats this produces.
			return group.Tags.SelectMany(step.ResolveStep).Distinct().ToArray();
		}

		internal (int, int)? FindIngredientRange(Measurement measurement) {
			var found = new[] { measurement.Quantity, measurement.Unit }.Where(HasSpan).Select(GetSpan).ToArray();
			if (found.Length != 0)
				return (found.Min(Selectors.Instance.GetEntryHead), found.Max(Selectors.Instance.GetEntryTail));
			return null;
		}

		internal bool HasSpan(string id) => id != null && Spans.ContainsKey(id);

		internal IngredientSpan GetSpan(string id) => Spans[id];

		internal (int, int)? GetRangeOfEntry(KeyValuePair<string, Measurement> entry) => FindIngredientRange(entry.Value);

		internal string[] GetRelatedIds(string id) {
			var filter = new SourceRelationFilter { Resolver = this, SourceId = id };
			return Document.Labels.Where(filter.IsRelationFromSourceId).Select(Selectors.Instance.GetEntryTarget).ToArray();
		}

		/// <summary>
		/// Relations of any kind other than AppliesTo are always kept. AppliesTo relations are
		/// dropped only when their exact (source, target) pair is blocked.
		/// </summary>
		internal bool IsNotBlockedRelation(RichRelation relation) =>
			relation.Kind != RichRelationKind.AppliesTo || !BlockedPairs.Contains((relation.Source, relation.Target));
	}

	private sealed class ResolverStep {
		public HashSet<string> Visited;
		public RecipeResolver Resolver;

		/// <summary>
		/// The copy gives each recursive branch the path so far without leaking its additions to
		/// siblings.
		/// </summary>
		internal IEnumerable<string> ResolveStep(string id) => Resolver.ResolveIds(id, new HashSet<string>(Visited));
	}

	private sealed class SourceRelationFilter {
		public string SourceId;
		public RecipeResolver Resolver;

		internal bool IsRelationFromSourceId(RichRelation relation) =>
			relation.Kind == RichRelationKind.AppliesTo && relation.Source == SourceId && Resolver.TargetSpans.ContainsKey(relation.Target);
	}

	private sealed class RangeFilter {
		public (int, int)? Range;
		public IngredientSpan ReferenceSpan;
		public string TargetId;
		public RecipeResolver Resolver;
		public Func<IngredientSpan, bool> SpanPredicate;

		/// <summary>
		/// Range must be non-null. Range.Value throws on null in this and every other member that
		/// reads it.
		/// </summary>
		internal bool EndsBeforeRangeStart(string id) => Resolver.TargetSpans[id].End <= Range.Value.Item1;

		internal bool StartsAfterRangeEnd(string id) => Resolver.TargetSpans[id].Start >= Range.Value.Item2;

		internal bool IsEntryAfterRange(KeyValuePair<string, IngredientSpan> entry) => entry.Value.Start >= Range.Value.Item2;

		/// <summary>
		/// Accepts Modifier or Preparation spans lying between the end of Range and the start of
		/// ReferenceSpan. The span's start is inclusive at Range's end, and its end may touch the
		/// reference start.
		/// </summary>
		internal bool IsModifierOrPreparationInRange(IngredientSpan span) =>
			span.Start >= Range.Value.Item2 && !(span.End > ReferenceSpan.Start)
			&& span.Label is SpanLabel.Modifier or SpanLabel.Preparation;
	}

	private sealed class ReferenceFilter {
		public string TargetId;
		public RangeFilter Filter;

		/// <summary>
		/// Matches an AppliesTo relation from an ingredient other than Filter.TargetId whose target
		/// resolves to include TargetId. The source ingredient's range must end at or before
		/// TargetId's span start. A source with a null range fails. A source missing from
		/// IngredientRanges makes the indexer throw.
		/// </summary>
		internal bool IsReferenceBeforeRange(RichRelation relation) =>
			relation.Kind == RichRelationKind.AppliesTo && Filter.Resolver.Ingredients.ContainsKey(relation.Source)
			&& relation.Source != Filter.TargetId && Filter.Resolver.ResolveIds(relation.Target, null).Contains(TargetId)
			&& Filter.Resolver.IngredientRanges[relation.Source] is { } range
			&& range.Item2 <= Filter.Resolver.TargetSpans[TargetId].Start;
	}

	private sealed class IngredientTextFilter {
		public byte[] Bytes;
		public IngredientSpan[] ReferenceSpans;
		public int StartLimit;
		public int EndLimit;
		public HashSet<string> ExcludedWords;
		public HashSet<string> ExcludedKeys;

		/// <summary>
		/// Compares the trimmed decoded text with a resource string, ignoring case. Only
		/// Ingredient-labelled spans can match.
		/// </summary>
		internal bool IsIngredientNamed(IngredientSpan span) =>
			span.Label == SpanLabel.Ingredient
			&& Encoding.UTF8.GetString(Bytes[span.Start..span.End]).Trim().Equals(ResourceStrings.Lookup(52080), StringComparison.OrdinalIgnoreCase);

		/// <summary>
		/// Parsed as (Ingredient label and key differs from the reference) or (span encloses both
		/// limits and key differs). For example, with limits 5 and 9, a non-ingredient span 3..12
		/// still counts as another ingredient.
		/// </summary>
		internal bool IsOtherIngredient(IngredientSpan span) =>
			span.Label == SpanLabel.Ingredient && RecipeValidator.FormatSpanKey(span) != RecipeValidator.FormatSpanKey(ReferenceSpans[0])
			|| span.Start < StartLimit && span.End > EndLimit && RecipeValidator.FormatSpanKey(span) != RecipeValidator.FormatSpanKey(ReferenceSpans[0]);

		internal bool IsRelationNotExcluded(RichRelation relation) => !ExcludedWords.Contains(relation.Source) && !ExcludedWords.Contains(relation.Target);

		internal bool IsKeyNotExcluded(IngredientSpan span) => !ExcludedKeys.Contains(RecipeValidator.FormatSpanKey(span));

		internal bool IsGroupNotExcluded(SemanticObject obj) => !ExcludedWords.Contains(obj.Value);
	}

	private sealed class IndexedSpanLookup {
		public Dictionary<int, IngredientSpan> SpansById;

		/// <summary>
		/// Returns the span stored under the same Id when one exists, otherwise the span itself.
		/// </summary>
		internal IngredientSpan GetSpanOrSelf(IngredientSpan span) => SpansById.GetValueOrDefault(span.Id, span);
	}

	private sealed class RecipeTraverser {
		public Dictionary<string, Measurement> Ingredients;
		public Dictionary<string, SemanticObject> Groups;
		public Dictionary<string, IngredientSpan> Spans;
		public Dictionary<string, (int, int)?> IngredientRanges;
		public byte[] Bytes;
		public Func<string, int> IndexSelector;
		public Func<string, string> TextSelector;
		public Func<string, bool> KeyPredicate;
		public Func<string, IngredientSpan> SpanSelector;
		public Func<(IngredientSpan, IngredientSpan), bool> SpanPairPredicate;

		/// <summary>
		/// Same per-branch recursion as ResolveIds, but it stops at ingredient ids instead of
		/// target-span ids.
		/// </summary>
		internal IReadOnlyList<string> ResolveRelatedIds(string id, HashSet<string> visited = null) {
			var step = new TraverserStep { Resolver = this, Visited = visited };
			if (Ingredients.ContainsKey(id))
				return new[] { id };
			step.Visited ??= new HashSet<string>(StringComparer.Ordinal);
			if (!step.Visited.Add(id) || !Groups.TryGetValue(id, out var group))
				return Array.Empty<string>();
			return group.Tags.SelectMany(step.ResolveStep).Distinct().ToArray();
		}

		internal (int, int)? FindIngredientRange(string id) {
			// Resolves id to ingredients first, so a group id yields the range covering all spans
			// of its members' Quantity and Unit.
			var found = ResolveRelatedIds(id, null).SelectMany(GetIngredientTexts).Where(HasSpan).Select(GetSpan).ToArray();
			if (found.Length != 0)
				return (found.Min(Selectors.Instance.SpanStartIndex), found.Max(Selectors.Instance.SpanEnd));
			return null;
		}

		internal IEnumerable<string> GetIngredientTexts(string id) => new[] { Ingredients[id].Quantity, Ingredients[id].Unit };

		internal bool HasSpan(string id) => id != null && Spans.ContainsKey(id);

		internal IngredientSpan GetSpan(string id) => Spans[id];

		/// <summary>
		/// Accepts AppliesTo relations whose source resolves to at least one ingredient.
		/// </summary>
		internal bool HasRelatedIds(RichRelation relation) =>
			relation.Kind == RichRelationKind.AppliesTo && ResolveRelatedIds(relation.Source, null).Count > 0;

		/// <summary>
		/// Ingredients without a range get int.MaxValue, so an ascending sort by this key places
		/// them last. Every id must be a key of IngredientRanges.
		/// </summary>
		internal int GetStartOrMax(string id) => IngredientRanges[id] is { } range ? range.Item1 : int.MaxValue;

		internal string GetIngredientText(string id) => Ingredients[id].Unit;

		internal bool HasSpanKey(string id) => id != null && Spans.ContainsKey(id);

		internal IngredientSpan GetSpanByKey(string id) => Spans[id];

		/// <summary>
		/// Decodes the bytes between the first span's end and the second's start and tests them
		/// against a resource pattern. The first span must end at or before the second starts, or
		/// the slice throws.
		/// </summary>
		internal bool MatchesBetweenSpans((IngredientSpan, IngredientSpan) pair) =>
			Regex.IsMatch(Encoding.UTF8.GetString(Bytes[pair.Item1.End..pair.Item2.Start]), ResourceStrings.Lookup(57139), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	}

	private sealed class TraverserStep {
		public HashSet<string> Visited;
		public RecipeTraverser Resolver;

		internal IEnumerable<string> ResolveStep(string id) => Resolver.ResolveRelatedIds(id, new HashSet<string>(Visited));
	}

	private sealed class RelationFactory {
		public string TargetId;

		/// <summary>
		/// Despite its name, this tests for AppliesTo relations whose source is TargetId.
		/// </summary>
		internal bool IsRelationToTarget(RichRelation relation) => relation.Kind == RichRelationKind.AppliesTo && relation.Source == TargetId;

		/// <summary>
		/// Builds a new AppliesTo relation from TargetId to the span's formatted key, with the
		/// constant 1f as its last argument.
		/// </summary>
		internal RichRelation CreateRelation(IngredientSpan span) =>
			new RichRelation(TargetId, RecipeValidator.FormatSpanKey(span), RichRelationKind.AppliesTo, 1f);
	}

	private sealed class RangeAfterFilter {
		public (int, int)? Range;
		public int EndLimit;
		public RelationFactory Context;

		/// <summary>
		/// Selects other entries with a non-null range that starts strictly after Range's start;
		/// the target's own entry is skipped.
		/// </summary>
		internal bool IsEntryStartingBeforeRange(KeyValuePair<string, (int, int)?> entry) =>
			entry.Key != Context.TargetId && entry.Value is { } range && range.Item1 > Range.Value.Item1;

		/// <summary>
		/// The start lies in the half-open interval from Range's end up to EndLimit.
		/// </summary>
		internal bool IsWithinRangeEnd(IngredientSpan span) => span.Start >= Range.Value.Item2 && span.Start < EndLimit;
	}

	private sealed partial class IngredientGraph {
		public Dictionary<string, IngredientSpan> TargetSpans;
		public Dictionary<string, SemanticObject> Groups;
		public Dictionary<string, Measurement> Ingredients;
		public Dictionary<string, IngredientSpan> Spans;
		public NutritionLine Document;
		public byte[] Bytes;
		public Dictionary<string, HashSet<string>> GroupRelations;
		public Dictionary<string, (int, int)?> IngredientRanges;
		public Func<RichRelation, IEnumerable<string>> RelationSelector;

		/// <summary>
		/// Set-building form of the group resolution: target ids return a singleton, and cycles and
		/// non-group ids return an empty set. Each tag gets a copy of the visited path, and the
		/// results are merged by union.
		/// </summary>
		internal HashSet<string> CollectReachableIds(string id, HashSet<string> visited = null) {
			if (TargetSpans.ContainsKey(id))
				return new HashSet<string>(new[] { id }, StringComparer.Ordinal);
			visited ??= new HashSet<string>(StringComparer.Ordinal);
			if (!visited.Add(id) || !Groups.TryGetValue(id, out var group))
				return new HashSet<string>(StringComparer.Ordinal);
			var result = new HashSet<string>(StringComparer.Ordinal);
			foreach (var tag in group.Tags)
				result.UnionWith(CollectReachableIds(tag, new HashSet<string>(visited, StringComparer.Ordinal)));
			return result;
		}

		internal (int, int)? FindIngredientRange(string id) {
			// id must be a key of Ingredients; unlike RecipeTraverser, no group resolution happens
			// here.
			var measurement = Ingredients[id];
			var found = new[] { measurement.Quantity, measurement.Unit }.Where(HasSpan).Select(GetSpan).ToArray();
			if (found.Length != 0)
				return (found.Min(Selectors.Instance.EntryStart), found.Max(Selectors.Instance.EntryEnd));
			return null;
		}

		internal bool HasSpan(string id) => id != null && Spans.ContainsKey(id);

		internal IngredientSpan GetSpan(string id) => Spans[id];

		/// <summary>
		/// Returns the targets of the relations that SourceFilter.MatchesAppliesTo accepts for this
		/// source. Duplicates are kept, since the result is an array.
		/// </summary>
		internal string[] GetRelatedIds(string id) {
			var filter = new SourceFilter { Text = this, Source = id };
			return Document.Labels.Where(filter.MatchesAppliesTo).Select(Selectors.Instance.RelationTarget).ToArray();
		}
	}
}
