/*
 * Shows grocery aisles in a tree where they can be renamed, deleted and reordered by drag and
 * drop. Fetch on load fills the view model. A rename is saved to the identity store and published
 * on the message bus. A completed move renumbers every aisle's OrderFlag to its new position and
 * saves each one. The context menu first selects the aisle it was opened on, so Edit and Delete
 * act on that aisle.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.TreeView;
using Telerik.Windows.DragDrop;
using Telerik.Windows.DragDrop.Behaviors;
using Recipes;
using GroceryAisle = Recipes.Aisle;

namespace Paprika.Windows.Groceries
{
    public partial class GroceryAislesControl
    {
        public GroceryAislesControl()
        {
            InitializeComponent();
        }

        protected override void ControlLoaded( object sender, RoutedEventArgs e )
        {
            base.ControlLoaded( sender, e );

            // The trailing true subscribes even to drops the tree has already marked handled, so
            // Reordered still runs after the tree's own drop handling.
            DragDropManager.AddDragDropCompletedHandler( TreeView, Reordered, true );

            Fetch();
        }

        private void Edited( object sender, RadTreeViewItemEditedEventArgs e )
        {
            if( e.NewValue is GroceryAisle groceryAisle )
            {
                Stores.Identities.Save( groceryAisle, true );
                // Publishing the update lets other views that show this aisle refresh after the
                // save.
                MessageBus.Instance.Publish( new ItemAssignment( groceryAisle, ListKind.Updated, true ), typeof( GroceryAisle ) );
            }

            // Cleared so that ItemPrepared does not put the container back into edit mode when it
            // is realised again.
            ViewModel.SelectedItem = null;
        }

        private void ItemPrepared( object sender, RadTreeViewItemPreparedEventArgs e )
        {
            RadTreeViewItem preparedItem = e.PreparedItem;
            // A newly created aisle is set as SelectedItem, so its container enters edit
            // mode as soon as it is realised.
            if( preparedItem.Item is GroceryAisle groceryAisle && ViewModel.SelectedItem == groceryAisle )
            {
                preparedItem.BeginEdit();
            }
        }

        private void ContextMenu_OnOpened( object sender, RoutedEventArgs e )
        {
            // Opening the menu may not change the selection, so the clicked aisle is selected here
            // for the menu items that read TreeView.SelectedItem.
            GroceryAisle selectedGroceryAisle = ContextMenu.GetClickedElement<RadTreeViewItem>()?.Item as GroceryAisle;
            if( selectedGroceryAisle != null )
            {
                TreeView.SelectedItem = selectedGroceryAisle;
            }
        }

        private void EditContextMenuItem_Click( object sender, RadRoutedEventArgs e )
        {
            if( TreeView.SelectedContainer != null )
            {
                TreeView.SelectedContainer.BeginEdit();
            }
        }

        private void DeleteContextMenuItem_Click( object sender, RadRoutedEventArgs e )
        {
            GroceryAisle groceryAisle = TreeView.SelectedItem as GroceryAisle;
            if( groceryAisle != null )
            {
                this.ConfirmDelete( groceryAisle, null, null );
            }
        }

        private void Reordered( object sender, DragDropCompletedEventArgs e )
        {
            // ReSharper disable once UseNullPropagation
            if( DragDropPayloadManager.GetDataFromObject( e.Data, TreeViewDragDropOptions.Key ) is not TreeViewDragDropOptions options )
            {
                e.Handled = true;
                return;
            }

            // Only moves reorder aisles; any other drop action is consumed without changing the
            // order.
            if( options.DropAction != DropAction.Move )
            {
                e.Handled = true;
                return;
            }

            System.Collections.Generic.List<object> items = ViewModel.Collection.ToList<object>();
            GroceryAisle beingDraggedHelpYesThisIsSoAWkaardName = options.DragSourceItem.Item as GroceryAisle;
            int sourceIndex = items.IndexOf( beingDraggedHelpYesThisIsSoAWkaardName );

            GroceryAisle dropTarget = options.DropTargetItem?.Item as GroceryAisle;
            // Dropping onto something that is not an aisle leaves the order unchanged.
            if( dropTarget == null )
            {
                return;
            }

            int targetIndex = items.IndexOf( dropTarget );
            if( options.DropPosition == DropPosition.After )
            {
                targetIndex = targetIndex + 1;
            }

            // Example: with [A,B,C,D], dragging A after C gives target 2+1=3. Removing A gives
            // [B,C,D]. Since 0<3 the target drops to 2, and inserting there gives [B,C,A,D].
            items.RemoveAt( sourceIndex );

            // Removing an item that sat before the target shifts the target one place left.
            if( sourceIndex < targetIndex )
            {
                targetIndex = targetIndex - 1;
            }

            items.Insert( targetIndex, beingDraggedHelpYesThisIsSoAWkaardName );

            // Every aisle gets its index as OrderFlag and is saved, not just the moved one, so the
            // stored order has no gaps or duplicates.
            int i = 0;
            while( i < items.Count )
            {
                if( items[ i ] is GroceryAisle groceryAisle )
                {
                    groceryAisle.OrderFlag = i;
                    Stores.Identities.Save( groceryAisle, true );
                }

                i = i + 1;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Closes the window that hosts the control; unloading then releases the view model.
        /// </summary>
        public void Close()
        {
            Window.GetWindow( this )?.Close();
        }
    }
}
