using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.TreeView;
using Telerik.Windows.DragDrop;
using Paprika.Shared.Models;


namespace Recipes
{
  /// <summary>
  /// Interaction logic for CategoryTreeEditor.xaml
  /// </summary>
  public partial class CategoryTreeView : ViewBase<CategoryListViewModel>
  {
    private List<RecipeFilter2> _props = new(){ RecipeFilter2.All, RecipeFilter2.Easy, RecipeFilter2.Medium, RecipeFilter2.Hard,
      RecipeFilter2.Quick, RecipeFilter2.Favorite };
    private string _filterText = "";

    /// <summary>
    /// One shared instance, so ApplyCollectionViewFilter can tell by reference whether a view
    /// already uses it. Items that are not category rows always pass.
    /// </summary>
    private static readonly Predicate<object> _filterCategoryTree = item => (item as CategoryItem)?.IsVisible ?? true;

    private bool _isUpdatingChecks;
    private RadTreeViewItem _lastItemClicked;
    private object _lastItemItemClicked;
    private string _selectedCategoryUid;
    private bool _tiggeredContextMenuWithKeyboard;

    public List<RecipeFilter2> Presets
    {
      get => _props;
      set => _props = value;
    }

    /// <summary>
    /// The selection in the parent dialog.
    /// </summary>
    public object Selection { get; set; }

    public event EventHandler<object> ItemSelected;
    public event EventHandler CategoriesChanged;

    public CategoryTreeView()
    {
      InitializeComponent();

      AutomationExtensions.SetAutomationId(deleteMenuItem, NamedUIResources.DeleteCategoryTooltip);
      AutomationExtensions.SetAutomationId(renameMenuItem, NamedUIResources.RenameCategoryTooltip);
      AutomationExtensions.SetAutomationId(createCategoryMenuItem, NamedUIResources.AddCategoryTooltip);
      AutomationExtensions.SetAutomationId(moveUpMenuItem, NamedUIResources.MoveCategoryUpTooltip);
      AutomationExtensions.SetAutomationId(moveDownMenuItem, NamedUIResources.MoveCategoryDownTooltip);
      AutomationExtensions.SetAutomationId(categoryTree, NamedUIResources.TreeCategoriesTooltip);

      categoryTree.PreviewKeyDown += TreeCategories_PreviewKeyDown;
      TreeViewPanel.SetVirtualizationMode((DependencyObject)categoryTree, VirtualizationMode.Standard);
    }

    /// <summary>
    /// The non-preset categories that are currently checked.
    /// </summary>
    public List<CategoryItem> CheckedCategories()
    {
      return viewModel?.Categories?.GetCheckedItems().Where(row => !row.IsPreset).ToList() ?? new List<CategoryItem>();
    }

    public Cookbook Cookbook => viewModel?.State?.Cookbook ?? ScopeCookbook ?? CookbookManager.Instance.GetCurrentCookbook();

    public Cookbook ScopeCookbook { get; set; }

    public CookbookSelection Permissions { get; set; }

    private bool IsScoped => Permissions != null || ScopeCookbook != null;

    #region Overrides of ViewModelControl

    protected override void ControlLoaded(object sender, RoutedEventArgs e)
    {
      base.ControlLoaded(sender, e);

      // Drag 'n drop.
      DragDropManager.AddDragInitializeHandler(categoryTree, OnDragInitialize, true);
      DragDropManager.AddDragOverHandler(categoryTree, OnDragOver, true);
      DragDropManager.AddDragDropCompletedHandler(categoryTree, OnDragDropCompleted, true);
      DragDropManager.AddDragLeaveHandler(categoryTree, OnDragLeave, true);
      DragDropManager.AddDropHandler(categoryTree, OnDrop, true);


      // Presets and state must be set before Fetch, which loads rows in this sort order and scope.
      viewModel.Presets = Presets;
      viewModel.State = new RecipeFilter(ScopeCookbook)
        { SortKey = (NameSortKind)AppSettings2.CategorySortOrder2 };
      // Explicit permissions win. Otherwise the repository holds only the state's cookbook.
      viewModel.Repository = Permissions ?? CookbookSelection.OfOne(viewModel.State.Cookbook);

      Fetch();
    }

    protected override void ControlUnloaded(object sender, RoutedEventArgs e)
    {
      base.ControlUnloaded(sender, e);

      // Pairs with the subscriptions made in ViewModelLoaded.
      MessageBus.Instance.Unsubscribe<CookbookHolder>(OnCookbookChanged);
      MessageBus.Instance.Unsubscribe<ItemAssignment>(OnCategoryAssigned, typeof(RecipeCategory));
    }

