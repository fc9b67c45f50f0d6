/*
 * Shows built-in filter presets and user recipe categories as checkable tree rows, and lets the
 * user rename, add, delete and reorder categories and drop recipes onto them. ControlLoaded
 * registers the drag-and-drop handlers, hands the presets to DataManager and fetches the tree;
 * ViewModelLoaded then turns SelectedCategory into checked rows. The Checked and Unchecked
 * handlers keep a preset exclusive of every other row, and GetCategory reads the checks back in
 * the same two shapes SelectedCategory accepts. DataManager.NewlyAdded is shared between
 * ItemPrepared and Edited so that a newly created row opens in rename mode.
 */
using Recipes;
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
using Telerik.Windows.Controls.TreeView;
using Telerik.Windows.DragDrop;

namespace Paprika.Windows.Categories
{
    public partial class CategoryTreeView : BindableControl<CategoryTreeDataManager>
    {
        public CategoryTreeView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Raised with the row's RecipeFilter2 for a preset or its RecipeCategory model otherwise,
        /// never with the CategoryItem row itself.
        /// </summary>
        public event EventHandler<object> CategorySelected;
        /// <summary>
        /// Preset rows in display order; passed to DataManager.Presets before each load, so
        /// replacing this list only takes effect on the next Fetch.
        /// </summary>
        private List<RecipeFilter2> _filterCategories = new List<RecipeFilter2>() { RecipeFilter2.All, RecipeFilter2.Easy, RecipeFilter2.Medium, RecipeFilter2.Hard, RecipeFilter2.Quick, RecipeFilter2.Favorite };
        
        public List<RecipeFilter2> FilterCategories
        {
            get { return _filterCategories; }
            set { _filterCategories = value; }
        }
        
        /// <summary>
        /// Read once in ViewModelLoaded: either a RecipeFilter2 or an IEnumerable of
        /// RecipeCategory. Checking rows later does not update it; use GetCategory for the current
        /// selection.
        /// </summary>
        public object SelectedCategory { get; set; }
        /// <summary>
        /// Re-entrancy guard: setting IsChecked inside the check handlers raises Checked or
        /// Unchecked again, and those nested calls return early while this is true.
        /// </summary>
        bool _selecting = false;
        /// <summary>
        /// The last container clicked; a second click on the same container starts an inline
        /// rename.
        /// </summary>
        RadTreeViewItem _itemEditing;

        protected override void ControlLoaded(object sender, RoutedEventArgs e)
        {
            base.ControlLoaded(sender, e);

            // The trailing true makes these handlers run even after the tree's own drag-drop logic
            // marks the events handled.
            DragDropManager.AddDragInitializeHandler(TreeView, treeView_DragInitialize, true);
            DragDropManager.AddDragOverHandler(TreeView, treeView_DragOver, true);
            DragDropManager.AddDragDropCompletedHandler(TreeView, treeView_DragDropCompleted, true);
            DragDropManager.AddDragLeaveHandler(TreeView, treeView_DragLeave, true);
            DragDropManager.AddDropHandler(TreeView, treeView_Drop, true);

            // Presets must be set before Fetch so the fetched rows include them.
            DataManager.Presets = FilterCategories;
            Fetch();
            // Any change to the alphabetize setting refetches the tree; paired with the
            // Unsubscribe in ControlUnloaded.
            MessageBus.Instance.Subscribe<KeyHolder>(OnSettingChanged, AppSettings2.Key.AlphabetizeCategories);
        }

        /// <summary>
        /// Checks the selection handed in before the tree loaded, expanding the parents of nested
        /// categories.
        /// </summary>
        protected override void ViewModelLoaded()
        {
            base.ViewModelLoaded();

            if (SelectedCategory is RecipeFilter2 filter)
            {
                // A preset selection checks only the one matching preset row.
                var row = DataManager.Categories.FirstOrDefault(o => o.IsPreset && o.Preset == filter);
                if (row != null)
                    row.IsChecked = true;
            }
            else if (SelectedCategory is IEnumerable<RecipeCategory> categories)
            {
                // Categories with no row in the tree map to null and are skipped; each found row
                // is checked and its ancestors expanded so it is visible.
                foreach (var row in categories.Select(GetViewModel).Where(o => o != null))
                {
                    row.IsChecked = true;
                    ExpandParents(row);
                }
            }
        }

