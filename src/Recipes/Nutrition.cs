using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Paprika.Shared.Nutrition;

namespace Recipes;

/// <summary>
/// An ingredient identified on a line, with its measured parts and the spans of text
/// that name it.
/// </summary>
public sealed record Ingredient2(
    int IngredientId,
    string Name,
    IReadOnlyList<int> Indices,
    IReadOnlyList<MeasuredItem> Parts,
    IReadOnlyList<IngredientSpan> Primary,
    IReadOnlyList<IngredientSpan> Secondary,
    IReadOnlyList<IngredientSpan> Tertiary,
    float Amount)
{
    /// <summary>
    /// Defaults to the Name passed to the constructor; an init value or a "label" property in JSON
    /// replaces it.
    /// </summary>
    public string Label { get; init; } = Name;

    /// <summary>
    /// Empty rather than null by default, so readers can enumerate without null checks when the
    /// property is absent.
    /// </summary>
    public IReadOnlyList<IngredientSpan> Extras { get; init; } = System.Array.Empty<IngredientSpan>();

    public IReadOnlyList<string> Tags { get; init; } = System.Array.Empty<string>();

    public IReadOnlyList<string> Aliases { get; init; } = System.Array.Empty<string>();
}

/// <summary>
/// A cluster of ingredients from one line, with the kind of grouping that binds them.
/// </summary>
public sealed record IngredientGroup(
    IngredientGroupKind Kind,
    IReadOnlyList<Ingredient2> Items,
    float Amount);

/// <summary>
/// One parsed recipe line.
/// </summary>
public sealed record ParsedIngredientLine(
    string Text,
    LineKind Kind,
    ParseStatus Status,
    bool IsOptional,
    IReadOnlyList<IngredientSpan> Segments,
    IReadOnlyList<RelationLink> Notes,
    IReadOnlyList<MeasuredItem> Parts,
    IReadOnlyList<IngredientSpan> Extras,
    IReadOnlyList<IngredientGroup> Groups,
    IReadOnlyList<string> Warnings,
    string Source,
    int Position);

/// <summary>
/// Shared base settings. allowIntegerValues lets enums stored as numbers still be read alongside
/// camel-case names.
/// </summary>
internal static class JsonOptions
{
    /// <summary>
    /// Wire-format JSON options. Camel-case property names, case-insensitive reads,
    /// and enums written as camel-case names.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters =
        {
            new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true),
        },
    };
}

public static class NutritionJson
{
    public static string Serialize(ParsedIngredientLine line)
    {
        return JsonSerializer.Serialize(line, SerializerOptions);
    }

    public static ParsedIngredientLine Deserialize(string json)
    {
        // Input that is the JSON literal null yields null here; it throws instead so callers
        // always get a line.
        return JsonSerializer.Deserialize<ParsedIngredientLine>(json, SerializerOptions)
               ?? throw new System.IO.InvalidDataException("RecipeLine JSON deserialized to null.");
    }

    /// <summary>
    /// Builds a copy of the shared options so null-omitting can be added without changing
    /// JsonOptions.Options, which other callers may already use and which cannot be changed once
    /// used. Null properties are left out of the output.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonOptions.Options)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };
}
