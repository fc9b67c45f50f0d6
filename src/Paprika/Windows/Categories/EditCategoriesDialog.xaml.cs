/*
 * Shows CategoriesTreeView so the user can pick categories, with the filter entries offered chosen
 * by the Priority passed to the constructor. On load it restores the saved window state, enables
 * option elements, hands SelectedCategories to the tree and sets its filter list. On closing it
 * saves the window state under the same key. Callers set SelectedCategories before showing, then
 * read it back after a true result, since Accept copies the tree's choice into it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Recipes;
using Paprika.Windows.Base;

namespace Paprika.Windows.Categories
{
    /// <summary>
    /// Interaction logic for EditCategoriesDialog.xaml
    /// </summary>
    public partial class EditCategoriesDialog : BaseWindow
    {
        private Priority _dialogMode;

        public Priority DialogMode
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

        /// <summary>
        /// DialogMode only takes effect when WindowLoaded reads it, so changing it after load does
        /// not alter the filters shown.
        /// </summary>
        public EditCategoriesDialog( Priority dialogMode)
        {
            InitializeComponent();

            DialogMode = dialogMode;
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);
            
            WindowStateStore.Instance.Restore(WindowStateStore.Key.ChooseCategoriesWindowsState, this, false);

            CategoriesTreeView.TreeView.IsOptionElementsEnabled = true;
            
            // Selection needs to happen once all the items are loaded
            CategoriesTreeView.SelectedCategory = SelectedCategories;
            

            // A Priority with no case here leaves FilterCategories as the tree already had it.
            switch (DialogMode)
            {
                case Priority.Low:
                    // Low offers only Quick, Medium offers All, Hard, Quick and Favorite, and High
                    // offers All and Hard.
                    CategoriesTreeView.FilterCategories = new List<RecipeFilter2> { RecipeFilter2.Quick };
                    break;
                case Priority.Medium:
                    CategoriesTreeView.FilterCategories = new List<RecipeFilter2>
                    {
                        RecipeFilter2.All,
                        RecipeFilter2.Hard,
                        RecipeFilter2.Quick,
                        RecipeFilter2.Favorite
                    };
                    break;
                case Priority.High:
                    CategoriesTreeView.FilterCategories = new List<RecipeFilter2>
                    {
                        RecipeFilter2.All,
                        RecipeFilter2.Hard
                    };

                    break;
            }
        }


        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // This runs on every close, cancel included, so the next dialog opened under this key
            // restores the state it had now.
            WindowStateStore.Instance.Save(WindowStateStore.Key.ChooseCategoriesWindowsState, this);
        }
        
        private void Accept(object sender, RoutedEventArgs e)
        {
            // Only accepting replaces SelectedCategories; cancelling leaves the value the caller
            // passed in.
            SelectedCategories = CategoriesTreeView.GetCategory();

            DialogResult = true;
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Refresh(object sender, RoutedEventArgs e)
        {
            // Reloads the tree's filter entries without closing or changing the result.
            CategoriesTreeView.RefreshFilters();
        }
    }
}