    protected override void ViewModelLoaded()
    {
      base.ViewModelLoaded();

      if (Selection is RecipeFilter2 preset)
      {
        // Assumes preset rows come first, in the same order as Presets, so the index into Presets
        // is also the row index.
        int index = Presets.IndexOf(preset);
        if (index >= 0)
        {
          viewModel.Categories[index].IsChecked = true;
        }
      }
      else if (Selection is List<RecipeCategory> categories)
      {
        foreach (CategoryItem categoryRow in categories.Select(FindItem)
                   .Where(row => row != null))
        {
          categoryRow.IsChecked = true;
          ExpandAncestors(categoryRow);
        }
      }
      else if (Selection is RecipeCategory selectedCategory)
      {
        CategoryItem categoryRow = viewModel.Categories.FindByUid(selectedCategory);
        if (categoryRow != null)
        {
          categoryRow.IsChecked = true;
          ExpandAncestors(categoryRow);
        }
      }

      // Subscribed only after the initial checks have been applied.
      MessageBus.Instance.Subscribe<CookbookHolder>(OnCookbookChanged);
      MessageBus.Instance.Subscribe<ItemAssignment>(OnCategoryAssigned, typeof(RecipeCategory));

      ApplyCategoryFilter();

      CategoriesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Set the filter text and re-apply the search.
    /// </summary>
    /// <param name="filterText"></param>
    public void SetSearchText(string filterText)
    {
      // Null becomes empty, and surrounding spaces never count as a search, so whitespace-only
      // text turns filtering off.
      _filterText = filterText?.Trim() ?? "";
      ApplyCategoryFilter();
    }

    private bool _wasFiltering;

    /// <summary>
    /// Walk our categories to reset the filter parameters.
    /// </summary>
    private void ApplyCategoryFilter()
    {
      // Nothing to filter until the view model has loaded its categories. Search text set earlier
      // is kept and applied on load.
      if (viewModel?.Categories?.TopLevelCategories is null) return;

      foreach (CategoryItem categoryRow in viewModel.Categories.TopLevelCategories)
      {
        ApplyCategoryFilter(categoryRow);
      }

      // Now handle the display of the pseudo-nodes.
      bool filterIsOn = _filterText.Length > 0;
      foreach (CategoryItem categoryRow in viewModel.Categories.Where(row => row.IsPreset))
      {
        categoryRow.IsVisible = !filterIsOn;
      }

      foreach (CookbookHeader cookbookRow in viewModel.Categories.CookbookHeaders)
      {
        // Expand the cookbooks only when the filter is switched on or off.
        if (filterIsOn != _wasFiltering)
        {
          cookbookRow.ForceExpanded = filterIsOn;
        }

        // With a filter on, a cookbook header stays visible only if at least one of its direct
        // subcategories is still visible.
        cookbookRow.IsVisible = !filterIsOn || cookbookRow.Subcategories.Any(row => row.IsVisible);
        cookbookRow.Refresh();
      }

      _wasFiltering = filterIsOn;

      // Now 'sync' the collection view's filtering correctly.
      ApplyCollectionViewFilter(viewModel.Categories);

      // Now apply that recursively to the actual collections.
      foreach (CategoryItem categoryRow in viewModel.Categories)
      { 
        ApplyCollectionViewFilter(categoryRow);
      }
    }

    /// <summary>
    /// Sets the filter on this row's child view first, then recurses into each child, so every
    /// level of the tree uses the shared predicate.
    /// </summary>
    private void ApplyCollectionViewFilter(CategoryItem categoryRow)
    {
      if (categoryRow.Subcategories is null) return;

      // Apply to the next level.
      ApplyCollectionViewFilter(categoryRow.Subcategories);

      // Now this layer.
      foreach (CategoryItem subcategoryRow in categoryRow.Subcategories)
      {
        ApplyCollectionViewFilter(subcategoryRow);
      }
    }

    private void ApplyCollectionViewFilter(IEnumerable collection)
    {
      if (collection == null) return;

      ICollectionView view = CollectionViewSource.GetDefaultView(collection);
      if (view == null) return;

      // Assigning the same predicate again would not refresh the view, so an existing filter is
      // refreshed explicitly. Assigning a new filter refreshes the view by itself.
      if (view.Filter != _filterCategoryTree)
      {
        view.Filter = _filterCategoryTree;
      }
      else
      {
        view.Refresh();
      }
    }

    /// <summary>
    /// Run through our children and 'sync' our properties with what would be visible.
    /// </summary>
    /// <param name="categoryRow"></param>
    private bool ApplyCategoryFilter(CategoryItem categoryRow)
    {
      bool filterIsOn = _filterText.Length > 0;

      bool match = filterIsOn && categoryRow.NameMatches(_filterText);
      bool childMatch = false;

      // Doing this bottom-up is better.
      if (categoryRow.Subcategories != null)
      {
        foreach (CategoryItem subcategoryRow in categoryRow.Subcategories)
        {
          childMatch |= ApplyCategoryFilter(subcategoryRow);
        }
      }

      // See if this one is visible.
      categoryRow.IsVisible = !filterIsOn | match | childMatch;
      categoryRow.HighlightText = filterIsOn ? _filterText : "";

      // Expand this row only if a child matches.
      categoryRow.ForceExpanded = filterIsOn && childMatch;
      return match || childMatch;
    }

    private void CategoryTree_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (categoryTree.SelectedItem is CategoryItem categoryRow)
      {
        _selectedCategoryUid = categoryRow.Model?.Uid;

        // Notify requestors with either the preset or the category.
        object recordToSend = categoryRow.IsPreset ? (object)categoryRow.Preset : categoryRow.Model;
        ItemSelected?.Invoke(this, recordToSend);
      }
    }

