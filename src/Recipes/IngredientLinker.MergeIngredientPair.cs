/*
 * Decides whether a line's only two ingredient tokens are joined by connecting text, and if so
 * rewires the line's relations around that pair. The line is returned unchanged with false when
 * any guard fails: a non-default Kind, a token count other than two, an excluded token text, a gap
 * that fails the pattern test, or no connected candidate or adjacent span. On success, lookup
 * tables are set on a SpanMatcher2 before its methods are passed as query delegates. Relations are
 * then filtered, deduplicated and retargeted onto the two spans, and an Alternative group naming
 * both is added if none exists. A copy with new Allergens and Labels is returned with true only
 * when something actually changed.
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
   private static (NutritionLine doc, bool x) TryMergeIngredientPair(NutritionLine line)
   {
      SpanMatcher2 matcher = new SpanMatcher2();
      // Only lines whose Kind equals the default value are processed.
      if (line.Kind != default) return new(line, false);

      // Sorting by begin and then finish makes array[0] the earlier span and array[1] the later
      // one, which the gap slicing below depends on.
      IngredientSpan[] array = (from b in line.Ingredients
                                where Selectors.Instance.IsIngredientToken2(b)
                                orderby Selectors.Instance.TokenBegin(b), Selectors.Instance.TokenFinish(b)
                                select b).ToArray();
      // Zero, one, or three or more tokens all leave the line unchanged.
      if (array.Length != 2) return new(line, false);

      matcher.RangeStart = array[0];
      matcher.RangeEnd = array[1];
      // Remembered for the check at the x branch: when both tokens read the same, their modifier
      // sets must differ.
      bool x = JoinTokens(matcher.RangeStart.Text) == JoinTokens(matcher.RangeEnd.Text);
      // Ordinal comparison, so membership is case-sensitive; a match on either token's joined text
      // aborts.
      HashSet<string> ordinal = new HashSet<string>(new string[8]
                                                    {
                                                       ResourceStrings.Lookup(136115),
                                                       ResourceStrings.Lookup(135773),
                                                       ResourceStrings.Lookup(135767),
                                                       ResourceStrings.Lookup(135763),
                                                       ResourceStrings.Lookup(135757),
                                                       ResourceStrings.Lookup(135748),
                                                       ResourceStrings.Lookup(135807),
                                                       ResourceStrings.Lookup(135798)
                                                    }, StringComparer.Ordinal);
      if (ordinal.Contains(JoinTokens(matcher.RangeStart.Text)) || ordinal.Contains(JoinTokens(matcher.RangeEnd.Text))) return new(line, false);

      // Span Start and End are used as indexes into these UTF-8 bytes, not into the string's
      // chars, so the gap below is taken between the two tokens in byte terms.
      matcher.TextBytes = Encoding.UTF8.GetBytes(line.Text);
      byte[] array2 = (from b in matcher.TextBytes[matcher.RangeStart.End..matcher.RangeEnd.Start]
                       select b).ToArray();
      // Every ingredient span inside the range is overwritten with spaces so only connecting text
      // remains; for example, with RangeStart.End 10 and a span 14..18, bytes 4 to 7 of the gap
      // are filled.
      foreach (IngredientSpan span in line.Ingredients.Where(matcher.IsWithinRange))
         Array.Fill(array2, (byte)32, span.Start - matcher.RangeStart.End, span.End - span.Start);

      // Case-insensitive, culture-invariant rewrite of the gap before the pattern test.
      string input = Regex.Replace(Encoding.UTF8.GetString(array2), ResourceStrings.Lookup(135791), ResourceStrings.Lookup(135688), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

      // The rewritten gap must match this pattern or the pair is not merged.
      if (!Regex.IsMatch(input, ResourceStrings.Lookup(135686), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
         return new(line, false);

      // ToDictionary throws ArgumentException if two entries produce the same key, so keys must be
      // unique per line.
      matcher.SpansById = line.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey, StringComparer.Ordinal);
      matcher.IngredientsByName = line.Equipment.ToDictionary(Selectors.Instance.LineSingular, StringComparer.Ordinal);
      matcher.SemanticsByName = line.Allergens.ToDictionary(Selectors.Instance.GroupSingular, StringComparer.Ordinal);
      matcher.TargetNames = array.Select(RecipeValidator.FormatSpanKey).ToHashSet(StringComparer.Ordinal);

      (string, (int, int)?)[] source = line.Labels.Where(matcher.IsRelatedToTarget)
                                                  .Select(Selectors.Instance.SingularSource)
                                                  .Distinct(StringComparer.Ordinal)
                                                  .Select(matcher.PairWithRange)
                                                  .Where(Selectors.Instance.HasRange)
                                                  .ToArray();
      (string, (int, int)?)[] array4 = source.Where(matcher.StartsWithinRange).ToArray();
      // Candidates must be set before HasConnectedCandidate and FindOrToken run.
      matcher.Candidates = source.Where(matcher.IsInsideRange).ToArray();
      // At least one source starting within the range needs a connected candidate.
      if (!array4.Any(matcher.HasConnectedCandidate)) return new(line, false);
      matcher.AdjacentSpan = matcher.FindOrToken();

      // No adjacent span found means no merge.
      if (!matcher.AdjacentSpan.HasValue) return new(line, false);

      // Sources starting within the range are later attached to FirstWord.
      HashSet<string> ordinal2 = array4.Select(Selectors.Instance.RangeOwnerName).ToHashSet(StringComparer.Ordinal);

      // Sources inside the range are later attached to SecondWord.
      HashSet<string> ordinal3 = matcher.Candidates.Select(Selectors.Instance.RangeOwnerLabel).ToHashSet(StringComparer.Ordinal);

      matcher.FirstWord = RecipeValidator.FormatSpanKey(matcher.RangeStart);
      matcher.SecondWord = RecipeValidator.FormatSpanKey(matcher.RangeEnd);
      // Maps each token key to the keys of modifier ingredients found before or after the range.
      Dictionary<string, HashSet<string>> dictionary = new Dictionary<string, HashSet<string>>
      {
         [matcher.FirstWord] = line.Ingredients.Where(matcher.IsModifierBeforeRange).Select(RecipeValidator.FormatSpanKey).ToHashSet(StringComparer.Ordinal),
         [matcher.SecondWord] = line.Ingredients.Where(matcher.IsModifierAfterRange).Select(RecipeValidator.FormatSpanKey).ToHashSet(StringComparer.Ordinal)
      };

      if (x)
      {
         Dictionary<string, HashSet<string>> dictionary2 = dictionary.ToDictionary(Selectors.Instance.SetKey, matcher.ToLowerNameSet, StringComparer.Ordinal);
         // With identical token text, both lowered modifier sets must be non-empty and unequal;
         // for example, both being {"a"} aborts.
         if (dictionary2.Values.Any(Selectors.Instance.IsEmptySet) || dictionary2[matcher.FirstWord].SetEquals(dictionary2[matcher.SecondWord])) return new(line, false);
      }

      // Existing Alternative groups involving the pair; when empty, a new group is created near
      // the end.
      HashSet<string> hashSet = line.Allergens.Where(matcher.IsAlternativeOf).Select(Selectors.Instance.GroupSetName).ToHashSet(StringComparer.Ordinal);

      List<RichRelation> list = new List<RichRelation>();
      HashSet<(string, string, RichRelationKind)> hashSet2 = new HashSet<(string, string, RichRelationKind)>();
      bool flag2 = false;
      foreach (RichRelation relation in line.Labels)
      {
         // A source in both sets maps to FirstWord because that set is checked first.
         string text = (ordinal2.Contains(relation.Source) ? matcher.FirstWord : ordinal3.Contains(relation.Source) ? matcher.SecondWord : null);
         // AppliesTo relations from a mapped source that point at either token or an existing
         // group, other than the source's own word, are dropped and count as a change.
         if (text != null && relation.Kind == RichRelationKind.AppliesTo && (matcher.TargetNames.Contains(relation.Target) || hashSet.Contains(relation.Target)) && relation.Target != text)
         {
            flag2 = true;
            continue;
         }
         // Keeps only the first relation for each (Source, Target, Kind).
         if (hashSet2.Add((relation.Source, relation.Target, relation.Kind))) list.Add(relation);
      }

      (string, HashSet<string>)[] array5 = new (string, HashSet<string>)[2]
                                           {
                                              (matcher.FirstWord, ordinal2),
                                              (matcher.SecondWord, ordinal3)
                                           };

      foreach ((string, HashSet<string>) val in array5)
      {
         string item = val.Item1;
         // Ordering by range start, range end and then identity keeps the added relations in a
         // fixed order.
         foreach (string item2 in val.Item2.OrderBy(matcher.GetRangeStart)
                                           .ThenBy(matcher.GetRangeEnd)
                                           .ThenBy(Selectors.Instance.SetIdentity, StringComparer.Ordinal))
         {
            (string, string, RichRelationKind) item3 = (item2, item, RichRelationKind.AppliesTo);

            // Only relations not already present are added and counted as a change.
            if (hashSet2.Add(item3))
            {
               list.Add(new RichRelation(item2, item, RichRelationKind.AppliesTo, 1f));
               flag2 = true;
            }
         }
      }
      // Flattens the modifier sets into a single lookup; duplicate keys make ToDictionary throw.
      Dictionary<string, string> dictionary3 = dictionary.SelectMany(Selectors.Instance.ExpandPairs)
                                                         .ToDictionary(Selectors.Instance.PairOwner, Selectors.Instance.PairMember, StringComparer.Ordinal);
      HashSet<(string, RichRelationKind)> hashSet3 = new HashSet<(string, RichRelationKind)>();
      List<RichRelation> list2 = new List<RichRelation>();
      foreach (RichRelation relation in list)
      {
         string value;
         bool num = dictionary3.TryGetValue(relation.Source, out value);
         if (num)
         {
            // Only SecondsFor and PartThatProduced relations from a looked-up source are
            // retargeted; every other relation passes through.
            switch (relation.Kind)
            {
               default:
                  num = false;
                  break;
               case RichRelationKind.SecondsFor:
               case RichRelationKind.PartThatProduced:
                  num = true;
                  break;
            }
         }
         if (num)
         {
            if (matcher.TargetNames.Contains(relation.Target) || hashSet.Contains(relation.Target))
            {
               // Recorded so that a relation to the looked-up target is ensured below.
               hashSet3.Add((relation.Source, relation.Kind));
               if (relation.Target != value)
               {
                  // Removing the dropped triple keeps the seen set in step with the kept list.
                  hashSet2.Remove((relation.Source, relation.Target, relation.Kind));
                  flag2 = true;
                  continue;
               }
            }
         }
         list2.Add(relation);
      }

      list = list2;

      foreach ((string, RichRelationKind) item4 in hashSet3)
      {
         string item5 = item4.Item1;
         RichRelationKind item6 = item4.Item2;
         string text2 = dictionary3[item5];
         (string, string, RichRelationKind) item7 = (item5, text2, item6);
         
         // Adds the retargeted relation unless an identical one was kept.
         if (hashSet2.Add(item7))
         {
            list.Add(new RichRelation(item5, text2, item6, 1f));
            flag2 = true;
         }
      }

      List<SemanticObject> list3 = line.Allergens.ToList();
      if (hashSet.Count == 0)
      {
         HashSet<string> hashSet4 = line.Ingredients.Select(RecipeValidator.FormatSpanKey)
                                        .Concat(line.Equipment.Select(Selectors.Instance.LineSetName))
                                        .Concat(line.Allergens.Select(Selectors.Instance.GroupSetLabel))
                                        .ToHashSet(StringComparer.Ordinal);

         string text3 = ResourceStrings.Lookup(135903);

         // Counter starts at 1, so the first suffixed try is the prefix plus 2, then 3, and so on,
         // until the name clashes with no ingredient key, equipment name or allergen name.
         for (int num = 1; hashSet4.Contains(text3); text3 = $"{ResourceStrings.Lookup(135879)}{++num}") {}

         list3.Add(new SemanticObject(text3, SemanticObjectKind.Alternative, [matcher.FirstWord, matcher.SecondWord]));
         flag2 = true;
      }

      // Nothing dropped or added, so the original line is returned.
      if (!flag2) return new(line, false);

      // The with expression copies the line, leaving every other property as it was.
      NutritionLine result = line with
      {
          Allergens = list3,
          Labels = list
      };
      return new(result, true);
   }
}
