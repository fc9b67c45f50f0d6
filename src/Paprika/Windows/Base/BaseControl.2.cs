using Recipes;

namespace Paprika.Windows.Base
{
    /// <summary>
    /// The other version's screen with a view model: the program's ViewBase, which makes a new view
    /// model the DataContext on each load. XAML roots name it, so it lives in this namespace.
    /// </summary>
    public class BaseControl<TViewModel> : ViewBase<TViewModel> where TViewModel : BoolSortComparer, new()
    {
        /// <summary>
        /// The view model; set between Loaded and Unloaded only.
        /// </summary>
        protected TViewModel ViewModel => viewModel;
    }
}
