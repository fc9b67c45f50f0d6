/*
 * Edits one recipe in a form. Recipe fields are copied into the controls when the control loads,
 * and copied back before a save or a hand-off to a meal. Save, cancel and the collapse button
 * report back to the host through events. The static constructor binds the Markdown toolbar
 * commands to static handlers. Each handler finds the enclosing view and sets its ModalWindow
 * while a dialog is open. The panel bars expand only the sections that have text, and always keep
 * one section open.
 */
using Paprika.Shared.Database.Queries;
using Paprika.Windows.Base;
using Paprika.Windows.Categories;
using Paprika.Windows.Commands;
using Paprika.Windows.Billing;
using Paprika.Windows.Meals;
using Paprika.Windows.Recipes.Markdown;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Strings = Paprika.Localization.Strings;
using RecipeViewModel = Recipes.RecipeEditor;
using RecipeEditViewModel = Recipes.AlbumViewModel;
using RecipeCategory = Recipes.RecipeCategory;
using static Recipes.StringExtensions;
// ReSharper disable AssignNullToNotNullAttribute
// ReSharper disable CompareOfFloatsByEqualityOperator
// ReSharper disable PossibleInvalidOperationException

namespace Paprika.Windows.Recipes
{
    public partial class EditRecipeView
    {
        /// <summary>
        /// These are static, so the Ctrl+S and Escape gestures are added once for the type by the
        /// static constructor and are shared by every instance.
        /// </summary>
        public static RoutedCommand SaveCommand = new RoutedCommand();
        public static RoutedCommand CancelCommand = new RoutedCommand();

        /// <summary>
        /// Never null once the constructor has run, because a missing argument is replaced by a new
        /// RecipeViewModel built from null.
        /// </summary>
        public RecipeViewModel ViewModel;
        private RecipeEditViewModel _editViewModel;
        /// <summary>
        /// AddNewRecipeClick fires after a save completes. AddNewMealClick fires after the fields
        /// are written back without a save. CancelClick fires only when the user confirms
        /// discarding.
        /// </summary>
        public event EventHandler<RecipeViewModel> AddNewRecipeClick;
        public event EventHandler<RecipeViewModel> AddNewMealClick;
        public event EventHandler CancelClick;
        /// <summary>
        /// Only ControlLoaded reads this, so set it before the control loads. When it is false the
        /// button is Hidden, which keeps its layout space.
        /// </summary>
        public bool IsAddNewMealOpen;
        public EditRecipeView(RecipeViewModel viewModel = null)
        {
            InitializeComponent();
            ViewModel = viewModel ?? new RecipeViewModel(null);
            // The edit view model wraps this same ViewModel instance and is shared by the bindings
            // and EditPhotosView, so both work on one object.
            _editViewModel = new RecipeEditViewModel(ViewModel);
            DataContext = _editViewModel;
            EditPhotosView.ViewModel = _editViewModel;
        }
        /// <summary>
        /// The bindings are registered on the MarkdownTools class, so a command from any
        /// MarkdownTools instance reaches the static handlers below with that instance as target.
        /// </summary>
        static EditRecipeView()
        {
            // Markdown tools commands.
            CommandManager.RegisterClassCommandBinding(typeof(MarkdownTools), new CommandBinding(MarkdownCommandsExtension.Bold, OnBold));
            CommandManager.RegisterClassCommandBinding(typeof(MarkdownTools), new CommandBinding(MarkdownCommandsExtension.Italic, OnItalic));
            CommandManager.RegisterClassCommandBinding(typeof(MarkdownTools), new CommandBinding(MarkdownCommandsExtension.InsertLink, OnInsertLink));
            CommandManager.RegisterClassCommandBinding(typeof(MarkdownTools), new CommandBinding(MarkdownCommandsExtension.InsertPhotos, OnInsertPhotos));
            CommandManager.RegisterClassCommandBinding(typeof(MarkdownTools), new CommandBinding(MarkdownCommandsExtension.InsertRecipe, OnInsertRecipe));
            CommandManager.RegisterClassCommandBinding(typeof(MarkdownTools), new CommandBinding(MarkdownCommandsExtension.ShowHelp, OnShowHelp));

            // Keyboard shortcuts.
            SaveCommand.InputGestures.Add(new KeyGesture(Key.S, ModifierKeys.Control));
            CancelCommand.InputGestures.Add(new KeyGesture(Key.Escape));
        }
        /// <summary>
        /// The fields are filled before focus is set, so the name box already holds the recipe name
        /// when it gets the caret.
        /// </summary>
        protected override void ControlLoaded(object sender, RoutedEventArgs e)
        {
            base.ControlLoaded(sender, e);
            CollapseButton.Visibility = IsAddNewMealOpen ? Visibility.Visible : Visibility.Hidden;
            LoadFromRecipe();
            SetKeyboardFocus();
        }
        /// <summary>
        /// If the name box is not visible yet, focus is deferred to a handler that runs when its
        /// visibility changes.
        /// </summary>
        private void SetKeyboardFocus()
        {
            if (NameTextBox.IsVisible)
            {
                NameTextBox.Focus();
            }
            else
            {
                NameTextBox.IsVisibleChanged += TempName_IsVisibleChanged;
            }
        }
        /// <summary>
        /// The handler detaches itself the first time the box becomes visible, so later visibility
        /// changes don't move focus again.
        /// </summary>
        private void TempName_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (NameTextBox.IsVisible)
            {
                NameTextBox.Focus();
                NameTextBox.IsVisibleChanged -= TempName_IsVisibleChanged;
            }
        }

