/*
 * Builds a shopping list from whichever input lists are set: recipes, manual pantry items and two
 * kinds of meal-plan entries. PerformLoad flattens every source into (name, notes, recipe name)
 * tuples, has GroceryService turn them into RecipeItem objects, sorts them by aisle order and then
 * by ingredient, and groups them in an EntityListModel. It then collects the group entries that
 * hold each built item, marks the entries that are in stock unless manual items were given, and
 * wraps the collection in GridCollection for display. Callers set the input properties before the
 * load runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Recipes
{
    public class ShoppingListPage : BoolSortComparer
    {
        #region Properties

        private List<Recipe4> recipes;
        public List<Recipe4> Recipes
        {
            get { return recipes; }
            set { recipes = value; }
        }

        private List<PantryItem> manualItems;
        public List<PantryItem> ManualItems
        {
            get { return manualItems; }
            set { manualItems = value; }
        }

        private List<MealPlanEntry> recipeEntries;
        public List<MealPlanEntry> RecipeEntries
        {
            get { return recipeEntries; }
            set { recipeEntries = value; }
        }

        private List<MealPlanEntry2> itemEntries;
        public List<MealPlanEntry2> ItemEntries
        {
            get { return itemEntries; }
            set { itemEntries = value; }
        }

        private EntityListModel collection;
        public EntityListModel Collection
        {
            get { return collection; }
            set { collection = value; }
        }

        private ItemList defaultAisle;
        public ItemList DefaultAisle
        {
            get { return defaultAisle; }
            set { defaultAisle = value; }
        }

        private List<IngredientGroup2<RecipeItem>> shoppingEntries;
        public List<IngredientGroup2<RecipeItem>> ShoppingEntries
        {
            get { return shoppingEntries; }
            set { shoppingEntries = value; }
        }

        /// <summary>
        /// Set to false during load when ManualItems is set, which skips the in-stock marking;
        /// nothing here sets it back to true, so it stays false on later loads of the same object.
        /// </summary>
        private bool resolveAisles = true;
        public bool ResolveAisles
        {
            get { return resolveAisles; }
            set { resolveAisles = value; }
        }

        private List<ItemList> aisles;
        public List<ItemList> Aisles
        {
            get { return aisles; }
            set { aisles = value; }
        }

        private bool showRecipeNames = true;
        public bool ShowRecipeNames
        {
            get { return showRecipeNames; }
            set { showRecipeNames = value; }
        }

        public AppCommands<IngredientRow> _gridCollection;
        /// <summary>
        /// Only this property raises change notification, through SetField; the others are plain
        /// fields.
        /// </summary>
        public AppCommands<IngredientRow> GridCollection { get { return this._gridCollection; } set { this.SetField(ref this._gridCollection, value, "GridCollection"); } }

        #endregion

        #region Methods

        protected override void PerformLoad()
        {
            DefaultAisle = GroceryService.Instance.GetSelectedList();
            Aisles = Stores.Categories.FetchCategories().ToList();
            // The recipe name is null for items that did not come from a recipe, and only manual
            // items supply notes.
            List<(string Name, string Notes, string RecipeName)> Ingredients = new List<(string, string, string)>();
            if (Recipes != null)
            {
                foreach (Recipe4 recipe in Recipes)
                {
                    // Plain recipes pass null where meal-plan entries pass their Scale.
                    foreach (string ing in recipe.ParseIngredientLines(null))
                    {
                        Ingredients.Add((ing, null, recipe.DisplayName));
                    }
                }
            }

            if (ManualItems != null)
            {
                foreach (PantryItem ingredient in ManualItems)
                {
                    Ingredients.Add((ingredient.Ingredient, ingredient.Notes, null));
                }
                // Any non-null ManualItems list, even an empty one, turns off the in-stock
                // marking.
                ResolveAisles = false;
            }

            if (RecipeEntries != null)
            {
                foreach (MealPlanEntry menuItem in RecipeEntries)
                {
                    // An entry with a recipe uid expands to that recipe's ingredient lines at the
                    // entry's scale, and an unknown uid adds nothing; an entry without a uid
                    // counts only if it is flagged as an ingredient and has a name.
                    if (menuItem.RecipeUid != null)
                    {
                        Recipe4 recipe = Stores.MealGroupService.GetRecipeByUid(menuItem.RecipeUid);
                        if (recipe != null)
                        {
                            foreach (string ing in recipe.ParseIngredientLines(menuItem.Scale))
                            {
                                Ingredients.Add((ing, null, recipe.DisplayName));
                            }
                        }
                    }
                    else if (menuItem.IsIngredient && !string.IsNullOrEmpty(menuItem.Name))
                    {
                        Ingredients.Add((menuItem.Name, null, null));
                    }
                }
            }

            // Follows the same rules as RecipeEntries, applied to the second entry type.
            if (ItemEntries != null)
            {
                foreach (MealPlanEntry2 itemList in ItemEntries)
                {
                    if (itemList.RecipeUid != null)
                    {
                        Recipe4 recipe = Stores.MealGroupService.GetRecipeByUid(itemList.RecipeUid);
                        if (recipe != null)
                        {
                            foreach (string ing in recipe.ParseIngredientLines(itemList.Scale))
                            {
                                Ingredients.Add((ing, null, recipe.DisplayName));
                            }
                        }
                    }
                    else if (itemList.IsIngredient && !string.IsNullOrEmpty(itemList.Name))
                    {
                        Ingredients.Add((itemList.Name, null, null));
                    }
                }
            }

            List<RecipeItem> groceries = GroceryService.Instance.BuildIngredients(Ingredients);

            // The sorted copy feeds the grouping, while the unsorted list drives the lookup loop
            // below.
            List<RecipeItem> results = groceries.OrderBy(item => item.AisleOrderFlag).ThenBy(item => item.Ingredient).ToList();

            IngredientFilter CategoryGroups = new IngredientFilter();
            Collection = new EntityListModel(CategoryGroups);
            Collection.ProcessResults(results);

            ShoppingEntries = new List<IngredientGroup2<RecipeItem>>();
            // For each built item, every group entry whose Members contains it is appended, so an
            // entry holding two items is added twice and the order follows groceries rather than
            // the sorted groups.
            foreach (RecipeItem item in groceries)
            {
                foreach (Group3 group in Collection.Groups)
                {
                    foreach (object entry in group.Items)
                    {
                        IngredientGroup2<RecipeItem> grocery = entry as IngredientGroup2<RecipeItem>;
                        if (grocery.Members.Contains(item))
                        {
                            ShoppingEntries.Add(grocery);
                        }
                    }
                }
            }

            if (ResolveAisles)
            {
                foreach (Group3 group in Collection.Groups)
                {
                    foreach (object entry in group.Items)
                    {
                        IngredientGroup2<RecipeItem> grocery = entry as IngredientGroup2<RecipeItem>;
                        // Each entry's IsMarked flag is set to whatever PantryService reports for
                        // that group as a whole.
                        grocery.IsMarked = PantryService.Instance.IsInStockFor(grocery);
                    }
                }
            }

            // Each row is wrapped in an IngredientRow, and the item itself is passed through
            // unchanged as its key.
            GridCollection = new AppCommands<IngredientRow>(Collection, item => item, item => new IngredientRow(item));
        }

        #endregion
    }
}
