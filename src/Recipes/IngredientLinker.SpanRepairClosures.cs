/*
 * Small state-holding helper classes for IngredientLinker whose methods serve as predicates,
 * projections and lookups inside LINQ queries over ingredient spans, measurements, semantic
 * objects and AppliesTo relations. Each class's public fields are set by the caller before its
 * methods run, and the methods assume those fields are populated. Span Start and End values are
 * byte offsets into the UTF-8 array TextBytes, so gaps between spans are sliced from that array
 * and decoded before regex tests. Several classes share one KeyCollector, whose UsedKeys set
 * persists across calls so that generated keys stay distinct.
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
    private sealed partial class KeyCollector
    {
        /// <summary>
        /// Returns name itself if unused, otherwise appends a separator from ResourceStrings and a
        /// counter starting at 2. For example, with "salt" and "salt&lt;sep&gt;2" already taken,
        /// the result is "salt&lt;sep&gt;3".
        /// </summary>
        internal string MakeUnique(string name)
        {
            string candidate = name;
            int suffix = 2;
            while (UsedKeys.Contains(candidate))
            {
                candidate = $"{name}{ResourceStrings.Lookup(49996)}{suffix}";
                suffix++;
            }

            // Reserving the returned key here means a later call with the same name gets the next
            // suffix.
            UsedKeys.Add(candidate);
            return candidate;
        }

        /// <summary>
        /// Despite the name, no uniqueness check happens here; it only pairs the name with the keys
        /// CollectKeysWithNeighbors gives for it.
        /// </summary>
        internal (string, HashSet<string>) CreateUniqueEntry(string name)
        {
            return (name, CollectKeysWithNeighbors(name));
        }
    }

    private sealed class CandidateFinder
    {
        public HashSet<string> ExcludedNames;
        public KeyCollector NameGenerator;

        internal IEnumerable<string> FindCandidates(string name)
        {
            // A fresh copy of ExcludedNames is passed, so any change CollectKeys makes to that set
            // does not reach the shared field.
            return NameGenerator.CollectKeys(name, new HashSet<string>(ExcludedNames, StringComparer.Ordinal));
        }
    }

    private sealed class RelationFilter2
    {
        public string RequiredWord;
        public HashSet<string> SourceNames;
        public KeyCollector NameGenerator;

        internal bool HasRequiredWord(SemanticObject obj)
        {
            return obj.Tags.Contains(RequiredWord);
        }

        internal bool IsCoveredRelation(RichRelation relation)
        {
            // Holds only for AppliesTo relations whose source is in SourceNames and whose target
            // yields at least one key from CollectKeys.
            return relation.Kind == RichRelationKind.AppliesTo && SourceNames.Contains(relation.Source) && NameGenerator.CollectKeys(relation.Target, null).Count > 0;
        }
    }

    private sealed class MatchContext
    {
        public UnitKind? ExpectedUnit;
        public string PrimaryName;
        public string AlternateName;
        public HashSet<string> IgnoredNames;
        public string TargetName;
        public string SourceName;
        public string NewQuantity;
        public KeyCollector NameGenerator;

        /// <summary>
        /// Compares the unit kind the generator finds for the entry's key against ExpectedUnit;
        /// with no expected unit every entry is rejected.
        /// </summary>
        internal bool UnitMatches((string, HashSet<string>) entry)
        {
            if (ExpectedUnit.HasValue)
            {
                return NameGenerator.FindUnitKind(entry.Item1) == ExpectedUnit;
            }

            return false;
        }

        internal (string, string[]) PairWithCandidates((string, HashSet<string>) entry)
        {
            // Keeps only those of the entry's keys that also appear among the primary name's keys
            // and neighbors.
            return (entry.Item1, entry.Item2.Intersect(NameGenerator.CollectKeysWithNeighbors(PrimaryName)).ToArray());
        }

        internal bool MentionsEitherName(SemanticObject obj)
        {
            return obj.Tags.Contains(AlternateName) || obj.Tags.Contains(PrimaryName);
        }

        internal bool IsAdditiveForBoth(SemanticObject obj)
        {
            return obj.Kind == SemanticObjectKind.Additive && obj.Tags.Contains(AlternateName) && obj.Tags.Contains(PrimaryName);
        }

        /// <summary>
        /// Relations touching an ignored name are dropped first. AppliesTo relations from either
        /// the primary or alternate name are kept only when they point somewhere other than
        /// TargetName, and every other relation is kept.
        /// </summary>
        internal bool IsRelevantRelation(RichRelation relation)
        {
            if (IgnoredNames.Contains(relation.Source) || IgnoredNames.Contains(relation.Target))
            {
                return false;
            }

            if (relation.Kind == RichRelationKind.AppliesTo && (relation.Source == AlternateName || relation.Source == PrimaryName))
            {
                return relation.Target != TargetName;
            }

            return true;
        }

        internal bool IsTargetRelation(RichRelation relation)
        {
            return relation.Kind == RichRelationKind.AppliesTo && relation.Source == SourceName && relation.Target == TargetName;
        }

        internal bool IsNotIgnored(IngredientSpan span)
        {
            return !IgnoredNames.Contains(RecipeValidator.FormatSpanKey(span));
        }

        /// <summary>
        /// Only the measurement named PrimaryName gets NewQuantity; the record copy leaves the
        /// original unchanged, and other measurements pass through as they are.
        /// </summary>
        internal Measurement WithNewQuantity(Measurement measurement)
        {
            if (measurement.Name != PrimaryName)
            {
                return measurement;
            }

            Measurement copy = measurement with { Quantity = NewQuantity };
            return copy;
        }
    }

    private sealed class QuantityResolver2
    {
        public Dictionary<string, Measurement> IngredientsByName;
        public Dictionary<string, IngredientSpan> SpansById;
        public byte[] TextBytes;
        public Dictionary<string, SemanticObject> SemanticsByName;
        public HashSet<string> KnownNames;
        public Dictionary<string, IReadOnlyList<string>> ExpandedWords;

        /// <summary>
        /// Accepts only Range objects with exactly two tags, each naming a known measurement, which
        /// is what AreRangeEndpointsConnected later relies on.
        /// </summary>
        internal bool IsRangeOfKnownNames(SemanticObject obj)
        {
            if (obj.Kind == SemanticObjectKind.Range && obj.Tags.Count == 2)
            {
                return obj.Tags.All(IngredientsByName.ContainsKey);
            }

            return false;
        }

        /// <summary>
        /// Indexing IngredientsByName throws for an unknown name; a measurement with no quantity id
        /// or an id with no span yields null.
        /// </summary>
        internal IngredientSpan ResolveQuantitySpan(string name)
        {
            string quantity = IngredientsByName[name].Quantity;
            if (quantity == null || !SpansById.TryGetValue(quantity, out IngredientSpan span))
            {
                return null;
            }

            return span;
        }

        /// <summary>
        /// Two attempts are made. First the bare quantity spans are ordered and must not overlap,
        /// with connector text in the gap. If that fails, the full extents including unit spans are
        /// tried, e.g. quantities at (0,1) and (10,11) with a unit at (2,5) give extents (0,5) and
        /// (10,11), and the gap 5..10 is tested.
        /// </summary>
        internal bool IsConnected(string first, string second)
        {
            IngredientSpan[] spans = { ResolveQuantitySpan(first), ResolveQuantitySpan(second) };
            if (spans.Any(span => span == null))
            {
                return false;
            }

            IngredientSpan[] ordered = spans.OrderBy(span => span.Start).ThenBy(span => span.End).ToArray();
            if (ordered[0].End <= ordered[1].Start && HasConnectorBetween(ordered[0].End, ordered[1].Start))
            {
                return true;
            }

            (int, int)[] extents = new[] { first, second }.Select(GetSpanExtent).OrderBy(extent => extent.Item1).ThenBy(extent => extent.Item2).ToArray();
            return extents[0].Item2 <= extents[1].Item1 && HasConnectorBetween(extents[0].Item2, extents[1].Item1);
        }

        internal bool HasConnectorBetween(int start, int end)
        {
            // The bounds checks return false instead of letting the range slice throw; the decoded
            // gap must match the connector pattern case-insensitively.
            return start >= 0 && end >= start && end <= TextBytes.Length && Regex.IsMatch(Encoding.UTF8.GetString(TextBytes[start..end]), ResourceStrings.Lookup(50741), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Spans the quantity and, when present, the unit: quantity (4,5) with unit (6,9) gives
        /// (4,9).
        /// </summary>
        internal (int, int) GetSpanExtent(string name)
        {
            Measurement measurement = IngredientsByName[name];
            List<IngredientSpan> spans = new List<IngredientSpan> { ResolveQuantitySpan(name) };
            if (measurement.Unit != null && SpansById.TryGetValue(measurement.Unit, out IngredientSpan unitSpan))
            {
                spans.Add(unitSpan);
            }

            return (spans.Min(span => span.Start), spans.Max(span => span.End));
        }

        /// <summary>
        /// Gives the cleaned unit name and its kind, or null when the quantity span is missing,
        /// there is no unit span, the unit is neither Volume nor Weight, the amount is not a plain
        /// positive number, or the cleaned name is empty.
        /// </summary>
        internal (string, UnitKind)? ResolveUnitName(string name)
        {
            Measurement measurement = IngredientsByName[name];
            IngredientSpan quantitySpan = ResolveQuantitySpan(name);
            IngredientSpan unitSpan = null;
            if (quantitySpan == null || measurement.Unit == null || !SpansById.TryGetValue(measurement.Unit, out unitSpan) || unitSpan.Unit is not (UnitKind.Volume or UnitKind.Weight))
            {
                return null;
            }

            QuantityValue amount = AmountParser.ParseIngredientQuantity(quantitySpan.Text);
            // Only amounts whose Kind is the enum's default value and whose Amount is greater than
            // zero pass.
            if (amount.Kind != default || !(amount.Amount > 0))
            {
                return null;
            }

            // The text is lowercased, every match of the looked-up pattern is removed, and all
            // trailing 's' characters are trimmed, so "Cups" becomes "cup".
            string unitName = Regex.Replace(unitSpan.Text.ToLowerInvariant(), ResourceStrings.Lookup(50882), "").TrimEnd('s');
            if (unitName.Length <= 0)
            {
                return null;
            }

            return (unitName, unitSpan.Unit.Value);
        }

        internal bool AreRangeEndpointsConnected(SemanticObject obj)
        {
            // Reads the first two tags, so the object needs at least two.
            return IsConnected(obj.Tags[0], obj.Tags[1]);
        }

        /// <summary>
        /// Objects whose Value has an entry in ExpandedWords get that word list as their Tags in a
        /// copy; others are returned unchanged.
        /// </summary>
        internal SemanticObject ExpandWords(SemanticObject obj)
        {
            if (!ExpandedWords.TryGetValue(obj.Value, out IReadOnlyList<string> words))
            {
                return obj;
            }

            SemanticObject copy = obj with { Tags = words };
            return copy;
        }
    }

    private sealed class EntryScope
    {
        public string SourceName;
        public QuantityResolver2 Resolver;
    }

    private sealed class LinkFilter
    {
        public string RequiredWord;
        public EntryScope Context;

        internal bool IsLinkedTo(string name)
        {
            // Requires the semantic object of name to carry RequiredWord and the JoinOrdered key
            // of name and SourceName to be among KnownNames; indexing throws if name has no
            // semantic object.
            return Context.Resolver.SemanticsByName[name].Tags.Contains(RequiredWord) && Context.Resolver.KnownNames.Contains(JoinOrdered(name, Context.SourceName));
        }
    }

    private sealed class SpanRewriter
    {
        public IngredientSpan Anchor;
        public string NewText;
        public int NewStart;
        public int NewEnd;
        public Measurement[] Targets;
        public string NewQuantity;

        /// <summary>
        /// Matching is by Id, so only the anchor span is replaced with the new text and bounds.
        /// </summary>
        internal IngredientSpan WithSpan(IngredientSpan span)
        {
            if (span.Id != Anchor.Id)
            {
                return span;
            }

            IngredientSpan copy = span with
            {
                Text = NewText,
                Start = NewStart,
                End = NewEnd
            };
            return copy;
        }

        /// <summary>
        /// Only the first target's name is compared, so other entries in Targets are not rewritten
        /// here.
        /// </summary>
        internal Measurement WithQuantity(Measurement measurement)
        {
            if (measurement.Name != Targets[0].Name)
            {
                return measurement;
            }

            Measurement copy = measurement with { Quantity = NewQuantity };
            return copy;
        }
    }

    private sealed class MergeContext
    {
        public Dictionary<string, Measurement> IngredientsByName;
        public Dictionary<string, IngredientSpan> SpansById;
        public Dictionary<string, SemanticObject> SemanticsByKey;
        public Func<string, IngredientSpan> SpanSelector;

        internal IngredientSpan ResolveSpanFor(string name)
        {
            string quantity = IngredientsByName[name].Quantity;
            if (quantity == null || !SpansById.TryGetValue(quantity, out IngredientSpan span))
            {
                return null;
            }

            return span;
        }

        internal SemanticObject GetExpandedOrSelf(SemanticObject obj)
        {
            // Falls back to the object itself when no entry is stored under its Value.
            return SemanticsByKey.GetValueOrDefault(obj.Value, obj);
        }
    }

    private sealed class AlternativeScope
    {
        public SemanticObject SemanticObject;

        internal bool IsAppliesToListed(RichRelation relation)
        {
            return relation.Kind == RichRelationKind.AppliesTo && SemanticObject.Tags.Contains(relation.Source);
        }

        internal bool IsAppliesToSelf(RichRelation relation)
        {
            return relation.Kind == RichRelationKind.AppliesTo && relation.Source == SemanticObject.Value;
        }
    }

    private sealed class SpanMatcher2
    {
        public IngredientSpan RangeStart;
        public IngredientSpan RangeEnd;
        public Dictionary<string, Measurement> IngredientsByName;
        public Dictionary<string, SemanticObject> SemanticsByName;
        public Dictionary<string, IngredientSpan> SpansById;
        public HashSet<string> TargetNames;
        public byte[] TextBytes;
        public (string, (int, int)?)[] Candidates;
        public (int, int)? AdjacentSpan;
        public string FirstWord;
        public string SecondWord;
        public Func<IngredientSpan, bool> SpanPredicate;
        public Func<string, string> NormalizeName;
        public Func<string, int> StartSelector;
        public Func<string, int> EndSelector;

        /// <summary>
        /// Keeps non-ingredient spans lying fully in the gap between the end of RangeStart and the
        /// start of RangeEnd.
        /// </summary>
        internal bool IsWithinRange(IngredientSpan span)
        {
            return span.Start >= RangeStart.End && span.End <= RangeEnd.Start && span.Label != SpanLabel.Ingredient;
        }

        /// <summary>
        /// Measurement names resolve to themselves; other names are expanded through semantic
        /// object tags recursively. If "mix" tags ["flour","sweet"] and "sweet" tags ["sugar"], the
        /// result is ["flour","sugar"]. Each branch gets its own copy of visited, so siblings can
        /// reach the same name while a cycle on one path returns empty.
        /// </summary>
        internal IReadOnlyList<string> GetReachableNames(string name, HashSet<string> visited = null)
        {
            if (IngredientsByName.ContainsKey(name))
            {
                return new string[] { name };
            }

            if (visited == null)
            {
                visited = new HashSet<string>(StringComparer.Ordinal);
            }

            if (!visited.Add(name) || !SemanticsByName.TryGetValue(name, out SemanticObject obj))
            {
                return Array.Empty<string>();
            }

            return obj.Tags.SelectMany(tag => GetReachableNames(tag, new HashSet<string>(visited, StringComparer.Ordinal))).Distinct(StringComparer.Ordinal).ToArray();
        }

        internal (int, int)? GetSpanRange(string name)
        {
            // Collects the quantity and unit spans of every reachable measurement and returns
            // their overall start and end, or null when none exists.
            IngredientSpan[] spans = GetReachableNames(name).SelectMany(GetQuantityAndUnitNames).Where(IsKnownSpan).Select(GetSpan).ToArray();
            if (spans.Length != 0)
            {
                return (spans.Min(span => span.Start), spans.Max(span => span.End));
            }

            return null;
        }

        internal IEnumerable<string> GetQuantityAndUnitNames(string name)
        {
            // Either entry may be null; IsKnownSpan filters those out before lookup.
            return new string[] { IngredientsByName[name].Quantity, IngredientsByName[name].Unit };
        }

        internal bool IsKnownSpan(string name)
        {
            return name != null && SpansById.ContainsKey(name);
        }

        internal IngredientSpan GetSpan(string name)
        {
            return SpansById[name];
        }

        internal bool IsRelatedToTarget(RichRelation relation)
        {
            return relation.Kind == RichRelationKind.AppliesTo && TargetNames.Contains(relation.Target) && GetReachableNames(relation.Source).Count > 0;
        }

        internal (string, (int, int)?) PairWithRange(string name)
        {
            return (name, GetSpanRange(name));
        }

        /// <summary>
        /// Reading Value throws when the candidate has no range. True when the candidate starts at
        /// or before the start of RangeStart.
        /// </summary>
        internal bool StartsWithinRange((string, (int, int)?) candidate)
        {
            return candidate.Item2.Value.Item1 <= RangeStart.Start;
        }

        internal bool IsInsideRange((string, (int, int)?) candidate)
        {
            // True when the candidate starts after RangeStart ends and ends by the start of
            // RangeEnd.
            return candidate.Item2.Value.Item1 > RangeStart.End && candidate.Item2.Value.Item2 <= RangeEnd.Start;
        }

        internal bool IsConnectedTo((string, (int, int)?) first, (string, (int, int)?) second)
        {
            int end = first.Item2.Value.Item2;
            int start = second.Item2.Value.Item1;
            // Overlapping or reversed candidates fail before slicing; otherwise the gap text must
            // match the connector pattern.
            return end <= start && Regex.IsMatch(Encoding.UTF8.GetString(TextBytes[end..start]), ResourceStrings.Lookup(50891), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        internal bool HasConnectedCandidate((string, (int, int)?) candidate)
        {
            return Candidates.Any(other => IsConnectedTo(candidate, other));
        }

        /// <summary>
        /// Scans the bytes between the two range spans for a standalone two-letter token and
        /// returns its byte bounds, or null. With RangeStart.End 5, RangeEnd.Start 12 and the token
        /// at bytes 7-8 with non-word bytes at 6 and 9, the result is (7,9).
        /// </summary>
        internal (int, int)? FindOrToken()
        {
            for (int i = RangeStart.End; i + 1 < RangeEnd.Start; i++)
            {
                // OR-ing with 32 maps ASCII uppercase letters to lowercase, so any casing of the
                // token matches.
                if ((TextBytes[i] | 32) == 'o' && (TextBytes[i + 1] | 32) == 'r')
                {
                    // A token at the very start of the gap counts as word-bounded without looking
                    // at the byte before it.
                    if (i <= RangeStart.End || !IsWordChar(TextBytes[i - 1]))
                    {
                        // Likewise, a token ending at or past the end of the gap needs no check of
                        // the following byte.
                        if (i + 2 >= RangeEnd.Start || !IsWordChar(TextBytes[i + 2]))
                        {
                            return (i, i + 2);
                        }
                    }
                }
            }

            return null;
        }

        internal bool IsModifierBeforeRange(IngredientSpan span)
        {
            // Modifier or preparation spans ending before RangeStart begins.
            return span.Label is SpanLabel.Modifier or SpanLabel.Preparation && span.End <= RangeStart.Start;
        }

        internal bool IsModifierAfterRange(IngredientSpan span)
        {
            // AdjacentSpan must be set; spans must start after its end and finish before RangeEnd.
            return span.Label is SpanLabel.Modifier or SpanLabel.Preparation && span.Start >= AdjacentSpan.Value.Item2 && span.End <= RangeEnd.Start;
        }

        internal HashSet<string> ToLowerNameSet(KeyValuePair<string, HashSet<string>> entry)
        {
            // The ??= stores NormalizeSpanText in NormalizeName on first use, and later calls
            // reuse whatever delegate is stored there.
            return entry.Value.Select(NormalizeName ??= NormalizeSpanText).ToHashSet(StringComparer.Ordinal);
        }

        internal string NormalizeSpanText(string name)
        {
            return SpansById[name].Text.Trim().ToLowerInvariant();
        }

        internal bool IsAlternativeOf(SemanticObject obj)
        {
            // Tag order does not matter: the tags, taken as a set, must equal exactly FirstWord
            // and SecondWord.
            return obj.Kind == SemanticObjectKind.Alternative && obj.Tags.Count == 2 && obj.Tags.ToHashSet(StringComparer.Ordinal).SetEquals(new string[] { FirstWord, SecondWord });
        }

        internal int GetRangeStart(string name)
        {
            // Both this and GetRangeEnd recompute the range and throw when the name reaches no
            // spans.
            return GetSpanRange(name).Value.Item1;
        }

        internal int GetRangeEnd(string name)
        {
            return GetSpanRange(name).Value.Item2;
        }
    }

    private sealed class KeyedName
    {
        public KeyValuePair<string, HashSet<string>> Entry;

        internal (string, string) PairWithKey(string name)
        {
            return (name, Entry.Key);
        }
    }

    private sealed class TargetCollector
    {
        public NutritionLine Graph;
        public HashSet<string> AllowedSources;
        public HashSet<string> ExcludedKeys;
        public byte[] TextBytes;
        public HashSet<string> DescriptorWords;
        public Dictionary<int, IngredientSpan> SpansByIndex;
        public Func<IngredientSpan, bool> SpanFilter;
        public Func<IngredientSpan, bool> SecondFilter;

        /// <summary>
        /// Gathers the sources of AppliesTo relations that come from an allowed source and point at
        /// this span's key.
        /// </summary>
        internal HashSet<string> CollectTargetNames(IngredientSpan span)
        {
            return Graph.Labels
                .Where(relation => relation.Kind == RichRelationKind.AppliesTo && AllowedSources.Contains(relation.Source) && relation.Target == RecipeValidator.FormatSpanKey(span))
                .Select(relation => relation.Source)
                .ToHashSet(StringComparer.Ordinal);
        }

        internal bool IsExcludedSpan(IngredientSpan span)
        {
            return ExcludedKeys.Contains(RecipeValidator.FormatSpanKey(span));
        }

        internal bool IsCoveredByWords(IngredientSpan span)
        {
            if (span.Label is not (SpanLabel.Descriptor or SpanLabel.Comment))
            {
                return false;
            }

            // Lowercases the span's text and collects the distinct matches of the looked-up
            // pattern; the span counts as covered only if at least one word is found and every
            // word is in DescriptorWords.
            HashSet<string> words = Regex.Matches(Encoding.UTF8.GetString(TextBytes[span.Start..span.End]).ToLowerInvariant(), ResourceStrings.Lookup(50830), RegexOptions.CultureInvariant)
                .Select(match => match.Value)
                .ToHashSet(StringComparer.Ordinal);
            return words.Count > 0 && words.IsSubsetOf(DescriptorWords);
        }

        internal IngredientSpan GetSpanById(IngredientSpan span)
        {
            // Returns the stored span with the same Id, or the span itself when none is stored.
            return SpansByIndex.GetValueOrDefault(span.Id, span);
        }
    }

    private sealed class WordReplacer
    {
        public string OldWord;
        public string NewWord;

        internal bool HasWord((SemanticObject, int) entry)
        {
            return entry.Item1.Tags.Contains(OldWord);
        }

        /// <summary>
        /// Used as a per-tag projection: only exact ordinal matches of OldWord are swapped for
        /// NewWord.
        /// </summary>
        internal string ReplaceWord(string word)
        {
            if (word != OldWord)
            {
                return word;
            }

            return NewWord;
        }
    }

    private sealed class SpanBounds
    {
        public IngredientSpan Start;
        public IngredientSpan End;
        public HashSet<string> ExcludedKeys;
        public Func<IngredientSpan, bool> Predicate;

        internal bool IsWithinSpan(IngredientSpan span)
        {
            // Keeps spans strictly between Start and End whose keys are not excluded.
            return span.Start >= Start.End && span.End <= End.Start && !ExcludedKeys.Contains(RecipeValidator.FormatSpanKey(span));
        }

        internal bool IsEarlyLabel(IngredientSpan span)
        {
            // Quantity, unit and ingredient spans ending before Start begins.
            return span.End <= Start.Start && span.Label is SpanLabel.Quantity or SpanLabel.Unit or SpanLabel.Ingredient;
        }
    }

    private sealed class ItemSizeFilter
    {
        public IngredientSpan FirstSpan;
        public IngredientSpan LastSpan;
        public string TargetName;

        internal bool IsWithinOuter(IngredientSpan span)
        {
            return span.Start >= FirstSpan.End && span.End <= LastSpan.Start && span.Label != SpanLabel.Ingredient;
        }

        internal bool IsNearItemSize(IngredientSpan span)
        {
            // An item-size modifier counts only if it ends at most two bytes before FirstSpan: End
            // 10 with FirstSpan.Start 12 passes, End 9 does not.
            if (span.Label == SpanLabel.Modifier && span.Modifier == ModifierKind.ItemSize && span.End <= FirstSpan.Start)
            {
                return FirstSpan.Start - span.End <= 2;
            }

            return false;
        }

        internal bool RelatesToName(RichRelation relation)
        {
            return relation.Kind == RichRelationKind.AppliesTo && relation.Target == TargetName;
        }
    }

    private sealed class SpanTextReader
    {
        public Dictionary<string, IngredientSpan> SpansById;
        public byte[] TextBytes;
        public Func<string, IngredientSpan> SpanSelector;
        public Func<IngredientSpan, string> TextSelector;
        public Func<(IngredientSpan, IngredientSpan), bool> PairPredicate;

        internal IngredientSpan FindSpan(string name)
        {
            // Returns null for an unknown id instead of throwing.
            return SpansById.GetValueOrDefault(name);
        }

        internal string GetTextOf(IngredientSpan span)
        {
            return Encoding.UTF8.GetString(TextBytes[span.Start..span.End]).ToLowerInvariant().Trim();
        }

        /// <summary>
        /// True when the gap between the two spans does not match the separator pattern; the first
        /// span must end at or before the second starts, or the slice throws.
        /// </summary>
        internal bool IsNotSeparated((IngredientSpan, IngredientSpan) pair)
        {
            return !Regex.IsMatch(Encoding.UTF8.GetString(TextBytes[pair.Item1.End..pair.Item2.Start]), ResourceStrings.Lookup(50875), RegexOptions.IgnoreCase);
        }
    }

    private sealed partial class IngredientComponentFilter
    {
        public SemanticObject Recipe;
        public SpanTextReader Links;
    }
}
