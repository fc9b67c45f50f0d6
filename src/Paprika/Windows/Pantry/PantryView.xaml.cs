using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Paprika.Windows.Core;
using Paprika.Windows.Groceries;
using Recipes;
using PantrySortOrder = Recipes.StockStatus;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;
using Strings = Paprika.Localization.Strings;

namespace Paprika.Windows.Pantry
{
  /// <summary>
  /// Interaction logic for PantryView.xaml
  /// </summary>
  public partial class PantryView : PageBase<PantryContext>, global::Recipes.IPrintable
  {

    #region Properties



    private PantryViewMode PantryViewMode { get; set; }



    /// <summary>
    /// Whether or not the print option should be enabled.
    /// </summary>
    public bool CanPrint => Context.HasCollectionItems;



    #endregion
    #region Member Variables


    RadContextMenu _ContextMenu;
    List<PantryItem> _ItemsToSaveAfterFetch;


    #endregion
    #region Constructor:
    /// ------------------------------------------------------------------------------
    /// <summary>
    /// Default constructor
    /// </summary>
    // ------------------------------------------------------------------------------
    public PantryView()
    {

      InitializeComponent();

    }

    #endregion

    #region Event Override Methods:

    /// <summary>
    /// When the PantryView has been loaded and initialized.
    /// </summary>
    // ------------------------------------------------------------------------------
    protected override void ControlLoaded(object sender, RoutedEventArgs e)
    {

      EmptyView = PantryEmptyView;

      // EmptyView has to be assigned before the base load, which uses it; its text is set
      // afterwards because the base may reset it.
      base.ControlLoaded(sender, e);

      EmptyView.Title = Strings.BackToPantry;
      EmptyView.Description = Strings.PantryEmptyDescription;

      _ContextMenu = new RadContextMenu();
      _ContextMenu.Opened += OnOpenMenu;

      RadContextMenu.SetContextMenu(GridView, _ContextMenu);
      RadContextMenu.SetContextMenu(ListBox, _ContextMenu);


      // The saved sort order is applied before the first Fetch so the initial list is already in
      // that order.
      Context.Configuration.Field = (PantrySortOrder) AppSettings2.PantrySortOrder2;

      Fetch();
      UpdateSortIndicator();
      Context.ListChanged += ListChanged;


      //
      // Default for the view
      //
      PantryViewMode = PantryViewMode.List;

      // List is the default; the display is updated only when the saved mode differs, since the
      // XAML already shows the list and hides the grid.
      var viewMode = (PantryViewMode) AppSettings2.PantryView2;
      if (PantryViewMode != viewMode)
      {

        PantryViewMode = viewMode;
        UpdateGridDisplay();

      }


      // Update visual display
      ((ToggleButton) ViewModeRadioButtons.ChildrenOfType<RadRadioButton>().ToList()[(int) PantryViewMode])
        .IsChecked = true;


      //
      // Disable certain keyboard events from the grid view
      //
      GridView.KeyboardCommandProvider = new CustomKeyboardCommandProvider(GridView);



      // The grid layout is loaded after the view mode is set up and saved on close, so column
      // changes last across sessions.
      LayoutStateManager.Instance.RestoreGridColumns(LayoutStateManager.Key.PantryGridViewState, GridView);


      //
      // Filter for the PantryItem entry
      //
      EntryText.FilteringBehavior = new RecipeFilterBehavior();

    }



    /// <inheritdoc />
    protected override void ControlUnloaded(object sender, RoutedEventArgs e)
    {
      if (Context != null)
        Context.ListChanged -= ListChanged;
      base.ControlUnloaded(sender, e);
    }



    /// <inheritdoc />
    protected override void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      base.WindowClosing(sender, e);
      // The layout is saved after base.WindowClosing so it records the grid as it stands when the
      // window closes.
      LayoutStateManager.Instance.SaveColumnWidths(LayoutStateManager.Key.PantryGridViewState, GridView);
    }

    #endregion




