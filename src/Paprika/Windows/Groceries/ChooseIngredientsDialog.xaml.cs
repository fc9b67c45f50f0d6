using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Paprika.Shared;
using Paprika.Shared.Models;
using Paprika.Shared.Validation;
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
            this.ViewModel.Meals = this.Meals;
            this.ViewModel.Pantry = this.Pantry;
            this.ViewModel.MenuItems = this.MenuItems;
            // Subscribed before GetAll so the selection step cannot miss the load notification.
            this.ViewModel.OnLoaded += this.OnLoaded;
            this.ViewModel.GetAll();

            this.DataContext = this.ViewModel;

            this.Reload();
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            WindowStateStore.Instance.Save(WindowStateStore.Key.ChooseIngredientsWindowState, this);
        }

        private void OnLoaded()
        {
            // Only group headers are preselected, and only those not marked excluded.
            foreach (var item in this.ViewModel.Collection)
            {
                var headerItem = item as GroupedItem<GroceryItem>;
                if (headerItem != null && !headerItem.IsExcluded)
                {
                    this.GridView.SelectedItems.Add(headerItem);
                }
            }

            this.ListComboBox.ItemsSource = this.ViewModel.GroceryLists;
            // Yields -1 when the view model's list is not among GroceryLists, leaving nothing
            // selected.
            this.ListComboBox.SelectedIndex = this.ViewModel.GroceryLists.FindIndex(
                new Predicate<GroceryList>(e => e.Uid == this.ViewModel.List.Uid)
            );

            this.EmptyView.Title = EmptyTitles.Groceries;
            this.EmptyView.SetVisible(this.ViewModel.Collection.Count == 0);
        }
        public void Reload()
        {
            GroupDescriptor descriptor = new GroupDescriptor();
            descriptor.Member = nameof(Grouping.Name);
            descriptor.SortDirection = System.ComponentModel.ListSortDirection.Ascending;
            this.GridView.GroupDescriptors.Clear();
            this.GridView.GroupDescriptors.Add(descriptor);
        }
        private void AcceptClick(object sender, System.Windows.RoutedEventArgs e)
        {
            var selectedItems = this.GridView.SelectedItems.Cast<GroupedItem<GroceryItem>>();
            // Throws when no list is selected, because SelectedIndex is then -1.
            var list = this.ViewModel.GroceryLists[this.ListComboBox.SelectedIndex];

            var chosen = new List<GroceryItem>();
            // Positions continue after the list's current end: with next position 7 and three
            // items, they get 7, 8 and 9.
            var position = Database.GroceryItems.GetNextPosition(list.Uid);
            foreach (var item in selectedItems)
            {
                foreach (var groceryItem in item.Items)
                {
                    groceryItem.GroceryListUid = list.Uid;
                    groceryItem.Position = position;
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
                    Database.GroceryItems.Save(groceryItem);
                    global::Recipes.MessageBus.Instance.Publish(new EpochActiveModel(groceryItem, ModelAction.Add, true), typeof(GroceryItem));
                }

                AppSettings.LastChosenGroceryList = list.Uid;
            });

            // Reports each chosen header's index in ViewModel.GroceryItems, or -1 when it is
            // absent there.
            var ints = selectedItems.Select(selected => this.ViewModel.GroceryItems.IndexOf(selected)).ToList();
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
