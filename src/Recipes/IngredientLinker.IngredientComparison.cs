/*
 * Compares and merges parsed ingredient parts and their text. Equality checks look at role,
 * quantity, ingredient text and unit, and merging collapses duplicate parts or words. The parser
 * pulls normalized tags and a core phrase from one line using patterns fetched from
 * ResourceStrings. The methods share no state and can be called in any order.
 */
using Paprika.Shared.Nutrition;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;

namespace Recipes
{
    public static partial class IngredientLinker
    {
        /// <summary>
        /// Two parts match only if role, quantity, ingredient text, unit and the ordered secondary
        /// tag texts all agree. A null Ingredient on both sides counts as equal.
        /// </summary>
        internal static bool IsSameIngredient(MeasuredItem left, MeasuredItem right)
        {
            if (left.Role != right.Role
                || left.Quantity != right.Quantity
                || left.Ingredient?.Text != right.Ingredient?.Text
                || left.Ingredient?.Unit != right.Ingredient?.Unit)
            {
                return false;
            }

            // The comparison is order-sensitive, so tags [a, b] and [b, a] do not match.
            return left.Secondary.Select(static tag => tag.Text).SequenceEqual(right.Secondary.Select(static tag => tag.Text));
        }

        internal static IReadOnlyList<MeasuredItem> DistinctIngredients(IEnumerable<MeasuredItem> parts)
        {
            // DistinctBy keeps the first part for each (role, quantity name, ingredient text) key.
            MeasuredItem[] distinctParts = [.. parts.DistinctBy(static part => (part.Role, part.Quantity.Name, part.Ingredient?.Text))];
            // When any part carries a quantity or measurement, adjective parts are dropped from
            // the result.
            if (distinctParts.Any(static part => part.Role is MeasurementRole.Quantity or MeasurementRole.Measurement))
            {
                distinctParts = [.. distinctParts.Where(static part => part.Role is not MeasurementRole.Adjective)];
            }

            return distinctParts;
        }

        /// <summary>
        /// If either string has no words, primary is returned unchanged. Otherwise the first
        /// secondary word is skipped when there are several, and words already in primary are
        /// ignored regardless of case. Example: "red onion" and "large red onions" give "red onion
        /// onions".
        /// </summary>
        internal static string MergeWords(string primary, string secondary)
        {
            List<string> primaryParts = [.. primary.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)];
            string[] secondaryParts = secondary.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (primaryParts.Count == 0 || secondaryParts.Length == 0)
            {
                return primary;
            }

            primaryParts.AddRange(secondaryParts
                .Skip(secondaryParts.Length > 1 ? 1 : 0)
                .Where(part => !primaryParts.Contains(part, StringComparer.OrdinalIgnoreCase)));
            return string.Join(' ', primaryParts);
        }

        internal static string UnionWordsIgnoreCase(string text, string modifiers)
        {
            IEnumerable<string> parts = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Concat(modifiers.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            // The first casing seen wins: "Salt pepper" plus "PEPPER fresh" gives "Salt pepper
            // fresh".
            return string.Join(' ', parts.Distinct(StringComparer.OrdinalIgnoreCase));
        }

        internal static string? ParseIngredientLine(string value)
        {
            Match match = Regex.Match(value, ResourceStrings.Lookup(159294), RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return null;
            }

            var preservationTags = new List<string>();
            foreach (Match tag in Regex.Matches(match.Groups[ResourceStrings.Lookup(159416)].Value, ResourceStrings.Lookup(159411), RegexOptions.IgnoreCase))
            {
                string cleaned = Regex.Replace(tag.Value.ToLowerInvariant(), ResourceStrings.Lookup(159073), "");
                // Each cleaned tag either maps to a looked-up canonical string or is dropped
                // (null). Some tags map to themselves, others to a different string.
                string? normalized = cleaned == ResourceStrings.Lookup(159000) ? ResourceStrings.Lookup(159000)
                    : cleaned == ResourceStrings.Lookup(158993) ? ResourceStrings.Lookup(158993)
                    : cleaned == ResourceStrings.Lookup(158982) ? ResourceStrings.Lookup(159032)
                    : cleaned == ResourceStrings.Lookup(158977) ? ResourceStrings.Lookup(159024)
                    : null;

                // Tags are deduplicated while keeping first-seen order.
                if (normalized is not null && !preservationTags.Contains(normalized))
                {
                    preservationTags.Add(normalized);
                }
            }

            // Surrounding spaces, commas and semicolons are trimmed, and inner whitespace is
            // collapsed to single spaces.
            string core = string.Join(' ', match.Groups[ResourceStrings.Lookup(159016)].Value.Trim(' ', ',', ';').Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            // The line is rejected if it has no tags or an empty core, or if the core still
            // matches the tag pattern or the other pattern.
            if (preservationTags.Count == 0 || core.Length == 0
                || Regex.IsMatch(core, ResourceStrings.Lookup(159013), RegexOptions.IgnoreCase)
                || Regex.IsMatch(core, ResourceStrings.Lookup(159411), RegexOptions.IgnoreCase))
            {
                return null;
            }

            return string.Join(' ', preservationTags.Append(core));
        }

        internal static bool HasSameMeasurements(Ingredient2 left, Ingredient2 right)
        {
            (MeasurementRole Role, string Text, string Presentation)[] leftUnits = [.. left.Parts.Select(static part => (part.Role, part.Quantity.Name, part.Ingredient?.Text)).Distinct()];
            (MeasurementRole Role, string Text, string Presentation)[] rightUnits = [.. right.Parts.Select(static part => (part.Role, part.Quantity.Name, part.Ingredient?.Text)).Distinct()];
            // An empty left side always yields false, even if the right side is empty too. The
            // deduplicated units must match in the same order.
            return leftUnits.Length != 0 && leftUnits.AsSpan().SequenceEqual(rightUnits);
        }
    }
}
