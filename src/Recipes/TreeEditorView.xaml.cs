/*
 * Code-behind for an editable tree of ItemList entries. When the control loads, it registers
 * Telerik drag-and-drop handlers, applies the saved sort field to the view model and calls Fetch.
 * Selecting an ItemList raises ItemSelected. Clicking the same container twice or choosing Rename
 * starts editing, and an EditingItem set by CreateItem is put into edit mode once its container is
 * prepared. Dragging tree items reorders them and saves each OrderFlag, while dropping recipe-item
 * groups onto a list moves their members to that list, with changes saved through Stores and
 * announced on MessageBus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.TreeView;
using Telerik.Windows.DragDrop;
using DragEventArgs = Telerik.Windows.DragDrop.DragEventArgs;
using DragDropEffects = System.Windows.DragDropEffects;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;

namespace Recipes;

/// <summary>
/// Interaction logic for TreeEditorView.xaml
/// </summary>
public partial class TreeEditorView
{
    /// <summary>
    /// Raised with the newly selected ItemList each time the tree selection lands on one.
    /// </summary>
    public event EventHandler<ItemList> ItemSelected;

    /// <summary>
    /// Container from the last ItemClick, compared with the next click to detect a repeated click
    /// on the same item.
    /// </summary>
    private RadTreeViewItem PreviousClickedContainer;

    public TreeEditorView()
    {
        InitializeComponent();

        AutomationExtensions.SetAutomationId(NewItemButton, ResourceStrings.Lookup(87309));
        AutomationExtensions.SetAutomationId(ItemTree, ResourceStrings.Lookup(87331));
        AutomationExtensions.SetAutomationId(DeleteMenuItem, ResourceStrings.Lookup(87513));
        AutomationExtensions.SetAutomationId(RenameMenuItem, ResourceStrings.Lookup(87550));

        // Context-menu reordering works on the view model's collection and saves each moved item.
        // The last delegate yields true while there is no view model or the sort field is not
        // Name, the same condition under which drag initialization is allowed.
        ReorderMenu.AttachContextMenu<ItemList>(ItemTree, TreeContextMenu, () => viewModel?.Collection, item => Stores.Categories.Save(item, true), () => viewModel == null || viewModel.ViewOptions.Field != EntityRepository.Name);
    }
                                   
    protected override void ControlLoaded(object sender, RoutedEventArgs e)
    {
        base.ControlLoaded(sender, e);
        // Passing true registers each handler for events already marked handled too, so the tree
        // view's own drag handling does not hide them from this view.
        DragDropManager.AddDragInitializeHandler(ItemTree, ItemTree_OnDragInitialize, true);
        DragDropManager.AddDragOverHandler(ItemTree, ItemTree_OnDragOver, true);
        DragDropManager.AddDragDropCompletedHandler(ItemTree, ItemTree_OnDragDropCompleted, true);
        DragDropManager.AddDragLeaveHandler(ItemTree, ItemTree_OnDragLeave, true);
        DragDropManager.AddDropHandler(ItemTree, ItemTree_OnDrop, true);

        // Restores the persisted sort field, stored as an int, before the first Fetch so the first
        // load already uses it.
        viewModel.ViewOptions.Field = (EntityRepository)AppSettings2.GroceryListSortOrder2;

        Fetch();
    }

    private void NewItemButton_Click(object sender, RoutedEventArgs e)
    {
        // In free mode a purchase window owned by this window opens instead of a new item being
        // created.
        if (SubscriptionManager.Instance.CurrentMode == Paprika.Shared.Billing.PurchaseMode.Free)
        {
            new PurchaseWindow(Stage.Second, false, SearchResultKind.Author, null, false)
            {
                Owner = Window.GetWindow(this)
            }.Show();
        }
        else
        {
            // CreateItem saves the new item and sets EditingItem, which ItemTree_ItemPrepared
            // picks up to start renaming it.
            viewModel.CreateItem();
        }
    }

    private void ItemTree_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ItemTree.SelectedItem is ItemList activeItem)
        {
            ItemSelected?.Invoke(this, activeItem);
            return;
        }

        // With no ItemList selected, if a removed item can no longer be found in the collection by
        // Uid, selection falls back to the default item.
        if (e.RemovedItems.OfType<ItemList>().Any(x => viewModel?.Collection.FindByKey(x.Uid) == null))
        {
            ItemTree.SelectedItem = viewModel.Collection.OfType<ItemList>().FirstOrDefault(x => x.IsDefault);
        }
    }

    private void ItemTree_Edited(object sender, RadTreeViewItemEditedEventArgs e)
    {
        if (e.NewValue is ItemList item)
        {
            // Saves the renamed item and publishes an assignment message. EditingItem is cleared
            // even when the new value is not an ItemList, so a later prepare does not reopen the
            // editor.
            Stores.Categories.Save(item, true);
            MessageBus.Instance.Publish(new ItemAssignment(item, ListKind.Custom, true), typeof(ItemList));
        }

        viewModel.EditingItem = null;
    }

    private void ItemTree_ItemPrepared(object sender, RadTreeViewItemPreparedEventArgs e)
    {
        // Captures the container and item in their own object so the deferred callback sees the
        // values from this event.
        PreparedItemState Behavior = new();

        Behavior.Owner = this;
        Behavior.PreparedContainer = e.PreparedItem;
        Behavior.PreparedItem  = Behavior.PreparedContainer?.Item as ItemList;

        if (Behavior.PreparedItem != null)
        {
            if (viewModel?.EditingItem == Behavior.PreparedItem)
            {
                // Deferred to Loaded priority because the container may not be loaded when
                // prepared; the callback rechecks both its load state and EditingItem.
                Dispatcher.BeginInvoke(new Action(Behavior.BeginEditWhenLoaded), DispatcherPriority.Loaded);
            }
        }
    }

    private void ItemTree_ItemClick(object sender, Telerik.Windows.RadRoutedEventArgs e)
    {
        // OriginalSource may not be a tree view item, leaving ClickedItem null; such a click then
        // resets the remembered container.
        RadTreeViewItem ClickedItem = ((RoutedEventArgs)e).OriginalSource as RadTreeViewItem;

        // If a single item is clicked twice in a row, put it in edit mode
        if (PreviousClickedContainer != null && ClickedItem == PreviousClickedContainer)
        {
            if (ClickedItem.Item is ItemList)
            {
                ClickedItem.IsInEditMode = true;
            }
        }
 
        // Remembered on every click, so a third click on the same item sets edit mode again.
        PreviousClickedContainer = ClickedItem;
    }

    private void ItemTree_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the event source; null means the press was outside any tree item.
        RadTreeViewItem EditableRadTreeViewItem = RoutedEventArgsExtensions.FindParentOfType<RadTreeViewItem>(e);

        // Only commit the edit if the user clicked outside a tree view item
        if (EditableRadTreeViewItem == null && ItemTree.SelectedContainer?.IsInEditMode == true)
        {
            // Committing here ends a rename when the user clicks empty tree space.
            ItemTree.SelectedContainer?.CommitEdit();
        }
    }

    #region TreeViewContextMenu 

    private void TreeContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        // Selects the right-clicked ItemList because Rename and Delete both act on the selection.
        RadTreeViewItem ClickedContainer = TreeContextMenu.GetClickedElement<RadTreeViewItem>();
        ItemList Item = ClickedContainer?.Item as ItemList;

        if (Item != null)
        {
            ItemTree.SelectedItem = Item;
        }

        // Rename needs an ItemList under the pointer. Delete also requires it not to be the
        // default list, and with no item IsDefault is null, which is not equal to false.
        RenameMenuItem.IsEnabled = (Item != null);
        DeleteMenuItem.IsEnabled = (Item?.IsDefault == false);
    }

    private void RenameMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (ItemTree.SelectedContainer != null)
        {
            ItemTree.SelectedContainer.BeginEdit();
        }
    }

    private void DeleteMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (ItemTree.SelectedItem is ItemList ActiveItem)
        {
            if (ActiveItem.IsDefault == false)
            {
                // The default list never reaches ConfirmDelete.
                this.ConfirmDelete(ActiveItem, null, null);
            }
        }
    }

    #endregion

    #region Drag & Drop

    private void ItemTree_OnDragInitialize(object sender, DragInitializeEventArgs e)
    {
        // When sorting by Name the order is not user-defined, so reorder drags are cancelled.
        if (viewModel.ViewOptions.Field == EntityRepository.Name)
        {
            e.Cancel = true;
            return;
        }

        // Reads the dragged tree item from the tree view's drag payload to label the drag visual.
        ItemList Item = (DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions)?.DragSourceItem?.Item as ItemList;

        if (Item != null)
        {
            TreeDragHelper.ApplyDragVisual(e, Item.DisplayName);
        }
    }

    private void ItemTree_OnDragOver(object sender, DragEventArgs e)
    {
        // Recipe-item groups arrive under the RecipeItem.Separator key; other payloads skip
        // validation, but the event is still marked handled.
        List<IngredientGroup2<RecipeItem>> DraggedItems = DragDropPayloadManager.GetDataFromObject(e.Data, RecipeItem.Separator) as List<IngredientGroup2<RecipeItem>>;
        
        if (DraggedItems?.Count > 0)
        {
            RadTreeViewItem DragOverItem = RoutedEventArgsExtensions.FindParentOfType<RadTreeViewItem>(e); 
            if (DragOverItem == null) return; // Not over a RadTreeViewItem
            ItemList DropTarget = DragOverItem?.Item as ItemList;
            bool Validate = false;

            if (DropTarget != null)
            {
                // Only the first group's FirstAltCategory is compared, so a drop is allowed onto
                // any list other than that one: groups from list 5 may go to list 7 but not back
                // to 5.
                if (DraggedItems[0].FirstAltCategory != DropTarget.Uid)
                {
                    Validate = true;
                }
            }
                
            e.Effects = (Validate) ? DragDropEffects.Move | DragDropEffects.Scroll : DragDropEffects.None;
            // Highlights the target only for a valid drop; ItemTree_OnDragLeave clears the
            // highlight.
            DragOverItem.IsDragOver = Validate;
        }

        e.Handled = true;
    }

    private void ItemTree_OnDragLeave(object sender, DragEventArgs e)
    {
        RadTreeViewItem DragOverItem = RoutedEventArgsExtensions.FindParentOfType<RadTreeViewItem>(e);
        
        if (DragOverItem != null)
        {
            DragOverItem.IsDragOver = false;
        }
    }

    private async void ItemTree_OnDrop(object sender, DragEventArgs e)
    {
        List<IngredientGroup2<RecipeItem>> DraggedItems = DragDropPayloadManager.GetDataFromObject(e.Data, RecipeItem.Separator) as List<IngredientGroup2<RecipeItem>>;
        
        if (DraggedItems?.Count > 0)
        {
            RadTreeViewItem DragOverItem = RoutedEventArgsExtensions.FindParentOfType<RadTreeViewItem>(e);
            ItemList Target = DragOverItem?.Item as ItemList;

            if (Target == null) return;

            // Saving and publishing run off the UI thread, and nothing follows the await.
            await Task.Run(() => 
            {
                foreach (IngredientGroup2<RecipeItem> Group in DraggedItems)
                {
                    // Iterates a copy of Members, so the loop does not depend on the group staying
                    // unchanged while items are saved and published.
                    foreach (RecipeItem Item in Group.Members.ToList())
                    {
                        // Items already in the target list are skipped, so they are not saved or
                        // announced again.
                        if (Item.ListUid != Target.Uid)
                        {
                            Item.ListUid = Target.Uid;
                            Stores.RecipeEntries.Save(Item, true);
                            MessageBus.Instance.Publish(new ItemAssignment(Item, ListKind.Custom, true), typeof(RecipeItem));
                        }
                    }
                }
            });          
        }
    }

    private void ItemTree_OnDragDropCompleted(object sender, DragDropCompletedEventArgs e)
    {
        // ReorderTreeItems yields the collection in its new order, or null when the drop was not a
        // reorder; null leaves the event unhandled.
        List<object> DraggedItems = TreeDragHelper.ReorderTreeItems(e, viewModel.Collection.ToList<object>());

        if (DraggedItems != null)
        {
            for (int Index = 0; Index < DraggedItems.Count; Index++)
            {
                ItemList DraggedItem = (DraggedItems[Index] as ItemList);                    
                // OrderFlag becomes the position, so the third item gets 2; every item is saved,
                // not only the moved one.
                DraggedItem.OrderFlag = Index;
                Stores.Categories.Save(DraggedItem, true);                    
            }

            e.Handled = true;
        }
    }

    #endregion

    #region Command Handlers

    private void DeleteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // Reuses the menu handler, so the command also deletes only a selected non-default
        // ItemList.
        DeleteMenuItem_Click(sender, e);
    }

    private void ViewModeMenu_Opened(object sender, RoutedEventArgs e)
    {
        // Each menu item's Tag holds an EntityRepository value; only the one matching the current
        // sort field is checked.
        for (int Index = 0; Index < ViewModeMenu.Items.Count; Index++)
        {
            RadMenuItem MenuItem = (RadMenuItem)ViewModeMenu.Items[Index];                
            EntityRepository ViewMode = (EntityRepository)MenuItem.Tag;
            MenuItem.IsChecked = (viewModel.ViewOptions.Field == ViewMode);
        }
    }
    
    private void ViewModeMenuItem_Click(object sender, RoutedEventArgs e)
    {
        RadMenuItem MenuItem = (RadMenuItem)sender;
        // Applies the chosen sort field, persists it as an int for the next ControlLoaded, then
        // reloads.
        viewModel.ViewOptions.Field = (EntityRepository)MenuItem.Tag;            
        AppSettings2.GroceryListSortOrder2 = (int)viewModel.ViewOptions.Field;
        Fetch();
    }
    #endregion

    /// <summary>
    /// Holds one prepared container and its item for the deferred BeginEditWhenLoaded callback.
    /// </summary>
    private sealed class PreparedItemState
    {
        public TreeEditorView Owner;
        public RadTreeViewItem PreparedContainer;
        public ItemList PreparedItem;

        public void BeginEditWhenLoaded()
        {
            if (PreparedContainer.IsLoaded)
            {
                // Rechecks EditingItem because it may have been cleared or replaced between the
                // prepare event and this callback.
                if (Owner.viewModel?.EditingItem == PreparedItem)
                {
                    PreparedContainer.BeginEdit();
                }
            }
        }
    }
}