    #region View Mode:
    // ------------------------------------------------------------------------------
    /// <summary>
    /// When a view mode has been selected
    /// </summary>
    // ------------------------------------------------------------------------------
    private void OnChangeViewMode(object sender, RoutedEventArgs e)
    {

      var item = (RadRadioButton) sender;
      PantryViewMode = (PantryViewMode) item.Tag;

      UpdateGridDisplay();

      // The chosen mode is stored as an int and cast back when the page next loads.
      AppSettings2.PantryView2 = (int) PantryViewMode;

    }




    // ------------------------------------------------------------------------------
    /// <summary>
    /// Update the display for the views
    /// </summary>
    // ------------------------------------------------------------------------------
    private void UpdateGridDisplay()
    {
      ListBox.SetVisible(PantryViewMode == PantryViewMode.List);
      // Exactly one of ListBox and GridView is visible at a time, and PantryViewMode decides which
      // one.
      GridView.SetVisible(PantryViewMode == PantryViewMode.Grid);
    }

    #endregion



    /// <summary>
    /// When an added item has shown up in the collection
    /// </summary>
    // ------------------------------------------------------------------------------
    void ListChanged(object sender, EventArgs e)
    {

      //
      // Select the pending item once it shows up in the collection; the context raises this for
      // the first PantryItem of a change and clears CurrentItem afterwards, so later adds do not
      // reselect it.
      //
      Select(Context.CurrentItem);

    }







    #region Events:

    // ------------------------------------------------------------------------------
    /// <summary>
    /// When the user is typing in the Entry text, this might consider this a form
    /// submission.
    /// </summary>
    // ------------------------------------------------------------------------------
    private void OnEntryKeyUp(object sender, KeyEventArgs e)
    {

      //
      // Return
      //
      if (e.Key == Key.Return)
      {

        // An empty entry is ignored, so pressing Return in a blank box adds nothing.
        if (!string.IsNullOrEmpty(EntryText.SearchText))
        {
          Context.AddFromText(EntryText.SearchText);
          ClearEntry();
        }

      }

    }








    // ------------------------------------------------------------------------------
    /// <summary>
    /// When an edit ends on the grid view
    /// </summary>
    // ------------------------------------------------------------------------------
    void OnRowEditEnded(object sender, GridViewRowEditEndedEventArgs e)
    {


      //
      // Cancelled
      //
      if (e.EditAction != GridViewEditAction.Commit || Context.Collection.IsUpdatingSections)
        return;


      // Saving is skipped when neither Quantity nor Ingredient changed, so committing an untouched
      // row writes nothing and sends no update.
      var NowItem = (e.EditedItem as ItemViewModel).Item;
      if ((string) e.OldValues["Quantity"] == NowItem.Quantity &&
          (string) e.OldValues["Ingredient"] == NowItem.Ingredient)
        return;


      Stores.ItemLists.Save(NowItem, true);

      global::Recipes.MessageBus.Instance.Publish(new ItemAssignment(NowItem, ListKind.Updated, true), typeof(PantryItem));

    }




    // ------------------------------------------------------------------------------
    /// <summary>
    /// When a row has been activated
    /// </summary>
    // ------------------------------------------------------------------------------
    void OnRowActivated(object sender, RowEventArgs e)
    {

      var item = (e.Row.DataContext as ItemViewModel);
      if (item == null)
        return;

      // Deselect (this is intended behaviour for more control)
      GridView.SelectedItems.Clear();

      if (GridView.CurrentCell != null)
      {
        GridView.CurrentCell.IsCurrent = false;
      }

      // Selection and the current cell are cleared before the modal dialog opens, so no row stays
      // highlighted once it closes.
      new EditPantryItemDialog(item.Item) {Owner = Window.GetWindow(this)}.ShowDialog();

    }



    // ------------------------------------------------------------------------------
    /// <summary>
    /// When a row of the list box has been double clicked
    /// </summary>
    // ------------------------------------------------------------------------------
    void OnListBoxDoubleClick(object sender, MouseButtonEventArgs e)
    {

      var item = e.GetDataContextOfType<RadListBoxItem>() as ItemViewModel;
      if (item == null)
        return;

      new EditPantryItemDialog(item.Item) {Owner = Window.GetWindow(this)}.ShowDialog();

    }



