using Recipes;

namespace Paprika.Windows.Categories
{
    /// <summary>
    /// The category tree's data: the program's CategoryListViewModel (presets and categories of the
    /// current cookbook as CategoryItem rows). XAML roots name it, so it lives in this namespace.
    /// </summary>
    public class CategoryTreeDataManager : CategoryListViewModel
    {
        public CategoryTreeDataManager()
        {
            State = new RecipeFilter();
            Repository = CookbookSelection.OfOne(State.Cookbook);
        }

        /// <summary>
        /// Sorts by name while the alphabetize setting is on, else by the stored order.
        /// </summary>
        protected override void PerformLoad()
        {
            State.SortKey = AppSettings2.AlphabetizeCategories2 ? NameSortKind.Name : NameSortKind.Id;
            base.PerformLoad();
        }
    }
}
