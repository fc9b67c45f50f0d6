/*
 * Helpers for linking ingredient spans in a parsed nutrition line, mostly small classes whose
 * fields carry captured state (a source name, a byte range, a graph reference) into LINQ
 * predicates and selectors. Relations from the document's labels are filtered by kind, source and
 * whether their target has a known span, and targets are expanded recursively through semantic
 * objects' tags down to leaf names, with a visited set cutting cycles. Several checks copy a byte
 * range of the UTF-8 text, overwrite chosen spans with spaces so offsets stay aligned, then decode
 * and test the remainder with regular expressions. Helper instances are created per call, filled
 * in, then handed to LINQ, so their fields must be set before the query runs.
 */
namespace Recipes;

public static partial class IngredientLinker
{
    private sealed partial class IngredientGraph
    {
        /// <summary>
        /// Collects, into an ordinal set, every id reachable from the targets of AppliesTo
        /// relations whose source equals the given source; duplicates reached through several
        /// relations collapse in the set, and no matching relation gives an empty set.
        /// </summary>
        internal System.Collections.Generic.HashSet<string> FindRelatedIngredients(string source)
        {
            // The matcher is created per call and fixed to this source before the lazy Where runs,
            // which happens inside ToHashSet before the method returns.
            SourceMatcher matcher = new();
            matcher.Source = source;
            // RelationSelector is filled with a delegate to GetSourceNames only when empty, so
            // later calls reuse the same delegate.
            return System.Linq.Enumerable
                .ToHashSet(
                    System.Linq.Enumerable
                        .SelectMany(
                            System.Linq.Enumerable.Where(Document.Labels, matcher.MatchesSource),
                            RelationSelector ??= this.GetSourceNames),
                    System.StringComparer.Ordinal);
        }

        /// <summary>
        /// Turns one relation into the ids reachable from its target, starting with no visited set.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<string> GetSourceNames(RichRelation relation)
        {
            return CollectReachableIds(relation.Target, null);
        }

        /// <summary>
        /// Checks the text between two byte offsets after blanking modifier and preparation spans:
        /// each regex match, mapped through the cached selector, must pass the unit-alias test;
        /// with no matches at all the result is true.
        /// </summary>
        internal bool ValidateCleanedRange(int start, int end)
        {
            // Range bounds go onto the filter so the span predicate can test containment and the
            // fill offsets can be made relative to start.
            ModifierSpanFilter filter = new();
            filter.StartIndex = start;
            filter.EndIndex = end;
            // Copies bytes [start, end) of the line; start greater than end makes the Range
            // invalid and throws.
            byte[] buffer = System.Linq.Enumerable
                .ToArray(System.Runtime.CompilerServices.RuntimeHelpers.GetSubArray(
                    Bytes,
                    new(start, end)));
            // Only spans wholly inside [start, end] are blanked, so each Fill stays within the
            // buffer. Example: start 10, end 30 and a span 14..18 fill buffer indexes 4 to 7 with
            // spaces.
            foreach (IngredientSpan span in System.Linq.Enumerable.Where(Document.Ingredients, filter.Predicate ??= filter.IsModifierOrPreparation)) {
                // Spaces replace the bytes one for one, keeping the buffer length and every later
                // offset unchanged.
                System.Array.Fill(buffer, (byte)' ', span.Start - filter.StartIndex, span.End - span.Start);
            }
            // The pattern comes from ResourceStrings by id; both delegates are cached in Selectors
            // fields on first use.
            return System.Linq.Enumerable
                .All(
                    System.Linq.Enumerable.Select(
                        System.Text.RegularExpressions.Regex.Matches(
                            System.Text.Encoding.UTF8.GetString(buffer),
                            ResourceStrings.Lookup(56955)),
                        Selectors.CachedMatchText344 ??= Selectors.Instance.MatchLowered),
                    Selectors.CachedTextPredicate345 ??= Selectors.Instance.IsUnitAliasMatch);
        }
    }

    /// <summary>
    /// Carries a source name and graph into a relation predicate.
    /// </summary>
    private sealed class SourceFilter
    {
        public string Source;
        public IngredientGraph Text;

        /// <summary>
        /// True only for an AppliesTo relation from Source whose target has an entry in the graph's
        /// TargetSpans.
        /// </summary>
        internal bool MatchesAppliesTo(RichRelation relation)
        {
            return relation.Kind == Paprika.Shared.Nutrition.RichRelationKind.AppliesTo &&
                relation.Source == Source &&
                Text.TargetSpans.ContainsKey(relation.Target);
        }
    }

    private sealed class SourceMatcher
    {
        public string Source;