    // ------------------------------------------------------------------------------
    /// <summary>
    /// A click outside every row commits a pending cell edit
    /// </summary>
    // ------------------------------------------------------------------------------
    void OnGridViewPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {

      if (e.GetDataContextOfType<GridViewRowItem>() == null && GridView.CurrentCell != null && GridView.CurrentCell.IsInEditMode)
        GridView.CurrentCell.CommitEdit();

    }










    // ------------------------------------------------------------------------------
    /// <summary>
    /// When a CheckBox has been clicked in the grid
    /// </summary>
    // ------------------------------------------------------------------------------
    void OnCheckBoxUpdated(object sender, RoutedEventArgs e)
    {

      var NowItem = (sender as CheckBox).DataContext as ItemViewModel;
      if (NowItem == null)
        return;

      // The checkbox binding has already changed InStock, so this saves the new value.
      Stores.ItemLists.Save(NowItem.Item, true);

      global::Recipes.MessageBus.Instance.Publish(new ItemAssignment(NowItem.Item, ListKind.Updated, true), typeof(PantryItem));

    }








    // ------------------------------------------------------------------------------
    /// <summary>
    /// When rows are being deleted with the grid view
    /// </summary>
    // ------------------------------------------------------------------------------
    private void OnDeleting(object sender, GridViewDeletingEventArgs e)
    {

      // The grid's own delete is cancelled so rows leave the view only through the confirmed
      // delete path, not immediately on the key press.
      e.Cancel = true;

      OnDelete(sender, e);
    }







    // ------------------------------------------------------------------------------
    /// <summary>
    /// Delete an entry from the list box
    /// </summary>
    // ------------------------------------------------------------------------------
    private void OnDeleteEntry(object sender, ExecutedRoutedEventArgs e)
    {
      OnDelete(sender, e);
    }





    // ------------------------------------------------------------------------------
    /// <summary>
    /// When the item is about to be shown to the user, we must add the sub-menus if
    /// needed.
    /// </summary>
    // ------------------------------------------------------------------------------
    void OnOpenMenu(object sender, RoutedEventArgs e)
    {

      // This must run before the menu is rebuilt so the grid selection matches the row that was
      // right-clicked.
      GridView.SelectClickedRow();

      _ContextMenu.ClearItems();

      //
      // Get the item
      //
      PantryItem NowItem = GetSelectedItem();

      List<PantryItem> NowItems = GetSelectedItems();


      // not looking for a collection
      if (NowItem != null)
      {
        _ContextMenu.AddMenuItem(Strings.Edit, OnEditEntry);
      }


      //
      // If no item, do not continue further
      //
      if (NowItems.Count <= 0)
        return;

      _ContextMenu.AddMenuItem(Strings.Delete, OnDelete);

      _ContextMenu.AddSeparator();



      // Aisles
      var SubMenu = _ContextMenu.AddMenuItem(Strings.Aisle);

      foreach (Aisle NowObject in Stores.Identities.FetchAll())
      {

        // The check mark reflects the clicked item alone; other selected items may belong to
        // different aisles.
        SubMenu.AddMenuItem(NowObject.DisplayName, OnChangeAisles,
          isCheckable: true, tag: NowObject,
          isChecked: (NowItem != null && NowItem.AisleUid == NowObject.Uid));
      }
    }






    // ------------------------------------------------------------------------------
    /// <summary>
    /// When an aisle has been selected from the context menu
    /// </summary>
    // ------------------------------------------------------------------------------
    void OnChangeAisles(object sender, RoutedEventArgs e)
    {

      Aisle Item = (Aisle) ((RadMenuItem) sender).Tag;
      foreach (PantryItem NowItem in GetSelectedItems())
      {

        // Items already in the chosen aisle are skipped, so reselecting the same aisle writes
        // nothing and sends no broadcast.
        if (NowItem.AisleUid != Item.Uid)
        {

          // update the model
          NowItem.AisleUid = Item.Uid;
          NowItem.AisleName = Item.Name;




          // Save to database
          Stores.ItemLists.Save(NowItem, true);

          // broadcast change
          global::Recipes.MessageBus.Instance.Publish(new ItemAssignment(NowItem, ListKind.Updated, true), typeof(PantryItem));

          // Update internal dictionary
          GroceryService.Instance.AssignIngredientAisle(NowItem.Ingredient, Item);

        }
      }

    }







