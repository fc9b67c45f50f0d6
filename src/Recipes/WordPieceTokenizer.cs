/*
 * Turns text into fixed-length BERT-style model inputs using a WordPiece vocabulary. The
 * constructor maps vocabulary lines to ids and checks the special tokens against the tokenizer
 * settings. The static loaders read the vocabulary from a file, or from streams after SHA-256
 * checks against a model manifest. Encode first runs BasicTokenize, which splits text into words
 * and single-rune punctuation or CJK spans carrying UTF-8 byte offsets. It then runs
 * WordPieceSplit, which breaks each word into greedy longest-match vocabulary pieces, and finally
 * wraps the pieces in [CLS] and [SEP] and pads them to the maximum length.
 */
using System.IO;
using System.Text;

namespace Recipes;

public sealed class WordPieceTokenizer
{
    /// <summary>
    /// Maps each vocabulary term, compared ordinally, to its zero-based position in the term
    /// sequence; that position is the id given to the model.
    /// </summary>
    private readonly Dictionary<string, long> _vocab;
    /// <summary>
    /// Total token slots per encoded sequence, counting [CLS] and [SEP]; every array Encode returns
    /// has exactly this length.
    /// </summary>
    private readonly int _maxSequenceLength;
    private readonly Paprika.Shared.Nutrition.TokenizerManifest _configuration;

    public WordPieceTokenizer (IEnumerable<string> vocabularyTerms, int maxSequenceLength = 64, Paprika.Shared.Nutrition.TokenizerManifest? tokenizerManifest = null)
    {
        // ToDictionary throws on a repeated term, so a vocabulary with duplicate lines fails
        // construction.
        _vocab = vocabularyTerms.Select( (term, index) => (term, index)).ToDictionary( x => x.term, x => (long) x.index, StringComparer.Ordinal);
        _maxSequenceLength = maxSequenceLength;

        // Required special tokens
        string[] required = ["[UNK]", "[CLS]", "[SEP]", "[PAD]"];
        foreach  (string req in required)
        {
            if (!_vocab.ContainsKey(req))
            {
                throw new ArgumentException($"Vocabulary must contain required special token: {req}", nameof(vocabularyTerms));
            }
        }

        // Without a manifest, all four flags are true, continuation pieces use "##", words are
        // limited to 100 characters, and the special ids come straight from the vocabulary, so the
        // check below passes.
        _configuration = tokenizerManifest ?? new Paprika.Shared.Nutrition.TokenizerManifest( Paprika.Shared.Nutrition.ModelTokenizerType.BertWordPiece, true, true, true, true, "##", 100, new Paprika.Shared.Nutrition.SpecialTokenIds(_vocab["[PAD]"], _vocab["[UNK]"], _vocab["[CLS]"], _vocab["[SEP]"]), null, null);

        if (!string.Equals(_configuration.Type, Paprika.Shared.Nutrition.ModelTokenizerType.BertWordPiece, StringComparison.Ordinal))
        {
            throw new ArgumentException("Only BERT WordPiece tokenizer is supported", nameof(tokenizerManifest));
        }

        var specialIds = _configuration.SpecialTokenIds;
        // A supplied manifest must agree with the vocabulary: if [PAD] is the first line (id 0)
        // but the manifest says Pad is 1, construction fails.
        if (_vocab["[PAD]"] != specialIds.Pad ||
            _vocab["[UNK]"] != specialIds.Unknown ||
            _vocab["[CLS]"] != specialIds.Classification ||
            _vocab["[SEP]"] != specialIds.Separator)
        {
            throw new ArgumentException("Tokenizer manifest special token IDs do not match the vocabulary", nameof(vocabularyTerms));
        }
    }

    public static WordPieceTokenizer LoadVocabulary (string vocabularyPath, int maxSequenceLength = 64)
    {
        // ReadLines is lazy, but the constructor enumerates it fully; blank lines are kept and
        // each still uses up an id.
        var terms = File.ReadLines(vocabularyPath);
        return new WordPieceTokenizer(terms, maxSequenceLength);
    }

    public static WordPieceTokenizer LoadFromPaths (string vocabularyPath, string tokenizerPath, Paprika.Shared.Nutrition.ModelManifest modelManifest)
    {
        // Both streams are disposed only after LoadFromStreams has read them completely.
        using var vocabularyStream = File.OpenRead(vocabularyPath);
        using var tokenizerStream = File.OpenRead(tokenizerPath);
        return LoadFromStreams(vocabularyStream, tokenizerStream, modelManifest);
    }

