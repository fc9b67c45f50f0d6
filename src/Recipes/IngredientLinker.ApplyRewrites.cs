/*
 * Three rewrite passes over a NutritionLine each return the document and a flag that says whether
 * it was changed. The count-unit pass finds a quantity phrase between a measurement's source span
 * and its count unit, and adds it as a new ingredient span, a measurement and an AppliesTo label.
 * The container pass removes quantity-less measurements whose container unit passes either of two
 * tests, along with the allergens and labels that the index predicates exclude. The pair pass
 * joins exactly two quantities around one tail span into a Range object. Span Start and End are
 * UTF-8 byte offsets into Text, so each pass encodes Text once and slices the bytes. Results are
 * built with `with` expressions on the record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Nutrition = Paprika.Shared.Nutrition;
#nullable disable
namespace Recipes
{
  public static partial class IngredientLinker
  {
    /// <summary>
    /// Returns as soon as one measurement is rewritten, so a single call adds at most one span,
    /// measurement and label.
    /// </summary>
    private static (NutritionLine document, bool changed) ApplyCountUnitRewrite(
      NutritionLine document)
    {
      NameDeduplicator names = new NameDeduplicator();
      names.Document = document;
      // Keys every ingredient span by its formatted key; ToDictionary throws ArgumentException if
      // two spans format to the same key.
      Dictionary<string, IngredientSpan> dictionary = names.Document.Ingredients.ToDictionary<IngredientSpan, string>(RecipeValidator.FormatSpanKey);
      // Lead spans in text order; the first one at or after the unit becomes the target that the
      // new quantity applies to.
      IngredientSpan[] array1 = names.Document.Ingredients
        .Where<IngredientSpan>(Selectors.Instance.IsIngredientLead)
        .OrderBy<IngredientSpan, int>(Selectors.Instance.GetTrailStart)
        .ThenBy<IngredientSpan, int>(Selectors.Instance.GetTrailEnd)
        .ToArray<IngredientSpan>();
      names.KnownTerms = array1.Select<IngredientSpan, string>(RecipeValidator.FormatSpanKey).ToHashSet<string>((IEqualityComparer<string>) StringComparer.Ordinal);
      Dictionary<string, string[]> namesByMeasurement = names.Document.Equipment.ToDictionary<Measurement, string, string[]>(Selectors.Instance.GetTrailText, names.ResolveNames,
                                                                                                                          (IEqualityComparer<string>) StringComparer.Ordinal);
      // Collects span keys, equipment trail values and allergen texts into one ordinal set on the
      // deduplicator.
      names.UsedNames = dictionary.Keys
        .Concat<string>(names.Document.Equipment.Select<Measurement, string>(Selectors.Instance.GetTrailValue))
        .Concat<string>(names.Document.Allergens.Select<SemanticObject, string>(Selectors.Instance.GetTrailObjectText))
        .ToHashSet<string>((IEqualityComparer<string>) StringComparer.Ordinal);
      // Spans hold byte offsets, so text between spans is cut from this byte array rather than
      // from the string.
      byte[] array2 = Encoding.UTF8.GetBytes(names.Document.Text);
      foreach (Measurement measurement in names.Document.Equipment)
      {
        EntityCloner cloner = new EntityCloner();
        cloner.Recipe = measurement;
        UnitSpanFilter filter = new UnitSpanFilter();
        // Both quantity and unit must name existing spans, and the measurement must resolve to
        // exactly one name, whose span becomes the source.
        if (cloner.Recipe.Quantity != null && cloner.Recipe.Unit != null && dictionary.TryGetValue(cloner.Recipe.Quantity, out IngredientSpan _) && dictionary.TryGetValue(cloner.Recipe.Unit, out filter.unit) && namesByMeasurement[cloner.Recipe.Name].Length == 1)
        {
          IngredientSpan sourceSpan = dictionary[namesByMeasurement[cloner.Recipe.Name][0]];
          // The unit must be a count unit that starts at or after the source span's end. This also
          // keeps the first byte slice below from having its start past its end, which would
          // throw.
          if (filter.unit.Unit == Nutrition.UnitKind.Count && filter.unit.Start >= sourceSpan.End)
          {
            IngredientSpan targetSpan = array1.FirstOrDefault<IngredientSpan>(filter.IsAtOrAfterUnit);
            if (targetSpan != null)
            {
              // input is the text from the source span to the unit, and str is the text from the
              // unit to the target; each must match its pattern.
              string input = Encoding.UTF8.GetString(array2[sourceSpan.End..filter.unit.Start]);
              string str = Encoding.UTF8.GetString(array2[filter.unit.End..targetSpan.Start]);
              Match match = Regex.Match(input, ResourceStrings.Lookup(20105), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
              if (match.Success && Regex.IsMatch(str, ResourceStrings.Lookup(19791), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
              {
                string qt = match.Groups[ResourceStrings.Lookup(19839)].Value;
                // Regex indexes count UTF-16 chars, so the prefix is re-encoded to get a byte
                // offset. For example, if input were "é 3" and the group began at char 2, the
                // prefix "é " is 3 bytes and RangeStart is sourceSpan.End + 3.
                filter.RangeStart = sourceSpan.End + Encoding.UTF8.GetByteCount(input.Substring(0, match.Groups[ResourceStrings.Lookup(19839)].Index));
                filter.RangeEnd = filter.RangeStart + Encoding.UTF8.GetByteCount(qt);
                // The new span is added only when the quantity bytes overlap no existing
                // ingredient span.
                if (!names.Document.Ingredients.Any<IngredientSpan>(filter.OverlapsRange))
                {
                  // The new id is one past the highest center index, or 0 for an empty list;
                  // indexes 0, 1 and 4 give 5.
                  int num1 = names.Document.Ingredients.Count != 0 ? names.Document.Ingredients.Max<IngredientSpan>(Selectors.Instance.GetCenterIndex) + 1 : 0;
                  IngredientSpan newSpan = new IngredientSpan(num1, default(Nutrition.SpanLabel), qt, filter.RangeStart, filter.RangeEnd, 1f, default(Nutrition.UnitKind?), default(Nutrition.ModifierKind?), default(Nutrition.ModifierSubtype?));
                  string str2 = names.MakeUniqueName(ResourceStrings.Lookup(19917));
                  // Ingredients are re-sorted by start, end and slot so the new span sits in text
                  // order. Equipment is cloned through the cloner and gains a measurement whose
                  // quantity is the new span and whose unit is the original's. The label ties that
                  // measurement to the target span with weight 1.
                  NutritionLine line = names.Document with
                  {
                      Ingredients = names.Document.Ingredients
                    .Append<IngredientSpan>(newSpan)
                    .OrderBy<IngredientSpan, int>(Selectors.Instance.GetCenterStart)
                    .ThenBy<IngredientSpan, int>(Selectors.Instance.GetCenterEnd)
                    .ThenBy<IngredientSpan, int>(Selectors.Instance.GetCenterSlot)
                    .ToArray<IngredientSpan>(),
                      Equipment = names.Document.Equipment.Select<Measurement, Measurement>(cloner.CloneDetached)
                    .Append<Measurement>(new Measurement(str2, RecipeValidator.FormatSpanKey(newSpan), cloner.Recipe.Unit)).ToArray<Measurement>(),
                      Labels = names.Document.Labels.Append<RichRelation>(new RichRelation(str2, RecipeValidator.FormatSpanKey(targetSpan), Nutrition.RichRelationKind.AppliesTo, 1f)).ToArray<RichRelation>()
                  };
                  return (line, true);
                }
              }
            }
          }
        }
      }
      // No measurement qualified, so the input document comes back unchanged.
      return (names.Document, false);
    }

    /// <summary>
    /// Finds quantity-less measurements whose unit passes either container test, then filters
    /// equipment, allergens and labels against them in one new document.
    /// </summary>
    private static (NutritionLine document, bool changed) ApplyContainerRewrite(
      NutritionLine document)
    {
      QuantityIndex index = new QuantityIndex();
      index.Document = document;
      index.SpansByKey = index.Document.Ingredients.ToDictionary<IngredientSpan, string>(RecipeValidator.FormatSpanKey);
      IngredientSpan[] array1 = index.Document.Ingredients
        .Where<IngredientSpan>(Selectors.Instance.IsIngredientCenter)
        .OrderBy<IngredientSpan, int>(Selectors.Instance.GetHeadStart)
        .ThenBy<IngredientSpan, int>(Selectors.Instance.GetHeadEnd)
        .ToArray<IngredientSpan>();
      // With no center span there is nothing to test units against.
      if (array1.Length == 0)
        return (index.Document, false);
      index.Entities = index.Document.Equipment.Where<Measurement>(index.HasQuantityKey).ToArray<Measurement>();
      index.TermsByEntity = index.Document.Equipment.ToDictionary<Measurement, string, HashSet<string>>(Selectors.Instance.GetHeadText, index.GetLinkedNames,
                                                                                                      (IEqualityComparer<string>) StringComparer.Ordinal);
      index.TextBytes = Encoding.UTF8.GetBytes(index.Document.Text);
      // Names added to AllowedTerms are the measurements removed at the end.
      index.AllowedTerms = new HashSet<string>((IEqualityComparer<string>) StringComparer.Ordinal);
      foreach (Measurement measurement in index.Document.Equipment)
      {
        PatternMatcher matcher = new PatternMatcher();
        matcher.state = index;
        // Only measurements without a quantity whose unit resolves to a span are tested.
        if (measurement.Quantity == null && measurement.Unit != null && matcher.state.SpansByKey.TryGetValue(measurement.Unit, out matcher.unit))
        {
          IngredientSpan[] array2 = matcher.state.Entities.Select<Measurement, IngredientSpan>(matcher.state.GetQuantitySpan).Where<IngredientSpan>(matcher.IsAtOrAfterUnit).ToArray<IngredientSpan>();
          bool flag1;
          // The first test needs all of the following: at least two center spans and two quantity
          // entities, a container unit preceded only by spaces from the start of the text, a
          // quantity span at or after it, a pattern match on the text from the unit to the
          // earliest such span, and a linked term. The && order keeps Min from running on an empty
          // array, where it would throw.
          if (array1.Length >= 2 && matcher.state.Entities.Length >= 2 && matcher.unit.Unit == Nutrition.UnitKind.Container
              && matcher.state.TextBytes[..matcher.unit.Start].All<byte>(Selectors.Instance.IsSpaceChar) && array2.Length != 0
              && Regex.IsMatch(Encoding.UTF8.GetString(matcher.state.TextBytes[matcher.unit.End..array2.Min<IngredientSpan>(Selectors.Instance.GetTailStart)]), ResourceStrings.Lookup(19536), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            flag1 = matcher.state.TermsByEntity[measurement.Name].Count > 0;
          else
            flag1 = false;
          // flag2 is computed even when flag1 holds, since | does not short-circuit.
          bool flag2 = array1.Any<IngredientSpan>(matcher.MatchesUnitPattern);
          if (flag1 | flag2)
            matcher.state.AllowedTerms.Add(measurement.Name);
        }
      }
      // Nothing qualified, so no filtering is done.
      if (index.AllowedTerms.Count == 0)
        return (index.Document, false);
      // Allergens that pass AllTermsAllowed are excluded as well; ExcludedIds merges their tail
      // texts with the removed measurement names for the filters below.
      index.ExcludedKinds = index.Document.Allergens.Where<SemanticObject>(index.AllTermsAllowed).Select<SemanticObject, string>(Selectors.Instance.GetTailText).ToHashSet<string>((IEqualityComparer<string>) StringComparer.Ordinal);
      index.ExcludedIds = index.AllowedTerms.Concat<string>(index.ExcludedKinds).ToHashSet<string>((IEqualityComparer<string>) StringComparer.Ordinal);
      NutritionLine line = index.Document with
      {
          Equipment = index.Document.Equipment.Where<Measurement>(index.IsNotAllowedEntity).ToArray<Measurement>(),
          Allergens = index.Document.Allergens.Where<SemanticObject>(index.IsNotExcludedObject).ToArray<SemanticObject>(),
          Labels = index.Document.Labels.Where<RichRelation>(index.IsUnlinkedRelation).ToArray<RichRelation>()
      };
      return (line, true);
    }

    /// <summary>
    /// Turns two quantities that bracket a single tail span into one Range object, plus an
    /// AppliesTo label from it to the span.
    /// </summary>
    private static (NutritionLine document, bool changed) ApplyPairRewrite(
      NutritionLine document)
    {
      PairMatcher matcher = new PairMatcher();
      IngredientSpan[] array1 = document.Ingredients.Where<IngredientSpan>(Selectors.Instance.IsIngredientTail).ToArray<IngredientSpan>();
      matcher.SpansByKey = document.Ingredients.ToDictionary<IngredientSpan, string>(RecipeValidator.FormatSpanKey);
      Measurement[] array2 = document.Equipment.Where<Measurement>(matcher.HasUnlinkedQuantity).OrderBy<Measurement, int>(matcher.GetQuantityValue).ToArray<Measurement>();
      // Requires exactly one tail span and exactly two equipment entries, both with unlinked
      // quantities; three equipment entries fail even if only two qualify.
      if (array1.Length != 1 || array2.Length != 2 || document.Equipment.Count != 2)
        return (document, false);
      matcher.Span = array1[0];
      matcher.FirstEntity = array2[0];
      matcher.SecondEntity = array2[1];
      SemanticObject[] alternatives = document.Allergens.Where<SemanticObject>(matcher.IsPairAlternative).ToArray<SemanticObject>();
      // With two or more candidate alternatives there is no single Range to reuse, so nothing
      // changes.
      if (alternatives.Length > 1)
        return (document, false);
      IngredientSpan firstSpan = matcher.SpansByKey[matcher.FirstEntity.Quantity];
      IngredientSpan secondSpan = matcher.SpansByKey[matcher.SecondEntity.Quantity];
      // Enforces the text order first quantity, tail span, second quantity, and touching spans are
      // allowed. This also keeps both byte slices below from being reversed.
      if (firstSpan.End > matcher.Span.Start || matcher.Span.End > secondSpan.Start)
        return (document, false);
      byte[] utF8Bytes = Encoding.UTF8.GetBytes(document.Text);
      string str1 = Encoding.UTF8.GetString(utF8Bytes[firstSpan.End..matcher.Span.Start]);
      string str2 = Encoding.UTF8.GetString(utF8Bytes[matcher.Span.End..secondSpan.Start]);
      // Only whitespace or nothing may separate the first quantity from the span, and the gap
      // after the span must match the pattern.
      if (!string.IsNullOrWhiteSpace(str1) || !Regex.IsMatch(str2, ResourceStrings.Lookup(19705), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        return (document, false);
      QuantityValue firstValue = AmountParser.ParseIngredientQuantity(firstSpan.Text);
      QuantityValue secondValue = AmountParser.ParseIngredientQuantity(secondSpan.Text);
      // Both quantities must parse to the default kind with an amount and must not descend: 2 then
      // 4 passes, 4 then 2 fails.
      if (firstValue.Kind != default || !firstValue.Amount.HasValue || secondValue.Kind != default || !secondValue.Amount.HasValue || firstValue.Amount > secondValue.Amount)
        return (document, false);
      HashSet<string> linkedSources = document.Labels.Where<RichRelation>(matcher.IsLinkToPairSpan).Select<RichRelation, string>(Selectors.Instance.GetRelationSource).ToHashSet<string>((IEqualityComparer<string>) StringComparer.Ordinal);
      // Existing links into the span must come from exactly these two measurements, and any
      // existing pair relation blocks the rewrite; && binds tighter than ||.
      if (linkedSources.Count > 0 && !linkedSources.SetEquals([matcher.FirstEntity.Name, matcher.SecondEntity.Name]) || document.Labels.Any<RichRelation>(matcher.IsPairRelation))
        return (document, false);
      IReadOnlyList<SemanticObject> allergens;
      if (alternatives.Length == 1)
      {
        // The lone alternative's value is reused as the key, and allergens are converted through
        // ToRange.
        matcher.KeyId = alternatives[0].Value;
        allergens = document.Allergens.Select<SemanticObject, SemanticObject>(matcher.ToRange).ToArray<SemanticObject>();
      }
      else
      {
        HashSet<string> usedKeys = matcher.SpansByKey.Keys.Concat<string>(document.Equipment.Select<Measurement, string>(Selectors.Instance.GetSourceText)).ToHashSet<string>((IEqualityComparer<string>) StringComparer.Ordinal);
        // The new key must not clash with span keys or equipment source texts. The base key is
        // tried first, then the other prefix with 2, 3 and so on until one is free.
        matcher.KeyId = ResourceStrings.Lookup(18702);
        int suffix = 2;
        while (usedKeys.Contains(matcher.KeyId))
        {
          matcher.KeyId = $"{ResourceStrings.Lookup(18734)}{suffix}";
          suffix++;
        }
        allergens = document.Allergens.Append<SemanticObject>(new SemanticObject(matcher.KeyId, Nutrition.SemanticObjectKind.Range, [matcher.FirstEntity.Name, matcher.SecondEntity.Name])).ToArray<SemanticObject>();
      }
      matcher.LinkKey = RecipeValidator.FormatSpanKey(matcher.Span);
      // Pair links are dropped, and the AppliesTo label is added only if no label from the key
      // remains, so the key links to the span once.
      List<RichRelation> labels = document.Labels.Where<RichRelation>(matcher.IsNotPairLink).ToList<RichRelation>();
      if (!labels.Any<RichRelation>(matcher.IsLinkFromKey))
        labels.Add(new RichRelation(matcher.KeyId, matcher.LinkKey, Nutrition.RichRelationKind.AppliesTo, 1f));
      NutritionLine line = document with
      {
          Allergens = allergens,
          Labels = labels
      };
      return (line, true);
    }
  }
}
