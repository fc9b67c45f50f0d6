/*
 * Helper classes here hold shared lookup state and expose small predicates and projections that
 * are passed as delegates into LINQ queries over ingredients, spans, groups and the relation list
 * in `Graph.Labels`. Named groups are expanded into ingredient names, with visited sets that stop
 * cycles. Span positions are compared as byte offsets into UTF-8 source text, which is decoded
 * only in the slices being tested. Several matcher objects are built per call around one reference
 * relation or span, so their methods can serve as `Any` predicates. Callers must fill the public
 * fields before calling any method, and most lookups index dictionaries directly, so unknown names
 * throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Paprika.Shared.Nutrition;

namespace Recipes
{
    public static partial class IngredientLinker
    {
        private sealed partial class NameClosure
        {
            /// <summary>
            /// Expands `name`, gathers the quantity and unit span names of each resulting
            /// ingredient, keeps those that pass both range selectors, and folds them into one
            /// envelope from the smallest start to the largest finish. For example, surviving spans
            /// covering 10–12 and 13–18 give (10, 18). If nothing survives, or the name expands to
            /// nothing, the result is null.
            /// </summary>
            internal (int, int)? GetSpanBounds(string name)
            {
                IngredientSpan[] spans = ExpandNames(name, null)
                    .SelectMany(GetIngredientTokens)
                    .Where(Selectors.Instance.IsRangeText)
                    .Select(FindSpan)
                    .Where(Selectors.Instance.IsRangeSpan)
                    .ToArray();
                if (spans.Length != 0)
                {
                    return (spans.Min(span => Selectors.Instance.RangeStart(span)),
                            spans.Max(span => Selectors.Instance.RangeFinish(span)));
                }

                return null;
            }

            internal IEnumerable<string> GetIngredientTokens(string name)
            {
                // The indexer throws for a name that is not a known ingredient, so this relies on
                // receiving names produced by `ExpandNames`.
                Measurement measurement = IngredientsByName[name];
                // `Quantity` or `Unit` may be null; they are passed on unchanged so that the next
                // filter in the caller's chain decides what to keep.
                return new[] { measurement.Quantity, measurement.Unit };
            }

            internal IngredientSpan FindSpan(string name)
            {
                // A name with no span yields the type's default rather than throwing, and
                // `IsRangeSpan` sees that value next.
                return Spans.GetValueOrDefault(name);
            }

            /// <summary>
            /// Accepts only an `AppliesTo` relation aimed at the root span's key, whose source
            /// expands to at least one ingredient and whose span envelope ends at or before
            /// `RootSpan.Start`. For example, with `RootSpan.Start` 9, bounds (3, 9) pass because 9
            /// &gt; 9 is false, while (3, 10) fail. The bounds are computed before the kind check,
            /// so they are computed even for relations that are rejected.
            /// </summary>
            internal bool IsMatchingRelation(RichRelation relation)
            {
                (int, int)? bounds = GetSpanBounds(relation.Source);
                return relation.Kind == RichRelationKind.AppliesTo &&
                       relation.Target == RecipeValidator.FormatSpanKey(RootSpan) &&
                       ExpandNames(relation.Source, null).Count > 0 &&
                       bounds.HasValue &&
                       !(bounds.Value.Item2 > RootSpan.Start);
            }

            /// <summary>
            /// A group that expands to nothing counts as not excluded. This guard is needed because
            /// `All` on an empty sequence returns true.
            /// </summary>
            internal bool IsFullyExcluded(SemanticObject group)
            {
                if (ExpandNames(group.Value, null).Count > 0)
                {
                    return ExpandNames(group.Value, null).All(ExcludedIngredients.Contains);
                }

                return false;
            }

            internal bool IsIngredientIncluded(Measurement measurement)
            {
                return !ExcludedIngredients.Contains(measurement.Name);
            }

            internal bool IsGroupIncluded(SemanticObject group)
            {
                return !ExcludedGroups.Contains(group.Value);
            }

            /// <summary>
            /// A relation is dropped when either of its ends is an excluded name.
            /// </summary>
            internal bool IsRelationIncluded(RichRelation relation)
            {
                return !ExcludedRelationNames.Contains(relation.Source) &&
                       !ExcludedRelationNames.Contains(relation.Target);
            }
        }

        /// <summary>
        /// Each call builds a new set from `ExcludedIds`, so whatever `ExpandNames` does with its
        /// visited set never carries over to `ExcludedIds` or to later calls.
        /// </summary>
        private sealed class VisitedScope
        {
            public HashSet<string> ExcludedIds;
            public NameClosure Resolver;

            internal IEnumerable<string> ResolveWithExclusions(string name)
            {
                return Resolver.ExpandNames(name, new HashSet<string>(ExcludedIds));
            }
        }

        /// <summary>
        /// Matches an `Alternative` group that contains `RequiredName` among its expanded members
        /// and has at least one other member, so a one-option alternative does not match.
        /// </summary>
        private sealed class AlternativeFilter2
        {
            public string RequiredName;
            public NameClosure Resolver;

            internal bool IsRequiredAlternative(SemanticObject group)
            {
                return group.Kind == SemanticObjectKind.Alternative &&
                       Resolver.ExpandNames(group.Value, null).Contains(RequiredName) &&
                       Resolver.ExpandNames(group.Value, null).Count > 1;
            }
        }

        /// <summary>
        /// `SourceBytes` is the UTF-8 source text; span `Start` and `End` values are used as byte
        /// indices into it, and `SpansByName` resolves relation endpoints to spans.
        /// </summary>
        private sealed class TextSourceContext
        {
            public byte[] SourceBytes;
            public Dictionary<string, IngredientSpan> SpansByName;
            public NutritionLine Graph;
        }

        private sealed class IngredientScope2
        {
            public Measurement Ingredient;
            public IngredientSpan quantity;
            public string TargetUnit;
            public IngredientSpan IngredientSpan;
            public string EquivalentId;
            public string ComponentName;
            public TextSourceContext TextContext;

            /// <summary>
            /// Decides whether `span` is an ingredient written in parentheses right after the
            /// quantity. It must start after the quantity ends, the text before the quantity must
            /// end with `(` once trailing whitespace is trimmed, only whitespace may lie between
            /// the quantity and the span, and the text after the span must match a looked-up
            /// pattern. For example, with `(` at byte 4, the quantity at 5–8 and the span at 9–14,
            /// the first three checks pass.
            /// </summary>
            internal bool IsParenthesizedNote(IngredientSpan span)
            {
                // This check comes first, so the byte slices below are only taken when
                // `span.Start` is past `quantity.End`, which keeps the gap range well-ordered.
                if (span.Label != SpanLabel.Ingredient || span.Start <= quantity.End)
                {
                    return false;
                }

                byte[] prefix = TextContext.SourceBytes[..quantity.Start];
                if (!Encoding.UTF8.GetString(prefix).TrimEnd().EndsWith('('))
                {
                    return false;
                }

                // The slices cut on byte offsets, so the decoded gap and tail are the exact source
                // text between and after the spans.
                string gap = Encoding.UTF8.GetString(TextContext.SourceBytes[quantity.End..span.Start]);
                string tail = Encoding.UTF8.GetString(TextContext.SourceBytes[span.End..]);
                return string.IsNullOrWhiteSpace(gap) && Regex.IsMatch(tail, ResourceStrings.Lookup(50036));
            }

            /// <summary>
            /// Matches a `ComponentOf` relation from the target unit to an ingredient span that
            /// starts after this scope's ingredient span ends. The null-conditional lookup makes a
            /// missing target compare unequal instead of throwing, so the indexer below only runs
            /// on a known key.
            /// </summary>
            internal bool HasIngredientComponent(RichRelation relation)
            {
                if (relation.Source == TargetUnit && relation.Kind == RichRelationKind.ComponentOf &&
                    TextContext.SpansByName.GetValueOrDefault(relation.Target)?.Label == SpanLabel.Ingredient)
                {
                    return TextContext.SpansByName[relation.Target].Start > IngredientSpan.End;
                }

                return false;
            }

            /// <summary>
            /// A matcher is built to carry this scope and the relation. The result is true for an
            /// `Equivalent` relation from this ingredient when some `AppliesTo` relation leads from
            /// that relation's target to `EquivalentId`.
            /// </summary>
            internal bool HasEquivalentRelation(RichRelation relation)
            {
                AppliesToMatcher2 matcher = new AppliesToMatcher2();
                matcher.Scope = this;
                matcher.Relation = relation;
                return matcher.Relation.Kind == RichRelationKind.Equivalent &&
                       matcher.Relation.Source == Ingredient.Name &&
                       TextContext.Graph.Labels.Any(matcher.IsAppliesToEquivalent);
            }

            internal bool MatchesComponentName(string name)
            {
                return IsNearMatch(ComponentName, name);
            }

            /// <summary>
            /// Only the span sharing `IngredientSpan`'s `Id` is rewritten, as a `Count` unit;
            /// `with` returns a modified copy, so the span passed in is left unchanged. Every other
            /// span is returned as is, which lets this be used in a `Select` over all spans.
            /// </summary>
            internal IngredientSpan AsUnitSpan(IngredientSpan span)
            {
                if (span.Id != IngredientSpan.Id)
                {
                    return span;
                }

                IngredientSpan copy = span with
                {
                    Label = SpanLabel.Unit,
                    Unit = UnitKind.Count
                };
                return copy;
            }

            /// <summary>
            /// Only this scope's ingredient gets `TargetUnit` as its unit, in a copy made with
            /// `with`; every other measurement passes through untouched.
            /// </summary>
            internal Measurement WithTargetUnit(Measurement measurement)
            {
                if (measurement.Name != Ingredient.Name)
                {
                    return measurement;
                }

                Measurement copy = measurement with { Unit = TargetUnit };
                return copy;
            }

            /// <summary>
            /// True when neither end of the relation is `TargetUnit`, so only relations touching
            /// that unit are singled out.
            /// </summary>
            internal bool IsUnrelatedRelation(RichRelation relation)
            {
                return relation.Source != TargetUnit && relation.Target != TargetUnit;
            }
        }

        /// <summary>
        /// Holds the `Equivalent` relation under test and the scope whose `EquivalentId` is the
        /// required `AppliesTo` target.
        /// </summary>
        private sealed class AppliesToMatcher2
        {
            public RichRelation Relation;
            public IngredientScope2 Scope;

            internal bool IsAppliesToEquivalent(RichRelation relation)
            {
                return relation.Kind == RichRelationKind.AppliesTo &&
                       relation.Source == Relation.Target &&
                       relation.Target == Scope.EquivalentId;
            }
        }

        private sealed partial class QuantityResolver3
        {
            /// <summary>
            /// `IngredientsByName` and `SpansByName` are indexed by names used in relations;
            /// missing ingredient names throw in most methods below.
            /// </summary>
            public Dictionary<string, Measurement> IngredientsByName;
            public Dictionary<string, IngredientSpan> SpansByName;
            /// <summary>
            /// `CollectDescendants` indexes `ChildrenByName` directly, so every name reachable from
            /// a start name needs an entry, even if its set is empty.
            /// </summary>
            public Dictionary<string, HashSet<string>> ChildrenByName;
            public string RootId;
            public HashSet<string> ProtectedIds;
            public byte[] SourceBytes;
            public HashSet<string> ExcludedIds;
            public Func<RichRelation, bool> RelationFilter;
            public Func<string, bool> IdFilter;
            public Func<string, bool> NameFilter;
            public Func<string, (string, (int, int)?)> NameToSpanBounds;

            /// <summary>
            /// Works like the group-level bounds lookup but for a single ingredient, with no
            /// expansion. It envelopes the quantity and unit spans that pass the presence
            /// selectors, from the smallest first start to the largest first end, or returns null
            /// when neither qualifies.
            /// </summary>
            internal (int, int)? GetQuantitySpanBounds(string name)
            {
                Measurement measurement = IngredientsByName[name];
                IngredientSpan[] spans = new[] { measurement.Quantity, measurement.Unit }
                    .Where(Selectors.Instance.IsRangeTextPresent)
                    .Select(GetSpanByName)
                    .Where(Selectors.Instance.IsRangeSpanPresent)
                    .ToArray();
                if (spans.Length != 0)
                {
                    return (spans.Min(span => Selectors.Instance.RangeFirstStart(span)),
                            spans.Max(span => Selectors.Instance.RangeFirstEnd(span)));
                }

                return null;
            }

            internal IngredientSpan GetSpanByName(string name)
            {
                return SpansByName.GetValueOrDefault(name);
            }

            /// <summary>
            /// Returns null when the ingredient has no quantity name or that name has no span;
            /// otherwise it returns the `Amount` the parser reads from the quantity span's text.
            /// </summary>
            internal decimal? GetBaseQuantity(string name)
            {
                string quantityName = IngredientsByName[name].Quantity;
                if (quantityName == null || !SpansByName.TryGetValue(quantityName, out IngredientSpan quantitySpan))
                {
                    return null;
                }

                return AmountParser.ParseIngredientQuantity(quantitySpan.Text).Amount;
            }

            /// <summary>Converts a mass amount of the named ingredient into grams.</summary>
            internal decimal? ComputeNormalizedAmount(string name)
            {
                Measurement measurement = IngredientsByName[name];
                if (measurement.Unit == null ||
                    !SpansByName.TryGetValue(measurement.Unit, out IngredientSpan unitSpan) ||
                    unitSpan.Unit != UnitKind.Mass ||
                    !(GetBaseQuantity(name) is decimal amount))
                {
                    return null;
                }

                // The unit text is lowercased, and every match of a looked-up pattern is removed
                // before it is compared against looked-up spellings by exact equality.
                string unit = Regex.Replace(unitSpan.Text.ToLowerInvariant(), ResourceStrings.Lookup(54274), "");
                decimal? gramsPerUnit;
                // The groups are tested in order, so the first group that lists the normalized
                // text sets the factor.
                if (MatchesAny(unit, 5635, 54329, 59481))
                {
                    gramsPerUnit = 0.001m;
                }
                else if (MatchesAny(unit, 11195, 11193, 54315, 11186))
                {
                    gramsPerUnit = 1m;
                }
                else if (MatchesAny(unit, 10823, 54410, 59464))
                {
                    gramsPerUnit = 1000m;
                }
                else if (MatchesAny(unit, 54409, 11180, 10876))
                {
                    gramsPerUnit = 28.349523125m;
                }
                else if (MatchesAny(unit, 10862, 59487, 10829, 10871))
                {
                    gramsPerUnit = 453.59237m;
                }
                else
                {
                    gramsPerUnit = null;
                }

                // A mass unit whose spelling is in no group gives null rather than an unscaled
                // amount.
                if (gramsPerUnit.HasValue)
                {
                    return amount * gramsPerUnit.Value;
                }

                return null;
            }

            /// <summary>
            /// Uses ordinary string equality against each looked-up entry, and `Any` stops at the
            /// first hit.
            /// </summary>
            private static bool MatchesAny(string text, params int[] keys)
            {
                return keys.Any(key => text == ResourceStrings.Lookup(key));
            }

            /// <summary>
            /// Both ends must be known ingredients, so equivalences involving groups or spans are
            /// not matched.
            /// </summary>
            internal bool IsEquivalentBetweenKnown(RichRelation relation)
            {
                return relation.Kind == RichRelationKind.Equivalent &&
                       IngredientsByName.ContainsKey(relation.Source) &&
                       IngredientsByName.ContainsKey(relation.Target);
            }

            /// <summary>
            /// This is an iterative depth-first walk with a stack, and the result includes the
            /// start name. A name is pushed only when `Add` succeeds, so cycles end. Example:
            /// a→{b}, b→{a, c}, c→{} gives {a, b, c}.
            /// </summary>
            internal HashSet<string> CollectDescendants(string name)
            {
                HashSet<string> collected = new HashSet<string> { name };
                Stack<string> pending = new Stack<string>();
                pending.Push(name);
                while (pending.TryPop(out string current))
                {
                    foreach (string child in ChildrenByName[current])
                    {
                        if (collected.Add(child))
                        {
                            pending.Push(child);
                        }
                    }
                }

                return collected;
            }

            /// <summary>
            /// Matches an `AppliesTo` relation into `RootId` whose source is an ingredient, not a
            /// group.
            /// </summary>
            internal bool IsAppliesToRoot(RichRelation relation)
            {
                return relation.Kind == RichRelationKind.AppliesTo &&
                       relation.Target == RootId &&
                       IngredientsByName.ContainsKey(relation.Source);
            }

            /// <summary>
            /// Protected names never qualify, and a name without a parsed quantity never qualifies.
            /// With a quantity and a unit, the unit span must be of kind `Container`; a unit name
            /// with no span compares null and gives false. With a quantity and no unit, the result
            /// is true.
            /// </summary>
            internal bool HasContainerUnit(string name)
            {
                if (ProtectedIds.Contains(name))
                {
                    return false;
                }

                string unit = IngredientsByName[name].Unit;
                if (GetBaseQuantity(name).HasValue)
                {
                    if (unit != null)
                    {
                        return SpansByName.GetValueOrDefault(unit)?.Unit == UnitKind.Container;
                    }

                    return true;
                }

                return false;
            }

            /// <summary>
            /// Produces the `(name, bounds)` tuple shape that `SpanBoundsFilter.HasUnmatchedTail`
            /// takes, so the two can be chained in a query.
            /// </summary>
            internal (string, (int, int)?) PairWithBounds(string name)
            {
                return (name, GetQuantitySpanBounds(name));
            }

            /// <summary>
            /// A relation is dropped when either end is in `ExcludedIds`.
            /// </summary>
            internal bool IsRelationUnprotected(RichRelation relation)
            {
                return !ExcludedIds.Contains(relation.Source) && !ExcludedIds.Contains(relation.Target);
            }

            internal bool IsIngredientUnprotected(Measurement measurement)
            {
                return !ExcludedIds.Contains(measurement.Name);
            }
        }

        private sealed class SpanBoundsFilter
        {
            public IngredientSpan ReferenceSpan;
            public QuantityResolver3 Resolver;

            /// <summary>
            /// Needs bounds, a mass amount that converts, and a bounds end at or before the
            /// reference span's start. The last test also keeps the slice range from being
            /// reversed. The bytes between them are then decoded, and the result is true when they
            /// do not match a looked-up pattern. Example: bounds (0, 6) and a reference start of 10
            /// test bytes 6–10.
            /// </summary>
            internal bool HasUnmatchedTail((string, (int, int)?) entry)
            {
                if (entry.Item2.HasValue &&
                    Resolver.ComputeNormalizedAmount(entry.Item1).HasValue &&
                    entry.Item2.Value.Item2 <= ReferenceSpan.Start)
                {
                    string between = Encoding.UTF8.GetString(
                        Resolver.SourceBytes[entry.Item2.Value.Item2..ReferenceSpan.Start]);
                    return !Regex.IsMatch(between, ResourceStrings.Lookup(10975));
                }

                return false;
            }
        }

        private sealed partial class NameBoundsPair
        {
            /// <summary>
            /// Holds a name, an alias for it and the bounds filter used to test them.
            /// </summary>
            public string Name;
            public string Alias;
            public SpanBoundsFilter BoundsFilter;
        }

        /// <summary>
        /// Holds a component and the product it forms, the sources allowed to apply to either of
        /// them, and the ingredient and span that preparation spans are checked against.
        /// </summary>
        private sealed class PreparationScope
        {
            public string ComponentId;
            public string ProductId;
            public HashSet<string> PreparationSources;
            public string TargetIngredientId;
            public IngredientSpan IngredientSpan;
            public NutritionLine Graph;

            internal bool IsComponentOfProduct(RichRelation relation)
            {
                return relation.Kind == RichRelationKind.ComponentOf &&
                       relation.Source == ComponentId &&
                       relation.Target == ProductId;
            }

            /// <summary>
            /// Matches a group that lists either the component or the product among its tags.
            /// </summary>
            internal bool MentionsComponentOrProduct(SemanticObject group)
            {
                return group.Tags.Contains(ComponentId) || group.Tags.Contains(ProductId);
            }

            internal bool IsAppliesToComponent(RichRelation relation)
            {
                return relation.Kind == RichRelationKind.AppliesTo &&
                       relation.Target == ComponentId &&
                       PreparationSources.Contains(relation.Source);
            }

            internal bool IsAppliesToProduct(RichRelation relation)
            {
                return relation.Kind == RichRelationKind.AppliesTo &&
                       relation.Target == ProductId &&
                       PreparationSources.Contains(relation.Source);
            }

            internal bool IsTargetIngredient(Measurement measurement)
            {
                return measurement.Name == TargetIngredientId;
            }

            /// <summary>
            /// The cheap label and position checks run first, so the scan of `Graph.Labels` and the
            /// regex run only for preparation spans lying after the ingredient span. The regex is
            /// matched without regard to case and culture.
            /// </summary>
            internal bool IsPreparationSpan(IngredientSpan span)
            {
                PreparationMatcher matcher = new PreparationMatcher();
                matcher.Scope = this;
                matcher.Span = span;
                return matcher.Span.Label == SpanLabel.Preparation &&
                       matcher.Span.Start > IngredientSpan.End &&
                       Graph.Labels.Any(matcher.IsAppliesToProductSpan) &&
                       Regex.IsMatch(matcher.Span.Text, ResourceStrings.Lookup(49276),
                           RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }
        }

        private sealed class PreparationMatcher
        {
            public IngredientSpan Span;
            public PreparationScope Scope;

            /// <summary>
            /// Compares against the span's formatted key, since relations refer to spans by that
            /// key rather than by object.
            /// </summary>
            internal bool IsAppliesToProductSpan(RichRelation relation)
            {
                return relation.Kind == RichRelationKind.AppliesTo &&
                       relation.Source == RecipeValidator.FormatSpanKey(Span) &&
                       relation.Target == Scope.ProductId;
            }
        }

        private sealed class RecipeGraphWalker
        {
            /// <summary>
            /// `SpansById`, `SpansByName`, `IngredientsByName` and `GroupsByName` are looked up
            /// directly, and `MinimumEnd` together with `BoundarySpans.Item2.Start` set the byte
            /// window used by `IsInBoundary`.
            /// </summary>
            public Dictionary<string, IngredientSpan> SpansById;
            public HashSet<string> IgnoredTexts;
            public Dictionary<string, Measurement> IngredientsByName;
            public Dictionary<string, SemanticObject> GroupsByName;
            public HashSet<string> SourceIds;
            public string ProductId;
            public Dictionary<string, IngredientSpan> SpansByName;
            public NutritionLine Graph;
            public int MinimumEnd;
            public (IngredientSpan[], IngredientSpan) BoundarySpans;
            public Func<string, bool> IdFilter;
            public Func<string, IngredientSpan> SpanSelector;
            public Func<IngredientSpan, bool> SpanFilter;
            public Func<IngredientSpan, bool> SpanExclusionFilter;

            internal bool IsUnknownSpanId(string id)
            {
                return !SpansById.ContainsKey(id);
            }

            /// <summary>
            /// Throws for an unknown ID, so it is meant to follow a filter that drops IDs matched
            /// by `IsUnknownSpanId`.
            /// </summary>
            internal IngredientSpan GetSpanById(string id)
            {
                return SpansById[id];
            }

            /// <summary>
            /// The span text is trimmed first, so surrounding whitespace does not stop a match with
            /// an ignored text.
            /// </summary>
            internal bool IsNotIgnoredText(IngredientSpan span)
            {
                return !IgnoredTexts.Contains(span.Text.Trim());
            }

            /// <summary>
            /// An ingredient name returns itself, even if it has been visited before. A group is
            /// added to the visited set, and if it was already there or the name is unknown, the
            /// result is empty. Each child gets its own copy of the set, so it only tracks the
            /// current path, and duplicates are kept. Example: G tags [a, H], H tags [a] gives [a,
            /// a]; with G→H→G, the inner G gives nothing.
            /// </summary>
            internal IReadOnlyList<string> ExpandGroup(string name, HashSet<string> visited = null)
            {
                ChildExpander expander = new ChildExpander();
                expander.Walker = this;
                expander.VisitedIds = visited;
                if (IngredientsByName.ContainsKey(name))
                {
                    return new[] { name };
                }

                if (expander.VisitedIds == null)
                {
                    expander.VisitedIds = new HashSet<string>(StringComparer.Ordinal);
                }

                if (!expander.VisitedIds.Add(name) || !GroupsByName.TryGetValue(name, out SemanticObject group))
                {
                    return Array.Empty<string>();
                }

                return group.Tags.SelectMany(expander.ExpandChildren).ToArray();
            }

            internal bool HasGroupMembers(string name)
            {
                return ExpandGroup(name, null).Count != 0;
            }

            internal bool IsAppliesToKnownComponent(RichRelation relation)
            {
                return relation.Kind == RichRelationKind.AppliesTo && SourceIds.Contains(relation.Source);
            }

            internal bool IsAppliesToProductComponent(RichRelation relation)
            {
                return relation.Kind == RichRelationKind.AppliesTo &&
                       SourceIds.Contains(relation.Source) &&
                       relation.Target == ProductId;
            }

            internal IEnumerable<string> EnumerateGroupMembers(string name)
            {
                return ExpandGroup(name, null);
            }

            /// <summary>
            /// True only when the ingredient has a unit name that resolves to a span of kind
            /// `Container`.
            /// </summary>
            internal bool IsContainerIngredient(string name)
            {
                string unit = IngredientsByName[name].Unit;
                if (unit != null && SpansByName.TryGetValue(unit, out IngredientSpan unitSpan))
                {
                    return unitSpan.Unit == UnitKind.Container;
                }

                return false;
            }

            /// <summary>
            /// A span counts as unlinked when no `ComponentOf` relation leads from its key to the
            /// product.
            /// </summary>
            internal bool IsUnlinkedSpan(IngredientSpan span)
            {
                ContainsSpanMatcher matcher = new ContainsSpanMatcher();
                matcher.Walker = this;
                matcher.Span = span;
                return !Graph.Labels.Any(matcher.IsComponentOfSpan);
            }

            /// <summary>
            /// Both bounds are inclusive: a span ending exactly at the boundary span's start still
            /// qualifies. Ingredient spans never qualify.
            /// </summary>
            internal bool IsInBoundary(IngredientSpan span)
            {
                return span.Start >= MinimumEnd &&
                       span.End <= BoundarySpans.Item2.Start &&
                       span.Label != SpanLabel.Ingredient;
            }

            /// <summary>
            /// Links the product to the span's key as a `Yields` relation, passing 1f as the last
            /// constructor argument.
            /// </summary>
            internal RichRelation CreateYieldRelation(IngredientSpan span)
            {
                return new RichRelation(ProductId, RecipeValidator.FormatSpanKey(span), RichRelationKind.Yields, 1f);
            }

            /// <summary>
            /// Relations are compared only by source, target and kind, so a relation that differs
            /// in its remaining value still counts as a duplicate.
            /// </summary>
            internal bool IsUniqueRelation(RichRelation relation)
            {
                SameRelationMatcher matcher = new SameRelationMatcher();
                matcher.Relation = relation;
                return !Graph.Labels.Any(matcher.IsSameRelation);
            }
        }

        private sealed class GroupContext
        {
            public SemanticObject Group;
            public RecipeGraphWalker Scope;
        }

        private sealed class ComponentOfMatcher
        {
            public string ComponentId;
            public GroupContext Context;

            /// <summary>
            /// Matches a `ComponentOf` relation from `ComponentId` to a known span that the group
            /// does not already list among its tags.
            /// </summary>
            internal bool IsMissingComponentLink(RichRelation relation)
            {
                return relation.Kind == RichRelationKind.ComponentOf &&
                       relation.Source == ComponentId &&
                       Context.Scope.SpansById.ContainsKey(relation.Target) &&
                       !Context.Group.Tags.Contains(relation.Target);
            }
        }

        private sealed class ChildExpander
        {
            public HashSet<string> VisitedIds;
            public RecipeGraphWalker Walker;

            /// <summary>
            /// Copies the visited set with ordinal comparison for each child, so sibling branches
            /// cannot block each other and only ancestors on the current path are skipped.
            /// </summary>
            internal IEnumerable<string> ExpandChildren(string name)
            {
                return Walker.ExpandGroup(name, new HashSet<string>(VisitedIds, StringComparer.Ordinal));
            }
        }

        private sealed class ContainsSpanMatcher
        {
            public IngredientSpan Span;
            public RecipeGraphWalker Walker;

            internal bool IsComponentOfSpan(RichRelation relation)
            {
                return relation.Kind == RichRelationKind.ComponentOf &&
                       relation.Source == RecipeValidator.FormatSpanKey(Span) &&
                       relation.Target == Walker.ProductId;
            }
        }

        private sealed class SameRelationMatcher
        {
            public RichRelation Relation;

            /// <summary>
            /// Equality is by source, target and kind only.
            /// </summary>
            internal bool IsSameRelation(RichRelation relation)
            {
                return relation.Source == Relation.Source &&
                       relation.Target == Relation.Target &&
                       relation.Kind == Relation.Kind;
            }
        }

        private sealed partial class RecipeGraphAnalyzer
        {
            public Dictionary<string, Measurement> IngredientsByName;
            public Dictionary<string, SemanticObject> GroupsByName;
            public NutritionLine Graph;
            public Dictionary<string, IngredientSpan> SpansByName;
            public string ProductId;
            public HashSet<string> YieldSourceIds;
            public HashSet<string> YieldTargetIds;
            public HashSet<string> ModifierSpanKeys;
            public HashSet<string> ExcludedNames;

            /// <summary>
            /// Has the same ingredient, visited and unknown-name rules as
            /// `RecipeGraphWalker.ExpandGroup`. The children are expanded through
            /// `ReachableNamesQuery`, and the result is de-duplicated with ordinal comparison, so a
            /// shared ingredient appears once.
            /// </summary>
            internal IReadOnlyList<string> ExpandGroupMembers(string name, HashSet<string> visited = null)
            {
                ReachableNamesQuery query = new ReachableNamesQuery();
                query.Filter = this;
                query.VisitedNames = visited;
                if (IngredientsByName.ContainsKey(name))
                {
                    return new[] { name };
                }

                if (query.VisitedNames == null)
                {
                    query.VisitedNames = new HashSet<string>(StringComparer.Ordinal);
                }

                if (!query.VisitedNames.Add(name) || !GroupsByName.TryGetValue(name, out SemanticObject group))
                {
                    return Array.Empty<string>();
                }

                return group.Tags.SelectMany(query.ExpandNames).Distinct(StringComparer.Ordinal).ToArray();
            }

            /// <summary>
            /// Collects, into an ordinal set so that repeats collapse, the value `PairOrigin` picks
            /// from each relation that the filter accepts for this name.
            /// </summary>
            internal HashSet<string> GetSourceIdsForName(string name)
            {
                AppliesToReachableFilter filter = new AppliesToReachableFilter();
                filter.Filter = this;
                filter.TargetName = name;
                return Graph.Labels
                    .Where(filter.IsApplicableTo)
                    .Select(Selectors.Instance.PairOrigin)
                    .ToHashSet(StringComparer.Ordinal);
            }

            /// <summary>
            /// Matches an ingredient with a quantity but no unit, whose quantity span exists, which
            /// has at least one relation accepted by the pair filter, and whose quantity parses as
            /// `Exact` or `Range`. The `is … or …` pattern applies to the parsed `Kind` alone.
            /// </summary>
            internal bool IsCountOnlyIngredient(KeyValuePair<string, Measurement> entry)
            {
                AppliesToPairFilter filter = new AppliesToPairFilter();
                filter.Filter = this;
                filter.SourceEntry = entry;
                string quantityName = filter.SourceEntry.Value.Quantity;
                return quantityName != null &&
                       filter.SourceEntry.Value.Unit == null &&
                       SpansByName.TryGetValue(quantityName, out IngredientSpan quantitySpan) &&
                       Graph.Labels.Any(filter.MatchesEntry) &&
                       AmountParser.ParseIngredientQuantity(quantitySpan.Text).Kind is QuantityKind.Exact
                           or QuantityKind.Range;
            }

            internal bool HasGroupContaining(string name)
            {
                ListContainsFilter filter = new ListContainsFilter();
                filter.Value = name;
                return Graph.Allergens.Any(filter.ContainsValue);
            }

            /// <summary>
            /// Both ends must belong to the configured yield sets, so yields between other nodes
            /// are not matched.
            /// </summary>
            internal bool IsYieldRelation(RichRelation relation)
            {
                return relation.Kind == RichRelationKind.Yields &&
                       YieldSourceIds.Contains(relation.Source) &&
                       YieldTargetIds.Contains(relation.Target);
            }

            /// <summary>
            /// Pattern `or` binds tighter than `&amp;&amp;`, so the label must be `Modifier`,
            /// `Size` or `State`, and then no relation may be accepted by the other-relation
            /// filter. The target is checked against `ModifierSpanKeys` first, and the source must
            /// resolve to a span.
            /// </summary>
            internal bool IsModifierRelation(RichRelation relation)
            {
                OtherRelationFilter filter = new OtherRelationFilter();
                filter.Filter = this;
                filter.Reference = relation;
                return ModifierSpanKeys.Contains(filter.Reference.Target) &&
                       SpansByName.TryGetValue(filter.Reference.Source, out IngredientSpan span) &&
                       span.Label is SpanLabel.Modifier or SpanLabel.Size or SpanLabel.State &&
                       !Graph.Labels.Any(filter.IsOtherRelation);
            }

            /// <summary>
            /// Span membership is tested by formatted key, matching the keys relations use.
            /// </summary>
            internal bool IsNotModifierSpan(IngredientSpan span)
            {
                return !ModifierSpanKeys.Contains(RecipeValidator.FormatSpanKey(span));
            }

            internal bool IsNotYieldIngredient(Measurement measurement)
            {
                return !YieldSourceIds.Contains(measurement.Name);
            }
        }
    }
}
