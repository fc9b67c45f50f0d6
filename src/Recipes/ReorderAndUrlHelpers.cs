/*
 * Adds reordering to Telerik list controls and opens links. ReorderMenu wires Alt+Up/Alt+Down and
 * two context-menu items on a tree view or grid view to one shared move routine. That routine
 * checks the selection against the current item list, renumbers OrderFlag through MoveItem, saves
 * the changed items, hands the new order back to the collection, then reselects and focuses the
 * moved item. UrlLauncher either starts a link with the shell or publishes it as a DownloadItem,
 * depending on a setting. DragReorderBehavior is an abstract base that registers drag handlers on
 * a RadListBox, maps the pointer to a group position and highlights that group, leaving drag start
 * and drop to subclasses.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Diagnostics;
using Paprika.Properties;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Recipes
{
    /// <summary>Automation ids of the reorder menu's items.</summary>
    internal enum ContextMenuAutomation
    {
        /// <summary>
        /// The names are read with nameof and set as automation ids on the two menu items, so
        /// renaming a member changes the id that UI automation sees.
        /// </summary>
        ContextMenuIzjoSupoItemMoveUp,
        ContextMenuIzjoSupoItemMoveDown
    }

    internal static class ReorderMenu
    {
        public static void AttachContextMenu<T>(RadTreeView treeView, RadContextMenu menu, Func<NameSortKind<T>> getItems, Action<T> save, Func<bool> isActive = null) where T : IdentifiedModel, IOrderable
        {
            // Selection is set at once, but scrolling and focus wait for Loaded priority so the
            // tree has generated the item's container; a null container just skips that step.
            AttachContextMenu<T>(treeView, () => treeView.SelectedItem, (item) => { treeView.SelectedItem = item; treeView.Dispatcher.BeginInvoke(() => { var container = treeView.ContainerFromItemRecursive(item); if (container != null) { container.BringIntoView(); container.Focus(); } }, System.Windows.Threading.DispatcherPriority.Loaded); }, menu, getItems, save, isActive);
        }

        public static void AttachContextMenu<T>(RadGridView gridView, RadContextMenu menu, Func<NameSortKind<T>> getItems, Action<T> save, Func<bool> isActive = null) where T : IdentifiedModel, IOrderable
        {
            // The grid variant sets both SelectedItem and CurrentItem and scrolls before the
            // deferred step; if no row container exists yet, focus falls back to the grid itself.
            AttachContextMenu<T>(gridView, () => gridView.SelectedItem, (item) => { gridView.SelectedItem = item; gridView.CurrentItem = item; gridView.ScrollIntoView(item); gridView.Dispatcher.BeginInvoke(() => { var row = gridView.ItemContainerGenerator.ContainerFromItem(item) as GridViewRow; if (row != null) row.Focus(); else gridView.Focus(); }, System.Windows.Threading.DispatcherPriority.Loaded); }, menu, getItems, save, isActive);
        }

        /// <summary>
        /// Shared wiring for both controls: getSelected reads the control's selection and onMoved
        /// restores it after a move. Each call adds a new key handler and appends a separator and
        /// two items to menu, so attaching twice to the same control or menu yields duplicates.
        /// </summary>
        private static void AttachContextMenu<T>(System.Windows.Controls.Control control, Func<object> getSelected, Action<T> onMoved, RadContextMenu menu, Func<NameSortKind<T>> getItems, Action<T> save, Func<bool> isActive) where T : IdentifiedModel, IOrderable
        {
            // Null when getItems returns null; otherwise a fresh list of the entries that are T,
            // in the collection's current order.
            Func<List<T>> getItemList = () => getItems()?.OfType<T>().ToList();
            // A move is allowed only when isActive is absent or returns true, the selection is a T
            // inside the list, and the target index stays in range. Example: three items with the
            // selection at index 0 gives canMove(-1) false (−1 < 0) and canMove(1) true (1 < 3).
            Func<int, bool> canMove = (offset) => isActive?.Invoke() != false && getSelected() is T selected && getItemList() is List<T> items && items.Contains(selected) && 0 <= items.IndexOf(selected) + offset && items.IndexOf(selected) + offset < items.Count;

            Action<int> move = (offset) =>
            {
                // Checked again here because the key handler calls move without regard to the menu
                // items' enabled state.
                if (!canMove(offset)) return;
                var selected = (T)getSelected();
                // The target is computed from the order before the move; MoveItem removes the item
                // first and then inserts, so i+1 lands after the next neighbour and i−1 before the
                // previous one.
                ReorderMenu.MoveItem(getItems(), selected, getItemList().IndexOf(selected) + offset, save);
                onMoved(selected);
            };
            
            control.PreviewKeyDown += (_, args) =>
            {
                // While Alt is held, WPF reports the key as Key.System and puts the real key in
                // SystemKey.
                var key = args.Key == System.Windows.Input.Key.System ? args.SystemKey : args.Key;
                // Only Alt alone (not Alt with Shift or Ctrl) plus Up or Down counts, and never
                // when the key comes from a TextBox, so text editing keeps its own arrow handling.
                if ((System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.Alt) || (!(key == System.Windows.Input.Key.Up || key == System.Windows.Input.Key.Down) || (args.OriginalSource as System.Windows.Controls.TextBox) != null))
                    return;
                move(key == System.Windows.Input.Key.Up ? -1 : 1);
                // Marked handled even when canMove refused, so the control does not also process
                // Alt+arrow.
                args.Handled = true;
            };
            RadMenuItem moveUpItem = new RadMenuItem { Header = Strings.PercentText, InputGestureText = "⌥ ↑" };
            RadMenuItem moveDownItem = new RadMenuItem { Header = Strings.ValueText, InputGestureText = "⌥ ↓" };
            AutomationExtensions.SetAutomationId(moveUpItem, nameof(ContextMenuAutomation.ContextMenuIzjoSupoItemMoveUp));
            AutomationExtensions.SetAutomationId(moveDownItem, nameof(ContextMenuAutomation.ContextMenuIzjoSupoItemMoveDown));
            moveUpItem.Click += (_, __) => move(-1);
            moveDownItem.Click += (_, __) => move(1);
            menu.Items.Add(new RadMenuSeparatorItem());
            menu.Items.Add(moveUpItem);
            menu.Items.Add(moveDownItem);
            // Enabled state is recomputed on every opening because the selection and order can
            // change between openings.
            menu.Opened += (_, __) =>
            {
                moveUpItem.IsEnabled = canMove(-1);
                moveDownItem.IsEnabled = canMove(1);
            };
        }

        /// <summary>
        /// Takes a snapshot list, removes the item, reinserts it at a clamped index, then renumbers
        /// OrderFlag to match list positions; only entries whose flag changed are passed to save.
        /// Example: [A,B,C,D] with flags 0–3, moving B to 3 gives [A,C,D,B]; C, D and B get flags
        /// 1, 2 and 3 and are saved, while A is not. An item absent from the collection leaves
        /// everything untouched.
        /// </summary>
        public static void MoveItem<T>(NameSortKind<T> collection, T item, int index, Action<T> save) where T : IdentifiedModel, IOrderable
        {
            var items = collection.OfType<T>().ToList();
            var oldIndex = items.IndexOf(item);
            if (oldIndex < 0) return;
            items.RemoveAt(oldIndex);
            // Clamped against the count after removal, so an index past the end appends the item
            // and a negative one puts it first.
            items.Insert(Math.Clamp(index, 0, items.Count), item);
            for (var i = 0; i < items.Count; i++) if (items[i].OrderFlag != i)
                {
                    items[i].OrderFlag = i;
                    save(items[i]);
                }
            // The renumbered list is passed back to the collection only after every changed item
            // has been saved.
            collection.ProcessResults(items);
        }
    }
    public static class UrlLauncher
    {
        /// <summary>
        /// Null or empty links are ignored. NormalizeUrl's result is used when it is not null;
        /// otherwise the link stays as given.
        /// </summary>
        public static void OpenLink(string link)
        {
            if (string.IsNullOrEmpty(link))
                return;

            link = StringExtensions.NormalizeUrl(link) ?? link;

            // When the setting equals ViewMode2.Grid the link goes straight to the shell;
            // otherwise it is wrapped in a DownloadItem and published on the message bus.
            if (AppSettings2.OpenLinksIn2 == ViewMode2.Grid)
            {
                OpenInBrowser(link);
                return;
            }
            var item = new DownloadItem(ImageQuality.Medium, link, false, false, false, null);
            MessageBus.Instance.Publish(item);
        }

        public static void OpenInBrowser(string link)
        {
            if (string.IsNullOrEmpty(link))
                return;

            try
            {
                // UseShellExecute lets the operating system pick the handler for the link, such as
                // the default browser for a web address.
                Process.Start(new ProcessStartInfo(link)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception e2)
            {
                // Failures are logged with the link and the exception message rather than
                // rethrown, so a bad link does not reach the caller as an exception.
                TraceLog.LogError(Resources.lng_msg_link_open_failed + link + Resources.lng_msg_could_not_open + e2.Message);
            }
        }
    }

    public abstract partial class DragReorderBehavior<T> where T : IdentifiedModel
    {
        // UI.
        private RadListBox listBox;
        /// <summary>
        /// Resolved once in the constructor and used as the drag visual's content template.
        /// </summary>
        private System.Windows.DataTemplate itemTemplate;

        // Model.
        private GroupedCollection listModel;

        /// <summary>
        /// Collection holds the grouped items, and ListModel is the flat list that view indices
        /// refer to; both must be set before a drag can resolve a position.
        /// </summary>
        private NameSortKind<T> collection;

        // Properties.
        public RadListBox ListBox
        { get { return listBox; } set { listBox = value; } }

        public System.Windows.DataTemplate ItemTemplate
        { get { return itemTemplate; } set { itemTemplate = value; } }

        public GroupedCollection ListModel
        { get { return listModel; } set { listModel = value; } }

        public NameSortKind<T> Collection
        { get { return collection; } set { collection = value; } }

        /// <summary>
        /// Registers all four drag handlers on the list box; the trailing true also delivers events
        /// that another handler has already marked handled. A key missing from application
        /// resources, or naming something other than a DataTemplate, leaves ItemTemplate null.
        /// </summary>
        public DragReorderBehavior(RadListBox listBox, string itemTemplateKey)
        {
            ListBox = listBox;
            ItemTemplate = System.Windows.Application.Current.Resources[itemTemplateKey] as System.Windows.DataTemplate;

            Telerik.Windows.DragDrop.DragDropManager.AddDragInitializeHandler(this.ListBox, this.OnDragInitialize, true);
            Telerik.Windows.DragDrop.DragDropManager.AddDropHandler(this.ListBox, this.OnDrop, true);
            Telerik.Windows.DragDrop.DragDropManager.AddDragEnterHandler(this.ListBox, this.OnDragEnter, true);
            Telerik.Windows.DragDrop.DragDropManager.AddDragLeaveHandler(this.ListBox, this.OnDragLeave, true);
        }

        /// <summary>
        /// Enter and leave share ProcessDrag and differ only in turning the highlight on or off;
        /// exceptions are logged rather than propagated into the drag-drop manager.
        /// </summary>
        protected virtual void OnDragEnter(object sender, Telerik.Windows.DragDrop.DragEventArgs e)
        {
            try
            {
                ProcessDrag(e, true);
            }
            catch (Exception ex)
            {
                TraceLog.LogError(Resources.lng_drag_drop_failure_caption, ex);
            }
        }

        protected virtual void OnDragLeave(object sender, Telerik.Windows.DragDrop.DragEventArgs e)
        {
            try
            {
                ProcessDrag(e, false);
            }
            catch (Exception ex)
            {
                TraceLog.LogError(Resources.drag_drop_failure_message, ex);
            }
        }

        protected virtual void OnDrop(object sender, Telerik.Windows.DragDrop.DragEventArgs e)
        {
            try
            {
                ProcessDrop(e);
            }
            catch (Exception ex)
            {
                TraceLog.LogError(Resources.lng_drop_failure_caption, ex);
            }
        }

        protected virtual GridPosition IndexPathForDrop(Telerik.Windows.DragDrop.DragEventArgs e)
        {
            // The target is found by walking up from the element under the pointer to its
            // RadListBoxItem; it is null when the pointer is not over an item.
            var listBoxItem = (e.OriginalSource as System.Windows.FrameworkElement).ParentOfType<RadListBoxItem>();

            return GetIndexPath(listBoxItem);
        }

        public GridPosition GetIndexPath(RadListBoxItem listBoxItem)
        {
            if (ListModel == null || Collection == null) return null;

            // With no item under the pointer the last view row is used, so dropping on empty space
            // targets the end of the list.
            var viewIndex = (listBoxItem != null) ? ListModel.IndexOf(((System.Windows.FrameworkElement)listBoxItem).DataContext) : ListModel.Count - 1;
            var collectionIndex = ListModel.ToCollectionIndex(viewIndex);

            // The view index is mapped to a collection index, and the result is whatever position
            // Collection.GetPreviousPosition gives for it.
            return (Collection.GetPreviousPosition(collectionIndex));
        }

        protected virtual void ProcessDrag(Telerik.Windows.DragDrop.DragEventArgs e, bool highlight)
        {
            var position = IndexPathForDrop(e);
            // An unresolved position (models not set) disables the drop effect and skips
            // highlighting.
            if (position == null)
            {
                e.Effects = System.Windows.DragDropEffects.None;
                return;
            }
            UpdateSection(position, highlight);
        }

        /// <summary>
        /// Rows are addressed by view index from headerIndex+1 through the view index of the
        /// section's last item; for example, headerIndex 4 with the last item at view index 7
        /// updates rows 5, 6 and 7. An empty section instead updates the row after headerIndex, if
        /// that row is an EmptyPlaceholder.
        /// </summary>
        protected virtual void UpdateSection(GridPosition indexpath, bool highlight)
        {
            var group = Collection.Groups[indexpath.Section];
            var groupStart = Collection.GetGroupStartIndex(indexpath.Section);
            var headerIndex = ListModel.ToViewIndex(groupStart);
            if (group.Items.Count > 0)
            {
                var lastPosition = new GridPosition(indexpath.Section, group.Items.Count - 1);
                var lastFlatIndex = Collection.GetFlatIndex(lastPosition);
                var lastIndex = ListModel.ToViewIndex(lastFlatIndex);
                for (var k = headerIndex + 1; k <= lastIndex; k++)
                    (ListModel[k] as IHighlightable).IsHighlighted = highlight;
            }
            else
            {
                var placeholder = ListModel[headerIndex + 1] as EmptyPlaceholder;
                if (placeholder != null) placeholder.IsHighlighted = highlight;
            }
        }

        protected virtual void ProcessDragInitialize(Telerik.Windows.DragDrop.DragInitializeEventArgs e, string dataFormat, List<T> source)
        {
            // An empty source returns without setting data or Handled, so no drag starts.
            if (source.Count == 0) return;

            var payload = Telerik.Windows.DragDrop.DragDropPayloadManager.GeneratePayload(null);
            payload.SetData(dataFormat, source);
            e.AllowedEffects = System.Windows.DragDropEffects.Move;
            e.Data = payload;
            // The visual shows FormatDragVisual's text through ItemTemplate and is flagged as
            // multi-item when more than one item is dragged.
            e.DragVisual = new Telerik.Windows.DragDrop.DragVisual { IsDraggingMultipleItems = source.Count > 1, Content = FormatDragVisual(source), ContentTemplate = ItemTemplate };
            // Offsetting by the start point keeps the visual at the same place relative to the
            // pointer as when the drag began.
            e.DragVisualOffset = e.RelativeStartPoint;
            e.Handled = true;
        }

        /// <summary>
        /// Virtual so subclasses can change the text; by default it is built from the item count
        /// alone.
        /// </summary>
        protected virtual string FormatDragVisual(List<T> source) { return Strings.FormatRatingCount(source.Count); }

        /// <summary>
        /// Subclasses choose the items and data format to drag; ProcessDragInitialize builds the
        /// payload and visual from them.
        /// </summary>
        protected abstract void OnDragInitialize(object sender, Telerik.Windows.DragDrop.DragInitializeEventArgs e);

        /// <summary>
        /// Subclasses apply the drop; the base class only resolves and highlights the target
        /// section.
        /// </summary>
        protected abstract void ProcessDrop(Telerik.Windows.DragDrop.DragEventArgs e);
    }
}
