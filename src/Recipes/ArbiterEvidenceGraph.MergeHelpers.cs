/*
 * Merges spans in a parsed NutritionLine and reports, with the returned bool, whether anything
 * changed. TryMergeConjoinedIngredients folds a conjoined allergen group, whose member spans are
 * all conjunction words, into one earlier ingredient span. TryMergeComponentSpans aliases
 * container-word ingredient spans to a group or to an earlier ingredient. Both work on the UTF-8
 * bytes of the line text, which span offsets index, and test the gaps between spans with
 * resource-stored regular expressions. Each method finishes the same way: it rewrites every
 * relation through its rename map, drops self-loops and duplicates, and filters out the merged
 * spans.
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
    /// Returns the input and false when nothing qualifies. Otherwise it returns a copy of the line,
    /// with excluded ingredient spans and group sections removed and relations redirected, and
    /// true.
    /// </summary>
    private static (NutritionLine, bool) TryMergeConjoinedIngredients(NutritionLine line)
    {
        var scope = new SpanIndexer();
        scope.Document = line;
        // Only lines whose Kind is zero are processed; any other line passes through untouched.
        if (scope.Document.Kind != 0)
        {
            return (scope.Document, false);
        }

        // ToDictionary throws on a duplicate key, so every ingredient must format to a distinct
        // key.
        scope.Spans = scope.Document.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey, StringComparer.Ordinal);
        scope.SourceNames = scope.Document.Equipment.Select(Selectors.Instance.LineSetWord).ToHashSet(StringComparer.Ordinal);
        // These are the candidate antecedents for groups that have no explicit target relation,
        // sorted by start, then end, then marker, so that the selection below is deterministic.
        IngredientSpan[] ordered = scope.Document.Ingredients
            .Where(Selectors.Instance.IsIngredientMember)
            .OrderBy(Selectors.Instance.MemberStart)
            .ThenBy(Selectors.Instance.MemberEnd)
            .ThenBy(Selectors.Instance.MemberMarker)
            .ToArray();
        // Span offsets index this byte array and not the string, so gaps are sliced from bytes and
        // then decoded.
        scope.Text = Encoding.UTF8.GetBytes(scope.Document.Text);
        // A group qualifies only if the texts of all its member spans are in this set.
        var conjunctionWords = new HashSet<string>(new[]
        {
            ResourceStrings.Lookup(139876),
            ResourceStrings.Lookup(139791),
            ResourceStrings.Lookup(139782),
            ResourceStrings.Lookup(139776),
            ResourceStrings.Lookup(139835),
            ResourceStrings.Lookup(139826),
            ResourceStrings.Lookup(139823),
            ResourceStrings.Lookup(139816),
            ResourceStrings.Lookup(139813),
            ResourceStrings.Lookup(139996),
            ResourceStrings.Lookup(139990)
        }, StringComparer.Ordinal);
        scope.ExcludedNames = new HashSet<string>(StringComparer.Ordinal);
        scope.ExcludedSections = new HashSet<string>(StringComparer.Ordinal);
        var renames = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (SemanticObject group in scope.Document.Allergens)
        {
            // These helper objects carry per-group state into the LINQ predicates below;
            // tail.MaxEnd is filled in only after the members are known.
            var filter = new ComponentIngredientFilter();
            filter.Spans = scope;
            filter.Recipe = group;
            var tail = new ComponentTailFilter();
            tail.Parent = filter;

            // A conjoined group needs at least two tags to merge.
            if (group.Kind != SemanticObjectKind.Conjoined || group.Tags.Count < 2)
            {
                continue;
            }

            var members = new List<IngredientSpan>();
            // One unresolved, non-ingredient or invalid member rejects the whole group; clearing
            // the list forces the count check below to fail.
            foreach (string tag in group.Tags)
            {
                if (!scope.Spans.TryGetValue(tag, out IngredientSpan member)
                    || member.Label != SpanLabel.Ingredient
                    || !scope.IsValidSpan(member))
                {
                    members.Clear();
                    break;
                }
                members.Add(member);
            }

            if (members.Count != group.Tags.Count)
            {
                continue;
            }

            HashSet<string> memberTexts = members.Select(scope.GetSpanText).ToHashSet(StringComparer.Ordinal);
            if (memberTexts.Count == 0 || !memberTexts.IsSubsetOf(conjunctionWords))
            {
                continue;
            }

            // The limit is the earliest start among the members, so the target must end before the
            // first conjunction word.
            tail.MaxEnd = members.Min(Selectors.Instance.MemberBegin);
            string[] targets = scope.Document.Labels
                .Where(filter.IsIngredientOf)
                .Select(Selectors.Instance.MemberTarget)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            // Several distinct relation targets are ambiguous, so the group is skipped rather than
            // guessing.
            if (targets.Length > 1)
            {
                continue;
            }

            IngredientSpan target;
            string targetKey;
            if (targets.Length == 1)
            {
                targetKey = targets[0];
                target = scope.Spans[targetKey];
            }
            else
            {
                // With no explicit target, the ingredient that finishes latest among those ending
                // before the limit is used; for example, spans ending at 4 and 9 with a limit of
                // 12 pick the one ending at 9.
                IngredientSpan candidate = ordered
                    .Where(tail.EndsBeforeLimit)
                    .OrderByDescending(Selectors.Instance.MemberFinish)
                    .FirstOrDefault();
                if (candidate is null)
                {
                    continue;
                }
                target = candidate;
                targetKey = RecipeValidator.FormatSpanKey(target);
            }

            // The End check precedes the slice because of short-circuiting, which keeps the range
            // from being inverted. For example, target End 10 and MaxEnd 14 decode bytes 10 to 13
            // and test them against the gap pattern.
            if (!scope.IsValidSpan(target)
                || target.End > tail.MaxEnd
                || !Regex.IsMatch(Encoding.UTF8.GetString(scope.Text[target.End..tail.MaxEnd]), ResourceStrings.Lookup(139987), RegexOptions.CultureInvariant))
            {
                continue;
            }

            HashSet<string> groupNames = scope.NamesAppliedTo(group.Value);
            HashSet<string> targetNames = scope.NamesAppliedTo(targetKey);
            HashSet<string> memberNames = group.Tags.SelectMany<string, string>(scope.NamesAppliedTo).ToHashSet(StringComparer.Ordinal);
            // The merge happens only when the group has names applied, the target has exactly the
            // same names, and no member carries a name the group lacks.
            if (groupNames.Count != 0 && groupNames.SetEquals(targetNames) && memberNames.IsSubsetOf(groupNames))
            {
                scope.ExcludedNames.UnionWith(group.Tags);
                scope.ExcludedSections.Add(group.Value);
                foreach (string tag in group.Tags)
                {
                    // Both the member tags and the group's own value redirect to the target, so
                    // relations touching either collapse onto it.
                    renames[tag] = targetKey;
                }
                renames[group.Value] = targetKey;
            }
        }

        // No group was merged, so the original line is returned unchanged.
        if (scope.ExcludedSections.Count == 0)
        {
            return (scope.Document, false);
        }

        var relations = new List<RichRelation>();
        foreach (RichRelation relation in scope.Document.Labels)
        {
            string source = renames.GetValueOrDefault(relation.Source, relation.Source);
            string destination = renames.GetValueOrDefault(relation.Target, relation.Target);
            // A relation whose ends now name the same span is dropped as a self-loop.
            if (source == destination)
            {
                continue;
            }

            RichRelation rewritten = relation with { Source = source, Target = destination };
            // Contains uses value equality on the rewritten relation, so relations that became
            // identical after renaming are kept once, in first-seen order.
            if (!relations.Contains(rewritten))
            {
                relations.Add(rewritten);
            }
        }

        NutritionLine result = scope.Document with
        {
            Ingredients = scope.Document.Ingredients.Where(scope.IsNotExcluded).ToArray(),
            Allergens = scope.Document.Allergens.Where(scope.IsSectionAllowed).ToArray(),
            Labels = relations
        };
        return (result, true);
    }

    /// <summary>
    /// Returns the input and false when no alias is found. Otherwise it returns a copy with the
    /// aliased ingredient spans removed and relations redirected to their aliases, and true.
    /// Allergens are left as they are.
    /// </summary>
    private static (NutritionLine, bool) TryMergeComponentSpans(NutritionLine line)
    {
        var scope = new SpanTextIndexer();
        scope.Document = line;
        if (scope.Document.Kind != 0)
        {
            return (scope.Document, false);
        }

        scope.Spans = scope.Document.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey, StringComparer.Ordinal);
        // Groups are keyed by member name; as with spans, a duplicate key makes ToDictionary
        // throw.
        Dictionary<string, SemanticObject> groups = scope.Document.Allergens.ToDictionary(Selectors.Instance.GroupMemberName, StringComparer.Ordinal);
        scope.SourceNames = scope.Document.Equipment.Select(Selectors.Instance.LineMemberName).ToHashSet(StringComparer.Ordinal);
        scope.Text = Encoding.UTF8.GetBytes(scope.Document.Text);
        var containerWords = new HashSet<string>(new[]
        {
            ResourceStrings.Lookup(147449),
            ResourceStrings.Lookup(150841),
            ResourceStrings.Lookup(150832),
            ResourceStrings.Lookup(150827)
        }, StringComparer.Ordinal);
        // A span that already belongs to any group is never aliased by either pass.
        HashSet<string> groupedNames = scope.Document.Allergens.SelectMany<SemanticObject, string>(Selectors.Instance.GroupMemberSet).ToHashSet(StringComparer.Ordinal);
        scope.Aliases = new Dictionary<string, string>(StringComparer.Ordinal);

        // First pass: a container-word span that is a ComponentOf source, has no names applied,
        // and follows a named group becomes an alias of that group.
        foreach (RichRelation relation in scope.Document.Labels)
        {
            if (relation.Kind != RichRelationKind.ComponentOf
                || !scope.Spans.TryGetValue(relation.Source, out IngredientSpan source)
                || !groups.TryGetValue(relation.Target, out SemanticObject group)
                || source.Label != SpanLabel.Ingredient
                || !containerWords.Contains(scope.GetSpanTextOrEmpty(source))
                || groupedNames.Contains(relation.Source)
                || scope.NamesAppliedTo(relation.Source).Count > 0
                || scope.NamesAppliedTo(relation.Target).Count == 0)
            {
                continue;
            }

            var members = new List<IngredientSpan>();
            foreach (string tag in group.Tags)
            {
                if (!scope.Spans.TryGetValue(tag, out IngredientSpan member)
                    || member.Label != SpanLabel.Ingredient
                    || !scope.IsValidSpanRange(member))
                {
                    members.Clear();
                    break;
                }
                members.Add(member);
            }

            if (members.Count != group.Tags.Count)
            {
                continue;
            }

            // The gap is measured from the furthest end among the group's members.
            int lastEnd = members.Max(Selectors.Instance.MemberStop);
            // The source must start at or after that end and within 32 bytes of it. For example, a
            // last end of 20 and a source start of 25 test bytes 20 to 24 against the pattern.
            if (source.Start >= lastEnd
                && source.Start - lastEnd <= 32
                && Regex.IsMatch(Encoding.UTF8.GetString(scope.Text[lastEnd..source.Start]), ResourceStrings.Lookup(150821), RegexOptions.CultureInvariant))
            {
                scope.Aliases[relation.Source] = relation.Target;
            }
        }

        // Second pass: a named container-word span may instead alias an earlier ingredient. That
        // ingredient is reached through a span that corefers to this one and itself corefers to
        // it. The two passes never overlap, because the first requires no applied names and this
        // one requires some.
        foreach (var (name, span) in scope.Spans)
        {
            var matcher = new CorefersMatcher();
            matcher.Spans = scope;
            matcher.TargetName = name;

            if (span.Label != SpanLabel.Ingredient
                || !containerWords.Contains(scope.GetSpanTextOrEmpty(span))
                || groupedNames.Contains(name))
            {
                continue;
            }

            HashSet<string> appliedTo = scope.NamesAppliedTo(name);
            if (appliedTo.Count == 0)
            {
                continue;
            }

            // These are the spans that corefer to the current span.
            IEnumerable<string> sourceNames = scope.Document.Labels
                .Where(matcher.IsCorefersTo)
                .Select(Selectors.Instance.MemberOrigin)
                .Distinct(StringComparer.Ordinal);
            foreach (string sourceName in sourceNames)
            {
                var inner = new CorefersIngredientMatcher();
                inner.Parent = matcher;
                inner.SourceName = sourceName;
                IngredientSpan sourceSpan = scope.Spans[sourceName];

                IEnumerable<string> candidateNames = scope.Document.Labels
                    .Where(inner.IsCorefersToIngredient)
                    .Select(Selectors.Instance.MemberDestination)
                    .Distinct(StringComparer.Ordinal);
                foreach (string candidateName in candidateNames)
                {
                    // The candidate must carry exactly the same applied names as the container
                    // span.
                    if (!scope.NamesAppliedTo(candidateName).SetEquals(appliedTo))
                    {
                        continue;
                    }

                    IngredientSpan candidate = scope.Spans[candidateName];
                    if (!scope.IsValidSpanRange(sourceSpan) || !scope.IsValidSpanRange(candidate))
                    {
                        continue;
                    }

                    IngredientSpan[] sorted = new[] { candidate, sourceSpan, span }
                        .OrderBy(Selectors.Instance.NodeStart)
                        .ThenBy(Selectors.Instance.NodeEnd)
                        .ThenBy(Selectors.Instance.NodeMarker)
                        .ToArray();
                    // The container span must come last in the sort, and the middle span must lie
                    // wholly between the first span's end and the container's start.
                    if (sorted[sorted.Length - 1].Id != span.Id
                        || sourceSpan.Start < sorted[0].End
                        || sourceSpan.End > span.Start)
                    {
                        continue;
                    }

                    // ToArray gives a separate buffer, so blanking the middle span does not alter
                    // scope.Text.
                    byte[] gap = scope.Text[sorted[0].End..span.Start].ToArray();
                    // The fill offset is relative to the gap. For example, first end 5, middle 9
                    // to 13 and container start 20 give a 15-byte gap, and 4 bytes are blanked
                    // from index 4, so only the surrounding text is matched.
                    Array.Fill(gap, (byte)' ', sourceSpan.Start - sorted[0].End, sourceSpan.End - sourceSpan.Start);
                    if (Regex.IsMatch(Encoding.UTF8.GetString(gap), ResourceStrings.Lookup(150821), RegexOptions.CultureInvariant))
                    {
                        scope.Aliases[name] = candidateName;
                        break;
                    }
                }

                // The first matching candidate wins, and no later source names are tried for this
                // span.
                if (scope.Aliases.ContainsKey(name))
                {
                    break;
                }
            }
        }

        // No alias was found, so the original line is returned unchanged.
        if (scope.Aliases.Count == 0)
        {
            return (scope.Document, false);
        }

        // This is the same rewrite as in the conjoined merge, with the alias map as the rename
        // table.
        var relations = new List<RichRelation>();
        foreach (RichRelation relation in scope.Document.Labels)
        {
            string source = scope.Aliases.GetValueOrDefault(relation.Source, relation.Source);
            string destination = scope.Aliases.GetValueOrDefault(relation.Target, relation.Target);
            if (source == destination)
            {
                continue;
            }

            RichRelation rewritten = relation with { Source = source, Target = destination };
            if (!relations.Contains(rewritten))
            {
                relations.Add(rewritten);
            }
        }

        // Only ingredient spans that are alias keys are removed.
        NutritionLine result = scope.Document with
        {
            Ingredients = scope.Document.Ingredients.Where(scope.IsUnaliased).ToArray(),
            Labels = relations
        };
        return (result, true);
    }
}
