/*
 * Declares four positional records that only hold data; being records, they compare by value.
 */
using System.Collections.Generic;
using Paprika.Shared.Nutrition;

namespace Recipes;

/// <summary>
/// Equality compares the list members by reference, so two lines whose lists have equal contents
/// still differ.
/// </summary>
public sealed record NutritionLine(
    int Position,
    string Text,
    LineKind Kind,
    bool IsOptional,
    IReadOnlyList<IngredientSpan> Ingredients,
    IReadOnlyList<Measurement> Equipment,
    IReadOnlyList<SemanticObject> Allergens,
    IReadOnlyList<RichRelation> Labels,
    string Comment);

/// <summary>
/// Omitted bounds stay null, not zero.
/// </summary>
public sealed record QuantityValue(
    string Name,
    QuantityKind Kind,
    decimal? Amount = null,
    decimal? Minimum = null,
    decimal? Maximum = null);

public sealed record MeasuredItem(
    MeasurementRole Role,
    QuantityValue Quantity,
    IngredientSpan? Ingredient,
    IReadOnlyList<IngredientSpan> Primary,
    IReadOnlyList<IngredientSpan> Secondary,
    int QuantitySpanId,
    float Weight = 1f);

public sealed record RelationLink(
    int SourceId,
    int TargetId,
    RelationKind Kind,
    float Weight);
