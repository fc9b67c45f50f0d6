/*
 * Turns one line of recipe text into a parsed ingredient line by masking parts of the text,
 * encoding it with the tokenizer, labelling the tokens through the job runner and then decoding
 * those labels. The manifest's schema version picks the decoder: version 4 and later goes through
 * NutritionDecoder and IngredientLinker, and older schemas use IngredientLineParser. Each public
 * parse method repeats the same encode-then-run sequence, and the batch methods call the
 * single-line methods for each input. Disposing the parser disposes the job runner it was given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Paprika.Shared.Nutrition;

namespace Recipes;

public sealed class NutritionLineParser : IParser, IDisposable
{
    /// <summary>
    /// Encodes the masked text; the decoders get the same token record along with the unmasked
    /// original text.
    /// </summary>
    private readonly WordPieceTokenizer tokenizer;
    private readonly IJobRunner jobRunner;
    private readonly ModelManifest manifest;
    /// <summary>
    /// Parser for older schemas, built once without a range; ParseWithOptions builds its own ranged
    /// parser instead of using this one.
    /// </summary>
    private readonly IngredientLineParser lineParser;

    public NutritionLineParser(WordPieceTokenizer tokenizer, IJobRunner jobRunner, ModelManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(tokenizer, ResourceStrings.Lookup(39606));
        ArgumentNullException.ThrowIfNull(jobRunner, ResourceStrings.Lookup(37055));
        ArgumentNullException.ThrowIfNull(manifest, ResourceStrings.Lookup(37046));
        this.tokenizer = tokenizer;
        this.jobRunner = jobRunner;
        this.manifest = manifest;
        lineParser = new IngredientLineParser(manifest, null, null);
    }

    /// <summary>
    /// Parses one line with the decoder that fits the manifest's schema version, without any range
    /// context.
    /// </summary>
    public ParsedIngredientLine Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text, ResourceStrings.Lookup(37039));
        OverrideRecord n = tokenizer.Encode(MaskTrailingDimensionPair(text));
        BlockRecord labels = jobRunner.Run(n);

        if (manifest.SchemaVersion >= 4)
        {
            // The decoder is handed the original text, not the masked string that was encoded,
            // along with the tokens and labels.
            NutritionLine p = new NutritionDecoder(manifest).Decode(text, n, labels);
            return IngredientLinker.ToParsedLine(p);
        }

        return lineParser.Parse(text, n, labels);
    }

    /// <summary>
    /// Works like Parse, except that on schemas older than 4 the range's Minimum and Maximum go to
    /// a fresh IngredientLineParser on every call; on schema 4 and later the range is not used.
    /// </summary>
    public ParsedIngredientLine ParseWithOptions(string text, FloatRange context)
    {
        ArgumentNullException.ThrowIfNull(text, ResourceStrings.Lookup(37032));
        ArgumentNullException.ThrowIfNull(context, ResourceStrings.Lookup(44869));
        OverrideRecord n = tokenizer.Encode(MaskTrailingDimensionPair(text));
        BlockRecord labels = jobRunner.Run(n);

        if (manifest.SchemaVersion >= 4)
        {
            NutritionLine p = new NutritionDecoder(manifest).Decode(text, n, labels);
            return IngredientLinker.ToParsedLine(p);
        }

        IngredientLineParser ctxModel = new(manifest, context.Minimum, context.Maximum);
        return ctxModel.Parse(text, n, labels);
    }

    /// <summary>
    /// The collection expression enumerates eagerly, so an exception on one line ends the whole
    /// batch and no partial list is returned.
    /// </summary>
    public IReadOnlyList<ParsedIngredientLine> ParseAll(IEnumerable<string> texts)
    {
        return [.. texts.Select(Parse)];
    }

    public IReadOnlyList<ParsedIngredientLine> ParseAll(IEnumerable<string> texts, FloatRange context)
    {
        ArgumentNullException.ThrowIfNull(texts, ResourceStrings.Lookup(44903));
        ArgumentNullException.ThrowIfNull(context, ResourceStrings.Lookup(44809));
        return [.. texts.Select(t => ParseWithOptions(t, context))];
    }

    /// <summary>
    /// Always uses NutritionDecoder and returns its detailed result, whatever the schema version.
    /// </summary>
    public NutritionLine ParseDetailed(string text)
    {
        ArgumentNullException.ThrowIfNull(text, ResourceStrings.Lookup(44839));
        OverrideRecord n = tokenizer.Encode(MaskTrailingDimensionPair(text));
        BlockRecord labels = jobRunner.Run(n);
        return new NutritionDecoder(manifest).Decode(text, n, labels);
    }

    /// <summary>
    /// Blanks parts of the line before tokenizing while keeping the part before a single qualifying
    /// match. A match qualifies when the normalized text before it is non-empty and equals the
    /// normalized text after it. The second pattern is tried only if the first finds none. Only
    /// exactly one qualifying start triggers masking; zero or several leave the text unchanged.
    /// </summary>
    private static string MaskTrailingDimensionPair(string text)
    {
        List<int> trailingRatioStarts = [];

        foreach (Match match in Regex.Matches(text, ResourceStrings.Lookup(44832)))
        {
            string left = NormalizeText(text[..match.Index]);
            string right = NormalizeText(text[(match.Index + match.Length)..]);
            if (left.Length > 0 && left == right) { trailingRatioStarts.Add(match.Index); }
        }

        if (trailingRatioStarts.Count == 0)
        {
            foreach (Match match in Regex.Matches(text, ResourceStrings.Lookup(45008)))
            {
                string left = NormalizeText(text[..match.Index]);
                string right = NormalizeText(text[(match.Index + match.Length)..]);
                if (left.Length > 0 && left == right) { trailingRatioStarts.Add(match.Index); }
            }
        }

        // The blank run is as long as the suffix's UTF-8 byte count. For an ASCII suffix such as
        // "abc", that gives three spaces, the same as its character count.
        string masked = trailingRatioStarts.Count == 1
            ? text[..trailingRatioStarts[0]]
              + new string(' ', Encoding.UTF8.GetByteCount(text[trailingRatioStarts[0]..]))
            : text;

        // Only the first column/unit match is handled. One named group is blanked, and so is
        // everything from the end of the unit group to the end of the whole match.
        Match unitMatch = ColumnUnitPattern.Match(masked);
        if (!unitMatch.Success)
        {
            return masked;
        }

        char[] chars = masked.ToCharArray();
        Group r = unitMatch.Groups[ResourceStrings.Lookup(47397)];
        Array.Fill(chars, ' ', r.Index, r.Length);
        Group unit = unitMatch.Groups[ResourceStrings.Lookup(47560)];
        Array.Fill(chars, ' ', unit.Index + unit.Length, unitMatch.Index + unitMatch.Length - unit.Index - unit.Length);
        return new string(chars);
    }

    /// <summary>
    /// The parser takes ownership of the job runner; the tokenizer and manifest are not disposed.
    /// </summary>
    public void Dispose() => jobRunner.Dispose();

    private static readonly Regex ColumnUnitPattern = new(
        ResourceStrings.Lookup(47588),
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Trims, lowercases with the invariant culture and then applies a looked-up regex replacement.
    /// The masking step compares text on both sides of a match in this form.
    /// </summary>
    internal static string NormalizeText(string value) =>
        Regex.Replace(value.Trim().ToLowerInvariant(), ResourceStrings.Lookup(46788), ResourceStrings.Lookup(45223));
}
