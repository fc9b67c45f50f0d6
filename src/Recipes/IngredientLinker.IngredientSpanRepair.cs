/*
 * Reclassifies ingredient spans in a parsed recipe line and keeps its groups and relations
 * consistent with the change. RepairIngredientSpans runs three passes over the ingredient spans in
 * text order. The first moves a group's membership from a descriptor span to the ingredient after
 * it. The second and third turn descriptor spans into food-qualifier modifiers of a nearby
 * ingredient, then rewrite relations through a replacement map. AddComponentRelations separately
 * adds component-of relations for conjoined groups of component words. Both methods measure span
 * offsets against the UTF-8 bytes of Text, and both return the input with false when Kind is not
 * default or nothing applies.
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
    /// Returns the graph with converted spans, edited groups and rewritten relations plus true, or
    /// the untouched input plus false. Shared state lives on the collector because its helper
    /// methods are passed as delegates to LINQ calls.
    /// </summary>
    private static (NutritionLine Graph, bool Changed) RepairIngredientSpans(NutritionLine document)
    {
        var collector = new TargetCollector();
        collector.Graph = document;
        if (collector.Graph.Kind != default)
        {
            return (collector.Graph, false);
        }

        // Every pass compares neighbours in this order: by start, then end, then marker, so ties
        // on start are still deterministic.
        var orderedSpans = collector.Graph.Ingredients
            .Where(Selectors.Instance.IsIngredientSetMember)
            .OrderBy(Selectors.Instance.SetStart)
            .ThenBy(Selectors.Instance.SetEnd)
            .ThenBy(Selectors.Instance.SetMarker)
            .ToArray();
        // With fewer than two spans there is no adjacent pair or run to examine.
        if (orderedSpans.Length < 2)
        {
            return (collector.Graph, false);
        }

        // Span Start and End index these bytes, so they are byte offsets; any multibyte character
        // makes them differ from string indexes.
        collector.TextBytes = Encoding.UTF8.GetBytes(collector.Graph.Text);
        collector.DescriptorWords = new HashSet<string>(
            new[]
            {
                ResourceStrings.Lookup(142772), ResourceStrings.Lookup(142753), ResourceStrings.Lookup(142429),
                ResourceStrings.Lookup(142423), ResourceStrings.Lookup(142414), ResourceStrings.Lookup(142410),
                ResourceStrings.Lookup(142405), ResourceStrings.Lookup(142460),
            },
            StringComparer.Ordinal);
        // Holds the descriptor words plus four more; used only in the third pass, where it rejects
        // a pair whose right span starts with one of them.
        var qualifiers = new HashSet<string>(collector.DescriptorWords, StringComparer.Ordinal)
        {
            ResourceStrings.Lookup(142453), ResourceStrings.Lookup(142444), ResourceStrings.Lookup(142437), ResourceStrings.Lookup(142363),
        };
        // Keys of spans that already belong to an allergen group; the first pass updates this set
        // as membership moves from one span to another.
        collector.ExcludedKeys = collector.Graph.Allergens
            .SelectMany(Selectors.Instance.GroupSetMembers)
            .ToHashSet(StringComparer.Ordinal);
        // A mutable copy of the groups; edited entries are written back by index and become the
        // result's Allergens.
        var semantics = collector.Graph.Allergens.ToList();
        // Keys of descriptor spans whose group membership was moved; in the third pass such a span
        // is converted without needing any other signal.
        var changed = new HashSet<string>(StringComparer.Ordinal);
        collector.SpansByIndex = new Dictionary<int, IngredientSpan>();
        // Maps the key of each converted span to the key of the ingredient it now modifies; the
        // relation rebuild is driven by this map.
        var replacements = new Dictionary<string, string>(StringComparer.Ordinal);
        var spansByKey = collector.Graph.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey, StringComparer.Ordinal);

        // First pass: a descriptor followed by a non-descriptor hands its place in exactly one
        // group to the right span.
        for (var index = 0; index + 1 < orderedSpans.Length; index++)
        {
            var replacer = new WordReplacer();
            var left = orderedSpans[index];
            var right = orderedSpans[index + 1];
            replacer.OldWord = RecipeValidator.FormatSpanKey(left);
            replacer.NewWord = RecipeValidator.FormatSpanKey(right);
            var candidates = semantics
                .Select(Selectors.Instance.PairGroupIndex)
                .Where(replacer.HasWord)
                .ToArray();
            // Skips the pair unless all of these hold: the left text is a descriptor word and the
            // right is not, exactly one group matches, the right key is in no group yet, and the
            // text between them matches the looked-up pattern.
            if (!collector.DescriptorWords.Contains(TrimSeparators(Encoding.UTF8.GetString(collector.TextBytes[left.Start..left.End]))) ||
                collector.DescriptorWords.Contains(TrimSeparators(Encoding.UTF8.GetString(collector.TextBytes[right.Start..right.End]))) ||
                candidates.Length != 1 ||
                collector.ExcludedKeys.Contains(replacer.NewWord) ||
                !Regex.IsMatch(Encoding.UTF8.GetString(collector.TextBytes[left.End..right.Start]), ResourceStrings.Lookup(142351)))
            {
                continue;
            }

            var (semantic, semanticIndex) = candidates[0];
            if (semantic.Kind is not (SemanticObjectKind.Conjunction or SemanticObjectKind.Alternative))
            {
                continue;
            }

            var position = semantic.Tags.ToList().IndexOf(replacer.OldWord);
            // At the head of a group, a move is allowed only in an alternative with a second
            // member and a comma between the right span and that member. Elsewhere, a comma must
            // separate the previous member from the left span.
            if (position == 0)
            {
                if (semantic.Kind != SemanticObjectKind.Alternative ||
                    semantic.Tags.Count < 2 ||
                    !spansByKey.TryGetValue(semantic.Tags[1], out var following) ||
                    !Encoding.UTF8.GetString(SliceBytes(collector.TextBytes, right.End, following.Start)).Contains(','))
                {
                    continue;
                }
            }
            else if (!spansByKey.TryGetValue(semantic.Tags[position - 1], out var preceding) ||
                     !Encoding.UTF8.GetString(SliceBytes(collector.TextBytes, preceding.End, left.Start)).Contains(','))
            {
                continue;
            }

            // If the right key is already a tag, replacing gives a duplicate: tags [a, b] with a→b
            // become [b, b], two items but one distinct, so the group is left alone.
            var tags = semantic.Tags.Select(replacer.ReplaceWord).ToArray();
            if (tags.Distinct(StringComparer.Ordinal).Count() == tags.Length)
            {
                var updated = semantic with { Tags = tags };
                semantics[semanticIndex] = updated;
                // Keeps the membership set current so that later pairs and passes see the right
                // span as the grouped one.
                collector.ExcludedKeys.Remove(replacer.OldWord);
                collector.ExcludedKeys.Add(replacer.NewWord);
                changed.Add(replacer.OldWord);
            }
        }

        collector.AllowedSources = collector.Graph.Equipment
            .Select(Selectors.Instance.LineSetLabel)
            .ToHashSet(StringComparer.Ordinal);
        // Collects a name set per ordered span key for the SetEquals test in the second pass;
        // duplicate keys would make ToDictionary throw.
        var targetsByKey = orderedSpans.ToDictionary(
            RecipeValidator.FormatSpanKey,
            collector.CollectTargetNames,
            StringComparer.Ordinal);

        // Second pass: finds an ingredient preceded by at least two consecutive descriptor spans
        // with parentheses between them, and turns that run into qualifiers of the ingredient. It
        // stops after the first run it converts.
        for (var index = 2; index < orderedSpans.Length; index++)
        {
            var bounds = new SpanBounds();
            bounds.End = orderedSpans[index];
            var endKey = RecipeValidator.FormatSpanKey(bounds.End);
            var endText = TrimSeparators(Encoding.UTF8.GetString(collector.TextBytes[bounds.End.Start..bounds.End.End]));
            if (collector.DescriptorWords.Contains(endText) || collector.ExcludedKeys.Contains(endKey))
            {
                continue;
            }

            var run = new List<IngredientSpan>();
            // Walks backwards and stops at the first non-descriptor, so the run is the unbroken
            // block of descriptors just before the end span.
            for (var previous = index - 1; previous >= 0; previous--)
            {
                var previousSpan = orderedSpans[previous];
                if (!collector.DescriptorWords.Contains(TrimSeparators(Encoding.UTF8.GetString(collector.TextBytes[previousSpan.Start..previousSpan.End]))))
                {
                    break;
                }

                run.Add(previousSpan);
            }

            // Reversed so that run[0] is the earliest span, which marks where the gap begins.
            run.Reverse();
            if (run.Count < 2 || run.Any(collector.IsExcludedSpan))
            {
                continue;
            }

            bounds.Start = run[0];
            var gap = Encoding.UTF8.GetString(collector.TextBytes[bounds.Start.End..bounds.End.Start]);
            if (!gap.Contains('(') || !gap.Contains(')'))
            {
                continue;
            }

            bounds.ExcludedKeys = run.Select(RecipeValidator.FormatSpanKey).ToHashSet(StringComparer.Ordinal);
            var covered = collector.Graph.Ingredients
                .Where(bounds.IsWithinSpan)
                .Where(collector.IsCoveredByWords)
                .ToArray();
            if (covered.Length == 0)
            {
                continue;
            }

            // Slicing an array by range copies it, so blanking here leaves TextBytes intact.
            // Offsets are shifted to the copy: if the gap starts at byte 10 and a span covers
            // 14..18, bytes 4..7 are filled.
            var gapBytes = collector.TextBytes[bounds.Start.End..bounds.End.Start];
            foreach (var blank in run.Skip(1).Concat(covered))
            {
                Array.Fill(gapBytes, (byte)' ', blank.Start - bounds.Start.End, blank.End - blank.Start);
            }

            // After the later run spans and covered spans are blanked, only separators matching
            // the looked-up pattern may remain.
            if (!Regex.IsMatch(Encoding.UTF8.GetString(gapBytes), ResourceStrings.Lookup(142345), RegexOptions.CultureInvariant))
            {
                continue;
            }

            var startKey = RecipeValidator.FormatSpanKey(bounds.Start);
            // The first run span and the end span must have the same non-empty name set.
            if (targetsByKey[startKey].Count == 0 || !targetsByKey[startKey].SetEquals(targetsByKey[endKey]))
            {
                continue;
            }

            var prefixBytes = collector.TextBytes[..bounds.Start.Start];
            foreach (var early in collector.Graph.Ingredients.Where(bounds.IsEarlyLabel))
            {
                Array.Fill(prefixBytes, (byte)' ', early.Start, early.End - early.Start);
            }

            // Everything before the run, apart from blanked early labels, must be whitespace or
            // bullet marks, so the run must open the line.
            if (Encoding.UTF8.GetString(prefixBytes).Trim(' ', '\t', '\r', '\n', '▢', '▪', '•', '-').Length > 0)
            {
                continue;
            }

            foreach (var span in run)
            {
                var start = span.Start;
                var end = span.End;
                // Trims characters in the looked-up set from both ends; casting each byte to char
                // matches single-byte characters only.
                while (start < end && ResourceStrings.Lookup(142389).Contains((char)collector.TextBytes[start]))
                {
                    start++;
                }

                while (end > start && ResourceStrings.Lookup(142389).Contains((char)collector.TextBytes[end - 1]))
                {
                    end--;
                }

                // The copy keeps the span's Id, so GetSpanById can later swap it in for the
                // original.
                var qualifier = span with
                {
                    Text = Encoding.UTF8.GetString(collector.TextBytes[start..end]),
                    Start = start,
                    End = end,
                    Label = SpanLabel.Modifier,
                    Modifier = ModifierKind.FoodQualifier,
                    ModifierSubtype = null
                };
                collector.SpansByIndex[span.Id] = qualifier;
                // Keyed by the untrimmed original key, because existing relations refer to that
                // key.
                replacements[RecipeValidator.FormatSpanKey(span)] = endKey;
            }

            break;
        }

        // Third pass: a descriptor directly followed by an ingredient becomes its qualifier when
        // extra evidence supports the link.
        for (var index = 0; index + 1 < orderedSpans.Length; index++)
        {
            var filter = new ItemSizeFilter();
            filter.FirstSpan = orderedSpans[index];
            filter.LastSpan = orderedSpans[index + 1];
            var firstText = TrimSeparators(Encoding.UTF8.GetString(collector.TextBytes[filter.FirstSpan.Start..filter.FirstSpan.End]));
            var lastText = TrimSeparators(Encoding.UTF8.GetString(collector.TextBytes[filter.LastSpan.Start..filter.LastSpan.End]));
            filter.TargetName = RecipeValidator.FormatSpanKey(filter.FirstSpan);
            var afterDescriptor = index > 0 &&
                collector.DescriptorWords.Contains(TrimSeparators(Encoding.UTF8.GetString(collector.TextBytes[orderedSpans[index - 1].Start..orderedSpans[index - 1].End])));
            // Skips spans already converted, descriptor chains, grouped left spans, and pairs more
            // than 40 bytes apart; a first span ending at 12 and a last span starting at 60 is 48
            // apart and is skipped.
            if (collector.SpansByIndex.ContainsKey(filter.FirstSpan.Id) ||
                collector.SpansByIndex.ContainsKey(filter.LastSpan.Id) ||
                !collector.DescriptorWords.Contains(firstText) ||
                collector.DescriptorWords.Contains(lastText) ||
                afterDescriptor ||
                collector.ExcludedKeys.Contains(filter.TargetName) ||
                filter.LastSpan.Start - filter.FirstSpan.End > 40)
            {
                continue;
            }

            // If the right text is empty, FirstOrDefault returns null and the qualifier check is
            // bypassed.
            var firstWord = lastText.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (firstWord != null && qualifiers.Contains(firstWord))
            {
                continue;
            }

            var inner = collector.Graph.Ingredients.Where(filter.IsWithinOuter).ToArray();
            // A copy of the gap with inner spans blanked, so that only the separators are tested
            // against the pattern.
            var gapBytes = collector.TextBytes[filter.FirstSpan.End..filter.LastSpan.Start];
            foreach (var span in inner)
            {
                Array.Fill(gapBytes, (byte)' ', span.Start - filter.FirstSpan.End, span.End - span.Start);
            }

            var gap = Encoding.UTF8.GetString(gapBytes);
            if (!Regex.IsMatch(gap, ResourceStrings.Lookup(142382), RegexOptions.CultureInvariant))
            {
                continue;
            }

            var prefix = Encoding.UTF8.GetString(collector.TextBytes[..filter.FirstSpan.Start]);
            var sized = inner.Any(Selectors.Instance.IsItemSizeModifier) ||
                collector.Graph.Ingredients.Any(filter.IsNearItemSize);
            var atLineStart = prefix.Trim(' ', '\t', '\r', '\n', '▢', '▪', '•', '-').Length == 0;
            var insideOpenParenthesis = prefix.TrimEnd().EndsWith('(') &&
                !collector.Graph.Labels.Any(filter.RelatesToName);
            // Any single signal is enough: a moved group member, a comma in the gap, a
            // line-opening position, an unmatched open parenthesis, or an item-size modifier
            // nearby.
            if (changed.Contains(filter.TargetName) || gap.Contains(',') || atLineStart || insideOpenParenthesis || sized)
            {
                var qualifier = filter.FirstSpan with
                {
                    Label = SpanLabel.Modifier,
                    Modifier = ModifierKind.FoodQualifier,
                    ModifierSubtype = null
                };
                collector.SpansByIndex[filter.FirstSpan.Id] = qualifier;
                replacements[filter.TargetName] = RecipeValidator.FormatSpanKey(filter.LastSpan);
            }
        }

        // Group edits from the first pass are committed only by the final return, so they are
        // dropped when no span was converted.
        if (collector.SpansByIndex.Count == 0)
        {
            return (collector.Graph, false);
        }

        // Drops relations that start at a converted span, points targets at the new head, and
        // discards duplicates by the records' value equality.
        var relations = new List<RichRelation>();
        foreach (var relation in collector.Graph.Labels)
        {
            if (replacements.ContainsKey(relation.Source))
            {
                continue;
            }

            var retargeted = relation;
            if (replacements.TryGetValue(relation.Target, out var newTarget))
            {
                retargeted = relation with { Target = newTarget };
            }

            if (!relations.Contains(retargeted))
            {
                relations.Add(retargeted);
            }
        }

        // Each converted span gets one Modifies relation with weight 1 to its head.
        foreach (var (source, target) in replacements)
        {
            var modifies = new RichRelation(source, target, RichRelationKind.Modifies, 1f);
            if (!relations.Contains(modifies))
            {
                relations.Add(modifies);
            }
        }

        var repaired = collector.Graph with
        {
            Ingredients = collector.Graph.Ingredients.Select(collector.GetSpanById).ToArray(),
            Allergens = semantics,
            Labels = relations
        };
        return (repaired, true);
    }

    /// <summary>
    /// For each conjoined group whose members are all separated ingredient spans with component
    /// words, finds the single target those members already relate to. Each member then gets a
    /// ComponentOf relation to that target. Returns true only if at least one new relation was
    /// added.
    /// </summary>
    private static (NutritionLine Graph, bool Changed) AddComponentRelations(NutritionLine document)
    {
        var reader = new SpanTextReader();
        if (document.Kind != default)
        {
            return (document, false);
        }

        // Keys must be unique across ingredients, or ToDictionary throws.
        reader.SpansById = document.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey, StringComparer.Ordinal);
        reader.TextBytes = Encoding.UTF8.GetBytes(document.Text);
        var componentWords = new HashSet<string>(
            new[]
            {
                ResourceStrings.Lookup(140077), ResourceStrings.Lookup(140232), ResourceStrings.Lookup(140226),
                ResourceStrings.Lookup(140285), ResourceStrings.Lookup(140278), ResourceStrings.Lookup(140275),
                ResourceStrings.Lookup(140268),
            },
            StringComparer.Ordinal);
        var relations = document.Labels.ToList();
        var changed = false;

        foreach (var group in document.Allergens.Where(Selectors.Instance.IsConjoinedGroup))
        {
            var links = new IngredientComponentFilter();
            links.Links = reader;
            links.Recipe = group;
            var exclude = new ComponentExcludeFilter();
            exclude.Filter = links;

            var members = links.Recipe.Tags
                .Select(reader.FindSpan)
                .OrderBy(Selectors.Instance.OptionalStart)
                .ThenBy(Selectors.Instance.OptionalEnd)
                .ToArray();
            // A tag with no matching span, or one that is not an ingredient, rules out the whole
            // group.
            if (members.Any(Selectors.Instance.IsMissingOrNonIngredient))
            {
                continue;
            }

            var spans = members.Select(Selectors.Instance.IdentitySpan).ToArray();
            var words = spans.Select(reader.GetTextOf).ToHashSet(StringComparer.Ordinal);
            // Every member's text must be a component word; an empty set is rejected first,
            // because IsSubsetOf would accept it.
            if (words.Count == 0 || !words.IsSubsetOf(componentWords))
            {
                continue;
            }

            // Each adjacent pair of members, in text order, is checked for separation.
            if (spans.Zip(spans.Skip(1)).Any(reader.IsNotSeparated))
            {
                continue;
            }

            var targets = relations
                .Where(links.IsIngredientComponent)
                .Select(Selectors.Instance.RelationSetWord)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            // The members' existing relations must point to exactly one distinct target, or the
            // link is ambiguous.
            if (targets.Length != 1)
            {
                continue;
            }

            exclude.ExcludedName = targets[0];
            if (relations.Any(exclude.IsOtherComponent))
            {
                continue;
            }

            // Adds a relation per tag but sets changed only for ones not already present, so
            // running the method again adds nothing.
            foreach (var member in links.Recipe.Tags)
            {
                var relation = new RichRelation(member, exclude.ExcludedName, RichRelationKind.ComponentOf, 1f);
                if (!relations.Contains(relation))
                {
                    relations.Add(relation);
                    changed = true;
                }
            }
        }

        if (changed)
        {
            var updated = document with { Labels = relations };
            return (updated, true);
        }

        return (document, false);
    }
}
