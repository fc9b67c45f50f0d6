/*
 * Provides a WPF view for editing one recipe. UpdateFields copies Document.Data into the editor
 * controls, and UpdateRecipeFromTextFields writes trimmed values back before a save or a change
 * check. Save and cancel go through IsSaving, a subscription check for new recipes, a confirmation
 * dialog, and the RecipeChanged and ChangesReverted events. Class-wide command bindings on
 * FormattingToolbar open helper dialogs. Each dialog is recorded in the enclosing editor's
 * HostRadWindow while it is open.
 */
using Paprika.Shared.Billing;
using Paprika.Shared.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls;

namespace Recipes
{
    /// <summary>
    /// The control properties here all return null. Every method that reads .Text or .SpellCheck
    /// dereferences them, so those methods need an override that supplies real controls.
    /// </summary>
    public class RecipeEditor2 : ViewBase
    {
        /// <summary>
        /// Backing delegate for the RecipeChanged event. It is raised after a successful save, with
        /// the saved document as its argument.
        /// </summary>
        private EventHandler<RecipeEditor> _onSaveClicked;
        /// <summary>
        /// Backing delegate for the ChangesReverted event. It is raised by ConfirmAndSaveAsync once
        /// leaving the editor is confirmed.
        /// </summary>
        private EventHandler _onCancelClicked;
        /// <summary>
        /// The recipe being edited. Almost every method reads it without a null check, so it must
        /// be set before the view is loaded or used.
        /// </summary>
        public RecipeEditor Document;

        /// <summary>
        /// Carries a Ctrl+S gesture, added in the static constructor. What it executes depends on
        /// where it is bound.
        /// </summary>
        public static RoutedCommand ControlKeyCommand = new RoutedCommand();
        public static RoutedCommand SingleKeyCommand = new RoutedCommand();

        /// <summary>
        /// The default value comes from Strings.SubtractText. UpdateCategoriesLabel replaces it
        /// once the categories are joined.
        /// </summary>
        public static readonly DependencyProperty CategoriesLabelProperty = DependencyProperty.Register("CategoriesLabel", typeof(string), typeof(RecipeEditor2), new PropertyMetadata(Strings.SubtractText));

        /// <summary>
        /// Set only around SaveClicked's save. Both SaveClicked and ConfirmAndSaveAsync return
        /// early while it is true, which keeps the two from overlapping.
        /// </summary>
        private bool _isSaving;

        /// <summary>
        /// Runs once per type. The bindings are registered on FormattingToolbar, not on this class,
        /// so the static handlers below run for every FormattingToolbar instance that receives
        /// these edit commands.
        /// </summary>
        static RecipeEditor2()
        {
            CommandManager.RegisterClassCommandBinding(typeof(FormattingToolbar), new CommandBinding(EditCommands.CopyCommand, OnCopyCommand));
            CommandManager.RegisterClassCommandBinding(typeof(FormattingToolbar), new CommandBinding(EditCommands.PasteCommand, OnPasteCommand));
            CommandManager.RegisterClassCommandBinding(typeof(FormattingToolbar), new CommandBinding(EditCommands.CutCommand, OnCutCommand));
            CommandManager.RegisterClassCommandBinding(typeof(FormattingToolbar), new CommandBinding(EditCommands.UndoCommand, OnUndoCommand));
            CommandManager.RegisterClassCommandBinding(typeof(FormattingToolbar), new CommandBinding(EditCommands.RedoCommand, OnRedoCommand));
            CommandManager.RegisterClassCommandBinding(typeof(FormattingToolbar), new CommandBinding(EditCommands.SelectAllCommand, OnSelectAllCommand));
            CommandManager.RegisterClassCommandBinding(typeof(FormattingToolbar), new CommandBinding(EditCommands.FindCommand, OnFindCommand));
            CommandManager.RegisterClassCommandBinding(typeof(FormattingToolbar), new CommandBinding(EditCommands.ReplaceCommand, OnReplaceCommand));
            CommandManager.RegisterClassCommandBinding(typeof(FormattingToolbar), new CommandBinding(EditCommands.SaveCommand, OnSaveCommand));
            CommandManager.RegisterClassCommandBinding(typeof(FormattingToolbar), new CommandBinding(EditCommands.RefreshCommand, OnRefreshCommand));

            // Adding the gestures here attaches them to the shared static commands once, however
            // many editors are created.
            ControlKeyCommand.InputGestures.Add(new KeyGesture(Key.S, ModifierKeys.Control));
            SingleKeyCommand.InputGestures.Add(new KeyGesture(Key.Escape));
        }
        protected override void ControlLoaded(object sender, RoutedEventArgs e)
        {
            base.ControlLoaded(sender, e);
            // Spellcheck depends on the stored setting, so it is applied each time the control
            // loads.
            UpdateSpellcheck();
        }

