#region

using System.Windows;
using Paprika.Shared;
using Paprika.Shared.Extensions;
using Paprika.Shared.Models;
using Paprika.Utility;
using Paprika.Windows.Base;
using Telerik.Windows;
using Telerik.Windows.Controls;

#endregion

namespace Paprika.Windows.Meals {
    public partial class DragRecipesView {
        public DragRecipesView() {
            InitializeComponent();
        }

        protected override void ControlLoaded(object sender, RoutedEventArgs e) {
            FocusOn = RecipesListBox;
            IndexBackBindableControl = RecipesSearchBox;

            IndexForwardBindableControl = CategoryTreeView;

            base.ControlLoaded(sender, e);
        }

        /// <summary>
        /// Enables "Open Recipe" only when the clicked list item is a Recipe; also wired to
        /// double-click so the state refreshes then too.
        /// </summary>
        private void ContextMenuOpened(object sender, RoutedEventArgs e) {
            if (ContextMenu.GetClickedElement<RadListBoxItem>() is Recipe recipe)
                OpenRecipeContextMenuItem.IsEnabled = true;
            else
                OpenRecipeContextMenuItem.IsEnabled = false;
        }

        private void OpenRecipeContextMenuItemClick(object sender, RoutedEventArgs e) {
            if (ContextMenu.GetClickedElement<RadListBoxItem>() is Recipe recipe) {
                // Null-conditional call: when no owning view is set, the click does nothing.
                OwnControlView?.OpenRecipe(recipe);
            }
        }
    }
}
