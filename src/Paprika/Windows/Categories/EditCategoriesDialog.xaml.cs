using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Paprika.Shared.Database.Queries;
using Paprika.Windows.Base;

namespace Paprika.Windows.Categories
{
    /// <summary>
    /// Interaction logic for EditCategoriesDialog.xaml
    /// </summary>
    public partial class EditCategoriesDialog : BaseWindow
    {
        private CategoriesDialogMode _dialogMode;

        public CategoriesDialogMode DialogMode
        {
            get => _dialogMode;
            set => _dialogMode = value;
        }

        private object _selectedCategories;

        public object SelectedCategories
        {
            get => _selectedCategories;
            set => _selectedCategories = value;
        }

        public EditCategoriesDialog( CategoriesDialogMode dialogMode)
        {
            InitializeComponent();

            DialogMode = dialogMode;
        }

        /// <summary>
        /// Restores the saved size and position before the tree is filled.
        /// </summary>
        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);
            
            WindowStateManager.Instance.OpenWindowMaximized(WindowStateManager.Key.ChooseCategoriesWindowsState, this, false);

            // The tree receives the selection before its categories are assigned.
            CategoriesTreeView.TreeView.IsOptionElementsEnabled = true;
            
            // Selection needs to happen once all the items are loaded
            CategoriesTreeView.SelectedCategories = SelectedCategories;
            

            // Each mode adds its own filter entries: edit gets only Uncategorized, filtering gets
            // all four, export gets All Recipes and Favorites. Any other mode value leaves
            // Categories unassigned.
            switch (DialogMode)
            {
                case CategoriesDialogMode.EditRecipe:
                    CategoriesTreeView.Categories = new List<CategoryFilter> { CategoryFilter.Uncategorized };
                    break;
                case CategoriesDialogMode.FilterRecipes:
                    CategoriesTreeView.Categories = new List<CategoryFilter>
                    {
                        CategoryFilter.AllRecipes,
                        CategoryFilter.Favorites,
                        CategoryFilter.Uncategorized,
                        CategoryFilter.Trash
                    };
                    break;
                case CategoriesDialogMode.Export:
                    CategoriesTreeView.Categories = new List<CategoryFilter>
                    {
                        CategoryFilter.AllRecipes,
                        CategoryFilter.Favorites
                    };

                    break;
            }
        }


        /// <summary>
        /// Runs on every close, whether by OK, Cancel or the window frame, so the size and position
        /// are saved each time.
        /// </summary>
        private void WindowClosing(object sender, CancelEventArgs e)
        {
            WindowStateManager.Instance.SaveWindowState(WindowStateManager.Key.ChooseCategoriesWindowsState, this);
        }
        
        private void Accept(object sender, RoutedEventArgs e)
        {
            // Read before DialogResult is set, because setting it closes the window and callers
            // read SelectedCategories afterwards.
            SelectedCategories = CategoriesTreeView.GetSelectedItems();

            DialogResult = true;
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Rebuilds the filter entries without closing the dialog; the current selection is not
        /// copied into SelectedCategories.
        /// </summary>
        private void Refresh(object sender, RoutedEventArgs e)
        {
            CategoriesTreeView.RefreshFilters();
        }
    }
}