    // ------------------------------------------------------------------------------
    /// <summary>
    /// When a menu item has been selected on the context menu
    /// </summary>
    // ------------------------------------------------------------------------------
    void OnEditEntry(object sender, RoutedEventArgs e)
    {

      PantryItem NowItem = GetSelectedItem();
      if (NowItem == null)
        return;

      //
      // edit row
      //
      if (GridView.CurrentCell != null && GridView.CurrentCell.IsInEditMode)
      {
        // Any open cell edit is committed first so the dialog opens on the item's current values
        // rather than on stale ones.
        GridView.CurrentCell.CommitEdit();
      }


      new EditPantryItemDialog(NowItem) {Owner = Window.GetWindow(this)}.ShowDialog();

    }







    // ------------------------------------------------------------------------------
    /// <summary>
    /// When something is attempting to be deleted, usually thru a context menu
    /// event.
    /// </summary>
    // ------------------------------------------------------------------------------
    void OnDelete(object sender, RoutedEventArgs e)
    {

      var items = GetSelectedItems();
      if (items.Count <= 0)
        return;

      this.ConfirmDelete(items);

    }






    // ------------------------------------------------------------------------------
    /// <summary>
    /// When you wish to move all the PantryItems over to the GroceryList
    /// </summary>
    // ------------------------------------------------------------------------------
    void OnMoveWithStockGroceryList(object sender, RoutedEventArgs e)
    {
      // The positional true sets "all", which MoveToGroceryList never reads; no filter is applied,
      // so every item in the collection is offered.
      MoveToGroceryList(true);
    }






    // ------------------------------------------------------------------------------
    /// <summary>
    /// When you wish to move expired items over to the GroceryList
    /// </summary>
    // ------------------------------------------------------------------------------
    void OnMoveExpiredGroceryList(object sender, RoutedEventArgs e)
    {
      MoveToGroceryList(expired: true);
    }






    // ------------------------------------------------------------------------------
    /// <summary>
    /// When you wish to move out of stock items over to the GroceryList
    /// </summary>
    // ------------------------------------------------------------------------------
    void OnMoveOutOfStock(object sender, RoutedEventArgs e)
    {
      MoveToGroceryList(outOfStock: true);
    }

    #endregion







    /// <summary>
    /// When printing is requested.
    /// </summary>
    // ------------------------------------------------------------------------------
    public void Print()
    {

      // Printing and emailing do nothing when the collection is empty, matching CanPrint.
      if (Context.HasCollectionItems)
      {
        PrintService.Instance.ShowHtmlAsync(RecipeExporter.RenderIngredientsTable(Context.Collection.Groups, false));
      }
    }





    /// <summary>
    /// Request to print through the Menu
    /// </summary>
    // ------------------------------------------------------------------------------
    void OnPrint(object sender, RoutedEventArgs e)
    {
      Print();
    }





    /// <summary>
    /// Request to send the pantry by email through the Menu
    /// </summary>
    // ------------------------------------------------------------------------------
    void OnEmail(object sender, RoutedEventArgs e)
    {

      if (Context.HasCollectionItems)
      {
        MailSender.Send(Strings.Pantry, RecipeExporter.RenderIngredientsTable(Context.Collection.Groups, false), null);
      }
    }










    #region Sorting:
    // ------------------------------------------------------------------------------
    /// <summary>
    /// When the context menu for sorting has been reloaded
    /// </summary>
    // ------------------------------------------------------------------------------
    void OnSortOpenMenu(object sender, RoutedEventArgs e)
    {

      for (var i = 0; i < SortMenu.Items.Count; i++)
      {

        var NowItem = (RadMenuItem) SortMenu.Items[i];
        var mode = (PantrySortOrder) NowItem.Tag;


        NowItem.IsChecked = Context.Configuration.Field == mode;

      }

    }


