/*
 * Each method tries one rewrite of a NutritionLine and returns the new line with true, or the line
 * it was given with false when any check fails. Only lines whose Kind is the default value are
 * rewritten. Small helper objects (GroupQuery, SpanAnalyzer, NameGraph, WindowFilter, PairFilter)
 * hold working state, and their methods are passed to LINQ as predicates, so their fields are
 * assigned before the queries that use them run. Span Start and End are byte offsets into the
 * UTF-8 encoding of the line's text, so text is sliced from a byte array rather than from the
 * string.
 */
using System.Text;
using System.Text.RegularExpressions;
using Paprika.Shared.Nutrition;

namespace Recipes;

/// Rewrites parsed ingredient lines by linking alternatives, moving qualifiers and pruning redundant relations.
public static partial class IngredientLinker
{
    /// Joins two neighbouring captioned ingredients separated by an alternative marker into one alternative group.
    private static (NutritionLine, bool) TryMergeAlternatives(NutritionLine line)
    {
        var query = new GroupQuery();
        query.Document = line;
        if (query.Document.Kind != default)
            return (query.Document, false);

        // Captioned ingredients are sorted by offset and then slot, so ordered[i - 1] and
        // ordered[i] are neighbours in the text and the loop compares each adjacent pair.
        var ordered = query.Document.Ingredients
            .Where(Selectors.Instance.IsIngredientCaption)
            .OrderBy(Selectors.Instance.GetCaptionOffset)
            .ThenBy(Selectors.Instance.GetCaptionSlot)
            .ToArray();
        var bytes = Encoding.UTF8.GetBytes(query.Document.Text);
        // Excluded holds every ingredient key, and the name search for a new group avoids all of
        // them.
        query.Excluded = query.Document.Ingredients
            .Select(RecipeValidator.FormatSpanKey)
            .ToHashSet(StringComparer.Ordinal);
        // Keys serves twice: the new group's name must avoid it, and only AppliesTo relations
        // whose source is in Keys are retargeted to the group.
        query.Keys = query.Document.Equipment
            .Select(Selectors.Instance.GetCaptionLine)
            .Concat(query.Document.Allergens
                .Where(query.HasNoExcludedMembers)
                .Select(Selectors.Instance.GetCaptionLabel))
            .ToHashSet(StringComparer.Ordinal);

        // The loop starts at 1 so that every item has a predecessor. The method returns after the
        // first pair it merges, so one call makes at most one merge.
        for (var i = 1; i < ordered.Length; i++)
        {
            // A fresh ValueRenamer is made for each pair, so From, To, Kind and Target left over
            // from a rejected pair never carry into the next one.
            var renamer = new ValueRenamer();
            var current = ordered[i];
            renamer.To = RecipeValidator.FormatSpanKey(current);
            // A current ingredient that already belongs to a group is left alone.
            if (query.FindGroupsByName(renamer.To).Length != 0)
                continue;

            var previous = ordered[i - 1];
            renamer.From = RecipeValidator.FormatSpanKey(previous);
            var groups = query.FindGroupsByName(renamer.From);
            // If the spans overlap (previous.End > current.Start), the gap is treated as empty,
            // because a reversed range on the byte array would throw.
            var between = previous.End <= current.Start
                ? Encoding.UTF8.GetString(bytes[previous.End..current.Start])
                : "";
            // Kind stays null except in the first branch. There it names the previous key, and
            // relations that touch that key are dropped later.
            renamer.Kind = null;
            // replaced lists the keys whose AppliesTo relations are redirected to the group. From
            // joins the list only when a new group is created.
            var replaced = new List<string> { renamer.To };

            // In the first branch, both the previous text and the gap match looked-up patterns.
            // The previous ingredient must belong to exactly one Alternative group, whose tags are
            // mapped through renamer.Rename.
            if (MatchesPattern(previous.Text, ResourceStrings.Lookup(190114))
                && MatchesPattern(between, ResourceStrings.Lookup(189803)))
            {
                if (groups.Length != 1 || groups[0].Kind != SemanticObjectKind.Alternative)
                    continue;
                renamer.Kind = renamer.From;
                var merged = groups[0] with { Tags = groups[0].Tags.Select(renamer.Rename).ToArray() };
                renamer.Target = merged;
            }
            else
            {
                // Otherwise the pair is kept only when the gap matches the first pattern, or when
                // the gap matches the second pattern and the current text matches a third one.
                if (!MatchesPattern(between, ResourceStrings.Lookup(189719))
                    && (!MatchesPattern(between, ResourceStrings.Lookup(189730))
                        || !MatchesPattern(current.Text, ResourceStrings.Lookup(189892))))
                    continue;

                if (groups.Length == 0)
                {
                    var matcher = new ValueMatcher();
                    var fromKeys = query.CollectKeysForName(renamer.From);
                    var toKeys = query.CollectKeysForName(renamer.To);
                    // A new group is refused only when both sides have keys that differ. For
                    // example, {a} and {b} skip the pair, while an empty set on either side lets
                    // it through.
                    if (fromKeys.Count > 0 && toKeys.Count > 0 && !fromKeys.SetEquals(toKeys))
                        continue;

                    // The base name is tried first, then the prefix with 2, 3 and so on, until the
                    // name clashes with no ingredient key, no Keys entry and no existing allergen
                    // value. If the base name and prefix2 are both taken, the result is prefix3.
                    matcher.Value = ResourceStrings.Lookup(189931);
                    var suffix = 2;
                    while (query.Excluded.Contains(matcher.Value)
                           || query.Keys.Contains(matcher.Value)
                           || query.Document.Allergens.Any(matcher.MatchesValue))
                    {
                        matcher.Value = $"{ResourceStrings.Lookup(189843)}{suffix}";
                        suffix++;
                    }

                    renamer.Target = new SemanticObject(matcher.Value, SemanticObjectKind.Alternative,
                        new[] { renamer.From, renamer.To });
                    replaced.Add(renamer.From);
                }
                else
                {
                    // An existing group is extended only if it is the single Alternative group and
                    // its last tag is the previous key. A chain therefore grows in text order, so
                    // [x, prev] becomes [x, prev, current].
                    if (groups.Length != 1
                        || groups[0].Kind != SemanticObjectKind.Alternative
                        || groups[0].Tags.LastOrDefault() != renamer.From)
                        continue;
                    var extended = groups[0] with { Tags = groups[0].Tags.Append(renamer.To).ToArray() };
                    renamer.Target = extended;
                }
            }

            var relations = new List<RichRelation>();
            // Retargeting can make two relations identical, so they are deduplicated on (source,
            // target, kind), and the first one seen is kept.
            var seenRelations = new HashSet<(string, string, RichRelationKind)>();
            foreach (var relation in query.Document.Labels)
            {
                if (renamer.Kind != null && (relation.Source == renamer.Kind || relation.Target == renamer.Kind))
                    continue;
                var target = relation.Target;
                if (relation.Kind == RichRelationKind.AppliesTo
                    && replaced.Contains(target)
                    && query.Keys.Contains(relation.Source))
                    target = renamer.Target.Value;
                if (seenRelations.Add((relation.Source, target, relation.Kind)))
                {
                    var copy = relation with { Target = target };
                    relations.Add(copy);
                }
            }

            // Existing allergens are mapped through ReplaceSameValue. Target is appended only when
            // no entry already satisfies SameAsTarget, so it is not listed twice.
            var objects = query.Document.Allergens.Select(renamer.ReplaceSameValue).ToList();
            if (!objects.Any(renamer.SameAsTarget))
                objects.Add(renamer.Target);

            var result = query.Document with
            {
                Ingredients = query.Document.Ingredients.Where(renamer.KeyDiffersFromKind).ToArray(),
                Allergens = objects.ToArray(),
                Labels = relations.ToArray()
            };
            return (result, true);
        }

        return (query.Document, false);
    }

