using System.Windows.Controls;
using System.Windows.Data;
using Paprika.Windows.Views;
using Recipes;

namespace Paprika.Windows.Core
{
    /// <summary>
    /// A page with a view model, called its context, and an empty view that shows while the context
    /// has nothing to list.
    /// </summary>
    public class PageBase<TContext> : ViewBase<TContext> where TContext : BoolSortComparer, new()
    {
        /// <summary>
        /// The view model; set between Loaded and Unloaded only.
        /// </summary>
        protected TContext Context => viewModel;

        /// <summary>
        /// Set before the base ControlLoaded runs, which binds its visibility to the context.
        /// </summary>
        public EmptyView EmptyView { get; set; }

        protected override void ControlLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            base.ControlLoaded(sender, e);
            EmptyView?.SetBinding(VisibilityProperty, new Binding(nameof(BoolSortComparer.ShowEmptyView)) { Source = viewModel, Converter = new BooleanToVisibilityConverter() });
        }
    }
}
