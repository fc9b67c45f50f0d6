/*
 * Code-behind for a Telerik recipe grid that keeps the stored recipes in step with what the user
 * does in it. A committed row edit or a star-rating change fetches the stored recipe by Uid,
 * updates it, saves it and publishes an ItemAssignment on the MessageBus. Clicking the time,
 * servings or difficulty column header replaces the grid's own sorting with one numeric sort
 * descriptor, so those text values sort by number. While the view model shows the trash category,
 * editing, rating and mouse input are blocked. Column layout is restored when the control loads
 * and column widths are saved when the window closes.
 */
using Paprika.Windows.Base;
using Recipes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;
using Strings = Paprika.Localization.Strings;
using Recipe = Recipes.Recipe4;

namespace Paprika.Windows.Recipes
{
    /// <summary>
    /// Interaction logic for RecipesGridView.xaml
    /// </summary>
    public partial class RecipesGridView : BaseControl, INotifyPropertyChanged
    {
        private static Regex rangeRegex = new Regex("", RegexOptions.IgnoreCase);

        /// <summary>
        /// Items for the Difficulty combo-box column, set in ControlLoaded.
        /// </summary>
        private List<string> cookingLevelNames = new List<string> { "", Strings.Easy, Strings.Medium, Strings.Hard };

        /// <summary>
        /// The five sort descriptors are created once and reused by radGridView_Sorting, which sets
        /// their SortDirection before each use. PrepTime is parsed to a double by
        /// ParseDoubleOrDefault.
        /// </summary>
        private SortDescriptor<Recipe, double> prepTimeSortDescriptor = new SortDescriptor<Recipe, double>
        {
            SortingExpression = r => r.PrepTime.ParseDoubleOrDefault()
        };

        private SortDescriptor<Recipe, double> cookTimeSortDescriptor = new SortDescriptor<Recipe, double>
        {
            SortingExpression = r => r.CookTime.ParseDoubleOrDefault()
        };

        private SortDescriptor<Recipe, double> totalTimeSortDescriptor = new SortDescriptor<Recipe, double>
        {
            SortingExpression = r => r.TotalTime.ParseDoubleOrDefault()
        };

        /// <summary>
        /// Servings and difficulty text go through the static helpers numService and
        /// difficultyCook.
        /// </summary>
        private SortDescriptor<Recipe, double> servingsSortDescriptor = new SortDescriptor<Recipe, double>
        {
            SortingExpression = r => numService(r)
        };

        private SortDescriptor<Recipe, uint> difficultySortDescriptor = new SortDescriptor<Recipe, uint>
        {
            SortingExpression = r => difficultyCook(r)
        };

        public event PropertyChangedEventHandler PropertyChanged;

        public RecipesGridView()
        {
            InitializeComponent();
        }

        private void radGridView_RowEditEnded(object sender, GridViewRowEditEndedEventArgs e)
        {
            // Edits that end while the collection is updating its sections are not written back.
            if (this.DataContext is RecipeListViewModel viewModel && viewModel.Collection.IsUpdatingSections)
            {
                return;
            }

            // Only a committed edit of an existing row is saved. The grid's item is copied field
            // by field onto the stored instance fetched by Uid, and that instance is saved and
            // published. Rating is not among the copied fields; rating_ValueChanged saves it.
            if (e.EditOperationType == GridViewEditOperationType.Edit && e.EditAction == GridViewEditAction.Commit && e.EditedItem is Recipe recipe)
            {
                Recipe modelRecipe = Stores.MealGroupService.GetRecipeByUid(recipe.Uid);

                modelRecipe.Name = recipe.Name;
                modelRecipe.PrepTime = recipe.PrepTime;
                modelRecipe.CookTime = recipe.CookTime;
                modelRecipe.TotalTime = recipe.TotalTime;
                modelRecipe.Servings = recipe.Servings;
                modelRecipe.Difficulty = recipe.Difficulty;
                modelRecipe.Source = recipe.Source;

                Stores.MealGroupService.Save(modelRecipe, true);
                MessageBus.Instance.Publish(new ItemAssignment(modelRecipe, ListKind.Custom, true), typeof(Recipe));
            }
        }

