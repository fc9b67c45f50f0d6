/*
 * Combines weighted ingredient nutrient profiles into recipe totals and per-serving values. Each
 * WeightedIngredient carries two percentages, and NutritionAggregator keeps a separate running
 * total for each. It also divides both totals by the serving count. Ingredient3's per-unit amounts
 * and grams are carried along but not read by the aggregator.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Recipes;

public sealed record Ingredient3(
    string Id,
    string Name,
    NutrientAmounts NutrientProfile,
    IReadOnlyDictionary<string, decimal> PerUnitAmounts,
    decimal? Grams = null);

/// <summary>
/// Each percent is divided by 100 when applied, so 50 means half of every nutrient in the profile.
/// </summary>
public sealed record WeightedIngredient(
    Ingredient3 Ingredient,
    decimal PrimaryPercent,
    decimal SecondaryPercent);

public sealed record NutritionSummary(
    IReadOnlyDictionary<string, decimal> Nutrients,
    IReadOnlyDictionary<string, decimal> AlternateNutrients,
    decimal Servings,
    IReadOnlyDictionary<string, decimal> PerServing,
    IReadOnlyDictionary<string, decimal> AlternatePerServing);

public static class NutritionAggregator
{
    /// <summary>
    /// Servings of zero or below throw before any work is done. Values for the same nutrient key
    /// from different ingredients add together. For example, 200 of a nutrient at PrimaryPercent 50
    /// adds 100 to its total, and with 4 servings that is 25 per serving. An empty input gives
    /// empty dictionaries.
    /// </summary>
    public static NutritionSummary Summarize(IEnumerable<WeightedIngredient> masses, decimal servings)
    {
        if (servings <= decimal.Zero)
        {
            throw new ArgumentOutOfRangeException(ResourceStrings.Lookup(39122));
        }
        Dictionary<string, decimal> totals = new(StringComparer.Ordinal);
        Dictionary<string, decimal> energy = new(StringComparer.Ordinal);
        foreach (WeightedIngredient contribution in masses)
        {
            foreach (KeyValuePair<string, decimal> kv in contribution.Ingredient.NutrientProfile.Nutrients)
            {
                // GetValueOrDefault starts a key absent from the totals at zero, so the first
                // ingredient that lists a nutrient just sets it.
                totals[kv.Key] = totals.GetValueOrDefault(kv.Key) + (kv.Value * contribution.PrimaryPercent / 100m);
                energy[kv.Key] = energy.GetValueOrDefault(kv.Key) + (kv.Value * contribution.SecondaryPercent / 100m);
            }
        }
        return new(
            totals,
            energy,
            servings,
            totals.ToDictionary(kv => kv.Key, kv => kv.Value / servings),
            energy.ToDictionary(kv => kv.Key, kv => kv.Value / servings));
    }
}
