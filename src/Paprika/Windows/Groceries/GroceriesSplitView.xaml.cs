/*
 * Places the grocery lists panel beside the view of the selected list and forwards each list
 * selection to that view. It restores the split's column widths on load and saves them when the
 * window closes. Printing goes to the list view.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Paprika.Windows.Base;

namespace Paprika.Windows.Groceries
{
    public partial class GroceriesSplitView : BaseControl, global::Recipes.IPrintable
    {
        public GroceriesSplitView()
        {
            InitializeComponent();
        }

        protected override void ControlLoaded( object sender, RoutedEventArgs e )
        {
            base.ControlLoaded( sender, e );

            // Selecting a list in the lists panel hands that list straight to the list view, so
            // the right pane follows the left.
            GroceryListsView.GroceryListSelected += GroceryListView.ListSelected;

            // Restored here and saved in WindowClosing under the same key, so the split keeps its
            // widths between sessions.
            global::Recipes.LayoutStateManager.Instance.RestoreColumnWidths( global::Recipes.LayoutStateManager.Key.GroceriesSplitViewState, SplitView );
        }

        protected override void WindowClosing( object sender, CancelEventArgs e )
        {
            base.WindowClosing( sender, e );

            global::Recipes.LayoutStateManager.Instance.SaveColumnWidths( global::Recipes.LayoutStateManager.Key.GroceriesSplitViewState, SplitView );
        }

        /// <summary>
        /// Printing is enabled only when the hosted list view says it can print.
        /// </summary>
        public bool CanPrint => GroceryListView.CanPrint;
        public void Print() => GroceryListView.Print();
    }
}
