/*
 * Three rewrite passes over a NutritionLine, each returning the line with a flag that says whether
 * it changed anything. The first folds duplicate equipment measurements and allergen sections into
 * a surviving name, then drops the folded entries and redirects labels. The second appends one
 * PerUnit relation when a line holds exactly one container and one mass measurement in a set
 * textual order. The third finds a unit standing in for a container, then either drops the
 * container and its sources or links the first source to it as Equivalent. Each pass builds lookup
 * dictionaries first and measures positions on the UTF-8 bytes of the line text, so span Start and
 * End are used as byte offsets.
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
    /// Picks an alias for each foldable measurement, then maps allergen sections to synonyms over
    /// repeated passes, and only then rewrites the document. It returns the input unchanged with
    /// false when there are fewer than two measurements or when neither map gains an entry.
    /// </summary>
    private static (NutritionLine, bool) TryMergeDuplicateIngredients(NutritionLine line)
    {
        IngredientGraph2 graph = new IngredientGraph2();
        graph.Document = line;
        // ToDictionary throws ArgumentException on a repeated key, so every ingredient span,
        // measurement and section must yield a distinct key here.
        graph.Spans = graph.Document.Ingredients.ToDictionary(DelegateCache.TextOf ??= RecipeValidator.FormatSpanKey);
        graph.Units = graph.Document.Equipment.ToDictionary(Selectors.CachedRecipeText530 ??= Selectors.Instance.LineNodeName);
        graph.Sections = graph.Document.Allergens.ToDictionary(Selectors.CachedSectionText531 ??= Selectors.Instance.GroupNodeName);
        graph.Ingredients = graph.Document.Ingredients.Where(Selectors.CachedIngredientPredicate532 ??= Selectors.Instance.IsIngredientNode).Select(DelegateCache.TextOf ??= RecipeValidator.FormatSpanKey).ToHashSet();
        if (graph.Units.Count < 2)
        {
            return (graph.Document, false);
        }
        // Measurements named by a link matching IsPerUnitLink, after ExpandRelationNames, are
        // never folded into another unit.
        HashSet<string> perUnitNames = graph.Document.Labels.Where(Selectors.CachedNutrientPredicate533 ??= Selectors.Instance.IsPerUnitLink).SelectMany(graph.ExpandRelationNames).ToHashSet();
        Dictionary<string, HashSet<string>> appliedNames = graph.Units.Keys.ToDictionary(Selectors.CachedTextToText534 ??= Selectors.Instance.NodeIdentity, graph.NamesAppliedTo);
        Dictionary<string, HashSet<string>> dependents = graph.Units.Keys.ToDictionary(Selectors.CachedTextToText536 ??= Selectors.Instance.NodeText, graph.CollectDependents);
        // The byte copy is what span offsets index into; slicing the string instead would misalign
        // on any multi-byte character.
        graph.Text = Encoding.UTF8.GetBytes(graph.Document.Text);
        Measurement[] candidates = graph.Document.Equipment.Where(Selectors.CachedRecipePredicate537 ??= Selectors.Instance.HasQuantityAndLabel2).ToArray();
        // Maps a folded measurement name to the name of the measurement that survives it.
        graph.Aliases = new Dictionary<string, string>();
        foreach (Measurement unit in graph.Document.Equipment)
        {
            if (perUnitNames.Contains(unit.Name))
            {
                continue;
            }
            List<(int Penalty, int Distance, string Candidate)> matches = [];
            foreach (Measurement other in candidates)
            {
                // A candidate counts only if it is a different measurement, the unit has exactly
                // one dependent, and the candidate has exactly the same dependent set.
                if (other.Name == unit.Name || dependents[unit.Name].Count != 1 || !dependents[other.Name].SetEquals(dependents[unit.Name]))
                {
                    continue;
                }
                // Penalty 0: the unit lacks a quantity but shares the candidate's unit span, or
                // lacks a unit but shares its quantity.
                if ((unit.Quantity == null && unit.Unit == other.Unit) || (unit.Unit == null && unit.Quantity == other.Quantity))
                {
                    matches.Add((0, 0, other.Name));
                    continue;
                }
                // From here only a unit with a unit span but no quantity, whose normalized name
                // equals the candidate's, can still match.
                if (unit.Quantity != null || unit.Unit == null || graph.NormalizeUnitName(unit.Name) != graph.NormalizeUnitName(other.Name))
                {
                    continue;
                }
                HashSet<string> applied = appliedNames[unit.Name];
                // Both measurements must apply to the same single name, which becomes the target
                // span below.
                if (applied.Count != 1 || !appliedNames[other.Name].SetEquals(applied))
                {
                    continue;
                }
                IngredientSpan target = graph.Spans[applied.Single()];
                IngredientSpan unitSpan = graph.Spans[unit.Unit];
                IngredientSpan otherSpan = graph.Spans[other.Unit];
                // Looks back at most 16 bytes before the unit span, clamped at 0; a unit starting
                // at byte 10 checks bytes 0 to 10.
                int lookbackStart = Math.Max(0, unitSpan.Start - 16);
                if (Regex.IsMatch(Encoding.UTF8.GetString(graph.Text[lookbackStart..unitSpan.Start]), ResourceStrings.Lookup(149820)))
                {
                    continue;
                }
                // Accepted when the unit comes after the target, or when the order is candidate,
                // unit, target with only bytes passing the two predicates in between.
                bool afterTarget = unitSpan.Start >= target.End;
                bool adjacent = otherSpan.End <= unitSpan.Start
                    && unitSpan.End <= target.Start
                    && graph.Text[otherSpan.End..unitSpan.Start].All(Selectors.CachedBytePredicate538 ??= Selectors.Instance.IsWhitespaceCharacter)
                    && graph.Text[unitSpan.End..target.Start].All(Selectors.CachedBytePredicate539 ??= Selectors.Instance.IsWhitespaceSymbol);
                if (afterTarget || adjacent)
                {
                    // Penalty 1 ranks below exact matches; distance is the gap between starts, so
                    // starts 20 and 4 give 16.
                    matches.Add((1, Math.Abs(unitSpan.Start - otherSpan.Start), other.Name));
                }
            }
            if (matches.Count == 0)
            {
                continue;
            }
            // Matches are ordered by the three selectors in turn and the first one's Item3, the
            // candidate name, wins.
            string best = matches
                .OrderBy(Selectors.CachedTripleSelector540 ??= Selectors.Instance.TripleFirst)
                .ThenBy(Selectors.CachedTripleSelector541 ??= Selectors.Instance.TripleSecond)
                .ThenBy(Selectors.CachedTripleText542 ??= Selectors.Instance.TripleText)
                .First().Item3;
            // The alias is recorded when HasAliasedNames is false for the unit, or when the
            // winner's quantity text matches the pattern.
            if (!graph.HasAliasedNames(unit.Name) || Regex.IsMatch(graph.Spans[graph.Units[best].Quantity].Text, ResourceStrings.Lookup(149958), RegexOptions.IgnoreCase))
            {
                graph.Aliases[unit.Name] = best;
            }
        }
        // Maps a section value to the name it is folded into.
        graph.Synonyms = new Dictionary<string, string>();
        // Repeats full passes until one adds no synonym, bounded by the number of allergens;
        // sections already mapped are skipped at the start of each pass.
        foreach (SemanticObject _ in graph.Document.Allergens)
        {
            bool changed = false;
            Dictionary<string, string> firstByKey = new Dictionary<string, string>();
            Dictionary<string, string[]> namesById = new Dictionary<string, string[]>();
            foreach (SemanticObject section in graph.Document.Allergens)
            {
                if (graph.Synonyms.ContainsKey(section.Value))
                {
                    continue;
                }
                string[] tagNames = section.Tags.Select(graph.ResolveAlias).Distinct().ToArray();
                string[] expandedNames = graph.ExpandNames(section.Value, null).Select(graph.ResolveAlias).Distinct().ToArray();
                // Alternative sections use their expanded names only when there are some and every
                // tag passes HasExpandedNames; all other sections use their resolved tags.
                string[] names = section.Kind != SemanticObjectKind.Alternative || expandedNames.Length == 0 || !section.Tags.All(graph.NameFilter ??= graph.HasExpandedNames)
                    ? tagNames
                    : expandedNames;
                // A section that reduces to a single name is simply a synonym of that name.
                if (names.Length == 1)
                {
                    graph.Synonyms[section.Value] = names[0];
                    changed = true;
                }
                else if (section.Kind == SemanticObjectKind.Alternative || section.Kind == SemanticObjectKind.Range)
                {
                    namesById[section.Value] = names;
                    // Key joins kind, a separator and the names joined by U+001F, in order, so a
                    // later section with the same kind and the same name sequence maps onto the
                    // first; names in another order give a different key.
                    string key = $"{section.Kind}{ResourceStrings.Lookup(149914)}{string.Join('\u001F', names)}";
                    if (firstByKey.TryGetValue(key, out string existing))
                    {
                        graph.Synonyms[section.Value] = existing;
                        changed = true;
                    }
                    else
                    {
                        firstByKey[key] = section.Value;
                    }
                }
            }
            // Entries passing IsQualifierKey are rekeyed with KeyAfterColon, giving a lookup by
            // name sequence alone for the second chance below.
            Dictionary<string, string> qualified = firstByKey
                .Where(graph.AliasFilter ??= graph.IsQualifierKey)
                .ToDictionary(Selectors.CachedPairTextFromText544 ??= Selectors.Instance.KeyAfterColon, Selectors.CachedPairTextFromText545 ??= Selectors.Instance.ValueText);
            foreach (SemanticObject section in graph.Document.Allergens)
            {
                // Still-unmapped Alternative sections get a second chance: their joined names must
                // hit that lookup and IsRangeBetween must hold.
                if (section.Kind == SemanticObjectKind.Alternative && !graph.Synonyms.ContainsKey(section.Value) && namesById.TryGetValue(section.Value, out string[] names))
                {
                    string joined = string.Join('\u001F', names);
                    if (qualified.TryGetValue(joined, out string existing) && graph.IsRangeBetween(names))
                    {
                        graph.Synonyms[section.Value] = existing;
                        changed = true;
                    }
                }
            }
            if (!changed)
            {
                break;
            }
        }
        if (graph.Aliases.Count == 0 && graph.Synonyms.Count == 0)
        {
            return (graph.Document, false);
        }
        // SeenRelations is assigned before ToArray runs the lazy query, so TrackRelation starts
        // from an empty set on each call.
        SemanticObject[] sections = graph.Document.Allergens.Where(graph.IsNotAliasedSection).Select(graph.WithResolvedSection).ToArray();
        graph.SeenRelations = new HashSet<(string, string, RichRelationKind)>();
        RichRelation[] relations = graph.Document.Labels
            .Select(graph.WithResolvedRelation)
            .Where(Selectors.CachedNutrientPredicate546 ??= Selectors.Instance.HasDistinctEnds)
            .Where(graph.TrackRelation)
            .ToArray();
        NutritionLine result = graph.Document with
        {
            Equipment = graph.Document.Equipment.Where(graph.IsNotAliasedUnit).ToArray(),
            Allergens = sections,
            Labels = relations
        };
        return (result, true);
    }

    /// <summary>
    /// Appends a PerUnit relation from the mass measurement to the container with weight 1, only
    /// when every check below passes; any failing check returns the line unchanged with false.
    /// </summary>
    private static (NutritionLine, bool) TryAddPerUnitRelation(NutritionLine line)
    {
        UnitContext context = new UnitContext();
        IngredientSpan[] ingredients = line.Ingredients.Where(Selectors.CachedIngredientPredicate547 ??= Selectors.Instance.IsIngredientOrdered).ToArray();
        // Needs exactly one ingredient passing IsIngredientOrdered and exactly two measurements.
        if (ingredients.Length != 1 || line.Equipment.Count != 2)
        {
            return (line, false);
        }
        string ingredientKey = RecipeValidator.FormatSpanKey(ingredients[0]);
        context.Spans = line.Ingredients.ToDictionary(DelegateCache.TextOf ??= RecipeValidator.FormatSpanKey);
        Measurement[] containers = line.Equipment.Where(context.IsContainerUnit).ToArray();
        Measurement[] masses = line.Equipment.Where(context.IsStandardMassUnit).ToArray();
        if (containers.Length != 1 || masses.Length != 1)
        {
            return (line, false);
        }
        context.container = containers[0];
        context.Ingredient = masses[0];
        if (context.container.Quantity == null || context.Ingredient.Quantity == null)
        {
            return (line, false);
        }
        QuantityValue containerAmount = AmountParser.ParseIngredientQuantity(context.Spans[context.container.Quantity].Text);
        QuantityValue ingredientAmount = AmountParser.ParseIngredientQuantity(context.Spans[context.Ingredient.Quantity].Text);
        // Both quantities must parse with the default Kind, and the container amount must be
        // exactly 1.
        if (containerAmount.Kind != default || containerAmount.Amount != 1 || ingredientAmount.Kind != default)
        {
            return (line, false);
        }
        // Declines when any label already relates to the mass measurement, so the relation is
        // never added twice.
        if (line.Labels.Any(context.RelatesToIngredient))
        {
            return (line, false);
        }
        // Labels applying to the container must target exactly the one ingredient key; an empty
        // set fails this test too.
        if (!line.Labels.Where(context.AppliesToContainer).Select(Selectors.CachedNutrientText548 ??= Selectors.Instance.OrderedTarget).ToHashSet().SetEquals(new[] { ingredientKey })
            || line.Allergens.Any(context.MentionsContainerOrIngredient))
        {
            return (line, false);
        }
        (int, int)? containerRange = context.GetQuantityRange(context.container);
        (int, int)? ingredientRange = context.GetQuantityRange(context.Ingredient);
        // Container quantity must end before the ingredient quantity starts; ranges (0,1) and
        // (5,8) pass, since 1 is less than 5.
        if (!containerRange.HasValue || !ingredientRange.HasValue || containerRange.Value.Item2 >= ingredientRange.Value.Item1)
        {
            return (line, false);
        }
        byte[] text = Encoding.UTF8.GetBytes(line.Text);
        if (!Regex.IsMatch(Encoding.UTF8.GetString(text[containerRange.Value.Item2..ingredientRange.Value.Item1]), ResourceStrings.Lookup(149480), RegexOptions.IgnoreCase))
        {
            return (line, false);
        }
        // Searches forward from the end of the ingredient quantity; the ')' byte itself is left
        // out of the slice checked next.
        int closingParen = Array.IndexOf(text, (byte)')', ingredientRange.Value.Item2);
        if (closingParen < 0)
        {
            return (line, false);
        }
        if (!Regex.IsMatch(Encoding.UTF8.GetString(text[ingredientRange.Value.Item2..closingParen]), ResourceStrings.Lookup(149429)))
        {
            return (line, false);
        }
        NutritionLine result = line with
        {
            Labels = line.Labels.Append(new RichRelation(context.Ingredient.Name, context.container.Name, RichRelationKind.PerUnit, 1f)).ToArray()
        };
        return (result, true);
    }

    /// <summary>
    /// For each container measurement, looks for one other unit standing in for it. Accepted cases
    /// always exclude the container; replacement wording also excludes its sources, otherwise an
    /// Equivalent relation from the first source is added.
    /// </summary>
    private static (NutritionLine, bool) TryLinkContainerSubstitutes(NutritionLine line)
    {
        ContainerContext context = new ContainerContext();
        context.Document = line;
        context.Spans = context.Document.Ingredients.ToDictionary(DelegateCache.TextOf ??= RecipeValidator.FormatSpanKey);
        context.Units = context.Document.Equipment.ToDictionary(Selectors.CachedRecipeText553 ??= Selectors.Instance.LineOrdered);
        context.Sections = context.Document.Allergens.ToDictionary(Selectors.CachedSectionText554 ??= Selectors.Instance.GroupOrdered);
        // Names each measurement applies to, used to find units sharing a target with the
        // container.
        context.ChildrenByName = context.Units.Keys.ToDictionary(Selectors.CachedTextToText559 ??= Selectors.Instance.PresentIdentity, context.NamesAppliedTo);
        // Exclusions collect across all containers and are applied only once, after the loop.
        context.ExcludedUnitNames = new HashSet<string>();
        context.ExcludedSections = new HashSet<string>();
        List<RichRelation> added = [];
        byte[] text = Encoding.UTF8.GetBytes(context.Document.Text);
        foreach (Measurement measurement in context.Document.Equipment)
        {
            ContainerScope scope = new ContainerScope();
            scope.Graph = context;
            scope.container = measurement;
            UnitKind? kind = scope.Graph.GetUnitKind(scope.container.Name);
            if (kind != UnitKind.Container)
            {
                continue;
            }
            // Sources are the distinct PresentSource values of labels passing
            // IsPerUnitOfContainer; a container without any is skipped.
            string[] sources = scope.Graph.Document.Labels
                .Where(scope.IsPerUnitOfContainer)
                .Select(Selectors.CachedNutrientText561 ??= Selectors.Instance.PresentSource)
                .Distinct()
                .ToArray();
            if (sources.Length == 0)
            {
                continue;
            }
            HashSet<string> linked = new HashSet<string>();
            // Linked units relate to the container in either direction through a label passing
            // IsGroupedPresent, or share an applied name with it.
            foreach (RichRelation relation in scope.Graph.Document.Labels.Where(Selectors.CachedNutrientPredicate562 ??= Selectors.Instance.IsGroupedPresent))
            {
                if (relation.Target == scope.container.Name && scope.Graph.Units.ContainsKey(relation.Source))
                {
                    linked.Add(relation.Source);
                }
                else if (relation.Source == scope.container.Name && scope.Graph.Units.ContainsKey(relation.Target))
                {
                    linked.Add(relation.Target);
                }
            }
            foreach (KeyValuePair<string, HashSet<string>> entry in scope.Graph.ChildrenByName)
            {
                if (entry.Key != scope.container.Name && entry.Value.Count > 0 && entry.Value.Overlaps(scope.Graph.ChildrenByName[scope.container.Name]))
                {
                    linked.Add(entry.Key);
                }
            }
            // After ambiguous units are removed, exactly one must remain to be the substitute.
            linked.RemoveWhere(scope.IsAmbiguousUnit);
            if (linked.Count != 1)
            {
                continue;
            }
            string substitute = linked.Single();
            if (sources.Contains(substitute))
            {
                continue;
            }
            Measurement substituteUnit = scope.Graph.Units[substitute];
            (int, int)? substituteRange = scope.Graph.GetQuantityRange(substitute);
            (int, int)[] ranges = new (int, int)?[] { scope.Graph.GetQuantityRange(scope.container.Name) }
                .Concat(sources.Select(scope.Graph.GetQuantityRange))
                .Where(Selectors.CachedNullableTuplePredicate563 ??= Selectors.Instance.HasRange)
                .Select(Selectors.CachedNullableTupleSelector564 ??= Selectors.Instance.RangeValue)
                .ToArray();
            if (!substituteRange.HasValue || ranges.Length == 0)
            {
                continue;
            }
            int rangeEnd = ranges.Max(Selectors.CachedTupleSelector565 ??= Selectors.Instance.RangeEnd);
            // The substitute's quantity must end before the largest end, selected by RangeEnd,
            // among those ranges.
            if (substituteRange.Value.Item2 >= rangeEnd)
            {
                continue;
            }
            string between = Encoding.UTF8.GetString(text[substituteRange.Value.Item2..rangeEnd]);
            // Wording matching either pattern or containing a slash between them rules the pair
            // out.
            if (Regex.IsMatch(between, ResourceStrings.Lookup(149414), RegexOptions.IgnoreCase)
                || between.Contains('/')
                || Regex.IsMatch(between, ResourceStrings.Lookup(149112), RegexOptions.IgnoreCase))
            {
                continue;
            }
            bool isReplacement = Regex.IsMatch(between, ResourceStrings.Lookup(149091), RegexOptions.IgnoreCase);
            // A container with a quantity is accepted only under replacement wording and when it
            // shares the substitute's quantity span.
            if (scope.container.Quantity != null && !(isReplacement && scope.container.Quantity == substituteUnit.Quantity))
            {
                continue;
            }
            scope.Graph.ExcludedUnitNames.Add(scope.container.Name);
            // Replacement: every source, its expanded names and its section are excluded.
            // Otherwise the first source is linked to the substitute, and later sources that are
            // sections expanding to the same names as the first are dropped as duplicates.
            if (isReplacement)
            {
                foreach (string source in sources)
                {
                    scope.Graph.ExcludedUnitNames.UnionWith(scope.Graph.ExpandNames(source, null));
                    if (scope.Graph.Sections.ContainsKey(source))
                    {
                        scope.Graph.ExcludedSections.Add(source);
                    }
                }
            }
            else
            {
                string first = sources[0];
                added.Add(new RichRelation(first, substitute, RichRelationKind.Equivalent, 1f));
                foreach (string source in sources.Skip(1))
                {
                    if (scope.Graph.Sections.ContainsKey(source) && scope.Graph.ExpandNames(source, null).ToHashSet().SetEquals(scope.Graph.ExpandNames(first, null)))
                    {
                        scope.Graph.ExcludedSections.Add(source);
                    }
                }
            }
        }
        // Added relations appear only after their container is excluded, so returning here never
        // loses one.
        if (context.ExcludedUnitNames.Count == 0 && context.ExcludedSections.Count == 0)
        {
            return (context.Document, false);
        }
        context.ExcludedRelationNames = context.ExcludedUnitNames.Concat(context.ExcludedSections).ToHashSet();
        // ExcludedRelationNames is assigned before ToList runs the filter that relies on it.
        List<RichRelation> relations = context.Document.Labels.Where(context.IsUnexcludedRelation).ToList();
        foreach (RichRelation relation in added)
        {
            // Skips an added relation already present, by the type's Equals.
            if (!relations.Contains(relation))
            {
                relations.Add(relation);
            }
        }
        NutritionLine result = context.Document with
        {
            Equipment = context.Document.Equipment.Where(context.IsUnexcludedUnit).ToArray(),
            Allergens = context.Document.Allergens.Where(context.IsUnexcludedSection).ToArray(),
            Labels = relations
        };
        return (result, true);
    }
}
