/*
 * Wraps a map of nutrient names to decimal amounts as one ingredient's nutrient profile.
 */
using System.Collections.Generic;

namespace Recipes;

public sealed record NutrientAmounts(IReadOnlyDictionary<string, decimal> Nutrients);