    public static WordPieceTokenizer LoadFromStreams (Stream vocabularyStream, Stream tokenizerStream, Paprika.Shared.Nutrition.ModelManifest modelManifest)
    {
        ArgumentNullException.ThrowIfNull(vocabularyStream);
        ArgumentNullException.ThrowIfNull(tokenizerStream);
        ArgumentNullException.ThrowIfNull(modelManifest);

        // The vocabulary is buffered once so that the same bytes are both hashed and parsed.
        var vocabularyBytes = ReadAllBytes(vocabularyStream);
        var expectedVocabularySha256 = modelManifest.Tokenizer.VocabularySha256 ?? throw new InvalidDataException("Model manifest does not contain a vocabulary SHA256.");
        var actualVocabularySha256 = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(vocabularyBytes));
        // Hex case is ignored, so the manifest may store the digest in upper or lower case.
        if (!string.Equals(expectedVocabularySha256, actualVocabularySha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Model files do not match model manifest hashes.");
        }

        // The tokenizer definition is only hashed; the settings actually used come from
        // modelManifest.Tokenizer.
        var tokenizerBytes = ReadAllBytes(tokenizerStream);
        var expectedTokenizerSha256 = modelManifest.Tokenizer.DefinitionSha256 ?? throw new InvalidDataException("Model manifest does not contain a tokenizer SHA256.");
        var actualTokenizerSha256 = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(tokenizerBytes));
        if (!string.Equals(expectedTokenizerSha256, actualTokenizerSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Model files do not match model manifest hashes.");
        }

        // The sequence length and settings come from the manifest, and the constructor then checks
        // the manifest's special ids against this vocabulary.
        return new WordPieceTokenizer(ReadNonEmptyLines(vocabularyBytes), modelManifest.MaxSequenceLength, modelManifest.Tokenizer);
    }

    private static byte[] ReadAllBytes (Stream stream)
    {
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Returns every line, empty ones included, so each line position matches its id; a UTF-8
    /// byte-order mark is skipped.
    /// </summary>
    private static IReadOnlyList<string> ReadNonEmptyLines (byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        List<string> lines = [];
        while (reader.ReadLine() is { } line)        
        {
            lines.Add(line);
        }

        return lines;
    }

    public OverrideRecord Encode (string text)
    {

        var wordTokens = BasicTokenize(text).SelectMany(WordPieceSplit).ToArray();
        // Two slots are kept for [CLS] and [SEP]; with a length of 8 and 10 pieces, only the first
        // 6 are kept and the flag is true.
        bool truncated = wordTokens.Length > _maxSequenceLength - 2;
        // Offsets of -1 mark tokens that have no span in the input text.
        var limited = new List<SourceToken> { new(_vocab["[CLS]"], "[CLS]", -1, -1, true) };
        limited.AddRange(wordTokens.Take(_maxSequenceLength - 2));
        limited.Add(new SourceToken(_vocab["[SEP]"], "[SEP]", -1, -1, true));

        // Pad
        var inputIds = Enumerable.Repeat(_vocab["[PAD]"], _maxSequenceLength).ToArray();
        // The attention mask is 1 for [CLS], the pieces and [SEP], and 0 for padding; token type
        // ids stay all zero because there is a single segment.
        var attentionMask = new long[ _maxSequenceLength];
        var tokenTypeIds = new long[ _maxSequenceLength];

        for (var i = 0; i < limited.Count; i++)
        {
            inputIds[i] = limited[i].Id;
            attentionMask[i] = 1;
        }

        // Pads the source-token list as well, so it lines up slot for slot with inputIds.
        for (var i = limited.Count; i < _maxSequenceLength; i++)
        {
            limited.Add(new SourceToken(_vocab["[PAD]"], "[PAD]", -1, -1, true));
        }

        return new(
            inputIds,
            attentionMask,
            tokenTypeIds,
            limited,
            truncated
        );
    }

    private IEnumerable<TokenSpan> BasicTokenize (string text)
    {
        var raw = new List<(string Text, int Start, int End, bool ForceBoundary)>();
        // Start and End offsets are UTF-8 byte positions in the input, not char indexes.
        var byteOffset = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            var source = rune.ToString();
            var byteCount = Encoding.UTF8.GetByteCount(source);
            var category = Rune.GetUnicodeCategory(rune);

            // Tab, LF and CR are exempt from control removal, so they still act as whitespace
            // boundaries below.
            bool isWhitespace = rune.Value is 9 or 10 or 13;
            bool isOmittedControl = _configuration.CleanText &&
                                (rune.Value is 0 or 0xFFFD || (category == System.Globalization.UnicodeCategory.Control && !isWhitespace));

            if (isOmittedControl)
            {
                // Removed characters still advance the offset, so later spans keep pointing at the
                // original bytes.
                byteOffset += byteCount;
                continue;
            }

            bool isWhitespaceToken = Rune.IsWhiteSpace(rune) || category == System.Globalization.UnicodeCategory.SpaceSeparator;
            // Treats ASCII symbols such as $, + and ^ as punctuation, as well as every Unicode
            // punctuation category.
            bool isPunctuation = rune.Value is >= 33 and <= 47 or >= 58 and <= 64 or >= 91 and <= 96 or >= 123 and <= 126
                                 || category is >= System.Globalization.UnicodeCategory.ConnectorPunctuation
                                    and <= System.Globalization.UnicodeCategory.OtherPunctuation;

            // Lowercasing and accent stripping apply per rune; a rune can map to several chars or
            // to none.
            var emitted = _configuration.Lowercase ? source.ToLowerInvariant() : source;
            if (_configuration.StripAccents)
            {
                emitted = RemoveAccents(emitted);
            }

            var forceBoundary = isWhitespaceToken || isPunctuation;
            if (_configuration.TokenizeChineseChars && IsChineseChar(rune.Value))
            {
                forceBoundary = true;
            }

            raw.Add((emitted, byteOffset, byteOffset + byteCount, ForceBoundary: forceBoundary));
            byteOffset += byteCount;
        }

        // For "Hi, 你好" with Chinese splitting on, the spans are "Hi" at bytes 0–2, "," at 2–3, 你
        // at 4–7 and 好 at 7–10; the space at byte 3 is dropped.
        var current = new List<(string Text, int Start, int End)> { };
        foreach (var token in raw)
        {
            if (token.ForceBoundary)
            {
                if (current.Count > 0)
                {
                    yield return Combine(current);
                    current.Clear();
                }

                // Whitespace boundary runes end the current word but produce no span of their own.
                if (!string.IsNullOrWhiteSpace(token.Text))
                {
                    yield return Combine([ (token.Text, token.Start, token.End ) ]);
                }
            }
            else
            {
                current.Add((token.Text, token.Start, token.End));
            }
        }

        if (current.Count > 0)
        {
            yield return Combine(current);
        }
    }

