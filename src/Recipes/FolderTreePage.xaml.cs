/*
 * Shows the ApiResponse items of the TreeItemLoader view model in a tree that can be reordered and
 * lets the user add or delete entries. The constructor wires a reorder context menu that reads the
 * collection through GetCollection and saves items it changes. ControlLoaded registers the
 * drag-drop handler and starts Fetch. A completed move drop rebuilds the order in a list and
 * writes each item's position to OrderFlag before saving it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.TreeView;
using Telerik.Windows.DragDrop;

namespace Recipes;

/// <summary>
/// 可拖拽排序的条目树，支持添加与删除自定义条目。
/// </summary>
public partial class FolderTreePage : ViewBase<TreeItemLoader>
{
    public FolderTreePage()
    {
        InitializeComponent();
        AutomationExtensions.SetAutomationId(itemTree, ResourceStrings.Lookup(167279));
        AutomationExtensions.SetAutomationId(deleteMenuItem, ResourceStrings.Lookup(168973));
        AutomationExtensions.SetAutomationId(addMenuItem, ResourceStrings.Lookup(169007));
        // The collection is passed as a delegate so the menu reads it when used; GetCollection
        // returns null until the view model exists.
        ReorderMenu.AttachContextMenu<ApiResponse>(itemTree, itemContextMenu, GetCollection, item => Stores.Devices.Save(item, true), null);
    }

    protected override void ControlLoaded(object sender, RoutedEventArgs e)
    {
        base.ControlLoaded(sender, e);
        // The true argument keeps the handler running even when the tree has already marked the
        // drag-drop event handled.
        DragDropManager.AddDragDropCompletedHandler(itemTree, OnDragDropCompleted, true);
        Fetch();
    }

    private void OnContextMenuOpened(object sender, RoutedEventArgs e)
    {
        var item = itemContextMenu.GetClickedElement<RadTreeViewItem>()?.Item as ApiResponse;
        if (item != null)
        {
            itemTree.SelectedItem = item;
        }
        // Delete is enabled only when a node was right-clicked and its item is custom; clicking
        // empty space disables it.
        deleteMenuItem.IsEnabled = item != null && item.IsCustom;
    }

    private async void OnAddClicked(object sender, RadRoutedEventArgs e)
    {
        var selected = itemTree.SelectedItem as ApiResponse;
        // With nothing selected Recipe is null; otherwise the dialog receives a clone of the
        // selected item.
        await new RecipeDialog { Owner = Window.GetWindow(this), Recipe = selected?.Clone() }.ShowDialogAsync();
    }

    private void OnDeleteClicked(object sender, RadRoutedEventArgs e)
    {
        if (itemTree.SelectedItem is ApiResponse item && item.IsCustom)
        {
            this.ConfirmDelete(item, null, null);
        }
    }

    private void OnDragDropCompleted(object sender, DragDropCompletedEventArgs e)
    {
        if (DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) is TreeViewDragDropOptions options
            && options.DropAction == DropAction.Move)
        {
            List<object> items = viewModel.Collection.Cast<object>().ToList();
            var dragged = options.DragSourceItem.Item as ApiResponse;
            int oldIndex = items.IndexOf(dragged);
            if (options.DropTargetItem?.Item is not ApiResponse target)
            {
                return;
            }
            int newIndex = items.IndexOf(target);
            if (options.DropPosition == DropPosition.After)
            {
                newIndex++;
            }
            // Example: with items A,B,C,D, dragging A (index 0) after C gives newIndex 3; removing
            // A shifts C left, so newIndex drops to 2 and A lands between C and D.
            items.RemoveAt(oldIndex);
            if (oldIndex < newIndex)
            {
                newIndex--;
            }
            items.Insert(newIndex, dragged);
            // Every item gets its list position as OrderFlag and is saved, not just the moved one.
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i] as ApiResponse;
                item.OrderFlag = i;
                Stores.Devices.Save(item, true);
            }
        }
        e.Handled = true;
    }

    private NameSortKind<ApiResponse> GetCollection()
    {
        return viewModel?.Collection;
    }
}
