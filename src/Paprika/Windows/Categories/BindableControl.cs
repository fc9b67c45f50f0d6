using Recipes;

namespace Paprika.Windows.Categories
{
    /// <summary>
    /// A control bound to a data manager: the program's ViewBase, which makes a new view model the
    /// DataContext on each load. XAML roots name it, so it lives in this namespace.
    /// </summary>
    public class BindableControl<TDataManager> : ViewBase<TDataManager> where TDataManager : BoolSortComparer, new()
    {
        /// <summary>
        /// The view model; set between Loaded and Unloaded only.
        /// </summary>
        protected TDataManager DataManager => viewModel;
    }
}