    private IEnumerable<SourceToken> WordPieceSplit (TokenSpan token)
    {
        // The length is counted in UTF-16 chars of the processed text; an overlong word becomes
        // one [UNK] covering its whole span.
        if (token.Text.Length > _configuration.MaxInputCharactersPerWord)
        {
            yield return new SourceToken(_vocab["[UNK]"], "[UNK]", token.Start, token.End, false);
            yield break ;
        }

        var start = 0;
        var pieces = new List<SourceToken>();
        while ( start < token.Text.Length)
        {
            var end = token.Text.Length;
            string? current = null;
            var nextStart = start;
            // Greedy longest match: with "un", "##aff" and "##able" in the vocabulary, "unaffable"
            // splits into un, ##aff, ##able.
            while (end > start)
            {
                var substring = token.Text[start..end];
                if (start > 0)
                {
                    substring = _configuration.ContinuingSubwordPrefix + substring;
                }
                if (_vocab.ContainsKey(substring))
                { 
                    current = substring; 
                    nextStart = end;
                    break;
                }
                end--;                
            }
            // If any position has no match, the pieces found so far are discarded and the whole
            // word becomes one [UNK].
            if (current is null)
            {
                yield return new SourceToken(_vocab["[UNK]"], "[UNK]", token.Start, token.End, false);
                yield break;
            }

            // A piece's byte range runs from its first char's start to its last char's end, so
            // merged multi-byte runes keep exact offsets.
            pieces.Add(new SourceToken(_vocab[current], current, token.TokenStarts[start], token.TokenEnds[ nextStart - 1], false));
            start = nextStart;
        }

        foreach (var piece in pieces)
        {
            yield return piece;
        }
    }

    private static string RemoveAccents (string value)
    {
        // Decomposes the text, drops the non-spacing marks and recomposes the rest, so é becomes
        // e.
        var normalized = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder();
        foreach (var ch in normalized)
        {
            if (char.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                builder.Append(ch);
            }
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Covers the CJK Unified Ideograph blocks and their extensions, plus the CJK Compatibility
    /// Ideograph blocks.
    /// </summary>
    private static bool IsChineseChar(int codepoint) =>
    codepoint is >= 0x4E00 and <= 0x9FFF
            or >= 0x3400 and <= 0x4DBF
            or >= 0x20000 and <= 0x2A6DF
            or >= 0x2A700 and <= 0x2B73F
            or >= 0x2B740 and <= 0x2B81F
            or >= 0x2B820 and <= 0x2CEAF
            or >= 0xF900 and <= 0xFAFF
            or >= 0x2F800 and <= 0x2FA1F;

    /// <summary>
    /// TokenStarts and TokenEnds run parallel to Text and give the source byte range of each char.
    /// </summary>
    private sealed record TokenSpan(
        string Text,
        int Start,
        int End,
        int[] TokenStarts,
        int[] TokenEnds);

    /// <summary>
    /// Every char inherits the byte range of the item it came from; the span runs from the first
    /// char's start to the last char's end.
    /// </summary>
    private static TokenSpan Combine (IEnumerable<(string Text, int Start, int End)> items)
    {
        var buffer = new List<char>();
        var starts = new List<int>();
        var ends = new List<int>();
        foreach (var item in items)
        {
            foreach (var ch in item.Text)
            {
                buffer.Add(ch);
                starts.Add(item.Start);
                ends.Add(item.End);
            }
        }

        return new TokenSpan(
            new string(buffer.ToArray()),
            starts[0],
            ends[^1],
            [.. starts],
            [.. ends]);
    }
}