        /// <summary>
        /// Like SourceFilter's check but without requiring the target to have a span.
        /// </summary>
        internal bool MatchesSource(RichRelation relation)
        {
            return relation.Kind == Paprika.Shared.Nutrition.RichRelationKind.AppliesTo &&
                relation.Source == Source;
        }
    }

    /// <summary>
    /// Range and cached predicate for blanking modifier and preparation spans.
    /// </summary>
    private sealed class ModifierSpanFilter
    {
        public int StartIndex;
        public int EndIndex;
        public System.Func<IngredientSpan, bool> Predicate;

        /// <summary>
        /// Both bounds are inclusive: a span starting exactly at StartIndex or ending exactly at
        /// EndIndex counts as inside.
        /// </summary>
        internal bool IsModifierOrPreparation(IngredientSpan span)
        {
            return span.Start >= StartIndex && span.End <= EndIndex && span.Label switch
            {
                Paprika.Shared.Nutrition.SpanLabel.Modifier or
                Paprika.Shared.Nutrition.SpanLabel.Preparation => true,
                _ => false
            };
        }
    }

    /// <summary>
    /// Holds one ingredient, two other names, position limits and the graph, for predicates that
    /// look for names grouped with both FirstName and SecondName.
    /// </summary>
    private sealed class ConflictChecker
    {
        public string Ingredient;
        public int MaxEnd;
        public int MinStart;
        public string FirstName;
        public string SecondName;
        public IngredientGraph Text;

        /// <summary>
        /// Indexes TargetSpans directly, so a name with no target span throws KeyNotFoundException.
        /// </summary>
        internal bool EndsBeforeLimit(string name)
        {
            return Text.TargetSpans[name].End <= MaxEnd;
        }

        internal bool StartsAfterLimit(IngredientSpan span)
        {
            return span.Start >= MinStart;
        }

        /// <summary>
        /// True when another name is grouped with FirstName and its known range ends at or before
        /// FirstName's span starts; a name with no range, or the ingredient itself, gives false.
        /// </summary>
        internal bool OverlapsFirstName(string name)
        {
            if (name != Ingredient && Text.GroupRelations[name].Contains(FirstName))
            {
                // The pattern match skips names whose stored range is null.
                if (Text.IngredientRanges[name] is (int, int) range)
                {
                    return range.Item2 <= Text.TargetSpans[FirstName].Start;
                }
            }
            return false;
        }

        /// <summary>
        /// True for any name other than the ingredient whose group relations include SecondName;
        /// GroupRelations must hold an entry for the name.
        /// </summary>
        internal bool ConflictsWithSecond(string name)
        {
            return name != Ingredient && Text.GroupRelations[name].Contains(SecondName);
        }

        /// <summary>
        /// True for an AppliesTo relation from the ingredient to a group whose reachable ids
        /// include both FirstName and SecondName; the reachable set is built separately for each
        /// test.
        /// </summary>
        internal bool IsConflictingRelation(RichRelation relation)
        {
            return relation.Kind == Paprika.Shared.Nutrition.RichRelationKind.AppliesTo &&
                relation.Source == Ingredient &&
                Text.Groups.ContainsKey(relation.Target) &&
                Text.CollectReachableIds(relation.Target, null).Contains(FirstName) &&
                Text.CollectReachableIds(relation.Target, null).Contains(SecondName);
        }
    }

    /// <summary>
    /// Per-line lookup tables (spans by name, source names, leaf names, semantic objects) plus the
    /// UTF-8 bytes and an inclusive MinStart..MaxEnd window used by the predicates below.
    /// </summary>
    private sealed class IngredientIndex
    {
        public System.Collections.Generic.Dictionary<string, IngredientSpan> SpanByName;
        public System.Collections.Generic.HashSet<string> SourceNames;
        public byte[] Bytes;
        public NutritionLine Document;
        public int MinStart;
        public int MaxEnd;
        public System.Collections.Generic.HashSet<string> LeafNames;
        public System.Collections.Generic.Dictionary<string, SemanticObject> SemanticObjects;
        public System.Func<RichRelation, bool> RelationPredicate;