        void radGridView_RowActivated(object sender, RowEventArgs e)
        {
            // Recipes in the trash cannot be opened for editing; the user is told to restore them
            // first.
            if (this.DataContext is RecipeListViewModel viewModel && viewModel.IsTrashCategory)
            {
                this.ShowMessage(Strings.RestoreRecipeFromTrashToEdit, null);
                return;
            }

            if (e.Row.DataContext is Recipe recipe)
            {
                // Selection and the current cell are cleared before the recipe is handed to the
                // nearest RecipeEditHost ancestor. If there is no such ancestor, nothing happens.
                // The async call is not awaited.
                GridView.SelectedItems.Clear();
                if (GridView.CurrentCell != null)
                {
                    GridView.CurrentCell.IsCurrent = false;
                }

                this.ParentOfType<RecipeEditHost>()?.ApplyRecipeAsync(recipe);
            }
        }

        private void rating_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (this.DataContext is RecipeListViewModel viewModel && viewModel.IsTrashCategory)
            {
                return;
            }

            Recipe rating = (sender as RadRating)?.DataContext as Recipe;
            // Only a real change between two non-null values is saved, so a change from or to null
            // is ignored. The new value is cast to long, which truncates it, so 3.7 would be
            // stored as 3.
            if (rating != null && e.OldValue != null && e.NewValue != null && e.OldValue != e.NewValue)
            {
                Recipe modeledRecipe = Stores.MealGroupService.GetRecipeByUid(rating.Uid);
                modeledRecipe.Rating = (long)e.NewValue;
                Stores.MealGroupService.Save(modeledRecipe, true);

                MessageBus.Instance.Publish(new ItemAssignment(modeledRecipe, ListKind.Custom, true), typeof(Recipe));
            }
        }

        void radGridView_Sorting(object sender, GridViewSortingEventArgs e)
        {
            // Any sort is cancelled unless the items come from a RecipeListModel.
            if (!(e.DataControl.ItemsSource is RecipeListModel))
            {
                e.Cancel = true;
                return;
            }

            // Other columns keep the grid's default sorting.
            if (!(new List<string> { nameof(Recipe.PrepTime), nameof(Recipe.CookTime), nameof(Recipe.TotalTime), nameof(Recipe.Servings), "Difficulty" }).Contains(e.Column.UniqueName))
                return;

            // The default sort is cancelled and the header state is cycled by hand: None, then
            // Ascending, then Descending, then back to None.
            e.Cancel = true;
            switch (e.OldSortingState)
            {
                case SortingState.None:
                    e.NewSortingState = SortingState.Ascending;
                    break;
                case SortingState.Ascending:
                    e.NewSortingState = SortingState.Descending;
                    break;
                default:
                    e.NewSortingState = SortingState.None;
                    break;
            }

            // DeferRefresh batches the clear and the add into one refresh. Clearing first means
            // only one column is ever sorted, and a None state leaves the grid unsorted.
            using (GridView.DeferRefresh())
            {
                this.GridView.SortDescriptors.Clear();
                if (e.NewSortingState != SortingState.None)
                {
                    var sortDirection = e.NewSortingState == SortingState.Ascending ? ListSortDirection.Ascending : ListSortDirection.Descending;
                    if (e.Column.UniqueName == nameof(Recipe.PrepTime))
                    {
                        this.prepTimeSortDescriptor.SortDirection = sortDirection;
                        this.GridView.SortDescriptors.Add(this.prepTimeSortDescriptor);
                    }
                    else if (e.Column.UniqueName == nameof(Recipe.CookTime))
                    {
                        this.cookTimeSortDescriptor.SortDirection = sortDirection;
                        this.GridView.SortDescriptors.Add(this.cookTimeSortDescriptor);
                    }
                    else if (e.Column.UniqueName == nameof(Recipe.TotalTime))
                    {
                        this.totalTimeSortDescriptor.SortDirection = sortDirection;
                        this.GridView.SortDescriptors.Add(this.totalTimeSortDescriptor);
                    }
                    else if (e.Column.UniqueName == nameof(Recipe.Servings))
                    {
                        this.servingsSortDescriptor.SortDirection = sortDirection;
                        this.GridView.SortDescriptors.Add(this.servingsSortDescriptor);
                    }
                    else if (e.Column.UniqueName == "Difficulty")
                    {
                        this.difficultySortDescriptor.SortDirection = sortDirection;
                        this.GridView.SortDescriptors.Add(this.difficultySortDescriptor);
                    }
                }
            }
        }

