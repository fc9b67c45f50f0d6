/*
 * Rewrites one ingredient NutritionLine in passes that each return the line and a flag saying
 * whether anything changed. Span Start and End are offsets into the UTF-8 bytes of Text.
 * MergeDuplicateIngredients repeatedly joins neighbouring ingredient spans that are separated only
 * by padding, and redirects their labels onto the kept span. InsertQuantityFromText cuts a
 * quantity span out of a comment span and passes the result to ReconcileQuantities, which checks
 * that one parent measurement agrees with its child measurements and then filters measurements,
 * allergens and labels through its keep predicates.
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
	/// Merges at most one pair per pass and then restarts, because a merge changes span keys,
	/// ingredients and labels, which would leave every lookup built at the top of the loop stale.
	/// The loop ends on the first pass that finds no qualifying pair, and Changed is true if any
	/// pass merged.
	/// </summary>
	private static (NutritionLine Normalized, bool Changed) MergeDuplicateIngredients(NutritionLine a)
	{
		var state = new SnapshotState { Content = a };
		if (state.Content.Kind != LineKind.Ingredient)
		{
			return (state.Content, false);
		}

		var any = false;
		while (true)
		{
			var resolver = new UnitResolver();
			// Spans are keyed by FormatSpanKey, the same strings that labels and allergen words
			// use; a repeated key makes ToDictionary throw.
			resolver.SpanByName = state.Content.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey, StringComparer.Ordinal);
			var orderedSpans = state.Content.Ingredients
				.Where(Selectors.Instance.IsIngredientStep)
				.OrderBy(Selectors.Instance.GetStepHead)
				.ThenBy(Selectors.Instance.GetStepTail)
				.ThenBy(Selectors.Instance.GetStepSlot)
				.ToArray();
			resolver.Ingredients = state.Content.Equipment.ToDictionary(Selectors.Instance.GetStepLine, StringComparer.Ordinal);
			var suppressed = state.Content.Allergens.SelectMany(Selectors.Instance.GetStepWords).ToHashSet(StringComparer.Ordinal);
			// Every slice below indexes these bytes, not chars, because span offsets count UTF-8
			// bytes.
			var sourceBytes = Encoding.UTF8.GetBytes(state.Content.Text);
			var fullBoundaries = resolver.Ingredients.Keys
				.ToDictionary(
					Selectors.Instance.CopyText,
					resolver.ResolveRange,
					StringComparer.Ordinal);

			(IngredientSpan Left, IngredientSpan Right)? pair = null;
			// Zip with Skip(1) yields each neighbouring pair in sorted order, so spans A, B, C
			// give (A,B) then (B,C); the first pair that passes every check is merged.
			foreach (var pairCandidate in orderedSpans.Zip(orderedSpans.Skip(1)))
			{
				var pairFilter = new RelationKindFilter();
				pairFilter.Span = pairCandidate.First;
				var right = pairCandidate.Second;
				// Only padding bytes may lie between the two spans; left End 12 and right Start 13
				// tests one byte, and spans that touch test none.
				if (sourceBytes[pairFilter.Span.End..right.Start].Any(Selectors.Instance.IsNonPaddingByte))
				{
					continue;
				}

				pairFilter.SourceA = RecipeValidator.FormatSpanKey(pairFilter.Span);
				pairFilter.SourceB = RecipeValidator.FormatSpanKey(right);
				if (suppressed.Contains(pairFilter.SourceA) || suppressed.Contains(pairFilter.SourceB))
				{
					continue;
				}

				if (new[]
					    {
						    pairFilter.Span,
						    right
					    }
					    .Any(Selectors.Instance.IsShortAfterStrip) ||
				    state.Content.Labels.Any(pairFilter.IsPairedKind))
				{
					continue;
				}

				var leftPath = CollectMatches(pairFilter.SourceA, ref state);
				var rightPath = CollectMatches(pairFilter.SourceB, ref state);
				// Both keys must collect exactly the same match set, ignoring order.
				if (!leftPath.SetEquals(rightPath))
				{
					continue;
				}

				var candidatePosition = false;
				foreach (var containingPath in leftPath.Where(resolver.Ingredients.ContainsKey))
				{
					var rangeFilter = new RangeKindFilter();
					rangeFilter.RelationHolder = pairFilter;
					rangeFilter.Range = fullBoundaries[containingPath];
					// A containing path counts only if its range resolved and ends at or before
					// the left span's Start, so the gap sliced below is never negative.
					if (!rangeFilter.Range.HasValue ||
					    rangeFilter.Range.Value.Item2 > rangeFilter.RelationHolder.Span.Start)
					{
						continue;
					}

					var displaced = sourceBytes[rangeFilter.Range.Value.Item2..rangeFilter.RelationHolder.Span.Start].ToArray();
					foreach (var s in state.Content.Ingredients.Where(rangeFilter.IsModifierOrPreparation))
					{
						// displaced begins at the range end, so offsets are rebased: with range
						// end 10, a span at 14..18 blanks bytes 4 to 7, hiding it from the word
						// check.
						Array.Fill(displaced, (byte)' ', s.Start - rangeFilter.Range.Value.Item2, s.End - s.Start);
					}

					// Every lowercased word the pattern finds in the remaining gap must be a
					// special word; a gap with no matches passes, since All is true on an empty
					// sequence.
					if (!Regex.Matches(Encoding.UTF8.GetString(displaced), ResourceStrings.Lookup(95043))
						    .Select(Selectors.Instance.LowerMatch)
						    .All(Selectors.Instance.IsSpecialWord))
					{
						continue;
					}

					candidatePosition = true;
					break;
				}

				if (!candidatePosition)
				{
					continue;
				}

				pair = (pairFilter.Span, right);
				break;
			}

			if (pair is null)
			{
				break;
			}

			resolver.Anchor = pair.Value.Left;
			resolver.Reference = pair.Value.Right;
			var leftText = RecipeValidator.FormatSpanKey(resolver.Anchor);
			var rightText = RecipeValidator.FormatSpanKey(resolver.Reference);
			// The merged span keeps the left span's identity and Start, covers the source text
			// through the right span's End, and takes the lower score, e.g. 0.9 and 0.6 give 0.6.
			resolver.Replacement = resolver.Anchor with
			{
				Text = Encoding.UTF8.GetString(sourceBytes[resolver.Anchor.Start..resolver.Reference.End]),
				End = resolver.Reference.End,
				Score = Math.Min(resolver.Anchor.Score, resolver.Reference.Score)
			};

			var replacements = new List<RichRelation>();
			var seen = new HashSet<(string, string)>();
			foreach (var edge in state.Content.Labels)
			{
				// With keys L and R, edge R→X becomes L→X, L→R becomes a self-loop and is dropped,
				// and a second L→X is dropped as a duplicate.
				var source = edge.Source == rightText ? leftText : edge.Source;
				var target = edge.Target == rightText ? leftText : edge.Target;
				if (source != target && seen.Add((source, target)))
				{
					replacements.Add(edge with
					{
						Source = source, Target = target
					});
				}
			}

			state.Content = state.Content with
			{
				Ingredients = state.Content.Ingredients.Where(resolver.IsNotReference).Select(resolver.Substitute).ToArray(),
				Labels = replacements.ToArray()
			};
			any = true;
		}

		return (state.Content, any);
	}

	/// <summary>
	/// The expanded line is returned only when ReconcileQuantities changes it; otherwise the
	/// untouched input comes back, so an inserted quantity that cannot be reconciled is discarded.
	/// </summary>
	private static (NutritionLine Expanded, bool Changed) InsertQuantityFromText(NutritionLine a)
	{
		var ans = new QuantityMatcher();
		var qty = a.Ingredients.Where(Selectors.Instance.IsIngredientBlock).ToArray();
		if (a.Kind != LineKind.Ingredient || qty.Length != 1)
		{
			return (a, false);
		}

		ans.Anchor = qty[0];
		ans.SpanByName = a.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey, StringComparer.Ordinal);
		ans.Ingredients = a.Equipment.Where(ans.IsUnitlessMatch).ToArray();
		// Exactly one measurement may match without a unit, and every measurement must pass the
		// known-quantity check.
		if (ans.Ingredients.Length != 1 || a.Equipment.Any(ans.IsNotKnownQuantity))
		{
			return (a, false);
		}

		ans.Ingredient = ans.Ingredients[0];
		ans.LastSpan = ans.SpanByName[ans.Ingredient.Unit];
		ans.Bytes = Encoding.UTF8.GetBytes(a.Text);
		var units = a.Ingredients.Where(ans.IsCommentRange).ToArray();
		if (units.Length != 1)
		{
			return (a, false);
		}

		ans.Unit = units[0];
		// The pattern runs over the text from the comment span's Start up to the span named by the
		// measurement's Unit, and its named group supplies the quantity text.
		var match = Regex.Match(
			Encoding.UTF8.GetString(ans.Bytes[ans.Unit.Start..ans.LastSpan.Start]),
			ResourceStrings.Lookup(94855), RegexOptions.CultureInvariant);
		if (!match.Success)
		{
			return (a, false);
		}

		var quantityText = match.Groups[ResourceStrings.Lookup(174774)].Value;
		// The group's text is turned back into a byte length so End stays a UTF-8 offset, e.g. a
		// 3-byte match at Start 20 gives End 23.
		ans.End = ans.Unit.Start + Encoding.UTF8.GetByteCount(quantityText);
		// The new span must reach past the comment span's End and overlap no other span.
		if (ans.Unit.End >= ans.End || a.Ingredients.Any(ans.OverlapsUnit))
		{
			return (a, false);
		}

		var quantity = new IngredientSpan(
			a.Ingredients.Select(Selectors.Instance.GetBlockIndex).DefaultIfEmpty(-1).Max() + 1,
			SpanLabel.Quantity,
			quantityText,
			ans.Unit.Start,
			ans.End,
			ans.Unit.Score,
			null,
			null,
			null);
		ans.NewQuantity = RecipeValidator.FormatSpanKey(quantity);

		// Swaps the comment span for the quantity span, re-sorts by start, end and slot, rewrites
		// the measurements, and drops labels whose source is the comment span.
		var normalized = a with
		{
			Ingredients = a.Ingredients
				.Where(ans.IsNotUnit)
				.Append(quantity)
				.OrderBy(Selectors.Instance.GetBlockStart)
				.ThenBy(Selectors.Instance.GetBlockEnd)
				.ThenBy(Selectors.Instance.GetBlockSlot)
				.ToArray(),
			Equipment = a.Equipment.Select(ans.Rewrite).ToArray(),
			Labels = a.Labels.Where(ans.IsNotUnitSource).ToArray()
		};
		var one = ReconcileQuantities(normalized);
		return !one.Changed
				? (a, false)
				: (one.Resolved, true)
			;
	}

	/// <summary>
	/// Runs a chain of guards, each of which returns the input with Changed false, and rewrites the
	/// line only after all of them pass.
	/// </summary>
	private static (NutritionLine Resolved, bool Changed) ReconcileQuantities(NutritionLine a)
	{
		var ans = new QuantityResolver();
		ans.Relations = a;
		var anchors = ans.Relations.Ingredients.Where(Selectors.Instance.IsIngredientBlocked).ToArray();
		if (ans.Relations.Kind != LineKind.Ingredient || anchors.Length != 1 ||
		    ans.Relations.Equipment.Count < 2)
		{
			return (ans.Relations, false);
		}

		ans.Anchor = anchors[0];
		ans.SpanByName = ans.Relations.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey);
		if (ans.Relations.Equipment.Any(ans.HasQuantity))
		{
			return (ans.Relations, false);
		}

		// Measurements are keyed by text; any parsed amount that is not positive aborts.
		ans.ParsedQuantities = ans.Relations.Equipment.ToDictionary(Selectors.Instance.GetBlockText, ans.ParseQuantity);
		if (ans.ParsedQuantities.Values.Any(Selectors.Instance.IsNonPositiveMeasure))
		{
			return (ans.Relations, false);
		}

		ans.Owners = ans.Relations.Labels.Where(ans.IsAppliesToAnchor).Select(Selectors.Instance.GetBlockSource)
			.ToHashSet(StringComparer.Ordinal);
		var owners = ans.Relations.Equipment.Where(ans.IsBeforeAnchorOwner).ToArray();
		// Exactly one measurement must be an owner before the anchor; it becomes the parent, and
		// measurements starting after the anchor, ordered by start, become the children.
		if (owners.Length != 1)
		{
			return (ans.Relations, false);
		}

		ans.Ingredient = owners[0];
		var others = ans.Relations.Equipment.Where(ans.IsNotBeyondAnchor).ToArray();
		ans.Ingredients = ans.Relations.Equipment.Where(ans.StartsAfterAnchor).OrderBy(ans.StartOf)
			.ToArray();
		// The parent name, the other values and the child labels must be pairwise distinct and
		// number as many as the measurements, and there must be at least one child.
		if (new[] { ans.Ingredient.Name }
			    .Concat(others.Select(Selectors.Instance.GetBlockValue))
			    .Concat(ans.Ingredients.Select(Selectors.Instance.GetBlockLabel))
			    .ToHashSet(StringComparer.Ordinal).Count != ans.Relations.Equipment.Count ||
		    ans.Ingredients.Length == 0)
		{
			return (ans.Relations, false);
		}

		if (others.Any(ans.IsUnrelatedToRelations))
		{
			return (ans.Relations, false);
		}

		ans.Spans = ans.Relations.Ingredients.Where(Selectors.Instance.IsFlexibleKind)
			.OrderBy(Selectors.Instance.GetFlexStart)
			.ToArray();
		ans.Bytes = Encoding.UTF8.GetBytes(ans.Relations.Text);
		// A pattern match between the anchor's End and the first child's quantity span cancels the
		// rewrite.
		if (Regex.IsMatch(
			    Encoding.UTF8.GetString(
				    ans.Bytes[ans.Anchor.End..ans.SpanByName[ans.Ingredients[0].Quantity].Start]),
			    ResourceStrings.Lookup(174141),
			    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
		{
			return (ans.Relations, false);
		}

		// Every child index must have an overlapping span.
		if (!Enumerable.Range(0, ans.Ingredients.Length).All(ans.HasOverlappingSpan))
		{
			return (ans.Relations, false);
		}

		var parentQuantity = ans.QuantityOf(ans.Ingredient);
		var childQuantities = ans.Ingredients.Select(ans.QuantityOf).ToArray();
		var useParent = false;
		if (parentQuantity.HasValue)
		{
			ans.QuantityPair = parentQuantity.GetValueOrDefault();
			if (childQuantities.All(Selectors.Instance.HasNamedAmount) &&
			    childQuantities.All(ans.IsComparable))
			{
				var childRawSum = childQuantities.Sum(Selectors.Instance.GetNamedAmount);
				// Tolerance is a thousandth of the parent amount, with a floor: parent 500 allows
				// 0.5 and parent 0.05 allows 0.0001. At least two children must sum within it.
				var childTolerance = Math.Max(Math.Abs(ans.QuantityPair.Item2) * 0.001m, 0.0001m);
				useParent = ans.Ingredients.Length >= 2 &&
				            Math.Abs(ans.QuantityPair.Item2 - childRawSum) <= childTolerance;
			}
		}

		bool namedParent;
		if (parentQuantity.HasValue && parentQuantity.GetValueOrDefault().Item1 == ResourceStrings.Lookup(174123))
		{
			namedParent = childQuantities.All(Selectors.Instance.IsNamedAmountMatch);
		}
		else
		{
			namedParent = false;
		}

		var namedSum = childQuantities.Where(Selectors.Instance.HasNamedValue).Sum(Selectors.Instance.GetNamedValue);
		// Value is read only when namedParent is true, which requires parentQuantity to have a
		// value, so the short-circuit stops it from throwing.
		var parentCanonical = namedParent && parentQuantity.Value.Item2 > namedSum;
		if (!useParent && !parentCanonical)
		{
			return (ans.Relations, false);
		}

		ans.ExcludedKeys = ans.Relations.Equipment.Select(Selectors.Instance.GetNameText).ToHashSet(StringComparer.Ordinal);
		ans.ExcludedOwners = ans.Ingredients.Select(Selectors.Instance.GetNameValue).ToHashSet(StringComparer.Ordinal);
		ans.Marks = ans.Relations.Allergens.ToDictionary(Selectors.Instance.GetNameObjectText);
		ans.ExcludedLabels = new HashSet<string>(StringComparer.Ordinal);
		foreach (var semantic in ans.Relations.Allergens)
		{
			var ids = ans.CollectDependents(semantic.Value, null);
			// An allergen whose dependents are partly children aborts the whole rewrite; one whose
			// dependents are all children, and at least one, joins ExcludedLabels.
			if (ids.Overlaps(ans.ExcludedOwners) && !ids.IsSubsetOf(ans.ExcludedOwners))
			{
				return (ans.Relations, false);
			}

			if (ids.Count > 0 && ids.IsSubsetOf(ans.ExcludedOwners))
			{
				ans.ExcludedLabels.Add(semantic.Value);
			}
		}

		ans.ExcludedTargets = ans.ExcludedOwners.Concat(ans.ExcludedLabels).ToHashSet(StringComparer.Ordinal);
		var labels = ans.Relations.Labels.Where(ans.KeepsRelation).ToArray();
		// Measurements, allergens and labels are filtered by the keep predicates, which read the
		// excluded sets built above.
		return (ans.Relations with
		{
			Equipment = ans.Relations.Equipment.Where(ans.KeepsMeasurement).ToArray(),
			Allergens = ans.Relations.Allergens.Where(ans.KeepsSemanticObject).ToArray(),
			Labels = labels
		}, true);
	}
}