        /// <summary>
        /// Gives the combined position range of a measurement's quantity and unit spans, or null
        /// when neither names a known span.
        /// </summary>
        internal (int, int)? GetQuantityRange(Measurement measurement)
        {
            // The two-element array lets a missing quantity or unit drop out through IsNamedSpan
            // before any dictionary lookup.
            IngredientSpan[] spans = System.Linq.Enumerable
                .ToArray(
                    System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.Where(
                            new string?[] { measurement.Quantity, measurement.Unit },
                            this.IsNamedSpan),
                        this.GetSpanByName));
            if (spans.Length != 0)
            {
                // The minimum of one cached selector and maximum of another over the found spans
                // form the pair; with a single span both come from that span.
                return (System.Linq.Enumerable.Min(spans, Selectors.CachedIngredientSelector353 ??= Selectors.Instance.GroupStart),
                    System.Linq.Enumerable.Max(spans, Selectors.CachedIngredientSelector354 ??= Selectors.Instance.GroupEnd));
            }
            return null;
        }

        /// <summary>
        /// Null names are rejected before ContainsKey, which would throw on a null key.
        /// </summary>
        internal bool IsNamedSpan(string name)
        {
            return name != null && SpanByName.ContainsKey(name);
        }

        /// <summary>
        /// Only called after IsNamedSpan has passed, so the key is present.
        /// </summary>
        internal IngredientSpan GetSpanByName(string name)
        {
            return SpanByName[name];
        }

        /// <summary>
        /// Pairs a measurement with its range so callers can keep both through a LINQ projection.
        /// </summary>
        internal (Measurement, (int, int)?) PairWithRange(Measurement measurement)
        {
            return (measurement, GetQuantityRange(measurement));
        }

        /// <summary>
        /// The pattern `AppliesIf or AppliesWhen` binds before `&amp;&amp;`, so the relation must
        /// have one of those kinds and a source listed in SourceNames.
        /// </summary>
        internal bool IsSourceRelation(RichRelation relation)
        {
            return relation.Kind is Paprika.Shared.Nutrition.RichRelationKind.AppliesIf or
                Paprika.Shared.Nutrition.RichRelationKind.AppliesWhen &&
                SourceNames.Contains(relation.Source);
        }

        /// <summary>
        /// Returns the decoded text of bytes [start, end) after replacing spans labelled Modifier,
        /// Start or End that lie wholly in the range with spaces.
        /// </summary>
        internal string ExtractBlankedText(int start, int end)
        {
            PreparationFilter filter = new();
            filter.StartIndex = start;
            filter.EndIndex = end;
            byte[] buffer = System.Linq.Enumerable
                .ToArray(System.Runtime.CompilerServices.RuntimeHelpers.GetSubArray(Bytes, new(start, end)));
            // Spans are chosen by IsModifierInRange, which selects Modifier, Start and End labels,
            // not Preparation.
            foreach (IngredientSpan span in System.Linq.Enumerable.Where(Document.Ingredients, filter.Predicate ??= filter.IsModifierInRange))
            {
                System.Array.Fill(
                    buffer,
                    (byte)' ',
                    span.Start - filter.StartIndex,
                    span.End - span.Start);
            }
            // Each blanked byte becomes a space, so the string keeps the offsets of the byte range
            // when the text is single-byte.
            return System.Text.Encoding.UTF8.GetString(buffer);
        }

        /// <summary>
        /// Uses the index's inclusive MinStart..MaxEnd window rather than arguments.
        /// </summary>
        internal bool IsPreparationInRange(IngredientSpan span)
        {
            return span.Label == Paprika.Shared.Nutrition.SpanLabel.Preparation && span.Start >= MinStart && span.End <= MaxEnd;
        }

        /// <summary>
        /// Expands a name to the leaf names under it. A leaf gives itself; a name that is neither a
        /// leaf nor a semantic object gives an empty set; otherwise the tags' expansions are
        /// unioned.
        /// </summary>
        internal System.Collections.Generic.HashSet<string> ExpandNames(
            string name,
            System.Collections.Generic.HashSet<string>? visited = null)
        {
            visited ??= new(System.StringComparer.Ordinal);
            // The name is recorded before the leaf test, so a leaf met again on the same path also
            // yields nothing; this stops cycles among tags.
            if (!visited.Add(name)) {
                return new(System.StringComparer.Ordinal);
            }
            if (LeafNames.Contains(name)) {
                return new([name], System.StringComparer.Ordinal);
            }
            if (!SemanticObjects.TryGetValue(name, out SemanticObject? semantic)) {
                return new(System.StringComparer.Ordinal);
            }
            System.Collections.Generic.HashSet<string> result = new(System.StringComparer.Ordinal);
            foreach (string tag in semantic.Tags) {
                // Each tag gets its own copy of the visited set, so only the current path is
                // tracked: a name reachable through two sibling tags is expanded twice, and the
                // union removes the duplicate leaves.
                result.UnionWith(ExpandNames(tag, new(visited, System.StringComparer.Ordinal)));
            }
            return result;
        }

