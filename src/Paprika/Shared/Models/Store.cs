using Recipes;

namespace Paprika.Shared.Models
{
    /// <summary>
    /// Stores of the other version's own models. Each keeps its rows in the program's table of the
    /// same entity (the tables of Stores.Sessions, Stores.Images, Stores.ItemLists and
    /// Stores.MealGroupService).
    /// </summary>
    internal static class Store
    {
        public static readonly EntityRepository<Meal> Meals = new EntityRepository<Meal>(ResourceStrings.Lookup(89509));

        public static readonly EntityRepository<MenuItem> Menus = new EntityRepository<MenuItem>(ResourceStrings.Lookup(78545));

        public static readonly EntityRepository<PantryItem> Pantry = new EntityRepository<PantryItem>(ResourceStrings.Lookup(178309));

        public static readonly EntityRepository<Recipe> Recipes = new EntityRepository<Recipe>(ResourceStrings.Lookup(22535));
    }
}
