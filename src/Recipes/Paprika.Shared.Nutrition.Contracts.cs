/*
 * Turns a free-text ingredient amount into a QuantityValue. ParseIngredientQuantity first
 * normalizes the text: it maps dash, slash and superscript variants to ASCII, strips leading
 * bullets, dashes and dots, and strips ordinal suffixes. It then tries unicode mixed numbers,
 * hyphenated mixed fractions, a single number and a range, in that order, and falls back to
 * Missing or Unknown. TryParseNumber is the shared recursive scalar parser. It tries fixed words,
 * plain decimals, spelled numbers, sums, fractions and vulgar-fraction characters, and the first
 * match wins. The static regexes and lookup tables are only read after initialization.
 */
using System.Collections.Generic;
using System.Linq;

namespace Recipes
{
    public static partial class AmountParser
    {
        /// <summary>
        /// The original input is kept in every result, and normalization works on a copy. A null
        /// input throws at Trim.
        /// </summary>
        public static QuantityValue ParseIngredientQuantity(string input)
        {
            // Every dash variant becomes '-', so the later patterns only need to match the ASCII
            // hyphen.
            var text = input.Trim().ToLowerInvariant().Replace('–', '-').Replace('—', '-').Replace('−', '-');
            text = text.Replace('⁄', '/').Replace('∕', '/').Replace('\\', '/');
            text = System.Text.RegularExpressions.Regex.Replace(text, ResourceStrings.Lookup(37106), static match => match.Groups[1].Value + ResourceStrings.Lookup(42748) + match.Groups[2].Value);
            // Characters that are not superscript digits pass through unchanged, because
            // GetValueOrDefault falls back to the character itself.
            text = new string(text.Select(static character => SuperscriptDigits.GetValueOrDefault(character, character)).ToArray());
            text = System.Text.RegularExpressions.Regex.Replace(text, ResourceStrings.Lookup(36997), ResourceStrings.Lookup(36993));
            // Commas become dots only when this looked-up pattern matches, so other commas survive
            // until the trailing TrimEnd below.
            if (System.Text.RegularExpressions.Regex.IsMatch(text, ResourceStrings.Lookup(44925)))
            {
                text = text.Replace(',', '.');
            }

            text = System.Text.RegularExpressions.Regex.Replace(text, ResourceStrings.Lookup(44897), ResourceStrings.Lookup(44815));
            text = System.Text.RegularExpressions.Regex.Replace(text, ResourceStrings.Lookup(44801), ResourceStrings.Lookup(45016));
            text = System.Text.RegularExpressions.Regex.Replace(text, ResourceStrings.Lookup(44957), ResourceStrings.Lookup(44597), System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            text = System.Text.RegularExpressions.Regex.Replace(text, ResourceStrings.Lookup(44595), ResourceStrings.Lookup(44763), System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            // A leading dash is removed only when a digit or vulgar fraction follows it, so "-2"
            // loses its sign and becomes "2".
            text = LeadingBulletRegex().Replace(text, string.Empty);
            text = LeadingDashRegex().Replace(text, string.Empty);
            text = LeadingDotRegex().Replace(text, string.Empty);
            // Removing the suffix after a digit turns "2nd" into "2".
            text = OrdinalSuffixRegex().Replace(text, string.Empty);
            text = AndMixedNumberRegex().Replace(text, ResourceStrings.Lookup(44757));
            // After the rewrites, surrounding whitespace and any trailing semicolons or commas are
            // dropped before matching.
            text = HyphenUnicodeMixedNumberRegex().Replace(text, ResourceStrings.Lookup(44757)).Trim().TrimEnd(';', ',');

            // Example: "2 ½" gives whole 2 plus fraction 0.5, which is 2.5. The optional "and"
            // lets "2 and ½" give the same result.
            var unicodeMixedMatch = UnicodeMixedNumberRegex().Match(text);
            if (unicodeMixedMatch.Success && decimal.TryParse(unicodeMixedMatch.Groups[1].Value, out var unicodeMixedWhole) && UnicodeFractions.TryGetValue(unicodeMixedMatch.Groups[2].Value[0], out var unicodeMixedFraction))
            {
                return new QuantityValue(input, Paprika.Shared.Nutrition.QuantityKind.Scalar, unicodeMixedWhole + unicodeMixedFraction, null, null);
            }

            // This check must run before the range test, or RangeRegex would split "1-1/2" at the
            // hyphen into a range from 1 to 0.5. Here it gives 1 + 1/2 = 1.5, and a zero
            // denominator falls through.
            var hyphenatedMixedMatch = HyphenatedMixedFractionRegex().Match(text);
            if (hyphenatedMixedMatch.Success && decimal.TryParse(hyphenatedMixedMatch.Groups[1].Value, out var hyphenatedWhole) && decimal.TryParse(hyphenatedMixedMatch.Groups[2].Value, out var hyphenatedNumerator) && decimal.TryParse(hyphenatedMixedMatch.Groups[3].Value, out var hyphenatedDenominator) && hyphenatedDenominator != decimal.Zero)
            {
                return new QuantityValue(input, Paprika.Shared.Nutrition.QuantityKind.Scalar, hyphenatedWhole + hyphenatedNumerator / hyphenatedDenominator, null, null);
            }

            // A single number is tried before the range, so text that parses as one value is never
            // split.
            if (TryParseNumber(text, out var singleValue))
            {
                return new QuantityValue(input, Paprika.Shared.Nutrition.QuantityKind.Scalar, singleValue, null, null);
            }

            // Each side goes through TryParseNumber, so words and fractions work on either side.
            // The two bounds are stored as parsed, without reordering, and Value stays null.
            var rangeMatch = RangeRegex().Match(text);
            if (rangeMatch.Success && TryParseNumber(rangeMatch.Groups[1].Value, out var rangeMinimum) && TryParseNumber(rangeMatch.Groups[2].Value, out var rangeMaximum))
            {
                return new QuantityValue(input, Paprika.Shared.Nutrition.QuantityKind.ScalarRange, null, rangeMinimum, rangeMaximum);
            }

            // Only these exact normalized texts count as an explicitly missing amount. Any other
            // leftover text is Unknown, with all numbers null.
            if (text == ResourceStrings.Lookup(44751) || text == ResourceStrings.Lookup(44744) || text == ResourceStrings.Lookup(44740) || text == ResourceStrings.Lookup(44798) || text == ResourceStrings.Lookup(44790) || text == ResourceStrings.Lookup(44785))
            {
                return new QuantityValue(input, Paprika.Shared.Nutrition.QuantityKind.Missing, null, null, null);
            }

            return new QuantityValue(input, Paprika.Shared.Nutrition.QuantityKind.Unknown, null, null, null);
        }

        /// <summary>
        /// Returns false with value 0 when nothing matches. Several branches recurse on part of the
        /// text, and every recursive call receives a shorter string, so the recursion ends.
        /// </summary>
        private static bool TryParseNumber(string text, out decimal value)
        {
            text = text.Trim();
            // When the text starts with the looked-up prefix, the first six characters are
            // dropped, the rest is parsed recursively, and the result is negated.
            if (text.StartsWith(ResourceStrings.Lookup(44408), System.StringComparison.Ordinal) && TryParseNumber(text.Substring(6), out var negatedValue))
            {
                value = -negatedValue;
                return true;
            }

            var inlineFraction = System.Text.RegularExpressions.Regex.Match(text, ResourceStrings.Lookup(43929), System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (inlineFraction.Success && decimal.TryParse(inlineFraction.Groups[2].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var fractionDenominator) && fractionDenominator != decimal.Zero)
            {
                // The whole-number group is optional. When it is absent the whole part is 0, so
                // only the reciprocal of the denominator remains.
                var wholeNumberPortion = inlineFraction.Groups[1].Success ? decimal.Parse(inlineFraction.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 0m;
                // Only the denominator is read, so the numerator is always 1. Example: whole 2 and
                // denominator 4 give 2.25. A zero denominator fails the check above and falls
                // through instead of throwing.
                value = wholeNumberPortion + 1m / fractionDenominator;
                return true;
            }

            // Text must match the pattern and end in '0'. The characters matched by the second
            // pattern are then removed, and the rest must parse as an invariant integer. A failed
            // TryParse leaves value at 0, which later branches overwrite.
            if (System.Text.RegularExpressions.Regex.IsMatch(text, ResourceStrings.Lookup(43940)) && text.EndsWith('0') && decimal.TryParse(System.Text.RegularExpressions.Regex.Replace(text, ResourceStrings.Lookup(43603), ""), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                return true;
            }

            // These fixed words are compared ordinally and exactly. This is safe because the
            // caller has already lowercased the text.
            if (text == ResourceStrings.Lookup(43565) || text == ResourceStrings.Lookup(43238) || text == ResourceStrings.Lookup(43190) || text == ResourceStrings.Lookup(43183) || text == ResourceStrings.Lookup(43174) || text == ResourceStrings.Lookup(46769))
            {
                value = 0.5m;
                return true;
            }

            if (text == ResourceStrings.Lookup(50635) || text == ResourceStrings.Lookup(50687) || text == ResourceStrings.Lookup(50588) || text == ResourceStrings.Lookup(50281))
            {
                value = 0.25m;
                return true;
            }

            if (text == ResourceStrings.Lookup(50187))
            {
                value = 0.75m;
                return true;
            }

            if (text == ResourceStrings.Lookup(50234))
            {
                value = 1.5m;
                return true;
            }

            if (text == ResourceStrings.Lookup(50221) || text == ResourceStrings.Lookup(50219))
            {
                value = decimal.One;
                return true;
            }

            // A match here is a hard stop: it returns false before the decimal, spelled-number and
            // fraction fallbacks below can accept the text.
            if (System.Text.RegularExpressions.Regex.IsMatch(text, ResourceStrings.Lookup(50217)))
            {
                value = default;
                return false;
            }

            // NumberStyles.Number with the invariant culture accepts thousands separators and a
            // leading or trailing sign, so "1,000" gives 1000.
            if (decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                return true;
            }

            // This lookup ignores case, because SpelledNumbers uses OrdinalIgnoreCase.
            if (SpelledNumbers.TryGetValue(text, out value))
            {
                return true;
            }

            var spelledSum = System.Text.RegularExpressions.Regex.Match(text, ResourceStrings.Lookup(50376));
            // The first word must be one of these ten strings and must also map to a whole number
            // in SpelledNumbers. This excludes the 0.5 and 0.25 entries. The remainder is parsed
            // recursively and added, so a word worth 2 plus a remainder worth 0.5 gives 2.5.
            if (spelledSum.Success && new System.Collections.Generic.HashSet<string>(new[]{ResourceStrings.Lookup(50413), ResourceStrings.Lookup(50409), ResourceStrings.Lookup(50405), ResourceStrings.Lookup(50335), ResourceStrings.Lookup(54907), ResourceStrings.Lookup(60334), ResourceStrings.Lookup(60327), ResourceStrings.Lookup(60321), ResourceStrings.Lookup(59995), ResourceStrings.Lookup(59988)}, System.StringComparer.Ordinal).Contains(spelledSum.Groups[1].Value) && SpelledNumbers.TryGetValue(spelledSum.Groups[1].Value, out var whole) && whole == decimal.Truncate(whole) && TryParseNumber(spelledSum.Groups[2].Value, out var remainder))
            {
                value = whole + remainder;
                return true;
            }

            // Only group 1 is parsed, recursively. Whatever else the pattern matched is ignored.
            var numericPlusDecimal = System.Text.RegularExpressions.Regex.Match(text, ResourceStrings.Lookup(59984));
            if (numericPlusDecimal.Success && TryParseNumber(numericPlusDecimal.Groups[1].Value, out value))
            {
                return true;
            }

            var mixedFraction = MixedFractionRegex().Match(text);
            // Example: "1 3/4" gives 1 + 3/4 = 1.75. A zero denominator is rejected and falls
            // through.
            if (mixedFraction.Success && decimal.TryParse(mixedFraction.Groups[1].Value, out var mixedWhole) && decimal.TryParse(mixedFraction.Groups[2].Value, out var mixedNumerator) && decimal.TryParse(mixedFraction.Groups[3].Value, out var mixedDenominator) && mixedDenominator != decimal.Zero)
            {
                value = mixedWhole + mixedNumerator / mixedDenominator;
                return true;
            }

            var fractionMatch = FractionRegex().Match(text);
            // Example: "3/4" gives 0.75. An improper fraction such as "5/4" gives 1.25.
            if (fractionMatch.Success && decimal.TryParse(fractionMatch.Groups[1].Value, out var numerator) && decimal.TryParse(fractionMatch.Groups[2].Value, out var denominator) && denominator != decimal.Zero)
            {
                value = numerator / denominator;
                return true;
            }

            // The first vulgar-fraction character anywhere in the text is used, and anything after
            // it is ignored. Text before it is added as the whole part only if it parses.
            // Otherwise it is dropped, so "2½" gives 2.5 and "x½" gives 0.5.
            var index = text.IndexOfAny(UnicodeFractions.Keys.ToArray());
            if (index >= 0 && UnicodeFractions.TryGetValue(text[index], out var mantissa))
            {
                var localWhole = text.Substring(0, index).Trim();
                value = decimal.TryParse(localWhole, out var localDecimal) ? localDecimal + mantissa : mantissa;
                return true;
            }

            value = default;
            return false;
        }

        /// <summary>
        /// The lazy first group splits at the earliest '-' or whole word "to", and IgnoreCase also
        /// accepts "TO".
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex(@"^(.+?)\s*(?:-|\bto\b)\s*(.+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex RangeRegex();

        [System.Text.RegularExpressions.GeneratedRegex(@"^(\d+)\s+(\d+)\s*/\s*(\d+)$")]
        private static partial System.Text.RegularExpressions.Regex MixedFractionRegex();

        [System.Text.RegularExpressions.GeneratedRegex(@"^(\d+)\s*-\s*(\d+)\s*/\s*(\d+)$")]
        private static partial System.Text.RegularExpressions.Regex HyphenatedMixedFractionRegex();

        [System.Text.RegularExpressions.GeneratedRegex(@"^(\d+)\s*/\s*(\d+)$")]
        private static partial System.Text.RegularExpressions.Regex FractionRegex();

        /// <summary>
        /// One or more leading bullet symbols, plus the whitespace after them, are removed
        /// together.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex(@"^[▢◦•🌿🔺*]+\s*")]
        private static partial System.Text.RegularExpressions.Regex LeadingBulletRegex();

        /// <summary>
        /// The class [¼-¾⅐-⅞] covers ¼, ½ and ¾ plus the vulgar fractions from ⅐ to ⅞. Every
        /// pattern below uses this class.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex(@"^-+\s*(?=\d|[¼-¾⅐-⅞])")]
        private static partial System.Text.RegularExpressions.Regex LeadingDashRegex();

        [System.Text.RegularExpressions.GeneratedRegex(@"^\.(?=[¼-¾⅐-⅞])")]
        private static partial System.Text.RegularExpressions.Regex LeadingDotRegex();

        /// <summary>
        /// The lookbehind requires a digit before the suffix, so words such as "first" are left
        /// alone.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex(@"(?<=\d)(?:st|nd|rd|th)\b")]
        private static partial System.Text.RegularExpressions.Regex OrdinalSuffixRegex();

        [System.Text.RegularExpressions.GeneratedRegex(@"^(\d+)\s*(?:and|&)\s*(\d+\s*/\s*\d+)$")]
        private static partial System.Text.RegularExpressions.Regex AndMixedNumberRegex();

        [System.Text.RegularExpressions.GeneratedRegex("^(\\d+)\\s*-\\s*([¼-¾⅐-⅞])$")]
        private static partial System.Text.RegularExpressions.Regex HyphenUnicodeMixedNumberRegex();

        [System.Text.RegularExpressions.GeneratedRegex("^(\\d+)\\s+(?:and\\s+)?([¼-¾⅐-⅞])$")]
        private static partial System.Text.RegularExpressions.Regex UnicodeMixedNumberRegex();

        /// <summary>
        /// The thirds, sixths, seventh and ninth are decimal quotients rounded to decimal's
        /// precision, so sums built from them are not exact.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<char, decimal> UnicodeFractions = new()
        {
            ['¼'] = 0.25m,
            ['½'] = 0.5m,
            ['¾'] = 0.75m,
            ['⅓'] = 1m / 3m,
            ['⅔'] = 2m / 3m,
            ['⅕'] = 0.2m,
            ['⅖'] = 0.4m,
            ['⅗'] = 0.6m,
            ['⅘'] = 0.8m,
            ['⅙'] = 1m / 6m,
            ['⅚'] = 5m / 6m,
            ['⅐'] = 1m / 7m,
            ['⅑'] = 1m / 9m,
            ['⅒'] = 0.1m,
            ['⅛'] = 0.125m,
            ['⅜'] = 0.375m,
            ['⅝'] = 0.625m,
            ['⅞'] = 0.875m
        };

        private static readonly System.Collections.Generic.Dictionary<char, char> SuperscriptDigits = new()
        {
            ['⁰'] = '0',
            ['¹'] = '1',
            ['²'] = '2',
            ['³'] = '3',
            ['⁴'] = '4',
            ['⁵'] = '5',
            ['⁶'] = '6',
            ['⁷'] = '7',
            ['⁸'] = '8',
            ['⁹'] = '9'
        };

        /// <summary>
        /// The initializer assigns by indexer, so a repeated key would overwrite the earlier entry
        /// rather than throw. Three distinct keys map to 1, and the 0.5 and 0.25 entries are
        /// fractional.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, decimal> SpelledNumbers = new(System.StringComparer.OrdinalIgnoreCase)
        {
            [ResourceStrings.Lookup(59824)] = 0m,
            [ResourceStrings.Lookup(59809)] = 1m,
            [ResourceStrings.Lookup(59482)] = 1m,
            [ResourceStrings.Lookup(59518)] = 1m,
            [ResourceStrings.Lookup(2191)] = 2m,
            [ResourceStrings.Lookup(1827)] = 3m,
            [ResourceStrings.Lookup(2000)] = 4m,
            [ResourceStrings.Lookup(1990)] = 5m,
            [ResourceStrings.Lookup(7726)] = 6m,
            [ResourceStrings.Lookup(7716)] = 7m,
            [ResourceStrings.Lookup(7899)] = 8m,
            [ResourceStrings.Lookup(7829)] = 9m,
            [ResourceStrings.Lookup(7819)] = 10m,
            [ResourceStrings.Lookup(7809)] = 0.5m,
            [ResourceStrings.Lookup(7632)] = 0.25m
        };
    }
}