    /// <summary>
    /// When the selected category goes away, fall back to the preset showing everything.
    /// </summary>
    private void OnCategoryAssigned(ItemAssignment assignment)
    {
      // Only reacts when the assignment concerns the category currently selected.
      if (assignment.Kind != ListKind.Pantry || _selectedCategoryUid == null) return;

      RecipeCategory category = assignment.Target as RecipeCategory;
      if (category == null || category.Uid != _selectedCategoryUid) return;

      CategoryItem allRow = viewModel?.Categories?.OfType<CategoryItem>().FirstOrDefault(row => row.IsPreset && row.Preset == RecipeFilter2.All);
      if (allRow != null)
      {
        categoryTree.SelectedItem = allRow;
      }
    }

    private void CategoryTree_Edited(object sender, RadTreeViewItemEditedEventArgs e)
    {
      if (e.NewValue is CategoryItem categoryRow && categoryRow.Model != null)
      {
        RecipeCategory category = categoryRow.Model;

        // From here, execute the behind-the-scenes save and broadcast.
        Stores.RecipeCategories.Save(category, true);

        MessageBus.Instance.Publish(new ItemAssignment(category, ListKind.Custom, true), typeof(RecipeCategory));
      }

      // Cleanup this flag so the control won't immediately revert.
      viewModel.NewlyAdded = null;
    }

    // Start editing a newly created category, and only allow editing real categories.
    private void TreeView_ItemPrepared(object sender, RadTreeViewItemPreparedEventArgs e)
    {
      RadTreeViewItem preparedItem = e.PreparedItem as RadTreeViewItem;
      if (!(preparedItem?.Item is CategoryItem item))
      {
        return;
      }
      if (viewModel?.NewlyAdded == item)
      {
        preparedItem.BeginEdit();
      }
      // Presets and headers have no model and can never be edited in place.
      preparedItem.IsEditable = item.Model != null;
    }