    /// Moves a qualifier word that sits in a comment between the ingredient and its second quantity into a modifier span.
    private static (NutritionLine, bool) TryMoveQualifiers(NutritionLine line)
    {
        var analyzer = new SpanAnalyzer();
        analyzer.Document = line;
        // The rewrite needs exactly two equipment entries: one measurement before the anchor
        // ingredient and one after it.
        if (analyzer.Document.Kind != default || analyzer.Document.Equipment.Count != 2)
            return (analyzer.Document, false);

        var captioned = analyzer.Document.Ingredients.Where(Selectors.Instance.IsIngredientCaptioned).ToArray();
        if (captioned.Length != 1)
            return (analyzer.Document, false);

        analyzer.Anchor = captioned[0];
        analyzer.Name = RecipeValidator.FormatSpanKey(analyzer.Anchor);
        analyzer.SpanIndex = analyzer.Document.Ingredients
            .ToDictionary(RecipeValidator.FormatSpanKey, StringComparer.Ordinal);

        // Both equipment entries must pair with a quantity range. One must end before the anchor
        // (Other) and the other must start after it (Unit).
        var ranged = analyzer.Document.Equipment
            .Select(analyzer.PairWithRange)
            .Where(Selectors.Instance.HasQuantityRange)
            .ToArray();
        if (ranged.Length != 2)
            return (analyzer.Document, false);

        var before = ranged.Where(analyzer.EndsBeforeAnchor).ToArray();
        var after = ranged.Where(analyzer.StartsAfterAnchor).ToArray();
        if (before.Length != 1 || after.Length != 1)
            return (analyzer.Document, false);

        analyzer.Other = before[0].Item1;
        analyzer.Unit = after[0].Item1;
        // Each measurement must relate to the anchor name and to no other name.
        if (!analyzer.CollectRelatedNames(analyzer.Other.Name).SetEquals(new[] { analyzer.Name })
            || !analyzer.CollectRelatedNames(analyzer.Unit.Name).SetEquals(new[] { analyzer.Name }))
            return (analyzer.Document, false);

        // There must be exactly one comment relation, and the trimmed text of its source span must
        // match the comment pattern.
        analyzer.Relations = analyzer.Document.Labels.Where(analyzer.IsCommentSpanRelation).ToArray();
        if (analyzer.Relations.Length != 1)
            return (analyzer.Document, false);

        var commentMatch = Regex.Match(
            analyzer.SpanIndex[analyzer.Relations[0].Source].Text.Trim(),
            ResourceStrings.Lookup(189615),
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!commentMatch.Success)
            return (analyzer.Document, false);

        var unitObjects = analyzer.Document.Allergens.Where(analyzer.ContainsUnit).ToArray();
        if (unitObjects.Any(analyzer.IsNotUnitPair))
            return (analyzer.Document, false);

        // The line is left unchanged if any label links to something outside the anchor and the
        // comment's source.
        analyzer.Excluded = new HashSet<string>(new[] { analyzer.Name, analyzer.Relations[0].Source }, StringComparer.Ordinal);
        if (analyzer.Document.Labels.Any(analyzer.LinksOutsideExcluded))
            return (analyzer.Document, false);

        var bytes = Encoding.UTF8.GetBytes(analyzer.Document.Text);
        // The gap runs from the end of the anchor to the start of the Unit's quantity range. It is
        // decoded from bytes so it lines up with the span offsets.
        var unitStart = analyzer.RangeOfQuantities(analyzer.Unit).Value.Item1;
        var gap = Encoding.UTF8.GetString(bytes[analyzer.Anchor.End..unitStart]);
        var gapMatch = Regex.Match(gap, ResourceStrings.Lookup(189329),
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!gapMatch.Success)
            return (analyzer.Document, false);

        var gapWord = gapMatch.Groups[ResourceStrings.Lookup(188997)].Value.ToLowerInvariant();
        var commentWord = commentMatch.Groups[ResourceStrings.Lookup(188997)].Value.ToLowerInvariant();
        // One spelling is mapped to another, so equivalent words compare as equal. If the gap word
        // equals the comment word, there is nothing to move.
        if (gapWord == ResourceStrings.Lookup(189054))
            gapWord = ResourceStrings.Lookup(189121);
        if (commentWord == ResourceStrings.Lookup(189054))
            commentWord = ResourceStrings.Lookup(189121);
        if (gapWord == commentWord)
            return (analyzer.Document, false);

        var group = gapMatch.Groups[ResourceStrings.Lookup(188997)];
        // group.Index counts characters within gap, so it is converted to a byte count. For
        // example, if the two characters before the word are "é " (three UTF-8 bytes), MaxStart is
        // Anchor.End + 3.
        analyzer.MaxStart = analyzer.Anchor.End + Encoding.UTF8.GetByteCount(gap.Substring(0, group.Index));
        analyzer.MinEnd = analyzer.MaxStart + Encoding.UTF8.GetByteCount(group.Value);

        var inWindow = analyzer.Document.Ingredients.Where(analyzer.IsInsideWindow).ToArray();
        // Exactly one span may lie inside the word's window, and it must be a comment.
        if (inWindow.Length != 1 || inWindow[0].Label != SpanLabel.Comment)
            return (analyzer.Document, false);

        var comment = inWindow[0];
        analyzer.Marker = RecipeValidator.FormatSpanKey(comment);
        // A split is needed when the comment is wider than the qualifier word. When it covers the
        // word exactly, the comment is simply relabelled in place.
        var split = comment.Start != analyzer.MaxStart || comment.End != analyzer.MinEnd;
        var modifierKey = analyzer.Marker;
        // The new span takes an id one above the highest caption ordinal. The anchor guarantees
        // Ingredients is not empty, so Max has a value.
        var nextId = analyzer.Document.Ingredients.Max(span => Selectors.Instance.GetCaptionOrdinal(span)) + 1;

        var spans = new List<IngredientSpan>();
        foreach (var span in analyzer.Document.Ingredients)
        {
            if (span.Id != comment.Id)
            {
                spans.Add(span);
            }
            else if (split)
            {
                var start = analyzer.MinEnd;
                // Tab, LF, CR and space bytes after the word are skipped. Any remaining comment
                // text is kept as a span starting at the first other byte. If nothing remains, the
                // comment span is dropped.
                while (start < comment.End && bytes[start] is 9 or 10 or 13 or 32)
                    start++;

                if (start < comment.End)
                {
                    var rest = span with
                    {
                        Start = start,
                        Text = Encoding.UTF8.GetString(bytes[start..comment.End])
                    };
                    spans.Add(rest);
                }

                // The new modifier takes the comment's Score, and its key becomes the source of
                // the Modifies relation.
                var qualifier = new IngredientSpan(nextId, SpanLabel.Modifier, group.Value,
                    analyzer.MaxStart, analyzer.MinEnd, comment.Score, null, ModifierKind.FoodQualifier, null);
                spans.Add(qualifier);
                modifierKey = RecipeValidator.FormatSpanKey(qualifier);
            }
            else
            {
                var qualifier = span with
                {
                    Label = SpanLabel.Modifier,
                    Modifier = ModifierKind.FoodQualifier
                };
                spans.Add(qualifier);
            }
        }

        var measurements = analyzer.Document.Equipment.Where(analyzer.DiffersFromUnit).ToArray();
        // The Unit measurement is removed. Its quantity and unit names are skipped unless a
        // remaining measurement still uses them, and spans with those keys are removed from the
        // list.
        analyzer.Blocked = measurements
            .SelectMany(Selectors.Instance.GetQuantityAndLabel)
            .Where(Selectors.Instance.IsNotNullText)
            .Select(Selectors.Instance.CopyFirstText)
            .ToHashSet(StringComparer.Ordinal);
        analyzer.Skipped = new[] { analyzer.Unit.Quantity, analyzer.Unit.Unit }
            .Where(analyzer.IsUnblockedName)
            .Select(Selectors.Instance.CopyAltText)
            .ToHashSet(StringComparer.Ordinal);
        spans = spans.Where(analyzer.IsNotSkippedKey).ToList();
        analyzer.Banned = unitObjects
            .Select(Selectors.Instance.GetCaptionValueText)
            .ToHashSet(StringComparer.Ordinal);
        // Relations are filtered against the skipped names, the Unit's name and the unit objects'
        // values. Those unit objects are also removed from Allergens.
        analyzer.Ignored = analyzer.Skipped
            .Append(analyzer.Unit.Name)
            .Concat(analyzer.Banned)
            .ToHashSet(StringComparer.Ordinal);

        var relations = analyzer.Document.Labels.Where(analyzer.IsUnignoredRelation).ToList();
        var modifies = new RichRelation(modifierKey, analyzer.Name, RichRelationKind.Modifies, 1f);
        // Records compare by value, so an equal Modifies relation that already exists is not added
        // again.
        if (!relations.Contains(modifies))
            relations.Add(modifies);

        var result = analyzer.Document with
        {
            Ingredients = spans
            .OrderBy(Selectors.Instance.GetCaptionBegin)
            .ThenBy(Selectors.Instance.GetCaptionStop)
            .ThenBy(Selectors.Instance.GetCaptionPosition)
            .ToArray(),
            Equipment = measurements,
            Allergens = analyzer.Document.Allergens.Where(analyzer.IsNotBanned).ToArray(),
            Labels = relations.ToArray()
        };
        return (result, true);
    }

