/*
 * Shared helpers for the partial IngredientLinker. They lowercase and normalize text, singularize
 * words, test whether two words nearly match, split text into tokens with regexes, turn regex
 * character positions into UTF-8 byte offsets, and map unit text to decimal factors. The word sets
 * and regexes are static readonly fields built once when the type initializes and only read
 * afterwards. Each method stands alone and keeps no state between calls, so callers need no
 * particular call order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Recipes;

public static partial class IngredientLinker
{
    /// <summary>
    /// Membership tests ignore case through StringComparer.OrdinalIgnoreCase, and repeated lookup
    /// values collapse into one entry.
    /// </summary>
    private static readonly HashSet<string> knownUnitWords = new(new[]
    {
        ResourceStrings.Lookup(154406), ResourceStrings.Lookup(154402), ResourceStrings.Lookup(154591), ResourceStrings.Lookup(154585),
        ResourceStrings.Lookup(154576), ResourceStrings.Lookup(154571), ResourceStrings.Lookup(154563), ResourceStrings.Lookup(154623),
        ResourceStrings.Lookup(154617), ResourceStrings.Lookup(154611), ResourceStrings.Lookup(154603), ResourceStrings.Lookup(154599),
        ResourceStrings.Lookup(154592), ResourceStrings.Lookup(154522), ResourceStrings.Lookup(154517), ResourceStrings.Lookup(154510),
        ResourceStrings.Lookup(154504), ResourceStrings.Lookup(154500), ResourceStrings.Lookup(154497), ResourceStrings.Lookup(154550),
        ResourceStrings.Lookup(154540), ResourceStrings.Lookup(154537), ResourceStrings.Lookup(154531), ResourceStrings.Lookup(154207),
        ResourceStrings.Lookup(154200), ResourceStrings.Lookup(154192), ResourceStrings.Lookup(154185), ResourceStrings.Lookup(154176),
        ResourceStrings.Lookup(154232), ResourceStrings.Lookup(154226), ResourceStrings.Lookup(154221), ResourceStrings.Lookup(154217),
        ResourceStrings.Lookup(154210), ResourceStrings.Lookup(154142), ResourceStrings.Lookup(154139), ResourceStrings.Lookup(154132),
        ResourceStrings.Lookup(154126), ResourceStrings.Lookup(154120), ResourceStrings.Lookup(154115), ResourceStrings.Lookup(154173),
        ResourceStrings.Lookup(154164), ResourceStrings.Lookup(154158), ResourceStrings.Lookup(154153), ResourceStrings.Lookup(154147),
        ResourceStrings.Lookup(154330), ResourceStrings.Lookup(154324), ResourceStrings.Lookup(154319), ResourceStrings.Lookup(154313),
        ResourceStrings.Lookup(154304), ResourceStrings.Lookup(154362), ResourceStrings.Lookup(154357), ResourceStrings.Lookup(154350),
        ResourceStrings.Lookup(154344), ResourceStrings.Lookup(154338), ResourceStrings.Lookup(154269), ResourceStrings.Lookup(154261),
        ResourceStrings.Lookup(154250), ResourceStrings.Lookup(154245)
    }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Uses the same case-insensitive ordinal comparer as knownUnitWords, so a lookup value in
    /// either case counts as a member.
    /// </summary>
    private static readonly HashSet<string> unitWords = new(
    [
        ResourceStrings.Lookup(154301), ResourceStrings.Lookup(154290), ResourceStrings.Lookup(154283), ResourceStrings.Lookup(154274),
        ResourceStrings.Lookup(153946), ResourceStrings.Lookup(153938), ResourceStrings.Lookup(153932), ResourceStrings.Lookup(153924),
        ResourceStrings.Lookup(153920), ResourceStrings.Lookup(153978), ResourceStrings.Lookup(153972), ResourceStrings.Lookup(153967),
        ResourceStrings.Lookup(153958), ResourceStrings.Lookup(153952), ResourceStrings.Lookup(153883), ResourceStrings.Lookup(153874),
        ResourceStrings.Lookup(153869), ResourceStrings.Lookup(153865), ResourceStrings.Lookup(153861), ResourceStrings.Lookup(153916),
        ResourceStrings.Lookup(153908), ResourceStrings.Lookup(153903), ResourceStrings.Lookup(153894), ResourceStrings.Lookup(154079),
        ResourceStrings.Lookup(154068), ResourceStrings.Lookup(154063), ResourceStrings.Lookup(154055), ResourceStrings.Lookup(154108),
        ResourceStrings.Lookup(154102), ResourceStrings.Lookup(154096)
    ], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Case-insensitive set built once at type initialization; the parse methods below do not
    /// consult it and do their own lowercase comparisons.
    /// </summary>
    private static readonly HashSet<string> MassUnits = new(
    [
        ResourceStrings.Lookup(154091), ResourceStrings.Lookup(154086), ResourceStrings.Lookup(154012), ResourceStrings.Lookup(154003),
        ResourceStrings.Lookup(154001), ResourceStrings.Lookup(153996), ResourceStrings.Lookup(153992), ResourceStrings.Lookup(153989),
        ResourceStrings.Lookup(154047), ResourceStrings.Lookup(154042), ResourceStrings.Lookup(154039), ResourceStrings.Lookup(154028),
        ResourceStrings.Lookup(154018), ResourceStrings.Lookup(154017), ResourceStrings.Lookup(153692), ResourceStrings.Lookup(153686),
        ResourceStrings.Lookup(153681), ResourceStrings.Lookup(153676), ResourceStrings.Lookup(153672), ResourceStrings.Lookup(153666)
    ], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Same construction as MassUnits: ignores case and drops duplicate entries.
    /// </summary>
    private static readonly HashSet<string> VolumeUnits = new(
    [
        ResourceStrings.Lookup(153725), ResourceStrings.Lookup(153720), ResourceStrings.Lookup(153711), ResourceStrings.Lookup(153699),
        ResourceStrings.Lookup(153622), ResourceStrings.Lookup(153610), ResourceStrings.Lookup(153608), ResourceStrings.Lookup(153602),
        ResourceStrings.Lookup(153661), ResourceStrings.Lookup(153655), ResourceStrings.Lookup(153646), ResourceStrings.Lookup(153645),
        ResourceStrings.Lookup(153635), ResourceStrings.Lookup(153814), ResourceStrings.Lookup(153804), ResourceStrings.Lookup(153795),
        ResourceStrings.Lookup(153855), ResourceStrings.Lookup(153844), ResourceStrings.Lookup(153834), ResourceStrings.Lookup(153831),
        ResourceStrings.Lookup(153754), ResourceStrings.Lookup(153742), ResourceStrings.Lookup(153739), ResourceStrings.Lookup(153790),
        ResourceStrings.Lookup(153778), ResourceStrings.Lookup(153774), ResourceStrings.Lookup(153771), ResourceStrings.Lookup(153764),
        ResourceStrings.Lookup(153438), ResourceStrings.Lookup(153437), ResourceStrings.Lookup(153431), ResourceStrings.Lookup(153422),
        ResourceStrings.Lookup(153421), ResourceStrings.Lookup(153412), ResourceStrings.Lookup(153468)
    ], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// All five patterns are compiled once at type initialization with IgnoreCase and
    /// CultureInvariant, so case folding does not depend on the thread's current culture; a
    /// malformed pattern string would surface as a type initialization failure on first use of
    /// IngredientLinker.
    /// </summary>
    private static readonly Regex leadingQuantityPattern = new(
        ResourceStrings.Lookup(153464),
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex EmbeddedQuantityPattern = new(
        ResourceStrings.Lookup(153065), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex QuantityPattern = new(
        ResourceStrings.Lookup(152828), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex UnitAfterQuantityPattern = new(
        ResourceStrings.Lookup(151881), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex ParenthesizedUnitPattern = new(
        ResourceStrings.Lookup(151826), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Lowercases, applies a regex replacement and trims, then strips one plural ending at most;
    /// the length guards keep short words unchanged.
    /// </summary>
    internal static string Singularize(string word)
    {
        word = Regex.Replace(word.ToLowerInvariant(), ResourceStrings.Lookup(151958), ResourceStrings.Lookup(151942)).Trim();
        string stem;
        // Drops the last three characters and appends a replacement suffix, but only for words
        // longer than four characters.
        if (word.EndsWith(ResourceStrings.Lookup(151940), StringComparison.Ordinal) && word.Length > 4)
            return (stem = word).Substring(0, stem.Length - 3) + ResourceStrings.Lookup(151936);
        // Removes a single trailing 's' only when the word is longer than three characters and
        // lacks the excluded ending, so a three-letter word ending in 's' is returned as is.
        if (word.EndsWith('s') && !word.EndsWith(ResourceStrings.Lookup(151998), StringComparison.Ordinal) && word.Length > 3)
            return (stem = word).Substring(0, stem.Length - 1);
        return word;
    }

    /// <summary>
    /// Case-sensitive test for an edit distance of one: either one substituted character at equal
    /// length, or one inserted character.
    /// </summary>
    internal static bool IsNearMatch(string first, string second)
    {
        if (first == second) return true;
        // Words shorter than five characters must match exactly, and a length gap of two or more
        // always fails.
        if (Math.Min(first.Length, second.Length) < 5 || Math.Abs(first.Length - second.Length) > 1)
            return false;
        // After the swap, first is never the longer word, so the loop below can index second at i
        // + 1 without going out of range.
        if (first.Length > second.Length)
            (first, second) = (second, first);
        // The two words are already known to differ here, so requiring exactly one differing
        // zipped pair means a single substitution.
        if (first.Length == second.Length)
            return first.Zip(second).Count(Selectors.Instance.AreDifferentChars) == 1;
        // offset becomes 1 at the first mismatch, which skips the extra character in second; a
        // second mismatch fails. Example: "carrot" and "carrrot" first differ at index 4 ('o'
        // against 'r'), then second[5] is 'o' and 't' matches second[6], so the result is true.
        var offset = 0;
        for (var i = 0; i < first.Length; i++)
        {
            if (first[i] == second[i + offset])
                continue;
            if (offset != 0)
                return false;
            offset = 1;
            if (first[i] != second[i + offset])
                return false;
        }
        // When every character of the shorter word matches, the extra character is the last one in
        // second, as in "flour" and "flours", and the pair still counts as a near match.
        return true;
    }

    /// <summary>
    /// Trims and lowercases before the regex replacement, so the pattern only ever sees lowercase
    /// input.
    /// </summary>
    internal static string NormalizeWhitespace(string text)
    {
        return Regex.Replace(text.Trim().ToLowerInvariant(), ResourceStrings.Lookup(151997), ResourceStrings.Lookup(151993));
    }

    /// <summary>
    /// Trims after the replacement, so whitespace the replacement leaves at either end is removed.
    /// </summary>
    internal static string Simplify(string text)
    {
        return Regex.Replace(text.ToLowerInvariant(), ResourceStrings.Lookup(151991), ResourceStrings.Lookup(151978)).Trim();
    }

    /// <summary>
    /// Equality against the two marker strings is exact and ordinal, applied to the simplified form
    /// of the text.
    /// </summary>
    internal static bool IsEmptyMarker(string text)
    {
        string simplified = Simplify(text);
        return simplified == ResourceStrings.Lookup(151976) || simplified == ResourceStrings.Lookup(151647);
    }

    /// <summary>
    /// Returns the origins of every label in state.Content.Labels that the filter accepts for
    /// target; the ordinal set collapses repeated origins and keeps origins that differ only in
    /// case apart.
    /// </summary>
    private static HashSet<string> CollectMatches(string target, ref SnapshotState state)
    {
        TargetRelationFilter filter = new();
        filter.Target = target;
        return state.Content.Labels.Where(filter.IsTargetRelation).Select(Selectors.Instance.GetRelationOrigin).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Turns a group's character index into a byte offset: it encodes the text before the group as
    /// UTF-8 and adds that byte count to the capture's span start. Example: in "é1", a group at
    /// index 1 follows "é", which is two bytes, so the start moves by 2, not 1. text.Text must be
    /// the same string the group was matched against.
    /// </summary>
    private static int GetByteStart(Group group, ref SpanCapture capture, ref TextCapture text) => capture.CapturedSpan.Start + Encoding.UTF8.GetByteCount(text.Text[..group.Index]);

    /// <summary>
    /// Same calculation as GetByteStart, but over the prefix that also includes the group, which
    /// gives the byte position just past the match.
    /// </summary>
    private static int GetByteEnd(Group group, ref SpanCapture capture, ref TextCapture text) => capture.CapturedSpan.Start + Encoding.UTF8.GetByteCount(text.Text[..(group.Index + group.Length)]);

    /// <summary>
    /// Uses IgnoreCase and CultureInvariant, like the static patterns above, so ad hoc patterns
    /// behave the same way.
    /// </summary>
    internal static bool MatchesPattern(string text, string pattern) => Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Orders the pair by ordinal comparison, so JoinOrdered(a, b) and JoinOrdered(b, a) give the
    /// same key; under ordinal order uppercase letters sort before lowercase ones.
    /// </summary>
    internal static string JoinOrdered(string first, string second) => string.CompareOrdinal(first, second) > 0
        ? second + ResourceStrings.Lookup(151635) + first
        : first + ResourceStrings.Lookup(151635) + second;

    /// <summary>
    /// Lowercases the text, singularizes each regex match through SingularizeMatch and joins the
    /// results with a fixed separator, keeping the match order.
    /// </summary>
    internal static string JoinTokens(string text) => string.Join(ResourceStrings.Lookup(151633), Regex.Matches(text.ToLowerInvariant(), ResourceStrings.Lookup(151631)).Select(Selectors.Instance.SingularizeMatch));

    /// <summary>
    /// Accepts only the ASCII bytes A–Z (65–90), a–z (97–122), 0–9 (48–57) and underscore (95); any
    /// byte of 128 or more, including every byte of a multi-byte UTF-8 character, returns false.
    /// </summary>
    internal static bool IsWordChar(byte value) => value is >= 65 and <= 90 or >= 97 and <= 122 or >= 48 and <= 57 or 95;

    /// <summary>
    /// Trims only at the ends, so inner separators stay: " - Salt, " becomes "salt".
    /// </summary>
    internal static string TrimSeparators(string text) => text.ToLowerInvariant().Trim(' ', '-', '/', ',');

    /// <summary>
    /// Lowercases the text first, so the tokens are always lowercase; the result is empty when
    /// nothing matches.
    /// </summary>
    internal static string[] Tokenize(string text) => Regex.Matches(text.ToLowerInvariant(), ResourceStrings.Lookup(151621)).Select(Selectors.Instance.MatchValue).ToArray();

    /// <summary>
    /// Returns the same array instance when it is empty, when its last word does not end in 's', or
    /// when that word has the excluded ending; otherwise it builds a new array whose last word
    /// loses one character. Unlike Singularize there is no length minimum, so a last word of "s"
    /// becomes empty.
    /// </summary>
    internal static string[] SingularizeLast(string[] words) => words.Length == 0 || !words[^1].EndsWith('s') || words[^1].EndsWith(ResourceStrings.Lookup(151675), StringComparison.Ordinal)
        ? words
        : words[..^1].Concat(new[] { words[^1][..^1] }).ToArray();

    /// <summary>
    /// Trims before the replacement, unlike Simplify, so whitespace the replacement creates at the
    /// ends is kept.
    /// </summary>
    internal static string StripNoise(string text) => Regex.Replace(text.Trim().ToLowerInvariant(), ResourceStrings.Lookup(151670), ResourceStrings.Lookup(151666));

    /// <summary>
    /// Normalizes by trimming, removing trailing periods and lowercasing, then maps to one of five
    /// factors; null or unmatched input gives null. The factors are 0.001, 1, 1000, 28.349523125
    /// and 453.59237, and the last is exactly 16 times the fourth.
    /// </summary>
    internal static decimal? ParseWeightUnit(string unit) => unit?.Trim().TrimEnd('.').ToLowerInvariant() switch
    {
        null => null,
        var s when s == ResourceStrings.Lookup(151664) || s == ResourceStrings.Lookup(151651) || s == ResourceStrings.Lookup(151567) => 0.001m,
        var s when s == ResourceStrings.Lookup(151554) || s == ResourceStrings.Lookup(151608) || s == ResourceStrings.Lookup(151663)
            || s == ResourceStrings.Lookup(151552) || s == ResourceStrings.Lookup(151605) => 1m,
        var s when s == ResourceStrings.Lookup(151587) || s == ResourceStrings.Lookup(151658) || s == ResourceStrings.Lookup(151577) => 1000m,
        var s when s == ResourceStrings.Lookup(151657) || s == ResourceStrings.Lookup(151599) || s == ResourceStrings.Lookup(151768) => 28.349523125m,
        var s when s == ResourceStrings.Lookup(151652) || s == ResourceStrings.Lookup(151612) || s == ResourceStrings.Lookup(151593)
            || s == ResourceStrings.Lookup(151763) => 453.59237m,
        _ => null
    };

    /// <summary>
    /// Uses the same normalization as ParseWeightUnit; its factors 1, 1000, 4.92892159375,
    /// 14.78676478125, 29.5735295625 and 236.5882365 match the values ParseVolumeUnit uses. Each
    /// step is an exact multiple of the one before: ×3, ×2, then ×8.
    /// </summary>
    internal static decimal? ParseDistanceUnit(string unit) => unit?.Trim().TrimEnd('.').ToLowerInvariant() switch
    {
        null => null,
        var s when s == ResourceStrings.Lookup(151754) || s == ResourceStrings.Lookup(151753) || s == ResourceStrings.Lookup(151804)
            || s == ResourceStrings.Lookup(151782) || s == ResourceStrings.Lookup(151706) => 1m,
        var s when s == ResourceStrings.Lookup(151734) || s == ResourceStrings.Lookup(151732) || s == ResourceStrings.Lookup(151726)
            || s == ResourceStrings.Lookup(151714) || s == ResourceStrings.Lookup(159581) => 1000m,
        var s when s == ResourceStrings.Lookup(159560) || s == ResourceStrings.Lookup(159553) || s == ResourceStrings.Lookup(159572) => 4.92892159375m,
        var s when s == ResourceStrings.Lookup(151795) || s == ResourceStrings.Lookup(151694) || s == ResourceStrings.Lookup(159568)
            || s == ResourceStrings.Lookup(159607) => 14.78676478125m,
        var s when s == ResourceStrings.Lookup(159597) || s == ResourceStrings.Lookup(151682) || s == ResourceStrings.Lookup(151720) => 29.5735295625m,
        var s when s == ResourceStrings.Lookup(159564) || s == ResourceStrings.Lookup(159600) => 236.5882365m,
        _ => null
    };

    /// <summary>
    /// Extends the same scale above 236.5882365 by exact doublings to 473.176473 and 946.352946,
    /// then ×4 to 3785.411784; null or unmatched text gives null.
    /// </summary>
    internal static decimal? ParseVolumeUnit(string unit) => unit?.Trim().TrimEnd('.').ToLowerInvariant() switch
    {
        null => null,
        var s when s == ResourceStrings.Lookup(159518) || s == ResourceStrings.Lookup(159511) || s == ResourceStrings.Lookup(159498)
            || s == ResourceStrings.Lookup(159540) || s == ResourceStrings.Lookup(159528) => 1m,
        var s when s == ResourceStrings.Lookup(159696) || s == ResourceStrings.Lookup(159694) || s == ResourceStrings.Lookup(159688)
            || s == ResourceStrings.Lookup(159734) || s == ResourceStrings.Lookup(159729) => 1000m,
        var s when s == ResourceStrings.Lookup(159630) || s == ResourceStrings.Lookup(159623) || s == ResourceStrings.Lookup(159642) => 4.92892159375m,
        var s when s == ResourceStrings.Lookup(159489) || s == ResourceStrings.Lookup(159708) || s == ResourceStrings.Lookup(159677) => 14.78676478125m,
        var s when s == ResourceStrings.Lookup(159638) || s == ResourceStrings.Lookup(159670) => 236.5882365m,
        var s when s == ResourceStrings.Lookup(159517) || s == ResourceStrings.Lookup(159682) || s == ResourceStrings.Lookup(159667) => 473.176473m,
        var s when s == ResourceStrings.Lookup(159512) || s == ResourceStrings.Lookup(159740) || s == ResourceStrings.Lookup(159720) => 946.352946m,
        var s when s == ResourceStrings.Lookup(159715) || s == ResourceStrings.Lookup(159634) || s == ResourceStrings.Lookup(159660) => 3785.411784m,
        _ => null
    };

    /// <summary>
    /// Returns the same five factors as ParseWeightUnit, from its own set of lookup strings.
    /// </summary>
    internal static decimal? ParseMetricPrefix(string unit) => unit?.Trim().TrimEnd('.').ToLowerInvariant() switch
    {
        null => null,
        var s when s == ResourceStrings.Lookup(159652) || s == ResourceStrings.Lookup(159319) || s == ResourceStrings.Lookup(159299) => 0.001m,
        var s when s == ResourceStrings.Lookup(159350) || s == ResourceStrings.Lookup(159340) || s == ResourceStrings.Lookup(159651)
            || s == ResourceStrings.Lookup(159348) || s == ResourceStrings.Lookup(159337) => 1m,
        var s when s == ResourceStrings.Lookup(159255) || s == ResourceStrings.Lookup(159326) || s == ResourceStrings.Lookup(159309) => 1000m,
        var s when s == ResourceStrings.Lookup(159325) || s == ResourceStrings.Lookup(159331) || s == ResourceStrings.Lookup(159244) => 28.349523125m,
        var s when s == ResourceStrings.Lookup(159320) || s == ResourceStrings.Lookup(159344) || s == ResourceStrings.Lookup(159261)
            || s == ResourceStrings.Lookup(159239) => 453.59237m,
        _ => null
    };
}