    private void CategoryTree_Checked(object sender, RadRoutedEventArgs e)
    {
      if (!(e.OriginalSource is RadTreeViewItem itemChecked) || !(itemChecked.Item is CategoryItem categoryRow))
      {
        return;
      }
      // Cookbook header check changes are ignored, as are changes raised while this class is
      // adjusting checks itself.
      if (categoryRow is CookbookHeader || _isUpdatingChecks)
      {
        return;
      }

      // The flag stops the Checked and Unchecked handlers from reacting to the check changes made
      // below.
      _isUpdatingChecks = true;
      // Checking a preset unchecks every other checked row. Checking a category only clears
      // checked presets, so several categories can stay checked together.
      if (categoryRow.IsPreset)
      {
        UncheckOthers(categoryRow);
      }
      else
      {
        UncheckAll();
      }
      categoryRow.IsChecked = true;
      _isUpdatingChecks = false;

      CategoriesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void CategoryTree_Unchecked(object sender, RadRoutedEventArgs e)
    {
      if (!(e.OriginalSource is RadTreeViewItem itemUnchecked) || !(itemUnchecked.Item is CategoryItem categoryRow))
      {
        return;
      }
      if (_isUpdatingChecks)
      {
        return;
      }

      UncheckCategory(categoryRow);
    }

    /// <summary>
    /// Uncheck a row, falling back to the first row when nothing is left checked.
    /// </summary>
    public void UncheckCategory(CategoryItem categoryRow)
    {
      _isUpdatingChecks = true;
      categoryRow.IsChecked = false;
      // At least one row must stay checked. When the last one is cleared, the row at index 0 is
      // checked instead. With the preset list placed first, that is the first preset.
      if (viewModel.Categories.GetCheckedItems().Count == 0)
      {
        viewModel.Categories[0].IsChecked = true;
      }
      _isUpdatingChecks = false;

      CategoriesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Check the rows for the given categories, adding rows that are missing.
    /// </summary>
    public void CheckCategories(IEnumerable<RecipeCategory> categories)
    {
      if (viewModel?.Categories == null) return;

      _isUpdatingChecks = true;
      bool anyChecked = false;
      foreach (RecipeCategory category in categories)
      {
        // Categories not yet in the tree are added. If TryAdd returns null, the category is
        // skipped.
        CategoryItem categoryRow = viewModel.Categories.FindByUid(category) ?? viewModel.Categories.TryAdd(category);
        if (categoryRow != null)
        {
          categoryRow.IsChecked = true;
          ExpandAncestors(categoryRow);
          anyChecked = true;
        }
      }

      // Clears checked presets, and only when at least one category row was checked, so a preset
      // stays checked if none of the given categories could be placed.
      if (anyChecked)
      {
        UncheckAll();
      }
      _isUpdatingChecks = false;

      // Runs again so rows just added also get the current search visibility.
      ApplyCategoryFilter();

      CategoriesChanged?.Invoke(this, EventArgs.Empty);
    }

    // Avoid editing between two items that are 'selected'.
    private void TreeView_ItemClick(object sender, RadRoutedEventArgs e)
    {
      RadTreeViewItem itemClicked = e.OriginalSource as RadTreeViewItem;

      // Only a second click on the same container that still holds the same data item starts
      // editing. A recycled container showing a different item does not.
      if (_lastItemClicked != null && itemClicked == _lastItemClicked && itemClicked.Item == _lastItemItemClicked)
      {
        // A second click on the same category starts editing it.
        if (itemClicked.Item is CategoryItem categoryRow && categoryRow.Model != null)
        {
          itemClicked.IsInEditMode = true;
        }
      }

      _lastItemClicked = itemClicked;
      _lastItemItemClicked = itemClicked?.Item;
    }

    private void TreeView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
      // A click outside any tree item commits an edit that is in progress, so clicking empty space
      // does not leave a row in edit mode.
      if (RoutedEventArgsExtensions.GetDataContextOfType<RadTreeViewItem>(e) == null && categoryTree.SelectedContainer != null && categoryTree.SelectedContainer.IsInEditMode)
      {
        categoryTree.SelectedContainer.CommitEdit();
      }
    }

    #endregion

    /***
     *
     * Editing area.
     *
     */

    #region Editing

    /// <summary>
    /// Detect the menu key or shift+f10 key presses to trigger the context menu for this control.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void TreeCategories_KeyDown(object sender, KeyEventArgs e)
    {
      if (!((e.Key == Key.Apps) || (e.Key == Key.F10 && Keyboard.Modifiers == ModifierKeys.Shift)))
      {
        return;
      }

      // Marked handled so the keys are not processed further, and the menu opens under the
      // selected row, or under the tree when nothing is selected.
      e.Handled = true;
      // Read and cleared in the Opened handler, which then uses the selected row instead of
      // whatever is under the mouse.
      _tiggeredContextMenuWithKeyboard = true;
      contextMenu.PlacementTarget = categoryTree.SelectedContainer ?? (UIElement)categoryTree;
      contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
      contextMenu.IsOpen = true;
    }

    private void CategoryListContextMenu_Opened(object sender, RoutedEventArgs e)
    {
      CategoryItem clickedItem = contextMenu.GetClickedElement<RadTreeViewItem>()?.Item as CategoryItem;

      // Support an all-keyboard binding, using shift+f10.
      if (_tiggeredContextMenuWithKeyboard)
      {
        // Ignore the what's-under-the-mouse value and use this instead.
        clickedItem = categoryTree.SelectedItem as CategoryItem;
        _tiggeredContextMenuWithKeyboard = false;
      }

      if (clickedItem != null)
      {
        // Selecting the clicked row makes the rename, delete and move commands act on the row the
        // menu was opened for.
        categoryTree.SelectedItem = clickedItem;
      }

      // Only real categories can be renamed or deleted.
      renameMenuItem.IsEnabled = clickedItem?.Model != null;
      deleteMenuItem.IsEnabled = clickedItem?.Model != null;

      // Disable this if the current ViewModel's Cookbook cannot support categories.
      createCategoryMenuItem.IsEnabled = CanCreateCategories;
      moveUpMenuItem.IsEnabled = CanMoveSelected(-1);
      moveDownMenuItem.IsEnabled = CanMoveSelected(1);
    }

    private void MenuItemManageCategory_MoveUp_Click(object sender, RoutedEventArgs e)
    {
      MoveSelected(-1);
    }

    private void MenuItemManageCategory_MoveDown_Click(object sender, RoutedEventArgs e)
    {
      MoveSelected(1);
    }

    private void TreeCategories_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      // With Alt held, WPF reports the key as Key.System and puts the real key in SystemKey.
      Key actualKey = e.Key == Key.System ? e.SystemKey : e.Key;
      // Alt+Up/Down inside a TextBox, such as an in-place rename, is left to the text box.
      if (Keyboard.Modifiers != ModifierKeys.Alt || (actualKey != Key.Up && actualKey != Key.Down) || e.OriginalSource is TextBox) return;

      MoveSelected(actualKey == Key.Up ? -1 : 1);
      e.Handled = true;
    }

