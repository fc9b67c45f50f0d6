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
}
