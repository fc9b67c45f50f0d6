/*
 * Immutable lookup parameters: an int limit, shared nutrition types as filter, sort, scope, source
 * and locale, two inclusion flags, and tags.
 */
using Paprika.Shared.Nutrition;

namespace Recipes;

public sealed record FoodLookupRequest(
    int Limit,
    Ingredient2 Filter,
    FoodLinkReview Sort,
    Food Scope,
    FoodSelectionSource Source,
    MassResolutionResult Locale,
    bool IncludeBranded,
    bool IncludeRecipes,
    IReadOnlyList<string> Tags);
