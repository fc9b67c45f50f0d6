/*
 * Shows saved bookmarks from Stores.Searches in an editable grid, filtered by the text in
 * FilterBox and sorted by a LinkKind field that is kept in AppSettings2. Any change to the field
 * or the search text goes through Reload, which unregisters the old NameSortKind listener, queries
 * the store, builds a new collection, registers it and rebinds the grid. Drag reordering and the
 * reorder context menu share PersistItem and are enabled only in the unfiltered Id order. Row
 * inserts and edits go through SaveBookmark, and deletions publish ItemAssignment messages on
 * MessageBus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

namespace Recipes
{
    public partial class BookmarkWindow : DialogWindow
    {
        /// <summary>
        /// Null until WindowLoaded runs the first Reload; each Reload replaces it after
        /// unregistering the previous instance, so only one collection listens at a time.
        /// </summary>
        private NameSortKind<Bookmark> bookmarks;

        /// <summary>
        /// Holds the only query inputs, Field and SearchText; Reload, the sort menu and the reorder
        /// predicates all read it.
        /// </summary>
        private readonly TextFilter filter = new TextFilter();

        public BookmarkWindow()
        {
            InitializeComponent();
            AutomationExtensions.SetAutomationId(DeleteItem, ResourceStrings.Lookup(184538));
            AutomationExtensions.SetAutomationId(BookmarkGrid, ResourceStrings.Lookup(184570));
            AutomationExtensions.SetAutomationId(FilterBox, ResourceStrings.Lookup(184560));
            AutomationExtensions.SetAutomationId(MenuButton, ResourceStrings.Lookup(184544));
            AutomationExtensions.SetAutomationId(ThirdFilterItem, ResourceStrings.Lookup(184509));
            AutomationExtensions.SetAutomationId(FirstFilterItem, ResourceStrings.Lookup(184487));
            AutomationExtensions.SetAutomationId(SecondFilterItem, ResourceStrings.Lookup(192336));

            Configure(Strings.CookbookCommentText, 640, 480);

            // The lambdas read bookmarks and filter at call time, so they always see the
            // collection from the latest Reload; reordering is allowed only when the field is
            // LinkKind.Id and the search text is null or empty.
            GridDragReorderHelper.AttachDragReorder<Bookmark>(BookmarkGrid, () => bookmarks, PersistItem, e => e.Title, () => filter.Field == LinkKind.Id && string.IsNullOrEmpty(filter.SearchText));
            ReorderMenu.AttachContextMenu<Bookmark>(BookmarkGrid, GridContextMenu, () => bookmarks, PersistItem, () => filter.Field == LinkKind.Id && string.IsNullOrEmpty(filter.SearchText));
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // Restores the saved sort field before the first query; SortItem_Click writes it back.
            filter.Field = (LinkKind)AppSettings2.BookmarkSortOrder2;
            Reload();
        }

        protected override void WindowUnloaded(object sender, RoutedEventArgs e)
        {
            base.WindowUnloaded(sender, e);
            // bookmarks is still null if the window unloads before WindowLoaded has run.
            bookmarks?.UnregisterListener();
        }

        internal static void PersistItem(Bookmark item)
        {
            Stores.Searches.Save(item, true);
        }

        private void Reload()
        {
            bookmarks?.UnregisterListener();

            IEnumerable<Bookmark> items = Stores.Searches.Search(filter);
            bookmarks = new NameSortKind<Bookmark>(filter);
            bookmarks.ProcessResults(items);
            bookmarks.RegisterListener();

            BookmarkGrid.ItemsSource = bookmarks;
        }

        private void SortMenu_Opened(object sender, RoutedEventArgs e)
        {
            // Expects the first menu entry to be a group whose items carry LinkKind tags; only the
            // item matching the current field is checked.
            foreach (RadMenuItem item in ((RadMenuGroupItem)((RadContextMenu)sender).Items[0]).Items)
                item.IsChecked = filter.Field == (LinkKind)item.Tag;
        }

        private void SortItem_Click(object sender, RoutedEventArgs e)
        {
            LinkKind kind = (LinkKind)((RadMenuItem)sender).Tag;
            // Choosing the current field again skips the settings write and the reload.
            if (kind == filter.Field) return;

            filter.Field = kind;
            AppSettings2.BookmarkSortOrder2 = (int)kind;
            Reload();
        }

        private void FilterBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            string text = FilterBox.Text ?? "";
            // Null and empty count as equal, so with SearchText null and Text "" nothing reloads.
            if (text == (filter.SearchText ?? "")) return;

            filter.SearchText = text;
            Reload();
        }

        private async void DeleteItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<Bookmark> selected = BookmarkGrid.SelectedItems.Cast<Bookmark>().ToList();
                if (selected.Count == 0) return;

                // The confirmation text depends on whether one or several rows are selected.
                string message = selected.Count > 1 ? Strings.SeasoningText : Strings.BrothText;
                if (!await UIElementExtensions.ConfirmAsync(this, message, Strings.MarinadeText, null, null)) return;

                // Each item is deleted and announced with ListKind.Pantry, keyed by its runtime
                // type; a failure is logged and stops the loop, and items already deleted stay
                // deleted.
                foreach (Bookmark item in selected)
                {
                    item.DeleteEntity();
                    MessageBus.Instance.Publish(new ItemAssignment(item, ListKind.Pantry, true), item.GetType());
                }
            }
            catch (Exception ex) { TraceLog.LogError(ResourceStrings.Lookup(166406), ex); }
        }

        private void GridContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // Selects the right-clicked row first so Delete reflects it.
            GridViewExtensions.SelectClickedRow(BookmarkGrid);
            IEnumerable<Bookmark> selected = BookmarkGrid.SelectedItems.Cast<Bookmark>();
            DeleteItem.IsEnabled = selected.Count() > 0;
        }

        private void BookmarkGrid_AddingNewDataItem(object sender, GridViewAddingNewEventArgs e)
        {
            // OrderFlag comes from NextId here, and SaveBookmark assigns a fresh one again when
            // the insert is saved.
            Bookmark item = new Bookmark { Title = Strings.CookbookTagText, Url = ResourceStrings.Lookup(192313), OrderFlag = Stores.Searches.NextId() };
            e.NewObject = item;
        }

        private void BookmarkGrid_RowEditEnded(object sender, GridViewRowEditEndedEventArgs e)
        {
            // Cancelled edits and edits raised while the collection is updating sections are
            // ignored.
            if (e.EditAction == GridViewEditAction.Cancel || bookmarks.IsUpdatingSections) return;

            Bookmark item = (Bookmark)e.NewData;
            string oldTitle = e.OldValues[ResourceStrings.Lookup(192458)] as string;
            string oldUrl = e.OldValues[ResourceStrings.Lookup(192493)] as string;

            // Saves only when the title or URL differs from its value before the edit.
            if (oldTitle != item.Title || oldUrl != item.Url) SaveBookmark(item, e.EditOperationType == GridViewEditOperationType.Insert);
        }

        private void BookmarkGrid_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A click outside any row commits an open cell edit, which then raises RowEditEnded.
            if (RoutedEventArgsExtensions.GetDataContextOfType<GridViewRowItem>(e) == null && BookmarkGrid.CurrentCell != null && BookmarkGrid.CurrentCell.IsInEditMode)
                BookmarkGrid.CurrentCell.CommitEdit();
        }

        private void SaveBookmark(Bookmark item, bool isNew)
        {
            ListKind kind = ListKind.Custom;
            // New items get a new OrderFlag and are announced as ListKind.Shopping; edits of
            // existing items are announced as ListKind.Custom.
            if (isNew) { item.OrderFlag = Stores.Searches.NextId(); kind = ListKind.Shopping; }

            Stores.Searches.Save(item, true);
            MessageBus.Instance.Publish(new ItemAssignment(item, kind, true), typeof(Bookmark));
        }
    }
}
