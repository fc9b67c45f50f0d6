using Paprika.Repository.EntityInterfaces;
using Paprika.Shared.Database.Queries;
using Paprika.Shared.Models;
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

        public event EventHandler<object> CategorySelected;
        private List<CategoryFilter> _filterCategories = new List<CategoryFilter>() { CategoryFilter.AllRecipes, CategoryFilter.MostRecent, CategoryFilter.TopRated, CategoryFilter.Favorites, CategoryFilter.Uncategorized, CategoryFilter.Trash };
        
        public List<CategoryFilter> FilterCategories
        {
            get { return _filterCategories; }
            set { _filterCategories = value; }
        }
        
        public object SelectedCategory { get; set; }
        bool _selecting = false;
        RadTreeViewItem _itemEditing;

        protected override void ControlLoaded(object sender, RoutedEventArgs e)
        {
            base.ControlLoaded(sender, e);

            // The true argument makes these handlers run even for events already marked handled,
            // since the tree view handles its own drag events.
            DragDropManager.AddDragInitializeHandler(TreeView, treeView_DragInitialize, true);
            DragDropManager.AddDragOverHandler(TreeView, treeView_DragOver, true);
            // Runs only for a Move drop. Rebuilds the sibling order, or re-sorts when
            // alphabetizing, then saves a parent change and sends an update for the moved
            // category, its old parent and its new parent.
            DragDropManager.AddDragDropCompletedHandler(TreeView, treeView_DragDropCompleted, true);
            DragDropManager.AddDragLeaveHandler(TreeView, treeView_DragLeave, true);
            DragDropManager.AddDropHandler(TreeView, treeView_Drop, true);

            // The filter list has to be set before Fetch so the built-in entries are included when
            // the tree is built.
            DataManager.FilterCategories = FilterCategories;
            Fetch();
            // Reloads the tree when the alphabetize setting changes. The listener is removed on
            // unload so it does not pile up across reloads.
            Messenger.Default.AddListener<SettingChangedMessage>(OnSettingChanged, Settings.Key.AlphabetizeCategories);
        }

        protected override void ControlUnloaded(object sender, RoutedEventArgs e)
        {
            base.ControlUnloaded(sender, e);
            Messenger.Default.RemoveListener<SettingChangedMessage>(OnSettingChanged, Settings.Key.AlphabetizeCategories);
        }

        private void TreeView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // dynamic lets item hold either the filter or the Category, so CategorySelected
            // receives whichever one applies.
            dynamic item = TreeView.SelectedItem as CategoryViewModel;
            if (item != null)
            {
                if(item.IsBuiltInFilter == true)
                {
                    item = item.BuiltInFilter;
                } else
                {
                    item = item.Category;
                }

                CategorySelected?.Invoke(this, item);
            }
        }

        void treeView_Edited(object sender, RadTreeViewItemEditedEventArgs e)
        {
            CategoryViewModel category = e.NewValue as CategoryViewModel;
            if(category != null)
            {
                var cat = category.Category;
                if (cat != null)
                {
                    Repository.Categories.Save(cat, true);
                    global::Recipes.MessageBus.Instance.Publish(new DataOperationMessage(cat, DataOperationMessage.Operation.Update, true), typeof(Paprika.Shared.Models.Category));
                }
            }

            // The pending edit is cleared even when the edit did not produce a category view
            // model.
            DataManager._itemEditing = null;
        }

        void treeView_ItemPrepared(object sender, RadTreeViewItemPreparedEventArgs e)
        {
            RadTreeViewItem item = e.PreparedItem;
            if(item != null)
            {
                CategoryViewModel category = item.Item as CategoryViewModel;
                // A newly added category is marked in DataManager._itemEditing, so its container
                // starts in edit mode as soon as it is created.
                if(DataManager._itemEditing == category)
                {
                    item.BeginEdit();
                }

                // Built-in filters have no Category and cannot be renamed.
                item.IsEditable = category.Category != null;
            }
        }

        private void treeView_Checked(object sender, RadRoutedEventArgs e)
        {
            var item = (e.OriginalSource as RadTreeViewItem);
            if(item == null)
            {
                return;
            }

            CategoryViewModel cat = item.Item as CategoryViewModel;

            if (cat == null)
                return;

            // Setting IsChecked below raises Checked and Unchecked again through the TwoWay
            // binding. _selecting stops those nested events from running this logic a second time.
            if (_selecting)
                return;
            _selecting = true;

            // A built-in filter is exclusive, so every other checked entry is cleared. Checking a
            // real category clears only the built-in filters, so several categories can stay
            // checked together.
            if (cat.IsBuiltInFilter)
            {
                SelectCategory(cat);
            } else
            {
                DeselectAllBuiltInFilters();
            }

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

            CategoryViewModel cat = item.Item as CategoryViewModel;

            if (cat == null)
                return;

            if (_selecting)
                return;
            _selecting = true;

            cat.IsChecked = false;

            // At least one entry must stay checked. When the last one is unchecked, the first root
            // is checked again. That entry is the first filter while the filter list is not empty.
            if(DataManager.Categories.CheckedItems().Count == 0)
            {
                var first = DataManager.Categories[0];
                first.IsChecked = true;
            }

            _selecting = false;
        }

        private void treeView_ItemClick(object sender, RadRoutedEventArgs e)
        {
            var item = (e.OriginalSource as Telerik.Windows.Controls.RadTreeViewItem);

            // A second click on the item that is already selected starts inline rename, but only
            // for real categories.
            if(_itemEditing != null && _itemEditing == item)
            {
                var cat = item.Item as CategoryViewModel;
                if (cat != null && cat.Category != null)
                {
                    item.IsInEditMode = true;
                }
            }

            _itemEditing = item;
        }

        void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            var item = ContextMenu.GetClickedElement<RadTreeViewItem>();

            var tmp = item != null ? item.Item : null;

            CategoryViewModel vm = tmp as CategoryViewModel;

            if(vm != null)
            {
                // Selects the right-clicked item first, so that Edit and Delete act on it and not
                // on the previous selection.
                TreeView.SelectedItem = vm;
            }

            // Edit and Delete stay disabled on built-in filters and on empty space.
            EditContextMenuItem.IsEnabled = vm?.Category != null;
            DeleteContextMenuItem.IsEnabled = vm?.Category != null;
        }

        void NewCategoryContextMenuItem_Click(object sender, RoutedEventArgs e)
        {
            AddNew();
        }

        void EditContextMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if(TreeView.SelectedContainer != null)
            {
                TreeView.SelectedContainer.BeginEdit();
            }
        }

        
        void DeleteContextMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var selected = TreeView.SelectedItem as CategoryViewModel;
            if(selected != null)
            {
                if(selected.Category != null)
                {
                    ConfirmDelete(selected.Category);
                }
            }
        }


        /// <summary>
        /// The Delete key uses the same path as the context menu.
        /// </summary>
        void DeleteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            DeleteContextMenuItem_Click(sender, e);
        }
        #region Drag and Drop

        void treeView_DragInitialize(object sender, DragInitializeEventArgs e)
        {
            var options = DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;
            var vm = options?.DragSourceItem?.Item as CategoryViewModel;
            // Built-in filters cannot be dragged.
            if(vm?.IsBuiltInFilter == true)
            {
                e.Cancel = true;
            }
        }


        void treeView_DragDropCompleted(object sender, DragDropCompletedEventArgs e)
        {
            var options = DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;

            if (options == null)
                return;

            DropAction dropAction = options.DropAction;

            if (dropAction == DropAction.Move)
            {
                CategoryViewModel vm = options.DragSourceItem.Item as CategoryViewModel;

                var target = options.DropTargetItem?.Item as CategoryViewModel;

                // A drop Inside makes the target item the new parent. Before or After makes the
                // target's own parent the new parent, and a null parent means the category becomes
                // a root.
                var parentTarget = (options.DropPosition == Telerik.Windows.Controls.DropPosition.Inside ? options.DropTargetItem?.Item : options.DropTargetItem?.ParentItem?.Item) as CategoryViewModel;

                var category = vm.Category;
                var parentCategory = parentTarget?.Category;
                if (Settings.AlphabetizeCategories == false)
                {
                    // Sibling order is taken from the tree after the drop, so each category's
                    // index becomes its OrderFlag. Null entries are skipped so they do not take up
                    // an index.
                    List<Category> cats = (parentTarget != null ? parentTarget.Subcategories.ToList() : DataManager.Categories.Roots)
                        .Where(o => o != null)
                        .Select(o => o.Category)
                        .ToList();

                    ReOrderSiblings(cats);
                }
                
                else
                {
                    // With alphabetical sorting on, only the receiving sibling list is re-sorted,
                    // and OrderFlag is left untouched.
                    if (parentTarget != null)
                    {
                        var comparer = DataManager.Categories.GetComparer();
                        CollectionHelper.Sort(parentTarget.Subcategories, comparer, 0);
                    }
                    else
                        DataManager.Categories.Sort();
                }



                // Nothing is saved or sent when only the position among siblings changed. The
                // order is handled by ReOrderSiblings or by sorting above.
                string oldParent = category.ParentCategoryUid;
                string newParent = parentCategory?.Uid;
                if (oldParent != newParent)
                {
                    category.ParentCategoryUid = parentCategory?.Uid;

                    Repository.Categories.Save(category, true);
                    global::Recipes.MessageBus.Instance.Publish(new DataOperationMessage(category, DataOperationMessage.Operation.Update, true), typeof(Paprika.Shared.Models.Category));

                    if (category.ParentCategoryUid != oldParent)
                    {
                        if (oldParent != null)
                        {
                            // The old parent is loaded from the repository, because only its Uid
                            // is stored on the moved category.
                            Category old = Repository.Categories.GetByUid(oldParent);

                            global::Recipes.MessageBus.Instance.Publish(new DataOperationMessage(old, DataOperationMessage.Operation.Update, true), typeof(Paprika.Shared.Models.Category));
                        }

                        if (parentCategory != null)
                        {
                            global::Recipes.MessageBus.Instance.Publish(new DataOperationMessage(parentCategory, DataOperationMessage.Operation.Update, true), typeof(Paprika.Shared.Models.Category));
                        }
                    }
                }
            }
            
        }

        #endregion

        void OnSettingChanged(SettingChangedMessage s)
        {
            Fetch();
        }

        public void AddNew()
        {
            CategoryViewModel item = TreeView.SelectedItem as CategoryViewModel;

            // The new category goes under the selected item. Its parent is then expanded so the
            // new entry is visible.
            DataManager.NewCategory(item);

            if (item != null)
            {
                if (TreeView.SelectedContainer != null)
                {
                    TreeView.SelectedContainer.IsExpanded = true;
                }
            }
        }

        public object GetCategory()
        {
            var vms = DataManager.Categories.CheckedItems();

            // Returns the filter itself only when it is the single checked entry. Otherwise it
            // returns a list of the checked real categories, which may be empty.
            if(vms.Count == 1 && vms[0].IsBuiltInFilter)
            {
                return vms[0].BuiltInFilter;
            }

            return vms.Where(o => o.IsBuiltInFilter == false).Select(o => o.Category).ToList(); 
        }

        void SelectCategory(CategoryViewModel category)
        {
            foreach (var item in DataManager.Categories.CheckedItems())
            {
                if (item == category)
                    continue;
                item.IsChecked = false;
            }
        }

        void DeselectAllBuiltInFilters()
        {
            // A copy is made before the loop, because unchecking changes the result of
            // CheckedItems.
            foreach(var item in DataManager.Categories.CheckedItems().ToList().Where(o => o.IsBuiltInFilter).ToList())
            {
                item.IsChecked = false;
            }
        }

        void ExpandParents(CategoryViewModel category)
        {
            CategoryViewModel parent = DataManager.Categories.GetParent(category.Category);

            // The loop stops when a category names itself as its parent, which keeps such data
            // from looping forever.
            while (parent != null && parent.Category.Uid != parent.Category.ParentCategoryUid)
            {
                parent.IsExpanded = true;
                parent = DataManager.Categories.GetParent(parent.Category);
            }
        }

        void ReOrderSiblings(List<Category> cats)
        {
            // Saves run on a worker thread so the drop handler does not block. Only categories
            // whose OrderFlag differs from their new index are saved. For example, moving the
            // third of three siblings to the front rewrites all three flags as 0, 1 and 2.
            Task.Run(() =>
            {
                for (var i = 0; i < cats.Count; ++i)
                {
                    var cat = cats[i];
                    var tmp = cat.OrderFlag;
                    if (tmp != i)
                    {
                        cat.OrderFlag = i;
                        Repository.Categories.Save(cat, true);
                    }
                }
            });
        }

        CategoryViewModel GetViewModel(Category category)
        {
            return DataManager.Categories.GetViewModel(category);
        }
    }
}
