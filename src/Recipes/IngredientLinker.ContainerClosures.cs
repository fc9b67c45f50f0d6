/*
 * Small helper classes hold state for LINQ predicates and projections over a recipe's semantic
 * graph: relations, sections whose Tags list member names, measurements, and ingredient spans that
 * index a UTF-8 byte buffer. A caller builds a helper, sets its fields, and passes one of its
 * methods as a delegate to Where, Select, Any or SelectMany. IngredientGraph2, ContainerContext
 * and NameClosure flatten a name through nested section tags down to leaf names. Each recursive
 * step copies the visited set, so cycles end but sibling branches still reach shared leaves.
 * Several helpers reach shared state through an owner or parent field, which must be set before
 * their methods run.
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
    private sealed partial class IngredientComponentFilter
    {
        /// <summary>
        /// True only for a ComponentOf relation that goes from a name inside Recipe.Tags to a name
        /// outside it, where that target names a span labelled Ingredient. The dictionary lookup
        /// comes last, so targets already rejected by the tag checks are never looked up.
        /// </summary>
        internal bool IsIngredientComponent(RichRelation relation)
        {
            return relation.Kind == RichRelationKind.ComponentOf
                   && Recipe.Tags.Contains(relation.Source)
                   && !Recipe.Tags.Contains(relation.Target)
                   && Links.SpansById.TryGetValue(relation.Target, out var span)
                   && span.Label == SpanLabel.Ingredient;
        }
    }

    /// <summary>
    /// Matches ComponentOf relations from any recipe tag except the one whose target is
    /// ExcludedName. The recipe is read through Filter, so Filter must be assigned first or
    /// IsOtherComponent throws NullReferenceException.
    /// </summary>
    private sealed class ComponentExcludeFilter
    {
        public string ExcludedName;
        public IngredientComponentFilter Filter;

        /// <summary>
        /// Unlike IsIngredientComponent, this neither checks the target's span label nor rejects
        /// targets that are themselves recipe tags.
        /// </summary>
        internal bool IsOtherComponent(RichRelation relation)
        {
            return relation.Kind == RichRelationKind.ComponentOf
                   && Filter.Recipe.Tags.Contains(relation.Source)
                   && relation.Target != ExcludedName;
        }
    }

    /// <summary>
    /// Carries the raw text and the exclusion sets that span and section predicates test against.
    /// Selector is stored but not read by any method here.
    /// </summary>
    private sealed class SpanIndexer
    {
        /// <summary>
        /// Span Start and End are byte offsets into this buffer, not character offsets.
        /// </summary>
        public byte[] Text;
        public NutritionLine Document;
        public HashSet<string> SourceNames;
        public Dictionary<string, IngredientSpan> Spans;
        public HashSet<string> ExcludedNames;
        public HashSet<string> ExcludedSections;
        public Func<IngredientSpan, string> Selector;

        /// <summary>
        /// Accepts a half-open [Start, End) range inside Text. With Text.Length 10, Start 3 and End
        /// 10 pass, End 11 fails, and Start equal to End (an empty span) passes.
        /// </summary>
        internal bool IsValidSpan(IngredientSpan span)
        {
            return span.Start >= 0 && span.End >= span.Start && span.End <= Text.Length;
        }

        /// <summary>
        /// Gathers the sources of AppliesTo labels that point at name and come from SourceNames. It
        /// projects each match through Selectors.Instance.MemberSource, and the ordinal set makes
        /// the comparison case-sensitive while collapsing duplicates.
        /// </summary>
        internal HashSet<string> NamesAppliedTo(string name)
        {
            var matcher = new AppliesToFilter3 { Owner = this, TargetName = name };

            return Document.Labels
                .Where(matcher.MatchesAppliesTo)
                .Select(Selectors.Instance.MemberSource)
                .ToHashSet(StringComparer.Ordinal);
        }

        /// <summary>
        /// Slices bytes before decoding, so a range that splits a multi-byte character decodes to
        /// replacement characters. It does no range check of its own, and a span that fails
        /// IsValidSpan makes the slice throw.
        /// </summary>
        internal string GetSpanText(IngredientSpan span)
        {
            return Encoding.UTF8.GetString(Text[span.Start..span.End]).ToLowerInvariant().Trim();
        }

        /// <summary>
        /// Exclusion is keyed by the span's formatted key from RecipeValidator.FormatSpanKey, not
        /// by a relation name.
        /// </summary>
        internal bool IsNotExcluded(IngredientSpan span)
        {
            return !ExcludedNames.Contains(RecipeValidator.FormatSpanKey(span));
        }

        internal bool IsSectionAllowed(SemanticObject section)
        {
            return !ExcludedSections.Contains(section.Value);
        }
    }

    /// <summary>
    /// Per-call state for SpanIndexer.NamesAppliedTo. The target is fixed, and the source must be
    /// one of the owner's SourceNames.
    /// </summary>
    private sealed class AppliesToFilter3
    {
        public string TargetName;
        public SpanIndexer Owner;

        internal bool MatchesAppliesTo(RichRelation relation)
        {
            return relation.Kind == RichRelationKind.AppliesTo
                   && relation.Target == TargetName
                   && Owner.SourceNames.Contains(relation.Source);
        }
    }

    /// <summary>
    /// Matches ComponentOf relations whose source equals Recipe.Value, not one of its tags. The
    /// target must name an Ingredient span.
    /// </summary>
    private sealed class ComponentIngredientFilter
    {
        public SemanticObject Recipe;
        public SpanIndexer Spans;

        internal bool IsIngredientOf(RichRelation relation)
        {
            if (relation.Kind == RichRelationKind.ComponentOf && relation.Source == Recipe.Value)
                return Spans.Spans.GetValueOrDefault(relation.Target)?.Label == SpanLabel.Ingredient;

            return false;
        }
    }

    /// <summary>
    /// Keeps spans that end at or before MaxEnd and whose key is not among the parent recipe's
    /// tags. With MaxEnd 20, a span ending at 20 is kept and one ending at 21 is dropped.
    /// </summary>
    private sealed class ComponentTailFilter
    {
        public int MaxEnd;
        public ComponentIngredientFilter Parent;

        internal bool EndsBeforeLimit(IngredientSpan span)
        {
            return span.End <= MaxEnd && !Parent.Recipe.Tags.Contains(RecipeValidator.FormatSpanKey(span));
        }
    }

    /// <summary>
    /// Uses the same range rules as SpanIndexer, but tests spans against the Aliases map instead of
    /// exclusion sets.
    /// </summary>
    private sealed class SpanTextIndexer
    {
        public byte[] Text;
        public NutritionLine Document;
        public HashSet<string> SourceNames;
        public Dictionary<string, IngredientSpan> Spans;
        public Dictionary<string, string> Aliases;

        internal bool IsValidSpanRange(IngredientSpan span)
        {
            return span.Start >= 0 && span.End >= span.Start && span.End <= Text.Length;
        }

        /// <summary>
        /// The tolerant form of text extraction. With Text.Length 5, a span 2..7 returns an empty
        /// string instead of throwing.
        /// </summary>
        internal string GetSpanTextOrEmpty(IngredientSpan span)
        {
            if (IsValidSpanRange(span))
                return Encoding.UTF8.GetString(Text[span.Start..span.End]).ToLowerInvariant().Trim();

            return string.Empty;
        }

        /// <summary>
        /// Same matching as SpanIndexer.NamesAppliedTo, but it projects with
        /// Selectors.Instance.MemberRelationSource.
        /// </summary>
        internal HashSet<string> NamesAppliedTo(string name)
        {
            var matcher = new AppliesToMatcher { Owner = this, TargetName = name };

            return Document.Labels
                .Where(matcher.MatchesAppliesToSource)
                .Select(Selectors.Instance.MemberRelationSource)
                .ToHashSet(StringComparer.Ordinal);
        }

        /// <summary>
        /// True when the span's formatted key is not an alias key.
        /// </summary>
        internal bool IsUnaliased(IngredientSpan span)
        {
            return !Aliases.ContainsKey(RecipeValidator.FormatSpanKey(span));
        }
    }

    private sealed class AppliesToMatcher
    {
        public string TargetName;
        public SpanTextIndexer Owner;

        internal bool MatchesAppliesToSource(RichRelation relation)
        {
            return relation.Kind == RichRelationKind.AppliesTo
                   && relation.Target == TargetName
                   && Owner.SourceNames.Contains(relation.Source);
        }
    }

    /// <summary>
    /// Matches Corefers relations pointing at TargetName whose source is a known span name.
    /// </summary>
    private sealed class CorefersMatcher
    {
        public string TargetName;
        public SpanTextIndexer Spans;

        internal bool IsCorefersTo(RichRelation relation)
        {
            return relation.Kind == RichRelationKind.Corefers
                   && relation.Target == TargetName
                   && Spans.Spans.ContainsKey(relation.Source);
        }
    }

    /// <summary>
    /// Finds Corefers links from SourceName to some other Ingredient span. The relation back to
    /// Parent.TargetName is skipped, so the name being resolved never counts as its own partner.
    /// </summary>
    private sealed class CorefersIngredientMatcher
    {
        public string SourceName;
        public CorefersMatcher Parent;

        internal bool IsCorefersToIngredient(RichRelation relation)
        {
            if (relation.Kind == RichRelationKind.Corefers && relation.Source == SourceName
                                                           && relation.Target != Parent.TargetName)
                return Parent.Spans.Spans.GetValueOrDefault(relation.Target)?.Label == SpanLabel.Ingredient;

            return false;
        }
    }

    /// <summary>
    /// Shared graph state. Units maps leaf measurement names, Sections maps group names to objects
    /// whose Tags list members, and Aliases and Synonyms rename nodes. Ingredients is a second leaf
    /// set used by the container-style expansion.
    /// </summary>
    private sealed class IngredientGraph2
    {
        public Dictionary<string, Measurement> Units;
        public Dictionary<string, SemanticObject> Sections;
        public HashSet<string> Ingredients;
        public NutritionLine Document;
        public Dictionary<string, IngredientSpan> Spans;
        public byte[] Text;
        public Dictionary<string, string> Aliases;
        public Dictionary<string, string> Synonyms;
        /// <summary>
        /// Keyed by source, target and kind. Two relations with the same endpoints but different
        /// kinds are both kept.
        /// </summary>
        public HashSet<(string, string, RichRelationKind)> SeenRelations;
        public Func<RichRelation, IEnumerable<string>> RelationTargetSelector;
        public Func<string, bool> NameFilter;
        public Func<KeyValuePair<string, string>, bool> AliasFilter;

        /// <summary>
        /// Names that are Units keys are leaves, section names expand into their tags, and anything
        /// else yields nothing. Example: with A tagged [u1, B] and B tagged [u2, A], A gives u1,
        /// then B gives u2 while its A branch is already visited and returns empty, so the result
        /// is [u1, u2].
        /// </summary>
        internal IReadOnlyList<string> ExpandNames(string name, HashSet<string> visited = null)
        {
            var visitor = new ExpansionVisitor { Owner = this, Visited = visited ?? new HashSet<string>() };

            // The visited check runs before the leaf test, so a name already on the current path
            // returns empty even when it is a unit.
            if (!visitor.Visited.Add(name))
                return Array.Empty<string>();

            if (Units.ContainsKey(name))
                return new[] { name };

            if (!Sections.TryGetValue(name, out var section))
                return Array.Empty<string>();

            // ExpandNext hands each tag a copy of the path set, so a leaf reached through two
            // sibling branches is found twice. Distinct removes the repeat.
            return section.Tags.SelectMany(visitor.ExpandNext).Distinct().ToArray();
        }

        /// <summary>
        /// Same recursion, but the leaves are members of Ingredients instead of Units keys.
        /// </summary>
        internal IReadOnlyList<string> ExpandNamesFromSet(string name, HashSet<string> visited = null)
        {
            var visitor = new ContainerExpansionVisitor { Owner = this, Visited = visited ?? new HashSet<string>() };

            if (!visitor.Visited.Add(name))
                return Array.Empty<string>();

            if (Ingredients.Contains(name))
                return new[] { name };

            if (!Sections.TryGetValue(name, out var section))
                return Array.Empty<string>();

            return section.Tags.SelectMany(visitor.ExpandNextByContainer).Distinct().ToArray();
        }

        internal IEnumerable<string> ExpandRelationNames(RichRelation relation)
        {
            // Each endpoint is expanded with a fresh visited set. Concat does not deduplicate, so
            // a unit under both ends appears twice.
            return ExpandNames(relation.Source).Concat(ExpandNames(relation.Target));
        }

        /// <summary>
        /// Unlike the span indexers, this matches on Source equal to name and requires the target
        /// to be an ingredient. Matches are projected through Selectors.Instance.NodeTarget.
        /// </summary>
        internal HashSet<string> NamesAppliedTo(string name)
        {
            var matcher = new AppliesToNameMatcher { Graph = this, Name = name };

            return Document.Labels
                .Where(matcher.MatchesAppliesToName)
                .Select(Selectors.Instance.NodeTarget)
                .ToHashSet();
        }

        /// <summary>
        /// Picks AppliesTo relations whose source expands, through Units, to include name, then
        /// expands each target down to Ingredients leaves. The selector is cached on first use
        /// unless a caller preset RelationTargetSelector.
        /// </summary>
        internal HashSet<string> CollectDependents(string name)
        {
            var matcher = new AppliesToResolvedMatcher { Graph = this, Name = name };

            return Document.Labels
                .Where(matcher.AppliesToNameResolved)
                .SelectMany(RelationTargetSelector ??= RelationTargets)
                .ToHashSet();
        }

        internal IEnumerable<string> RelationTargets(RichRelation relation)
        {
            return ExpandNamesFromSet(relation.Target);
        }

        internal string NormalizeUnitName(string name)
        {
            // The indexer throws KeyNotFoundException when name is not a unit. A measurement
            // without a unit returns null.
            var unitName = Units[name].Unit;

            if (unitName == null || !Spans.TryGetValue(unitName, out var span))
                return null;

            // The regex replacement runs on the lowercased text before trimming, and no range
            // check guards the slice.
            var text = Regex.Replace(
                Encoding.UTF8.GetString(Text[span.Start..span.End]).ToLowerInvariant(),
                ResourceStrings.Lookup(50539), ResourceStrings.Lookup(50445)).Trim();

            string normalized;

            // Comparisons are on the whole text, so only exact matches collapse onto a canonical
            // form and every other text passes through unchanged.
            if (text == ResourceStrings.Lookup(50443) || text == ResourceStrings.Lookup(50486))
                normalized = ResourceStrings.Lookup(50642);
            else if (text == ResourceStrings.Lookup(50476) || text == ResourceStrings.Lookup(50473)
                                                           || text == ResourceStrings.Lookup(50469))
                normalized = ResourceStrings.Lookup(50322);
            else if (text == ResourceStrings.Lookup(50649))
                normalized = ResourceStrings.Lookup(50313);
            else
                normalized = text;

            text = normalized;

            // Drops one trailing 's' unless the text ends with the protected suffix. The char
            // overload of EndsWith compares ordinally.
            if (text.EndsWith('s') && !text.EndsWith(ResourceStrings.Lookup(50309), StringComparison.Ordinal))
                text = text.Substring(0, text.Length - 1);

            // An empty result becomes null, so callers treat it the same as a missing unit.
            return text.Length != 0 ? text : null;
        }

        /// <summary>
        /// True when an Alternative or Range object in Document.Allergens expands to more than one
        /// unit and name is among them. A group whose only member is name does not count.
        /// </summary>
        internal bool HasAliasedNames(string name)
        {
            var matcher = new AlternativeRangeMatcher { Graph = this, Name = name };

            return Document.Allergens.Any(matcher.IsAlternativeOrRangeWithName);
        }

        /// <summary>
        /// Follows Aliases before Synonyms for the same key and keeps going until the name is in
        /// neither. Example: with a→b and b→a, starting at a moves to b, then back to a, where
        /// visited.Add fails, so the result is a.
        /// </summary>
        internal string ResolveAlias(string name)
        {
            var visited = new HashSet<string>();

            while ((Aliases.ContainsKey(name) || Synonyms.ContainsKey(name)) && visited.Add(name))
                name = Aliases.GetValueOrDefault(name, Synonyms.GetValueOrDefault(name, name));

            return name;
        }

        /// <summary>
        /// Both names must resolve to units whose Quantity names a known span. A non-unit, a
        /// missing quantity or an unknown span returns false immediately.
        /// </summary>
        internal bool IsRangeBetween(IReadOnlyList<string> names)
        {
            if (names.Count != 2)
                return false;

            var spans = new List<IngredientSpan>();

            foreach (var name in names)
            {
                if (!Units.TryGetValue(ResolveAlias(name), out var measurement) || measurement.Quantity == null
                    || !Spans.TryGetValue(measurement.Quantity, out var span))
                    return false;

                spans.Add(span);
            }

            // Both names sharing one quantity span is a single value, not a range.
            if (RecipeValidator.FormatSpanKey(spans[0]) == RecipeValidator.FormatSpanKey(spans[1]))
                return false;

            spans.Sort(Selectors.Instance.CompareSpans);

            // Overlapping spans have no gap text to test. For spans [0,3) and [2,5), 3 > 2 returns
            // false.
            if (spans[0].End > spans[1].Start)
                return false;

            // Only the bytes strictly between the two quantities are matched, and case is ignored.
            return Regex.IsMatch(Encoding.UTF8.GetString(Text[spans[0].End..spans[1].Start]),
                ResourceStrings.Lookup(50304), RegexOptions.IgnoreCase);
        }

        internal bool HasExpandedNames(string name)
        {
            return ExpandNames(name).Count > 0;
        }

        internal bool IsQualifierKey(KeyValuePair<string, string> pair)
        {
            // The interpolated enum renders as its member name, so keys must start with the Range
            // kind's name followed by the separator. The value must not itself be a synonym key.
            return pair.Key.StartsWith($"{SemanticObjectKind.Range}{ResourceStrings.Lookup(50008)}",
                       StringComparison.Ordinal)
                   && !Synonyms.ContainsKey(pair.Value);
        }

        internal bool IsNotAliasedSection(SemanticObject section)
        {
            return !Synonyms.ContainsKey(section.Value);
        }

        /// <summary>
        /// The with-expression makes a copy, so the source object's Tags stay untouched. Two tags
        /// that resolve to the same name collapse into one.
        /// </summary>
        internal SemanticObject WithResolvedSection(SemanticObject section)
        {
            var copy = section with
            {
                Tags = section.Tags.Select(ResolveAlias).Distinct().ToArray()
            };

            return copy;
        }

        /// <summary>
        /// Both endpoints are resolved into a copy, which can make relations that differed before
        /// resolution equal afterwards. TrackRelation then drops the later one.
        /// </summary>
        internal RichRelation WithResolvedRelation(RichRelation relation)
        {
            var copy = relation with
            {
                Source = ResolveAlias(relation.Source),
                Target = ResolveAlias(relation.Target)
            };

            return copy;
        }

        /// <summary>
        /// Returns true only the first time a triple is seen. Used as a Where predicate, it keeps
        /// the first occurrence and drops repeats.
        /// </summary>
        internal bool TrackRelation(RichRelation relation)
        {
            return SeenRelations.Add((relation.Source, relation.Target, relation.Kind));
        }

        internal bool IsNotAliasedUnit(Measurement measurement)
        {
            return !Aliases.ContainsKey(measurement.Name);
        }
    }

    /// <summary>
    /// Copying Visited gives each child branch its own path set, so it records ancestors only and
    /// not everything seen so far.
    /// </summary>
    private sealed class ExpansionVisitor
    {
        public HashSet<string> Visited;
        public IngredientGraph2 Owner;

        internal IEnumerable<string> ExpandNext(string name)
        {
            return Owner.ExpandNames(name, new HashSet<string>(Visited));
        }
    }

    private sealed class ContainerExpansionVisitor
    {
        public HashSet<string> Visited;
        public IngredientGraph2 Owner;

        internal IEnumerable<string> ExpandNextByContainer(string name)
        {
            return Owner.ExpandNamesFromSet(name, new HashSet<string>(Visited));
        }
    }

    private sealed class AppliesToNameMatcher
    {
        public string Name;
        public IngredientGraph2 Graph;

        /// <summary>
        /// Matches AppliesTo relations from Name whose target is an ingredient leaf.
        /// </summary>
        internal bool MatchesAppliesToName(RichRelation relation)
        {
            return relation.Kind == RichRelationKind.AppliesTo
                   && relation.Source == Name
                   && Graph.Ingredients.Contains(relation.Target);
        }
    }

    private sealed class AppliesToResolvedMatcher
    {
        public string Name;
        public IngredientGraph2 Graph;

        /// <summary>
        /// Expands every AppliesTo source on each call, so the cost grows with the depth of the
        /// section nesting.
        /// </summary>
        internal bool AppliesToNameResolved(RichRelation relation)
        {
            return relation.Kind == RichRelationKind.AppliesTo
                   && Graph.ExpandNames(relation.Source).Contains(Name);
        }
    }

    private sealed class AlternativeRangeMatcher
    {
        public string Name;
        public IngredientGraph2 Graph;

        internal bool IsAlternativeOrRangeWithName(SemanticObject section)
        {
            // The expansion is computed twice per candidate, once for the membership test and once
            // for the count.
            return section.Kind is SemanticObjectKind.Alternative or SemanticObjectKind.Range
                   && Graph.ExpandNames(section.Value).Contains(Name)
                   && Graph.ExpandNames(section.Value).Count > 1;
        }
    }

    /// <summary>
    /// Compares one ingredient measurement against one container measurement. Both must be set
    /// before the name predicates run.
    /// </summary>
    private sealed class UnitContext
    {
        public Dictionary<string, IngredientSpan> Spans;
        public Measurement Ingredient;
        public Measurement container;
        public Func<string, bool> NameMatcher;

        /// <summary>
        /// Null when the measurement has no unit name or that name has no span.
        /// </summary>
        internal UnitKind? GetUnitKind(Measurement measurement)
        {
            if (measurement.Unit != null)
                return Spans.GetValueOrDefault(measurement.Unit)?.Unit;

            return null;
        }

        /// <summary>
        /// A null kind compares unequal to Container, so a measurement without a unit is never a
        /// container.
        /// </summary>
        internal bool IsContainerUnit(Measurement measurement)
        {
            return GetUnitKind(measurement) == UnitKind.Container;
        }

        internal bool IsStandardMassUnit(Measurement measurement)
        {
            return GetUnitKind(measurement) == UnitKind.StandardMass;
        }

        internal bool RelatesToIngredient(RichRelation relation)
        {
            return relation.Source == Ingredient.Name || relation.Target == Ingredient.Name;
        }

        internal bool AppliesToContainer(RichRelation relation)
        {
            return relation.Kind == RichRelationKind.AppliesTo && relation.Source == container.Name;
        }

        internal bool MentionsContainerOrIngredient(SemanticObject section)
        {
            // Caches the name predicate delegate on first use and reuses it on later calls.
            return section.Tags.Any(NameMatcher ??= IsContainerOrIngredientName);
        }

        internal bool IsContainerOrIngredientName(string name)
        {
            return name == container.Name || name == Ingredient.Name;
        }

        /// <summary>
        /// Collects the quantity and unit spans that exist. The result runs from the smallest
        /// OrderedStart to the largest OrderedEnd among them.
        /// </summary>
        internal (int, int)? GetQuantityRange(Measurement measurement)
        {
            var spans = new[] { measurement.Quantity, measurement.Unit }
                .Where(Selectors.Instance.IsNotNullText2)
                .Select(GetSpanByName)
                .Where(Selectors.Instance.IsNotNullSpan)
                .Cast<IngredientSpan>()
                .ToArray();

            // Both parts are required. A measurement missing either its quantity or its unit span
            // yields null.
            if (spans.Length != 2)
                return null;

            return (spans.Min(Selectors.Instance.OrderedStart), spans.Max(Selectors.Instance.OrderedEnd));
        }

        internal IngredientSpan GetSpanByName(string name)
        {
            return Spans.GetValueOrDefault(name);
        }
    }

    /// <summary>
    /// Expands names to Units leaves and turns them into text ranges and unit kinds, with exclusion
    /// sets for relations, units and sections.
    /// </summary>
    private sealed class ContainerContext
    {
        public Dictionary<string, Measurement> Units;
        public Dictionary<string, SemanticObject> Sections;
        public Dictionary<string, IngredientSpan> Spans;
        public NutritionLine Document;
        public Dictionary<string, HashSet<string>> ChildrenByName;
        public HashSet<string> ExcludedRelationNames;
        public HashSet<string> ExcludedUnitNames;
        public HashSet<string> ExcludedSections;
        public Func<string, bool> NameFilter;

        /// <summary>
        /// Same path-copying, cycle-safe expansion as IngredientGraph2.ExpandNames, with Units keys
        /// as the leaves.
        /// </summary>
        internal IReadOnlyList<string> ExpandNames(string name, HashSet<string> visited = null)
        {
            var visitor = new QuantityExpansionVisitor { Owner = this, Visited = visited ?? new HashSet<string>() };

            if (!visitor.Visited.Add(name))
                return Array.Empty<string>();

            if (Units.ContainsKey(name))
                return new[] { name };

            if (!Sections.TryGetValue(name, out var section))
                return Array.Empty<string>();

            return section.Tags.SelectMany(visitor.ExpandNextName).Distinct().ToArray();
        }

        /// <summary>
        /// Unlike UnitContext.GetQuantityRange, any present part counts. The range spans every
        /// quantity and unit span under the name, and it is null only when none exists.
        /// </summary>
        internal (int, int)? GetQuantityRange(string name)
        {
            var spans = ExpandNames(name)
                .SelectMany(GetQuantityNames)
                .Where(Selectors.Instance.IsPresent)
                .Select(GetSpanByName)
                .Where(Selectors.Instance.IsPresentSpan)
                .Cast<IngredientSpan>()
                .ToArray();

            if (spans.Length != 0)
                return (spans.Min(Selectors.Instance.PresentStart), spans.Max(Selectors.Instance.PresentEnd));

            return null;
        }

        internal IEnumerable<string> GetQuantityNames(string name)
        {
            // The indexer is safe here because names come from ExpandNames, whose leaves are Units
            // keys. Null quantity or unit names are removed by the next filter.
            var measurement = Units[name];

            return new[] { measurement.Quantity, measurement.Unit };
        }

        internal IngredientSpan GetSpanByName(string name)
        {
            return Spans.GetValueOrDefault(name);
        }

        internal UnitKind? GetUnitKind(string name)
        {
            // Throws KeyNotFoundException for a name that is not a unit.
            var unitName = Units[name].Unit;

            if (unitName != null)
                return Spans.GetValueOrDefault(unitName)?.Unit;

            return null;
        }

        internal HashSet<string> NamesAppliedTo(string name)
        {
            var filter = new AppliesToNameFilter { Name = name };

            return Document.Labels
                .Where(filter.MatchesAppliesToSource)
                .Select(Selectors.Instance.PresentTarget)
                .ToHashSet();
        }

        internal bool IsStandardMassName(string name)
        {
            return GetUnitKind(name) == UnitKind.StandardMass;
        }

        internal bool IsUnexcludedRelation(RichRelation relation)
        {
            // Excluding either endpoint rejects the relation.
            return !ExcludedRelationNames.Contains(relation.Source) && !ExcludedRelationNames.Contains(relation.Target);
        }

        internal bool IsUnexcludedUnit(Measurement measurement)
        {
            return !ExcludedUnitNames.Contains(measurement.Name);
        }

        internal bool IsUnexcludedSection(SemanticObject section)
        {
            return !ExcludedSections.Contains(section.Value);
        }
    }

    private sealed class QuantityExpansionVisitor
    {
        public HashSet<string> Visited;
        public ContainerContext Owner;

        internal IEnumerable<string> ExpandNextName(string name)
        {
            return Owner.ExpandNames(name, new HashSet<string>(Visited));
        }
    }

    private sealed class AppliesToNameFilter
    {
        public string Name;

        internal bool MatchesAppliesToSource(RichRelation relation)
        {
            return relation.Kind == RichRelationKind.AppliesTo && relation.Source == Name;
        }
    }

    private sealed class ContainerScope
    {
        public Measurement container;
        public ContainerContext Graph;

        /// <summary>
        /// PerUnit relations into the container whose source units all have StandardMass kind. The
        /// Count check matters because All over an empty sequence returns true, which would accept
        /// sources that expand to nothing.
        /// </summary>
        internal bool IsPerUnitOfContainer(RichRelation relation)
        {
            if (relation.Kind == RichRelationKind.PerUnit && relation.Target == container.Name
                                                          && Graph.ExpandNames(relation.Source).Count > 0)
                return Graph.ExpandNames(relation.Source).All(Graph.NameFilter ??= Graph.IsStandardMassName);

            return false;
        }

        /// <summary>
        /// A name counts as ambiguous when it is the container itself, has a Container unit kind,
        /// or does not have exactly one child. Zero or two children both count. A name missing from
        /// Units or ChildrenByName throws.
        /// </summary>
        internal bool IsAmbiguousUnit(string name)
        {
            if (name == container.Name)
                return true;

            if (Graph.GetUnitKind(name) == UnitKind.Container)
                return true;

            return Graph.ChildrenByName[name].Count != 1;
        }
    }

    private sealed partial class NameClosure
    {
        public Dictionary<string, Measurement> IngredientsByName;
        public Dictionary<string, SemanticObject> Sections;
        public Dictionary<string, IngredientSpan> Spans;
        public IngredientSpan RootSpan;
        public HashSet<string> ExcludedIngredients;
        public HashSet<string> ExcludedGroups;
        public HashSet<string> ExcludedRelationNames;

        /// <summary>
        /// Uses the same cycle guard and path-copy recursion, with IngredientsByName keys as
        /// leaves. Tags are resolved through the scope's ResolveWithExclusions.
        /// </summary>
        internal IReadOnlyList<string> ExpandNames(string name, HashSet<string> visited = null)
        {
            var scope = new VisitedScope { Resolver = this, ExcludedIds = visited ?? new HashSet<string>() };

            if (!scope.ExcludedIds.Add(name))
                return Array.Empty<string>();

            if (IngredientsByName.ContainsKey(name))
                return new[] { name };

            if (!Sections.TryGetValue(name, out var section))
                return Array.Empty<string>();

            return section.Tags.SelectMany(scope.ResolveWithExclusions).Distinct().ToArray();
        }
    }
}
