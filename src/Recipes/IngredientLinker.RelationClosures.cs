/*
 * Helper classes here hold the state for predicates and projections over a recipe's relation
 * graph. The RichRelation filters match relations by kind, source and target. RelationResolver and
 * ExpansionState2 expand semantic objects into the known names they reach through their tags. They
 * copy the visited set for each branch so that cycles stop. CandidateValidator tests candidate
 * spans against byte offsets into UTF-8 text. NutritionAnalyzer collects related names, builds
 * MeasuredItem values, sums additive components into one mass or volume, and detects parentheses
 * around measurement spans. Callers must set each class's fields, usually through an object
 * initializer, before calling any of its methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Paprika.Shared.Nutrition;

namespace Recipes;

public static partial class IngredientLinker
{
    private sealed partial class RecipeGraphAnalyzer
    {
        /// <summary>
        /// A relation is kept only when neither end is in ExcludedNames and its target is not
        /// ProductId. A relation whose source is ProductId still passes.
        /// </summary>
        internal bool PassesFilter(RichRelation relation)
        {
            return
                !ExcludedNames.Contains(relation.Source) &&
                !ExcludedNames.Contains(relation.Target) &&
                relation.Target != ProductId;
        }
    }

    private sealed class ReachableNamesQuery
    {
        public HashSet<string> VisitedNames;
        public RecipeGraphAnalyzer Filter;

        /// <summary>
        /// Each call passes ExpandGroupMembers a fresh ordinal copy of VisitedNames, so names seen
        /// on one branch don't block a sibling branch, and VisitedNames itself is never changed
        /// here.
        /// </summary>
        internal IEnumerable<string> ExpandNames(string name)
        {
            return Filter.ExpandGroupMembers(
                name,
                new HashSet<string>(VisitedNames, StringComparer.Ordinal));
        }
    }

    private sealed class AppliesToReachableFilter
    {
        public string TargetName;
        public RecipeGraphAnalyzer Filter;

        /// <summary>
        /// Matches AppliesTo relations into TargetName whose source expands to at least one group
        /// member. The expansion starts from a null visited set, so each check stands on its own.
        /// </summary>
        internal bool IsApplicableTo(RichRelation relation)
        {
            return
                relation.Kind == RichRelationKind.AppliesTo &&
                relation.Target == TargetName &&
                Filter.ExpandGroupMembers(relation.Source, null).Count != 0;
        }
    }

    private sealed class AppliesToPairFilter
    {
        public KeyValuePair<string, Measurement> SourceEntry;
        public RecipeGraphAnalyzer Filter;

        /// <summary>
        /// Matches an AppliesTo relation that runs from the entry's key to the analyzer's
        /// ProductId.
        /// </summary>
        internal bool MatchesEntry(RichRelation relation)
        {
            return
                relation.Kind == RichRelationKind.AppliesTo &&
                relation.Source == SourceEntry.Key &&
                relation.Target == Filter.ProductId;
        }
    }

    private sealed class ListContainsFilter
    {
        public string Value;

        internal bool ContainsValue(SemanticObject semanticObject)
        {
            return semanticObject.Tags.Contains(Value);
        }
    }

    private sealed class OtherRelationFilter
    {
        public RichRelation Reference;
        public RecipeGraphAnalyzer Filter;

        internal bool IsOtherRelation(RichRelation relation)
        {
            // The reference itself is excluded by reference identity, not by value equality, so
            // another relation with identical fields still counts as other. Its target must also
            // not be one of the analyzer's ModifierSpanKeys.
            return
                !object.ReferenceEquals(relation, Reference) &&
                relation.Source == Reference.Source &&
                !Filter.ModifierSpanKeys.Contains(relation.Target);
        }
    }

    /// <summary>
    /// Flattens semantic objects into the known names they reach through their tags, and rewrites
    /// tags through Replacements.
    /// </summary>
    private sealed class RelationResolver
    {
        public HashSet<string> KnownNames;
        public Dictionary<string, SemanticObject> SemanticObjects;
        public Dictionary<string, string> Replacements;
        public Func<string, string>? ReplacementFunc;

        /// <summary>
        /// Recursion runs through ExpansionState2.ResolveNext for each tag. Example: A has tags [x,
        /// B], x is known, and B has tags [y, A] with y known. Resolving A visits A and yields x.
        /// For B it copies {A} and adds B, yields y, and gets nothing for A because A is already on
        /// the path. The result is [x, y].
        /// </summary>
        internal IReadOnlyList<string> ResolveNames(string name, HashSet<string>? visited = null)
        {
            // The state is built before the early returns, and its Visited stays null until the
            // name turns out to be a semantic object.
            var state = new ExpansionState2 { Resolver = this, Visited = visited };
            // Known names are returned as they are, before the cycle check, so a known name never
            // enters the visited set.
            if (KnownNames.Contains(name))
                return new[] { name };
            if (!SemanticObjects.TryGetValue(name, out var semanticObject))
                return Array.Empty<string>();

            state.Visited ??= new HashSet<string>(StringComparer.Ordinal);
            // Add returns false when the name is already on the current path, which breaks cycles.
            // A set passed in by the caller is changed here, not copied.
            if (!state.Visited.Add(name))
                return Array.Empty<string>();

            // ToArray forces the lazy SelectMany while state.Visited is already set, which
            // ResolveNext depends on.
            return
                semanticObject.Tags.SelectMany(state.ResolveNext)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// Pairs the object with the deduplicated set of known names that its Value resolves to,
        /// starting with a fresh cycle guard.
        /// </summary>
        internal (SemanticObject SemanticObject, HashSet<string> Names) ResolveWithClosure(
            SemanticObject semanticObject)
        {
            var names = ResolveNames(semanticObject.Value, null)
                .ToHashSet(StringComparer.Ordinal);
            return (semanticObject, names);
        }

        internal bool HasNoReplacement(SemanticObject semanticObject)
        {
            return !Replacements.ContainsKey(semanticObject.Value);
        }

        /// <summary>
        /// Returns a record copy with mapped tags, and leaves the argument unchanged. Example: tags
        /// [a, b] with Replacements {a: b} map to [b, b] and then dedupe to [b].
        /// </summary>
        internal SemanticObject ApplyReplacements(SemanticObject semanticObject)
        {
            // ReplacementFunc is filled on first use, so later calls reuse one delegate.
            var result = semanticObject with
            {
                Tags = semanticObject.Tags
                .Select(ReplacementFunc ??= LookupReplacement)
                .Distinct(StringComparer.Ordinal)
                .ToArray()
            };
            return result;
        }

        /// <summary>
        /// Performs a single lookup: names without an entry map to themselves, and replacements are
        /// not chained, so a→b plus b→c still maps a to b.
        /// </summary>
        internal string LookupReplacement(string name)
        {
            return Replacements.GetValueOrDefault(name, name);
        }
    }

    /// <summary>
    /// Binds the resolver to the current path's visited set so that each tag can be resolved as a
    /// SelectMany callback.
    /// </summary>
    private sealed class ExpansionState2
    {
        public HashSet<string>? Visited;
        public RelationResolver Resolver;

        internal IEnumerable<string> ResolveNext(string name)
        {
            // Visited is non-null here because ResolveNames fills it before enumerating. The copy
            // gives each tag its own path, so an object reached through two tags is expanded twice
            // and the results are merged by Distinct.
            return Resolver.ResolveNames(
                name,
                new HashSet<string>(Visited!, StringComparer.Ordinal));
        }
    }

    private sealed class GroupOverlapFilter
    {
        public HashSet<string> Names;
        public (SemanticObject SemanticObject, HashSet<string> Names) Reference;
        public Func<(SemanticObject SemanticObject, HashSet<string> Names), bool>? Predicate;

        /// <summary>
        /// Tests the entry's own tags against the filter's Names set, not against the entry's
        /// resolved Names.
        /// </summary>
        internal bool HasNameIn((SemanticObject SemanticObject, HashSet<string> Names) entry)
        {
            return entry.SemanticObject.Tags.Any(Names.Contains);
        }

        internal bool DiffersFromReference((SemanticObject SemanticObject, HashSet<string> Names) entry)
        {
            // Entries are compared by Value text alone, so a different object with the same Value
            // counts as the reference.
            return entry.SemanticObject.Value != Reference.SemanticObject.Value;
        }
    }

    private sealed class SymmetricPairFilter
    {
        public string Left;
        public string Right;

        /// <summary>
        /// Matches in either direction. Example: with Left "a" and Right "b", the pair ("b", {a})
        /// matches just as ("a", {b}) does.
        /// </summary>
        internal bool IsPairMatch(KeyValuePair<string, HashSet<string>> pair)
        {
            return
                Left == pair.Key && pair.Value.Contains(Right) ||
                Right == pair.Key && pair.Value.Contains(Left);
        }
    }

    /// <summary>
    /// Shared lookup tables for candidate validation. Span offsets index Utf8Bytes as bytes, not as
    /// characters.
    /// </summary>
    private sealed class SpanLookupContext
    {
        public Dictionary<string, Measurement> Measures;
        public HashSet<string> Names;
        public Dictionary<string, IngredientSpan> Spans;
        public HashSet<string> Keywords;
        public byte[] Utf8Bytes;
        public Func<string, bool>? Predicate;
        public Func<string, IngredientSpan>? SpanSelector;

        internal bool IsNotMeasure(string key)
        {
            return !Measures.ContainsKey(key);
        }

        internal IngredientSpan GetSpan(string key)
        {
            // Throws KeyNotFoundException for an unknown key, so callers must filter keys first.
            return Spans[key];
        }
    }

    /// <summary>
    /// Predicates that decide whether a candidate span may pair with Span. Every field must be set
    /// before use.
    /// </summary>
    private sealed class CandidateValidator
    {
        public string Head;
        public HashSet<(string Source, string Target, RichRelationKind Kind)> RelationTriples;
        public string Pivot;
        public List<string> ListNames;
        public HashSet<string> CommentSources;
        public IngredientSpan Span;
        public HashSet<string> ExcludedSources;
        public SpanLookupContext Context;

        internal bool IsNotHead(IngredientSpan span)
        {
            // Because && binds tighter than ||, an empty stripped text always counts as not the
            // head. Otherwise the text must differ from Head, and Head must not end with the
            // looked-up separator followed by the text.
            string text = StripNoise(span.Text);
            return
                text.Length == 0 ||
                text != Head &&
                !Head.EndsWith(ResourceStrings.Lookup(57203) + text, StringComparison.Ordinal);
        }

        internal bool NotCorefers(IngredientSpan span)
        {
            // Corefers is checked both ways, since a triple may store the pivot as either source
            // or target.
            string key = RecipeValidator.FormatSpanKey(span);
            return
                !RelationTriples.Contains((key, Pivot, RichRelationKind.Corefers)) &&
                !RelationTriples.Contains((Pivot, key, RichRelationKind.Corefers));
        }

        internal bool IsAlternativeOrRange(SemanticObject semanticObject)
        {
            // The pattern "is A or B" is applied before &&, so the kind must be Alternative or
            // Range and at least one tag must be in ListNames.
            return
                semanticObject.Kind is SemanticObjectKind.Alternative or SemanticObjectKind.Range &&
                semanticObject.Tags.Any(ListNames.Contains);
        }

        internal bool HasCommentKeyword(RichRelation relation)
        {
            // The relation's target must be a comment source, and its source must be a span
            // labelled Comment. Any other case returns false without running the regex.
            if (CommentSources.Contains(relation.Target) &&
                Context.Spans.TryGetValue(relation.Source, out var span) &&
                span.Label == SpanLabel.Comment)
            {
                // The text is lowercased with the invariant culture first, so keywords are
                // compared against lowercase match values.
                return
                    Regex.Matches(span.Text.ToLowerInvariant(), ResourceStrings.Lookup(53626))
                    .Select(Selectors.Instance.MatchValue2)
                    .Any(Context.Keywords.Contains);
            }
            return false;
        }

        internal bool NotMatchesPattern(IngredientSpan span)
        {
            // Slices the bytes from Span's end to the candidate's start. This requires Span.End ≤
            // span.Start within the array, or the range throws. Example: End 10 and Start 14
            // decode bytes 10 to 13.
            string between = Encoding.UTF8.GetString(Context.Utf8Bytes[Span.End..span.Start]);
            return !Regex.IsMatch(
                between,
                ResourceStrings.Lookup(53609),
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        internal bool NotExcluded(IngredientSpan span)
        {
            // Spans are matched by their formatted key, the same form that NotCorefers uses.
            return !ExcludedSources.Contains(RecipeValidator.FormatSpanKey(span));
        }
    }

    private sealed class SourceRelationFilter2
    {
        public string Source;
        public CandidateValidator Validator;

        /// <summary>
        /// Matches AppliesTo relations from Source whose target is one of the context's Names.
        /// </summary>
        internal bool IsAppliesToSource(RichRelation relation)
        {
            return
                relation.Kind == RichRelationKind.AppliesTo &&
                relation.Source == Source &&
                Validator.Context.Names.Contains(relation.Target);
        }
    }

    private sealed partial class NutritionAnalyzer
    {
        /// <summary>
        /// Span table keyed by name. Several methods below index it directly and throw on a missing
        /// key.
        /// </summary>
        public Dictionary<string, IngredientSpan> Spans;
        public Dictionary<string, Measurement> Ingredients;
        public List<RichRelation> Relations;
        public Dictionary<string, SemanticObject> SemanticObjects;
        public Dictionary<string, IReadOnlyList<IngredientSpan>> SpanChildren;
        public Dictionary<string, MeasurementRole> Roles;
        public Dictionary<string, MeasuredItem> Ingredients2;
        public NutritionLine Document;
        public Dictionary<string, List<MeasuredItem>> GroupedMeasurements;
        public HashSet<(string, string)> ParentPairs;
        public bool IsCompleted;
        public Dictionary<string, Ingredient2> Infos;
        public HashSet<string> PreparationWords;
        public HashSet<string> ComponentKeys;
        public HashSet<string> IngredientNames;
        public Dictionary<string, IReadOnlyList<string>> ComponentsByKey;
        public HashSet<(string, string)> ChildPairs;
        public HashSet<string> AllowedUnits;
        public HashSet<string> SkipIds;
        public HashSet<string> Additives;
        public HashSet<string> Alternatives;
        public HashSet<string> Ranges;
        public HashSet<(string, string)> ComparisonPairs;
        public byte[] TextBytes;
        public HashSet<string> ExcludedKeys;
        /// <summary>
        /// Delegate fields such as SpanOfRelation and IsAdditiveName are filled with ??= on first
        /// use, so a method-group delegate is created once per analyzer and reused. IsAdditiveName
        /// ends up holding HasNegativeQuantity.
        /// </summary>
        public Func<RichRelation, IngredientSpan>? SpanOfRelation;
        public Func<string, bool>? IsAdditiveName;
        public Func<string, string[]>? SplitNames;
        public Func<string, bool>? IsMeasureName;
        public Func<string, IngredientSpan>? SpanByName;
        public Func<RichRelation, IEnumerable<string>>? RelationNames;
        public Func<RichRelation, (RichRelation, MeasuredItem)>? RelationWithMeasure;
        public Func<RichRelation, IEnumerable<string>>? TargetNames;
        public Func<RichRelation, IReadOnlyList<MeasuredItem>>? MeasuresOfRelation;
        public Func<(RichRelation, IReadOnlyList<MeasuredItem>), IEnumerable<string>>? NamesFromPair;
        public Func<RichRelation, MeasuredItem>? MeasureOfRelation;
        public Func<string, bool>? IsIngredientName;
        public Func<string, string>? NameOf;
        public Func<string, bool>? IsKnownName;
        public Func<string, int>? OrderOf;
        public Func<IngredientSpan, bool>? IsMeasureSpan;
        public Func<IngredientSpan, bool>? IsUnitSpan;
        public Func<string, bool>? IsNumberName;
        public Func<string, Ingredient2>? InfoByName;
        public Func<string, bool>? IsCommentName;
        public Func<string, bool>? IsUnitName;
        public Func<string, IngredientSpan>? SpanByKey;
        public Func<string, IngredientSpan>? SpanByValue;
        public Func<string, bool>? IsRangeName;
        public Func<string, IngredientSpan>? SpanByLabel;
        public Func<string, int>? OrderByName;
        public Func<string, string[]>? SplitByName;
        public Func<string, IngredientSpan>? SpanBySource;
        public Func<string, IngredientSpan>? SpanByTarget;
        public Func<string, bool>? IsQuantityName;
        public Func<string, bool>? IsModifierName;
        public Func<string, bool>? IsLeafName;
        public Func<string, int>? DepthOf;
        public Func<string, bool>? IsGroupName;
        public Func<RichRelation, bool>? IsRelationSource;
        public Func<string, bool>? IsSpanKeyName;
        public Func<string, IngredientSpan>? SpanByGroup;
        public Func<string, bool>? IsHeadName;
        public Func<string, IngredientSpan>? SpanByHead;
        public Func<string, bool>? IsTailName;
        public Func<string, bool>? IsParentName;
        public Func<string, IngredientSpan>? SpanByParent;
        public Func<string, bool>? IsSiblingName;
        public Func<string, bool>? IsChildName;
        public Func<string, bool>? IsFirstName;
        public Func<string, IngredientSpan>? SpanByFirst;
        public Func<string, bool>? IsLastName;
        public Func<string, string>? NormalizeName;
        public Func<string, IEnumerable<int>>? IndicesOf;
        public Func<string, bool>? IsSecondName;
        public Func<string, Ingredient2>? InfoBySecond;
        public Func<KeyValuePair<string, Ingredient2>, bool>? IsInfoPairMatch;

        /// <summary>
        /// True only for a relation of the zero-valued kind that runs from a Modifier span to a
        /// Unit span. A missing span on either end gives a null label and so false.
        /// </summary>
        internal bool IsModifierOfUnit(RichRelation relation)
        {
            if (relation.Kind == default(RichRelationKind) &&
                Spans.GetValueOrDefault(relation.Source)?.Label == SpanLabel.Modifier)
                return Spans.GetValueOrDefault(relation.Target)?.Label == SpanLabel.Unit;
            return false;
        }

        /// <summary>
        /// Each relation maps to its source span through SpanOf, which throws if the source has no
        /// span. The shared selector then orders the spans, and OrderBy keeps ties in input order.
        /// </summary>
        internal IReadOnlyList<IngredientSpan> GroupSpansOrdered(IGrouping<string, RichRelation> group)
        {
            return group
                .Select(SpanOfRelation ??= SpanOf)
                .OrderBy(Selectors.Instance.SpanStartIndex2)
                .ToArray();
        }

        internal IngredientSpan SpanOf(RichRelation relation)
        {
            return Spans[relation.Source];
        }

        /// <summary>
        /// The result depends on Origin, which is compared against looked-up strings. Two origins
        /// can return the name itself as a leaf, and one of them can also return the targets of
        /// matching relations. Otherwise the name's semantic object tags are expanded through the
        /// filter's ReachableFrom. The visited set stops cycles.
        /// </summary>
        internal IReadOnlyList<string> CollectRelatedNames(
            string name,
            string origin,
            HashSet<string>? visited = null)
        {
            var filter = new ApplyToIngredientFilter
            {
                Index = this,
                SourceName = name,
                Origin = origin,
                Visited = visited,
            };
            // Default string equality is ordinal. The name is recorded before any leaf test, so a
            // caller's set gains it even when the name comes back as a leaf.
            filter.Visited ??= new HashSet<string>();
            if (!filter.Visited.Add(filter.SourceName))
                return Array.Empty<string>();

            if (filter.Origin == ResourceStrings.Lookup(53506) &&
                Ingredients.ContainsKey(filter.SourceName))
                return new[] { filter.SourceName };
            // For this origin, an Ingredient-labelled span is returned as a leaf before the
            // Ingredients test below is tried.
            if (filter.Origin == ResourceStrings.Lookup(53558) &&
                Spans.TryGetValue(filter.SourceName, out var span) &&
                span.Label == SpanLabel.Ingredient)
                return new[] { filter.SourceName };
            // This branch is reached only when the name is an ingredient without an
            // Ingredient-labelled span. It then returns the distinct target texts of relations
            // matched by MatchesIngredientLabel.
            if (filter.Origin == ResourceStrings.Lookup(53558) &&
                Ingredients.ContainsKey(filter.SourceName))
            {
                return Relations
                    .Where(filter.MatchesIngredientLabel)
                    .Select(Selectors.Instance.RelationTargetText)
                    .Distinct()
                    .ToArray();
            }

            // A name that is neither a leaf for its origin nor a semantic object gives an empty
            // result.
            if (!SemanticObjects.TryGetValue(filter.SourceName, out var semanticObject))
                return Array.Empty<string>();

            return semanticObject.Tags
                .SelectMany(filter.ReachableFrom)
                .Distinct()
                .ToArray();
        }

        internal (string Key, IngredientSpan? Quantity, IngredientSpan? Unit) ResolveQuantityPair(
            KeyValuePair<string, Measurement> entry)
        {
            // A null or unknown quantity or unit key gives a null span instead of an error.
            var quantity = entry.Value.Quantity == null
                ? null
                : Spans.GetValueOrDefault(entry.Value.Quantity);
            var unit = entry.Value.Unit == null
                ? null
                : Spans.GetValueOrDefault(entry.Value.Unit);
            return (entry.Key, quantity, unit);
        }

        internal bool HasQuantity(Measurement measurement)
        {
            // Guards QuantityValue, which indexes Spans directly and throws on a null or missing
            // key.
            return measurement.Quantity != null && Spans.ContainsKey(measurement.Quantity);
        }

        internal int QuantityValue(Measurement measurement)
        {
            // Returns the start offset of the quantity span, not a parsed amount.
            return Spans[measurement.Quantity].Start;
        }

        /// <summary>
        /// Builds the item from the entry's quantity and unit spans. Child spans come from
        /// SpanChildren under the unit key, and the list is empty when there is no unit or no
        /// entry.
        /// </summary>
        internal MeasuredItem BuildMeasure(KeyValuePair<string, Measurement> entry)
        {
            var measurement = entry.Value;
            var quantity = measurement.Quantity == null
                ? null
                : Spans.GetValueOrDefault(measurement.Quantity);
            var unit = measurement.Unit == null
                ? null
                : Spans.GetValueOrDefault(measurement.Unit);
            IReadOnlyList<IngredientSpan> children =
                measurement.Unit != null && SpanChildren.TryGetValue(measurement.Unit, out var unitChildren)
                    ? unitChildren
                    : Array.Empty<IngredientSpan>();
            // Roles must hold every entry key. The quantity text falls back to an empty string and
            // the id to -1 when there is no quantity span.
            return new MeasuredItem(
                Roles[entry.Key],
                AmountParser.ParseIngredientQuantity(quantity?.Text ?? ""),
                unit,
                Array.Empty<IngredientSpan>(),
                children,
                quantity?.Id ?? -1,
                1f);
        }

        internal bool HasNegativeAdditive(SemanticObject semanticObject)
        {
            // An Additive counts as negative when any related name has a measured item with an
            // amount below zero.
            if (semanticObject.Kind == SemanticObjectKind.Additive)
            {
                return CollectRelatedNames(semanticObject.Value, ResourceStrings.Lookup(53702), null)
                    .Any(IsAdditiveName ??= HasNegativeQuantity);
            }
            return false;
        }

        internal bool HasNegativeQuantity(string name)
        {
            // Names without a measured item count as not negative.
            if (Ingredients2.TryGetValue(name, out var item))
                return item.Quantity.Amount < 0m;
            return false;
        }

        internal IReadOnlyList<MeasuredItem> GetIngredientMeasures(string name)
        {
            // The filter is built first, and the names related to Name become its ExcludedNames
            // before any relation is tested.
            var filter = new ExcludingRelationFilter
            {
                Index = this,
                Name = name,
            };
            filter.ExcludedNames = CollectRelatedNames(filter.Name, ResourceStrings.Lookup(53746), null)
                .ToHashSet();
            // Every distinct source that survives must be in Ingredients2, since GetIngredient
            // indexes it directly.
            return Relations
                .Where(filter.IsRelationFromOther)
                .Select(Selectors.Instance.RelationSource2)
                .Distinct()
                .Select(GetIngredient)
                .ToArray();
        }

        internal MeasuredItem GetIngredient(string name)
        {
            return Ingredients2[name];
        }

        /// <summary>
        /// Sums an Additive's measured components into one synthetic item in standard mass or
        /// volume. It returns null when the sum can't be made or comes out non-positive.
        /// </summary>
        internal MeasuredItem? CombineAdditives(string name, MeasurementRole role)
        {
            var calculator = new QuantityCalculator();
            if (!SemanticObjects.TryGetValue(name, out var semanticObject) ||
                semanticObject.Kind != SemanticObjectKind.Additive)
                return null;

            var items = CollectRelatedNames(semanticObject.Value, ResourceStrings.Lookup(53656), null)
                .Where(Ingredients2.ContainsKey)
                .Select(GetIngredientMeasure)
                .ToArray();
            // A single component, or any component without a quantity value, gives null.
            if (items.Length < 2 || items.Any(Selectors.Instance.HasNoQuantityValue))
                return null;

            UnitKind unitKind;
            string unitText;
            // Mass is tested first, so a set meeting both tests is treated as mass. Mixed sets
            // give null, because no conversion is made between mass and volume.
            if (items.All(Selectors.Instance.IsMassMeasure))
            {
                calculator.Lookup = ParseWeightUnit;
                unitKind = UnitKind.StandardMass;
                unitText = ResourceStrings.Lookup(53644);
            }
            else if (items.All(Selectors.Instance.IsVolumeMeasure))
            {
                calculator.Lookup = ParseDistanceUnit;
                unitKind = UnitKind.StandardVolume;
                unitText = ResourceStrings.Lookup(53642);
            }
            else
            {
                return null;
            }

            // Both branches above set Lookup before Sum calls ComputeQuantity. Example: components
            // that compute to 200 and 300 give a total of 500, stored with the text "500".
            decimal total = items.Sum(calculator.ComputeQuantity);
            // Negative component amounts can cancel out, and a total of zero or less gives null.
            if (total <= 0m)
                return null;

            // The unit span is synthetic, with id -1 and zero offsets, and is tied to no place in
            // the text.
            return new MeasuredItem(
                role,
                new QuantityValue(
                    total.ToString(CultureInfo.InvariantCulture),
                    QuantityKind.Exact,
                    total,
                    null,
                    null),
                new IngredientSpan(-1, SpanLabel.Unit, unitText, 0, 0, 1f, unitKind, null, null),
                Array.Empty<IngredientSpan>(),
                Array.Empty<IngredientSpan>(),
                -1,
                1f);
        }

        internal MeasuredItem GetIngredientMeasure(string name)
        {
            return Ingredients2[name];
        }

        /// <summary>
        /// True when the measurement spans of the related ingredients are wrapped by brackets,
        /// allowing whitespace inside them. Example: in "flour (200 g) sifted", the spans start at
        /// byte 7 and end at 12, so before is 6, holding '(', and after is 12, holding ')'.
        /// </summary>
        internal bool IsParenthesized(string name)
        {
            var spans = CollectRelatedNames(name, ResourceStrings.Lookup(53685), null)
                .Where(Ingredients.ContainsKey)
                .SelectMany(MeasureKeys)
                .Where(IsKnownSpan)
                .Select(GetSpanByName)
                .ToArray();
            if (spans.Length == 0)
                return false;

            // Span offsets index UTF-8 bytes, so the text is encoded before the bracket search.
            byte[] bytes = Encoding.UTF8.GetBytes(Document.Text);
            int before = spans.Min(Selectors.Instance.SpanStartOffset) - 1;
            int after = spans.Max(Selectors.Instance.SpanEndOffset);
            // Whitespace is skipped outward on both sides, so "( 200 g )" is accepted just like
            // "(200 g)".
            while (before >= 0 && char.IsWhiteSpace((char)bytes[before]))
                before--;
            while (after < bytes.Length && char.IsWhiteSpace((char)bytes[after]))
                after++;
            // Both bounds must stay inside the text, so spans at the very start or end can't count
            // as parenthesized.
            return
                before >= 0 &&
                after < bytes.Length &&
                bytes[before] == (byte)'(' &&
                bytes[after] == (byte)')';
        }

        internal IEnumerable<string> MeasureKeys(string name)
        {
            // Either key may be null when a measurement lacks a quantity or unit. IsKnownSpan
            // drops those keys.
            return new[] { Ingredients[name].Quantity, Ingredients[name].Unit };
        }

        internal bool IsKnownSpan(string key)
        {
            // The null test must come first, since Dictionary.ContainsKey throws on a null key.
            return key != null && Spans.ContainsKey(key);
        }

        internal IngredientSpan GetSpanByName(string key)
        {
            return Spans[key];
        }
    }
}