        /// <summary>
        /// Copies every recipe field into its control. The difficulty value is translated to a
        /// display key; UpdateRecipeFromTextFields reverses that translation.
        /// </summary>
        protected virtual void UpdateFields()
        {
            Recipe4 scaler = Document.Data;
            NameTextBox.Text = scaler.Name;
            PrepTextBox.Text = scaler.PrepTime;
            CookTextBox.Text = scaler.CookTime;
            TotalTextBox.Text = scaler.TotalTime;
            ServingsTextBox.Text = scaler.Servings;
            DifficultyComboBox.Text = Strings.MapSpecialValueToKey(scaler.Difficulty);
            SourceTextBox.Text = scaler.Source;
            IngredientsTextBox.Text = scaler.Ingredients;
            DescriptionTextBox.Text = scaler.Description;
            DirectionsTextBox.Text = scaler.Directions;
            NotesTextBox.Text = scaler.Notes;
            NutritionTextBox.Text = scaler.NutritionalInfo;
            // The stored rating is cast to int before it is assigned to the rating control.
            Rating.Value = (int)scaler.Rating;
            // Refreshes the categories label last, from Document.Categories rather than Data.
            UpdateCategoriesLabel();
        }

        public string CategoriesLabel
        {
            get { return (string)GetValue(CategoriesLabelProperty); }
            set { SetValue(CategoriesLabelProperty, value); }
        }

        /// <summary>
        /// Joins the display names of the categories. A null Document or null Categories is treated
        /// as an empty list. Any exception is swallowed, which leaves the previous label in place.
        /// </summary>
        protected void UpdateCategoriesLabel()
        {
            try
            {
                CategoriesLabel = RecipeCategory.JoinDisplayNames(Document?.Categories ?? new List<RecipeCategory>());
            }
            catch (Exception)
            {
            }
        }

        protected virtual void UpdateSpellcheck()
        {
            // One setting drives all eleven text boxes. The difficulty combo box and the rating
            // are not affected.
            bool enabled = AppSettings2.EnableSpellcheck2;
            NameTextBox.SpellCheck.IsEnabled = enabled;
            PrepTextBox.SpellCheck.IsEnabled = enabled;
            CookTextBox.SpellCheck.IsEnabled = enabled;
            TotalTextBox.SpellCheck.IsEnabled = enabled;
            ServingsTextBox.SpellCheck.IsEnabled = enabled;
            SourceTextBox.SpellCheck.IsEnabled = enabled;
            IngredientsTextBox.SpellCheck.IsEnabled = enabled;
            DescriptionTextBox.SpellCheck.IsEnabled = enabled;
            DirectionsTextBox.SpellCheck.IsEnabled = enabled;
            NotesTextBox.SpellCheck.IsEnabled = enabled;
            NutritionTextBox.SpellCheck.IsEnabled = enabled;
        }

        /// <summary>
        /// Writes the controls back into Document.Data, trimming each text. A null Text stays null
        /// rather than becoming empty. For example, "  Soup \n" is stored as "Soup".
        /// </summary>
        protected virtual void UpdateRecipeFromTextFields()
        {
            Recipe4 scaler = Document.Data;
            scaler.Name = NameTextBox.Text?.Trim();
            scaler.Description = DescriptionTextBox.Text?.Trim();
            scaler.Ingredients = IngredientsTextBox.Text?.Trim();
            scaler.Directions = DirectionsTextBox.Text?.Trim();
            scaler.Notes = NotesTextBox.Text?.Trim();
            scaler.NutritionalInfo = NutritionTextBox.Text?.Trim();
            // A cleared rating control (null Value) is stored as 0.
            scaler.Rating = (int?)Rating.Value ?? 0;
            scaler.Servings = ServingsTextBox.Text?.Trim();
            scaler.PrepTime = PrepTextBox.Text?.Trim();
            scaler.CookTime = CookTextBox.Text?.Trim();
            scaler.TotalTime = TotalTextBox.Text?.Trim();
            scaler.Source = SourceTextBox.Text?.Trim();
            // Trims the combo text before mapping it back, so surrounding spaces do not change the
            // result of the key lookup.
            scaler.Difficulty = Strings.MapKeyToSpecialValue(DifficultyComboBox.Text?.Trim());
        }

