namespace Paprika.Shared.Nutrition;

/// <summary>The tokenizer section of a model manifest.</summary>
public sealed record TokenizerManifest(
    string Type,
    bool Lowercase,
    bool StripAccents,
    bool CleanText,
    bool TokenizeChineseChars,
    string ContinuingSubwordPrefix,
    int MaxInputCharactersPerWord,
    SpecialTokenIds SpecialTokenIds,
    string? VocabularySha256,
    string? DefinitionSha256);

/// <summary>Vocabulary ids of the special tokens.</summary>
public sealed record SpecialTokenIds(long Pad, long Unknown, long Classification, long Separator);

/// <summary>Tokenizer kinds a manifest may name.</summary>
public static class ModelTokenizerType
{
    public const string BertWordPiece = "bert_wordpiece";
}

/// <summary>Default confidence thresholds of a model, each in [0, 1].</summary>
public sealed record ConfidenceThresholds(float SpanWarning, float Relation);
