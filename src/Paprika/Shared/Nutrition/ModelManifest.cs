/*
 * Reads a model manifest from JSON and rejects it unless it fits one of the supported schema
 * versions 2 through 5. The path overload opens the file and hands the stream to the stream
 * overload. That overload deserializes with shared options, then checks the fields in order:
 * version, sequence length, offset encoding, output names, and finally the kind lists and bounds
 * that depend on the version. Each failed check throws InvalidDataException, and a manifest that
 * passes every check is returned unchanged.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Recipes;

namespace Paprika.Shared.Nutrition;

/// <summary>
/// Fields from MaxSemanticObjects onward are optional here but become mandatory through Load's
/// checks once the schema version reaches 4 or 5.
/// </summary>
public sealed record ModelManifest(
    int SchemaVersion,
    string ModelVersion,
    int MaxSequenceLength,
    TokenizerManifest Tokenizer,
    IReadOnlyList<string> OutputNames,
    ConfidenceThresholds ConfidenceThresholds,
    IReadOnlyList<string> BioLabels,
    IReadOnlyList<string> UnitKinds,
    IReadOnlyList<string> ModifierKinds,
    IReadOnlyList<string> RelationKinds,
    IReadOnlyList<string> LineKinds,
    IReadOnlyList<string> QuantityKinds,
    string OffsetEncoding,
    int? MaxSemanticObjects = null,
    int? MaxGroupMembers = null,
    IReadOnlyList<string>? ModifierSubtypes = null,
    int? AnnotationSchemaVersion = null,
    IReadOnlyList<string>? ObjectKinds = null,
    IReadOnlyList<string>? RichRelationKinds = null)
{
    /// <summary>Load and validate a manifest. Fails loudly on anything malformed.</summary>
    public static ModelManifest Load(string path)
    {
        // The using declaration disposes the file stream only after the stream overload has
        // finished reading and validating.
        using var stream = File.OpenRead(path);
        return Load(stream);
    }

    public static ModelManifest Load(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // A JSON document that deserializes to null, such as the literal null, is reported as an
        // empty manifest.
        var manifest = JsonSerializer.Deserialize<ModelManifest>(stream, JsonOptions.Options)
            ?? throw new InvalidDataException("The model manifest is empty.");

        if (manifest.SchemaVersion is not (2 or 3 or 4 or 5))
            throw new InvalidDataException($"Unsupported model manifest schema version {manifest.SchemaVersion}.");
        // Three is the floor: one [CLS] token, one [SEP] token and at least one content token.
        if (manifest.MaxSequenceLength < 3)
            throw new InvalidDataException("The model's maximum sequence length is too small for [CLS]/[SEP] plus content.");
        // The comparison is ordinal but ignores case, so an upper-case spelling of the same
        // encoding name also passes.
        if (!string.Equals(manifest.OffsetEncoding, "unicode_code_point_half_open", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The model manifest declares an unsupported offset encoding.");

        // The default arm can only mean version 5, because the earlier check already rejected
        // anything outside 2 to 5.
        var expectedOutputs = manifest.SchemaVersion switch
        {
            2 => new[] { "emissions", "end_emissions", "cooking_mode_emissions", "cooking_mode_end_emissions" },
            3 => new[] { "emissions", "end_emissions", "relations", "cooking_mode_emissions", "cooking_mode_end_emissions" },
            4 => new[] { "emissions", "end_emissions", "relations", "cooking_mode_end_emissions", "objects", "row_starts", "closure", "memberships", "semantic_groups" },
            _ => new[] { "emissions", "end_emissions", "relations", "semantic_closure", "cooking_mode_end_emissions", "objects", "row_starts", "closure", "memberships", "semantic_groups" },
        };
        // SequenceEqual compares order as well as contents, so the right names in a different
        // order are still rejected.
        if (!manifest.OutputNames.SequenceEqual(expectedOutputs))
            throw new InvalidDataException("The model manifest output names do not match its schema version.");
        if (manifest.SchemaVersion >= 3 && (manifest.ModifierKinds is null || manifest.ModifierKinds.Count == 0))
            throw new InvalidDataException("A schema >= 3 model manifest requires non-empty modifier kinds.");
        if (manifest.SchemaVersion >= 4 &&
            (manifest.MaxSemanticObjects is not > 0 || manifest.MaxGroupMembers is not > 0
             || manifest.ObjectKinds is not { Count: > 0 } || manifest.RichRelationKinds is not { Count: > 0 }))
            throw new InvalidDataException("A schema >= 4 model manifest requires semantic-decode bounds and kind sets.");
        // ModifierKinds cannot be null here, because the schema-3-and-up check above already
        // rejected that.
        if (manifest.SchemaVersion == 5 &&
            (manifest.AnnotationSchemaVersion != 4
             || manifest.ModifierSubtypes is not { Count: > 0 }
             || !manifest.ModifierKinds.SequenceEqual(
                    ["full_modifiers", "varied_modifiers", "non_recipe"])
             || !manifest.ModifierSubtypes.SequenceEqual(
                    ["expanded_gerds_modifiers_1", "default_recipe_ontology_modifiers_1", "mediterranean_modifiers_1",
                     "fodmap_modifiers_1", "custom_foods_modifiers_1", "custom_modifiers_1"])))
            throw new InvalidDataException("A schema 5 model manifest requires the closed modifier taxonomy, not a 2-kind stub.");
        // A missing thresholds object skips this check, and the bounds are inclusive, so 0 and 1
        // themselves pass.
        if (manifest.ConfidenceThresholds is { } thresholds &&
            (thresholds.SpanWarning is < 0 or > 1 || thresholds.Relation is < 0 or > 1))
            throw new InvalidDataException("A model confidence threshold is outside [0, 1].");

        return manifest;
    }
}