    void OnChangeSortOrder(object sender, RoutedEventArgs e)
    {


      var item = (RadMenuItem) sender;

      Context.Configuration.Field = (PantrySortOrder) item.Tag;

      AppSettings2.PantrySortOrder2 = (int) Context.Configuration.Field;
      UpdateSortIndicator();
      Fetch();

    }


    /// <summary>
    /// The grid shows the sort order as its grouping, with items by ingredient in each group.
    /// </summary>
    void UpdateSortIndicator()
    {

      GridView.GroupDescriptors.Clear();
      switch (Context.Configuration.Field)
      {
        case PantrySortOrder.Available:
          GridView.GroupDescriptors.Add(new GroupDescriptor<ItemViewModel, string, long> {GroupingExpression = vm => vm.Item.AisleTitle, GroupSortingExpression = g => g.ElementAt(0).Item.AisleOrderFlag, SortDirection = System.ComponentModel.ListSortDirection.Ascending});
          break;
        case PantrySortOrder.Low:
          GridView.GroupDescriptors.Add(new GroupDescriptor<ItemViewModel, string, DateTime?> {GroupingExpression = vm => vm.Item.PurchaseStatus, GroupSortingExpression = g => g.ElementAt(0).Item.PurchaseDate, SortDirection = System.ComponentModel.ListSortDirection.Descending});
          break;
        case PantrySortOrder.Unavailable:
          GridView.GroupDescriptors.Add(new GroupDescriptor<ItemViewModel, string, DateTime?> {GroupingExpression = vm => vm.Item.ExpirationStatus, GroupSortingExpression = g => g.ElementAt(0).Item.ExpirationDate, SortDirection = System.ComponentModel.ListSortDirection.Ascending});
          break;
        case PantrySortOrder.InStock:
          GridView.GroupDescriptors.Add(new GroupDescriptor<ItemViewModel, string, bool> {GroupingExpression = vm => vm.Item.InStockTitle, GroupSortingExpression = g => g.ElementAt(0).Item.InStock, SortDirection = System.ComponentModel.ListSortDirection.Ascending});
          break;
      }

      GridView.SortDescriptors.Clear();
      GridView.SortDescriptors.Add(new SortDescriptor<ItemViewModel, string> {SortingExpression = vm => vm.Ingredient, SortDirection = System.ComponentModel.ListSortDirection.Ascending});

    }
    #endregion




    #region Events:
    // ------------------------------------------------------------------------------
    /// <summary>
    /// When something has been typed in the search box
    /// </summary>
    // ------------------------------------------------------------------------------
    void OnTextSearch(object sender, TextChangedEventArgs e)
    {

      // Fetching only when the text really differs avoids a refetch when the same text is set
      // again.
      var HasChanged = Context.Configuration.Search != SearchBox.Text;

      if (HasChanged)
      {

        Context.Configuration.Search = SearchBox.Text;
        Fetch();

      }

    }
    #endregion






    /// <summary>
    /// Clears out the Entry text
    /// </summary>
    // ------------------------------------------------------------------------------
    void ClearEntry()
    {
      EntryText.SearchText = "";
    }






    #region Helper Methods:



    /// <summary>
    /// When you want to move items over to the groceries app
    /// </summary>
    // ------------------------------------------------------------------------------
    private void MoveToGroceryList(bool all = false, bool expired = false, bool outOfStock = false)
    {

      // AllItems is used rather than the visible items, so the current search text does not narrow
      // what gets moved.
      var items = Context.Collection.Flatten().Cast<PantryItem>();



      // expired wins over outOfStock when both are set; only one filter is ever applied.
      if (expired)
      {
        // Items with no expiration date never count as expired, and an item expiring today still
        // counts as good because the comparison is strictly before today.
        items = items.Where(e => e.ExpirationDate.HasValue && e.ExpirationDate.Value < DateTime.Today);
      }
      else if (outOfStock)
      {
        items = items.Where(e => !e.InStock);
      }


      Move(items.ToList());

    }