    private static bool CanMove(CategoryItem rowToCheck)
    {
      // Preset rows have no model, and cookbook headers are excluded, so only real categories can
      // be moved or be a swap target.
      return rowToCheck is { Model: not null } and not CookbookHeader;
    }

    private ObservableCollection<CategoryItem> ItemSourceCollectionForSelected(CategoryItem selected)
    {
      // We cannot just use the parent, or we will miss any ordering on the Top Level categories.
      CategoryItem parent = viewModel.Categories.FindByParent(selected.Model);
      if (parent != null) return parent.Subcategories;

      return viewModel.Categories.HasMultipleCookbooks ? viewModel.Categories.CookbookHeaders.FirstOrDefault(e => e.Subcategories.Contains(selected))?.Subcategories : viewModel.Categories;
    }

    private bool CanMoveSelected(int direction)
    {
      // Manual reordering is only allowed while sorting by Id, which is when the stored order flag
      // is used.
      if (viewModel?.Categories == null || viewModel.State.SortKey != NameSortKind.Id) return false;

      // Check to see if we have a selected category.
      CategoryItem selected = categoryTree.SelectedItem as CategoryItem;
      if (!CanMove(selected)) return false;

      // Now find the collection we are dealing with, so we can reorder to be within that same group.
      ObservableCollection<CategoryItem> collectionToReorder = ItemSourceCollectionForSelected(selected);
      if (collectionToReorder == null) return false;

      int currentIndex = collectionToReorder.IndexOf(selected);
      int newIndex = currentIndex + direction;
      // The neighbour must also be a movable category, so a category is never swapped past a
      // preset or a header.
      return newIndex >= 0 && newIndex < collectionToReorder.Count && CanMove(collectionToReorder[newIndex]);
    }

