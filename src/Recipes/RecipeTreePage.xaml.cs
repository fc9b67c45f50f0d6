/*
 * Tree page listing Aisle items from its view model, with rename, delete, context-menu reordering
 * and drag-and-drop reordering, each change persisted through Stores.Identities.Save. Adding
 * creates an item in the view model and marks it as SelectedItem; when the tree prepares that
 * item's container, the page queues an edit so the item opens for renaming, and finishing an edit
 * clears the selection again. A completed drag renumbers every item's OrderFlag from its new list
 * position and saves them all. The view model loads its items through an ItemOrderFilter into a
 * NameSortKind collection.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.TreeView;
using Telerik.Windows.DragDrop;
using System.Linq;
using System.Collections.Generic;

namespace Recipes
{
    public partial class RecipeTreePage : ViewBase<RecipeTreeViewModel>
    {
        #region Events
        public RecipeTreePage()
        {
            InitializeComponent();
            AutomationExtensions.SetAutomationId(RecipeTree, ResourceStrings.Lookup(92365));
            AutomationExtensions.SetAutomationId(DeleteMenuItem, ResourceStrings.Lookup(92024));
            AutomationExtensions.SetAutomationId(RenameMenuItem, ResourceStrings.Lookup(92001));

            // The menu gets a getter rather than the collection itself, so it reads whatever the
            // view model holds when it is used, plus a callback that saves an item.
            ReorderMenu.AttachContextMenu(RecipeTree, TreeContextMenu, GetCollection, item => Stores.Identities.Save(item, true), null);
        }

        protected override void ControlLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            base.ControlLoaded(sender, e);
            // The trailing true registers the handlers for events already marked handled, so the
            // tree's own drag handling does not stop them from running.
            Telerik.Windows.DragDrop.DragDropManager.AddDragInitializeHandler(RecipeTree, OnDragInitialize, true);
            Telerik.Windows.DragDrop.DragDropManager.AddDragDropCompletedHandler(RecipeTree, OnDragDropCompleted, true);
            Fetch();
        }

        private void OnItemEdited(object sender, Telerik.Windows.Controls.RadTreeViewItemEditedEventArgs e)
        {
            // Only Aisle values are saved and announced; SelectedItem is cleared in every case so
            // OnItemPrepared won't reopen editing if the container is prepared again.
            if (e.NewValue is Aisle grocery)
            {
                Stores.Identities.Save(grocery, true);
                MessageBus.Instance.Publish(new ItemAssignment(grocery, ListKind.Custom, true), typeof(Aisle));
            }
            viewModel.SelectedItem = null;
        }

        private void OnItemPrepared(object sender, Telerik.Windows.Controls.RadTreeViewItemPreparedEventArgs e)
        {
            RadTreeViewItem preparedItem = e.PreparedItem;
            if (preparedItem?.Item is Aisle grocery)
            {
                if (viewModel?.SelectedItem == grocery)
                {
                    // Editing is deferred to Loaded priority because the container may not be
                    // loaded yet; both checks repeat inside because the container may have
                    // unloaded or the selection changed before the callback runs.
                    Dispatcher.BeginInvoke(new Action(delegate ()
                    {
                        if (preparedItem.IsLoaded)
                        {
                            if (viewModel?.SelectedItem == grocery)
                            {
                                preparedItem.BeginEdit();
                            }
                        }
                    }), DispatcherPriority.Loaded);
                }
            }
        }
        #endregion

        #region Context Menu Events
        private void OnContextMenuOpened(object sender, RoutedEventArgs e)
        {
            // Selecting the clicked aisle makes Rename and Delete act on it rather than on the
            // previous selection.
            if (TreeContextMenu.GetClickedElement<RadTreeViewItem>()?.Item is Aisle item)
            {
                RecipeTree.SelectedItem = item;
            }
        }

        private void OnRenameClicked(object sender, RadRoutedEventArgs e)
        {
            if (RecipeTree.SelectedContainer != null)
            {
                RecipeTree.SelectedContainer.BeginEdit();
            }
        }

        private void OnDeleteClicked(object sender, RadRoutedEventArgs e)
        {
            if (RecipeTree.SelectedItem is Aisle grocery)
            {
                this.ConfirmDelete(grocery);
            }
        }
        #endregion

        #region Drag Events
        private void OnDragInitialize(object sender, DragInitializeEventArgs e)
        {
            TreeViewDragDropOptions options = DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;
            if (options?.DragSourceItem?.Item is Aisle grocery)
            {
                TreeDragHelper.ApplyDragVisual(e, grocery.DisplayName);
            }
        }

        private void OnDragDropCompleted(object sender, DragDropCompletedEventArgs e)
        {
            TreeViewDragDropOptions options = DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;
            // Only move drops reorder; any other action just marks the event handled.
            if (options != null && options.DropAction == DropAction.Move)
            {
                List<object> items = viewModel.Collection.ToList();
                Aisle draggedGrocery = options.DragSourceItem.Item as Aisle;
                int draggedIndex = items.IndexOf(draggedGrocery);
                Aisle dropTarget = options.DropTargetItem?.Item as Aisle;
                // A drop with no aisle as the target ends without changing the order.
                if (dropTarget == null)
                {
                    e.Handled = true;
                    return;
                }
                int dropIndex = items.IndexOf(dropTarget);
                if (options.DropPosition == DropPosition.After)
                {
                    dropIndex = dropIndex + 1;
                }

                // Example: items [A,B,C,D], drag A (index 0) after C (index 2) gives dropIndex 3;
                // removing A shifts later items left, so since 0 < 3 dropIndex becomes 2 and
                // inserting yields [B,C,A,D].
                items.RemoveAt(draggedIndex);
                if (draggedIndex < dropIndex)
                {
                    dropIndex = dropIndex - 1;
                }

                items.Insert(dropIndex, draggedGrocery);
                // Every item, not just the moved one, gets OrderFlag equal to its new position and
                // is saved, so the stored order matches the list.
                for (int i = 0; i < items.Count; i++)
                {
                    Aisle temp = items[i] as Aisle;
                    temp.OrderFlag = i;
                    Stores.Identities.Save(temp, true);
                }
            }
            e.Handled = true;
        }
        #endregion

        #region Properties

        public void AddItem()
        {
            viewModel.AddNewItem();
        }

        private NameSortKind<Aisle> GetCollection()
        {
            return viewModel?.Collection;
        }
        #endregion
    }

    public class RecipeTreeViewModel : CollectionScreen<Aisle>
    {
        /// <summary>
        /// The same filter drives both the fetch and the grouping in PerformLoad.
        /// </summary>
        public ItemOrderFilter Repository { get; set; } = new ItemOrderFilter();

        private Aisle selectedItem;
        public Aisle SelectedItem
        {
            get { return selectedItem; }
            set { selectedItem = value; }
        }

        protected override void PerformLoad()
        {
            IEnumerable<Aisle> names = Stores.Identities.Fetch(Repository);
            // Items are grouped by the NameSortKind built from the filter, which then becomes the
            // collection the tree binds to.
            NameSortKind<Aisle> CategoryGroups = new NameSortKind<Aisle>(Repository);
            CategoryGroups.ProcessResults(names);
            Collection = CategoryGroups;
        }

        public void AddNewItem()
        {
            Aisle item = new Aisle();
            item.Name = Strings.BestText;
            // The order value comes from the store's next id, not from the collection's count.
            item.OrderFlag = Stores.Identities.NextId();

            Stores.Identities.Save(item, true);
            MessageBus.Instance.Publish(new ItemAssignment(item, ListKind.Shopping, false), typeof(Aisle));
            // Setting SelectedItem here is what makes OnItemPrepared start editing the new item
            // once its container appears.
            SelectedItem = item;
        }
    }
}