    /// Removes applies-to relations that already reach an alternative through its later member.
    private static (NutritionLine, bool) TryPruneRedundantRelations(NutritionLine line)
    {
        var graph = new NameGraph();
        // ToDictionary throws on duplicate keys, so span keys, equipment row texts and group
        // values must each be unique.
        graph.SpanIndex = line.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey, StringComparer.Ordinal);
        graph.SpanByName = line.Ingredients
            .Where(Selectors.Instance.IsIngredientCaptionLead)
            .ToDictionary(RecipeValidator.FormatSpanKey, StringComparer.Ordinal);
        graph.Ingredients = line.Equipment.ToDictionary(Selectors.Instance.GetCaptionRowText, StringComparer.Ordinal);
        graph.Groups = line.Allergens.ToDictionary(Selectors.Instance.GetCaptionRowValue, StringComparer.Ordinal);
        // Pruning needs the default kind and at least two caption-lead spans, since an alternative
        // links two of them.
        if (line.Kind != default || graph.SpanByName.Count < 2)
            return (line, false);

        // BlockedPairs holds the (source, target) pair of every AppliesTo relation. ExcludedPairs
        // collects the ones to remove.
        graph.BlockedPairs = line.Labels
            .Where(Selectors.Instance.IsAppliesToRelation)
            .Select(Selectors.Instance.MakeSourceTargetTuple)
            .ToHashSet();
        var bytes = Encoding.UTF8.GetBytes(line.Text);
        graph.ExcludedPairs = new HashSet<(string, string)>();