        /// <summary>
        /// Difficulty goes through MapSpecialValueToKey, the reverse of the MapKeyToSpecialValue
        /// call in WriteToRecipe. The panel collapse runs last because it reads the text boxes
        /// filled here.
        /// </summary>
        private void LoadFromRecipe()
        {
            var recipe = ViewModel.Data;
            NameTextBox.Text = recipe.Name;
            PrepTextBox.Text = recipe.PrepTime;
            CookTextBox.Text = recipe.CookTime;
            TotalTextBox.Text = recipe.TotalTime;
            ServingsTextBox.Text = recipe.Servings;
            DifficultyComboBox.Text = global::Recipes.Strings.MapSpecialValueToKey(recipe.Difficulty);
            SourceTextBox.Text = recipe.Source;
            SourceUrlTextBox.Text = recipe.SourceUrl;
            IngredientsTextBox.Text = recipe.Ingredients;
            DescriptionTextBox.Text = recipe.Description;
            DirectionsTextBox.Text = recipe.Directions;
            NotesTextBox.Text = recipe.Notes;
            NutritionTextBox.Text = recipe.NutritionalInfo;
            Rating.Value = recipe.Rating;

            CollapsePanelItemWithNoContent(IngredientsPanelBar);
            CollapsePanelItemWithNoContent(DirectionsPanelBar);
        }

        /// <summary>
        /// Text is copied back as is. A null rating becomes 0, and other values are truncated to
        /// int, so 3.0 becomes 3.
        /// </summary>
        private void WriteToRecipe()
        {
            var recipe = ViewModel.Data;
            recipe.Name = NameTextBox.Text;
            recipe.Description = DescriptionTextBox.Text;
            recipe.Ingredients = IngredientsTextBox.Text;
            recipe.Directions = DirectionsTextBox.Text;
            recipe.Notes = NotesTextBox.Text;
            recipe.NutritionalInfo = NutritionTextBox.Text;
            recipe.Rating = (int)(Rating.Value ?? 0);
            recipe.Servings = ServingsTextBox.Text;
            recipe.PrepTime = PrepTextBox.Text;
            recipe.CookTime = CookTextBox.Text;
            recipe.TotalTime = TotalTextBox.Text;
            recipe.Source = SourceTextBox.Text;
            recipe.SourceUrl = SourceUrlTextBox.Text;
            recipe.Difficulty = global::Recipes.Strings.MapKeyToSpecialValue(DifficultyComboBox.Text);
        }

        /// <summary>
        /// The dialog is seeded with the current categories, or with RecipeFilter2.Quick when the
        /// list is empty. On OK, a Quick result becomes an empty list and a list result replaces
        /// the categories. Any other result, or a cancelled dialog, leaves the categories
        /// unchanged.
        /// </summary>
        private void EditCategoriesClick(object sender, RoutedEventArgs e)
        {
            var dlg = new EditCategoriesDialog(global::Recipes.Priority.Low) {
                SelectedCategories = ViewModel.Categories.Count > 0
                    ? ViewModel.Categories
                    : global::Recipes.RecipeFilter2.Quick,
                Owner = Window.GetWindow(this)
            };
            // ModalWindow is set while a modal dialog is open and cleared when it returns.
            ModalWindow = dlg;
            if (dlg.ShowDialog() == true)
            {
                switch (dlg.SelectedCategories)
                {
                    case global::Recipes.RecipeFilter2 filter when filter == global::Recipes.RecipeFilter2.Quick:
                        ViewModel.Categories = new List<RecipeCategory>();
                        break;

                    case List<RecipeCategory> categories:
                        ViewModel.Categories = categories;
                        break;
                }
            }
            ModalWindow = null;
        }

