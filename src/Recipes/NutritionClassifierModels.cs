using System.Collections.Generic;
using System.Text.Json.Serialization;
using Paprika.Shared.Nutrition;

namespace Recipes;

/// <summary>
/// A labelled span of an ingredient phrase, with its character range and score.
/// </summary>
public sealed record IngredientSpan(
    int Id,
    SpanLabel Label,
    string Text,
    int Start,
    int End,
    float Score,
    UnitKind? Unit = null,
    ModifierKind? Modifier = null,
    ModifierSubtype? ModifierSubtype = null);

/// <summary>
/// A named measurement: quantity and unit as text.
/// </summary>
public sealed record Measurement(
    string Name,
    string Quantity,
    string Unit);

/// <summary>
/// A semantic object with its kind and tags.
/// </summary>
public sealed record SemanticObject(
    string Value,
    SemanticObjectKind Kind,
    IReadOnlyList<string> Tags);

/// <summary>
/// A relation between a source and a target term. The weight is not serialized.
/// </summary>
public sealed record RichRelation(
    string Source,
    string Target,
    RichRelationKind Kind,
    [property: JsonIgnore] float Weight = 1f);