        foreach (var group in line.Allergens)
        {
            var window = new WindowFilter();
            window.Graph = graph;
            // Only two-member Alternative groups whose tags are both caption-lead spans are
            // considered.
            if (group.Kind != SemanticObjectKind.Alternative || group.Tags.Count != 2)
                continue;
            if (!group.Tags.All(window.Graph.SpanByName.ContainsKey))
                continue;

            // The members are ordered by SpanValueOf. The window runs from the end of the first
            // member to the start of the second.
            var members = group.Tags.OrderBy(window.Graph.SpanValueOf).ToArray();
            window.Kind = members[0];
            var last = members[1];
            window.MinStart = window.Graph.SpanByName[window.Kind].End;
            window.MaxEnd = window.Graph.SpanByName[last].Start;
            // Slicing copies the bytes. Non-ingredient spans inside the window are blanked with
            // spaces at offsets relative to MinStart, so the pattern sees only the text around
            // them.
            var gap = bytes[window.MinStart..window.MaxEnd];
            foreach (var span in line.Ingredients.Where(window.IsWithinWindowNonIngredient))
                Array.Fill(gap, (byte)' ', span.Start - window.MinStart, span.End - span.Start);

            if (!Regex.IsMatch(Encoding.UTF8.GetString(gap), ResourceStrings.Lookup(188612),
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                continue;

            foreach (var pair in window.Graph.BlockedPairs)
            {
                var filter = new PairFilter();
                filter.Window = window;
                filter.Source = pair.Item1;
                // A pair is considered only when it targets this group and its source expands to
                // at least one name.
                if (pair.Item2 != group.Value || filter.Window.Graph.ExpandGroup(filter.Source, null).Count == 0)
                    continue;

                // The relation counts as redundant only when the source is linked to exactly one
                // member, and that member is the later one.
                var linked = members.Where(filter.IsLinkedFromSource).ToArray();
                if (linked.Length != 1 || linked[0] != last)
                    continue;

                var range = filter.Window.Graph.SpanRangeOf(filter.Source);
                // The pair is excluded only if the source's span lies wholly inside the window and
                // some blocked pair passes IsValidWindowPair.
                if (range.HasValue
                    && range.Value.Item1 >= filter.Window.Graph.SpanByName[filter.Window.Kind].End
                    && range.Value.Item2 <= filter.Window.Graph.SpanByName[last].Start
                    && filter.Window.Graph.BlockedPairs.Any(filter.IsValidWindowPair))
                    filter.Window.Graph.ExcludedPairs.Add((filter.Source, group.Value));
            }
        }

        // If nothing was excluded, the original line is returned with false.
        if (graph.ExcludedPairs.Count == 0)
            return (line, false);

        var result = line with { Labels = line.Labels.Where(graph.IsNotBlockedPair).ToArray() };
        return (result, true);
    }
}
