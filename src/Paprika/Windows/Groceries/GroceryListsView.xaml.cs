/*
 * Shows grocery lists in a tree and raises GroceryListSelected whenever a list is selected. Lists
 * can be renamed through the context menu or by clicking the same item twice in a row. A rename is
 * saved to the category store and published on the message bus. Deleting is blocked for the
 * default list. The view model's EditingItem marks a list whose container opens its editor once
 * realised. The aisle button opens the aisle dialog modally, owned by this control's window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JetBrains.Annotations;
using Recipes;
using GroceryList = Recipes.ItemList;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.TreeView;

namespace Paprika.Windows.Groceries
{
    public partial class GroceryListsView
    {
        /// <summary>
        /// Container from the previous item click; a second click on the same container starts a
        /// rename.
        /// </summary>
        private RadTreeViewItem _lastRtvi;

        public event EventHandler<GroceryList> GroceryListSelected;

        public GroceryListsView()
        {
            InitializeComponent();
        }

        protected override void ControlLoaded( object sender, RoutedEventArgs e )
        {
            base.ControlLoaded( sender, e );

            Fetch();
        }

        private void AisleButton_OnClick( object sender, RoutedEventArgs e )
        {
            new GroceryAislesDialog { Owner = Window.GetWindow( this ) }.ShowDialog();
        }

        #region GroceryListContextMenu

        private void TreeView_OnSelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            GroceryList selectedGroceryList = TreeView.SelectedItem as GroceryList;
            // Clearing the selection, or selecting a non-list item, raises no event, so listeners
            // keep showing the last list.
            if( selectedGroceryList == null )
            {
                return;
            }
            
            GroceryListSelected?.Invoke( this, selectedGroceryList );
        }

        private void TreeView_OnEdited( object sender, RadTreeViewItemEditedEventArgs e )
        {
            if( e.NewValue is GroceryList groceryList )
            {
                Stores.Categories.Save( groceryList, true );
                MessageBus.Instance.Publish( new ItemAssignment( groceryList, ListKind.Updated, true ), typeof( GroceryList ) );
            }

            // Cleared so that TreeView_OnItemPrepared stops reopening the editor for this list.
            ViewModel.EditingItem = null;
        }

        private void TreeView_OnItemPrepared( object sender, RadTreeViewItemPreparedEventArgs e )
        {
            RadTreeViewItem preparedItem = e.PreparedItem;
            if( preparedItem.Item is GroceryList groceryList && ViewModel.EditingItem == groceryList )
            {
                preparedItem.BeginEdit();
            }
        }

        #region ContextMenu

        private void TreeView_OnItemClick( object sender, RadRoutedEventArgs e )
        {
            RadTreeViewItem clickedItem = e.OriginalSource as RadTreeViewItem;
            // Example: clicking A then A starts editing A. Clicking A, then B, then B starts
            // editing B, because each click replaces _lastRtvi.
            if( _lastRtvi != null && ReferenceEquals( clickedItem, _lastRtvi ) && clickedItem.Item is GroceryList )
            {
                clickedItem.IsInEditMode = true;
            }

            _lastRtvi = clickedItem;
        }

        private void TreeView_OnPreviewMouseDown( object sender, MouseButtonEventArgs e )
        {
            // A click outside every item commits a pending rename.
            if( e.FindParentOfType<RadTreeViewItem>() == null && TreeView.SelectedContainer?.IsInEditMode == true )
            {
                TreeView.SelectedContainer.CommitEdit();
            }
        }

        private void ContextMenu_OnOpened( object sender, RoutedEventArgs e )
        {
            GroceryList selectedGroceryList = ContextMenu.GetClickedElement<RadTreeViewItem>()?.Item as GroceryList;
            if( selectedGroceryList != null )
            {
                TreeView.SelectedItem = selectedGroceryList;
            }

            EditContextMenuItem.IsEnabled = selectedGroceryList != null;
            // When nothing was clicked, `?.IsDefault == false` is null compared with false, which
            // is false, so Delete stays disabled as it does for the default list.
            DeleteContextMenuItem.IsEnabled = selectedGroceryList?.IsDefault == false;
        }

        private void EditContextMenuItem_Click( object sender, RoutedEventArgs e )
        {
            if( TreeView.SelectedContainer != null )
            {
                TreeView.SelectedContainer.BeginEdit();
            }
        }

        private void DeleteContextMenuItem_Click( object sender, RoutedEventArgs e )
        {
            GroceryList groceryList = TreeView.SelectedItem as GroceryList;
            // The same guard as the menu, because the Delete command reaches here through
            // DeleteExecuted without the menu's enabling.
            if( groceryList == null || groceryList.IsDefault )
            {
                return;
            }

            this.ConfirmDelete( groceryList, null, null );
        }

        #endregion

        #endregion

        /// <summary>
        /// Sends the Delete command through the same guarded delete path as the context menu item.
        /// </summary>
        [UsedImplicitly]
        private void DeleteExecuted( object sender, ExecutedRoutedEventArgs e )
        {
            DeleteContextMenuItem_Click( sender, e );
        }
    }
}