        protected virtual TextBox PrepTextBox
        {
            get { return default; }
        }
        protected virtual TextBox CookTextBox
        {
            get { return default; }
        }
        protected virtual TextBox TotalTextBox
        {
            get { return default; }
        }
        protected virtual TextBox ServingsTextBox
        {
            get { return default; }
        }
        protected virtual TextBox SourceTextBox
        {
            get { return default; }
        }
        protected virtual TextBox NameTextBox
        {
            get { return default; }
        }
        protected virtual TextBox IngredientsTextBox
        {
            get { return default; }
        }
        protected virtual TextBox DescriptionTextBox
        {
            get { return default; }
        }
        protected virtual TextBox DirectionsTextBox
        {
            get { return default; }
        }
        protected virtual TextBox NotesTextBox
        {
            get { return default; }
        }
        protected virtual TextBox NutritionTextBox
        {
            get { return default; }
        }

        /// <summary>
        /// Null when Document is null. It is passed to RecipeDraft3.GetTextOrDefault together with
        /// the nutrition box text.
        /// </summary>
        protected virtual NutrientSet EditedNutritionFacts => Document?.Nutrition;

        protected virtual RadComboBox DifficultyComboBox
        {
            get { return default; }
        }

        protected virtual RadRating Rating
        {
            get { return default; }
        }

        /// <summary>
        /// Opens the category chooser modally and applies its result. When the document has no
        /// categories, RecipeFilter2.Quick is sent as the selection. If the chooser returns that
        /// same filter, the categories are cleared. A returned list replaces them. A cancelled
        /// dialog or any other selection leaves them unchanged.
        /// </summary>
        protected async void CategoriesClicked(object sender, RoutedEventArgs e)
        {
            // Normalizes first, so the Count check below and the chooser both see the normalized
            // list.
            Document.NormalizeCategories();
            // Each text box is read with ?., so a null control passes null into the draft instead
            // of throwing.
            var categoryEditor = new ChooseCategoriesWindow(Priority.Low) { Selection = Document.Categories.Count > 0 ? Document.Categories : (object)RecipeFilter2.Quick, ScopeCookbook = Document.Cookbook, Settings = new RecipeDraft3(NameTextBox?.Text, IngredientsTextBox?.Text, DirectionsTextBox?.Text, ServingsTextBox?.Text, RecipeDraft3.GetTextOrDefault(EditedNutritionFacts, NutritionTextBox?.Text)) };
            ((WindowBase)categoryEditor).Owner = Window.GetWindow(this);
            // Records the open dialog on this editor while it is shown. It is reset to null after
            // the dialog closes.
            HostRadWindow = categoryEditor;
            var winResult = await categoryEditor.ShowDialogAsync();
            if (winResult == true)
            {
                if (categoryEditor.Selection is RecipeFilter2 filter)
                {
                    if (filter == RecipeFilter2.Quick)
                    {
                        Document.Categories = new List<RecipeCategory>();
                    }
                }
                else if (categoryEditor.Selection is List<RecipeCategory> cats)
                {
                    Document.Categories = cats;
                }
            }
            // Runs whatever the dialog result, so the label always reflects the current
            // categories.
            UpdateCategoriesLabel();
            HostRadWindow = null;
        }

        #region Save and cancel button handlers
        protected bool IsSaving
        {
            get { return _isSaving; }
            set { _isSaving = value; }
        }

        /// <summary>
        /// Asks before leaving the editor and returns whether leaving was confirmed. It returns
        /// false at once while a save is running.
        /// </summary>
        public async Task<bool> ConfirmAndSaveAsync()
        {
            if (IsSaving)
            {
                return false;
            }
            // No pending changes counts as confirmed, so the dialog is skipped.
            bool confirmed = !HasChanges();
            if (!confirmed)
            {
                confirmed = await MessageDialogs.ConfirmAsync(Strings.ChangelogText, Strings.VersionText, Window.GetWindow(this), Strings.VersionText, Strings.PrivacyText);
            }
            // On confirmation it marks the cookbook dirty and raises ChangesReverted. Nothing is
            // written to the recipe's storage here.
            if (confirmed)
            {
                Document.MarkCookbookDirty();
                _onCancelClicked.Invoke(this, null);
            }
            return confirmed;
        }

        /// <summary>
        /// Pushes the current control values into Document.Data before comparing. Calling it
        /// therefore overwrites Data with the unsaved edits.
        /// </summary>
        protected virtual bool HasChanges()
        {
            UpdateRecipeFromTextFields();
            return Document.HasChanges();
        }

