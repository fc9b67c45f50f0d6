/*
 * Builds and filters term sets from recipe and ingredient text, and uses them to score how well a
 * step's verbs are covered by a piece of content. GetCachedTerms is the hub: it tokenizes and
 * stems text, runs BuildTermSet's fixed chain of TokenReplacer rewrites, stores the result in the
 * shared static Cache, and hands every caller a fresh copy. ExtractFeatures, ExpandDigitTerms and
 * SelectValidTerms start from those copies and then add or drop single looked-up terms according
 * to regex and substring rules. ComputeScore pairs a coverage score with a second, mode-filtered
 * pass. TrimLeadingSegment and SelectValidTerms together decide which secondary spans
 * CollectMatchingSegments keeps, and FindMatchPositions turns rule matches into an ordered,
 * de-duplicated list of outputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Recipes
{
    public sealed partial class FoodIndex : IFoodLinker
    {
        /// <summary>
        /// The score starts from ScoreCoverage over the content and may be raised, never lowered,
        /// by a second pass that runs only when the content has a comma-separated first segment
        /// giving a mode. Every early return in the second pass gives back the first score
        /// unchanged.
        /// </summary>
        static float ComputeScore(string text, IReadOnlySet<string> stepVerbs, string content)
        {
            // A fresh filter is made on every call, and its Mode is set from the content before
            // the filter is used to select verbs.
            var filter = new UnitModeFilter();
            // GetCachedTerms returns a copy, so the set can be read here without touching the
            // cached one.
            HashSet<string> contentVerbs = GetCachedTerms(content);
            string proposedSpan = content;
            // Both blocks test the same two looked-up terms with the roles swapped. The content
            // must hold one term and lack the other, so at most one suffix is appended to the
            // span.
            if (stepVerbs.Contains(ResourceStrings.Lookup(134446)) && contentVerbs.Contains(ResourceStrings.Lookup(134440)) && !contentVerbs.Contains(ResourceStrings.Lookup(134446)))
            {
                proposedSpan += ResourceStrings.Lookup(134436);
            }
            if (stepVerbs.Contains(ResourceStrings.Lookup(134440)) && contentVerbs.Contains(ResourceStrings.Lookup(134446)) && !contentVerbs.Contains(ResourceStrings.Lookup(134440)))
            {
                proposedSpan += ResourceStrings.Lookup(134620);
            }
            // The span given to ScoreCoverage is the content plus any suffix chosen above, while
            // text and stepVerbs are passed through unchanged.
            float baseConfidence = ScoreCoverage(text, stepVerbs, proposedSpan);

            // For example, "a, b, c" splits to ["a","b","c"] and only the first two parts are
            // used. Content with no comma, or empty content, gives a single part and returns the
            // base score.
            var splitTokens = content.Split(',', StringSplitOptions.TrimEntries);
            if (splitTokens.Length < 2)
            {
                return baseConfidence;
            }
            // The first segment, once tokenized, becomes the mode, and only step verbs the filter
            // allows for that mode take part in the second pass.
            filter.Mode = Tokenize(splitTokens[0]);
            var ingredientVerbs = stepVerbs.Where(filter.IsAllowedMode).ToHashSet(StringComparer.Ordinal);
            IReadOnlyList<string> tail = NormalizeTokens(splitTokens[1]);
            // When IsValidArgument rejects the mode, the normalized second segment and the chosen
            // verbs, the base score stands.
            if (!IsValidArgument(filter.Mode, tail, ingredientVerbs))
            {
                return baseConfidence;
            }
            // Every mode-allowed verb must be present in the content's term set. An empty verb set
            // passes this check, and the count check below, because 0 equals 0.
            if (!ingredientVerbs.All(contentVerbs.Contains))
            {
                return baseConfidence;
            }
            // This counts the distinct normalized tokens of the raw content that are mode-allowed
            // verbs, so each verb must also appear as a plain token and not only as a derived
            // term. With verbs {x,y} and content tokens x, x, z, the count is 1, not 2, so the
            // base score is returned.
            if (NormalizeTokens(content).Where(ingredientVerbs.Contains).Distinct(StringComparer.Ordinal).ToArray().Length != ingredientVerbs.Count)
            {
                return baseConfidence;
            }
            // Only the text's normalized tokens that are mode-allowed verbs are kept, in their
            // original order and joined with spaces, and this string serves as both the text and
            // the span for the second score.
            string intersected = string.Join(' ', NormalizeTokens(text).Where(ingredientVerbs.Contains));
            // Taking the maximum means the mode-filtered pass can only raise the result.
            return Math.Max(baseConfidence, ScoreCoverage(intersected, ingredientVerbs, intersected));
        }

        /// <summary>
        /// The label comes first, then each Tertiary item projected with ItemTextForCompareKey,
        /// then each Extras item projected with ItemTextForOrderKey. Items rejected by
        /// HasVisibleText are dropped before the space join, so they leave no extra separators.
        /// </summary>
        static string JoinDocumentTokens(Ingredient2 document)
        {
            IEnumerable<string> words = new[] { document.Label }
                .Concat(document.Tertiary.Select(DelegateCache2.Instance.ItemTextForCompareKey))
                .Concat(document.Extras.Select(DelegateCache2.Instance.ItemTextForOrderKey));
            return string.Join(' ', words.Where(DelegateCache2.Instance.HasVisibleText));
        }

        /// <summary>
        /// Parts accepted by LinkHasStandardUnit contribute their LinkWords. The ordinal set merges
        /// duplicates and keeps case differences.
        /// </summary>
        static HashSet<string> CollectPrimaryTerms(Ingredient2 document) =>
            document.Parts.Where(DelegateCache2.Instance.LinkHasStandardUnit).SelectMany(DelegateCache2.Instance.LinkWords).ToHashSet(StringComparer.Ordinal);

        /// <summary>
        /// Like the primary collector, but parts are selected with LinkIsActive and contribute
        /// LinkSynonyms.
        /// </summary>
        static HashSet<string> CollectSecondaryTerms(Ingredient2 document) =>
            document.Parts.Where(DelegateCache2.Instance.LinkIsActive).SelectMany(DelegateCache2.Instance.LinkSynonyms).ToHashSet(StringComparer.Ordinal);

        /// <summary>
        /// Parts accepted by LinkIsStandardVolume contribute LinkAliases, merged into one ordinal
        /// set.
        /// </summary>
        static HashSet<string> CollectSpecialTerms(Ingredient2 document) =>
            document.Parts.Where(DelegateCache2.Instance.LinkIsStandardVolume).SelectMany(DelegateCache2.Instance.LinkAliases).ToHashSet(StringComparer.Ordinal);

        /// <summary>
        /// The result is a lazy LINQ sequence, so stemming and expansion run again each time a
        /// caller enumerates it.
        /// </summary>
        static IEnumerable<string> SplitQueryTerms(string text)
        {
            // Surrounding whitespace and every trailing period are removed for the two
            // exact-phrase checks, so "x.." compares as "x".
            string trimmed = text.Trim().TrimEnd('.');
            if (trimmed == ResourceStrings.Lookup(134614))
            {
                // An exact match of either looked-up phrase returns one fixed term and skips
                // tokenization.
                return [ResourceStrings.Lookup(134612)];
            }
            if (trimmed == ResourceStrings.Lookup(134605))
            {
                return [ResourceStrings.Lookup(134603)];
            }
            // Otherwise the untrimmed text is tokenized, split on spaces with empty entries
            // removed, stemmed, and passed through ExpandAbbreviation.
            return Tokenize(text)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(StemSuffix)
                .Select(DelegateCache2.Instance.ExpandAbbreviation);
        }

        /// <summary>
        /// The method picks the common-word terms of a leaf and then applies ordered edits. A later
        /// clause split may replace the whole set, a matched clause may subtract terms, one term
        /// may be added, and several terms are dropped when the leaf's full term set or a pattern
        /// shows a conflicting context.
        /// </summary>
        static HashSet<string> ExtractFeatures(string leaf)
        {
            // terms keeps the leaf's full term set for the overlap and superset tests below, while
            // tokens is the subset that gets edited.
            HashSet<string> terms = GetCachedTerms(leaf);
            HashSet<string> tokens = terms.Where(CommonWords.Contains).ToHashSet(StringComparer.Ordinal);

            string[] clauses = Regex.Split(leaf, ResourceStrings.Lookup(134654), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (clauses.Length > 1)
            {
                // When the leaf splits into several clauses, the first clause whose WordSet passes
                // HasWordSetItems replaces tokens outright, and that set is not filtered by
                // CommonWords here. If no clause qualifies, FirstOrDefault yields null and the
                // earlier set is kept.
                HashSet<string> firstSet = clauses.Select(DelegateCache2.Instance.WordSet).FirstOrDefault(DelegateCache2.Instance.HasWordSetItems);
                if (firstSet != null)
                {
                    tokens = firstSet;
                }
            }

            var removeClause = Regex.Match(leaf, ResourceStrings.Lookup(134645), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (removeClause.Success)
            {
                // Only the text of the named group is used, and only its common-word terms are
                // removed.
                tokens.ExceptWith(GetCachedTerms(removeClause.Groups[ResourceStrings.Lookup(134624)].Value).Where(CommonWords.Contains));
            }

            if (Regex.IsMatch(leaf, ResourceStrings.Lookup(134557), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                // The added term is not checked against CommonWords.
                tokens.Add(ResourceStrings.Lookup(134537));
            }

            // Three rules in a row can remove the same term. Once one removes it, the Contains
            // check makes the later rules do nothing. This first rule looks at the leaf's full
            // term set, not at tokens.
            if (tokens.Contains(ResourceStrings.Lookup(134528)) && terms.Overlaps(new[]
                {
                    ResourceStrings.Lookup(134586), ResourceStrings.Lookup(134583), ResourceStrings.Lookup(134575),
                    ResourceStrings.Lookup(134569), ResourceStrings.Lookup(134561), ResourceStrings.Lookup(134237),
                    ResourceStrings.Lookup(134228), ResourceStrings.Lookup(134220), ResourceStrings.Lookup(134213),
                    ResourceStrings.Lookup(134271), ResourceStrings.Lookup(134264),
                }))
            {
                tokens.Remove(ResourceStrings.Lookup(134528));
            }

            if (tokens.Contains(ResourceStrings.Lookup(134528)) && Regex.IsMatch(leaf, ResourceStrings.Lookup(134258), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                tokens.Remove(ResourceStrings.Lookup(134528));
            }

            if (tokens.Contains(ResourceStrings.Lookup(134528)) && Regex.IsMatch(leaf, ResourceStrings.Lookup(134168), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                tokens.Remove(ResourceStrings.Lookup(134528));
            }

            // The next three rules each drop a different term when a paired pattern or term
            // overlap appears in the leaf.
            if (tokens.Contains(ResourceStrings.Lookup(134196)) && Regex.IsMatch(leaf, ResourceStrings.Lookup(134191), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                tokens.Remove(ResourceStrings.Lookup(134196));
            }

            if (tokens.Contains(ResourceStrings.Lookup(134378)) && Regex.IsMatch(leaf, ResourceStrings.Lookup(134373), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                tokens.Remove(ResourceStrings.Lookup(134378));
            }

            if (tokens.Contains(ResourceStrings.Lookup(134322)) && terms.Overlaps(new[] { ResourceStrings.Lookup(134316), ResourceStrings.Lookup(134311) }))
            {
                tokens.Remove(ResourceStrings.Lookup(134322));
            }

            // IsSupersetOf requires both listed terms to be in the leaf's full term set, unlike
            // the Overlaps tests above, which need only one.
            if (tokens.Contains(ResourceStrings.Lookup(133983)) && terms.IsSupersetOf(new[] { ResourceStrings.Lookup(133974), ResourceStrings.Lookup(133973) }))
            {
                tokens.Remove(ResourceStrings.Lookup(133983));
            }
            return tokens;
        }

        /// <summary>
        /// The method returns a new set built from two fixed rules and never modifies either input.
        /// Both rules can fire in one call, so the result holds between zero and three terms.
        /// </summary>
        static HashSet<string> DeriveExtraTerms(IReadOnlySet<string> first, IReadOnlySet<string> second)
        {
            var extras = new HashSet<string>(StringComparer.Ordinal);
            if (first.Contains(ResourceStrings.Lookup(133967)))
            {
                if (second.Overlaps([ResourceStrings.Lookup(133959), ResourceStrings.Lookup(134014)]))
                {
                    extras.Add(ResourceStrings.Lookup(134007));
                }
                // This addition needs the first set's trigger term and also a second term to be
                // absent from the first set.
                if (second.Contains(ResourceStrings.Lookup(134001)) && !first.Contains(ResourceStrings.Lookup(133993)))
                {
                    extras.Add(ResourceStrings.Lookup(133919));
                }
            }
            // The exclusion list is checked against second, not against extras, so the term added
            // a few lines above does not block this rule.
            if (second.Contains(ResourceStrings.Lookup(133911))
                && first.Overlaps([
                    ResourceStrings.Lookup(133902), ResourceStrings.Lookup(133899), ResourceStrings.Lookup(133888),
                    ResourceStrings.Lookup(133945), ResourceStrings.Lookup(133936)])
                && !second.Overlaps([
                    ResourceStrings.Lookup(133932), ResourceStrings.Lookup(133921), ResourceStrings.Lookup(134104),
                    ResourceStrings.Lookup(134099), ResourceStrings.Lookup(134093), ResourceStrings.Lookup(134085),
                    ResourceStrings.Lookup(134136), ResourceStrings.Lookup(133919), ResourceStrings.Lookup(134128)]))
            {
                extras.Add(ResourceStrings.Lookup(134120));
            }
            return extras;
        }

        /// <summary>
        /// The cache is keyed by the exact text. On a miss the set is built and stored. Every
        /// return is a new ordinal copy, so callers such as ExtractFeatures and ExpandDigitTerms
        /// can add and remove terms without changing what later callers get.
        /// </summary>
        static HashSet<string> GetCachedTerms(string text)
        {
            if (!Cache.TryGet(text, out HashSet<string> terms))
            {
                terms = BuildTermSet(text);
                Cache.Put(text, terms);
            }
            return new HashSet<string>(terms, StringComparer.Ordinal);
        }

        /// <summary>
        /// The replacer is seeded with three views of the text and then run through a fixed
        /// sequence of ReplaceTokens calls. Each call passes a target term and two term arrays.
        /// Order matters because the checks at several points read Tokens or Text as left by the
        /// calls before them.
        /// </summary>
        static HashSet<string> BuildTermSet(string text)
        {
            var replacer = new TokenReplacer();
            string tokenized = Tokenize(text);
            // The tokenized text is wrapped on both sides with the same looked-up string before
            // the substring checks on Text further down.
            replacer.Text = ResourceStrings.Lookup(134116) + tokenized + ResourceStrings.Lookup(134116);
            // IgnoredTokens holds the raw, unstemmed words, while Tokens holds stems longer than
            // one character as judged by IsLongerThanOne. The combined check below therefore sees
            // original words.
            replacer.IgnoredTokens = tokenized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            replacer.Tokens = tokenized
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(StemSuffix)
                .Where(DelegateCache2.Instance.IsLongerThanOne)
                .ToHashSet(StringComparer.Ordinal);

            replacer.ReplaceTokens(ResourceStrings.Lookup(134114),
                new[] { ResourceStrings.Lookup(134043), ResourceStrings.Lookup(134028), ResourceStrings.Lookup(134075) },
                new[] { ResourceStrings.Lookup(134061), ResourceStrings.Lookup(134053), ResourceStrings.Lookup(133727), ResourceStrings.Lookup(133722) });
            // The second rewrite runs only when the first call's target term is absent from Tokens
            // after that call.
            if (!replacer.Tokens.Contains(ResourceStrings.Lookup(134114)))
            {
                replacer.ReplaceTokens(ResourceStrings.Lookup(133719),
                    new[] { ResourceStrings.Lookup(133710), ResourceStrings.Lookup(133700) },
                    new[] { ResourceStrings.Lookup(133755), ResourceStrings.Lookup(133722), ResourceStrings.Lookup(134053) });
            }
            replacer.ReplaceTokens(ResourceStrings.Lookup(133748),
                new[] { ResourceStrings.Lookup(133741), ResourceStrings.Lookup(133662), ResourceStrings.Lookup(133651) },
                new[] { ResourceStrings.Lookup(134061), ResourceStrings.Lookup(133643), ResourceStrings.Lookup(133636) });
            replacer.ReplaceTokens(ResourceStrings.Lookup(133692),
                new[] { ResourceStrings.Lookup(133684), ResourceStrings.Lookup(133676), ResourceStrings.Lookup(133666), ResourceStrings.Lookup(133844), ResourceStrings.Lookup(133830), ResourceStrings.Lookup(133881) },
                new[] { ResourceStrings.Lookup(133755), ResourceStrings.Lookup(133643), ResourceStrings.Lookup(133867), ResourceStrings.Lookup(133856) });
            replacer.ReplaceTokens(ResourceStrings.Lookup(133791),
                new[] { ResourceStrings.Lookup(133780), ResourceStrings.Lookup(133769), ResourceStrings.Lookup(133818), ResourceStrings.Lookup(133804), ResourceStrings.Lookup(133796) },
                new[] { ResourceStrings.Lookup(134061), ResourceStrings.Lookup(133470), ResourceStrings.Lookup(133636) });
            replacer.ReplaceTokens(ResourceStrings.Lookup(133467),
                new[] { ResourceStrings.Lookup(133459), ResourceStrings.Lookup(133451), ResourceStrings.Lookup(133441) },
                new[] { ResourceStrings.Lookup(133755), ResourceStrings.Lookup(133470), ResourceStrings.Lookup(133492), ResourceStrings.Lookup(133486) });

            // The raw words must include one term plus at least one term from each of two pairs.
            // When they do, six terms are removed and the targets of the rewrites at 212 and 218
            // are added directly.
            if (replacer.IgnoredTokens.Contains(ResourceStrings.Lookup(133643))
                && (replacer.IgnoredTokens.Contains(ResourceStrings.Lookup(133636)) || replacer.IgnoredTokens.Contains(ResourceStrings.Lookup(133485)))
                && replacer.IgnoredTokens.Contains(ResourceStrings.Lookup(133643))
                && (replacer.IgnoredTokens.Contains(ResourceStrings.Lookup(133470)) || replacer.IgnoredTokens.Contains(ResourceStrings.Lookup(133492))))
            {
                replacer.Tokens.ExceptWith([
                    ResourceStrings.Lookup(133643), ResourceStrings.Lookup(133470), ResourceStrings.Lookup(133492),
                    ResourceStrings.Lookup(133636), ResourceStrings.Lookup(133485), ResourceStrings.Lookup(133475)]);
                replacer.Tokens.UnionWith([ResourceStrings.Lookup(133748), ResourceStrings.Lookup(133791)]);
            }

            // From here the calls run without conditions in their listed order, and each call
            // works on the Tokens and Text left by the one before.
            replacer.ReplaceTokens(ResourceStrings.Lookup(133397),
                new[] { ResourceStrings.Lookup(133380), ResourceStrings.Lookup(133433) },
                new[] { ResourceStrings.Lookup(134061), ResourceStrings.Lookup(133418), ResourceStrings.Lookup(133636) });
            replacer.ReplaceTokens(ResourceStrings.Lookup(133415),
                new[] { ResourceStrings.Lookup(133596), ResourceStrings.Lookup(133586), ResourceStrings.Lookup(133572) },
                new[] { ResourceStrings.Lookup(133755), ResourceStrings.Lookup(133418), ResourceStrings.Lookup(133867), ResourceStrings.Lookup(133627), ResourceStrings.Lookup(133397) });
            replacer.ReplaceTokens(ResourceStrings.Lookup(133623),
                new[] { ResourceStrings.Lookup(133606), ResourceStrings.Lookup(133529), ResourceStrings.Lookup(133508) },
                new[] { ResourceStrings.Lookup(133475), ResourceStrings.Lookup(133555) });
            replacer.ReplaceTokens(ResourceStrings.Lookup(133546),
                new[] { ResourceStrings.Lookup(133538) },
                new[] { ResourceStrings.Lookup(133205) });
            replacer.ReplaceTokens(ResourceStrings.Lookup(133199),
                new[] { ResourceStrings.Lookup(133190), ResourceStrings.Lookup(133247) },
                new[] { ResourceStrings.Lookup(133241), ResourceStrings.Lookup(133231), ResourceStrings.Lookup(133130) });
            replacer.ReplaceTokens(ResourceStrings.Lookup(133128),
                new[] { ResourceStrings.Lookup(133120), ResourceStrings.Lookup(133176) },
                new[] { ResourceStrings.Lookup(133171), ResourceStrings.Lookup(133241), ResourceStrings.Lookup(133176) });
            replacer.ReplaceTokens(ResourceStrings.Lookup(133167),
                new[] { ResourceStrings.Lookup(133155) },
                new[] { ResourceStrings.Lookup(133335), ResourceStrings.Lookup(133241) });
            // The same four-term array is passed as both arguments.
            replacer.ReplaceTokens(ResourceStrings.Lookup(133327),
                new[] { ResourceStrings.Lookup(133321), ResourceStrings.Lookup(133317), ResourceStrings.Lookup(133368), ResourceStrings.Lookup(133359) },
                new[] { ResourceStrings.Lookup(133321), ResourceStrings.Lookup(133317), ResourceStrings.Lookup(133368), ResourceStrings.Lookup(133359) });
            // These substring checks read Text as it stands after the preceding rewrites, and a
            // hit removes the target just passed to ReplaceTokens.
            if (replacer.Text.Contains(ResourceStrings.Lookup(133346), StringComparison.Ordinal) || replacer.Text.Contains(ResourceStrings.Lookup(133272), StringComparison.Ordinal))
            {
                replacer.Tokens.Remove(ResourceStrings.Lookup(133327));
            }
            replacer.ReplaceTokens(ResourceStrings.Lookup(133260),
                new[] { ResourceStrings.Lookup(133255) },
                new[] { ResourceStrings.Lookup(133255) });
            if (replacer.Text.Contains(ResourceStrings.Lookup(133310), StringComparison.Ordinal))
            {
                replacer.Tokens.Remove(ResourceStrings.Lookup(133260));
            }
            replacer.ReplaceTokens(ResourceStrings.Lookup(133299),
                new[] { ResourceStrings.Lookup(133293) },
                new[] { ResourceStrings.Lookup(133293) });
            replacer.ReplaceTokens(ResourceStrings.Lookup(133286),
                new[] { ResourceStrings.Lookup(133281), ResourceStrings.Lookup(132950), ResourceStrings.Lookup(132942) },
                new[] { ResourceStrings.Lookup(133281), ResourceStrings.Lookup(132950), ResourceStrings.Lookup(133486), ResourceStrings.Lookup(132929) });
            replacer.ReplaceTokens(ResourceStrings.Lookup(132986),
                new[] { ResourceStrings.Lookup(132979) },
                new[] { ResourceStrings.Lookup(133627), ResourceStrings.Lookup(132966) });
            replacer.ReplaceTokens(ResourceStrings.Lookup(132961),
                new[] { ResourceStrings.Lookup(132889) },
                new[] { ResourceStrings.Lookup(132874), ResourceStrings.Lookup(132966) });
            // These two calls pass empty arrays for both arguments.
            replacer.ReplaceTokens(ResourceStrings.Lookup(132868), Array.Empty<string>(), Array.Empty<string>());
            replacer.ReplaceTokens(ResourceStrings.Lookup(132922), Array.Empty<string>(), Array.Empty<string>());
            replacer.ReplaceTokens(ResourceStrings.Lookup(132914),
                new[] { ResourceStrings.Lookup(132902), ResourceStrings.Lookup(133082) },
                new[] { ResourceStrings.Lookup(133070), ResourceStrings.Lookup(133067), ResourceStrings.Lookup(132966) });
            // The replacer's own set is returned. GetCachedTerms stores it and gives callers
            // copies.
            return replacer.Tokens;
        }

        /// <summary>
        /// The method works on a copy of the cached terms. It swaps one looked-up term for another
        /// when present and adds a prefixed form of every all-digit word. For "2 eggs" it adds the
        /// looked-up prefix followed by "2". char.IsDigit accepts any Unicode decimal digit, and
        /// empty words are never tested because the split removes them.
        /// </summary>
        static HashSet<string> ExpandDigitTerms(string text)
        {
            HashSet<string> terms = GetCachedTerms(text);
            if (terms.Remove(ResourceStrings.Lookup(132799)))
            {
                terms.Add(ResourceStrings.Lookup(132572));
            }
            foreach (string word in Tokenize(text).Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (word.All(char.IsDigit))
                {
                    terms.Add(ResourceStrings.Lookup(132552) + word);
                }
            }
            return terms;
        }

        /// <summary>
        /// The strings are joined and rejected as a whole, giving an empty set, when any of four
        /// patterns matches. The third pattern counts only when its exclusion pattern does not
        /// match. Otherwise the result is the joined text's expanded terms limited to
        /// ModifierWords, then trimmed by ordered substring and regex rules.
        /// </summary>
        static HashSet<string> SelectValidTerms(IEnumerable<string> strings)
        {
            string joined = string.Join(' ', strings);
            if (Regex.IsMatch(joined, ResourceStrings.Lookup(132596), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                || Regex.IsMatch(joined, ResourceStrings.Lookup(132489), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                || (Regex.IsMatch(joined, ResourceStrings.Lookup(131395), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                    && !Regex.IsMatch(joined, ResourceStrings.Lookup(131353), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                || Regex.IsMatch(joined, ResourceStrings.Lookup(131389), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                return new HashSet<string>(StringComparer.Ordinal);
            }

            HashSet<string> tokens = ExpandDigitTerms(joined).Where(ModifierWords.Contains).ToHashSet(StringComparer.Ordinal);
            // padded is the tokenized text wrapped in a looked-up string on both sides. Some rules
            // test padded and some test the raw joined text, and swapping one for the other
            // changes what they catch.
            string padded = ResourceStrings.Lookup(131577) + Tokenize(joined) + ResourceStrings.Lookup(131577);

            if (!padded.Contains(ResourceStrings.Lookup(131575), StringComparison.Ordinal)
                && !padded.Contains(ResourceStrings.Lookup(131564), StringComparison.Ordinal)
                && !Regex.IsMatch(padded, ResourceStrings.Lookup(131557)))
            {
                tokens.Remove(ResourceStrings.Lookup(131461));
            }

            if (padded.Contains(ResourceStrings.Lookup(131516), StringComparison.Ordinal))
            {
                tokens.Remove(ResourceStrings.Lookup(131502));
            }

            if (padded.Contains(ResourceStrings.Lookup(131494), StringComparison.Ordinal) || padded.Contains(ResourceStrings.Lookup(131159), StringComparison.Ordinal))
            {
                tokens.Remove(ResourceStrings.Lookup(131141));
            }

            if (Regex.IsMatch(padded, ResourceStrings.Lookup(131199), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                tokens.Remove(ResourceStrings.Lookup(131141));
            }

            // Together with the next rule, this term survives only when this pattern does not
            // match and the following one does.
            if (Regex.IsMatch(padded, ResourceStrings.Lookup(131221), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                tokens.Remove(ResourceStrings.Lookup(139119));
            }

            if (tokens.Contains(ResourceStrings.Lookup(139119)) && !Regex.IsMatch(padded, ResourceStrings.Lookup(139110), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                tokens.Remove(ResourceStrings.Lookup(139119));
            }

            // Either the padded form or the raw joined text can qualify the term, and a term that
            // does not qualify is removed.
            bool qualifies = Regex.IsMatch(padded, ResourceStrings.Lookup(139043), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                || Regex.IsMatch(joined, ResourceStrings.Lookup(139155), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (tokens.Contains(ResourceStrings.Lookup(139179)) && !qualifies)
            {
                tokens.Remove(ResourceStrings.Lookup(139179));
            }

            if (padded.Contains(ResourceStrings.Lookup(139175), StringComparison.Ordinal))
            {
                tokens.Remove(ResourceStrings.Lookup(138843));
            }

            if (padded.Contains(ResourceStrings.Lookup(138837), StringComparison.Ordinal))
            {
                tokens.Remove(ResourceStrings.Lookup(131461));
            }

            if (padded.Contains(ResourceStrings.Lookup(138822), StringComparison.Ordinal))
            {
                tokens.Remove(ResourceStrings.Lookup(131502));
            }

            // && binds tighter than ||, so the test is the first substring OR (the second
            // substring AND NOT the third). A hit removes two terms.
            if (padded.Contains(ResourceStrings.Lookup(138872), StringComparison.Ordinal)
                || padded.Contains(ResourceStrings.Lookup(138862), StringComparison.Ordinal) && !padded.Contains(ResourceStrings.Lookup(138853), StringComparison.Ordinal))
            {
                tokens.Remove(ResourceStrings.Lookup(139179));
                tokens.Remove(ResourceStrings.Lookup(138778));
            }

            // This runs only when the raw text contains '%' and one of the two terms is still
            // present. Tokens accepted by StartsWithMarker are dropped, and MatchGroupText of
            // every match of a pattern is added back.
            if (joined.Contains('%') && tokens.Overlaps([ResourceStrings.Lookup(138778), ResourceStrings.Lookup(139179)]))
            {
                tokens.RemoveWhere(DelegateCache2.Instance.StartsWithMarker);
                tokens.UnionWith(Regex.Matches(
                    joined,
                    ResourceStrings.Lookup(138775),
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Select(DelegateCache2.Instance.MatchGroupText));
            }
            return tokens;
        }

        /// <summary>
        /// The method returns an empty string when the whole leaf matches a rejection pattern.
        /// Otherwise it returns the first clause if that clause has a ModifierWords term. Failing
        /// that, it returns the whole leaf when no split happened and an empty string when the leaf
        /// had several clauses.
        /// </summary>
        static string TrimLeadingSegment(string leaf)
        {
            if (Regex.IsMatch(leaf, ResourceStrings.Lookup(138807), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                return string.Empty;
            }

            // The split has a one-second timeout, past which .NET throws
            // RegexMatchTimeoutException. Regex.Split always returns at least one element, so
            // clauses[0] exists even for an empty leaf.
            string[] clauses = Regex.Split(
                leaf,
                ResourceStrings.Lookup(138910),
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                TimeSpan.FromSeconds(1));
            string firstClause = clauses[0].Trim();
            if (firstClause.Length > 0 && GetCachedTerms(firstClause).Overlaps(ModifierWords))
            {
                return firstClause;
            }
            // A leaf with no separator comes back whole even when its terms miss ModifierWords,
            // while a multi-clause leaf whose first clause fails yields an empty string.
            return clauses.Length <= 1 ? leaf : string.Empty;
        }

        /// <summary>
        /// Despite the name, the method returns output strings, not positions. Each of the twelve
        /// In patterns is run over every input string and each match records its Out, and a further
        /// pattern records group text plus a suffix. Results are sorted by input index, match
        /// position and rule number, then de-duplicated.
        /// </summary>
        static IReadOnlyList<string> FindMatchPositions(IEnumerable<string> strings)
        {
            (string In, string Out)[] takeRules = new[]
            {
                (ResourceStrings.Lookup(137700), ResourceStrings.Lookup(137601)),
                (ResourceStrings.Lookup(137646), ResourceStrings.Lookup(137288)),
                (ResourceStrings.Lookup(137283), ResourceStrings.Lookup(136237)),
                (ResourceStrings.Lookup(136000), ResourceStrings.Lookup(136045)),
                (ResourceStrings.Lookup(135938), ResourceStrings.Lookup(135985)),
                (ResourceStrings.Lookup(135979), ResourceStrings.Lookup(135968)),
                (ResourceStrings.Lookup(136157), ResourceStrings.Lookup(136135)),
                (ResourceStrings.Lookup(136190), ResourceStrings.Lookup(136135)),
                (ResourceStrings.Lookup(136167), ResourceStrings.Lookup(136087)),
                (ResourceStrings.Lookup(136075), ResourceStrings.Lookup(136125)),
                (ResourceStrings.Lookup(136111), ResourceStrings.Lookup(151329)),
                (ResourceStrings.Lookup(151515), ResourceStrings.Lookup(151444)),
            };

            // Each entry keeps the input index, the match offset, the rule number used to break
            // ties, and the output string.
            var rest = new List<(int Line, int Index, int Rule, string Out)>();
            foreach ((string strings2, int idx) in strings.Select((x, i) => (x, i)))
            {
                for (int i = 0; i < takeRules.Length; i++)
                {
                    foreach (Match match in Regex.Matches(strings2, takeRules[i].In, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                    {
                        string @out = takeRules[i].Out;
                        // before is the part of the input that comes before the match, used only
                        // by the guard below.
                        string before = strings2.Substring(0, match.Index);
                        // Three outputs, one of which two rules share, are skipped when the text
                        // before the match fits a looked-up pattern. Other outputs are never
                        // skipped.
                        if (@out == ResourceStrings.Lookup(136135) || @out == ResourceStrings.Lookup(135985) || @out == ResourceStrings.Lookup(136125))
                        {
                            if (Regex.IsMatch(before, ResourceStrings.Lookup(151432), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                            {
                                continue;
                            }
                        }
                        rest.Add((idx, match.Index, i, @out));
                    }
                }

                foreach (Match match in Regex.Matches(strings2, ResourceStrings.Lookup(151486), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                {
                    // The extra pattern gets rule number takeRules.Length, so at the same offset
                    // it sorts after every table rule. If group 1 did not take part in the match,
                    // its Value is empty and only the suffix is recorded.
                    rest.Add((idx, match.Index, takeRules.Length, match.Groups[1].Value + ResourceStrings.Lookup(151124)));
                }
            }

            // LINQ Distinct keeps the first occurrence in sorted order. If "a" matches in input 0
            // at offsets 5 and 2, it appears once, placed by offset 2.
            return rest
                .OrderBy(result => result.Line)
                .ThenBy(result => result.Index)
                .ThenBy(result => result.Rule)
                .Select(result => result.Out)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// Each secondary span is trimmed with TrimLeadingSegment, and spans that come back empty
        /// or yield no valid terms are dropped. The rest are kept by Id relative to the
        /// instruction's IngredientId, in their original order.
        /// </summary>
        static IReadOnlyList<string> CollectMatchingSegments(Ingredient2 instruction)
        {
            var slice = new List<string>();
            // This flag is true when the name normalizes to more than one token, whatever the
            // sentence count.
            bool hasMultipleSentences = NormalizeTokens(instruction.Name).Count > 1;
            foreach (IngredientSpan leaf in instruction.Secondary)
            {
                string stepVerb = TrimLeadingSegment(leaf.Text);
                if (stepVerb.Length == 0 || SelectValidTerms([stepVerb]).Count == 0)
                {
                    continue;
                }
                // With IngredientId 5, spans with Id 5 or higher are kept, Id 4 is kept only when
                // the flag is set, and lower Ids are never kept.
                if (leaf.Id >= instruction.IngredientId || (hasMultipleSentences && leaf.Id + 1 == instruction.IngredientId))
                {
                    slice.Add(stepVerb);
                }
            }
            return slice;
        }
    }
}
