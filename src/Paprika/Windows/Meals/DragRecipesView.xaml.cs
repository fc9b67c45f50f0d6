/*
 * Recipe list view with search and category filtering, wired to the inherited list logic on load.
 * Its context menu has an open entry that passes the clicked recipe to the parent host, when there
 * is one.
 */
#region

using System.Windows;
using Paprika.Shared;
using Paprika.Windows.Base;
using Recipes;
using Recipe = Recipes.Recipe4;
using Telerik.Windows;
using Telerik.Windows.Controls;

#endregion

namespace Paprika.Windows.Meals {
    public partial class DragRecipesView {
        public DragRecipesView() {
            InitializeComponent();
        }

        protected override void ControlLoaded(object sender, RoutedEventArgs e) {
            RecipeListBox = RecipesListBox;
            SearchBox = RecipesSearchBox;

            CategoryTreeView.CategorySelected += CategorySelected;

            base.ControlLoaded(sender, e);
        }

        /// <summary>
        /// The open entry is enabled only when the clicked list item holds a recipe, so a click on
        /// empty space or on another kind of item leaves it disabled.
        /// </summary>
        private void ContextMenuOpened(object sender, RoutedEventArgs e) {
            if (ContextMenu.GetClickedDataContext<RadListBoxItem>() is Recipe recipe)
                OpenRecipeContextMenuItem.IsEnabled = true;
            else
                OpenRecipeContextMenuItem.IsEnabled = false;
        }

        private void OpenRecipeContextMenuItemClick(object sender, RoutedEventArgs e) {
            if (ContextMenu.GetClickedDataContext<RadListBoxItem>() is Recipe recipe) {
                ParentHost?.ApplyRecipeAsync(recipe);
            }
        }
    }
}
