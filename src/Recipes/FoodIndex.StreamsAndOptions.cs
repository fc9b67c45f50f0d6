using Microsoft.Data.Sqlite;
namespace Recipes;
public sealed partial class FoodIndex : IFoodLinker
{
    // Lazy lookups over the iterator classes: nothing runs until the result is enumerated.
    private IEnumerable<FoodAlias> StreamFoodsByIds(SqliteConnection connection, IReadOnlyCollection<string> names)
    {
        return new AliasRowEnumerable(-2) { Owner = this, Connection2 = connection, NameList = names };
    }
    private IEnumerable<FoodAlias> StreamFoodsBySet(SqliteConnection connection, IReadOnlySet<string> names)
    {
        return new SetQueryIterator(-2) { Owner = this, Connection = connection, Names = names };
    }
    private IEnumerable<FoodAlias> StreamFoodsByNames(SqliteConnection connection, IReadOnlyCollection<string> names)
    {
        return new AliasRowsByNames(-2) { Owner = this, ConnectionSource = connection, NameList = names };
    }
    private IEnumerable<FoodAlias> StreamFoodsBySearch(SqliteConnection connection, string query, string lookup)
    {
        return new AliasRowsByPrefix(-2) { Owner = this, ConnectionSource = connection, QueryInput = query, LookupInput = lookup };
    }
    private static IEnumerable<string> IterateSegments(Ingredient2 source)
    {
        return new ContainerTokenEnumerable(-2) { SourceInput = source };
    }

    /// <summary>
    /// Scores one food row against the query: the best of the food's allowed aliases by
    /// coverage, then the name rules of the scorers above, and the flags the ranking in
    /// ResolveCandidates sorts and rejects on.
    /// </summary>
    private static MatchOptions BuildMatchOptions(string query, IReadOnlySet<string> queryTerms, IReadOnlyList<string> queryWords,
        HashSet<string> blockedCodes, HashSet<string> allowedNames, HashSet<string> allowedTags, AliasTable summary, FoodAlias alias, bool known)
    {
        var selector = new CandidateSelector
        {
            Source = alias, Aliases = summary, QueryName = query, Tokens = queryTerms,
            PrimaryTerms = allowedNames, SecondaryTerms = allowedTags, BlockedTerms = blockedCodes,
        };
        Food food = summary.Item;
        var best = summary.Lookup.Keys.Append(alias.Qualifier).Append(food.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.Ordinal)
            .Where(selector.IsAllowedAlias)
            .Select(selector.BuildCandidate)
            .DefaultIfEmpty((food.Name, null, 0f, new HashSet<string>(StringComparer.Ordinal)))
            .OrderByDescending(candidate => candidate.Item3)
            .ThenBy(candidate => candidate.Item1, StringComparer.Ordinal)
            .First();
        HashSet<string> nameTerms = GetCachedTerms(food.Name);
        float substring = ScoreSubstringMatch(query, food.Name);
        float score = best.Item3
            - ScoreNameSimilarity(query, queryWords, food.Name)
            - ScoreMissingTerm(queryTerms, queryWords, food.Name)
            - ScoreKeywordCount(queryTerms, food.Name)
            - ScoreKeywordHits(queryTerms, blockedCodes, food.Name)
            + ScoreSingleToken(queryTerms, food.Name)
            + ScorePositionalMatch(queryWords, queryTerms.Count, food.Name)
            + ScoreCategoryOverlap(allowedTags, known, food.Ingredients)
            + substring;
        var match = new FoodMatch(food, Math.Clamp(score, 0f, 1f), alias.MatchKind, best.Item1, known);
        return new MatchOptions(match, Tokenize(best.Item1), known,
            IsBlockedCandidate(queryWords, food.Name),
            !IsPrefixCompatible(queryTerms, nameTerms, food.Name),
            IsExtendedMatch(queryWords, food.Name),
            IsMatchingPattern(queryTerms, food.Name),
            substring > 0f,
            CountOverlap(blockedCodes, nameTerms),
            CountOverlap(queryTerms, nameTerms),
            HasCategoryOverlap(allowedTags, known, food.Ingredients),
            summary.Rank,
            alias.Category ?? string.Empty);
    }
}
