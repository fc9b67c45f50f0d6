/*
 * Declares the part of FoodIndex that checks whether a food link review has a linked match, along
 * with private record types that hold aliases, alias tables, alias pairs and match options.
 */
using System.Collections.Generic;
using System.Linq;
using Paprika.Shared.Nutrition;

namespace Recipes;

public sealed partial class FoodIndex : IFoodLinker
{
    internal static bool HasMatchingFood(FoodLinkReview review)
    {
        var filter = new LinkedItemFilter { ExpectedLink = review };
        // The Food null check runs first, so Matches is enumerated and IsLinkedEntry called only
        // when the review carries a food; an empty Matches yields false.
        return filter.ExpectedLink.Food is not null && filter.ExpectedLink.Matches.Any(filter.IsLinkedEntry);
    }

    private sealed record FoodAlias(
        long Id,
        string Name,
        string Term,
        string Replacement,
        FoodMatchKind MatchKind,
        string Qualifier,
        string AliasSource,
        string Locale,
        string Category,
        int? Weight);

    private sealed record AliasTable(
        Food Item,
        IReadOnlyDictionary<string, string> Lookup,
        int Rank);

    private sealed record AliasPair(
        string Locale,
        string Translation);

    private sealed record MatchOptions(
        FoodMatch Item,
        string Locale,
        bool IsEnabled,
        bool IsCaseSensitive,
        bool IsExact,
        bool IsPlural,
        bool IsSynonym,
        bool IsSubstring,
        int MinLength,
        int MaxLength,
        bool IsStrict,
        int Rank,
        string Category);
}
