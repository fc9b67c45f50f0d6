using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Recipes;
using ChooseIngredientsViewModel = Recipes.ShoppingListPage;
using GroceryItem = Recipes.RecipeItem;
using GroceryList = Recipes.ItemList;
using Meal = Recipes.MealPlanEntry;
using MenuItem = Recipes.MealPlanEntry2;
using PantryItem = Recipes.PantryItem;
using Recipe = Recipes.Recipe4;
using Paprika.Windows.Base;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Paprika.Windows.Groceries
{
    /// <summary>
    /// Interaction logic for ChooseIngredientsDialog.xaml
    /// </summary>
    public partial class ChooseIngredientsDialog : BaseWindow
    {
        /// <summary>
        /// Gets or sets the recipes.
        /// </summary>
        /// <value>The recipes.</value>
        public List<Recipe> Recipes { set; get; }

        /// <summary>
        /// Gets or sets the pantry.
        /// </summary>
        /// <value>The pantry.</value>
        public List<PantryItem> Pantry { set; get; }

        /// <summary>
        /// Gets or sets the menu items.
        /// </summary>
        /// <value>The menu items.</value>
        public List<MenuItem> MenuItems { set; get; }

        /// <summary>
        /// Gets or sets the meals.
        /// </summary>
        /// <value>The meals.</value>
        public List<Meal> Meals { set; get; }

        /// <summary>
        /// Occurs when on grocery items chosen.
        /// </summary>
        public event EventHandler<List<int>> OnGroceryItemsChosen;

        private ChooseIngredientsViewModel ViewModel;

        public ChooseIngredientsDialog()
        {
            InitializeComponent();
        }

        protected override void WindowLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);

            // The final argument is passed as false; the saved layout is written back in
            // WindowClosing.
            WindowStateStore.Instance.Restore(WindowStateStore.Key.ChooseIngredientsWindowState, this, false);
            this.ViewModel = new ChooseIngredientsViewModel();
            this.ViewModel.Recipes = this.Recipes;
            this.ViewModel.RecipeEntries = this.Meals;
            this.ViewModel.ManualItems = this.Pantry;
            this.ViewModel.ItemEntries = this.MenuItems;
            // Subscribed before Load so the selection step cannot miss the load notification.
            this.ViewModel.ViewModelLoaded += this.OnLoaded;
            this.ViewModel.Load();

            this.DataContext = this.ViewModel;

            this.Reload();
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            WindowStateStore.Instance.Save(WindowStateStore.Key.ChooseIngredientsWindowState, this);
        }

        private void OnLoaded()
        {
            // Only group headers are preselected, and only those not marked as in stock.
            foreach (var item in this.ViewModel.Collection)
            {
                var headerItem = item as IngredientGroup2<GroceryItem>;
                if (headerItem != null && !headerItem.IsMarked)
                {
                    this.GridView.SelectedItems.Add(headerItem);
                }
            }

            this.ListComboBox.ItemsSource = this.ViewModel.Aisles;
            // Yields -1 when the view model's list is not among Aisles, leaving nothing
            // selected.
            this.ListComboBox.SelectedIndex = this.ViewModel.Aisles.FindIndex(
                new Predicate<GroceryList>(e => e.Uid == this.ViewModel.DefaultAisle.Uid)
            );

            this.EmptyView.Title = Paprika.Localization.Strings.Groceries;
            this.EmptyView.SetVisible(this.ViewModel.Collection.Count == 0);
        }
        public void Reload()
        {
            var descriptor = new GroupDescriptor<IngredientGroup2<GroceryItem>, string, string>();
            descriptor.GroupingExpression = item => item.FirstAisleTitle;
            descriptor.GroupSortingExpression = group => group.Key;
            descriptor.SortDirection = System.ComponentModel.ListSortDirection.Ascending;
            this.GridView.GroupDescriptors.Clear();
            this.GridView.GroupDescriptors.Add(descriptor);
        }
        private void AcceptClick(object sender, System.Windows.RoutedEventArgs e)
        {
            var selectedItems = this.GridView.SelectedItems.Cast<IngredientGroup2<GroceryItem>>();
            // Nothing is added when no list is selected, since SelectedIndex is then -1.
            if (this.ListComboBox.SelectedIndex < 0)
            {
                return;
            }

            var list = this.ViewModel.Aisles[this.ListComboBox.SelectedIndex];

            var chosen = new List<GroceryItem>();
            // Positions continue after the list's current end: with next position 7 and three
            // items, they get 7, 8 and 9.
            var position = Stores.RecipeEntries.NextId(list.Uid);
            foreach (var item in selectedItems)
            {
                foreach (var groceryItem in item.Members)
                {
                    groceryItem.ListUid = list.Uid;
                    groceryItem.OrderFlag = position;
                    chosen.Add(groceryItem);
                    position++;
                }
            }

            // Saving runs in the background after the dialog closes; items are already assigned
            // their list and positions, so only persistence and notifications are deferred.
            System.Threading.Tasks.Task.Run(() =>
            {
                foreach (var groceryItem in chosen)
                {
                    Stores.RecipeEntries.Save(groceryItem);
                    global::Recipes.MessageBus.Instance.Publish(new ItemAssignment(groceryItem, ListKind.Added, true), typeof(GroceryItem));
                }

                AppSettings2.LastUsedGroceryList2 = list.Uid;
            });

            // Reports each chosen header's index in ViewModel.ShoppingEntries, or -1 when it is
            // absent there.
            var ints = selectedItems.Select(selected => this.ViewModel.ShoppingEntries.IndexOf(selected)).ToList();
            var @event = this.OnGroceryItemsChosen;
            if (@event != null)
            {
                @event(this, ints);
            }

            this.DialogResult = true;
        }

        private void CancelClick(object sender, System.Windows.RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