        internal bool IsAppliesToSource(RichRelation relation)
        {
            return relation.Kind == Paprika.Shared.Nutrition.RichRelationKind.AppliesTo && SourceNames.Contains(relation.Source);
        }

        /// <summary>
        /// True for any relation that is not an AppliesTo from a source name; for those that are,
        /// true only when the target expands to no leaf names.
        /// </summary>
        internal bool HasNoExpansion(RichRelation relation)
        {
            if (!(relation.Kind == Paprika.Shared.Nutrition.RichRelationKind.AppliesTo && SourceNames.Contains(relation.Source))) {
                return true;
            }
            return ExpandNames(relation.Target, null).Count == 0;
        }
    }

    /// <summary>
    /// Range and cached predicate for ExtractBlankedText.
    /// </summary>
    private sealed class PreparationFilter
    {
        public int StartIndex;
        public int EndIndex;
        public System.Func<IngredientSpan, bool> Predicate;

        /// <summary>
        /// Inclusive bounds; selects Modifier, Start and End labels.
        /// </summary>
        internal bool IsModifierInRange(IngredientSpan span)
        {
            return span.Start >= StartIndex && span.End <= EndIndex && span.Label switch
            {
                Paprika.Shared.Nutrition.SpanLabel.Modifier or
                Paprika.Shared.Nutrition.SpanLabel.Start or
                Paprika.Shared.Nutrition.SpanLabel.End => true,
                _ => false
            };
        }
    }

    /// <summary>
    /// Graph of one line's spans, semantic objects, per-name ranges, children, owners, exclusions
    /// and relation pairs, shared by the helper classes below through their Graph fields.
    /// </summary>
    private sealed class RelationGraph
    {
        public System.Collections.Generic.Dictionary<string, IngredientSpan> Spans;
        public System.Collections.Generic.Dictionary<string, SemanticObject> SemanticObjects;
        public System.Collections.Generic.Dictionary<string, IngredientSpan> SpanByName;
        public NutritionLine Document;
        public System.Collections.Generic.Dictionary<string, (int, int)?> RangesByName;
        public byte[] Utf8Bytes;
        public System.Collections.Generic.Dictionary<string, string[]> ChildrenByName;
        public System.Collections.Generic.Dictionary<string, string> OwnerByName;
        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>> ExclusionsByName;
        public System.Collections.Generic.HashSet<(string, string)> Pairs;
        public System.Collections.Generic.HashSet<(string, string)> NegativePairs;

        /// <summary>
        /// Expands a name to leaf span names in first-seen order without repeats. A name found in
        /// Spans is returned at once, before the visited check.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyList<string> ExpandToLeafNames(string name, System.Collections.Generic.HashSet<string>? visited = null)
        {
            ExpansionState state = new();
            state.Graph = this;
            state.Visited = visited;
            if (this.Spans.ContainsKey(name)) {
                return [name];
            }
            // The visited set is created only at the top call; recursive calls get copies from
            // ExpansionState.ExpandChild.
            state.Visited ??= new(System.StringComparer.Ordinal);
            // A name already on the current path, or one with no semantic object, gives an empty
            // list.
            if (!state.Visited.Add(name) || !SemanticObjects.TryGetValue(name, out SemanticObject? semantic)) {
                return [];
            }
            // Distinct keeps the first occurrence of each leaf reached through several tags;
            // ToArray runs the lazy query while the state object is set up.
            return System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Distinct(
                    System.Linq.Enumerable.SelectMany(semantic.Tags, state.ExpandChild)));
        }

        /// <summary>
        /// Same quantity and unit range as IngredientIndex's version, but over this graph's
        /// SpanByName and with its own cached selectors.
        /// </summary>
        internal (int, int)? GetQuantityRange(Measurement measurement)
        {
            IngredientSpan[] spans = System.Linq.Enumerable
                .ToArray(
                    System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.Where(new string?[] { measurement.Quantity, measurement.Unit }, this.IsNamedSpan),
                        this.GetSpanByName));
            if (spans.Length != 0)
            {
                return (
                    System.Linq.Enumerable.Min(spans, Selectors.CachedIngredientSelector366 ??= Selectors.Instance.SpanFirst),
                    System.Linq.Enumerable.Max(spans, Selectors.CachedIngredientSelector367 ??= Selectors.Instance.SpanSecond));
            }
            return null;
        }

        internal bool IsNamedSpan(string name)
        {
            return name != null && this.SpanByName.ContainsKey(name);
        }

        internal IngredientSpan GetSpanByName(string name)
        {
            return this.SpanByName[name];
        }

        /// <summary>
        /// Adapter so dictionary entries of measurements can be projected straight to ranges.
        /// </summary>
        internal (int, int)? GetRangeOfEntry(
            System.Collections.Generic.KeyValuePair<string, Measurement> entry)
        {
            return GetQuantityRange(entry.Value);
        }

        /// <summary>
        /// Returns, through the cached RelationWord selector, the AppliesTo relations from the name
        /// whose target is a key in Spans.
        /// </summary>
        internal string[] GetRelatedNames(string name)
        {
            AppliesToFilter2 filter = new();
            filter.Graph = this;
            filter.Source = name;
            return System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(
                        Document.Labels,
                        filter.MatchesSourceWithSpan),
                    Selectors.CachedNutrientText370 ??= Selectors.Instance.RelationWord));
        }

        /// <summary>
        /// Byte distance between a name's range and a span: span after the range gives span.Start
        /// minus range end, span before it gives range start minus span.End, overlap or touching
        /// gives 0. Example: range (10, 20) and span 25..30 give 5; span 2..6 gives 4.
        /// </summary>
        internal int ComputeGap(string name, string spanName)
        {
            (int start, int end) = RangesByName[name]!.Value;
            IngredientSpan span = Spans[spanName];
            if (span.Start >= end) {
                return span.Start - end;
            }
            if (span.End <= start) {
                return start - span.End;
            }
            return 0;
        }

        /// <summary>
        /// True when the name's range ends at or before the span and the text between them, with
        /// modifier and preparation spans blanked, holds no letter or digit after the resource
        /// regex replacement.
        /// </summary>
        internal bool HasCleanTextBetween(string name, string spanName)
        {
            SpanChecker checker = new();
            checker.Range = RangesByName[name];
            checker.EndSpan = this.Spans[spanName];
            // No range, or a range ending after the span starts, gives false before any slicing,
            // so the subarray bounds below are valid.
            if (!checker.Range.HasValue || checker.Range.Value.Item2 > checker.EndSpan.Start) {
                return false;
            }
            byte[] buffer = System.Linq.Enumerable
                .ToArray(
                    System.Runtime.CompilerServices.RuntimeHelpers.GetSubArray(
                        Utf8Bytes,
                        new(checker.Range.Value.Item2, checker.EndSpan.Start)));
            // Spans wholly inside [range end, span start] are blanked, using offsets relative to
            // the range end.
            foreach (IngredientSpan span in System.Linq.Enumerable.Where(
                Document.Ingredients,
                checker.Predicate ??= checker.IsBlankableSpan)) {
                System.Array.Fill(
                    buffer,
                    (byte)' ',
                    span.Start - checker.Range.Value.Item2,
                    span.End - span.Start);
            }
            // The replacement is case-insensitive and culture-invariant; an empty gap decodes to
            // an empty string and gives true.
            return !System.Linq.Enumerable.Any(
                System.Text.RegularExpressions.Regex.Replace(
                        System.Text.Encoding.UTF8.GetString(buffer),
                        ResourceStrings.Lookup(52131),
                        ResourceStrings.Lookup(51821),
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                            System.Text.RegularExpressions.RegexOptions.CultureInvariant),
                System.Char.IsLetterOrDigit);
        }

        /// <summary>
        /// Finds child spans of a name that sit after its range in a sequence separated by matching
        /// text, returning their formatted keys, or an empty set when any check fails.
        /// </summary>
        internal System.Collections.Generic.HashSet<string> GetConflictingNames(string name)
        {
            ConflictRange range = new();
            range.Ingredient = name;
            // Names missing from RangesByName or with a null range give an empty set.
            if (!RangesByName.TryGetValue(range.Ingredient, out range.Range) || !range.Range.HasValue) {
                return new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            }
            // Limit is the minimum selected value over other names whose range starts strictly
            // later, or the line's byte length when no such name exists, because DefaultIfEmpty
            // supplies it.
            range.Limit = System.Linq.Enumerable.Min(
                System.Linq.Enumerable.DefaultIfEmpty(
                    System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.Where(
                            RangesByName,
                            range.StartsAfterRange),
                        Selectors.CachedPairNullableSelector373 ??= Selectors.Instance.RangeStartEntry),
                Utf8Bytes.Length));
            // Children are mapped to spans by direct lookup, so each child needs an entry in
            // Spans; only spans starting in [range end, Limit) are kept, ordered by the cached
            // selector.
            IngredientSpan[] spans = System.Linq.Enumerable
                .ToArray(
                    System.Linq.Enumerable.OrderBy(
                        System.Linq.Enumerable.Where(
                            System.Linq.Enumerable.Select(
                                ChildrenByName[range.Ingredient],
                                this.LookupSpan),
                            range.IsInsideRange),
                        Selectors.CachedIngredientSelector374 ??= Selectors.Instance.SpanHead));
            // At least two spans are required; one or none gives an empty set.
            if (spans.Length < 2) {
                return new(System.StringComparer.Ordinal);
            }
            // The text from the range end to the first kept span must match the resource pattern;
            // IsInsideRange guarantees that span starts at or after the range end.
            if (!System.Text.RegularExpressions.Regex.IsMatch(
                System.Text.Encoding.UTF8.GetString(
                    System.Runtime.CompilerServices.RuntimeHelpers.GetSubArray(
                        Utf8Bytes,
                        new(range.Range.Value.Item2, spans[0].Start))),
                ResourceStrings.Lookup(56932),
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant)) {
                return new(System.StringComparer.Ordinal);
            }
            // Zip with Skip(1) pairs neighbours: spans s0, s1, s2 give (s0, s1) and (s1, s2), and
            // every pair must have matching text between them.
            if (!System.Linq.Enumerable.All(
                System.Linq.Enumerable.Zip(
                    spans,
                    System.Linq.Enumerable.Skip(spans, 1)),
                this.HasTextBetween)) {
                return new(System.StringComparer.Ordinal);
            }
            return System.Linq.Enumerable.ToHashSet(
                System.Linq.Enumerable.Select(spans, RecipeValidator.FormatSpanKey),
                System.StringComparer.Ordinal);
        }

        internal IngredientSpan LookupSpan(string name)
        {
            return Spans[name];
        }

        /// <summary>
        /// Decodes the bytes from the first span's end to the second's start and tests them against
        /// the resource pattern; the first span must end at or before the second starts for the
        /// Range to be valid.
        /// </summary>
        internal bool HasTextBetween((IngredientSpan first, IngredientSpan second) pair)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(
                System.Text.Encoding.UTF8.GetString(
                    System.Runtime.CompilerServices.RuntimeHelpers.GetSubArray(
                        Utf8Bytes,
                        new(pair.first.End, pair.second.Start))),
                ResourceStrings.Lookup(56890),
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Expands a semantic object's Value, not its tags, to an ordinal set of leaf names.
        /// </summary>
        internal System.Collections.Generic.HashSet<string> GetSemanticNames(SemanticObject semantic)
        {
            return System.Linq.Enumerable.ToHashSet(
                ExpandToLeafNames(semantic.Value, null),
                System.StringComparer.Ordinal);
        }

        /// <summary>
        /// True when some other span is separated from this one only by bytes accepted by the
        /// cached whitespace predicate.
        /// </summary>
        internal bool HasAlignedNeighbor(string name)
        {
            IngredientSpan span = this.Spans[name];
            foreach ((string otherName, IngredientSpan other) in this.Spans) {
                if (otherName == name) {
                    continue;
                }
                byte[]? gap = null;
                // A gap exists only when the spans do not overlap; overlapping spans leave gap
                // null and are skipped.
                if (span.End <= other.Start) {
                    gap = System.Runtime.CompilerServices.RuntimeHelpers
                        .GetSubArray(Utf8Bytes, new(span.End, other.Start));
                } else if (other.End <= span.Start) {
                    gap = System.Runtime.CompilerServices.RuntimeHelpers
                        .GetSubArray(Utf8Bytes, new(other.End, span.Start));
                }
                if (gap != null) {
                    // All on an empty gap is true, so spans that touch exactly count as aligned.
                    if (System.Linq.Enumerable.All(gap, Selectors.CachedBytePredicate377 ??= Selectors.Instance.IsWhitespaceByte)) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// `&amp;&amp;` binds tighter than `||`: relations of other kinds always pass, and an
        /// AppliesTo passes only when its (source, target) pair is in neither Pairs nor
        /// NegativePairs.
        /// </summary>
        internal bool IsNotExcluded(RichRelation relation)
        {
            return relation.Kind != Paprika.Shared.Nutrition.RichRelationKind.AppliesTo || !Pairs.Contains((relation.Source, relation.Target))
                && !NegativePairs.Contains((relation.Source, relation.Target));
        }
    }

    /// <summary>
    /// Carries the visited set and graph into the SelectMany in ExpandToLeafNames.
    /// </summary>
    private sealed class ExpansionState
    {
        public System.Collections.Generic.HashSet<string>? Visited;
        public RelationGraph Graph;

        /// <summary>
        /// Visited is set by ExpandToLeafNames before the query runs; each child gets a fresh
        /// ordinal copy so sibling branches don't block each other.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<string> ExpandChild(string name)
        {
            return Graph.ExpandToLeafNames(name, new(Visited!, System.StringComparer.Ordinal));
        }
    }

    private sealed class AppliesToFilter2
    {
        public string Source;
        public RelationGraph Graph;

        /// <summary>
        /// True for an AppliesTo relation from Source whose target is a key in the graph's Spans.
        /// </summary>
        internal bool MatchesSourceWithSpan(RichRelation relation)
        {
            return relation.Kind == Paprika.Shared.Nutrition.RichRelationKind.AppliesTo &&
                relation.Source == Source &&
                Graph.Spans.ContainsKey(relation.Target);
        }
    }

    private sealed class QuantityRank
    {
        public System.Collections.Generic.KeyValuePair<string, string[]> IngredientEntry;
        public RelationGraph Graph;

        /// <summary>
        /// The gap comes first in the tuple, so comparing tuples compares gaps before names.
        /// </summary>
        internal (int, string) RankWithPosition(string name)
        {
            return (Graph.ComputeGap(IngredientEntry.Key, name), name);
        }
    }

    private sealed class SpanChecker
    {
        public (int start, int end)? Range;
        public IngredientSpan EndSpan;
        public System.Func<IngredientSpan, bool> Predicate;

        /// <summary>
        /// Inclusive bounds from the range end to EndSpan's start; Range must be non-null, which
        /// HasCleanTextBetween checks first.
        /// </summary>
        internal bool IsBlankableSpan(IngredientSpan span)
        {
            return span.Start >= Range!.Value.Item2 && span.End <= EndSpan.Start && span.Label switch
            {
                Paprika.Shared.Nutrition.SpanLabel.Modifier or
                Paprika.Shared.Nutrition.SpanLabel.Preparation => true,
                _ => false
            };
        }
    }

    private sealed class ConflictRange
    {
        public string Ingredient;
        public (int start, int end)? Range;
        public int Limit;

        /// <summary>
        /// Accepts only other names with a non-null range starting strictly after this range's
        /// start.
        /// </summary>
        internal bool StartsAfterRange(System.Collections.Generic.KeyValuePair<string, (int, int)?> entry)
        {
            return entry.Key != Ingredient && entry.Value is (int, int) other && other.Item1 > Range.Value.Item1;
        }

        /// <summary>
        /// The lower bound is inclusive at the range end and the upper bound exclusive at Limit.
        /// </summary>
        internal bool IsInsideRange(IngredientSpan span)
        {
            return span.Start >= Range.Value.Item2 && span.Start < Limit;
        }
    }

    /// <summary>
    /// Holds a children entry, one excluded name, the graph and a cached predicate.
    /// </summary>
    private sealed class ExclusionPair
    {
        public System.Collections.Generic.KeyValuePair<string, string[]> Entry;
        public string Other;
        public RelationGraph Graph;
        public System.Func<string, bool> Predicate;

        internal bool IsNotOther(string name)
        {
            return name != Other;
        }
    }

    private sealed class PairCheck
    {
        public string Name;
        public ExclusionPair Exclusion;

        /// <summary>
        /// True when the set holds both the excluded name and Name.
        /// </summary>
        internal bool ContainsBoth(System.Collections.Generic.HashSet<string> names)
        {
            return names.Contains(Exclusion.Other) && names.Contains(Name);
        }

        /// <summary>
        /// `&amp;&amp;` binds before `||`: the name must differ from the entry key and have Name
        /// among its children, and then either be owned by Name with clean text between them, or
        /// list Name in its exclusions.
        /// </summary>
        internal bool IsExcludedBy(string name)
        {
            // ChildrenByName and ExclusionsByName are indexed directly and throw for a missing
            // name; HasCleanTextBetween runs only when the owner matches.
            return name != Exclusion.Entry.Key && System.MemoryExtensions.Contains(
                Exclusion.Graph.ChildrenByName[name],
                Name) && (System.Collections.Generic.CollectionExtensions.GetValueOrDefault(
                    Exclusion.Graph.OwnerByName,
                    name) == Name && Exclusion.Graph.HasCleanTextBetween(name, Name) || Exclusion.Graph.ExclusionsByName[name].Contains(Name));
        }
    }

    private sealed class AlternativeFilter
    {
        public System.Collections.Generic.KeyValuePair<string, string> NamePair;
        public RelationGraph Graph;
        public System.Func<RichRelation, bool> Predicate;
        public System.Func<string, bool> NameFilter;

        /// <summary>
        /// For an AppliesTo from the pair's key, a target with no semantic object also passes,
        /// since a null kind is not Alternative; other relations give false.
        /// </summary>
        internal bool IsNonAlternativeRelation(RichRelation relation)
        {
            if (relation.Kind == Paprika.Shared.Nutrition.RichRelationKind.AppliesTo && relation.Source == NamePair.Key) {
                return System.Collections.Generic.CollectionExtensions
                    .GetValueOrDefault(Graph.SemanticObjects, relation.Target)
                    ?.Kind
                    is not Paprika.Shared.Nutrition.SemanticObjectKind.Alternative;
            }
            return false;
        }

        internal bool IsNotPairValue(string name)
        {
            return name != NamePair.Value;
        }
    }

    private sealed class RangeOverlap
    {
        public (int start, int end) Range;
        public int Limit;
        public AlternativeFilter Pair;
        public System.Func<string, bool> Predicate;

        /// <summary>
        /// Accepts other names with a non-null range starting strictly after Range.start.
        /// </summary>
        internal bool StartsAfterRange(System.Collections.Generic.KeyValuePair<string, (int, int)?> entry)
        {
            return entry.Key != Pair.NamePair.Key && entry.Value is (int, int) other && other.Item1 > Range.start;
        }

        /// <summary>
        /// True when the span ends at or before Range.start or starts at or after Limit.
        /// </summary>
        internal bool IsOutsideLimit(string name)
        {
            return Pair.Graph.Spans[name].End <= Range.start ||
                Pair.Graph.Spans[name].Start >= Limit;
        }
    }

    /// <summary>
    /// Sorted or unsorted positions in Ranks, leaf counts and lookups used to count and expand
    /// references.
    /// </summary>
    private sealed class ReferenceCounter
    {
        public int[] Ranks;
        public System.Collections.Generic.Dictionary<string, int> Counts;
        public System.Collections.Generic.Dictionary<string, SemanticObject> SemanticObjects;
        public System.Collections.Generic.Dictionary<string, IngredientSpan> SpanByName;
        public NutritionLine Document;

        /// <summary>
        /// Counts ranks strictly below the position. Example: Ranks [3, 8, 12] and position 8 give
        /// 1.
        /// </summary>
        internal int CountBelow(int position)
        {
            CountThreshold threshold = new();
            threshold.Threshold = position;
            return System.Linq.Enumerable.Count(Ranks, threshold.IsBelowThreshold);
        }

        /// <summary>
        /// Counts ranks before the span's start.
        /// </summary>
        internal int CountForEntry(System.Collections.Generic.KeyValuePair<string, IngredientSpan> entry)
        {
            return CountBelow(entry.Value.Start);
        }

        /// <summary>
        /// Like ExpandToLeafNames, but a leaf is any key of Counts and the result may repeat names,
        /// since no Distinct is applied.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyList<string> ExpandReferences(
            string name,
            System.Collections.Generic.HashSet<string>? visited = null)
        {
            ReferenceExpansion expansion = new();
            expansion.Counter = this;
            expansion.Visited = visited;
            if (this.Counts.ContainsKey(name)) {
                return [name];
            }
            // Default string equality for the set, which compares ordinally.
            expansion.Visited ??= new();
            if (!expansion.Visited.Add(name) || !SemanticObjects.TryGetValue(name, out SemanticObject? semantic)) {
                return [];
            }
            return System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.SelectMany(semantic.Tags, expansion.ExpandReference));
        }
    }

    private sealed class CountThreshold
    {
        public int Threshold;

        internal bool IsBelowThreshold(int value)
        {
            return value < Threshold;
        }
    }

    private sealed class ReferenceExpansion
    {
        public System.Collections.Generic.HashSet<string>? Visited;
        public ReferenceCounter Counter;

        internal System.Collections.Generic.IEnumerable<string> ExpandReference(string name)
        {
            // Each tag expansion gets a copy of the visited set, tracking only the current path.
            return Counter.ExpandReferences(name, new(Visited!));
        }
    }

    private sealed class RelationCopier
    {
        public RichRelation Relation;
        public ReferenceCounter Counter;

        /// <summary>
        /// Builds a new relation with the same source, kind and weight and the given target.
        /// </summary>
        internal RichRelation CopyWithTarget(string target)
        {
            return new(Relation.Source, target, Relation.Kind, Relation.Weight);
        }
    }

    private sealed partial class EmptyGapFilter
    {
        public int Count;
        public IngredientSpan AnchorSpan;
        public RelationCopier Context;

        /// <summary>
        /// Counts is indexed directly, so a name without a count throws KeyNotFoundException.
        /// </summary>
        internal bool HasCount(string name)
        {
            return Context.Counter.Counts[name] == Count;
        }
    }
}
