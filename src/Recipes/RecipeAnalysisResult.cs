/*
 * Immutable result record bundling an analysis status, MealSection ingredients, optional Recipe
 * totals and warning strings.
 */
using System.Collections.Generic;
using Paprika.Shared.Nutrition;

namespace Recipes;
public sealed record RecipeAnalysisResult(
    RecipeAnalysisStatus Status,
    IReadOnlyList<MealSection> Ingredients,
    Recipe? Totals,
    IReadOnlyList<string> Warnings);