        /// <summary>
        /// The returned task completes when the confirmation closes and is true only for Discard.
        /// In that case the cookbook is marked dirty and CancelClick is raised before the task
        /// completes.
        /// </summary>
        public Task<bool> Cancel()
        {
            var tcs = new TaskCompletionSource<bool>();
            RadWindow.Confirm(new DialogParameters {
                Owner = Window.GetWindow(this),
                Header = Strings.Discard,
                Content = Strings.discard_changes,
                OkButtonContent = Strings.Discard,
                CancelButtonContent = Strings.Cancel,
                DialogStartupLocation = WindowStartupLocation.CenterOwner,
                Closed = (s, a) =>
                {
                    var result = a.DialogResult == true;
                    if (result)
                    {
                        ViewModel.MarkCookbookDirty();
                        CancelClick?.Invoke(this, null);
                    }
                    tcs.TrySetResult(result);
                }
            });
            return tcs.Task;
        }

        /// <summary>
        /// The task is not awaited; everything that follows the choice happens in Cancel's Closed
        /// callback.
        /// </summary>
        private void CancelEditingClick(object sender, RoutedEventArgs e)
        {
            Cancel();
        }

        /// <summary>
        /// An Id of 0 is treated as a recipe not yet saved. Only such recipes need
        /// SubscriptionManager to allow the action; otherwise a non-modal purchase dialog opens and
        /// nothing is written. Fields are written to Data before SaveAsync, and AddNewRecipeClick
        /// fires only after the save finishes.
        /// </summary>
        private async void SaveAndCloseClick(object sender, RoutedEventArgs e)
        {
            if (ViewModel.Data.Id == 0 && !global::Recipes.SubscriptionManager.Instance.CanAct())
            {
                new PurchaseDialog(false, true)
                {
                    Owner = Window.GetWindow(this)
                }.Show();
                return;
            }
            WriteToRecipe();
            await ViewModel.SaveAsync();
            AddNewRecipeClick?.Invoke(this, ViewModel);
        }

        /// <summary>
        /// The form is written into the recipe without saving, then the view model is handed to the
        /// AddNewMealClick subscribers.
        /// </summary>
        private void CollapseButtonClick(object sender, RoutedEventArgs e)
        {
            WriteToRecipe();
            AddNewMealClick?.Invoke(this, ViewModel);
        }

        /// <summary>
        /// Clicking the star that equals the current rating clears it. For example, with a rating
        /// of 3, clicking the item at index 2 sets Value to 0 and marks the event handled. Any
        /// other click falls through to the control's usual handling.
        /// </summary>
        private void ValueChangedRating(object sender, MouseButtonEventArgs e)
        {
            var rating = sender as RadRating;
            var ratingItem = e.Source as RadRatingItem;
            if (rating == null) return;
            if (ratingItem == null) return;
            var index = rating.Items.IndexOf(ratingItem);
            var currentRatingValue = (int)(rating.Value ?? 0);
            if (index != currentRatingValue - 1) return;
            rating.Value = 0;
            e.Handled = true;
        }

        #region Markdown editor commands

        private static void OnBold(object target, ExecutedRoutedEventArgs e)
        {
            ((MarkdownTools)target).MakeBold();
        }

        private static void OnItalic(object target, ExecutedRoutedEventArgs e)
        {
            ((MarkdownTools)target).MakeItalic();
        }

        /// <summary>
        /// The trimmed selection, if not empty, prefills the dialog's title. The enclosing view's
        /// ModalWindow points at the dialog while it is open. On OK, the title and URL are passed
        /// to tools.InsertImage.
        /// </summary>
        private static void OnInsertLink(object target, ExecutedRoutedEventArgs e)
        {
            var tools = ((MarkdownTools)target);
            var dlg = new MarkdownLinkDialog();
            var selectedText = tools.EditorTextBox.SelectedText?.Trim();
            if (!string.IsNullOrEmpty(selectedText)) dlg.TitleText = selectedText;

            dlg.Owner = Window.GetWindow(tools);
            var parent = tools.GetVisualParent<EditRecipeView>();
            parent.ModalWindow = dlg;
            var result = dlg.ShowDialog();
            if (result == true)
                tools.InsertImage(dlg.TitleText, dlg.UrlText);
            parent.ModalWindow = null;
        }

