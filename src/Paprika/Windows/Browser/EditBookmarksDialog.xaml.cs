using System.Linq;
using System.Windows;
using Paprika.Recipe;
using Paprika.Repository;
using Paprika.Utils;
using Paprika.Windows.Base;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Paprika.Windows.Browser
{
    public partial class EditBookmarksDialog
    {
        /// <summary>
        /// Filled in WindowLoaded and shared with the grid as its ItemsSource, so the grid shows
        /// the same instance the load fills.
        /// </summary>
        LoadableCollection<Bookmark> Bookmarks;

        public EditBookmarksDialog()
        {
            InitializeComponent();
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // The same token goes to both the query and the collection so that EndLoad on unload
            // relates to this query's load.
            var token = new LoadToken();
            var query = App.Bookmarks.Queryable(token);
            Bookmarks = new LoadableCollection<Bookmark>(token);
            Bookmarks.ProcessResults(query);
            Bookmarks.BeginLoad();
            GridView.ItemsSource = Bookmarks;
        }

        protected override void WindowUnloaded(object sender, RoutedEventArgs e)
        {
            base.WindowUnloaded(sender, e);
            // Ends the load begun in WindowLoaded when the window goes away.
            Bookmarks.EndLoad();
        }

        async void DeleteContextMenuItemClick(object e, RoutedEventArgs f)
        {
            // Copied to a list before the await, so the rows deleted are the ones selected when
            // Delete was clicked, even if the selection changes while the confirmation is open.
            var selected = GridView.SelectedItems.Cast<Bookmark>().ToList();
            if (selected.Count == 0) return;

            // One selected row picks the singular wording and two or more pick the plural.
            var format = selected.Count > 1 ? s.Plural_DeleteBookmarks : s.Singular_DeleteBookmarks;
            if (!await ConfirmRemove(format, s.Delete)) return;
            foreach (var bookmark in selected)
            {
                bookmark.DeleteEntity();
                // Each deletion is announced on its own, so other views can drop that bookmark.
                Message.Send(new EntityUpdate(bookmark, ChangeType.Remove, true), bookmark.GetType());
            }
        }

        void ContextMenuOpened(object e, RoutedEventArgs f)
        {
            // A right-click does not select by itself, so the row under the pointer is selected
            // first. Delete then acts on that row.
            GridViewHelper.SelectRowUnderMouse(GridView);
            var selected = GridView.SelectedItems.Cast<Bookmark>();
            // With no row selected, Delete is disabled, which matches the early return in the
            // click handler.
            DeleteContextMenuItem.IsEnabled = selected.Count() > 0;
        }

        void GridViewAddingNewDataItem(object e, GridViewAddingNewEventArgs f)
        {
            // New rows start with placeholder title and URL. OrderFlag is read again in
            // UpdateEntity when the insert is committed.
            f.NewObject = new Bookmark { Title = s.BlankSheet, Url = Paths.BlankSheetUrl, OrderFlag = App.Bookmarks.MaxOrderFlag() };
        }

        void GridViewRowEditEnded(object e, GridViewRowEditEndedEventArgs f)
        {
            // Cancelled edits and commits raised while the collection is still loading are
            // ignored, so nothing is saved or announced for them.
            if (f.EditAction != GridViewEditAction.Commit || Bookmarks.IsLoading) return;

            var updated = (Bookmark)f.NewData;
            var title = f.OldValues[nameof(Bookmark.Title)] as string;
            var url = f.OldValues[nameof(Bookmark.Url)] as string;

            // Saves only when Title or Url differs from its value before the edit. A commit with
            // no change writes nothing and sends no message.
            if (title != updated.Title || url != updated.Url)
                UpdateEntity(updated, f.EditOperationType == GridViewEditOperationType.Insert);
        }

        static void UpdateEntity(Bookmark entity, bool newBookmark)
        {
            var change = ChangeType.Save;
            // An insert takes a fresh OrderFlag at save time and is announced as Add. An edit of
            // an existing row keeps its flag and is announced as Save.
            if (newBookmark) { entity.OrderFlag = App.Bookmarks.MaxOrderFlag(); change = ChangeType.Add; }
            App.Bookmarks.Save(entity, allowConflict: true);
            Message.Send(new EntityUpdate(entity, change, true), typeof(Bookmark));
        }
    }
}
