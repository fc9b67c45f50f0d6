using Recipes;

namespace Paprika.Windows.Meals
{
    /// <summary>
    /// A view of planned meals: the program's MealListPage, which builds the shared meal context
    /// menu. XAML roots name it, so it lives in this namespace.
    /// </summary>
    public abstract class MealView<TViewModel> : MealListPage<TViewModel> where TViewModel : BoolSortComparer, new()
    {
        /// <summary>
        /// The view model; set between Loaded and Unloaded only.
        /// </summary>
        protected TViewModel ViewModel => viewModel;
    }

    /// <summary>
    /// The month view's name for the same base.
    /// </summary>
    public abstract class MealBaseView<TViewModel> : MealView<TViewModel> where TViewModel : BoolSortComparer, new()
    {
    }
}