        /// <summary>
        /// The dialog gets the enclosing view's recipe view model as its source of photos. Links
        /// are inserted only on OK with at least one photo selected.
        /// </summary>
        private static void OnInsertPhotos(object target, ExecutedRoutedEventArgs e)
        {
            var tools = ((MarkdownTools)target);
            var dlg = new MarkdownImagesDialog();
            var parent = tools.GetVisualParent<EditRecipeView>();
            var viewModel = parent.ViewModel;
            dlg.Recipe = viewModel;
            dlg.Owner = Window.GetWindow(tools);
            parent.ModalWindow = dlg;
            var result = dlg.ShowDialog();
            if (result == true && dlg.SelectedPhotos.Count > 0)
                tools.InsertLinks(dlg.SelectedPhotos);

            parent.ModalWindow = null;
        }

        /// <summary>
        /// The chooser's save button is relabelled Insert. A recipe is inserted only on OK with a
        /// chosen recipe.
        /// </summary>
        private static void OnInsertRecipe(object target, ExecutedRoutedEventArgs e)
        {
            var tools = (MarkdownTools)target;
            var chooser = new ChooseRecipeDialog();
            chooser.SaveButton.Content = Strings.Insert;
            chooser.Owner = Window.GetWindow(tools);
            var parent = tools.GetVisualParent<EditRecipeView>();
            parent.ModalWindow = chooser;
            var result = chooser.ShowDialog();
            // This return skips the reset of ModalWindow, leaving the chooser referenced
            // after it closes.
            if (result != true || chooser.Recipe == null) return;
            tools.InsertRecipe(chooser.Recipe);
        }

        /// <summary>
        /// The help dialog's result is ignored; ModalWindow is cleared once it closes.
        /// </summary>
        private static void OnShowHelp(object target, ExecutedRoutedEventArgs e)
        {
            var tools = (MarkdownTools)target;
            var help = new MarkdownHelpDialog {Owner = Window.GetWindow(tools)};
            var parent = tools.GetVisualParent<EditRecipeView>();
            parent.ModalWindow = help;
            help.ShowDialog();
            parent.ModalWindow = null;
        }

        #endregion Markdown editor commands

        #region Expand/collapse

        /// <summary>
        /// Keeps one item open when the user collapses the last expanded item of a panel bar.
        /// </summary>
        private void PanelBarCollapsed(object sender, RadRoutedEventArgs e)
        {
            // The handler returns early while any item is still expanded. Otherwise the
            // Ingredients bar reopens its first item and the Directions bar reopens its second
            // item (index 1). Any other bar stays fully collapsed.
            var panelBar = (RadPanelBar)sender;
            var children = panelBar.Items.Cast<RadPanelBarItem>().ToList();
            if (children.Any(x => x.IsExpanded)) return;
            if (panelBar == IngredientsPanelBar)
            {
                children.First().IsExpanded = true;
            }
            else if (panelBar == DirectionsPanelBar)
            {
                children[1].IsExpanded = true;
            }
        }

        /// <summary>
        /// Expands the items that have content and collapses the empty ones.
        /// </summary>
        private void CollapsePanelItemWithNoContent(RadPanelBar panelBar)
        {
            // Items are matched by Name, and items with other names keep their current state. Null
            // text counts as empty through the ?. and ?? false, so those sections collapse.
            var children = panelBar.Items.Cast<RadPanelBarItem>().ToList();
            foreach (var item in children)
            {
                switch (item.Name)
                {
                    case "IngredientsItem":
                        item.IsExpanded = IngredientsTextBox.Text?.HasContent() ?? false;
                        break;

                    case "NutritionItem":
                        item.IsExpanded = NutritionTextBox.Text?.HasContent() ?? false;
                        break;

                    case "DescriptionItem":
                        item.IsExpanded = DescriptionTextBox.Text?.HasContent() ?? false;
                        break;

                    case "DirectionsItem":
                        item.IsExpanded = DirectionsTextBox.Text?.HasContent() ?? false;
                        break;

                    case "NotesItem":
                        item.IsExpanded = NotesTextBox.Text?.HasContent() ?? false;
                        break;

                }
            }
        }

        /// <summary>
        /// Clicking the preview image switches TabControl to its second tab (index 1).
        /// </summary>
        private void ChangePreviewImageClick(object sender, MouseButtonEventArgs e)
        {
            TabControl.SelectedIndex = 1;
        }
        #endregion
    }
}