    /// <summary>
    /// Begin the move process
    /// </summary>
    // ------------------------------------------------------------------------------
    private void Move(List<PantryItem> items)
    {

      // A copy is kept because the dialog reports its choice back as indexes, which
      // OnIngredientMove maps onto this list.
      _ItemsToSaveAfterFetch = items.ToList();

      var dialog = new ChooseIngredientsDialog {Pantry = items};
      dialog.OnGroceryItemsChosen += OnIngredientMove;
      dialog.Owner = Window.GetWindow(this);
      dialog.ShowDialog();

    }





    /// <summary>
    /// Completes the move process: deleting the chosen items from the PantryList.
    /// </summary>
    // ------------------------------------------------------------------------------
    async void OnIngredientMove(object sender, List<int> e)
    {

      (sender as ChooseIngredientsDialog).OnGroceryItemsChosen -= OnIngredientMove;

      // if for whatever reason, we are missing this data
      if (_ItemsToSaveAfterFetch == null) return;

      // e holds positions chosen in the dialog and is applied to the list captured when the dialog
      // opened, so the indexes stay valid even if the collection refetches meanwhile.
      var Tmp = _ItemsToSaveAfterFetch.SelectByIndices(e);

      // Deletes run off the UI thread so a long selection does not freeze the page; the handler is
      // async void, so an exception thrown inside this task is not caught by any caller.
      await Task.Run(() =>
      {

        foreach (var NowObject in Tmp)
        {
          NowObject.DeleteEntity();
          global::Recipes.MessageBus.Instance.Publish(new ItemAssignment(NowObject, ListKind.Pantry, true), typeof(PantryItem));
        }

      });

    }







    /// <summary>
    /// When you wish to edit or delete an item in context, you must call
    /// this method.  This method retrieves the entries depending on the active
    /// view.  For internal use mostly.
    /// </summary>
    // ------------------------------------------------------------------------------
    private List<PantryItem> GetSelectedItems()
    {

      //
      // Collect the items
      //
      switch (PantryViewMode)
      {
        // When in grid mode
        case PantryViewMode.Grid:
          return GridView.SelectedItems.OfType<ItemViewModel>().Select(e => e.Item).ToList();



        // When in list mode
        case PantryViewMode.List:
          return ListBox.SelectedItems.OfType<ItemViewModel>().Select(e => e.Item).ToList();


        default:
          // Callers use .Count on this result, so any PantryViewMode other than List or Grid would
          // throw there.
          return null;

      }

    }






    /// <summary>
    /// You only need to call this method when only one item can be selected, for the
    /// case of editing.
    /// </summary>
    // ------------------------------------------------------------------------------
    private PantryItem GetSelectedItem()
    {

      //
      // Collect the item
      //
      switch (PantryViewMode)
      {
        // When in grid mode
        case PantryViewMode.Grid:
          // This reads the row under the context menu click, not the selection, so it can be
          // null when the menu opens over empty space.
          return (_ContextMenu.GetClickedDataContext<GridViewRowItem>() as ItemViewModel)?.Item;



        // When in list mode
        case PantryViewMode.List:
          return (_ContextMenu.GetClickedDataContext<RadListBoxItem>() as ItemViewModel)?.Item;


        default:
          return null;
      }

    }







    /// <summary>
    /// When you wish to select an item in the view
    /// </summary>
    // ------------------------------------------------------------------------------
    public void Select(PantryItem item)
    {


      switch (PantryViewMode)
      {

        // List View
        case PantryViewMode.List:

          var index = Context.Collection.IndexOf(item);

          // The loop body always returns on its first pass, so this selects Context.Items[index]
          // when index is 0 or more; a negative index (item not found) skips the loop and selects
          // nothing.
          for (var i = index; i >= 0; i--)
          {
            var obj = Context.Items[i];
            ListBox.SelectedItem = obj;
            ListBox.ScrollIntoView(obj);
            return;
          }




          break;




        // Grid View
        case PantryViewMode.Grid:
          // The grid binds to wrapper view models, so the matching wrapper is looked up instead of
          // selecting the PantryItem itself.
          var gridItem = Context.GridCollection.FindViewModel(item);

          GridView.SelectedItem = gridItem;
          GridView.ScrollIntoView(gridItem);
          break;
      }

    }
    #endregion









  }
}