        public void ClearSorting()
        {
            this.GridView.SortDescriptors.Clear();
        }

        protected override void ControlLoaded(object sender, RoutedEventArgs e)
        {
            base.ControlLoaded(sender, e);

            // The combo column shows cookingLevelNames as its choices.
            if (GridView.Columns["Difficulty"] is GridViewComboBoxColumn difficultyColumn)
            {
                difficultyColumn.ItemsSource = this.cookingLevelNames;
            }

            // The saved column layout is restored before the keyboard command provider is set, and
            // copy and paste are switched to cell mode.
            LayoutStateManager.Instance.RestoreGridColumns(LayoutStateManager.Key.RecipesGridViewState, this.GridView);
            GridView.KeyboardCommandProvider = new CustomKeyboardCommandProvider(GridView);
            GridView.ClipboardCopyMode = GridViewClipboardCopyMode.Cells;
            GridView.ClipboardPasteMode = GridViewClipboardPasteMode.Cells;
        }

        protected override void WindowClosing(object sender, CancelEventArgs e)
        {
            base.WindowClosing(sender, e);
            // Column widths are saved here so RestoreGridColumns can apply them on the next load.
            LayoutStateManager.Instance.SaveColumnWidths(LayoutStateManager.Key.RecipesGridViewState, this.GridView);
        }

        /// <summary>
        /// Maps difficulty text to a sort key from 1 to 3. The text is trimmed and lowercased
        /// before it is compared with the localized strings, so " Medium " becomes "medium" and
        /// matches only if Strings.MediumDifficulty is in that same form. Empty text and
        /// unrecognized text both give 0, so they sort together before Easy.
        /// </summary>
        private static uint difficultyCook(Recipe e)
        {
            string difficulty = e.Difficulty?.Trim().ToLower();
            if (string.IsNullOrWhiteSpace(difficulty)) return 0;
            else if (!difficulty.HasContent()) return 0;
            else if (difficulty == Strings.EasyDifficulty) return 1;
            else if (difficulty == Strings.MediumDifficulty) return 2;
            else if (difficulty == Strings.HardDifficulty) return 3;
            else return 0;
        }

        /// <summary>
        /// Gives a servings sort key. Blank text returns -1. Otherwise the text is cleaned with
        /// rangeRegex and passed to MethodBodyRewriter, and the parsed ingredient quantity is used.
        /// If no quantity is found the key is 0, so blank rows sort before rows whose text did not
        /// parse.
        /// </summary>
        private static double numService(Recipe e)
        {
            string servings = e.Servings?.Trim();
            if (string.IsNullOrWhiteSpace(servings)) return -1;
            else if (!servings.HasContent()) return -1;

            servings = rangeRegex.Replace(servings, "").Trim();

            var quantity = MethodBodyRewriter.Instance.RewriteMethodBody(servings, true).Ingredient?.Quantity;
            return quantity != null ? quantity.ToDouble() : 0;
        }

        private void radGridView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (this.DataContext is RecipeListViewModel viewModel && viewModel.IsTrashCategory)
            {
                // Marking the preview event handled while the trash is shown stops the grid's
                // usual mouse handling, which skips handled events, so clicks do not select, edit
                // or sort.
                e.Handled = true;
                return;
            }
        }
    }
}
