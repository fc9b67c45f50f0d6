/*
 * A dialog for picking ingredient groups from a grid and adding their items to a chosen list. On
 * window load it builds a ShoppingListPage view model from four caller-set lists and loads it.
 * Once loaded, it preselects the unmarked groups and fills the list selector with the view model's
 * aisles, choosing the default one. Confirming gives the chosen items to the target list with
 * consecutive order values and saves them on a background task. It then raises SelectionConfirmed
 * with the positions of the chosen groups in ShoppingEntries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

using Telerik.Windows.Controls;
using Telerik.Windows.Data;


namespace Recipes
{

    public partial class IngredientPickerWindow : DialogWindow
    {
        public event EventHandler<List<int>> SelectionConfirmed;
        public List<Recipe4> Ingredients { get; set; }
        public List<PantryItem> Recipes { get; set; }
        public List<MealPlanEntry2> Tags { get; set; }
        public List<MealPlanEntry> Meals { get; set; }



        public bool ShowRecipeNames { get; set; } = true;

        private ShoppingListPage viewModel;


        public IngredientPickerWindow()
        {
            InitializeComponent();

            AutomationExtensions.SetAutomationId(CancelButton, ResourceStrings.Lookup(86910));
            AutomationExtensions.SetAutomationId(header, ResourceStrings.Lookup(94040));
            AutomationExtensions.SetAutomationId(ingredientGrid, ResourceStrings.Lookup(93672));
            AutomationExtensions.SetAutomationId(GroupSelector, ResourceStrings.Lookup(93262));

            Configure(Strings.ChooseCookbookText, 600, 800);
        }

        protected override void WindowLoaded(object a, RoutedEventArgs b)
        {
            base.WindowLoaded(a, b);

            LayoutStateManager.Instance.RestoreWindowState(LayoutStateManager.Key.ChooseIngredientsWindowState, this, false);

            // The input lists must be set before the window loads, because they are copied into
            // the view model only here.
            viewModel = new();

            viewModel.Recipes = Ingredients;
            viewModel.RecipeEntries = Meals;
            viewModel.ManualItems = Recipes;
            viewModel.ItemEntries = Tags;
            viewModel.ShowRecipeNames = ShowRecipeNames;

            viewModel.ViewModelLoaded += OnViewModelLoaded;

            viewModel.Load();

            DataContext = viewModel;

            ConfigureGrouping();
        }

        private void OnViewModelLoaded()
        {
            foreach (object created in viewModel.Collection)
            {
                if (created is IngredientGroup2<RecipeItem> rc)
                {
                    // Marked groups stay unselected; every other group starts out selected in the
                    // grid.
                    if (rc.IsMarked) continue;

                    ingredientGrid.SelectedItems.Add(viewModel.GridCollection.FindRow(rc));
                }
            }

            GroupSelector.ItemsSource = viewModel.Aisles;
            // FindIndex gives -1 when no aisle matches the default, which leaves the selector
            // empty and makes OnAddClicked return early.
            GroupSelector.SelectedIndex = viewModel.Aisles.FindIndex(IsCurrentSelection);

            header.Title = Strings.CategorySearchText;

            UIElementExtensions.SetVisible(header, viewModel.Collection.Count == 0);
        }

        public void ConfigureGrouping()
        {
            // Rows are grouped by their entry's first aisle title, and the groups are sorted
            // ascending by that title, read from each group's first row.
            GroupDescriptor<IngredientRow, string, string> gd = new()
            {
                GroupingExpression = (parameter) => parameter.Entry.FirstAisleTitle,
                GroupSortingExpression = (parameter) => parameter.ElementAt(0).Entry.FirstAisleTitle,
                SortDirection = ListSortDirection.Ascending
            };

            ingredientGrid.GroupDescriptors.Clear();
            ingredientGrid.GroupDescriptors.Add(gd);
        }

        private void OnAddClicked(object a, RoutedEventArgs b)
        {
            // selectedItems is a lazy query over the grid selection. It is enumerated again by the
            // loop and by selectedSet, both before Close.
            IEnumerable<IngredientGroup2<RecipeItem>> selectedItems = ingredientGrid.SelectedItems.Cast<IngredientRow>().Select(x => x.Entry);

            List<RecipeItem> outputList = new();

            // Nothing is added when no list is selected, since SelectedIndex is -1.
            if (GroupSelector.SelectedIndex < 0) return;

            ItemList targetList = viewModel.Aisles[GroupSelector.SelectedIndex];

            // k rises by one per item, for example 10, 11, 12, so items keep their selection order
            // in the target list.
            long k = Stores.RecipeEntries.NextId(targetList.Uid);

            foreach (IngredientGroup2<RecipeItem> selectedItem in selectedItems)
            {
                foreach (RecipeItem foo in selectedItem.Members)
                {
                    foo.ListUid = targetList.Uid;
                    foo.OrderFlag = k;

                    outputList.Add(foo);

                    k++;
                }
            }

            // Saving and publishing run on a background task that is not awaited, so the dialog
            // closes without waiting for them.
            _ = Task.Run(() =>
            {
                foreach (RecipeItem newRow in outputList)
                {
                    Stores.RecipeEntries.Save(newRow);

                    MessageBus.Instance.Publish(new ItemAssignment(newRow, ListKind.Shopping, true), typeof(RecipeItem));
                }

                AppSettings2.LastUsedGroceryList2 = targetList.Uid;
            });


            HashSet<IngredientGroup2<RecipeItem>> selectedSet = new(selectedItems);

            
            // Each index is the position in ShoppingEntries of a selected group; for example,
            // choosing the first and third entries yields [0, 2].
            var indices = viewModel.ShoppingEntries
                .Select((m, i) => (Meal: m, Index: i))
                .Where(x => selectedSet.Contains(x.Meal))
                .Select(x => x.Index)
                .ToList();

            SelectionConfirmed?.Invoke(this, indices);

            DialogResult = true;
            Close();
        }
        private void OnCancelClicked(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void WindowClosed(object sender, WindowClosedEventArgs e)
        {
            LayoutStateManager.Instance.SaveWindowState(LayoutStateManager.Key.ChooseIngredientsWindowState, this);
        }

        private bool IsCurrentSelection(ItemList dr)
        {
            return dr.Uid == viewModel.DefaultAisle.Uid;
        }
    }

}
