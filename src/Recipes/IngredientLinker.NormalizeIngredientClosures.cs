/*
 * Helper types for the ingredient linker that convert recipe measurements to metric amounts and
 * hold the state read by relation, span and measurement predicates. QuantityResolver scales volume
 * and mass units through lookup tables and walks mark tags to collect keys. Each smaller class is
 * a set of public fields that must be assigned before its predicate or selector methods run. Span
 * and QuantityMatch offsets are UTF-8 byte positions, and LineByteMapper and QuantityLineScope
 * convert a line's character indices into them. Relations are matched by kind and by source or
 * target names compared with ordinal string equality.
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
	/// <summary>
	/// One regex hit on a line with every position stored as a UTF-8 byte offset. IsPositive is
	/// true only when the parsed quantity has at least one value and its smallest value is above
	/// zero.
	/// </summary>
	private sealed record QuantityMatch(
		bool IsPositive,
		int Start,
		int End,
		int QuantityStart,
		int QuantityEnd,
		int UnitStart,
		int UnitEnd,
		QuantityValue Quantity,
		string UnitText);

	private sealed partial class QuantityResolver
	{
		/// <summary>
		/// Each row lists resource keys for unit spellings and the factor that scales an amount
		/// into the common volume unit. For example, an amount of 2 in a row with factor 1000
		/// becomes 2000.
		/// </summary>
		static readonly (int[] Keys, decimal Factor)[] VolumeFactors =
		[
			([52603, 52586, 52577, 54517, 54498], 1m),
			([54404, 54459, 53778, 53816, 53811], 1000m),
			([52597, 50069, 54475, 53980, 53970], 100m),
			([53573, 53960, 53598], 4.92892159375m),
			([54526, 54422, 53529], 14.78676478125m),
			([53594, 53320], 236.5882365m),
			([52592, 53764, 53263], 473.176473m),
			([52591, 53822, 53802], 946.352946m),
			([53254, 53797, 53590], 3785.411784m),
		];

		/// <summary>
		/// Mass rows work the same way. An amount of 500 in a row with factor 0.001 becomes 0.5.
		/// </summary>
		static readonly (int[] Keys, decimal Factor)[] MassFactors =
		[
			([6059, 58418, 58521], 0.001m),
			([11256, 11246, 58588, 11254, 11243], 1m),
			([11147, 58587, 58511], 1000m),
			([58594, 11237, 16166], 28.349523125m),
			([58593, 11250, 11167, 16381], 453.59237m),
		];

		/// <summary>
		/// Returns the factor of the first row where any key's looked-up string equals unitText
		/// exactly. Because rows are searched in order, a spelling listed in two rows takes the
		/// earlier row's factor. Returns null when no row matches.
		/// </summary>
		static decimal? FindFactor(string unitText, (int[] Keys, decimal Factor)[] table)
		{
			foreach (var (keys, factor) in table)
			{
				// The comparison is exact, so unitText must already be trimmed and lowercased by
				// the caller.
				if (keys.Any(key => unitText == ResourceStrings.Lookup(key)))
					return factor;
			}
			return null;
		}

		// Counted amounts keep their value; volumes and masses are scaled to one metric unit each.
		internal (string Unit, decimal Amount)? ToMetric(Measurement measurement)
		{
			// The measurement's name must be a key of ParsedQuantities with a non-null Amount, and
			// its unit name, when set, must be a key of SpanByName.
			var amount = ParsedQuantities[measurement.Name].Amount.Value;
			if (measurement.Unit == null || SpanByName[measurement.Unit].Unit == UnitKind.Count)
				return (ResourceStrings.Lookup(52552), amount);

			// Normalizes the unit text by trimming spaces, dropping trailing periods and
			// lowercasing. For example " Tbsp. " becomes "tbsp" before the tables are searched.
			var unitText = SpanByName[measurement.Unit].Text.Trim().TrimEnd('.').ToLowerInvariant();
			// Volume is tried before mass, so a spelling present in both tables is treated as a
			// volume.
			var volumeFactor = FindFactor(unitText, VolumeFactors);
			if (volumeFactor.HasValue)
				return (ResourceStrings.Lookup(58369), amount * volumeFactor.Value);
			var massFactor = FindFactor(unitText, MassFactors);
			if (massFactor.HasValue)
				return (ResourceStrings.Lookup(16364), amount * massFactor.Value);
			// Units found in neither table give null, meaning the amount cannot be converted.
			return null;
		}

		internal bool HasSameUnit((string Unit, decimal Amount)? converted)
		{
			// Compares only the unit label with QuantityPair's first item, and reads
			// converted.Value, so callers pass a non-null result.
			return converted.Value.Unit == QuantityPair.Item1;
		}

		/// <summary>
		/// Collects keys reachable from a name through mark tags, depth-first. Excluded names end a
		/// branch and are returned themselves. Names without a mark, or already seen on the current
		/// path, give an empty set. For example, a → tags [b, c] with b excluded and c unmarked
		/// yields {b}.
		/// </summary>
		internal HashSet<string> CollectKeys(string name, HashSet<string>? visited = null)
		{
			visited ??= new HashSet<string>(StringComparer.Ordinal);
			if (!visited.Add(name))
				return new HashSet<string>(StringComparer.Ordinal);
			if (ExcludedKeys.Contains(name))
				return new HashSet<string>(new[] { name }, StringComparer.Ordinal);
			if (!Marks.TryGetValue(name, out var mark))
				return new HashSet<string>(StringComparer.Ordinal);
			var keys = new HashSet<string>(StringComparer.Ordinal);
			foreach (var tag in mark.Tags)
				keys.UnionWith(CollectKeys(tag, new HashSet<string>(visited, StringComparer.Ordinal)));
			return keys;
		}

		internal bool IsRelationAllowed(RichRelation relation)
		{
			// Rejects a relation when either endpoint is an excluded target.
			return !ExcludedTargets.Contains(relation.Source) && !ExcludedTargets.Contains(relation.Target);
		}

		internal bool IsMeasurementAllowed(Measurement measurement)
		{
			return !ExcludedOwners.Contains(measurement.Name);
		}

		internal bool IsObjectAllowed(SemanticObject semanticObject)
		{
			return !ExcludedLabels.Contains(semanticObject.Value);
		}
	}

	/// <summary>
	/// Fields are assigned by the caller before IsEquivalentToIngredient is used.
	/// </summary>
	private sealed class EquivalentMeasurementCheck
	{
		public Measurement Measurement;
		public QuantityResolver Resolver;

		internal bool IsEquivalentToIngredient(RichRelation relation)
		{
			// The endpoints are compared as sets, so an Equivalent relation matches in either
			// direction between the ingredient and the measurement.
			return relation.Kind == RichRelationKind.Equivalent
				&& new[] { relation.Source, relation.Target }.ToHashSet(StringComparer.Ordinal)
					.SetEquals(new[] { Resolver.Ingredient.Name, Measurement.Name });
		}
	}

	private sealed class LeadingGapFilter
	{
		public int Start;
		public int End;
		public QuantityResolver Resolver;

		/// <summary>
		/// Accepts spans starting in the half-open range [Start, End). It rejects a span when the
		/// UTF-8 text between Start and the span's start matches the looked-up pattern, which is
		/// evaluated culture-invariantly.
		/// </summary>
		internal bool IsInLeadingGap(IngredientSpan span)
		{
			return span.Start >= Start && span.Start < End
				&& !Regex.IsMatch(Encoding.UTF8.GetString(Resolver.Bytes[Start..span.Start])
					, ResourceStrings.Lookup(52905), RegexOptions.CultureInvariant);
		}
	}

	private sealed class CountedQuantityScope
	{
		public string TargetId;
		public Dictionary<string, IngredientSpan> SpanByName;
		public IngredientSpan Anchor;
		public HashSet<string> CandidateNames;
		public Measurement Ingredient;
		public HashSet<string> StopKeys;
		public Dictionary<string, SemanticObject> Marks;
		public HashSet<string> ExcludedLabels;
		public HashSet<string> ExcludedTargets;
		public Func<Measurement, bool> MeasurementFilter;

		internal bool AppliesToTarget(RichRelation relation)
		{
			return relation.Kind == RichRelationKind.AppliesTo && relation.Target == TargetId;
		}

		/// <summary>
		/// True only for a measurement whose quantity and unit spans both exist, whose unit is a
		/// count, which ends at or before the anchor's start, and which is a candidate. Its parsed
		/// quantity must also have the default kind and an amount above zero. A null amount
		/// compares false.
		/// </summary>
		internal bool HasCountedQuantityBefore(Measurement measurement)
		{
			if (measurement.Quantity == null || measurement.Unit == null
				|| !SpanByName.TryGetValue(measurement.Quantity, out var quantitySpan)
				|| !SpanByName.TryGetValue(measurement.Unit, out var unitSpan))
			{
				return false;
			}
			if (unitSpan.Unit != UnitKind.Count
				|| quantitySpan.End > Anchor.Start
				|| unitSpan.End > Anchor.Start
				|| !CandidateNames.Contains(measurement.Name))
			{
				return false;
			}
			var quantity = AmountParser.ParseIngredientQuantity(quantitySpan.Text);
			if (quantity.Kind == default)
				return quantity.Amount > 0m;
			return false;
		}

		internal bool IsOtherMeasurement(Measurement measurement)
		{
			return measurement.Name != Ingredient.Name;
		}

		internal bool IsOtherUnquantified(Measurement measurement)
		{
			return measurement.Name != Ingredient.Name && measurement.Quantity == null;
		}

		/// <summary>
		/// Same walk as QuantityResolver.CollectKeys, except stop keys and the ingredient's own
		/// name end a branch and are returned.
		/// </summary>
		internal HashSet<string> CollectKeys(string name, HashSet<string>? visited = null)
		{
			visited ??= new HashSet<string>(StringComparer.Ordinal);
			if (!visited.Add(name))
				return new HashSet<string>(StringComparer.Ordinal);
			if (StopKeys.Contains(name) || name == Ingredient.Name)
				return new HashSet<string>(new[] { name }, StringComparer.Ordinal);
			if (!Marks.TryGetValue(name, out var mark))
				return new HashSet<string>(StringComparer.Ordinal);
			var keys = new HashSet<string>(StringComparer.Ordinal);
			foreach (var tag in mark.Tags)
				keys.UnionWith(CollectKeys(tag, new HashSet<string>(visited, StringComparer.Ordinal)));
			return keys;
		}

		internal bool IsObjectAllowed(SemanticObject semanticObject)
		{
			return !ExcludedLabels.Contains(semanticObject.Value);
		}

		internal bool IsRelationAllowed(RichRelation relation)
		{
			return !ExcludedTargets.Contains(relation.Source) && !ExcludedTargets.Contains(relation.Target);
		}
	}

	private sealed class SpanMapScope
	{
		public Dictionary<string, IngredientSpan> SpanById;
	}

	private sealed class AppliedIngredientCheck
	{
		public Measurement Measurement;
		public (IngredientSpan, int, int, int) Entry;
		public SpanMapScope Scope;

		internal bool AppliesToIngredientSpan(RichRelation relation)
		{
			if (relation.Kind == RichRelationKind.AppliesTo && relation.Source == Measurement.Name)
				return Scope.SpanById.GetValueOrDefault(relation.Target)?.Label == SpanLabel.Ingredient;
			return false;
		}

		internal bool IsEntrySpan(IngredientSpan span)
		{
			return span.Id == Entry.Item1.Id;
		}
	}

	private sealed class LineByteMapper
	{
		public NutritionLine Line;
		public int End;
		public int Start;
		public byte[] Bytes;

		internal int ToByteOffset(int charIndex)
		{
			// Counts UTF-8 bytes of the text before charIndex. In "é1", index 1 maps to byte 2
			// because é takes two bytes.
			return Encoding.UTF8.GetByteCount(Line.Text.Substring(0, charIndex));
		}

		internal bool OverlapsRange(IngredientSpan span)
		{
			// Half-open overlap test: [0,5) and [5,8) only touch, so they do not overlap.
			return span.Start < End && Start < span.End;
		}

		static bool IsWhitespaceByte(byte value)
		{
			return value is 9 or 10 or 13 or 32;
		}

		/// <summary>
		/// Shrinks the byte range past tab, LF, CR and space at both ends. An all-whitespace range
		/// collapses to start == end.
		/// </summary>
		internal (int, int) TrimWhitespace(int start, int end)
		{
			while (start < end && IsWhitespaceByte(Bytes[start]))
				start++;
			while (end > start && IsWhitespaceByte(Bytes[end - 1]))
				end--;
			return (start, end);
		}
	}

	private sealed class SpanRelationScope
	{
		public IngredientSpan Span;
		public string Key;
		public Func<RichRelation, bool> FirstFilter;
		public Func<RichRelation, bool> SecondFilter;

		internal bool IsSpan(IngredientSpan span)
		{
			return span.Id == Span.Id;
		}

		internal bool Touches(RichRelation relation)
		{
			return relation.Source == Key || relation.Target == Key;
		}

		internal bool HasSource(RichRelation relation)
		{
			return relation.Source == Key;
		}

		internal bool HasTarget(RichRelation relation)
		{
			return relation.Target == Key;
		}
	}

	private sealed class RelationEndpointRewriter
	{
		public string Replacement;

		internal RichRelation WithSource(RichRelation relation)
		{
			// The with expression builds a new record, leaving the original relation unchanged for
			// other users.
			var copy = relation with { Source = Replacement };
			return copy;
		}

		internal RichRelation WithTarget(RichRelation relation)
		{
			var copy = relation with { Target = Replacement };
			return copy;
		}
	}

	private sealed class QuantityLineScope
	{
		public Dictionary<string, IngredientSpan> SpanById;
		public HashSet<string> SourceKeys;
		public HashSet<string> UsedNames;
		public NutritionLine Line;
		public Func<RichRelation, IngredientSpan> TargetSelector;
		public Func<RichRelation, IngredientSpan> AppliedSelector;

		internal IngredientSpan GetTargetSpan(RichRelation relation)
		{
			return SpanById[relation.Target];
		}

		internal IngredientSpan GetAppliedSpan(RichRelation relation)
		{
			return SpanById[relation.Target];
		}

		internal bool AppliesFromSource(RichRelation relation)
		{
			return relation.Kind == RichRelationKind.AppliesTo && SourceKeys.Contains(relation.Source);
		}

		/// <summary>
		/// Returns name when unused. Otherwise it appends the looked-up separator and 2, 3 and so
		/// on until the candidate is free, then records it so later calls skip it. For example,
		/// with "q" taken the result is q + separator + "2".
		/// </summary>
		internal string ReserveName(string name)
		{
			var candidate = name;
			var suffix = 2;
			while (UsedNames.Contains(candidate))
			{
				candidate = $"{name}{ResourceStrings.Lookup(52559)}{suffix}";
				suffix++;
			}
			UsedNames.Add(candidate);
			return candidate;
		}

		internal int ToByteOffset(int charIndex)
		{
			return Encoding.UTF8.GetByteCount(Line.Text.Substring(0, charIndex));
		}

		internal QuantityMatch ToQuantityMatch(Match match)
		{
			var quantityGroup = match.Groups[ResourceStrings.Lookup(52546)];
			var unitGroup = match.Groups[ResourceStrings.Lookup(52684)];
			var quantity = AmountParser.ParseIngredientQuantity(quantityGroup.Value);
			// Gathers whichever of amount, minimum and maximum are present. A range from 0 to 2
			// therefore has a minimum of 0 and is not positive.
			var values = new[] { quantity.Amount, quantity.Minimum, quantity.Maximum }
				.Where(value => value.HasValue)
				.Select(value => value.Value)
				.ToArray();
			return new QuantityMatch(
				values.Length != 0 && values.Min() > decimal.Zero,
				ToByteOffset(match.Index),
				ToByteOffset(match.Index + match.Length),
				ToByteOffset(quantityGroup.Index),
				ToByteOffset(quantityGroup.Index + quantityGroup.Length),
				ToByteOffset(unitGroup.Index),
				ToByteOffset(unitGroup.Index + unitGroup.Length),
				quantity,
				unitGroup.Value);
		}
	}

	private sealed class UnitlessQuantityScope
	{
		public Measurement Measurement;
		public QuantityLineScope Scope;
		public Func<Measurement, bool> MeasurementFilter;
		public Func<RichRelation, bool> RelationFilter;

		internal bool IsUnitlessQuantity(Measurement measurement)
		{
			// Matches other measurements that have a quantity but no unit.
			return measurement.Name != Measurement.Name && measurement.Quantity != null && measurement.Unit == null;
		}

		internal bool AppliesToKnownSpan(RichRelation relation)
		{
			return relation.Kind == RichRelationKind.AppliesTo
				&& relation.Source == Measurement.Name
				&& Scope.SpanById.ContainsKey(relation.Target);
		}
	}

	private sealed class PairedMeasurementScope
	{
		public Measurement Other;
		public UnitlessQuantityScope Parent;

		internal bool TouchesEither(RichRelation relation)
		{
			// Only Alternative and Corefers relations count, with either measurement at either
			// end.
			return relation.Kind is RichRelationKind.Alternative or RichRelationKind.Corefers
				&& (relation.Source == Parent.Measurement.Name || relation.Source == Other.Name
					|| relation.Target == Parent.Measurement.Name || relation.Target == Other.Name);
		}

		internal bool AppliesToKnownSpan(RichRelation relation)
		{
			return relation.Kind == RichRelationKind.AppliesTo
				&& relation.Source == Other.Name
				&& Parent.Scope.SpanById.ContainsKey(relation.Target);
		}
	}

	private sealed class UnitReassignment
	{
		public (string, string, string) Assignment;

		internal Measurement Reassign(Measurement measurement)
		{
			// The first item loses its unit and the second item receives the unit id in the third
			// item. If the first two items are equal, the first branch wins and the unit is
			// cleared.
			if (measurement.Name == Assignment.Item1)
			{
				var withoutUnit = measurement with { Unit = null };
				return withoutUnit;
			}
			if (measurement.Name != Assignment.Item2)
				return measurement;
			var withUnit = measurement with { Unit = Assignment.Item3 };
			return withUnit;
		}
	}

	private sealed class AnchorScope
	{
		public IngredientSpan Anchor;

		internal bool EndsBeforeAnchor(QuantityMatch match)
		{
			// A match ending exactly at the anchor's start still counts as before it.
			return match.End <= Anchor.Start;
		}
	}

	private sealed class QuantityMatchScope
	{
		public QuantityMatch Match;
		public string QuantityId;
		public string UnitId;
		public Measurement Measurement;
		public AnchorScope Scope;
		public Func<IngredientSpan, bool> SpanFilter;

		internal bool IsBetweenMatchAndAnchor(IngredientSpan span)
		{
			// Spans lying fully between the match end and the anchor start, excluding the anchor
			// itself.
			return span.Id != Scope.Anchor.Id && span.Start >= Match.End && !(span.End > Scope.Anchor.Start);
		}

		internal bool IsModifierBetween(IngredientSpan span)
		{
			return span.Start >= Match.End && !(span.End > Scope.Anchor.Start)
				&& (span.Label == SpanLabel.Modifier || span.Label == SpanLabel.Preparation);
		}

		internal bool OverlapsMatch(IngredientSpan span)
		{
			return span.Start < Match.End && Match.Start < span.End;
		}

		internal bool IsQuantityInside(IngredientSpan span)
		{
			// A span with the default label that lies within the quantity's byte range.
			return span.Label == default && span.Start >= Match.QuantityStart && !(span.End > Match.QuantityEnd);
		}

		internal bool CoversQuantity(IngredientSpan span)
		{
			return span.Start == Match.QuantityStart && span.End == Match.QuantityEnd;
		}

		internal bool IsQuantityExact(IngredientSpan span)
		{
			return span.Label == default && span.Start == Match.QuantityStart && span.End == Match.QuantityEnd;
		}

		internal bool IsUnitExact(IngredientSpan span)
		{
			return span.Label == SpanLabel.Unit && span.Start == Match.UnitStart && span.End == Match.UnitEnd;
		}

		internal bool HasQuantityAndUnit(Measurement measurement)
		{
			return measurement.Quantity == QuantityId && measurement.Unit == UnitId;
		}

		internal bool AppliesFromMeasurement(RichRelation relation)
		{
			return relation.Kind == RichRelationKind.AppliesTo && relation.Source == Measurement.Name;
		}
	}

	private sealed class SpanGapScope
	{
		public Dictionary<string, IngredientSpan> SpanById;
		public HashSet<string> Names;
		public byte[] Bytes;
		public Func<string, int> EndSelector;
		public Func<string, IngredientSpan> SpanSelector;
		public Func<(IngredientSpan, IngredientSpan), bool> PairFilter;

		internal int GetEnd(string id)
		{
			return SpanById[id].End;
		}

		internal IngredientSpan GetSpan(string id)
		{
			return SpanById[id];
		}

		/// <summary>
		/// Pair.Item1 must end at or before Pair.Item2 starts, or the byte range slice throws. True
		/// when the bytes between them contain no match of the separator pattern.
		/// </summary>
		internal bool HasNoSeparator((IngredientSpan, IngredientSpan) pair)
		{
			return !Regex.IsMatch(Encoding.UTF8.GetString(Bytes[pair.Item1.End..pair.Item2.Start])
				, ResourceStrings.Lookup(52637));
		}
	}

	private sealed class SpanPairWindow
	{
		public (IngredientSpan, IngredientSpan) Pair;
		public HashSet<string> SourceKeys;
		public string FirstKey;
		public string SecondKey;
		public int Limit;

		internal bool AppliesFromSource(RichRelation relation)
		{
			return relation.Kind == RichRelationKind.AppliesTo && SourceKeys.Contains(relation.Source);
		}

		internal bool IsInWindow(IngredientSpan span)
		{
			// Excludes the pair's own spans by formatted key and keeps spans starting strictly
			// after the first span's end and strictly before Limit.
			return RecipeValidator.FormatSpanKey(span) != FirstKey
				&& RecipeValidator.FormatSpanKey(span) != SecondKey
				&& span.Start > Pair.Item1.End
				&& span.Start < Limit;
		}
	}

	private sealed class RelationTargetContext
	{
		public SemanticObject Object;
		public SpanGapScope Scope;

		internal bool AppliesToObject(RichRelation relation)
		{
			// Matches AppliesTo relations whose target is the object's value.
			return relation.Kind == RichRelationKind.AppliesTo && relation.Target == Object.Value;
		}
	}

	private sealed partial class RegexSpanFilter
	{
		public int StartBound;
		public RelationTargetContext Context;
	}
}
