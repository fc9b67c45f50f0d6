/*
 * Code-behind for a tree of Aisle2 entries. It forwards the selection through ItemSelected,
 * renames entries in place and saves them, deletes them from a context menu, and reorders them by
 * dragging. ControlLoaded registers the drag handlers and restores the persisted sort key before
 * Fetch loads the tree; MenuItem_Click changes that key, stores it and reloads. Dragging to
 * reorder is allowed only while the sort key is not Name. Dropping a PantryItem list onto an entry
 * reassigns each item's LocationUid to that entry and saves it on a worker thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.TreeView;
using Telerik.Windows.DragDrop;
using Paprika.Shared.Billing;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = Telerik.Windows.DragDrop.DragEventArgs;

namespace Recipes;

public partial class ItemTreePage : ViewBase<ItemTreeViewModel>
{
    /// <summary>
    /// Raised with the newly selected entry whenever the tree's selection is an Aisle2; PantryPage
    /// passes it on to its print view.
    /// </summary>
    public event EventHandler<Aisle2>? ItemSelected;

    /// <summary>
    /// The container hit by the previous click; a second click on the same Aisle2 container starts
    /// inline editing.
    /// </summary>
    private RadTreeViewItem? lastClickedItem;

    public ItemTreePage()
    {
        InitializeComponent();
        AutomationExtensions.SetAutomationId(ItemTree, ResourceStrings.Lookup(77990));
    
        AutomationExtensions.SetAutomationId(GroupDropDownButton, ResourceStrings.Lookup(85869));
       
        AutomationExtensions.SetAutomationId(DeleteMenuItem, ResourceStrings.Lookup(85783));
        AutomationExtensions.SetAutomationId(RenameMenuItem, ResourceStrings.Lookup(85820));
        
        // The last delegate is true when there is no view model or the sort key is not Name, the
        // same test OnDragInitialize uses to allow dragging; each reordered entry is saved through
        // Stores.Subscriptions.
        ReorderMenu.AttachContextMenu<Aisle2>(ItemTree, ItemContextMenu, () => viewModel?.Collection, d => Stores.Subscriptions.Save(d, true), () => viewModel == null || viewModel.Options.Field != CollectionSortKey.Name);
    }

    protected override void ControlLoaded(object? sender, RoutedEventArgs e)
    {
        base.ControlLoaded(sender, e);
        // The final true registers each handler for events the tree has already marked handled, so
        // these handlers still run.
        DragDropManager.AddDragInitializeHandler(ItemTree, OnDragInitialize, true);
        DragDropManager.AddDragOverHandler(ItemTree, OnDragOver, true);
        DragDropManager.AddDragDropCompletedHandler(ItemTree, OnDragDropCompleted, true);
        DragDropManager.AddDragLeaveHandler(ItemTree, OnDragLeave, true);
        DragDropManager.AddDropHandler(ItemTree, OnDrop, true);
        // The stored int is cast back to the enum that MenuItem_Click saved, and it is set before
        // Fetch so the first load already uses it.
        viewModel.Options.Field = (CollectionSortKey) AppSettings2.PantryLocationSortOrder2;
        Fetch();
    }

    private void AddFolderMenuButton_Click(object sender, RoutedEventArgs e)
    {
        // Without access, a PurchaseWindow owned by this page's window opens and no entry is
        // added.
        if (!PurchaseAccess.HasAccess(SearchResultKind.Step))
        {
            new PurchaseWindow(Stage.Second, false, SearchResultKind.Step, default(PurchaseMode?), false)
            {
                Owner = Window.GetWindow(this)
            }.Show();
            return;
        }
        viewModel.AddNewItem();
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ItemTree.SelectedItem is Aisle2 d)
        {
            ItemSelected?.Invoke(this, d);
            return;
        }
        // If the selection was cleared because the removed entry no longer exists in the
        // collection, it falls back to the first IsDefault entry, or to null if there is none.
        if (e.RemovedItems.OfType<Aisle2>().Any(IsMissingFromCollection))
        {
            ItemTree.SelectedItem = (viewModel.Collection.OfType<Aisle2>().FirstOrDefault(x => x.IsDefault));
        }
    }

    private void OnEdited(object sender, RadTreeViewItemEditedEventArgs e)
    {
        if (e.NewValue is Aisle2 d)
        {
            Stores.Subscriptions.Save(d, true);
            MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(d, ListKind.Custom, true), typeof(Aisle2));
        }
        // Clearing SelectedItem keeps OnItemPrepared from reopening the editor when this container
        // is prepared again.
        viewModel.SelectedItem = null;
    }

    private void OnItemPrepared(object sender, RadTreeViewItemPreparedEventArgs e)
    {
        // AddNewItem marks the new entry as SelectedItem, so editing starts once its container
        // appears. The call is deferred to Loaded priority and both conditions are checked again,
        // because the container may not be loaded yet or the selection may have changed.
        if (e.PreparedItem?.Item is Aisle2 d && viewModel?.SelectedItem == d)
        {
            base.Dispatcher.BeginInvoke(new Action(delegate
            {
                if (e.PreparedItem!.IsLoaded && viewModel?.SelectedItem == d)
                {
                    e.PreparedItem.BeginEdit();
                }
            }), DispatcherPriority.Loaded);
        }
    }

    private void OnItemClick(object sender, RadRoutedEventArgs e)
    {
        // Two clicks in a row on the same Aisle2 container enter edit mode. lastClickedItem is
        // replaced on every click, and becomes null when the source is not a tree item.
        if (e.OriginalSource is RadTreeViewItem { Item: Aisle2 } radTreeViewItem && lastClickedItem != null && radTreeViewItem == lastClickedItem)
        {
            lastClickedItem.IsInEditMode = true;
        }
        lastClickedItem = (e.OriginalSource as RadTreeViewItem);
    }

    private void RadTreeView_MouseDown(object sender, RoutedEventArgs e)
    {
        // A press outside any tree item commits a pending inline edit.
        if (RoutedEventArgsExtensions.GetDataContextOfType<RadTreeViewItem>(e) == null && ItemTree.SelectedContainer != null && ItemTree.SelectedContainer.IsInEditMode)
        {
            ItemTree.SelectedContainer!.CommitEdit();
        }
    }

    private void ContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        // The right-clicked entry becomes the selection because Rename and Delete act on the
        // selection. For a click on empty space d is null, so both items are disabled;
        // d?.IsDefault == false is also false for the default entry.
        Aisle2 d = ItemContextMenu!.GetClickedElement<RadTreeViewItem>()?.Item as Aisle2;
        if (d != null)
        {
            ItemTree.SelectedItem = (d);
        }
        RenameMenuItem.IsEnabled = (d != null);
        DeleteMenuItem.IsEnabled = (d?.IsDefault == false);
    }

    private void Rename_Click(object sender, RoutedEventArgs e)
    {
        if (ItemTree.SelectedContainer != null)
        {
            ItemTree.SelectedContainer!.BeginEdit();
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        Aisle2 d = ItemTree.SelectedItem as Aisle2;
        // The default entry is never deleted, even when the Delete key binding reaches this method
        // without the context menu.
        if (d != null && !d.IsDefault)
        {
            base.ConfirmDelete(d);
        }
    }

    private void OnDragInitialize(object sender, DragInitializeEventArgs e)
    {
        // When sorting by Name the drag is cancelled; otherwise the drag visual shows the dragged
        // entry's DisplayName.
        if (viewModel.Options.Field != CollectionSortKey.Name)
        {
            Aisle2 d = (DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions)?.DragSourceItem?.Item as Aisle2;
            if (d != null)
            {
                TreeDragHelper.ApplyDragVisual(e, d.DisplayName);
            }
        }
        else
        {
            e.Cancel = true;
        }
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Only a non-empty PantryItem list is evaluated; any other payload just gets Handled set.
        if (DragDropPayloadManager.GetDataFromObject(e.Data, PantryItem.DefaultName) is List<PantryItem> list && list.Count > 0)
        {
            RadTreeViewItem radTreeViewItem = RoutedEventArgsExtensions.FindParentOfType<RadTreeViewItem>(e);
            if (radTreeViewItem == null)
            {
                return;
            }
            Aisle2? obj = radTreeViewItem?.Item as Aisle2;
            bool flag = false;
            if (obj != null)
            {
                string locationUid = list[0].LocationUid;
                // Only the first item's LocationUid is checked. A non-default target accepts the
                // drop when that value differs from its Uid, and a null value counts as different.
                // A default target also needs a non-null value, so a null-location item over the
                // default entry is refused.
                flag = ((!obj.IsDefault) ? (locationUid != obj.Uid) : (locationUid != null && locationUid != obj.Uid));
            }
            e.Effects = (flag ? DragDropEffects.Move | DragDropEffects.Scroll : DragDropEffects.None);
            // Highlights the target only while the drop would be accepted.
            radTreeViewItem.IsDragOver = flag;
        }
        e.Handled = true;
    }

    private void OnDragLeave(object sender, DragEventArgs e)
    {
        RadTreeViewItem radTreeViewItem = RoutedEventArgsExtensions.FindParentOfType<RadTreeViewItem>(e);
        if (radTreeViewItem != null)
        {
            radTreeViewItem.IsDragOver = false;
        }
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        if (!(DragDropPayloadManager.GetDataFromObject(e.Data, PantryItem.DefaultName) is List<PantryItem> list) || list.Count <= 0)
        {
            return;
        }
        RadTreeViewItem radTreeViewItem = RoutedEventArgsExtensions.FindParentOfType<RadTreeViewItem>(e);
        Aisle2 target;
        if ((target = radTreeViewItem?.Item as Aisle2) == null)
        {
            return;
        }
        // If any dragged item fails the access check for the target, nothing moves and the
        // purchase destination is shown instead.
        if (list.Any((PantryItem x) => !PurchaseAccess.CanUseRecipe(target, x.LocationUid)))
        {
            NavigationHelper.ShowDestination(this, SearchResultKind.Step);
            return;
        }
        // Runs on a thread-pool thread: each item takes the target's Uid, is saved, and gets its
        // own ItemAssignment.
        await Task.Run(delegate
        {
            foreach (PantryItem item in list)
            {
                item.LocationUid = target.Uid;
                Stores.ItemLists.Save(item, true);
                MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(item, ListKind.Custom, true), typeof(PantryItem));
            }
        });
    }

    private void OnDragDropCompleted(object sender, DragDropCompletedEventArgs e)
    {
        // A null result leaves the order unchanged. Otherwise each entry's OrderFlag becomes its
        // index, so the third entry in the list gets 2, and every entry is saved.
        List<object> list = TreeDragHelper.ReorderTreeItems(e, viewModel.Collection.ToList<object>());
        if (list == null)
        {
            return;
        }
        for (int i = 0; i < list.Count; i++)
        {
            Aisle2 aisle = (list[i] as Aisle2);
            aisle.OrderFlag = (i);
            Stores.Subscriptions.Save(aisle, true);
        }
        e.Handled = true;
    }

    private void Delete_InputBinding(object sender, ExecutedRoutedEventArgs e)
    {
        // The keyboard binding reuses Delete_Click, so it keeps the same default-entry guard.
        Delete_Click(sender, e);
    }

    private void MenuGroupItem_Opened(object sender, RoutedEventArgs e)
    {
        // Checks only the item whose Tag equals the current sort key. Every Tag must be a
        // CollectionSortKey, or the cast throws.
        for (int i = 0; i < GroupMenuItem.Items.Count; i++)
        {
            RadMenuItem optionsMenuGroupItem = (RadMenuItem)GroupMenuItem.Items[i];
            CollectionSortKey sortKey = (CollectionSortKey) optionsMenuGroupItem.Tag;
            optionsMenuGroupItem.IsChecked = ((viewModel.Options.Field == sortKey));
        }
    }

    private void MenuItem_Click(object? sender, RoutedEventArgs e)
    {
        RadMenuItem menuItem = (RadMenuItem)sender;
        viewModel.Options.Field = (CollectionSortKey) menuItem.Tag;
        // Stored as an int so ControlLoaded can restore it; Fetch then reloads in the new order.
        AppSettings2.PantryLocationSortOrder2 = (int)viewModel.Options.Field;
        Fetch();
    }

    private bool IsMissingFromCollection(Aisle2 item)
    {
        // The match is by Uid through FindByKey; a null view model counts as missing.
        return viewModel?.Collection.FindByKey(item.Uid) == null;
    }
}
