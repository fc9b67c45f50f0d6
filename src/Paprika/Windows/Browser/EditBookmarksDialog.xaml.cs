/*
 * Lists bookmarks in an editable grid and writes edits back to the Searches store. WindowLoaded
 * runs a search, feeds the results into a NameSortKind collection bound to the grid, and starts
 * that collection listening for changes until WindowUnloaded stops it. Committed row edits that
 * change the title or URL are saved through UpdateEntity, and deletions go through the context
 * menu. Both paths publish an ItemAssignment on the MessageBus.
 */
using System.Linq;
using System.Windows;
using Recipes;
using Paprika.Windows.Base;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using s = Paprika.Localization.Strings;

namespace Paprika.Windows.Browser
{
    public partial class EditBookmarksDialog
    {
        /// <summary>
        /// Created in WindowLoaded. WindowUnloaded and the row-edit handler use it without a null
        /// check.
        /// </summary>
        NameSortKind<Bookmark> Bookmarks;

        public EditBookmarksDialog()
        {
            InitializeComponent();
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // The same filter goes to both the query and the collection so that the list's order
            // matches the query's.
            var token = new TextFilter();
            var query = Stores.Searches.Search(token);
            Bookmarks = new NameSortKind<Bookmark>(token);
            // Results are loaded before listening starts and before binding, so the grid first
            // shows a filled list.
            Bookmarks.ProcessResults(query);
            Bookmarks.RegisterListener();
            GridView.ItemsSource = Bookmarks;
        }

        protected override void WindowUnloaded(object sender, RoutedEventArgs e)
        {
            base.WindowUnloaded(sender, e);
            // Stops the listening begun in WindowLoaded when the window goes away.
            Bookmarks.UnregisterListener();
        }

        async void DeleteContextMenuItemClick(object e, RoutedEventArgs f)
        {
            // The selection is copied into a list before the confirmation prompt, so the loop
            // deletes a fixed set. More than one item selects the plural message, so three
            // bookmarks use Plural_DeleteBookmarks.
            var selected = GridView.SelectedItems.Cast<Bookmark>().ToList();
            if (selected.Count == 0) return;

            var format = selected.Count > 1 ? s.Plural_DeleteBookmarks : s.Singular_DeleteBookmarks;
            if (!await UIElementExtensions.ConfirmAsync(this, format, s.Delete, null, null)) return;
            foreach (var bookmark in selected)
            {
                bookmark.DeleteEntity();
                MessageBus.Instance.Publish(new ItemAssignment(bookmark, ListKind.Pantry, true), bookmark.GetType());
            }
        }

        void ContextMenuOpened(object e, RoutedEventArgs f)
        {
            // Selects the right-clicked row first, so the Delete item is enabled according to the
            // row under the pointer.
            GridViewExtensions.SelectClickedRow(GridView);
            var selected = GridView.SelectedItems.Cast<Bookmark>();
            DeleteContextMenuItem.IsEnabled = selected.Count() > 0;
        }

        void GridViewAddingNewDataItem(object e, GridViewAddingNewEventArgs f)
        {
            // A new row starts with a placeholder title, a URL from a resource lookup and the next
            // store id. It is saved only when its edit commits, and UpdateEntity assigns a fresh
            // order id again.
            f.NewObject = new Bookmark { Title = s.BlankSheet, Url = ResourceStrings.Lookup(192313), OrderFlag = Stores.Searches.NextId() };
        }

        void GridViewRowEditEnded(object e, GridViewRowEditEndedEventArgs f)
        {
            // Cancelled edits, and edits made while the collection is updating its sections, are
            // ignored and never saved.
            if (f.EditAction != GridViewEditAction.Commit || Bookmarks.IsUpdatingSections) return;

            var updated = (Bookmark)f.NewData;
            var title = f.OldValues[nameof(Bookmark.Title)] as string;
            var url = f.OldValues[nameof(Bookmark.Url)] as string;

            // Saves only when the title or URL differs from its value before editing. An insert
            // operation is passed on as a new bookmark.
            if (title != updated.Title || url != updated.Url)
                UpdateEntity(updated, f.EditOperationType == GridViewEditOperationType.Insert);
        }

        void GridViewPreviewMouseDown(object e, System.Windows.Input.MouseButtonEventArgs f)
        {
            // A click outside any row commits the open cell edit, so leaving the grid keeps typed
            // text.
            if (RoutedEventArgsExtensions.GetDataContextOfType<GridViewRowItem>(f) == null && GridView.CurrentCell != null && GridView.CurrentCell.IsInEditMode)
                GridView.CurrentCell.CommitEdit();
        }

        /// <summary>
        /// Inserts get a new order id and ListKind.Added, and all other saves get ListKind.Updated.
        /// The change is published under the Bookmark type after saving.
        /// </summary>
        static void UpdateEntity(Bookmark entity, bool newBookmark)
        {
            var change = ListKind.Updated;
            if (newBookmark) { entity.OrderFlag = Stores.Searches.NextId(); change = ListKind.Added; }
            Stores.Searches.Save(entity, true);
            MessageBus.Instance.Publish(new ItemAssignment(entity, change, true), typeof(Bookmark));
        }
    }
}
