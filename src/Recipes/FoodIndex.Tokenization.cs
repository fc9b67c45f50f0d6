/*
 * Turns free-text ingredient wording into normalized search terms, and holds the static word
 * tables used for matching. Tokenize is the base step: it lowercases text and reduces it to runs
 * of letters and digits separated by single spaces. NormalizeTokens,
 * GenerateLeadingTrimmedVariants and Lemmatize each pass their input through Tokenize before
 * comparing it against the ordinal, case-sensitive tables. NormalizeTokens then stems each token,
 * while GenerateLeadingTrimmedVariants removes stop words from the front and pairs each shorter
 * phrase with its lemma-table form. The lemma table is built lazily on first use, and every other
 * table is filled once by static initializers in textual order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Recipes {
    public sealed partial class FoodIndex : IFoodLinker {
        /// <summary>
        /// Collects the distinct cleaned terms found in the ingredient's secondary spans, keeping
        /// them in the order first seen. For each span, the pattern is matched against the raw span
        /// text and the named group is taken and trimmed. A second pattern's matches are then
        /// deleted from it. A span whose text does not match contributes nothing, and a term left
        /// empty after cleanup is dropped. The patterns ignore case, but the duplicate check is
        /// ordinal, so two terms differing only in letter case are both kept.
        /// </summary>
        private static IReadOnlyList<string> ExtractUniqueTerms(Ingredient2 ingredient) {
            List<string> terms = new List<string>();
            foreach (IngredientSpan span in ingredient.Secondary) {
                Match match = Regex.Match(span.Text, ResourceStrings.Lookup(151084), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (match.Success) {
                    string term = Regex.Replace(match.Groups[ResourceStrings.Lookup(151271)].Value.Trim(), ResourceStrings.Lookup(151199), string.Empty, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                    // Contains is a linear scan of the list, which keeps insertion order while
                    // still filtering repeats.
                    if (term.Length > 0 && !terms.Contains<string>(term, StringComparer.Ordinal)) {
                        terms.Add(term);
                    }
                }
            }
            return terms;
        }

        /// <summary>
        /// Tokenizes, splits on the single spaces Tokenize leaves, and applies StemSuffix to each
        /// token. It then drops any token of one character or less. The length filter runs after
        /// stemming, so a token shortened to one character by StemSuffix is also removed. Empty or
        /// punctuation-only text yields an empty array.
        /// </summary>
        private static IReadOnlyList<string> NormalizeTokens(string text) {
            return Tokenize(text).Split(' ', StringSplitOptions.RemoveEmptyEntries).Select<string, string>(StemSuffix).Where(token => token.Length > 1).ToArray<string>();
        }

        /// <summary>
        /// Only a list of exactly two tokens is changed. If the second token equals either of the
        /// two looked-up words, a new one-element array holding just the first token is returned.
        /// Lists of any other length, including one or three tokens, are returned as the same
        /// instance, untouched.
        /// </summary>
        private static IReadOnlyList<string> DropTrailingQualifier(IReadOnlyList<string> tokens) {
            if (tokens.Count == 2) {
                string last = tokens[tokens.Count - 1];
                if (last == ResourceStrings.Lookup(151180) || last == ResourceStrings.Lookup(151177)) {
                    IReadOnlyList<string> first = tokens.Take(1).ToArray<string>();
                    return first;
                }
            }
            return tokens;
        }

        /// <summary>
        /// Builds shorter phrases by repeatedly removing a leading token found in LeadingStopWords.
        /// The original full phrase is never among the results. If the first token is not a leading
        /// stop word, the result is empty. The loop stops while one token remains, so the last word
        /// is never removed. For tokens a b c, with a and b both stop words, the variants are "b c"
        /// and its lemma form if different, then "c" and its lemma form.
        /// </summary>
        private static IReadOnlyList<string> GenerateLeadingTrimmedVariants(string text) {
            List<string> tokens = Tokenize(text).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList<string>();
            List<string> variants = new List<string>();
            while (tokens.Count > 1 && LeadingStopWords.Contains(tokens[0])) {
                tokens.RemoveAt(0);
                string joined = string.Join<string>(' ', tokens);
                if (!variants.Contains<string>(joined, StringComparer.Ordinal)) {
                    variants.Add(joined);
                }
                // Lemmatize returns either the stored lemma or its input unchanged, so the result
                // is re-tokenized to give the same normalized form as joined. Only then does the
                // inequality test show a real lemma substitution.
                string lemmatized = Tokenize(Lemmatize(joined));
                if (lemmatized != joined && !variants.Contains<string>(lemmatized, StringComparer.Ordinal)) {
                    variants.Add(lemmatized);
                }
            }
            return variants;
        }

        /// <summary>
        /// Applies at most one suffix rule, and the first matching rule wins, so the order of the
        /// three checks decides the output. The first rule replaces the last three characters with
        /// another suffix. The second removes the last two characters. The third removes a final
        /// 's' unless the word ends with the excluded ending. The length guards protect short
        /// words: "gas" has length 3, which fails every guard, so it is returned unchanged.
        /// </summary>
        private static string StemSuffix(string word) {
            if (word.Length > 4 && word.EndsWith(ResourceStrings.Lookup(151171), StringComparison.Ordinal)) {
                return word.Substring(0, word.Length - 3) + ResourceStrings.Lookup(151231);
            }
            if (word.Length > 4 && word.EndsWith(ResourceStrings.Lookup(151229), StringComparison.Ordinal)) {
                return word.Substring(0, word.Length - 2);
            }
            if (word.Length > 3 && word.EndsWith('s') && !word.EndsWith(ResourceStrings.Lookup(151225), StringComparison.Ordinal)) {
                return word.Substring(0, word.Length - 1);
            }
            return word;
        }

        /// <summary>
        /// Lemma table shared by all instances. It stays null until the first Lemmatize call fills
        /// it through BuildLemmaForms.
        /// </summary>
        private static IReadOnlyDictionary<string, string> lemmaForms;

        /// <summary>
        /// The lookup key is the tokenized text, so case and punctuation differences still hit the
        /// table. On a hit, the stored lemma is returned as written in the table. On a miss, the
        /// original text is returned as given, not the tokenized key.
        /// </summary>
        private static string Lemmatize(string text) {
            IReadOnlyDictionary<string, string> forms = lemmaForms ??= BuildLemmaForms();
            return forms.TryGetValue(Tokenize(text), out string lemma) ? lemma : text;
        }

        /// <summary>
        /// Uses indexer initializers, so a repeated key would silently keep the last value instead
        /// of throwing. Several keys share a value, mapping more than one form to the same lemma.
        /// Keys are compared ordinally against Tokenize output, so each key must already be
        /// lowercase and single-spaced to be reachable.
        /// </summary>
        private static IReadOnlyDictionary<string, string> BuildLemmaForms() {
            return new Dictionary<string, string>(StringComparer.Ordinal) {
                [ResourceStrings.Lookup(151220)] = ResourceStrings.Lookup(150029),
                [ResourceStrings.Lookup(151207)] = ResourceStrings.Lookup(150184),
                [ResourceStrings.Lookup(150870)] = ResourceStrings.Lookup(149602),
                [ResourceStrings.Lookup(150857)] = ResourceStrings.Lookup(150074),
                [ResourceStrings.Lookup(150911)] = ResourceStrings.Lookup(149832),
                [ResourceStrings.Lookup(150901)] = ResourceStrings.Lookup(149295),
                [ResourceStrings.Lookup(150891)] = ResourceStrings.Lookup(149767),
                [ResourceStrings.Lookup(150881)] = ResourceStrings.Lookup(149909),
                [ResourceStrings.Lookup(150807)] = ResourceStrings.Lookup(149576),
                [ResourceStrings.Lookup(150797)] = ResourceStrings.Lookup(149627),
                [ResourceStrings.Lookup(150787)] = ResourceStrings.Lookup(149515),
                [ResourceStrings.Lookup(150992)] = ResourceStrings.Lookup(149556),
                [ResourceStrings.Lookup(150982)] = ResourceStrings.Lookup(149471),
                [ResourceStrings.Lookup(151036)] = ResourceStrings.Lookup(150067),
                [ResourceStrings.Lookup(151028)] = ResourceStrings.Lookup(150217),
                [ResourceStrings.Lookup(151020)] = ResourceStrings.Lookup(149613),
                [ResourceStrings.Lookup(151012)] = ResourceStrings.Lookup(149522),
                [ResourceStrings.Lookup(150940)] = ResourceStrings.Lookup(149627),
                [ResourceStrings.Lookup(150930)] = ResourceStrings.Lookup(150059),
                [ResourceStrings.Lookup(150919)] = ResourceStrings.Lookup(150258),
                [ResourceStrings.Lookup(150968)] = ResourceStrings.Lookup(149944),
                [ResourceStrings.Lookup(150957)] = ResourceStrings.Lookup(149591),
                [ResourceStrings.Lookup(150622)] = ResourceStrings.Lookup(149721),
                [ResourceStrings.Lookup(150611)] = ResourceStrings.Lookup(149677),
                [ResourceStrings.Lookup(150596)] = ResourceStrings.Lookup(150237),
                [ResourceStrings.Lookup(150646)] = ResourceStrings.Lookup(150198),
                [ResourceStrings.Lookup(150632)] = ResourceStrings.Lookup(149857),
                [ResourceStrings.Lookup(150554)] = ResourceStrings.Lookup(149758),
                [ResourceStrings.Lookup(150540)] = ResourceStrings.Lookup(149333),
                [ResourceStrings.Lookup(150590)] = ResourceStrings.Lookup(149458),
                [ResourceStrings.Lookup(150576)] = ResourceStrings.Lookup(150223),
                [ResourceStrings.Lookup(150569)] = ResourceStrings.Lookup(149287),
                [ResourceStrings.Lookup(150750)] = ResourceStrings.Lookup(150157),
                [ResourceStrings.Lookup(150743)] = ResourceStrings.Lookup(150145),
                [ResourceStrings.Lookup(150732)] = ResourceStrings.Lookup(149864),
                [ResourceStrings.Lookup(150725)] = ResourceStrings.Lookup(149933),
                [ResourceStrings.Lookup(150778)] = ResourceStrings.Lookup(149567),
                [ResourceStrings.Lookup(150771)] = ResourceStrings.Lookup(149687),
                [ResourceStrings.Lookup(150760)] = ResourceStrings.Lookup(149654),
                [ResourceStrings.Lookup(150753)] = ResourceStrings.Lookup(149305),
                [ResourceStrings.Lookup(150678)] = ResourceStrings.Lookup(149444),
                [ResourceStrings.Lookup(150671)] = ResourceStrings.Lookup(150270),
                [ResourceStrings.Lookup(150658)] = ResourceStrings.Lookup(150167),
                [ResourceStrings.Lookup(150713)] = ResourceStrings.Lookup(149851),
                [ResourceStrings.Lookup(150700)] = ResourceStrings.Lookup(149825),
                [ResourceStrings.Lookup(150691)] = ResourceStrings.Lookup(149879),
                [ResourceStrings.Lookup(150358)] = ResourceStrings.Lookup(149776),
                [ResourceStrings.Lookup(150349)] = ResourceStrings.Lookup(149767),
                [ResourceStrings.Lookup(150336)] = ResourceStrings.Lookup(149250),
                [ResourceStrings.Lookup(150391)] = ResourceStrings.Lookup(149571),
                [ResourceStrings.Lookup(150378)] = ResourceStrings.Lookup(149707),
                [ResourceStrings.Lookup(150369)] = ResourceStrings.Lookup(149730),
                [ResourceStrings.Lookup(150292)] = ResourceStrings.Lookup(149665),
                [ResourceStrings.Lookup(150283)] = ResourceStrings.Lookup(150246),
                [ResourceStrings.Lookup(150329)] = ResourceStrings.Lookup(149547),
                [ResourceStrings.Lookup(150311)] = ResourceStrings.Lookup(149318),
                [ResourceStrings.Lookup(150485)] = ResourceStrings.Lookup(149501),
                [ResourceStrings.Lookup(150467)] = ResourceStrings.Lookup(149839),
                [ResourceStrings.Lookup(150519)] = ResourceStrings.Lookup(149922),
                [ResourceStrings.Lookup(150507)] = ResourceStrings.Lookup(149262),
                [ResourceStrings.Lookup(150431)] = ResourceStrings.Lookup(149974),
                [ResourceStrings.Lookup(150415)] = ResourceStrings.Lookup(149747),
                [ResourceStrings.Lookup(150463)] = ResourceStrings.Lookup(150004),
                [ResourceStrings.Lookup(150454)] = ResourceStrings.Lookup(149695),
                [ResourceStrings.Lookup(150449)] = ResourceStrings.Lookup(149365),
                [ResourceStrings.Lookup(150097)] = ResourceStrings.Lookup(149896),
                [ResourceStrings.Lookup(150142)] = ResourceStrings.Lookup(149647),
                [ResourceStrings.Lookup(150127)] = ResourceStrings.Lookup(149356),
                [ResourceStrings.Lookup(150044)] = ResourceStrings.Lookup(149277),
                [ResourceStrings.Lookup(150440)] = ResourceStrings.Lookup(149999),
                [ResourceStrings.Lookup(150103)] = ResourceStrings.Lookup(149912)
            };
        }

        /// <summary>
        /// Lowercases with the invariant culture and walks Unicode runes, so characters outside the
        /// Basic Multilingual Plane are judged whole rather than as surrogate halves. Any run of
        /// non-letter, non-digit characters becomes one space, and only between kept characters.
        /// For example, "  Salt, &amp; Pepper!" becomes "salt pepper". Leading and trailing
        /// separators produce no space, and empty input returns an empty string. The text must not
        /// be null.
        /// </summary>
        private static string Tokenize(string text) {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            bool pendingSpace = false;
            foreach (System.Text.Rune rune in text.ToLowerInvariant().EnumerateRunes()) {
                if (System.Text.Rune.IsLetterOrDigit(rune)) {
                    // The builder.Length check stops a separator before the first kept character
                    // from adding a leading space.
                    if (pendingSpace && builder.Length > 0) {
                        builder.Append(' ');
                    }
                    builder.Append(rune.ToString());
                    pendingSpace = false;
                } else {
                    pendingSpace = true;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Accepts the closed range from 0 to 1, so both ends pass. For example, 1f is allowed,
        /// while 1.0001f or -0.5f throws ArgumentOutOfRangeException naming paramName.
        /// </summary>
        private static void ValidateUnitInterval(float value, string paramName) {
            if (value < 0f || value > 1f) {
                throw new ArgumentOutOfRangeException(paramName, ResourceStrings.Lookup(149079));
            }
        }

        /// <summary>
        /// Refers to the same array as UnitTable.UnitNames rather than a copy. StopWordsText is
        /// computed once at type initialization from its contents at that time.
        /// </summary>
        private static readonly string[] StopWordList = UnitTable.UnitNames;
        private static readonly string StopWordsText = string.Join(',', StopWordList);

        /// <summary>
        /// All the word sets use ordinal comparison, so lookups only match the lowercase forms that
        /// Tokenize produces. ArticleWords shares entries with PrepositionWords and with
        /// ConjunctionWords.
        /// </summary>
        private static readonly HashSet<string> ArticleWords = new HashSet<string>([ResourceStrings.Lookup(149003), ResourceStrings.Lookup(148997), ResourceStrings.Lookup(149055), ResourceStrings.Lookup(149049), ResourceStrings.Lookup(149043)], StringComparer.Ordinal);
        private static readonly HashSet<string> PrepositionWords = new HashSet<string>([ResourceStrings.Lookup(149037), ResourceStrings.Lookup(149028), ResourceStrings.Lookup(149214), ResourceStrings.Lookup(149209), ResourceStrings.Lookup(149201), ResourceStrings.Lookup(149055), ResourceStrings.Lookup(149049), ResourceStrings.Lookup(149194), ResourceStrings.Lookup(149191)], StringComparer.Ordinal);
        private static readonly HashSet<string> ConjunctionWords = new HashSet<string>([ResourceStrings.Lookup(149184), ResourceStrings.Lookup(149244), ResourceStrings.Lookup(149241), ResourceStrings.Lookup(149237), ResourceStrings.Lookup(148997)], StringComparer.Ordinal);
        private static readonly HashSet<string> CommonWords = new HashSet<string>([ResourceStrings.Lookup(149230), ResourceStrings.Lookup(149226), ResourceStrings.Lookup(149220), ResourceStrings.Lookup(149151), ResourceStrings.Lookup(149142), ResourceStrings.Lookup(149136), ResourceStrings.Lookup(149131), ResourceStrings.Lookup(149122), ResourceStrings.Lookup(149180), ResourceStrings.Lookup(149172), ResourceStrings.Lookup(149166), ResourceStrings.Lookup(149158), ResourceStrings.Lookup(149153), ResourceStrings.Lookup(148822), ResourceStrings.Lookup(148817), ResourceStrings.Lookup(148808), ResourceStrings.Lookup(148801), ResourceStrings.Lookup(148854), ResourceStrings.Lookup(148846), ResourceStrings.Lookup(148839), ResourceStrings.Lookup(148767), ResourceStrings.Lookup(148754), ResourceStrings.Lookup(148745), ResourceStrings.Lookup(148798), ResourceStrings.Lookup(148788), ResourceStrings.Lookup(148776), ResourceStrings.Lookup(148769), ResourceStrings.Lookup(148951), ResourceStrings.Lookup(148943)], StringComparer.Ordinal);
        /// <summary>
        /// Both entries are also members of CommonWords and PronounWords.
        /// </summary>
        private static readonly HashSet<string> PluralExceptions = new HashSet<string>([ResourceStrings.Lookup(148817), ResourceStrings.Lookup(148808)], StringComparer.Ordinal);
        private static readonly HashSet<string> ModifierWords = new HashSet<string>([ResourceStrings.Lookup(148931), ResourceStrings.Lookup(149220), ResourceStrings.Lookup(148986), ResourceStrings.Lookup(149142), ResourceStrings.Lookup(148977), ResourceStrings.Lookup(148973), ResourceStrings.Lookup(148965), ResourceStrings.Lookup(148894), ResourceStrings.Lookup(148888), ResourceStrings.Lookup(148883), ResourceStrings.Lookup(148871), ResourceStrings.Lookup(148865), ResourceStrings.Lookup(148798), ResourceStrings.Lookup(148788), ResourceStrings.Lookup(148839), ResourceStrings.Lookup(148846), ResourceStrings.Lookup(148854), ResourceStrings.Lookup(148801)], StringComparer.Ordinal);
        private static readonly HashSet<string> PronounWords = new HashSet<string>([ResourceStrings.Lookup(148817), ResourceStrings.Lookup(148808), ResourceStrings.Lookup(148801), ResourceStrings.Lookup(148854)], StringComparer.Ordinal);
        /// <summary>
        /// Every entry here also appears in ReplaceableWords.
        /// </summary>
        private static readonly HashSet<string> HeadWords = new HashSet<string>([ResourceStrings.Lookup(148922), ResourceStrings.Lookup(148917), ResourceStrings.Lookup(148908), ResourceStrings.Lookup(148903)], StringComparer.Ordinal);
        private static readonly HashSet<string> ReplaceableWords = new HashSet<string>([ResourceStrings.Lookup(148572), ResourceStrings.Lookup(148565), ResourceStrings.Lookup(148557), ResourceStrings.Lookup(148546), ResourceStrings.Lookup(148602), ResourceStrings.Lookup(148596), ResourceStrings.Lookup(148922), ResourceStrings.Lookup(148917), ResourceStrings.Lookup(148588), ResourceStrings.Lookup(148583), ResourceStrings.Lookup(148510), ResourceStrings.Lookup(148500), ResourceStrings.Lookup(148493), ResourceStrings.Lookup(148908), ResourceStrings.Lookup(148903), ResourceStrings.Lookup(148484), ResourceStrings.Lookup(148540), ResourceStrings.Lookup(148532)], StringComparer.Ordinal);
        private static readonly HashSet<string> LeadingStopWords = new HashSet<string>([ResourceStrings.Lookup(148565), ResourceStrings.Lookup(148524), ResourceStrings.Lookup(148602), ResourceStrings.Lookup(148517), ResourceStrings.Lookup(148700), ResourceStrings.Lookup(148922), ResourceStrings.Lookup(148692), ResourceStrings.Lookup(148686), ResourceStrings.Lookup(148583), ResourceStrings.Lookup(148713), ResourceStrings.Lookup(148622), ResourceStrings.Lookup(148903), ResourceStrings.Lookup(148614), ResourceStrings.Lookup(148609)], StringComparer.Ordinal);
        /// <summary>
        /// Every entry here is also a member of LeadingStopWords.
        /// </summary>
        private static readonly HashSet<string> ShortStopWords = new HashSet<string>([ResourceStrings.Lookup(148692), ResourceStrings.Lookup(148686), ResourceStrings.Lookup(148609)], StringComparer.Ordinal);
        /// <summary>
        /// Each word's weight is its position in this array, counted from zero. The word from the
        /// first lookup gets 0 and the last gets 28. The keys are the same 29 lookups as
        /// CommonWords in a different order, so reordering the array changes the weights.
        /// ToDictionary throws on a duplicate key, which would fail type initialization, so the
        /// entries must stay distinct.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, int> WordWeights = new string[] { ResourceStrings.Lookup(149220), ResourceStrings.Lookup(149136), ResourceStrings.Lookup(149131), ResourceStrings.Lookup(149122), ResourceStrings.Lookup(149180), ResourceStrings.Lookup(149172), ResourceStrings.Lookup(149166), ResourceStrings.Lookup(148767), ResourceStrings.Lookup(148769), ResourceStrings.Lookup(148951), ResourceStrings.Lookup(148943), ResourceStrings.Lookup(149151), ResourceStrings.Lookup(149142), ResourceStrings.Lookup(148822), ResourceStrings.Lookup(149230), ResourceStrings.Lookup(149226), ResourceStrings.Lookup(148776), ResourceStrings.Lookup(148754), ResourceStrings.Lookup(148745), ResourceStrings.Lookup(149158), ResourceStrings.Lookup(149153), ResourceStrings.Lookup(148798), ResourceStrings.Lookup(148788), ResourceStrings.Lookup(148817), ResourceStrings.Lookup(148808), ResourceStrings.Lookup(148839), ResourceStrings.Lookup(148846), ResourceStrings.Lookup(148854), ResourceStrings.Lookup(148801) }
            .Select((text, count) => (text, count))
            .ToDictionary(pair => pair.text, pair => pair.count, StringComparer.Ordinal);
        /// <summary>
        /// Must stay below CommonWords, because static field initializers run in textual order and
        /// CommonWords would otherwise still be null here. The three extra words are added to the
        /// common set, and duplicates collapse in the HashSet.
        /// </summary>
        private static readonly HashSet<string> AllStopWords = new(Enumerable.Concat<string>(CommonWords, [ResourceStrings.Lookup(148546), ResourceStrings.Lookup(148602), ResourceStrings.Lookup(148656)]), StringComparer.Ordinal);
        /// <summary>
        /// Both entries are also members of ReplaceableWords.
        /// </summary>
        private static readonly HashSet<string> TrailingStopWords = new([ResourceStrings.Lookup(148484), ResourceStrings.Lookup(148540)], StringComparer.Ordinal);
        /// <summary>
        /// Maps each listed term to a flag. Indexer initializers are used, so a repeated key would
        /// overwrite the earlier value instead of throwing.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, bool> TermFlags = new Dictionary<string, bool>(StringComparer.Ordinal) {
            [ResourceStrings.Lookup(148651)] = false, [ResourceStrings.Lookup(148310)] = true, [ResourceStrings.Lookup(148300)] = true, [ResourceStrings.Lookup(148292)] = true, [ResourceStrings.Lookup(148337)] = false, [ResourceStrings.Lookup(148328)] = true, [ResourceStrings.Lookup(148325)] = true, [ResourceStrings.Lookup(148242)] = true
            , [ResourceStrings.Lookup(148285)] = false, [ResourceStrings.Lookup(148051)] = false, [ResourceStrings.Lookup(148072)] = true, [ResourceStrings.Lookup(148067)] = true, [ResourceStrings.Lookup(147999)] = true, [ResourceStrings.Lookup(147982)] = false, [ResourceStrings.Lookup(147976)] = true, [ResourceStrings.Lookup(147971)] = false
        };
        /// <summary>
        /// Each key maps to its own set of related terms. The third key's set includes that key
        /// itself, so a membership check on its group also matches the key.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, HashSet<string>> GroupedTerms = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal) {
            [ResourceStrings.Lookup(148026)] = new HashSet<string>([ResourceStrings.Lookup(148822), ResourceStrings.Lookup(148011), ResourceStrings.Lookup(148004)], StringComparer.Ordinal), [ResourceStrings.Lookup(148190)] = new HashSet<string>([ResourceStrings.Lookup(148184)], StringComparer.Ordinal), [ResourceStrings.Lookup(148178)] = new HashSet<string>([ResourceStrings.Lookup(148175), ResourceStrings.Lookup(148164), ResourceStrings.Lookup(148178), ResourceStrings.Lookup(148222)], StringComparer.Ordinal)
        };
        private static readonly HashSet<string> ExcludedTerms = new HashSet<string>([ResourceStrings.Lookup(148216), ResourceStrings.Lookup(148211), ResourceStrings.Lookup(148205), ResourceStrings.Lookup(148196), ResourceStrings.Lookup(148193), ResourceStrings.Lookup(148125)], StringComparer.Ordinal);

        /// <summary>
        /// Static, so one instance is shared by every FoodIndex. It is created with 16384 as its
        /// constructor argument, and keys strings to sets of strings.
        /// </summary>
        private static readonly BoundedCache<string, HashSet<string>> Cache = new BoundedCache<string, HashSet<string>>(16384);
    }
}
