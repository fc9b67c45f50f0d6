using System.Windows.Controls;
using System.Windows.Data;
using Paprika.Windows.Base;
using Paprika.Windows.Views;
using Recipes;

namespace Paprika.Windows
{
    /// <summary>
    /// A list screen with a view model and an empty view that shows while the view model has
    /// nothing to list.
    /// </summary>
    public class ListViewBase<TViewModel> : BaseControl<TViewModel> where TViewModel : BoolSortComparer, new()
    {
        /// <summary>
        /// Set before the base ControlLoaded runs, which binds its visibility to the view model.
        /// </summary>
        public EmptyView EmptyStateView { get; set; }

        protected override void ControlLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            base.ControlLoaded(sender, e);
            EmptyStateView?.SetBinding(VisibilityProperty, new Binding(nameof(BoolSortComparer.ShowEmptyView)) { Source = viewModel, Converter = new BooleanToVisibilityConverter() });
        }
    }
}
