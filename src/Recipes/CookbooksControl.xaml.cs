/*
 * Shows the cookbooks in a tree and lets the user add, rename, delete, share and reorder them.
 * CookbookListViewModel queries the store with its Filter and wraps the results in a NameSortKind
 * collection; on load the control restores Filter.SortKey from the saved setting before calling
 * Fetch. A new cookbook is kept in EditingCookbook so that when its tree item is prepared, inline
 * editing starts, and ending the edit saves it and clears EditingCookbook. Drag reordering applies
 * only while the sort key is ItemGrouping.Id; then every cookbook's OrderFlag is rewritten to its
 * new position and saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.TreeView;
using Telerik.Windows.DragDrop;
using Paprika.Shared.Models;

namespace Recipes
{
    public class CookbookListViewModel : CollectionScreen<Cookbook>
    {
        public CookbookFilter Filter { get; set; } = new();
        public Cookbook? EditingCookbook { get; set; }

        protected override void PerformLoad()
        {
            IEnumerable<Cookbook> results = Stores.Cookbooks.Query(Filter);
            // The collection gets the same Filter the query used, and Collection is replaced only
            // after the results are processed.
            NameSortKind<Cookbook> collection = new(Filter);
            collection.ProcessResults(results);
            Collection = collection;
        }

        public void AddCookbook()
        {
            Cookbook newCookbook = new();
            newCookbook.Name = Strings.NewCookbook;
            // The new cookbook's OrderFlag comes from the store's next id.
            newCookbook.OrderFlag = Stores.Cookbooks.NextId();
            // The creation time is cut to whole seconds.
            newCookbook.Created = DateTimeExtensions.TruncateToSecond(DateTime.Now);
            Stores.Cookbooks.Save(newCookbook, true);
            MessageBus.Instance.Publish(new ItemAssignment(newCookbook, ListKind.Shopping, false), typeof(Cookbook));
            // This is set after the save so that CheckViewItem starts a rename when the new
            // cookbook's tree item is prepared.
            EditingCookbook = newCookbook;
        }
    }

    public partial class CookbookTreeControl : ViewBase<CookbookListViewModel>
    {
        public CookbookTreeControl()
        {
            InitializeComponent();

            AutomationExtensions.SetAutomationId(CookbookTree, ResourceStrings.Lookup(91023));
            AutomationExtensions.SetAutomationId(DeleteMenuItem, ResourceStrings.Lookup(97318));
            AutomationExtensions.SetAutomationId(RenameMenuItem, ResourceStrings.Lookup(97487));
            AutomationExtensions.SetAutomationId(EditMenuItem, ResourceStrings.Lookup(97526));
            // The reorder menu acts only while IsManualOrder holds, and it saves each cookbook it
            // changes through Save.
            ReorderMenu.AttachContextMenu<Cookbook>(CookbookTree, ContextMenu, GetCollection,
                cookbook => Stores.Cookbooks.Save(cookbook, true), IsManualOrder);
        }

        protected override void ControlLoaded(object sender, RoutedEventArgs e)
        {
            base.ControlLoaded(sender, e);
            // The true argument (handledEventsToo) lets these handlers run even when the tree has
            // already marked the drag events handled.
            DragDropManager.AddDragInitializeHandler(CookbookTree, OnDragInitialize, true);
            DragDropManager.AddDragOverHandler(CookbookTree, OnDragOver, true);
            DragDropManager.AddDragDropCompletedHandler(CookbookTree, OnDragDropCompleted, true);
            // The saved sort order is applied before the first Fetch, so the first load already
            // uses it.
            viewModel.Filter.SortKey = (ItemGrouping)AppSettings2.CookbookSortOrder2;
            Fetch();
        }

        protected override void ViewModelLoaded()
        {
            base.ViewModelLoaded();

            // Selects the tree item whose Uid matches the current cookbook and stops at the first
            // match. If nothing matches, the selection is left unchanged.
            Cookbook collapseCookbook = CookbookManager.Instance.GetCurrentCookbook();
            foreach (Cookbook cookbook in viewModel.Collection.Flatten().Cast<Cookbook>())
            {
                if (cookbook.Uid == collapseCookbook.Uid)
                {
                    CookbookTree.SelectedItem = cookbook;
                    break;
                }
            }
        }

        /// <summary>
        /// Runs when an inline edit ends. The cookbook is saved and announced only when the new
        /// value is a Cookbook. EditingCookbook is cleared in every case, so preparing the item
        /// again won't reopen the editor.
        /// </summary>
        private void CheckEditStatus(object sender, RadTreeViewItemEditedEventArgs e)
        {
            if (e.NewValue is Cookbook currentCookbook)
            {
                Stores.Cookbooks.Save(currentCookbook, true);
                MessageBus.Instance.Publish(new ItemAssignment(currentCookbook, ListKind.Custom, true), typeof(Cookbook));
            }

            viewModel.EditingCookbook = null;
        }

        private void CheckViewItem(object sender, RadTreeViewItemPreparedEventArgs e)
        {
            RadTreeViewItem recipeItem = e.PreparedItem;
            if (recipeItem?.Item is Cookbook result)
            {
                // This is a reference comparison with the cookbook that AddCookbook created.
                if (viewModel?.EditingCookbook == result)
                {
                    recipeItem.BeginEdit();
                }
            }
        }

        /// <summary>
        /// Runs when the context menu opens. A click on empty space disables all three items.
        /// Otherwise the clicked cookbook becomes the selection, because the menu handlers act on
        /// SelectedItem. Edit needs IsNotOwned, and Delete is refused for the default cookbook.
        /// </summary>
        private void CheckOptions(object sender, RoutedEventArgs e)
        {
            RadTreeViewItem item = ContextMenu.GetClickedElement<RadTreeViewItem>();
            if (item?.Item is not Cookbook cookbook)
            {
                RenameMenuItem.IsEnabled = false;
                EditMenuItem.IsEnabled = false;
                DeleteMenuItem.IsEnabled = false;
                return;
            }

            CookbookTree.SelectedItem = cookbook;
            RenameMenuItem.IsEnabled = true;
            EditMenuItem.IsEnabled = cookbook.IsNotOwned;
            DeleteMenuItem.IsEnabled = !cookbook.IsDefault;
        }

        private void RenameCookbook_Click(object sender, RadRoutedEventArgs e)
        {
            if (CookbookTree.SelectedContainer != null)
            {
                CookbookTree.SelectedContainer.BeginEdit();
            }
        }

        private async void DeleteCookbook_Click(object sender, RadRoutedEventArgs e)
        {
            // The default cookbook is excluded here too, in case the handler is reached while it
            // is selected.
            if (CookbookTree.SelectedItem is Cookbook { IsDefault: false } cookbook)
            {
                string message = String.Format(Strings.SpiceText, cookbook.DisplayName);
                int? result =
                    await ChoiceDialog.ShowAsync(this, message,
                        Strings.HerbText, Strings.VinegarText, Strings.SweetenerText, false);

                // A null result means the dialog was dismissed without a choice, so nothing is
                // deleted.
                if (result.HasValue)
                {
                    try
                    {
                        // result == 0 (the first choice) is passed as DeleteCookbook's flag. The
                        // deletion runs off the UI thread, and any exception is logged and shown
                        // as a warning.
                        await Task.Run(() => CookbookManager.Instance.DeleteCookbook(cookbook, result == 0));
                    }
                    catch (Exception c)
                    {
                        TraceLog.LogError(ResourceStrings.Lookup(96968), c);
                        UIElementExtensions.ShowWarning(this, c.Message, Strings.TermsText, null);
                    }
                }
            }
        }

        private async void EditCookbook_Click(object sender, RadRoutedEventArgs e)
        {
            // Without access, only the purchase window opens, and it opens modelessly; the share
            // dialog is not shown.
            if (!PurchaseAccess.HasAccess(SearchResultKind.Other))
            {
                new PurchaseWindow(Stage.Second, false, SearchResultKind.Other, null, false)
                    { Owner = Window.GetWindow(this) }.Show();
                return;
            }

            if (CookbookTree.SelectedItem is Cookbook currentCookbook)
            {
                await new ShareRecipesDialog(currentCookbook)
                    { Owner = Window.GetWindow(this) }.ShowDialogAsync();
            }
        }

        private void OnDragInitialize(object sender, DragInitializeEventArgs e)
        {
            TreeViewDragDropOptions options = DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;
            if (options?.DragSourceItem?.Item is Cookbook cookbook)
            {
                TreeDragHelper.ApplyDragVisual(e, cookbook.DisplayName);
            }
        }

        private void OnDragOver(object sender, Telerik.Windows.DragDrop.DragEventArgs e)
        {
            // When the sort isn't manual (Id), drops are refused by setting DropAction to None and
            // clearing the effects.
            if (viewModel.Filter.SortKey != ItemGrouping.Id)
            {
                if (DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) is TreeViewDragDropOptions options)
                {
                    options.DropAction = DropAction.None;
                    e.Effects = System.Windows.DragDropEffects.None;
                    e.Handled = true;
                }
            }
        }

        private void OnDragDropCompleted(object sender, DragDropCompletedEventArgs e)
        {
            TreeViewDragDropOptions options = DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;
            // Only completed moves in manual order are applied. The index arithmetic is adjusted
            // because removing the dragged item shifts later positions. For [A,B,C,D], dragging A
            // after C gives toIndex 3, which becomes 2 after removal, so the result is [B,C,A,D].
            // Dragging D before B gives toIndex 1, which is unchanged, so the result is [A,D,B,C].
            if (options != null && options.DropAction == DropAction.Move && viewModel.Filter.SortKey == ItemGrouping.Id)
            {
                List<object> items = viewModel.Collection.Cast<object>().ToList();
                Cookbook dragged = options.DragSourceItem.Item as Cookbook;
                int fromIndex = items.IndexOf(dragged);
                if (options.DropTargetItem?.Item is not Cookbook target)
                {
                    return;
                }

                int toIndex = items.IndexOf(target);
                if (options.DropPosition == Telerik.Windows.Controls.DropPosition.After)
                {
                    toIndex++;
                }

                items.RemoveAt(fromIndex);
                if (fromIndex < toIndex)
                {
                    toIndex--;
                }

                items.Insert(toIndex, dragged);
                // Every cookbook is renumbered 0..n-1 and saved, including the ones whose position
                // didn't change.
                for (int i = 0; i < items.Count; i++)
                {
                    Cookbook cookbook = items[i] as Cookbook;
                    cookbook.OrderFlag = i;
                    Stores.Cookbooks.Save(cookbook, true);
                }
            }

            // The event is marked handled whether or not a reorder happened.
            e.Handled = true;
        }

        public void AddCookbook()
        {
            viewModel.AddCookbook();
        }

        /// <summary>
        /// Stores the chosen sort in the settings, so ControlLoaded restores it next time, then
        /// reloads.
        /// </summary>
        public void ApplyFilter(ItemGrouping type)
        {
            viewModel.Filter.SortKey = type;
            AppSettings2.CookbookSortOrder2 = (int)type;
            Fetch();
        }

        private NameSortKind<Cookbook> GetCollection()
        {
            return viewModel?.Collection;
        }

        /// <summary>
        /// Manual order means sorting by Id. The drag handlers use the same test.
        /// </summary>
        private bool IsManualOrder()
        {
            return viewModel?.Filter.SortKey == ItemGrouping.Id;
        }
    }
}