        protected override void ControlUnloaded(object sender, RoutedEventArgs e)
        {
            base.ControlUnloaded(sender, e);
            MessageBus.Instance.Unsubscribe<KeyHolder>(OnSettingChanged, AppSettings2.Key.AlphabetizeCategories);
        }

        private void TreeView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // dynamic because the value is replaced by either a RecipeFilter2 or a RecipeCategory
            // before being raised.
            dynamic item = TreeView.SelectedItem as CategoryItem;
            if (item != null)
            {
                if(item.IsPreset == true)
                {
                    item = item.Preset;
                } else
                {
                    item = item.Model;
                }

                CategorySelected?.Invoke(this, item);
            }
        }

        void treeView_Edited(object sender, RadTreeViewItemEditedEventArgs e)
        {
            // Preset rows have no Model, so only real categories are saved and announced on the
            // bus.
            CategoryItem category = e.NewValue as CategoryItem;
            if(category != null)
            {
                var cat = category.Model;
                if (cat != null)
                {
                    Stores.RecipeCategories.Save(cat, true);
                    MessageBus.Instance.Publish(new ItemAssignment(cat, ListKind.Custom, true), typeof(RecipeCategory));
                }
            }

            // Cleared even when nothing was saved, so a re-prepared container does not enter edit
            // mode again.
            DataManager.NewlyAdded = null;
        }

        void treeView_ItemPrepared(object sender, RadTreeViewItemPreparedEventArgs e)
        {
            RadTreeViewItem item = e.PreparedItem;
            if(item != null)
            {
                CategoryItem category = item.Item as CategoryItem;
                // A newly added category is marked in DataManager.NewlyAdded, so its container
                // starts in edit mode as soon as it is created.
                if(DataManager.NewlyAdded == category)
                {
                    item.BeginEdit();
                }

                // Only real categories can be renamed; presets have no Model.
                item.IsEditable = category.Model != null;
            }
        }

        private void treeView_Checked(object sender, RadRoutedEventArgs e)
        {
            var item = (e.OriginalSource as RadTreeViewItem);
            if(item == null)
            {
                return;
            }

            CategoryItem cat = item.Item as CategoryItem;

            if (cat == null)
                return;

            // A nested event raised by this handler's own IsChecked changes stops here.
            if (_selecting)
                return;
            _selecting = true;

            // Checking a preset unchecks every other row; checking a category unchecks only
            // presets, so categories can be multi-checked. Example: with Easy checked, checking
            // Soups unchecks Easy; then checking Desserts leaves Soups and Desserts both checked.
            if (cat.IsPreset)
            {
                SelectCategory(cat);
            } else
            {
                DeselectAllPresets();
            }

            // Sets the row's view model explicitly so it agrees with the container.
            cat.IsChecked = true;

            _selecting = false;
        }

        private void treeView_Unchecked(object sender, RadRoutedEventArgs e)
        {
            var item = (e.OriginalSource as RadTreeViewItem);
            if (item == null)
            {
                return;
            }

            CategoryItem cat = item.Item as CategoryItem;

            if (cat == null)
                return;

            if (_selecting)
                return;
            _selecting = true;

            cat.IsChecked = false;

            // At least one row stays checked: unchecking the last checked row checks row 0 of
            // Categories instead.
            if(DataManager.Categories.GetCheckedItems().Count == 0)
            {
                var first = DataManager.Categories[0];
                first.IsChecked = true;
            }

            _selecting = false;
        }