        #region Command Handlers
        protected async void OnConfirmClicked(object sender, RoutedEventArgs e)
        {
            await ConfirmAndSaveAsync();
        }

        /// <summary>
        /// Gates new recipes (Id 0) on SubscriptionManager.CanAct. It then saves under IsSaving,
        /// raises RecipeChanged, and may show a toast offering to switch to the recipe's cookbook.
        /// </summary>
        protected virtual async void SaveClicked(object sender, RoutedEventArgs e)
        {
            if (IsSaving)
            {
                return;
            }
            if (Document.Data.Id == 0)
            {
                bool allowed = SubscriptionManager.Instance.CanAct();
                if (!allowed)
                {
                    // The purchase window is shown without blocking, and the save is abandoned.
                    // Existing recipes skip this check.
                    new PurchaseWindow(Stage.Third, false, default(SearchResultKind?), default(PurchaseMode?), false) { Owner = Window.GetWindow(this) }.Show();
                    return;
                }
            }
            // Captured before SaveAsync runs, so the decision uses the document's state as it was
            // before saving.
            bool showCookbookToast = Document.IsExisting || Document.CookbookSelected;
            IsSaving = true;
            try
            {
                UpdateRecipeFromTextFields();
                await Document.SaveAsync();
            }
            finally
            {
                // Cleared in finally, so a failed save does not leave IsSaving stuck and blocking
                // later saves.
                IsSaving = false;
            }
            // Read before the RecipeChanged handlers run. It anchors the toast to the window
            // content that was present at save time.
            var sourceFrame = Window.GetWindow(this)?.Content as FrameworkElement;
            _onSaveClicked.Invoke(this, Document);
            // The toast appears only when the saved recipe's cookbook differs from the current
            // one, as decided by Cookbook.SameCookbook.
            if (showCookbookToast && !Cookbook.SameCookbook(Document.Data.CookbookUid, CookbookManager.Instance.GetCurrentCookbook().Uid))
            {
                ShowCookbookToast(Document.Cookbook, sourceFrame);
            }
        }

        /// <summary>
        /// A custom accessor over _onSaveClicked, which SaveClicked invokes.
        /// </summary>
        public event EventHandler<RecipeEditor> RecipeChanged
        {
            add { _onSaveClicked += value; }
            remove { _onSaveClicked -= value; }
        }

        /// <summary>
        /// A custom accessor over _onCancelClicked, which ConfirmAndSaveAsync invokes.
        /// </summary>
        public event EventHandler ChangesReverted
        {
            add { _onCancelClicked += value; }
            remove { _onCancelClicked -= value; }
        }
        #endregion

        /// <summary>
        /// Shows a toast naming the cookbook. Its action is a local function that captures the
        /// cookbook, so it still applies after this method returns.
        /// </summary>
        private static void ShowCookbookToast(Cookbook cookbook, FrameworkElement owner)
        {
            ToastPopup.ShowToast(string.Format(Strings.CookbookPromptText, cookbook.DisplayName), owner, Strings.EmailAccountText, new Action(ApplyCookbookChange));
            // Runs only when the toast action is chosen. It stores the cookbook's Uid, publishes a
            // CookbookHolder, then publishes a DownloadItem already flagged as complete.
            void ApplyCookbookChange()
            {
                AppSettings2.SelectedCookbook2 = cookbook.Uid;
                MessageBus.Instance.Publish<CookbookHolder>(new CookbookHolder(cookbook));
                MessageBus.Instance.Publish<DownloadItem>(new DownloadItem(ImageQuality.Low, null, false, false, false, null) { IsComplete = true });
            }
        }

        #endregion

