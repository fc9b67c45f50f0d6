/*
 * Immutable record of a food's identity, unit, decimal nutrient figures, verified flag and tags.
 */
namespace Recipes;

public sealed record FoodItem(
    string Code,
    string Name,
    string Unit,
    decimal Calories,
    decimal Protein,
    decimal Carbohydrates,
    decimal Fat,
    bool IsVerified,
    IReadOnlyList<string> Tags);
