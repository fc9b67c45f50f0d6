/*
 * Shows the pantry items of the currently chosen location in either a list box or a grouped,
 * sortable grid, with the current view mode deciding which of the two is visible. ControlLoaded
 * wires the shared context menu, the drag handlers, paste handling and the message-bus
 * subscriptions, restores the saved grouping and view mode, then fetches; ControlUnloaded removes
 * the list, paste and bus hookups again. The selection helpers read from whichever control the
 * current mode shows, so edit, delete, move, assign, copy and drag actions all act on that
 * control's selection. Item changes are saved through the item-list store and announced as
 * ItemAssignment messages. Bulk moves go through a picker window, and confirming it deletes the
 * chosen originals from this page's list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;
using Telerik.Windows.DragDrop;
using Telerik.Windows.DragDrop.Behaviors;


namespace Recipes;

public partial class PantryPage2 : ViewBase<ItemListViewModel>, IPrintable
{
    // State
    #region State
    private ThumbnailState CurrentView { get => this.currentView; set => this.currentView = value; }
    private ThumbnailState currentView; // State: Backs CurrentView as the active list/grid presentation mode.

    private RadContextMenu contextMenu = null!; // State: Context menu instance displayed for the selected pantry row or grid item.

    private List<PantryItem>? pendingMoveItems = null; // State: Items to delete once the move target has been chosen.


    private Dictionary<string, string> editSnapshot; // State: Snapshot of the original row values captured when a grid row edit begins.

    /// <summary>
    /// Printing needs the loaded groups; Print itself checks IsLoaded again before rendering.
    /// </summary>
    public bool CanPrint => viewModel.IsLoaded;
    #endregion
    // Constructor
    #region Constructor
    public PantryPage2()
    {
        // Keys are the same localized strings used as column UniqueName values, so OnGridSorting
        // can find a column's custom descriptor by its name. The dictionary is filled before
        // InitializeComponent, so it is already populated when the XAML-created controls exist.
        sortDescriptors = new()
        {
            [ResourceStrings.Lookup(85459)] = new SortDescriptor<ItemViewModel, string> { SortingExpression = vm => vm.Ingredient },
            [ResourceStrings.Lookup(85077)] = new SortDescriptor<ItemViewModel, string> { SortingExpression = vm => vm.Quantity },
            [ResourceStrings.Lookup(85066)] = new SortDescriptor<ItemViewModel, string> { SortingExpression = vm => vm.Notes },
            [ResourceStrings.Lookup(84282)] = new SortDescriptor<ItemViewModel, bool> { SortingExpression = vm => vm.InStock },
            [ResourceStrings.Lookup(84274)] = new SortDescriptor<ItemViewModel, DateTime?> { SortingExpression = vm => vm.PurchaseDate },
            [ResourceStrings.Lookup(84459)] = new SortDescriptor<ItemViewModel, DateTime?> { SortingExpression = vm => vm.ExpirationDate }
        };
        this.InitializeComponent();
        // Gives the name column the same key as the Ingredient descriptor, so sorting that column
        // is routed through the custom descriptor in OnGridSorting.
        this.NameColumn.UniqueName = ResourceStrings.Lookup(85459);
        // Automation IDs give UI automation tools stable handles on the named controls.
        AutomationExtensions.SetAutomationId(ViewSwitchButton, ResourceStrings.Lookup(84362));
        AutomationExtensions.SetAutomationId(PageHeaderControl, ResourceStrings.Lookup(84413));
        AutomationExtensions.SetAutomationId(AddButton, ResourceStrings.Lookup(84400));
        AutomationExtensions.SetAutomationId(ItemSearchBox, ResourceStrings.Lookup(84062));
        AutomationExtensions.SetAutomationId(ItemGrid, ResourceStrings.Lookup(84029));
        AutomationExtensions.SetAutomationId(GroupByButton, ResourceStrings.Lookup(83798));
        AutomationExtensions.SetAutomationId(ItemListBox, ResourceStrings.Lookup(83950));
        AutomationExtensions.SetAutomationId(TitleText, ResourceStrings.Lookup(83943));
        AutomationExtensions.SetAutomationId(FilterTextBox, ResourceStrings.Lookup(83867));
        GridViewExtensions.RefreshAutomationOnVisible(this.ItemGrid);
    }
    #endregion
    // Fields
    #region Fields
    #region Grid View Sorting
    private readonly Dictionary<string, SortDescriptorBase> sortDescriptors;
    #endregion
    #endregion
    // Loading / Disposal
    #region Loading / Disposal
    protected override void ControlLoaded(object sender, RoutedEventArgs e)
    {
        base.ControlLoaded(sender, e);
        this.PageHeaderControl.Title = Strings.MergeCategoryText;
        this.PageHeaderControl.Description = Strings.CategoryCountText;
        // One menu instance serves both the grid and the list box; OnContextMenuOpened clears and
        // rebuilds it each time it opens, so its entries follow the current selection.
        var _menu = this.contextMenu = new RadContextMenu();
        _menu.Opened += this.OnContextMenuOpened;
        RadContextMenu.SetContextMenu(this.ItemGrid, _menu);
        RadContextMenu.SetContextMenu(this.ItemListBox, _menu);
        // Both controls start drags through OnDragInitialize, which packs the current selection as
        // the payload.
        DragDropManager.AddDragInitializeHandler(this.ItemListBox, this.OnDragInitialize);
        DragDropManager.AddDragInitializeHandler(this.ItemGrid, this.OnDragInitialize);
        // The saved grouping is restored from an int setting before Fetch and ApplyGrouping, so
        // the first load already uses it.
        this.viewModel.Configuration.Field = (StockStatus)AppSettings2.PantrySortOrder2;
        this.Fetch();
        this.ApplyGrouping();
        this.UpdateTitle();
        // CurrentView starts as Ready and only changes, with a visibility update, when the saved
        // mode differs; for a saved Ready the controls keep the visibility they already have.
        this.CurrentView = ThumbnailState.Ready;
        var _view = (ThumbnailState)AppSettings2.PantryView2;
        if (this.CurrentView != _view) { this.CurrentView = _view; this.UpdateViewVisibility(); }
        // Radio buttons are picked by position using the enum's integer value, so their order in
        // ViewModePanel must match the ThumbnailState values; a value of 1 checks the second
        // button.
        this.ViewModePanel.ChildrenOfType<RadRadioButton>().ToList()[(int)this.CurrentView].IsChecked = true;
        ((GridViewDataControl)this.ItemGrid).KeyboardCommandProvider = new CustomKeyboardCommandProvider(this.ItemGrid);
        // Restores the column layout that WindowClosing saves under the same key.
        LayoutStateManager.Instance.RestoreGridColumns(LayoutStateManager.Key.PantryGridViewState, this.ItemGrid);
        this.ItemSearchBox.FilteringBehavior = new RecipeFilterBehavior();
        // The placeholder command goes to OnPlaceholderExecuted, which treats the command
        // parameter as the catalog entry to delete.
        CommandBinding _bindingPlaceholder = new(MiscCommands.Placeholder, this.OnPlaceholderExecuted);
        // Pastes into the search box pass through OnSearchPasting, which takes over multi-line
        // text.
        DataObject.AddPastingHandler(this.ItemSearchBox, this.OnSearchPasting);
        this.CommandBindings.Add(_bindingPlaceholder);
        this.viewModel.ListChanged += this.OnListChanged;
        // Subscribed with the Aisle2 type as the second argument, matching the Unsubscribe call in
        // ControlUnloaded; OnItemAssignment then filters by the displayed store's Id.
        MessageBus.Instance.Subscribe<ItemAssignment>(this.OnItemAssignment, typeof(Aisle2));
        MessageBus.Instance.Subscribe<PurchaseModeHolder>(this.OnPurchaseModeChanged);
        // Computed once after load; OnPurchaseModeChanged and SelectAisle refresh it later.
        this.UpdateAddButtonState();
    }
    protected override void ControlUnloaded(object sender, RoutedEventArgs e)
    {
        // viewModel is null-checked here; the other calls mirror the hookups made in
        // ControlLoaded, so no paste or bus handlers stay attached after unload.
        if (this.viewModel is not null)
            this.viewModel.ListChanged -= this.OnListChanged;
        DataObject.RemovePastingHandler(this.ItemSearchBox, this.OnSearchPasting);
        MessageBus.Instance.Unsubscribe<ItemAssignment>(this.OnItemAssignment, typeof(Aisle2));
        MessageBus.Instance.Unsubscribe<PurchaseModeHolder>(this.OnPurchaseModeChanged);
        base.ControlUnloaded(sender, e);
    }
    private void UpdateAddButtonState()
    {
        // Locked only when a store is set and PurchaseAccess refuses it; a null store counts as
        // unlocked. Locking disables the search box, switches the status icon and makes the add
        // button visible.
        var _isLocked = this.viewModel?.Configuration.Store != null && !PurchaseAccess.CanUseRecipe(this.viewModel.Configuration.Store, null);
        this.ItemSearchBox.IsEnabled = !_isLocked;
        this.StatusIcon.Source = _isLocked ? ResourceStrings.Lookup(83467) : ResourceStrings.Lookup(83486);
        UIElementExtensions.SetVisible(this.AddButton, _isLocked);
    }
    /// <summary>
    /// Uses the same navigation call that OnAssignLocationClick makes when access to a target
    /// location is refused.
    /// </summary>
    private void OnAddButtonClick(object sender, RoutedEventArgs e) => NavigationHelper.ShowDestination(this, SearchResultKind.Step);
    private void OnPurchaseModeChanged(PurchaseModeHolder holder)
    {
        this.UpdateAddButtonState();
    }
    private void OnItemAssignment(ItemAssignment e) // Event handler; subscribed to local domain events.
    {
        // Messages about any other target are ignored: the target must be an Aisle2 with the same
        // Id as the displayed store.
        if (this.viewModel is null || e.Target is not Aisle2 aisle || aisle.Id != this.viewModel.Configuration.Store.Id)
            return;
        // Pantry-kind messages, or a target whose Status equals the looked-up resource string,
        // switch the page to the default location (created if needed); Custom-kind messages only
        // swap in the updated store object and refresh the title, without refetching.
        if (e.Kind == ListKind.Pantry ||
            aisle.Status == ResourceStrings.Lookup(83519))
        {
            this.SelectAisle(this, PantryService.Instance.GetOrCreateDefaultLocation());
        }
        else if (e.Kind == ListKind.Custom)
        {
            this.viewModel.Configuration.Store = aisle;
            this.UpdateTitle();
        }
    }
    protected override void WindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        base.WindowClosing(sender, e);
        // Column widths are saved under the same key that ControlLoaded restores from.
        LayoutStateManager.Instance.SaveColumnWidths(LayoutStateManager.Key.PantryGridViewState, this.ItemGrid);
    }
    #endregion
    // List / View Switching
    #region List / View Switching
    private void OnViewModeClick(object sender, RoutedEventArgs e)
    {
        var _radio = (RadRadioButton)sender;
        // The radio button's Tag holds the ThumbnailState; the new mode is persisted as an int and
        // read back on the next load.
        this.CurrentView = (ThumbnailState)_radio.Tag;
        this.UpdateViewVisibility();
        AppSettings2.PantryView2 = (int)this.CurrentView;
    }
    private void UpdateViewVisibility()
    {
        // Ready shows only the list box and Missing only the grid; any other value hides both.
        UIElementExtensions.SetVisible(this.ItemListBox, this.CurrentView == ThumbnailState.Ready);
        UIElementExtensions.SetVisible(this.ItemGrid, this.CurrentView == ThumbnailState.Missing);
    }
    #endregion
    // Lifecycle Events
    #region Lifecycle Events
    private void OnListChanged(object? sender, EventArgs e)
    {
        // Keeps the visible control's selection on the view model's current item after the list
        // changes.
        this.SelectItem(this.viewModel.CurrentItem);
    }
    #endregion
    // Public API
    #region Public API
    public void SelectAisle(object sender, Aisle2 value)
    {
        // Sets the store, refetches, then refreshes the title and the lock state; the store's Uid
        // is remembered in settings.
        this.viewModel.Configuration.Store = value;
        this.Fetch();
        this.UpdateTitle();
        this.UpdateAddButtonState();
        AppSettings2.LastViewedPantryLocation2 = value.Uid;
    }
    #endregion
    // Events
    #region Events
    private void OnSearchKeyUp(object sender, KeyEventArgs e)
    {
        // Enter with non-empty search text adds items parsed from that text and clears the box;
        // Enter on an empty box does nothing.
        if (e.Key == Key.Enter)
            if (!string.IsNullOrEmpty(this.ItemSearchBox.SearchText))
            {
                this.viewModel.AddFromText(this.ItemSearchBox.SearchText);
                this.ClearSearchText();
            }
    }
    private void OnSearchPasting(object sender, DataObjectPastingEventArgs e) // Event handler; multi-line pasted text adds items.
    {
        // Only Unicode text is considered; any other clipboard content falls through to the
        // default paste.
        if (e.SourceDataObject.GetData(DataFormats.UnicodeText, true) is not string _text)
            return;

        // For example, pasted text with lines "eggs" and "milk" yields two lines and is handled
        // here, while "eggs" alone pastes normally; AddFromText receives the whole text, not the
        // split lines.
        var _lines = StringExtensions.ToNonEmptyLines(_text);
        if (_lines.Count <= 1) // Single-line paste: let the default text paste proceed.
            return;

        e.CancelCommand(); // Multi-line paste: cancel default and handle it here.
        this.viewModel.AddFromText(_text);
        this.ClearSearchText();
    }
    private async void DeleteCatalogEntry(CatalogEntry? p) // Command handler; bound via CommandBindings.
    {
        // Entries without a Mapping are ignored before any confirmation is shown.
        if (p?.Mapping is null)
            return;
        var _result = await UIElementExtensions.ConfirmAsync(this, Strings.BrothText, Strings.MarinadeText, null, null);

        // Anything but an explicit true, including a null result, leaves the entry in place.
        if (_result != true)
            return;
        p.Mapping.DeleteEntity();
        // Clearing and restoring the same search text makes the box see a change and run its
        // search again with the entry gone.
        var _search = this.ItemSearchBox.SearchText;
        this.ItemSearchBox.SearchText = string.Empty;
        this.ItemSearchBox.SearchText = _search;
    }
    protected async void OnListDoubleClick(object? sender, MouseButtonEventArgs e)
    {
        // A double-click that lands on no list item, or on one whose item is not a PantryItem,
        // does nothing.
        if ((RoutedEventArgsExtensions.GetDataContextOfType<RadListBoxItem>(e) as ItemViewModel)?.Item is not PantryItem _item)
            return;

        _ = await new IngredientEditWindow(_item) { Owner = Window.GetWindow(this) }.ShowDialogAsync();
    }
    private void OnBeginningEdit(object? sender, GridViewBeginningEditRoutedEventArgs e)
    {
        if (e.Row.DataContext is not ItemViewModel _model)
            return;

        // Captures quantity, ingredient and notes before editing so OnRowEditEnded can tell
        // whether the edit changed anything.
        this.editSnapshot = new()
        {
            [ResourceStrings.Lookup(82994)] = _model.Item.Quantity,
            [ResourceStrings.Lookup(92778)] = _model.Item.Ingredient,
            [ResourceStrings.Lookup(92769)] = _model.Item.Notes
        };
    }
    private void OnRowEditEnded(object? sender, GridViewRowEditEndedEventArgs e)
    {
        // Cancelled edits and edits ending while sections are being rebuilt are skipped; these
        // early returns leave editSnapshot as it was until the next BeginningEdit replaces it.
        if (e.EditAction == GridViewEditAction.Cancel || this.viewModel.Collection.IsUpdatingSections)
            return;

        if (e.EditedItem is not ItemViewModel _model)
            return;

        var _item = _model.Item;
        // Saves and publishes only when at least one of the three fields differs from the
        // snapshot, so a committed edit with no change writes nothing.
        if (this.editSnapshot[ResourceStrings.Lookup(92699)] != _item.Quantity
         || this.editSnapshot[ResourceStrings.Lookup(92688)] != _item.Ingredient
         || this.editSnapshot[ResourceStrings.Lookup(92679)] != _item.Notes)
        {
            Stores.ItemLists.Save(_item, true);
            MessageBus.Instance.Publish(new ItemAssignment(_item, ListKind.Custom, true), typeof(PantryItem));
        }

        // The snapshot is cleared after each edit that reaches this point.
        this.editSnapshot = null!;
    }
    private async void OnRowActivated(object? sender, RowEventArgs e)
    {
        if (e.Row.DataContext is not ItemViewModel _model)
            return;

        // The grid holds no selection or current cell while the edit window is open.
        this.ItemGrid.SelectedItems.Clear();
        if (this.ItemGrid.CurrentCell != null)
            this.ItemGrid.CurrentCell.IsCurrent = false;

        _ = await new IngredientEditWindow(_model.Item) { Owner = Window.GetWindow(this) }.ShowDialogAsync();
    }
    private void OnInStockClick(object sender, RoutedEventArgs e) // Event handler; check-box click toggles stock status.
    {
        // Saves the item as it stands after the click and publishes a Custom assignment, the same
        // pair used after a changed grid row edit.
        if (((FrameworkElement)sender).DataContext is ItemViewModel model)
        {
            Stores.ItemLists.Save(model.Item, true);
            MessageBus.Instance.Publish(new ItemAssignment(model.Item, ListKind.Custom, true), typeof(PantryItem));
        }
    }
    private void OnGridPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A mouse press that hits no row commits a pending cell edit, which then reaches
        // OnRowEditEnded and gets saved.
        if (RoutedEventArgsExtensions.GetDataContextOfType<GridViewRowItem>(e) == null && this.ItemGrid.CurrentCell != null && this.ItemGrid.CurrentCell.IsInEditMode)
            this.ItemGrid.CurrentCell.CommitEdit();
    }
    private void OnGridDeleting(object sender, GridViewDeletingEventArgs e)
    {
        // The grid's own delete is cancelled and routed through OnDeleteClick, so rows are only
        // removed through ConfirmDelete.
        e.Cancel = true;
        this.OnDeleteClick(sender, e);
    }
    private void OnDeleteExecuted(object sender, ExecutedRoutedEventArgs e) => this.OnDeleteClick(sender, e);
    private void OnContextMenuOpened(object? sender, RoutedEventArgs e)
    {
        // The row under the cursor is selected first, so GetSelectedItems includes the
        // right-clicked row.
        GridViewExtensions.SelectClickedRow(this.ItemGrid);
        ContextMenuExtensions.ClearItems(this.contextMenu);
        var _focused = this.GetClickedItem();
        var _picked = this.GetSelectedItems();

        // Edit needs a clicked item; every other entry needs a non-empty selection.
        if (_focused != null)
            ContextMenuExtensions.AddMenuItem(this.contextMenu, Strings.TrendingText, this.OnEditClick, null, false, false, true);

        if (_picked.Count > 0)
        {
            ContextMenuExtensions.AddMenuItem(this.contextMenu, Strings.MarinadeText, this.OnDeleteClick, null, false, false, true);
            ContextMenuExtensions.AddSeparator(this.contextMenu);
            var _move = ContextMenuExtensions.AddMenuItem(this.contextMenu, Strings.ImageCountText, null, null, false, false, true);
            // The move submenu lists every aisle, with the focused item's aisle shown checked.
            foreach (Aisle _aisle in Stores.Identities.FetchAll())
                ContextMenuExtensions.AddMenuItem(_move, _aisle.DisplayName, this.OnMoveToAisleClick, _aisle, true, _focused?.AisleUid == _aisle.Uid, true);
            var _assign = ContextMenuExtensions.AddMenuItem(this.contextMenu, Strings.RecipeTitleText, null, null, false, false, true);
            var _locations = Stores.Subscriptions.FetchSubscriptions();
            foreach (Aisle2 _location in _locations)
            {
                // A location is checked when it is the focused item's location, or when it is the
                // default and the item has none; an item with a null LocationUid checks the
                // default location.
                var _checked = _focused != null && (_location.IsDefault && _focused.LocationUid == null || _location.Uid == _focused.LocationUid);
                var _item = ContextMenuExtensions.AddMenuItem(_assign, _location.DisplayName, this.OnAssignLocationClick, _location, true, _checked, true);
                // Locations the user cannot use get an extra icon, except the one already checked.
                if (!_checked && !PurchaseAccess.CanUseRecipe(_location, null))
                    _item.Icon = NavigationHelper.CreateIcon();
            }
            ContextMenuExtensions.AddSeparator(this.contextMenu);
            // The copy submenu excludes the displayed store and is left out entirely when no other
            // location remains.
            var _store = _locations.Where(this.IsNotCurrentLocation).ToList();
            if (_store.Count > 0)
            {
                var _copyto = ContextMenuExtensions.AddMenuItem(this.contextMenu, Strings.MinimumStockText, null, null, false, false, true);
                foreach (Aisle2 _location in _store)
                {
                    var _item = ContextMenuExtensions.AddMenuItem(_copyto, _location.DisplayName, this.OnCopyToLocationClick, _location, false, false, true);
                    if (!PurchaseAccess.CanUseRecipe(_location, null))
                        _item.Icon = NavigationHelper.CreateIcon();
                }
            }
        }
    }
    private void OnMoveToAisleClick(object sender, RoutedEventArgs e) // Event handler; moves the selected items to another aisle.
    {
        // Items already in the aisle are skipped; each moved item is saved, published and its
        // ingredient assigned to the aisle through GroceryService.
        var _aisle = (Aisle)((RadMenuItem)sender).Tag;
        foreach (var _ in this.GetSelectedItems())
            if (_.AisleUid != _aisle.Uid)
            {
                _.AisleUid = _aisle.Uid;
                _.AisleName = _aisle.Name;
                Stores.ItemLists.Save(_, true);
                MessageBus.Instance.Publish(new ItemAssignment(_, ListKind.Custom, true), typeof(PantryItem));
                GroceryService.Instance.AssignIngredientAisle(_.Ingredient, _aisle);
            }
    }
    private void OnAssignLocationClick(object sender, RoutedEventArgs e)
    {
        var _itm = (RadMenuItem)sender;
        var _target = (Aisle2)_itm.Tag;

        var _sel = this.GetSelectedItems();
        // All-or-nothing: if any selected item may not go to the target given its current
        // location, nothing changes and the destination view opens instead.
        if (_sel.Any(i => !PurchaseAccess.CanUseRecipe(_target, i.LocationUid)))
        {
            NavigationHelper.ShowDestination(this, SearchResultKind.Step);
            return;
        }

        foreach (var _ in _sel)
        {
            // Items already at the target are skipped, so no save or message is produced for them.
            if (_.LocationUid != _target.Uid)
            {
                _.LocationUid = _target.Uid;
                Stores.ItemLists.Save(_, true);
                MessageBus.Instance.Publish(new ItemAssignment(_, ListKind.Custom, true), typeof(PantryItem));
            }
        }
    }
    private async void OnEditClick(object sender, RoutedEventArgs e) // Event handler; opens the clicked pantry item in the edit window.
    {
        // Acts on the clicked item, not the selection; an unfinished cell edit is committed, and
        // saved by OnRowEditEnded, before the dialog opens.
        var _item = this.GetClickedItem();
        if (_item is null)
            return;
        if (this.ItemGrid.CurrentCell != null && this.ItemGrid.CurrentCell.IsInEditMode)
            this.ItemGrid.CurrentCell.CommitEdit();
        _ = await new IngredientEditWindow(_item) { Owner = Window.GetWindow(this) }.ShowDialogAsync();
    }
    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        // An empty selection does nothing; otherwise ConfirmDelete receives the whole selection.
        var _all = this.GetSelectedItems();
        if (_all.Count > 0)
            this.ConfirmDelete(_all, null, null);
    }
    private void OnCopyToLocationClick(object sender, RoutedEventArgs e)
    {
        var _target = (Aisle2)((RadMenuItem)sender).Tag;
        var _all = this.GetSelectedItems();

        // If the target location is refused, nothing is copied.
        if (!NavigationHelper.RequireDestination(this, _target, null))
            return;

        foreach (var _item in _all)
        {
            // Each copy is a new PantryItem with every listed field taken from the original except
            // LocationUid, which becomes the target's; the original stays where it is.
            var _cloned = new PantryItem { InStock = _item.InStock, Quantity = _item.Quantity, Ingredient = _item.Ingredient, Notes = _item.Notes, PurchaseDate = _item.PurchaseDate, HasExpiration = _item.HasExpiration, ExpirationDate = _item.ExpirationDate, AisleUid = _item.AisleUid, AisleName = _item.AisleName, LocationUid = _target.Uid };
            Stores.ItemLists.Save(_cloned);
            // Copies are announced with the Shopping kind, unlike edits and moves, which use
            // Custom.
            MessageBus.Instance.Publish(new ItemAssignment(_cloned, ListKind.Shopping, true), typeof(PantryItem));
        }
    }
    private void OnViewMenuOpened(object sender, RoutedEventArgs e)
    {
        var _selectedItems = this.GetSelectedItems();
        // Move and copy share one header built from the text, two resource pieces and the
        // selection count; both entries are disabled when nothing is selected.
        var _menuHeader = $"{Strings.SendReminderText}{ResourceStrings.Lookup(92673)}{_selectedItems.Count}{ResourceStrings.Lookup(92893)}";
        this.MoveSelectedMenuItem.Header = _menuHeader;
        this.MoveSelectedMenuItem.IsEnabled = _selectedItems.Count > 0;
        this.CopySelectedMenuItem.Header = _menuHeader;
        this.CopySelectedMenuItem.IsEnabled = _selectedItems.Count > 0;
        this.ExportMenuItem.IsEnabled = this.viewModel.IsLoaded;
    }
    private void OnMoveAllClick(object sender, RoutedEventArgs e)
    {
        // TransferItems applies the first true filter among expired, absent and picked; the all
        // flag itself adds no filter, so "all" means every item in the collection.
        this.TransferItems(true, false, false, false, false);
    }
    private void OnMoveExpiredClick(object sender, RoutedEventArgs e)
    {
        this.TransferItems(false, true, false, false, false);
    }
    private void OnMoveOutOfStockClick(object? sender, RoutedEventArgs e)
    {
        this.TransferItems(false, false, true, false, false);
    }
    private void OnMoveSelectedClick(object? sender, RoutedEventArgs e)
    {
        this.TransferItems(false, false, false, true, false);
    }
    private void OnCopyAllClick(object sender, RoutedEventArgs e)
    {
        this.TransferItems(true, false, false, false, true);
    }
    private void OnCopyExpiredClick(object sender, RoutedEventArgs e)
    {
        this.TransferItems(false, true, false, false, true);
    }
    private void OnCopyOutOfStockClick(object sender, RoutedEventArgs e)
    {
        this.TransferItems(false, false, true, false, true);
    }
    private void OnCopySelectedClick(object sender, RoutedEventArgs e)
    {
        this.TransferItems(false, false, false, true, true);
    }
    private void OnCopyToClipboardClick(object sender, RoutedEventArgs e)
    {
        if (!this.viewModel.IsLoaded)
            return;

        // Nothing goes to the clipboard when the export string is empty, and the toast appears
        // only when setting the clipboard succeeds.
        var _s = RecipeExporter.JoinIngredientLabels(this.viewModel.Collection.Groups);
        if (string.IsNullOrEmpty(_s))
            return;

        if (ClipboardHelper.SetText(_s, out var _r))
            ToastPopup.ShowToast(Strings.CookbookVersionText, this, null, null);
    }
    private void OnPrintClick(object sender, RoutedEventArgs e)
    {
        this.Print();
    }
    private void OnEmailClick(object sender, RoutedEventArgs e)
    {
        if (this.viewModel.IsLoaded)
        {
            var _title = Strings.AddressText;
            // The mail body is the same HTML ingredient table that Print renders.
            var _body = RecipeExporter.RenderIngredientsTable(this.viewModel.Collection.Groups, false);
            MailSender.Send(_title, _body, null);
        }
    }
    private void OnGroupByMenuOpened(object sender, RoutedEventArgs e)
    {
        // Each entry's Tag must be a StockStatus; the entry matching the current grouping field is
        // checked and all others are unchecked.
        for (int i = 0; i < this.GroupByMenuItem.Items.Count; i++)
        {
            var _item = (RadMenuItem)this.GroupByMenuItem.Items[i];
            var _grouping = (StockStatus)_item.Tag;
            _item.IsChecked = this.viewModel.Configuration.Field == _grouping;
        }
    }
    private void OnGroupByClick(object sender, RoutedEventArgs e)
    {
        var _item = (RadMenuItem)sender;
        // The choice is persisted as an int, then grouping is rebuilt before the refetch.
        this.viewModel.Configuration.Field = (StockStatus)_item.Tag;
        AppSettings2.PantrySortOrder2 = (int)this.viewModel.Configuration.Field;
        this.ApplyGrouping();
        this.Fetch();
    }
    private void OnDragInitialize(object? sender, DragInitializeEventArgs e)
    {
        // The payload carries the selection list under PantryItem.DefaultName; a single item shows
        // its ingredient, while three items show FormatRatingCount(3).
        var _list = this.GetSelectedItems();
        var _payload = DragDropPayloadManager.GeneratePayload(null);
        _payload.SetData(PantryItem.DefaultName, _list);
        DragVisual _visual = new()
        {
            IsDraggingMultipleItems = _list.Count > 1,
            Content = _list.Count == 1 ? _list[0].Ingredient : Strings.FormatRatingCount(_list.Count),
            ContentTemplate = Application.Current.Resources[ResourceStrings.Lookup(92872)] as DataTemplate
        };
        // Only Move and Scroll effects are offered; the visual keeps the offset of the point where
        // the drag started, and marking the event handled stops further drag initialization.
        e.AllowedEffects = DragDropEffects.Move | DragDropEffects.Scroll;
        e.Data = _payload;
        e.DragVisual = _visual;
        e.DragVisualOffset = e.RelativeStartPoint;
        e.Handled = true;
    }
    #endregion
    // Printing
    #region Printing
    public void Print()
    {
        // Nothing is printed before the view model has loaded.
        if (this.viewModel.IsLoaded)
        {
            var _doc = RecipeExporter.RenderIngredientsTable(this.viewModel.Collection.Groups, false);
            PrintService.Instance.ShowHtmlAsync(_doc);
        }
    }
    #endregion
    // Filtering
    #region Filtering
    private void OnFilterTextChanged(object? sender, System.Windows.Controls.TextChangedEventArgs? e)
    {
        // Fetches only when the text differs from the configured search, so an unchanged text does
        // not refetch.
        if (this.viewModel.Configuration.Search != this.FilterTextBox.Text)
        {
            this.viewModel.Configuration.Search = this.FilterTextBox.Text;
            this.Fetch();
        }
    }
    private void UpdateTitle()
    {
        this.TitleText.Text = this.viewModel.Configuration.Store.DisplayName;
    }
    private void OnGridSorting(object? sender, GridViewSortingEventArgs e)
    {
        // Columns without a UniqueName, or without a matching descriptor, keep the grid's default
        // sorting.
        if (e.Column.UniqueName is not string _name || !this.sortDescriptors.TryGetValue(_name, out var _sd))
            return;

        e.Cancel = true;
        // Clicking cycles None, then Ascending, then Descending, then None again; a column sorted
        // descending returns to unsorted.
        e.NewSortingState = e.OldSortingState switch
        {
            SortingState.Descending => SortingState.None,
            SortingState.None => SortingState.Ascending,
            _ => SortingState.Descending,
        };

        // DeferRefresh batches the changes so the grid refreshes once when the block ends,
        // including on the early return.
        using (this.ItemGrid.DeferRefresh())
        {
            if (e.NewSortingState == SortingState.None)
            {
                // Returning to None restores the default grouping and ingredient sort through
                // ApplyGrouping instead of leaving the grid unsorted.
                this.ApplyGrouping();
                return;
            }

            // Only one sort descriptor is active at a time; the stored descriptor object is reused
            // with its direction updated.
            this.ItemGrid.SortDescriptors.Clear();
            _sd.SortDirection = e.NewSortingState == SortingState.Ascending ? ListSortDirection.Ascending : ListSortDirection.Descending;
            this.ItemGrid.SortDescriptors.Add(_sd);
        }
    }
    // Builds the grouping + default sort for the grid based on the current sort mode.
    public void ApplyGrouping()
    {
        // The grouping field picks the group key, and any other value leaves the grid ungrouped.
        // Groups are ordered by their first element, so with Available the aisle-title groups
        // follow the first item's AisleOrderFlag.
        this.ItemGrid.GroupDescriptors.Clear();

        switch (this.viewModel.Configuration.Field)
        {
            case StockStatus.Available:
                var _gda = new GroupDescriptor<ItemViewModel, string, long>() { GroupingExpression = vm => vm.Item.AisleTitle, GroupSortingExpression = g => g.ElementAt(0).Item.AisleOrderFlag, SortDirection = ListSortDirection.Ascending };
                this.ItemGrid.GroupDescriptors.Add(_gda);
                break;
            case StockStatus.Low:
                // Purchase-status groups run newest purchase date first, unlike the other
                // groupings, which are ascending.
                var _gdb = new GroupDescriptor<ItemViewModel, string, DateTime?>() { GroupingExpression = vm => vm.Item.PurchaseStatus, GroupSortingExpression = g => g.ElementAt(0).Item.PurchaseDate, SortDirection = ListSortDirection.Descending };
                this.ItemGrid.GroupDescriptors.Add(_gdb);
                break;
            case StockStatus.Unavailable:
                var _gdc = new GroupDescriptor<ItemViewModel, string, DateTime?>() { GroupingExpression = vm => vm.Item.ExpirationStatus, GroupSortingExpression = g => g.ElementAt(0).Item.ExpirationDate, SortDirection = ListSortDirection.Ascending };
                this.ItemGrid.GroupDescriptors.Add(_gdc);
                break;
            case StockStatus.InStock:
                var _gdd = new GroupDescriptor<ItemViewModel, string, bool>() { GroupingExpression = vm => vm.Item.InStockTitle, GroupSortingExpression = g => g.ElementAt(0).Item.InStock, SortDirection = ListSortDirection.Ascending };
                this.ItemGrid.GroupDescriptors.Add(_gdd);
                break;
        }

        // Within groups the items are sorted by ingredient ascending, which replaces any column
        // sort the user applied.
        SortDescriptor<ItemViewModel, string> _sda = new() { SortingExpression = vm => vm.Ingredient, SortDirection = ListSortDirection.Ascending };
        this.ItemGrid.SortDescriptors.Clear();
        this.ItemGrid.SortDescriptors.Add(_sda);
    }
    private void ClearSearchText()
    {
        this.ItemSearchBox.SearchText = string.Empty;
    }
    // Collects the items to copy or move and lets the user pick the targets.
    private void TransferItems(bool all = false, bool expired = false, bool absent = false, bool picked = false, bool copy = false)
    {
        // Starts from every item in the collection, flattened out of its groups.
        IEnumerable<PantryItem> _preselection = this.viewModel.Collection.Flatten().Cast<PantryItem>();

        if (expired)
            _preselection = _preselection.Where(i => i.ExpirationDate.HasValue && i.ExpirationDate.Value < DateTime.Today);
        else if (absent)
            _preselection = _preselection.Where(i => !i.InStock);
        else if (picked)
            _preselection = this.GetSelectedItems();

        this.PickTransferTarget(_preselection.ToList(), copy);
    }
    // Opens the picker; when moving, the chosen items are removed here afterwards.
    private async void PickTransferTarget(List<PantryItem> source, bool copy)
    {
        // A copy stores null, and a move stores its own copy of the list, which
        // OnTransferTargetsSelected later deletes from.
        this.pendingMoveItems = copy ? null : source.ToList();
        IngredientPickerWindow _selector = new IngredientPickerWindow() { Recipes = source };
        // The handler is attached before the dialog shows and detaches itself on its first call.
        _selector.SelectionConfirmed += this.OnTransferTargetsSelected;
        _selector.Owner = Window.GetWindow(this);
        _ = await _selector.ShowDialogAsync();
    }
    private async void OnTransferTargetsSelected(object? sender, List<int> indices)
    {
        (sender as IngredientPickerWindow)!.SelectionConfirmed -= this.OnTransferTargetsSelected;
        // After a copy, pendingMoveItems is null, so nothing is deleted here.
        if (this.pendingMoveItems is null)
            return;

        // Indices are positions in pendingMoveItems, which has the same order as the list handed
        // to the picker; indices 0 and 2 delete the first and third items.
        var _items = ListExtensions.SelectByIndices(this.pendingMoveItems, indices);
        // Deletion and the per-item Pantry-kind messages run on a thread-pool thread, off the UI
        // thread.
        await Task.Run(() =>
        {
            foreach (PantryItem itm in _items)
            {
                itm.DeleteEntity();
                MessageBus.Instance.Publish(new ItemAssignment(itm, ListKind.Pantry, true), typeof(PantryItem));
            }
        });
    }
    private List<PantryItem> GetSelectedItems()
    {
        // Builds a new list from the visible control's selected view models, unwrapping each to
        // its PantryItem.
        ThumbnailState _view = this.CurrentView;
        if (_view == ThumbnailState.Ready)
            return [.. this.ItemListBox.SelectedItems.OfType<ItemViewModel>().Select(vm => vm.Item)];
        if (_view == ThumbnailState.Missing)
            return [.. this.ItemGrid.SelectedItems.OfType<ItemViewModel>().Select(vm => vm.Item)];
        return null!;
    }
    private PantryItem? GetClickedItem()
    {
        ThumbnailState _view = this.CurrentView;
        // Uses the data context under the context-menu click, which can differ from the selection.
        if (_view == ThumbnailState.Ready)
            return (ContextMenuExtensions.GetClickedDataContext<RadListBoxItem>(this.contextMenu) as ItemViewModel)?.Item;
        if (_view == ThumbnailState.Missing)
            return (ContextMenuExtensions.GetClickedDataContext<GridViewRowItem>(this.contextMenu) as ItemViewModel)?.Item;
        return null;
    }
    public void SelectItem(PantryItem pr)
    {
        if (this.CurrentView == ThumbnailState.Ready)
        {
            // The index found in Collection is used to pick from Items, so both must share one
            // order; position 4 in Collection selects Items[4]. A missing item (-1) leaves the
            // selection unchanged.
            var _index = this.viewModel.Collection.IndexOf(pr);
            if (_index >= 0)
            {
                var _match = this.viewModel.Items[_index];

                this.ItemListBox.SelectedItem = _match;
                this.ItemListBox.ScrollIntoView(_match);
            }
        }
        else if (this.CurrentView == ThumbnailState.Missing)
        {
            // In grid mode the view model wrapping the item is looked up in GridCollection
            // instead.
            var _match = this.viewModel.GridCollection.FindViewModel(pr);
            this.ItemGrid.SelectedItem = _match;
            this.ItemGrid.ScrollIntoView(_match);
        }
    }
    private void OnPlaceholderExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        // A parameter that is not a CatalogEntry becomes null, which DeleteCatalogEntry ignores.
        this.DeleteCatalogEntry(e.Parameter as CatalogEntry);
    }
    private bool IsNotCurrentLocation(Aisle2 location)
    {
        // Compares Uids; OnContextMenuOpened uses this to drop the displayed store from the copy
        // submenu.
        return location.Uid != this.viewModel.Configuration.Store.Uid;
    }
    #endregion
}