    private void MoveSelected(int direction)
    {
      if (!CanMoveSelected(direction)) return;

      // Capture the source and the path that we will swap.
      CategoryItem selected = (CategoryItem)categoryTree.SelectedItem;
      ObservableCollection<CategoryItem> collectionToReorder = ItemSourceCollectionForSelected(selected);
      int currentIndex = collectionToReorder.IndexOf(selected);

      // Reorder in the UI immediately.
      collectionToReorder.Move(currentIndex, currentIndex + direction);

      // Save the order of everything at this level.
      ReorderCategories(collectionToReorder.Where(CanMove).Select(row => row.Model).ToList());

      // Restore selection.
      categoryTree.SelectedItem = selected;

      // Ensure the item stays visible
      Dispatcher.BeginInvoke((Action)(() =>
      {
        RadTreeViewItem item = categoryTree.ContainerFromItemRecursive(selected);
        if (item != null)
        {
          item.BringIntoView();
          item.Focus();
        }
      }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void MenuItemManageCategory_AddCategory_Click(object sender, RoutedEventArgs e)
    {
      CreateCategory(false);
    }

    private void MenuItemManageCategory_RenameCategory_Click(object sender, RoutedEventArgs e)
    {
      if (categoryTree.SelectedContainer != null)
      {
        categoryTree.SelectedContainer.BeginEdit();
      }
    }

    private void MenuItemManageCategory_DeleteCategory_Click(object sender, RoutedEventArgs e)
    {
      CategoryItem selectedItem = categoryTree.SelectedItem as CategoryItem;
      if (selectedItem?.Model != null)
      {
        this.ConfirmDelete<RecipeCategory>(selectedItem.Model, null, null);
      }
    }

    private void DeleteCategory_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      MenuItemManageCategory_DeleteCategory_Click(sender, e); // Just call the handler
    }

    /// <summary>
    /// Drag Source.
    /// </summary>
    private void OnDragInitialize(object sender, DragInitializeEventArgs e)
    {
      TreeViewDragDropOptions options = DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;
      CategoryItem draggedRow = options?.DragSourceItem?.Item as CategoryItem;
      // Preset rows cannot be dragged.
      if (draggedRow.IsPreset) 
      {
        e.Cancel = true;
        return;
      }
      TreeDragHelper.ApplyDragVisual(e, draggedRow.Name);
    }

    /// <summary>
    /// Drag Target.
    /// </summary>
    private void OnDragOver(object sender, Telerik.Windows.DragDrop.DragEventArgs e)
    {
      // The TreeView drag drop
      TreeViewDragDropOptions options = DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;
      if (options != null)
      {
        // Drag-drop Categories.
        CategoryItem categoryRowParentBeingDragged = options.DragSourceItem?.ParentItem?.Item as CategoryItem;
        CategoryItem categoryRowToDropOn = options.DropTargetItem?.Item as CategoryItem;
        CategoryItem categoryRowParentToDropOn = options.DropTargetItem?.ParentItem?.Item as CategoryItem;

        // Dropping onto a preset or header row is refused. A null target, such as empty space,
        // counts as a drop at the top level.
        bool okToDrop = categoryRowToDropOn == null || categoryRowToDropOn.Model != null;

        // Without a custom order, a drop only makes sense when the parent changes.
        if (okToDrop && viewModel.State.SortKey == NameSortKind.Name)
        {
          // The new parent is the target itself for an Inside drop, otherwise the target's parent.
          okToDrop = (options.DropPosition == DropPosition.Inside ? categoryRowToDropOn : categoryRowParentToDropOn) != categoryRowParentBeingDragged;
        }

        if (!okToDrop)
        {
          options.DropAction = DropAction.None;
          options.UpdateDragVisual();
        }
      }
      else
      {
        // Drag-drop Recipes.
        if (DragDropPayloadManager.GetDataFromObject(e.Data, Recipe4.LegacyKey) is List<Recipe4> dragRecipes && dragRecipes.Count > 0)
        {
          RadTreeViewItem draggedOverItem = RoutedEventArgsExtensions.FindParentOfType<RadTreeViewItem>(e);
          if (draggedOverItem == null) return;

          CategoryItem draggedOverRow = draggedOverItem?.Item as CategoryItem;
          bool isDroppable = draggedOverRow is { IsPreset: false } and not CookbookHeader;
          if (isDroppable)
          {
            // If we aren't allowed to change categories, disable the drop
            RecipeCategory draggedOverCategory = draggedOverRow.Model;
            if (draggedOverCategory != null)
            {
              // Every dragged recipe must belong to the target category's cookbook, otherwise the
              // whole drop is refused.
              isDroppable = dragRecipes.All(r => draggedOverCategory.IsInCookbook(r));
            }
          }

          e.Effects = isDroppable ? (System.Windows.DragDropEffects.Move | System.Windows.DragDropEffects.Scroll) : System.Windows.DragDropEffects.None;
          draggedOverItem.IsDragOver = isDroppable;
        }
      }

      // Handled in both branches so the tree's built-in drag-over logic does not override these
      // effects.
      e.Handled = true;
    }

    private void OnDragLeave(object sender, Telerik.Windows.DragDrop.DragEventArgs e)
    {
      RadTreeViewItem draggedOverItem = RoutedEventArgsExtensions.FindParentOfType<RadTreeViewItem>(e);
      if (draggedOverItem != null)
      {
        draggedOverItem.IsDragOver = false;
      }
    }

    private void OnDragDropCompleted(object sender, DragDropCompletedEventArgs e)
    {
      TreeViewDragDropOptions options = DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;
      // Only completed moves are processed. Cancelled or refused drops leave the data alone.
      if (options == null || options.DropAction != DropAction.Move) return;

      CategoryItem oldCategoryRow = options.DragSourceItem.Item as CategoryItem;

      // Which one is the 'parent'
      CategoryItem newParentCategoryRow = ((options.DropPosition == DropPosition.Inside ? (options.DropTargetItem?.Item) : (options.DropTargetItem?.ParentItem?.Item))) as CategoryItem;

      RecipeCategory oldCategory = oldCategoryRow.Model;
      RecipeCategory newParentCategory = newParentCategoryRow?.Model;

      // Handle explicit layouts by reordering all the categories based on the collections sent.
      if (viewModel.State.SortKey == NameSortKind.Id)
      {
        // Save everything in the collection to reset the ordering.
        List<RecipeCategory> categoryList = (newParentCategoryRow != null ? (IEnumerable<CategoryItem>)newParentCategoryRow.Subcategories.ToList() : viewModel.Categories.TopLevelCategories).Select(row => row.Model).ToList();
        ReorderCategories(categoryList);
      }
      else
      {
        // Just reorder, because the order we have will not be what we intend to save.
        if (newParentCategoryRow != null)
        {
          IComparer<object> comparer = viewModel.Categories.CreateComparer();
          ObservableCollectionExtensions.SortInPlace(newParentCategoryRow.Subcategories, comparer, 0);
        }
        else
        {
          viewModel.Categories.SortAll();
        }
      }

      // Reparent the RecipeCategory.
      string oldCategoryUid = oldCategory.ParentUid;
      // A drop within the same parent only needed the reorder above.
      if (oldCategoryUid == newParentCategory?.Uid) return;

      oldCategory.ParentUid = newParentCategory?.Uid;

      // Save this new setting. 
      Stores.RecipeCategories.Save(oldCategory, true);

      MessageBus.Instance.Publish(new ItemAssignment(oldCategory, ListKind.Custom, true), typeof(RecipeCategory));

      // Notify the old and new parents if necessary.
      if (oldCategory.ParentUid != oldCategoryUid)
      {
        if (oldCategoryUid != null)
        {
          // Easier if we just fetch the old parent fresh.
          RecipeCategory oldParentCategory = Stores.RecipeCategories.FindByName(oldCategoryUid);
          MessageBus.Instance.Publish(new ItemAssignment(oldParentCategory, ListKind.Custom, true), typeof(RecipeCategory));
        }

        if (newParentCategory != null)
        {
          MessageBus.Instance.Publish(new ItemAssignment(newParentCategory, ListKind.Custom, true), typeof(RecipeCategory));
        }
      }
    }

    /// <summary>
    /// Drop recipes onto a category to file them there.
    /// </summary>
    private async void OnDrop(object sender, Telerik.Windows.DragDrop.DragEventArgs e)
    {
      try
      {
        List<Recipe4> droppedRecipes = DragDropPayloadManager.GetDataFromObject(e.Data, Recipe4.LegacyKey) as List<Recipe4>;
        // Only recipe payloads are handled here. Category moves go through the drag-drop completed
        // handler.
        if (droppedRecipes == null || droppedRecipes.Count <= 0) return;

        RadTreeViewItem droppedOnItem = RoutedEventArgsExtensions.FindParentOfType<RadTreeViewItem>(e);
        CategoryItem droppedOnRow = droppedOnItem?.Item as CategoryItem;
        // The same rules as drag-over, checked again here because the drop itself decides whether
        // anything is saved.
        if (droppedOnRow != null && !droppedOnRow.IsPreset && !(droppedOnRow is CookbookHeader) && droppedRecipes.All(r => droppedOnRow.Model.IsInCookbook(r)))
        {
          // Saving and publishing run on a worker thread so the UI stays responsive. Each saved
          // recipe is added to the category and marked modified.
          await Task.Run(() =>
          {
            List<Recipe4> savedRecipes = Stores.MealGroupService.ForEachRecipe(droppedRecipes, recipe =>
            {
              Stores.MealGroupService.SetRecipeField(recipe, droppedOnRow.Model.Uid);
              Stores.MealGroupService.SaveRecipe(recipe);
            }, true);

            foreach (Recipe4 recipe in savedRecipes)
            {
              MessageBus.Instance.Publish(new ItemAssignment(recipe, ListKind.Custom, true), typeof(Recipe4));
            }
          });
        }

        if (droppedOnItem != null)
        {
          droppedOnItem.IsDragOver = false;
        }
      }
      catch (Exception ex)
      {
        TraceLog.LogError(ResourceStrings.Lookup(96673), ex);
        UIElementExtensions.ShowMessage(this, Strings.ChooseFontText, null);
      }
    }

    #endregion // Editing area

    /***
     *
     * Generic platform behaviors.
     *
     */

    /// <summary>
    /// The parent control knows of what cookbook we are scoped to.
    /// </summary>
    /// <param name="message"></param>
    protected void OnCookbookChanged(CookbookHolder message)
    {
      // A view tied to explicit permissions or a fixed cookbook ignores the global cookbook
      // change.
      if (IsScoped) return;

      viewModel.Repository = CookbookSelection.OfOne(message.Cookbook);
      viewModel.State.Cookbook = message.Cookbook;
      Fetch();
    }

    /// <summary>
    /// Global Cookbook choice from CookbookPane.
    /// </summary>
    /// <param name="cookbook"></param>
    public void ScopeToCookbook(Cookbook cookbook)
    {
      ScopeCookbook = cookbook;

      // The view model may not exist yet.
      if (viewModel == null) return;

      viewModel.Repository = CookbookSelection.OfOne(cookbook);
      viewModel.State.Cookbook = cookbook;
      Fetch();
    }

    /// <summary>
    /// True if categories can be created in the current scope.
    /// </summary>
    public bool CanCreateCategories => viewModel?.Repository?.IsSingle ?? true;

    /// <summary>
    /// True if the view model is populated.
    /// </summary>
    public bool HasCategories => viewModel?.Categories != null;

    public void CreateCategory(bool addRecipePlus)
    {
      if (!CanCreateCategories) return;

      // Create an empty row that the user can edit in the control.
      CategoryItem selected = categoryTree.SelectedItem as CategoryItem;
      // New categories are never created directly under a cookbook header. A null parent means top
      // level.
      if (selected != null && selected is CookbookHeader) selected = null;

      viewModel.AddCategory(selected);

      // The new row is checked while checked presets are cleared, so it becomes the active filter.
      if (addRecipePlus)
      {
        viewModel.NewlyAdded.IsChecked = true;
        UncheckAll();
      }

      // When parent is selected, expand its subcategories
      if (selected != null && categoryTree.SelectedContainer != null)
      {
        categoryTree.SelectedContainer.IsExpanded = true;
      }
    }

    /// <summary>
    /// Allow the caller to grab whatever's been selected -- we'll save off the results.
    /// Since this is a tri-state checkbox, we may have more than one thing selected.
    /// </summary>
    public object GetCheckedRecipes()
    {
      List<CategoryItem> checkedRows = viewModel.Categories.GetCheckedItems();
      // A single checked preset is returned as the preset itself. Otherwise the models of all
      // checked categories are returned as a list, which may be empty.
      if (checkedRows.Count == 1 && checkedRows[0].IsPreset)
      {
        return checkedRows[0].Preset;
      }

      return checkedRows.Where(row => !row.IsPreset).Select(row => row.Model).ToList();
    }

    /// <summary>
    /// Helper to enforce our one-checked-item rule.
    /// </summary>
    /// <param name="checkedRow"></param>
    private void UncheckOthers(CategoryItem checkedRow)
    {
      foreach (CategoryItem categoryRow in viewModel.Categories.GetCheckedItems())
      {
        if (categoryRow == checkedRow) continue;

        categoryRow.IsChecked = false;
      }
    }

    private void UncheckAll()
    {
      // Only preset rows are unchecked. Checked categories stay checked. The list is copied first
      // because unchecking changes the checked set.
      foreach (CategoryItem categoryRow in viewModel.Categories.GetCheckedItems().ToList().Where(row => row.IsPreset).ToList())
      {
        categoryRow.IsChecked = false;
      }
    }

    /// <summary>
    /// Make sure any parents get expanded for the category row.
    /// </summary>
    /// <param name="categoryRow"></param>
    private void ExpandAncestors(CategoryItem categoryRow)
    {
      CategoryItem parent = viewModel.Categories.FindByParent(categoryRow.Model);
      // Stops at a row that names itself as its parent, so a self-parented category cannot loop
      // forever.
      while (parent != null && parent.Model.Uid != parent.Model.ParentUid)
      {
        parent.IsExpanded = true;
        parent = viewModel.Categories.FindByParent(parent.Model);
      }
    }

    /// <summary>
    /// Adjust the sort layout of our categories.
    /// </summary>
    /// <param name="categoryList">The children of any particular Category</param>
    private void ReorderCategories(List<RecipeCategory> categoryList)
    {
      // A barebones way to update our parent objects with their new sort order.
      Task.Run(() =>
      {
        for (int i = 0; i < categoryList.Count; ++i)
        {
          RecipeCategory category = categoryList[i];
          // Rows whose stored order already equals their index are skipped, so only categories
          // whose position actually changed are written back.
          if (category.OrderFlag == i) continue;

          category.OrderFlag = i;
          Stores.RecipeCategories.Save(category, true);
        }
      });
    }

    /// <summary>
    /// Change how the categories are sorted.
    /// </summary>
    /// <param name="pane"></param>
    public void SetSortMode(NameSortKind pane)
    {
      viewModel.State.SortKey = pane;

      // Remember the choice.
      AppSettings2.CategorySortOrder2 = (int)pane;

      // Reload, recreate.
      Fetch();
    }

    /// <summary>
    /// Find the row associated with a preset or a recipe category.
    /// </summary>
    /// <param name="criteria"></param>
    public CategoryItem FindCategoryFor(object criteria)
    {
      return criteria switch
      {
        RecipeFilter2 preset => viewModel.Categories.FirstOrDefault(c => c.IsPreset && c.Preset == preset),
        RecipeCategory category => viewModel.Categories.FindByUid(category),
        _ => null,
      };
    }

    private CategoryItem FindItem(RecipeCategory category)
    {
      return viewModel.Categories.FindByUid(category);
    }
  }
}