        /// <summary>
        /// Senders that are not RadRating are ignored. For a rating,
        /// RatingExtensions.ClearRatingOnClick handles the mouse event.
        /// </summary>
        protected void OnRatingMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is RadRating radRating))
                return;

            RatingExtensions.ClearRatingOnClick(radRating, e);
        }

        #region Rich Text Editor Commands
        /// <summary>
        /// Each of the next six handlers casts the target to FormattingToolbar and forwards to one
        /// call. The cast holds because the bindings exist only on that type. Copy goes to
        /// ApplyLeadingMarker, cut to ApplyFirstFormat, undo to ApplySecondFormat, redo to
        /// ApplyThirdFormat, select-all to FormatWholeText and paste to ApplyTrailingMarker.
        /// </summary>
        private static void OnCopyCommand(object target, ExecutedRoutedEventArgs e)
        {
            ((FormattingToolbar)target).ApplyLeadingMarker();
        }
        private static void OnCutCommand(object target, ExecutedRoutedEventArgs e)
        {
            ((FormattingToolbar)target).ApplyFirstFormat();
        }
        private static void OnUndoCommand(object target, ExecutedRoutedEventArgs e)
        {
            ((FormattingToolbar)target).ApplySecondFormat();
        }
        private static void OnRedoCommand(object target, ExecutedRoutedEventArgs e)
        {
            ((FormattingToolbar)target).ApplyThirdFormat();
        }
        private static void OnSelectAllCommand(object target, ExecutedRoutedEventArgs e)
        {
            ((FormattingToolbar)target).FormatWholeText();
        }
        private static void OnPasteCommand(object target, ExecutedRoutedEventArgs e)
        {
            ((FormattingToolbar)target).ApplyTrailingMarker();
        }

        /// <summary>
        /// Opens HyperlinkDialog for the toolbar and inserts the confirmed title and URL through
        /// InsertNamedValue.
        /// </summary>
        private static async void OnFindCommand(object target, ExecutedRoutedEventArgs e)
        {
            var editor = (FormattingToolbar)target;
            var window = new HyperlinkDialog();
            // Selected text, once trimmed, prefills the link title. Whitespace-only or empty
            // selections leave the dialog's default title.
            string selectedText = editor.EditorTextBox.SelectedText?.Trim();
            if (!string.IsNullOrEmpty(selectedText))
            {
                window.LinkTitle = selectedText;
            }
            ((WindowBase)window).Owner = Window.GetWindow(editor);
            // Finds the RecipeEditor2 that contains the toolbar in the visual tree, so the dialog
            // can be recorded in that editor's HostRadWindow.
            var parent = Telerik.Windows.Controls.ParentOfTypeExtensions.GetVisualParent<RecipeEditor2>(editor);
            parent.HostRadWindow = window;
            bool? result = await window.ShowDialogAsync();
            if (result == true)
            {
                editor.InsertNamedValue(window.LinkTitle, window.Url);
            }

            parent.HostRadWindow = null;
        }

        /// <summary>
        /// Opens PhotoSelectionDialog over the enclosing editor's Document and inserts the chosen
        /// photos through InsertNameList.
        /// </summary>
        private static async void OnReplaceCommand(object target, ExecutedRoutedEventArgs e)
        {
            var editor = (FormattingToolbar)target;
            var window = new PhotoSelectionDialog();
            var parent = Telerik.Windows.Controls.ParentOfTypeExtensions.GetVisualParent<RecipeEditor2>(editor);
            window.Album = parent.Document;
            ((WindowBase)window).Owner = Window.GetWindow(editor);
            parent.HostRadWindow = window;
            bool? result = await window.ShowDialogAsync();
            // Requires both confirmation and at least one selected photo, so an empty selection
            // inserts nothing.
            if (result == true && window.SelectedPhotos.Count > 0)
            {
                editor.InsertNameList(window.SelectedPhotos);
            }
            parent.HostRadWindow = null;
        }

        /// <summary>
        /// Opens RecipePickerDialog with a relabelled OK button and inserts a reference to the
        /// chosen recipe. A confirmed dialog with no selection (null) inserts nothing.
        /// </summary>
        private static async void OnSaveCommand(object target, ExecutedRoutedEventArgs e)
        {
            var editor = (FormattingToolbar)target;
            var window = new RecipePickerDialog();
            window.OkButton.Content = Strings.DiagnosticsText;
            ((WindowBase)window).Owner = Window.GetWindow(editor);
            Telerik.Windows.Controls.ParentOfTypeExtensions.GetVisualParent<RecipeEditor2>(editor).HostRadWindow = window;
            bool? result = await window.ShowDialogAsync();
            if (result == true)
            {
                Recipe4 recipe = window.SelectedRecipe;
                if (recipe != null)
                {
                    editor.InsertNameReference(recipe);
                }
            }
        }

        /// <summary>
        /// Opens WebViewDialog modally under the enclosing editor.
        /// </summary>
        private static async void OnRefreshCommand(object target, ExecutedRoutedEventArgs e)
        {
            var editor = (FormattingToolbar)target;
            var window = new WebViewDialog();
            ((WindowBase)window).Owner = Window.GetWindow(editor);
            var parent = Telerik.Windows.Controls.ParentOfTypeExtensions.GetVisualParent<RecipeEditor2>(editor);
            parent.HostRadWindow = window;
            // The dialog result is not used. The method only waits for the dialog to close, then
            // clears HostRadWindow.
            await window.ShowDialogAsync();
            parent.HostRadWindow = null;
        }
        #endregion
    }
}
