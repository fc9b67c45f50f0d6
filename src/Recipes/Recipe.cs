/*
 * Immutable recipe holding a decimal serving count, ingredient food items, a completeness flag and
 * notes.
 */
namespace Recipes;

public sealed record Recipe(
    decimal Servings,
    IReadOnlyList<FoodItem> Ingredients,
    bool IsComplete,
    IReadOnlyList<string> Notes);
