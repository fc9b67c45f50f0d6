using System.Windows.Controls;
using System.Windows.Data;
using Paprika.Windows.Views;
using Recipes;

namespace Paprika.Windows.Base
{
    /// <summary>
    /// The other version's recipe list: the program's RecipeListView, plus the empty view that the
    /// list shows while it has no recipes.
    /// </summary>
    public class BaseListView : RecipeListView
    {
        /// <summary>
        /// Set before the base ControlLoaded runs, which binds its visibility to the view model.
        /// </summary>
        public EmptyView EmptyView { get; set; }

        protected override void ControlLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            base.ControlLoaded(sender, e);
            EmptyView?.SetBinding(VisibilityProperty, new Binding(nameof(BoolSortComparer.ShowEmptyView)) { Source = viewModel, Converter = new BooleanToVisibilityConverter() });
        }
    }
}
