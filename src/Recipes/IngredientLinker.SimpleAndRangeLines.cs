/*
 * Tries two rewrites of a parsed nutrition line, and each returns the line unchanged with false
 * when a precondition fails, or a rebuilt line with true. The simple path finds a quantity and
 * unit in the text before a single modified ingredient and adds spans for them. It drops spans
 * overlapping them, then links a measurement to that ingredient. The range path needs one
 * measurement paired with a unit span and one applies-to target, then swaps in-range spans for new
 * quantity and unit spans. Both keep state in an object whose fields must be set before the LINQ
 * predicates that read them.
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
    /// Succeeds only for a default-kind line with exactly one modified ingredient, a matching
    /// prefix pattern, and consistent equipment.
    /// </summary>
    private static (NutritionLine, bool) TryParseSimpleLine(NutritionLine line)
    {
        // The methods of state are passed as LINQ predicates below, so each field has to be
        // assigned before the query that uses it.
        var state = new ParseState();
        IngredientSpan[] modified = line.Ingredients.Where(Selectors.Instance.IsIngredientModified).ToArray();
        if (line.Kind != default || modified.Length != 1)
        {
            return (line, false);
        }

        IngredientSpan ingredient = modified[0];
        state.Target = RecipeValidator.FormatSpanKey(ingredient);
        // Span Start and End are used as UTF-8 byte offsets, so the prefix is cut from the bytes,
        // not the string; with multi-byte characters the byte and character positions differ.
        byte[] bytes = Encoding.UTF8.GetBytes(line.Text);
        state.Text = Encoding.UTF8.GetString(bytes[..ingredient.Start]);
        Match match = Regex.Match(state.Text, ResourceStrings.Lookup(66005), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success)
        {
            return (line, false);
        }

        Group unitGroup = match.Groups[ResourceStrings.Lookup(93489)];
        string unitWord = unitGroup.Value;
        // Rest of the prefix after the unit group, which decides whether a piece-word unit is
        // rejected.
        string afterUnit = state.Text.Substring(unitGroup.Index + unitGroup.Length);
        bool isPieceWord = unitWord == ResourceStrings.Lookup(91013)
            || unitWord == ResourceStrings.Lookup(91009)
            || unitWord == ResourceStrings.Lookup(91069);
        if (isPieceWord && Regex.IsMatch(afterUnit, ResourceStrings.Lookup(91065)))
        {
            return (line, false);
        }

        Group quantityGroup = match.Groups[ResourceStrings.Lookup(91055)];
        // Group indices count characters of state.Text, while ByteOffset results are used to slice
        // bytes; Split2 is the byte end of the unit.
        state.Start = state.ByteOffset(quantityGroup.Index);
        state.End = state.ByteOffset(quantityGroup.Index + quantityGroup.Length);
        int unitStart = state.ByteOffset(unitGroup.Index);
        state.Split2 = state.ByteOffset(unitGroup.Index + unitGroup.Length);
        // ToDictionary throws on a duplicate key, so two spans formatting to the same key raise an
        // exception instead of returning false.
        state.SpanByName = line.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey);

        // With equipment present, exactly one measurement must match; with none, at least one
        // ingredient must be a modifier span.
        Measurement[] matching = line.Equipment.Where(state.IsRangeMatch).ToArray();
        if (line.Equipment.Count > 0 && matching.Length != 1)
        {
            return (line, false);
        }
        if (line.Equipment.Count == 0 && !line.Ingredients.Any(state.IsModifierSpan))
        {
            return (line, false);
        }

        if (matching.Length == 1)
        {
            var exclusion = new OwnerExclusion();
            exclusion.Owner = matching[0].Name;
            // Every measurement other than the matched one needs a unit from the count list and an
            // equivalent label, or the whole line is rejected.
            foreach (Measurement other in line.Equipment.Where(exclusion.IsNotOwner))
            {
                var filter = new EquivalenceFilter();
                filter.OwnerHolder = exclusion;
                filter.Candidate = other;
                // A null Unit or an unknown unit key gives an empty string; otherwise the unit
                // text is lowercased, pattern-replaced and trimmed before comparison.
                string unitText = filter.Candidate.Unit != null && state.SpanByName.TryGetValue(filter.Candidate.Unit, out IngredientSpan otherUnit)
                    ? Regex.Replace(otherUnit.Text.ToLowerInvariant(), ResourceStrings.Lookup(91044), ResourceStrings.Lookup(90738)).Trim()
                    : "";
                bool isCountUnit = unitText == ResourceStrings.Lookup(90722)
                    || unitText == ResourceStrings.Lookup(90721)
                    || unitText == ResourceStrings.Lookup(90640)
                    || unitText == ResourceStrings.Lookup(90631)
                    || unitText == ResourceStrings.Lookup(90682)
                    || unitText == ResourceStrings.Lookup(90670)
                    || unitText == ResourceStrings.Lookup(90652)
                    || unitText == ResourceStrings.Lookup(90649);
                if (!isCountUnit || !line.Labels.Any(filter.IsEquivalent))
                {
                    return (line, false);
                }
            }
        }

        // New ids continue after the highest existing index; for example indexes 0, 1 and 4 give
        // 5, and DefaultIfEmpty(-1) makes the first id 0 when there are no spans.
        int nextId = line.Ingredients.Select(Selectors.Instance.GetModifierIndex).DefaultIfEmpty(-1).Max() + 1;
        // A matched measurement supplies the quantity key; a new quantity span is built only when
        // none matched or its Quantity is null.
        string quantityKey = matching.FirstOrDefault()?.Quantity;
        IngredientSpan quantitySpan = null;
        if (quantityKey == null)
        {
            quantitySpan = new IngredientSpan(nextId++, SpanLabel.Quantity, Encoding.UTF8.GetString(bytes[state.Start..state.End]), state.Start, state.End, 1f, null, null, null);
            quantityKey = RecipeValidator.FormatSpanKey(quantitySpan);
        }
        // nextId was incremented after a quantity span was created, so the unit span never shares
        // its id.
        var unitSpan = new IngredientSpan(nextId, SpanLabel.Unit, Encoding.UTF8.GetString(bytes[unitStart..state.Split2]), unitStart, state.Split2, 1f, UnitKind.Count, null, null);
        state.Label = RecipeValidator.FormatSpanKey(unitSpan);

        state.Owner = matching.FirstOrDefault()?.Name;
        // A new owner name is the looked-up prefix plus a counter, raised until no equipment or
        // allergen uses it; if suffixes 1 and 2 are taken, the loop ends at 3.
        if (state.Owner == null)
        {
            int suffix = 1;
            do
            {
                state.Owner = ResourceStrings.Lookup(90658) + suffix++;
            }
            while (line.Equipment.Any(state.IsOwner) || line.Allergens.Any(state.IsOwnerMark));
        }

        state.Excluded = new HashSet<string>();
        var kept = new List<IngredientSpan>();
        foreach (IngredientSpan span in line.Ingredients)
        {
            string key = RecipeValidator.FormatSpanKey(span);
            // The quantity key span and spans lying wholly outside Start to Split2 are kept
            // unchanged.
            if (key == quantityKey || span.End <= state.Start || span.Start >= state.Split2)
            {
                kept.Add(span);
                continue;
            }

            SpanLabel label = span.Label;
            bool isModifier = label == SpanLabel.Modifier || label == SpanLabel.Preparation || label == SpanLabel.Size;
            // A modifier, preparation or size span running past the unit is clipped to start after
            // it; a span at 10 to 20 with Split2 14 and a space at byte 14 becomes 15 to 20.
            if (isModifier && span.End > state.Split2)
            {
                int trimmedStart = state.Split2;
                // The whitespace test runs per byte, with each byte cast to char.
                while (trimmedStart < span.End && char.IsWhiteSpace((char)bytes[trimmedStart]))
                {
                    trimmedStart++;
                }
                if (trimmedStart < span.End)
                {
                    IngredientSpan clipped = span with
                    {
                        Start = trimmedStart,
                        Text = Encoding.UTF8.GetString(bytes[trimmedStart..span.End])
                    };
                    kept.Add(clipped);
                    continue;
                }
            }
            // Overlapping spans that were not kept are dropped, and their keys go into Excluded,
            // which is assigned before the Relabel and IsUnrelated calls below.
            state.Excluded.Add(key);
        }

        if (quantitySpan is not null)
        {
            kept.Add(quantitySpan);
        }
        kept.Add(unitSpan);

        List<Measurement> measurements = line.Equipment.Select(state.Relabel).ToList();
        // A measurement is added only when none matched; otherwise the matched one is carried
        // through Relabel.
        if (matching.Length == 0)
        {
            measurements.Add(new Measurement(state.Owner, quantityKey, state.Label));
        }

        state.RequireTarget = line.Labels.Any(state.IsPerUnit);
        List<RichRelation> relations = line.Labels.Where(state.IsUnrelated).ToList();
        // An applies-to relation from owner to target is added only if no label is per-unit and no
        // kept relation already applies to the target.
        if (!state.RequireTarget && !relations.Any(state.IsAppliesToTarget))
        {
            relations.Add(new RichRelation(state.Owner, state.Target, RichRelationKind.AppliesTo, 1f));
        }

        // Spans are re-sorted by start, then end, so the new quantity and unit spans sit in text
        // order.
        NutritionLine result = line with
        {
            Ingredients = kept.OrderBy(Selectors.Instance.GetClauseStart).ThenBy(Selectors.Instance.GetClauseEnd).ToArray(),
            Equipment = measurements.ToArray(),
            Labels = relations.ToArray()
        };
        return (result, true);
    }

    /// <summary>
    /// Succeeds only for a default-kind line with at least one ingredient clause, exactly one
    /// measurement-unit pair and exactly one applies-to target.
    /// </summary>
    private static (NutritionLine, bool) TryParseRangeLine(NutritionLine line)
    {
        var matcher = new IngredientMatcher();
        matcher.SpanByName = line.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey);
        IngredientSpan[] clauses = line.Ingredients.Where(Selectors.Instance.IsIngredientClause).ToArray();
        (Measurement First, IngredientSpan Second)[] pairs = line.Equipment
            .Select(matcher.PairWithSpan)
            .Where(Selectors.Instance.IsUnitPairMatch)
            .ToArray();
        if (line.Kind != default || clauses.Length == 0 || pairs.Length != 1)
        {
            return (line, false);
        }

        matcher.Ingredient = pairs[0].First;
        IngredientSpan unit = pairs[0].Second;
        // Ordinal comparison makes keys that differ only in case count as different targets.
        matcher.Targets = clauses.Select(RecipeValidator.FormatSpanKey).ToHashSet(StringComparer.Ordinal);

        string[] targets = line.Labels
            .Where(matcher.IsAppliesToTarget)
            .Select(Selectors.Instance.GetRelationValue)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // Distinct folds repeated relations to one target into one, while two different targets
        // reject the line.
        if (targets.Length != 1)
        {
            return (line, false);
        }

        matcher.Target = targets[0];
        // Single throws when zero or several clauses match the target kind, rather than returning
        // false.
        matcher.Unit = clauses.Single(matcher.IsTargetKind);
        IngredientSpan[] others = clauses.Where(matcher.IsNotTargetKind).ToArray();
        byte[] bytes = Encoding.UTF8.GetBytes(line.Text);
        // Any other clauses must all follow the unit; the text between the unit and the earliest
        // of them must match the pattern, and the text after the latest must contain a closing
        // parenthesis.
        if (others.Length != 0)
        {
            if (others.Any(matcher.IsBeforeUnit))
            {
                return (line, false);
            }
            string between = Encoding.UTF8.GetString(bytes[matcher.Unit.End..others.Min(Selectors.Instance.GetStepStart)]);
            string tail = Encoding.UTF8.GetString(bytes[others.Max(Selectors.Instance.GetStepEnd)..]);
            if (!Regex.IsMatch(between, ResourceStrings.Lookup(95820), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) || !tail.Contains(')'))
            {
                return (line, false);
            }
        }

        matcher.Text = Encoding.UTF8.GetString(bytes[..unit.Start]);
        Match match = Regex.Match(matcher.Text, ResourceStrings.Lookup(95774), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // The line is also rejected when the text before the quantity group matches the second
        // pattern.
        if (!match.Success || Regex.IsMatch(matcher.Text.Substring(0, match.Groups[ResourceStrings.Lookup(95520)].Index), ResourceStrings.Lookup(95684)))
        {
            return (line, false);
        }

        Group quantityGroup = match.Groups[ResourceStrings.Lookup(95520)];
        Group unitGroup = match.Groups[ResourceStrings.Lookup(95714)];
        matcher.Start = matcher.ByteOffset(quantityGroup.Index);
        int quantityEnd = matcher.ByteOffset(quantityGroup.Index + quantityGroup.Length);
        int unitStart = matcher.ByteOffset(unitGroup.Index);
        matcher.Split3 = matcher.ByteOffset(unitGroup.Index + unitGroup.Length);

        matcher.ExcludedQuantities = line.Ingredients
            .Where(matcher.IsWithinRange)
            .Select(RecipeValidator.FormatSpanKey)
            .ToHashSet(StringComparer.Ordinal);
        matcher.ExcludedOwners = line.Equipment
            .Where(matcher.IsLinked)
            .Select(Selectors.Instance.GetStepText)
            .ToHashSet(StringComparer.Ordinal);

        // The new quantity and unit spans take nextId and nextId + 1.
        int nextId = line.Ingredients.Select(Selectors.Instance.GetStepIndex).DefaultIfEmpty(-1).Max() + 1;
        var quantitySpan = new IngredientSpan(nextId, SpanLabel.Quantity, Encoding.UTF8.GetString(bytes[matcher.Start..quantityEnd]), matcher.Start, quantityEnd, 1f, null, null, null);
        var unitSpan = new IngredientSpan(nextId + 1, SpanLabel.Unit, Encoding.UTF8.GetString(bytes[unitStart..matcher.Split3]), unitStart, matcher.Split3, 1f, UnitKind.Count, null, null);
        matcher.NewQuantity = RecipeValidator.FormatSpanKey(quantitySpan);
        matcher.Label = RecipeValidator.FormatSpanKey(unitSpan);
        // ExcludedRelations joins the excluded quantity keys and owner texts; all these sets are
        // filled before the result below runs its filters.
        matcher.ExcludedRelations = matcher.ExcludedQuantities.Concat(matcher.ExcludedOwners).ToHashSet(StringComparer.Ordinal);

        // The result keeps the non-excluded spans plus the two new ones, sorted by position, and
        // filters and rewrites the measurements and relations.
        NutritionLine result = line with
        {
            Ingredients = line.Ingredients
            .Where(matcher.IsNotExcluded)
            .Concat(new[] { quantitySpan, unitSpan })
            .OrderBy(Selectors.Instance.GetStepBegin)
            .ThenBy(Selectors.Instance.GetStepFinish)
            .ToArray(),
            Equipment = line.Equipment.Where(matcher.IsOwnerAllowed).Select(matcher.Rewrite).ToArray(),
            Labels = line.Labels.Where(matcher.IsRelationAllowed).ToArray()
        };
        return (result, true);
    }
}