        private void treeView_ItemClick(object sender, RadRoutedEventArgs e)
        {
            var item = (e.OriginalSource as Telerik.Windows.Controls.RadTreeViewItem);

            // The first click only records the container; a second consecutive click on a real
            // category opens it for editing.
            if(_itemEditing != null && _itemEditing == item)
            {
                var cat = item.Item as CategoryItem;
                if (cat != null && cat.Model != null)
                {
                    item.IsInEditMode = true;
                }
            }

            _itemEditing = item;
        }

        /// <summary>
        /// A click outside the items ends an inline rename.
        /// </summary>
        private void TreeView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // No RadTreeViewItem data context means the press landed outside every item, so a
            // pending rename is committed.
            if (RoutedEventArgsExtensions.GetDataContextOfType<RadTreeViewItem>(e) == null && TreeView.SelectedContainer?.IsInEditMode == true)
            {
                TreeView.SelectedContainer.CommitEdit();
            }
        }

        void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            var item = ContextMenu.GetClickedElement<RadTreeViewItem>();

            var tmp = item != null ? item.Item : null;

            CategoryItem vm = tmp as CategoryItem;

            if(vm != null)
            {
                // Right-clicking a row also selects it, so the Edit and Delete menu items act on
                // that row.
                TreeView.SelectedItem = vm;
            }

            // Edit and Delete are enabled only for real categories, not for presets or empty
            // space.
            EditContextMenuItem.IsEnabled = vm?.Model != null;
            DeleteContextMenuItem.IsEnabled = vm?.Model != null;
        }

        void NewCategoryContextMenuItem_Click(object sender, RoutedEventArgs e)
        {
            AddNew();
        }

        void EditContextMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // SelectedContainer is the row ContextMenu_Opened selected.
            if(TreeView.SelectedContainer != null)
            {
                TreeView.SelectedContainer.BeginEdit();
            }
        }

        
        void DeleteContextMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var selected = TreeView.SelectedItem as CategoryItem;
            if(selected != null)
            {
                // Presets have no Model and are never deleted; deletion goes through
                // ConfirmDelete.
                if(selected.Model != null)
                {
                    ConfirmDelete(selected.Model);
                }
            }
        }


        void DeleteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The Delete command shares the context-menu path and acts on the selected row.
            DeleteContextMenuItem_Click(sender, e);
        }
        #region Drag and Drop

        void treeView_DragInitialize(object sender, DragInitializeEventArgs e)
        {
            var options = DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;
            var vm = options?.DragSourceItem?.Item as CategoryItem;
            // Preset rows cannot be dragged.
            if(vm?.IsPreset == true)
            {
                e.Cancel = true;
            }
        }


        void treeView_DragOver(object sender, Telerik.Windows.DragDrop.DragEventArgs e)
        {
            // Tree drag options mean a category is being moved inside the tree; otherwise the
            // payload may be recipes stored under Recipe4.LegacyKey.
            var options = DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;
            if (options != null)
            {
                // A category may not be dropped on a built-in filter.
                if ((options.DropTargetItem?.Item as CategoryItem)?.IsPreset == true)
                {
                    options.DropAction = DropAction.None;
                    options.UpdateDragVisual();
                }
                return;
            }

            // Recipes can be dropped on a real category of their own cookbook.
            var item = RoutedEventArgsExtensions.FindParentOfType<RadTreeViewItem>(e);
            var recipes = DragDropPayloadManager.GetDataFromObject(e.Data, Recipe4.LegacyKey) as List<Recipe4>;
            // Other payloads or positions outside an item leave Effects and Handled untouched.
            if (item == null || recipes == null)
                return;
            var category = (item.Item as CategoryItem)?.Model;
            // A target qualifies only if it is a real category and not a CookbookHeader, and every
            // dragged recipe passes IsInCookbook for it; an empty recipe list passes All.
            var droppable = category != null && !(item.Item is CookbookHeader) && recipes.All(category.IsInCookbook);
            e.Effects = droppable ? DragDropEffects.Move | DragDropEffects.Scroll : DragDropEffects.None;
            // Highlights the target; DragLeave and Drop clear it.
            item.IsDragOver = droppable;
            e.Handled = true;
        }

        void treeView_DragLeave(object sender, Telerik.Windows.DragDrop.DragEventArgs e)
        {
            var item = RoutedEventArgsExtensions.FindParentOfType<RadTreeViewItem>(e);
            if (item != null)
                item.IsDragOver = false;
        }

        /// <summary>
        /// Files the recipes dropped on a category in that category.
        /// </summary>
        async void treeView_Drop(object sender, Telerik.Windows.DragDrop.DragEventArgs e)
        {
            var item = RoutedEventArgsExtensions.FindParentOfType<RadTreeViewItem>(e);
            var recipes = DragDropPayloadManager.GetDataFromObject(e.Data, Recipe4.LegacyKey) as List<Recipe4>;
            var category = (item?.Item as CategoryItem)?.Model;
            // The highlight is cleared before the checks so it does not stay on after a rejected
            // drop.
            if (item != null)
                item.IsDragOver = false;
            // The DragOver conditions are checked again here, because Drop runs whatever effect
            // DragOver reported.
            if (recipes == null || category == null || item.Item is CookbookHeader || !recipes.All(category.IsInCookbook))
                return;

            // Saving runs off the UI thread; only the recipes ForEachRecipe returns are announced,
            // each as a Recipe4 assignment.
            await Task.Run(() =>
            {
                var saved = Stores.MealGroupService.ForEachRecipe(recipes, recipe =>
                {
                    Stores.MealGroupService.SetRecipeField(recipe, category.Uid);
                    Stores.MealGroupService.SaveRecipe(recipe);
                }, true);
                foreach (var recipe in saved)
                    MessageBus.Instance.Publish(new ItemAssignment(recipe, ListKind.Custom, true), typeof(Recipe4));
            });
        }

        void treeView_DragDropCompleted(object sender, DragDropCompletedEventArgs e)
        {
            var options = DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;

            if (options == null)
                return;

            DropAction dropAction = options.DropAction;

            // Only moves are handled; the tree's rows already show the new position, and that
            // order is what gets stored.
            if (dropAction == DropAction.Move)
            {
                CategoryItem vm = options.DragSourceItem.Item as CategoryItem;

                var target = options.DropTargetItem?.Item as CategoryItem;

                // DropPosition Inside makes the target row the new parent; Before or After use the
                // target's parent, which is null at top level.
                var parentTarget = (options.DropPosition == Telerik.Windows.Controls.DropPosition.Inside ? options.DropTargetItem?.Item : options.DropTargetItem?.ParentItem?.Item) as CategoryItem;

                var category = vm.Model;
                var parentCategory = parentTarget?.Model;
                // In manual order the siblings' current row order is written to OrderFlag; when
                // alphabetized, the affected siblings, or every row at top level, are sorted again
                // instead.
                if (AppSettings2.AlphabetizeCategories2 == false)
                {
                    List<RecipeCategory> cats = (parentTarget != null ? parentTarget.Subcategories.ToList() : DataManager.Categories.TopLevelCategories)
                        .Where(o => o != null)
                        .Select(o => o.Model)
                        .ToList();

                    ReOrderSiblings(cats);
                }
                
                else
                {
                    if (parentTarget != null)
                    {
                        var comparer = DataManager.Categories.CreateComparer();
                        ObservableCollectionExtensions.SortInPlace(parentTarget.Subcategories, comparer, 0);
                    }
                    else
                        DataManager.Categories.SortAll();
                }



                string oldParent = category.ParentUid;
                string newParent = parentCategory?.Uid;
                // The parent is saved and announced only when it changed; a reorder among the same
                // siblings is stored only through ReOrderSiblings.
                if (oldParent != newParent)
                {
                    category.ParentUid = parentCategory?.Uid;

                    Stores.RecipeCategories.Save(category, true);
                    MessageBus.Instance.Publish(new ItemAssignment(category, ListKind.Custom, true), typeof(RecipeCategory));

                    if (category.ParentUid != oldParent)
                    {
                        // The old and new parents are announced too, so both refresh their child
                        // lists.
                        if (oldParent != null)
                        {
                            RecipeCategory old = Stores.RecipeCategories.FindByName(oldParent);

                            MessageBus.Instance.Publish(new ItemAssignment(old, ListKind.Custom, true), typeof(RecipeCategory));
                        }

                        if (parentCategory != null)
                        {
                            MessageBus.Instance.Publish(new ItemAssignment(parentCategory, ListKind.Custom, true), typeof(RecipeCategory));
                        }
                    }
                }
            }
            
        }

        #endregion

        void OnSettingChanged(KeyHolder s)
        {
            // Any change to the alphabetize setting reloads the whole tree.
            Fetch();
        }

        public void AddNew()
        {
            CategoryItem item = TreeView.SelectedItem as CategoryItem;

            // The selected row, possibly null, is passed to AddCategory; its container is then
            // expanded so a child added under it is visible.
            DataManager.AddCategory(item);

            if (item != null)
            {
                if (TreeView.SelectedContainer != null)
                {
                    TreeView.SelectedContainer.IsExpanded = true;
                }
            }
        }

        /// <summary>
        /// Reloads the tree with the current filter entries.
        /// </summary>
        public void RefreshFilters()
        {
            Fetch();
        }

        /// <summary>
        /// A single checked preset returns its RecipeFilter2. Otherwise the result is the list of
        /// checked category models with presets dropped, which can be empty.
        /// </summary>
        public object GetCategory()
        {
            var vms = DataManager.Categories.GetCheckedItems();

            if(vms.Count == 1 && vms[0].IsPreset)
            {
                return vms[0].Preset;
            }

            return vms.Where(o => o.IsPreset == false).Select(o => o.Model).ToList(); 
        }

        void SelectCategory(CategoryItem category)
        {
            // Every checked row except the given one is unchecked, which keeps a preset exclusive.
            foreach (var item in DataManager.Categories.GetCheckedItems())
            {
                if (item == category)
                    continue;
                item.IsChecked = false;
            }
        }

        void DeselectAllPresets()
        {
            // Iterates a snapshot of the checked presets, so unchecking rows inside the loop does
            // not change what is being iterated.
            foreach(var item in DataManager.Categories.GetCheckedItems().ToList().Where(o => o.IsPreset).ToList())
            {
                item.IsChecked = false;
            }
        }

        void ExpandParents(CategoryItem category)
        {
            CategoryItem parent = DataManager.Categories.FindByParent(category.Model);

            // Walks up through FindByParent, expanding each ancestor; it stops at a null parent or
            // at a row whose Uid equals its own ParentUid, which would otherwise loop forever.
            while (parent != null && parent.Model.Uid != parent.Model.ParentUid)
            {
                parent.IsExpanded = true;
                parent = DataManager.Categories.FindByParent(parent.Model);
            }
        }

        void ReOrderSiblings(List<RecipeCategory> cats)
        {
            // Runs in the background without being awaited. Each category whose OrderFlag differs
            // from its index is saved. Example: [A(0), C(2), B(1)] sets C to 1 and B to 2, and A
            // is not saved.
            Task.Run(() =>
            {
                for (var i = 0; i < cats.Count; ++i)
                {
                    var cat = cats[i];
                    var tmp = cat.OrderFlag;
                    if (tmp != i)
                    {
                        cat.OrderFlag = i;
                        Stores.RecipeCategories.Save(cat, true);
                    }
                }
            });
        }

        CategoryItem GetViewModel(RecipeCategory category)
        {
            // Returns null when the category has no row; ViewModelLoaded filters those out.
            return DataManager.Categories.FindByUid(category);
        }
    }
}
