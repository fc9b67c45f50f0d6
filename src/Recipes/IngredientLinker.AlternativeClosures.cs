/*
 * Holds small helper classes for IngredientLinker, each storing captured state in public fields
 * and exposing predicate or selector methods in the shape LINQ expects. Several of these methods
 * pass them to Any, Where and Select over spans, relations (Document.Labels) and semantic objects
 * (Document.Allergens, item Tags). No class has a constructor, so every field a method reads must
 * be set first; a null or empty field surfaces as an exception when the method runs. Some helpers
 * make a short-lived second matcher per item, holding that item plus a back reference to the
 * owner. NameGraph, GroupAnalyzer and SpanFilterContext share one recursive walk that flattens
 * nested groups into leaf names.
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
    private sealed partial class RegexSpanFilter
    {
        /// <summary>
        /// Rejects entries whose key is already a scope name or whose span starts before
        /// StartBound. Otherwise it decodes two byte slices as UTF-8: from StartBound up to the
        /// span start, and from the span end to the end of the buffer. It then requires both
        /// patterns to match. Start and End are used as byte offsets into Bytes, not character
        /// offsets.
        /// </summary>
        internal bool MatchesRegexRange(KeyValuePair<string, IngredientSpan> entry)
        {
            // The start check also keeps the range StartBound..Start from being reversed, which
            // would throw when the array is sliced.
            if (Context.Scope.Names.Contains(entry.Key) || entry.Value.Start < StartBound)
            {
                return false;
            }

            string before = Encoding.UTF8.GetString(Context.Scope.Bytes[StartBound..entry.Value.Start]);
            string after = Encoding.UTF8.GetString(Context.Scope.Bytes[entry.Value.End..]);
            // The first pattern is matched case-insensitively and culture-invariantly; the second
            // uses default options, so it is case-sensitive.
            return Regex.IsMatch(before, ResourceStrings.Lookup(52614), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                && Regex.IsMatch(after, ResourceStrings.Lookup(52662));
        }
    }

    /// <summary>
    /// Every test compares against Anchor.Target, so Anchor must be assigned before any method is
    /// used.
    /// </summary>
    private sealed class NameMatcher
    {
        public RichRelation Anchor;

        internal bool ContainsName(SemanticObject item)
        {
            return item.Tags.Contains(Anchor.Target);
        }

        internal bool IsAppliesToAnchor(RichRelation relation)
        {
            return relation.Kind == RichRelationKind.AppliesTo && relation.Target == Anchor.Target;
        }

        internal bool IsRelatedToAnchor(RichRelation relation)
        {
            return relation.Source == Anchor.Target || relation.Target == Anchor.Target;
        }

        /// <summary>
        /// This is the exact negation of IsRelatedToAnchor: neither end of the relation is the
        /// anchor target.
        /// </summary>
        internal bool IsUnrelatedToAnchor(RichRelation relation)
        {
            return relation.Source != Anchor.Target && relation.Target != Anchor.Target;
        }

        /// <summary>
        /// String == is an ordinal comparison, so keys that differ only in case count as different.
        /// </summary>
        internal bool KeyDiffersFromAnchor(IngredientSpan span)
        {
            return RecipeValidator.FormatSpanKey(span) != Anchor.Target;
        }
    }

    private sealed class AlternativeRewriter
    {
        public HashSet<string> AppliesToSet;
        public SemanticObject Target;
        public NameMatcher Matcher;

        /// <summary>
        /// &amp;&amp; binds tighter than ||. The result keeps the anchor relation itself, plus any
        /// AppliesTo relation to the anchor's target whose source is in AppliesToSet.
        /// </summary>
        internal bool IsAnchorOrAppliesToSet(RichRelation relation)
        {
            return relation == Matcher.Anchor
                || relation.Kind == RichRelationKind.AppliesTo && relation.Target == Matcher.Anchor.Target && AppliesToSet.Contains(relation.Source);
        }

        /// <summary>
        /// Objects with a different Value are returned as they are. Mapping a list through this
        /// changes only the objects that share Target's Value, and every such object is changed,
        /// not just the first.
        /// </summary>
        internal SemanticObject AsAlternative(SemanticObject item)
        {
            if (item.Value != Target.Value)
            {
                return item;
            }

            // The with expression builds a copy that differs only in Kind; the incoming item is
            // left as it was.
            SemanticObject alternative = item with { Kind = SemanticObjectKind.Alternative };
            return alternative;
        }
    }

    private sealed class RelationMatcher
    {
        public RichRelation Relation;
        public AlternativeRewriter Parent;

        /// <summary>
        /// Source is compared with Relation.Source, but target is compared with the Value of
        /// Parent.Target rather than Relation.Target, so Parent and its Target must be set.
        /// </summary>
        internal bool SameSourceAndTarget(RichRelation relation)
        {
            return relation.Source == Relation.Source && relation.Target == Parent.Target.Value;
        }
    }

    private sealed class SizeFilter
    {
        public int MinSize;
        public IngredientSpan[] Spans;
        public NutritionLine Document;
        public int MaxStart;
        public IngredientSpan Excluded;

        /// <summary>
        /// Besides the three label checks, MinSize acts here as an inclusive lower bound on the
        /// span's start offset.
        /// </summary>
        internal bool IsCountableItemSize(IngredientSpan span)
        {
            return span.Label == SpanLabel.Modifier
                && span.Modifier == ModifierKind.ItemSize
                && span.ModifierSubtype == ModifierSubtype.CountableItemSize
                && span.Start >= MinSize;
        }

        /// <summary>
        /// Turns a character-length prefix of Document.Text into its UTF-8 byte count. For example,
        /// the prefix "1½" is 2 characters but 3 bytes, because ½ takes two bytes. A length greater
        /// than the text length throws.
        /// </summary>
        internal int ByteCountOf(int length)
        {
            return Encoding.UTF8.GetByteCount(Document.Text.Substring(0, length));
        }

        /// <summary>
        /// MaxStart is exclusive. A null Excluded excludes nothing; otherwise the span is matched
        /// by Id, not by key.
        /// </summary>
        internal bool IsBeforeLimitExcluding(IngredientSpan span)
        {
            return span.Start < MaxStart && (Excluded is null || span.Id != Excluded.Id);
        }
    }

    private sealed class UnitSizeMatcher
    {
        public Measurement Unit;
        public SizeFilter Sizes;

        /// <summary>
        /// Both conditions must hold: the formatted key equals Unit.Unit and the span is labelled
        /// as a unit.
        /// </summary>
        internal bool IsUnitSpan(IngredientSpan span)
        {
            return RecipeValidator.FormatSpanKey(span) == Unit.Unit && span.Label == SpanLabel.Unit;
        }

        /// <summary>
        /// Reads Sizes.Spans[0], so Sizes must be set and Spans must be non-empty.
        /// </summary>
        internal bool IsUnitSizeRelation(RichRelation relation)
        {
            return relation.Kind == RichRelationKind.AppliesTo
                && relation.Source == Unit.Name
                && relation.Target == RecipeValidator.FormatSpanKey(Sizes.Spans[0]);
        }
    }

    private sealed class SpanReplacer2
    {
        public IngredientSpan Pivot;
        public IngredientSpan Replacement;

        /// <summary>
        /// Matching is by Id. Every span whose Id equals Pivot.Id maps to the same Replacement
        /// instance.
        /// </summary>
        internal IngredientSpan ReplaceWhenSameKey(IngredientSpan span)
        {
            if (span.Id != Pivot.Id)
            {
                return span;
            }

            return Replacement;
        }
    }

    private sealed class SetOverlapFilter
    {
        public NutritionLine Document;
        public HashSet<string> Keys;
        public HashSet<string> Required;
        public IngredientSpan[] Spans;
        public Func<IngredientSpan, bool> Predicate;

        /// <summary>
        /// Builds a SpanNameMatcher for this span and reports whether any allergen object lists the
        /// span's formatted key among its tags.
        /// </summary>
        internal bool ReferencedByAnyAlternative(IngredientSpan span)
        {
            var matcher = new SpanNameMatcher { Span = span };
            return Document.Allergens.Any(matcher.ListsSpanName);
        }

        /// <summary>
        /// Requires an Alternative whose tags include every Required name; an empty Required set
        /// matches every Alternative.
        /// </summary>
        internal bool IsAlternativeCovering(SemanticObject item)
        {
            return item.Kind == SemanticObjectKind.Alternative && Required.IsSubsetOf(item.Tags);
        }

        /// <summary>
        /// Keeps spans lying fully between Spans[0] and Spans[1], taking only labels other than
        /// Ingredient. For example, with Spans[0]=(0,3) and Spans[1]=(10,15), a Quantity span (4,9)
        /// passes but (8,12) does not. Spans must hold at least two entries.
        /// </summary>
        internal bool IsWithinRangeOfKind(IngredientSpan span)
        {
            return span.Start >= Spans[0].End
                && span.End <= Spans[1].Start
                && span.Label is SpanLabel.Quantity or SpanLabel.Unit or SpanLabel.Modifier or SpanLabel.Preparation or SpanLabel.Comment;
        }
    }

    private sealed class SpanNameMatcher
    {
        public IngredientSpan Span;

        internal bool ListsSpanName(SemanticObject item)
        {
            return item.Tags.Contains(RecipeValidator.FormatSpanKey(Span));
        }
    }

    private sealed class SourceNameFilter
    {
        public string Name;
        public SetOverlapFilter Sets;

        /// <summary>
        /// Keys is read through Sets, so Sets must be assigned as well as Name.
        /// </summary>
        internal bool IsSourceInKeysWithName(RichRelation relation)
        {
            return relation.Kind == RichRelationKind.AppliesTo && Sets.Keys.Contains(relation.Source) && relation.Target == Name;
        }
    }

    private sealed class GroupQuery
    {
        public HashSet<string> Excluded;
        public NutritionLine Document;
        public HashSet<string> Keys;

        /// <summary>
        /// True when no tag is in Excluded, including when Tags is empty.
        /// </summary>
        internal bool HasNoExcludedMembers(SemanticObject item)
        {
            return !item.Tags.Any(Excluded.Contains);
        }

        internal SemanticObject[] FindGroupsByName(string name)
        {
            var matcher = new GroupNameMatcher { Name = name };
            return Document.Allergens.Where(matcher.ListsName).ToArray();
        }

        /// <summary>
        /// Keeps AppliesTo relations that target name and start from a key in Keys. It projects
        /// them with Selectors.Instance.GetCaptionSource into an ordinal set, so duplicates
        /// collapse.
        /// </summary>
        internal HashSet<string> CollectKeysForName(string name)
        {
            var matcher = new RelationNameMatcher { Owner = this, Name = name };
            return Document.Labels
                .Where(matcher.RelatesToNameFromKey)
                .Select(Selectors.Instance.GetCaptionSource)
                .ToHashSet(StringComparer.Ordinal);
        }
    }

    private sealed class GroupNameMatcher
    {
        public string Name;

        internal bool ListsName(SemanticObject item)
        {
            return item.Tags.Contains(Name);
        }
    }

    private sealed class RelationNameMatcher
    {
        public string Name;
        public GroupQuery Owner;

        internal bool RelatesToNameFromKey(RichRelation relation)
        {
            return relation.Kind == RichRelationKind.AppliesTo && relation.Target == Name && Owner.Keys.Contains(relation.Source);
        }
    }

    private sealed class ValueRenamer
    {
        public string From;
        public string To;
        public SemanticObject Target;
        public string Kind;

        /// <summary>
        /// Only an exact ordinal match of From is replaced; every other value passes through.
        /// </summary>
        internal string Rename(string value)
        {
            if (value != From)
            {
                return value;
            }

            return To;
        }

        /// <summary>
        /// Replaces each object sharing Target's Value with Target itself, so all of Target's other
        /// fields come along too.
        /// </summary>
        internal SemanticObject ReplaceSameValue(SemanticObject item)
        {
            if (item.Value != Target.Value)
            {
                return item;
            }

            return Target;
        }

        internal bool SameAsTarget(SemanticObject item)
        {
            return item.Value == Target.Value;
        }

        /// <summary>
        /// Ordinal comparison of the formatted span key with Kind.
        /// </summary>
        internal bool KeyDiffersFromKind(IngredientSpan span)
        {
            return RecipeValidator.FormatSpanKey(span) != Kind;
        }
    }

    private sealed class ValueMatcher
    {
        public string Value;
        public Func<SemanticObject, bool> Filter;

        internal bool MatchesValue(SemanticObject item)
        {
            return item.Value == Value;
        }
    }

    private sealed class SpanAnalyzer
    {
        public Dictionary<string, IngredientSpan> SpanIndex;
        public IngredientSpan Anchor;
        public NutritionLine Document;
        public Measurement Unit;
        public Measurement Other;
        public HashSet<string> Excluded;
        public int MaxStart;
        public int MinEnd;
        public HashSet<string> Blocked;
        public HashSet<string> Skipped;
        public HashSet<string> Ignored;
        public string Name;
        public string Marker;
        public RichRelation[] Relations;
        public HashSet<string> Banned;

        /// <summary>
        /// Returns the smallest range covering both the quantity span and the unit span, in either
        /// order. For example, quantity (5,8) and unit (9,13) give (5,13); unit (0,4) and quantity
        /// (5,8) give (0,8). It returns null when either name is null or not indexed.
        /// </summary>
        internal (int Start, int End)? RangeOfQuantities(Measurement measurement)
        {
            if (measurement.Quantity == null
                || measurement.Unit == null
                || !SpanIndex.TryGetValue(measurement.Quantity, out IngredientSpan quantitySpan)
                || !SpanIndex.TryGetValue(measurement.Unit, out IngredientSpan unitSpan))
            {
                return null;
            }

            return (Math.Min(quantitySpan.Start, unitSpan.Start), Math.Max(quantitySpan.End, unitSpan.End));
        }

        internal (Measurement Measurement, (int Start, int End)? Range) PairWithRange(Measurement measurement)
        {
            return (measurement, RangeOfQuantities(measurement));
        }

        /// <summary>
        /// Reads Range.Value, so a pair with a null range throws InvalidOperationException; null
        /// ranges must be filtered out before this and StartsAfterAnchor are applied. End equal to
        /// Anchor.Start still counts as before.
        /// </summary>
        internal bool EndsBeforeAnchor((Measurement Measurement, (int Start, int End)? Range) pair)
        {
            return pair.Range.Value.End <= Anchor.Start;
        }

        internal bool StartsAfterAnchor((Measurement Measurement, (int Start, int End)? Range) pair)
        {
            return pair.Range.Value.Start >= Anchor.End;
        }

        /// <summary>
        /// Collects, in an ordinal set, the values projected by Selectors.Instance.GetCaptionTarget
        /// from every AppliesTo relation whose source is key.
        /// </summary>
        internal HashSet<string> CollectRelatedNames(string key)
        {
            var matcher = new RelationKeyMatcher { Key = key };
            return Document.Labels
                .Where(matcher.IsAppliesToKey)
                .Select(Selectors.Instance.GetCaptionTarget)
                .ToHashSet(StringComparer.Ordinal);
        }

        /// <summary>
        /// The source must be a key in SpanIndex whose span is a comment; sources that are not
        /// indexed are rejected rather than throwing.
        /// </summary>
        internal bool IsCommentSpanRelation(RichRelation relation)
        {
            return relation.Kind == RichRelationKind.AppliesTo
                && relation.Target == Unit.Name
                && SpanIndex.TryGetValue(relation.Source, out IngredientSpan span)
                && span.Label == SpanLabel.Comment;
        }

        internal bool ContainsUnit(SemanticObject item)
        {
            return item.Tags.Contains(Unit.Name);
        }

        /// <summary>
        /// True for anything that is not an Alternative. For an Alternative, it is true only when
        /// its tags are not exactly the two names Other.Name and Unit.Name, with order and
        /// duplicate tags ignored.
        /// </summary>
        internal bool IsNotUnitPair(SemanticObject item)
        {
            return item.Kind != SemanticObjectKind.Alternative
                || !item.Tags.ToHashSet(StringComparer.Ordinal).SetEquals(new[] { Other.Name, Unit.Name });
        }

        /// <summary>
        /// Keeps relations touching the unit name whose other end is not excluded, in either
        /// direction.
        /// </summary>
        internal bool LinksOutsideExcluded(RichRelation relation)
        {
            return relation.Source == Unit.Name && !Excluded.Contains(relation.Target)
                || relation.Target == Unit.Name && !Excluded.Contains(relation.Source);
        }

        /// <summary>
        /// Keeps spans other than the anchor that start at or before MaxStart and end at or after
        /// MinEnd. For example, with MaxStart=10 and MinEnd=12, span (8,14) passes and (11,14)
        /// fails.
        /// </summary>
        internal bool IsInsideWindow(IngredientSpan span)
        {
            return span.Id != Anchor.Id && span.Start <= MaxStart && span.End >= MinEnd;
        }

        internal bool DiffersFromUnit(Measurement measurement)
        {
            return measurement.Name != Unit.Name;
        }

        /// <summary>
        /// Null names are rejected before the set lookup.
        /// </summary>
        internal bool IsUnblockedName(string name)
        {
            return name != null && !Blocked.Contains(name);
        }

        internal bool IsNotSkippedKey(IngredientSpan span)
        {
            return !Skipped.Contains(RecipeValidator.FormatSpanKey(span));
        }

        /// <summary>
        /// Drops any relation touching an ignored name. It also drops AppliesTo relations to Name
        /// whose source is Marker or Relations[0].Source. Relations must be non-empty when that
        /// last check is reached.
        /// </summary>
        internal bool IsUnignoredRelation(RichRelation relation)
        {
            return !Ignored.Contains(relation.Source)
                && !Ignored.Contains(relation.Target)
                && (relation.Kind != RichRelationKind.AppliesTo
                    || relation.Target != Name
                    || relation.Source != Marker && relation.Source != Relations[0].Source);
        }

        internal bool IsNotBanned(SemanticObject item)
        {
            return !Banned.Contains(item.Value);
        }
    }

    private sealed class RelationKeyMatcher
    {
        public string Key;

        internal bool IsAppliesToKey(RichRelation relation)
        {
            return relation.Kind == RichRelationKind.AppliesTo && relation.Source == Key;
        }
    }

    private sealed class NameGraph
    {
        public Dictionary<string, Measurement> Ingredients;
        public Dictionary<string, SemanticObject> Groups;
        public Dictionary<string, IngredientSpan> SpanIndex;
        public Dictionary<string, IngredientSpan> SpanByName;
        public HashSet<(string, string)> BlockedPairs;
        public HashSet<(string, string)> ExcludedPairs;
        public Func<string, int> Measure;

        /// <summary>
        /// Names in Ingredients are leaves and return themselves; they are checked before visited,
        /// so a leaf is never marked. Unknown names and names already on the current path return an
        /// empty set. Each member gets its own copy of visited, so a cycle stops, but a subgroup
        /// shared by two siblings is expanded under both. For example, A=[B,x] and B=[A,y] expand A
        /// to {x,y}.
        /// </summary>
        internal HashSet<string> ExpandGroup(string name, HashSet<string>? visited = null)
        {
            if (Ingredients.ContainsKey(name))
            {
                return new HashSet<string>(new[] { name }, StringComparer.Ordinal);
            }

            if (visited == null)
            {
                visited = new HashSet<string>(StringComparer.Ordinal);
            }

            if (!visited.Add(name) || !Groups.TryGetValue(name, out SemanticObject group))
            {
                return new HashSet<string>(StringComparer.Ordinal);
            }

            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (string member in group.Tags)
            {
                names.UnionWith(ExpandGroup(member, new HashSet<string>(visited, StringComparer.Ordinal)));
            }

            return names;
        }

        internal (int Start, int End)? SpanRangeOf(string name)
        {
            // Expands the name to ingredients and gathers their quantity and unit names. It drops
            // nulls and names without a span, then takes the minimum and maximum of the values
            // projected by GetCaptionRowStart and GetCaptionRowEnd. It returns null when no span
            // is found.
            IngredientSpan[] spans = ExpandGroup(name)
                .SelectMany(QuantityAndUnitNames)
                .Where(HasSpan)
                .Select(SpanOf)
                .ToArray();

            if (spans.Length != 0)
            {
                return (spans.Min(Selectors.Instance.GetCaptionRowStart), spans.Max(Selectors.Instance.GetCaptionRowEnd));
            }

            return null;
        }

        /// <summary>
        /// Throws on a name missing from Ingredients. ExpandGroup only yields keys of Ingredients,
        /// so lookups reached from SpanRangeOf succeed. Either returned entry may be null.
        /// </summary>
        internal IEnumerable<string> QuantityAndUnitNames(string name)
        {
            return new[] { Ingredients[name].Quantity, Ingredients[name].Unit };
        }

        internal bool HasSpan(string name)
        {
            return name != null && SpanIndex.ContainsKey(name);
        }

        internal IngredientSpan SpanOf(string name)
        {
            return SpanIndex[name];
        }

        /// <summary>
        /// Returns the Start offset of the span found in SpanByName; a missing name throws.
        /// </summary>
        internal int SpanValueOf(string name)
        {
            return SpanByName[name].Start;
        }

        /// <summary>
        /// Relations of any other kind always pass. AppliesTo relations are dropped when their
        /// (source, target) pair is in ExcludedPairs.
        /// </summary>
        internal bool IsNotBlockedPair(RichRelation relation)
        {
            return relation.Kind != RichRelationKind.AppliesTo || !ExcludedPairs.Contains((relation.Source, relation.Target));
        }
    }

    private sealed class WindowFilter
    {
        public int MinStart;
        public int MaxEnd;
        public string Kind;
        public NameGraph Graph;
        public Func<IngredientSpan, bool> Predicate;

        /// <summary>
        /// Both window bounds are inclusive, and ingredient spans are always rejected.
        /// </summary>
        internal bool IsWithinWindowNonIngredient(IngredientSpan span)
        {
            return span.Start >= MinStart && span.End <= MaxEnd && span.Label != SpanLabel.Ingredient;
        }
    }

    private sealed class PairFilter
    {
        public string Source;
        public WindowFilter Window;

        internal bool IsLinkedFromSource(string name)
        {
            // Checks the ordered pair (Source, name) in the graph's BlockedPairs; the reversed
            // order is not checked.
            return Window.Graph.BlockedPairs.Contains((Source, name));
        }

        internal bool IsValidWindowPair((string, string) pair)
        {
            // A pair qualifies when its second item is Window.Kind and its first item differs from
            // Source and expands to at least one ingredient. The first item's span range must also
            // end at or before the start of Kind's span. For example, range (2,9) with Kind's span
            // starting at 12 passes. A Kind missing from SpanByName throws.
            if (pair.Item2 != Window.Kind || pair.Item1 == Source || Window.Graph.ExpandGroup(pair.Item1).Count == 0)
            {
                return false;
            }

            (int Start, int End)? range = Window.Graph.SpanRangeOf(pair.Item1);
            return range.HasValue && range.Value.End <= Window.Graph.SpanByName[Window.Kind].Start;
        }
    }

    private sealed class GroupAnalyzer
    {
        public Dictionary<string, IngredientSpan> SpanIndex;
        public IngredientSpan Anchor;
        public NutritionLine Document;
        public string Name;
        public IngredientSpan Reference;
        public int MaxStart;
        public int MinStart;
        public HashSet<string> Keys;
        public Dictionary<string, SemanticObject> Groups;
        public HashSet<string> Members;
        public HashSet<string> Ignored;
        public HashSet<string> Blocked;

        /// <summary>
        /// Needs both names indexed and a mass or volume unit. The quantity span must end at or
        /// before the anchor's start.
        /// </summary>
        internal bool HasUnitQuantityPair(Measurement measurement)
        {
            return measurement.Quantity != null
                && measurement.Unit != null
                && SpanIndex.TryGetValue(measurement.Quantity, out IngredientSpan quantitySpan)
                && SpanIndex.TryGetValue(measurement.Unit, out IngredientSpan unitSpan)
                && (unitSpan.Unit is UnitKind.Mass or UnitKind.Volume)
                && quantitySpan.End <= Anchor.Start;
        }

        /// <summary>
        /// Only a quantity without a unit, starting at or after the anchor's end, is parsed.
        /// Decimal equality is numeric, so a parsed 0.50 also equals 0.5m.
        /// </summary>
        internal bool IsFixedHalfQuantity(Measurement measurement)
        {
            if (measurement.Quantity != null
                && measurement.Unit == null
                && SpanIndex.TryGetValue(measurement.Quantity, out IngredientSpan quantitySpan)
                && quantitySpan.Start >= Anchor.End)
            {
                QuantityValue quantity = AmountParser.ParseIngredientQuantity(quantitySpan.Text);
                return quantity is not null && quantity.Kind == QuantityKind.Fixed && quantity.Amount == 0.5m;
            }

            return false;
        }

        internal bool HasNoRelations(Measurement measurement)
        {
            var filter = new NameRelationFilter { Analyzer = this, Ingredient = measurement };
            return !Document.Labels.Any(filter.IsAppliesToIngredientName);
        }

        /// <summary>
        /// Needs a preparation or comment span that starts at or after Reference.End and has an
        /// AppliesTo relation from its formatted key to Name.
        /// </summary>
        internal bool IsLongSpanWithRelation(IngredientSpan span)
        {
            var filter = new SpanRelationFilter { Analyzer = this, Span = span };
            return (filter.Span.Label is SpanLabel.Preparation or SpanLabel.Comment)
                && filter.Span.Start >= Reference.End
                && Document.Labels.Any(filter.IsRelationToSpanName);
        }

        /// <summary>
        /// Compares against MaxStart with a strict bound, while StartsFromMin uses MinStart
        /// inclusively.
        /// </summary>
        internal bool StartsBeforeMin(IngredientSpan span)
        {
            return span.Start < MaxStart;
        }

        internal bool StartsFromMin(IngredientSpan span)
        {
            return span.Start >= MinStart;
        }

        /// <summary>
        /// Same walk as NameGraph.ExpandGroup, except that leaves are names in Keys and not
        /// ingredient names.
        /// </summary>
        internal HashSet<string> ExpandMembers(string name, HashSet<string>? visited = null)
        {
            if (Keys.Contains(name))
            {
                return new HashSet<string>(new[] { name }, StringComparer.Ordinal);
            }

            if (visited == null)
            {
                visited = new HashSet<string>(StringComparer.Ordinal);
            }

            if (!visited.Add(name) || !Groups.TryGetValue(name, out SemanticObject group))
            {
                return new HashSet<string>(StringComparer.Ordinal);
            }

            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (string member in group.Tags)
            {
                names.UnionWith(ExpandMembers(member, new HashSet<string>(visited, StringComparer.Ordinal)));
            }

            return names;
        }

        /// <summary>
        /// True when the expansion shares at least one name with Members but is not contained in
        /// it. With Members {a,b}: {a,c} gives true, {a} gives false, {c} gives false, and an empty
        /// expansion gives false.
        /// </summary>
        internal bool OverlapsMembers(SemanticObject item)
        {
            HashSet<string> members = ExpandMembers(item.Value);
            return members.Overlaps(Members) && !members.IsSubsetOf(Members);
        }

        internal bool IsMemberSubset(SemanticObject item)
        {
            // Needs a non-empty expansion that lies wholly within Members; the group is expanded
            // twice per call.
            return ExpandMembers(item.Value).Count > 0 && ExpandMembers(item.Value).IsSubsetOf(Members);
        }

        internal bool IsNotMember(Measurement measurement)
        {
            return !Members.Contains(measurement.Name);
        }

        internal bool IsNotIgnored(SemanticObject item)
        {
            return !Ignored.Contains(item.Value);
        }

        /// <summary>
        /// Drops any relation with a blocked name at either end.
        /// </summary>
        internal bool IsNotBlockedRelation(RichRelation relation)
        {
            return !Blocked.Contains(relation.Source) && !Blocked.Contains(relation.Target);
        }
    }

    private sealed class NameRelationFilter
    {
        public Measurement Ingredient;
        public GroupAnalyzer Analyzer;

        internal bool IsAppliesToIngredientName(RichRelation relation)
        {
            return relation.Kind == RichRelationKind.AppliesTo && relation.Source == Ingredient.Name && relation.Target == Analyzer.Name;
        }
    }

    private sealed class SpanRelationFilter
    {
        public IngredientSpan Span;
        public GroupAnalyzer Analyzer;

        internal bool IsRelationToSpanName(RichRelation relation)
        {
            return relation.Kind == RichRelationKind.AppliesTo
                && relation.Source == RecipeValidator.FormatSpanKey(Span)
                && relation.Target == Analyzer.Name;
        }
    }

    private sealed class GroupUnitAnalyzer
    {
        public Dictionary<string, IngredientSpan> SpanIndex;
        public IngredientSpan Anchor;
        public Measurement[] Ingredients;
        public NutritionLine Document;
        public string Name;
        public string Kind;
        public HashSet<string> Blocked;

        /// <summary>
        /// Same test as GroupAnalyzer.HasUnitQuantityPair: both names indexed, a mass or volume
        /// unit, and a quantity ending at or before the anchor's start.
        /// </summary>
        internal bool HasUnitQuantityWithinAnchor(Measurement measurement)
        {
            return measurement.Quantity != null
                && measurement.Unit != null
                && SpanIndex.TryGetValue(measurement.Quantity, out IngredientSpan quantitySpan)
                && SpanIndex.TryGetValue(measurement.Unit, out IngredientSpan unitSpan)
                && (unitSpan.Unit is UnitKind.Mass or UnitKind.Volume)
                && quantitySpan.End <= Anchor.Start;
        }

        /// <summary>
        /// Like GroupAnalyzer.IsFixedHalfQuantity, except that any fixed amount greater than zero
        /// passes.
        /// </summary>
        internal bool HasPositiveFixedQuantity(Measurement measurement)
        {
            if (measurement.Quantity != null
                && measurement.Unit == null
                && SpanIndex.TryGetValue(measurement.Quantity, out IngredientSpan quantitySpan)
                && quantitySpan.Start >= Anchor.End)
            {
                QuantityValue quantity = AmountParser.ParseIngredientQuantity(quantitySpan.Text);
                return quantity is not null && quantity.Kind == QuantityKind.Fixed && quantity.Amount > decimal.Zero;
            }

            return false;
        }

        /// <summary>
        /// Reads Ingredients[0], so Ingredients must be non-empty for this and
        /// DiffersFromFirstIngredient.
        /// </summary>
        internal bool ContainsFirstIngredient(SemanticObject item)
        {
            return item.Tags.Contains(Ingredients[0].Name);
        }

        internal bool HasNoRelatedRelations(Measurement measurement)
        {
            var filter = new IngredientRelationFilter { Analyzer = this, Ingredient = measurement };
            return !Document.Labels.Any(filter.IsAppliesToIngredientName);
        }

        internal bool KindDiffersFromTarget(IngredientSpan span)
        {
            return RecipeValidator.FormatSpanKey(span) != Kind;
        }

        internal bool DiffersFromFirstIngredient(Measurement measurement)
        {
            return measurement.Name != Ingredients[0].Name;
        }

        internal bool IsNotBlockedRelation(RichRelation relation)
        {
            return !Blocked.Contains(relation.Source) && !Blocked.Contains(relation.Target);
        }
    }

    private sealed class IngredientRelationFilter
    {
        public Measurement Ingredient;
        public GroupUnitAnalyzer Analyzer;

        internal bool IsAppliesToIngredientName(RichRelation relation)
        {
            return relation.Kind == RichRelationKind.AppliesTo && relation.Source == Ingredient.Name && relation.Target == Analyzer.Name;
        }
    }

    private sealed partial class SpanFilterContext
    {
        public Dictionary<string, Measurement> Ingredients;
        public Dictionary<string, SemanticObject> Groups;
        public Dictionary<string, IngredientSpan> SpanIndex;
        public string Name;
        public IngredientSpan Anchor;
        public Dictionary<string, (int, int)> Ranges;
        public Dictionary<string, int> Sizes;
        public HashSet<string> ExcludedIds;
        public HashSet<string> AlternativeTargets;
        public HashSet<string> Blocked;
        public HashSet<string> ExcludedKeys;
        public HashSet<string> ExcludedGroupIds;
        public HashSet<string> Blocked2;
        public Func<string, bool> IsMember;
        public Func<string, IngredientSpan> SpanLookup;
        public Func<string, (int, int)> RangeLookup;
        public Func<string, int> SizeLookup;
        public Func<RichRelation, IngredientSpan> SpanOfRelation;

        /// <summary>
        /// Same recursive flattening as NameGraph.ExpandGroup. Ingredient names are returned as
        /// themselves, while cycles and unknown names yield an empty set, and each branch copies
        /// visited.
        /// </summary>
        internal HashSet<string> CollectKeys(string name, HashSet<string>? visited = null)
        {
            if (Ingredients.ContainsKey(name))
            {
                return new HashSet<string>(new[] { name }, StringComparer.Ordinal);
            }

            if (visited == null)
            {
                visited = new HashSet<string>(StringComparer.Ordinal);
            }

            if (!visited.Add(name) || !Groups.TryGetValue(name, out SemanticObject group))
            {
                return new HashSet<string>(StringComparer.Ordinal);
            }

            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (string member in group.Tags)
            {
                keys.UnionWith(CollectKeys(member, new HashSet<string>(visited, StringComparer.Ordinal)));
            }

            return keys;
        }
    }
}
