using System.Collections.Generic;
using Paprika.Shared.Nutrition;

namespace Recipes;

/// <summary>
///     A food from the nutrition catalogue, with its serving nutrients, nutrient totals and
///     optional per-nutrient entries and aliases.
/// </summary>
public sealed record Food(
    string Id,
    string Name,
    IReadOnlyList<string> Ingredients,
    NutrientAmounts Serving,
    IReadOnlyDictionary<string, decimal> NutrientTotals,
    decimal? Quantity,
    string Category,
    string? Notes = null,
    IReadOnlyList<FoodNutrient>? NutrientEntries = null,
    IReadOnlyList<FoodAlias>? Aliases = null);

/// <summary>
///     One nutrient line on a <see cref="Food" />: an amount, the nutrient's name, the unit and
///     a value.
/// </summary>
public sealed record FoodNutrient(decimal Amount, string NutrientName, string Unit, decimal Value);

/// <summary>
///     Another name a <see cref="Food" /> is known by: its text, locale, source and an optional
///     weight.
/// </summary>
public sealed record FoodAlias(string Text, string Locale, string Source, decimal? Weight);

/// <summary>
///     One food found for an ingredient: the <see cref="Food" />, the score it earned, how it
///     was matched, the text it matched on and whether the match was exact.
/// </summary>
public sealed record FoodMatch(
    Food Food,
    float Score,
    FoodMatchKind Kind,
    string MatchedText,
    bool IsExact = false);

/// <summary>
///     The outcome of linking an ingredient: the chosen <see cref="Food" />, the candidate
///     matches and the reason, if any, the link should be reviewed.
/// </summary>
public sealed record FoodLinkReview(
    Food Food,
    IReadOnlyList<FoodMatch> Matches,
    FoodLinkReviewReason Reason)
{
    /// <summary>
    /// A review is needed for every reason except None, so adding a new reason value makes the link
    /// count as uncertain without changing this property.
    /// </summary>
    public bool NeedsReview => Reason != FoodLinkReviewReason.None;
}

/// <summary>Links ingredients to catalogue foods.</summary>
public interface IFoodLinker
{
    /// <summary>
    /// maxMatches caps how many candidates the review carries; the default is five.
    /// </summary>
    FoodLinkReview Link(Ingredient2 ingredient, int maxMatches = 5);

    /// <summary>
    /// This default body always returns null, so an implementation that does not override it finds
    /// no food by name, and callers must handle the null result.
    /// </summary>
    public Food? FindFood(string name)
    {
        return null;
    }
}
