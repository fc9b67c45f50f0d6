/*
 * Loads recipes for the current QuerySettings, wraps them in a RecipeListModel and publishes the
 * result as Collection. Category display names are loaded only when rows or cookbook names need
 * them, used while ProcessResults runs, then cleared. When cookbook names are shown, each recipe's
 * CookbookName is filled in before processing. RecipeCount is rebuilt from the collection count
 * whenever the empty-view state is updated.
 */
using System.Collections.Generic;
using System.Linq;
using Paprika.Shared.Models;

namespace Recipes
{
    public class RecipeListViewModel : CollectionScreen<Recipe4>
    {
        private bool _rowsShowCategories;
        private bool _showCookbookNames;
        private bool _isTrashCategory;
        private string? _recipeCount;

        public RecipeFilter3 QuerySettings { get; set; } = new(null, null);

        public bool RowsShowCategories
        {
            get => _rowsShowCategories;
            set => _rowsShowCategories = value;
        }

        public bool ShowCookbookNames
        {
            get => _showCookbookNames;
            set => _showCookbookNames = value;
        }

        public bool IsTrashCategory
        {
            get => _isTrashCategory;
            set => SetField(ref _isTrashCategory, value);
        }

        public string? RecipeCount
        {
            get => _recipeCount;
            set => SetField(ref _recipeCount, value);
        }

        protected override void PerformLoad()
        {
            List<Recipe4> recipesFromDb;
            // The profiler label is "search" or "filter" depending on UseSearchCookbooks.
            using (Profiler.Begin2("Fetch", QuerySettings.UseSearchCookbooks ? "search" : "filter"))
            {
                recipesFromDb = Stores.MealGroupService.SearchRecipes(QuerySettings).ToList();
            }

            var result = new RecipeListModel(QuerySettings);
            result.ShowDetailFields = true;
            // Names are fetched when row categories are on and the row-options setting allows
            // them, or whenever cookbook names are shown.
            if ((RowsShowCategories && ShowSmartCategories()) || ShowCookbookNames)
            {
                using (Profiler.Begin2("Categories", null))
                {
                    result.DisplayNames = Stores.RecipeCategories.GetRecipeCategoryNames(recipesFromDb.Select(r => r.Uid).ToList());
                }
            }

            if (ShowCookbookNames)
                AttributeMultipleCookbooks(recipesFromDb);

            using var sortingProfile = Profiler.Begin2("Sort", QuerySettings.UseSearchCookbooks ? "search" : "filter");
            result.ProcessResults(recipesFromDb);
            result.DisplayNames = null;

            Collection = result;
        }

        private static void AttributeMultipleCookbooks(List<Recipe4> recipesFromDb)
        {
            // Maps Uid to DisplayName; null Uids are skipped and, for duplicate Uids, the first
            // cookbook wins.
            var cookbooksById = Stores.Cookbooks.FetchCookbooks()
                .Where(c => c.Uid != null)
                .GroupBy(c => c.Uid)
                .ToDictionary(g => g.Key, g => g.First().DisplayName);

            var currentName = CookbookManager.Instance.GetOrCreateDefaultCookbook()?.DisplayName;

            foreach (var recipe in recipesFromDb)
            {
                // Recipes with a null or unknown CookbookUid get the default cookbook's name,
                // which may itself be null.
                recipe.CookbookName =
                    recipe.CookbookUid != null &&
                    cookbooksById.TryGetValue(recipe.CookbookUid, out var displayName) ? displayName : currentName;
            }
        }

        private static bool ShowSmartCategories()
        {
            var setting = ExportFormatExtensions.ParseExportFormat(AppSettings2.RecipeRowOptions2);
            // True only when the parsed option equals 0 or TimerAction.Stop.
            return setting == 0 || setting == TimerAction.Stop;
        }

        protected override void UpdateShowEmptyView()
        {
            base.UpdateShowEmptyView();
            // A null Collection counts as 0.
            var count = Collection?.Count ?? 0;
            RecipeCount = Strings.FormatEmailCount(count);
        }
    }
}
