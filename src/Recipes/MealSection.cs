/*
 * Immutable section with id, title, note and timing, holding a list of food lookup requests.
 */
namespace Recipes;

public sealed record MealSection(
    int Id,
    string Title,
    string Note,
    ParsedIngredientLine Timing,
    IReadOnlyList<FoodLookupRequest> Items);
