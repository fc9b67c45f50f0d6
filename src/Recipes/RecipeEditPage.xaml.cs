/*
 * Drives a recipe editing page. It wraps a RecipeEditor document, or a fresh one when none is
 * passed, and points the base editor's abstract text boxes at this page's fields. It also keeps a
 * RecipeDraft2 nutrition draft, which a RecipeFieldsEditor shows in calculated mode. UpdateFields
 * runs on load: it fills the source URL, reloads the cookbook list, creates the draft once,
 * expands sections with content and refreshes the nutrition controls. UpdateRecipeFromTextFields
 * writes the URL and draft back before saving or raising RecipeChanged. The _loadingCookbooks and
 * _updatingNutritionView flags make handlers ignore events raised by the page's own updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Recipes
{
    public partial class RecipeEditPage : RecipeEditor2
    {
        /// <summary>
        /// Corner radius, in device-independent units, used for both axes of the rounded image clip
        /// rectangles.
        /// </summary>
        private const double ImageCornerRadius = 6.0;
        public event EventHandler<RecipeEditor> RecipeChanged;
        /// <summary>
        /// Gives the base class the draft's nutrition once a draft exists; before UpdateFields
        /// creates it, the base value is used.
        /// </summary>
        protected override NutrientSet EditedNutritionFacts => _nutritionDraft?.ToRecipeData() ?? base.EditedNutritionFacts;

        private AlbumViewModel _albumViewModel;
        /// <summary>
        /// Built once in UpdateFields from the document's nutrition and its nutritional-info text;
        /// null until then, and the view update and radio handlers return early while it is null.
        /// </summary>
        private RecipeDraft2 _nutritionDraft;
        private readonly RecipeFieldsEditor _nutritionEditor;
        /// <summary>
        /// True while UpdateNutritionParseView sets the radio buttons, so
        /// NutritionSourceCheckBoxChecked ignores the Checked events those assignments raise.
        /// </summary>
        private bool _updatingNutritionView;
        /// <summary>
        /// Decides whether SaveButton is visible after load and whether SaveClicked asks for
        /// confirmation on an existing recipe.
        /// </summary>
        public bool IsEditable;
        /// <summary>
        /// Snapshot taken in LoadCookbooks; its indexes line up with CookbookSelector's items,
        /// which is why selection is set by index into this list.
        /// </summary>
        private List<Paprika.Shared.Models.Cookbook> _cookbooks;
        /// <summary>
        /// Set while the selector is filled or reset in code, so CookbookChanged does not treat
        /// those changes as a user's choice.
        /// </summary>
        private bool _loadingCookbooks;

        /// <summary>
        /// Lives as long as the page and is passed to each NutritionOverrideDialog, together with
        /// the value it holds for the draft's notes.
        /// </summary>
        private readonly OverrideCache _overrideCache = new OverrideCache();

        /// <summary>
        /// Builds the page around the given document or a new empty RecipeEditor; automation ids
        /// are assigned right after the XAML controls exist and before any data is bound.
        /// </summary>
        public RecipeEditPage(RecipeEditor info = null)
        {
            InitializeComponent();

            AutomationExtensions.SetAutomationId(ImportNutritionButton, ResourceStrings.Lookup(66684));
            AutomationExtensions.SetAutomationId(CloseButton, ResourceStrings.Lookup(66584));
            AutomationExtensions.SetAutomationId(CookTextBox, ResourceStrings.Lookup(66762));
            AutomationExtensions.SetAutomationId(TimingItem, ResourceStrings.Lookup(66812));
            AutomationExtensions.SetAutomationId(DescriptionTextBox, ResourceStrings.Lookup(66797));
            AutomationExtensions.SetAutomationId(DetailsPanelBar, ResourceStrings.Lookup(66710));
            AutomationExtensions.SetAutomationId(DirectionsTextBox, ResourceStrings.Lookup(66691));
            AutomationExtensions.SetAutomationId(CalculateButton, ResourceStrings.Lookup(66735));
            AutomationExtensions.SetAutomationId(SectionPanelBar, ResourceStrings.Lookup(66483));
            AutomationExtensions.SetAutomationId(NotesItem, ResourceStrings.Lookup(66141));
            AutomationExtensions.SetAutomationId(NotesTextBox, ResourceStrings.Lookup(66128));
            AutomationExtensions.SetAutomationId(NutritionItem, ResourceStrings.Lookup(80083));
            AutomationExtensions.SetAutomationId(CalculatedRadio, ResourceStrings.Lookup(80064));
            AutomationExtensions.SetAutomationId(NutritionScroller, ResourceStrings.Lookup(80107));
            AutomationExtensions.SetAutomationId(NutritionTextBox, ResourceStrings.Lookup(80027));
            AutomationExtensions.SetAutomationId(ManualRadio, ResourceStrings.Lookup(80006));
            AutomationExtensions.SetAutomationId(PrepTextBox, ResourceStrings.Lookup(80048));
            AutomationExtensions.SetAutomationId(SourceTextBox, ResourceStrings.Lookup(83263));
            AutomationExtensions.SetAutomationId(SourceUrlField, ResourceStrings.Lookup(83345));
            AutomationExtensions.SetAutomationId(TotalTextBox, ResourceStrings.Lookup(83372));
            AutomationExtensions.SetAutomationId(CategoriesTextBox, ResourceStrings.Lookup(83039));
            AutomationExtensions.SetAutomationId(SaveButton, ResourceStrings.Lookup(83019));
            AutomationExtensions.SetAutomationId(CookbookSelector, ResourceStrings.Lookup(83067));
            AutomationExtensions.SetAutomationId(IngredientsTextBox, ResourceStrings.Lookup(83046));
            AutomationExtensions.SetAutomationId(NameTextBox, ResourceStrings.Lookup(88229));
            AutomationExtensions.SetAutomationId(ServingsTextBox, ResourceStrings.Lookup(87895));
            AutomationExtensions.SetAutomationId(ViewDetailsButton, ResourceStrings.Lookup(87877));
            AutomationExtensions.SetAutomationId(this, ResourceStrings.Lookup(87871));

            Document = info ?? new RecipeEditor(null);
            // The album view model is built from Document, so Document has to be assigned first.
            _albumViewModel = new AlbumViewModel(Document);

            // The fields editor lives inside NutritionScroller. Its default servings come from the
            // draft's reading of the servings box text, or 1 while there is no draft yet.
            _nutritionEditor = new RecipeFieldsEditor(true)
            {
                DefaultServings = () => _nutritionDraft?.ResolveServings(ServingsTextBox.Text) ?? 1.0,
                ScaleIngredients = true
            };
            NutritionScroller.Content = _nutritionEditor;
            // Any edit to the raw nutrition text re-runs the visibility rules, because
            // CalculateButton depends on whether that text has content.
            NutritionTextBox.TextChanged += (_, __) => UpdateNutritionParseView();

            DataContext = _albumViewModel;

            DetailsView.ViewModel = _albumViewModel;

            // Clips need real sizes, so they are first applied on Loaded and then kept current
            // through SizeChanged.
            Loaded += (_, __) => ApplyImageCornerRadius();
        }

        /// <summary>
        /// These overrides give the base editor this page's XAML controls for each field it reads
        /// and writes.
        /// </summary>
        protected override System.Windows.Controls.TextBox PrepTextBox => PrepField;
        protected override System.Windows.Controls.TextBox CookTextBox => CookField;
        protected override System.Windows.Controls.TextBox TotalTextBox => TotalField;
        protected override System.Windows.Controls.TextBox ServingsTextBox => ServingsField;
        protected override System.Windows.Controls.TextBox SourceTextBox => SourceField;
        protected override System.Windows.Controls.TextBox NameTextBox => NameField;
        protected override System.Windows.Controls.TextBox IngredientsTextBox => IngredientsField;
        protected override System.Windows.Controls.TextBox DescriptionTextBox => DescriptionField;
        protected override System.Windows.Controls.TextBox DirectionsTextBox => DirectionsField;
        protected override System.Windows.Controls.TextBox NotesTextBox => NotesField;
        protected override System.Windows.Controls.TextBox NutritionTextBox => NutritionField;
        protected override Telerik.Windows.Controls.RadComboBox DifficultyComboBox => DifficultyField;
        protected override Telerik.Windows.Controls.RadRating Rating => RatingField;
        /// <summary>
        /// Hidden rather than Collapsed keeps the save button's layout space when the page is
        /// read-only; fields are filled before focus moves to the name box.
        /// </summary>
        protected override void ControlLoaded(object sender, RoutedEventArgs e)
        {
            base.ControlLoaded(sender, e);

            SaveButton.Visibility = IsEditable ? Visibility.Visible : Visibility.Hidden;
            UpdateFields();
            FocusNameInput();
        }

        /// <summary>
        /// Focuses the name box at once if it is visible; otherwise waits for it to become visible.
        /// </summary>
        private void FocusNameInput()
        {
            if (NameTextBox.IsVisible)
            {
                NameTextBox.Focus();
                return;
            }

            NameTextBox.IsVisibleChanged += FocusTextBoxWhenVisible;
        }

        /// <summary>
        /// Unsubscribes itself after the first successful focus, so later visibility changes do not
        /// pull focus back to the name box.
        /// </summary>
        private void FocusTextBoxWhenVisible(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (NameTextBox.IsVisible)
            {
                NameTextBox.Focus();
                NameTextBox.IsVisibleChanged -= FocusTextBoxWhenVisible;
            }
        }

        /// <summary>
        /// Runs after the base fills the text boxes, because section expansion and the nutrition
        /// controls read those boxes' text.
        /// </summary>
        protected override void UpdateFields()
        {
            base.UpdateFields();

            SourceUrlField.Text = Document.Data.SourceUrl;
            // The cookbook list is fetched again on every call rather than cached across updates.
            LoadCookbooks();
            // The null check keeps changes made to the draft during the page's life from being
            // overwritten when UpdateFields runs again.
            if (_nutritionDraft == null)
            {
                _nutritionDraft = RecipeDraft2.FromRecipeData(Document.Nutrition, Document.Data.NutritionalInfo);
                _nutritionEditor.CurrentRecipe = _nutritionDraft;
            }
            ExpandNonEmptySections(SectionPanelBar);
            ExpandNonEmptySections(DetailsPanelBar);
            UpdateNutritionParseView();
        }

        /// <summary>
        /// Derives every nutrition control from three inputs: whether the section is expanded,
        /// whether the draft is in calculated (NeedsReview) mode, and whether the raw text has
        /// content.
        /// </summary>
        private void UpdateNutritionParseView()
        {
            if (_nutritionDraft == null) return;

            _updatingNutritionView = true;
            try
            {
                bool expanded = NutritionItem.IsExpanded;
                bool calculated = _nutritionDraft.NeedsReview;
                string nutritionText = NutritionTextBox.Text;
                bool hasNutrition = nutritionText != null && StringExtensions.HasContent(nutritionText);

                // Header only changes bold state:
                NutritionHeader.FontWeight = expanded ? FontWeights.SemiBold : FontWeights.Normal;

                // Example: empty text always hides the button; collapsed with text shows it in
                // either mode; expanded with text shows it only in manual mode.
                CalculateButton.SetVisible(hasNutrition && (!expanded || !calculated));

                // Hidden only when the section is expanded in manual mode; shown when collapsed or
                // when expanded in calculated mode.
                ImportNutritionButton.SetVisible(!expanded || calculated);

                // Editing view
                NutritionButtonsPanel.SetVisible(expanded);
                ManualRadio.IsChecked = !calculated;
                CalculatedRadio.IsChecked = calculated;

                // Exactly one of the raw text box and the calculated editor is visible at any
                // time.
                NutritionTextBox.SetVisible(!calculated);

                NutritionScroller.SetVisible(calculated);
            }
            finally
            {
                _updatingNutritionView = false;
            }
        }

        private void NutritionExpanded(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            // Expanded events bubble up from nested items, so only the nutrition item itself
            // triggers a refresh.
            if (e.OriginalSource == NutritionItem) UpdateNutritionParseView();
        }

        private void NutritionSourceCheckBoxChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_updatingNutritionView || _nutritionDraft == null) return;

            // Both radio buttons share this handler, and the sender picks the mode:
            // CalculatedRadio turns calculated mode on, ManualRadio turns it off.
            _nutritionDraft.NeedsReview = ReferenceEquals(sender, CalculatedRadio);

            UpdateNutritionParseView();
        }

        /// <summary>
        /// Switches to calculated mode by parsing the raw nutrition text into the draft. It then
        /// reloads the fields editor from the draft before redrawing the controls.
        /// </summary>
        private void CaptureNutritionSourceCheckBoxChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            NutritionItem.IsExpanded = true;
            _nutritionDraft.NeedsReview = true;
            _nutritionDraft.FillFromText(NutritionTextBox.Text);
            _nutritionEditor.RefreshFromRecipe();
            UpdateNutritionParseView();
        }

        private async void ParseNutritionTextToIngredients(object sender, System.Windows.RoutedEventArgs e)
        {
            // Users not in premium mode get the purchase window instead of the dialog, and the
            // draft is left untouched.
            if (SubscriptionManager.Instance.CurrentMode != Paprika.Shared.Billing.PurchaseMode.Premium)
            {
                new PurchaseWindow(Stage.Second, false, SearchResultKind.Note, null, false)
                {
                    Owner = Window.GetWindow(this)
                }.Show();
                return;
            }

            // The dialog receives the ingredients text, the servings as the draft resolves them,
            // and the cached value keyed by the draft's notes.
            var prepNutritionSelector = new NutritionOverrideDialog(
                IngredientsTextBox.Text,
                _nutritionDraft.ResolveServings(ServingsTextBox.Text),
                _overrideCache.ValueOrDefault(_nutritionDraft.Notes), _overrideCache)
            {
                Owner = Window.GetWindow(this)
            };
            // HostRadWindow refers to the dialog while it is open and is cleared after it closes,
            // whether or not a result was applied.
            HostRadWindow = prepNutritionSelector;

            var applied = await prepNutritionSelector.ShowDialogAsync();
            // Only an accepted dialog with a result is merged into the draft; cancelling leaves
            // the draft as it was.
            if (applied == true && prepNutritionSelector.Result != null)
            {
                _nutritionDraft.MergeFrom(prepNutritionSelector.Result);
                NutritionItem.IsExpanded = true;
                _nutritionEditor.RefreshFromRecipe();
                UpdateNutritionParseView();
            }
            HostRadWindow = null;
        }

        private void LoadCookbooks()
        {
            _loadingCookbooks = true;
            _cookbooks = Stores.Cookbooks.FetchCookbooks().ToList();
            string currentCookbookUid = Document.Cookbook.Uid;
            // Each item is flagged when PurchaseAccess says that cookbook cannot be used given the
            // recipe's current cookbook.
            CookbookSelector.ItemsSource =
                _cookbooks.Select(book => new SelectableItem(book, book.DisplayName, !PurchaseAccess.CanUseCookbook(book.Uid, currentCookbookUid)))
                .ToList();
            string cookbookUid = Document.Data.CookbookUid;
            // A null CookbookUid means the recipe sits in the default cookbook, so the default
            // entry is searched for instead of a uid match.
            int index = cookbookUid != null ? _cookbooks.FindIndex(book => book.Uid == cookbookUid) : _cookbooks.FindIndex(book => book.IsDefault);
            // Example: with no match FindIndex gives -1, and Math.Max turns that into 0, the first
            // cookbook in the list.
            CookbookSelector.SelectedIndex = Math.Max(0, index);
            _loadingCookbooks = false;
        }

        /// <summary>
        /// Puts the selector back on the recipe's stored cookbook without fetching the list again;
        /// used after a refused or cancelled change.
        /// </summary>
        private void RestoreCookbookSelection()
        {
            _loadingCookbooks = true;

            string cookbookUid = Document.Data.CookbookUid;
            int index = cookbookUid != null ? _cookbooks.FindIndex(book => book.Uid == cookbookUid) : _cookbooks.FindIndex(book => book.IsDefault);

            CookbookSelector.SelectedIndex = Math.Max(0, index);
            _loadingCookbooks = false;
        }


        /// <remarks>Not using binding, so setting cookbook and category here:</remarks>
        private async void CookbookChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_loadingCookbooks) return;

            if (CookbookSelector.SelectedItem is not SelectableItem item
                || item.Item is not Paprika.Shared.Models.Cookbook cookbook) return;

            string recipeCookbook = Document.Data.CookbookUid;
            // The default cookbook is stored as a null uid, so the choice is mapped the same way
            // before comparing it with the recipe's value.
            string uid = cookbook.IsDefault ? null : cookbook.Uid;

            // Reselecting the recipe's current cookbook changes nothing.
            if (recipeCookbook == uid) return;

            // When the cookbook may not be used, the selector is reset instead of being left on a
            // cookbook the recipe is not in.
            if (!NavigationHelper.RequireCookbook(this, uid, Document.Cookbook.Uid))
            {
                RestoreCookbookSelection();  // Back to recipe state as it was
                return;
            }

            // Categories are carried over whenever the recipe has any; the choice dialog runs only
            // when some are missing from the target cookbook.
            bool hasCategories = Document.Categories.Count > 0;
            if (CookbookManager.Instance.HasMissingCategories(Document.Categories, cookbook))
            {
                var promotion = string.Format(Strings.CookbookChoiceText, cookbook.DisplayName);
                var dialog = await ChoiceDialog.ShowAsync(this, Strings.ChangeCookbook, promotion,
                    Strings.CopyCategories, Strings.DontCopyCategories, false);

                if (dialog == null)
                {
                    RestoreCookbookSelection(); return; // User cancel back to old state
                }
                // Answer 0, the first button, copies categories; any other answer leaves them
                // behind.
                hasCategories = dialog == 0;
            }

            Document.ChangeCookbook(cookbook, hasCategories);
            UpdateCategoriesLabel();
        }

        /// <summary>
        /// Clicking in the categories' text box.
        /// </summary>
        private void categories_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Handling the preview event keeps the text box from processing the click itself, so
            // the click only opens the categories picker.
            e.Handled = true;

            CategoriesClicked(sender, e);
        }

        private void categories_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Alt combinations arrive as Key.System with the real key in SystemKey, so that key is
            // unwrapped first to recognise Alt+Down.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            bool isAlt = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;

            // Enter, Space, F4 and Alt+Down open the picker; any other key passes through to the
            // text box.
            switch (key)
            {
                case Key.Enter:
                case Key.Space:
                case Key.F4:
                case var _ when isAlt && key == Key.Down:
                    e.Handled = true;
                    CategoriesClicked(sender, e); break;
            }
        }

        /// <summary>
        /// After the base copies the text fields, the source URL is written and, once the draft
        /// exists, the draft's nutrition too.
        /// </summary>
        protected override void UpdateRecipeFromTextFields()
        {
            base.UpdateRecipeFromTextFields();

            Document.Data.SourceUrl = SourceUrlField.Text;
            if (_nutritionDraft != null)
            {
                Document.Nutrition = _nutritionDraft.ToRecipeData();
            }
        }

        protected override async void SaveClicked(object sender, RoutedEventArgs e)
        {
            // A click while a save is already running is ignored.
            if (IsSaving)
            {
                return;
            }

            // For an existing recipe being edited, fields are copied first so GetCopyLabel sees
            // current values. A non-null label brings up a confirmation, and declining cancels the
            // save.
            if (IsEditable && Document.IsExisting)
            {
                UpdateRecipeFromTextFields();
                var report = Document.GetCopyLabel();
                if (report != null && !await UIElementExtensions.ConfirmAsync(this, report, Strings.ThumbnailPreviewText, Strings.CookbookCopyText, null))
                {
                    return;
                }
            }

            base.SaveClicked(sender, e);
        }

        private void ChangeRecipeClicked(object sender, RoutedEventArgs e)
        {
            // Pushes the current field values into the document before subscribers receive it
            // through RecipeChanged.
            UpdateRecipeFromTextFields();
            RecipeChanged.Invoke(this, Document);
        }

        private void PanelBarCollapsed(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            var panelBar = (Telerik.Windows.Controls.RadPanelBar)sender;
            var items = panelBar.Items.Cast<Telerik.Windows.Controls.RadPanelBarItem>().ToList();

            // Only collapsing the last open item triggers the logic below; other collapses leave
            // the bar as it is.
            bool hasExpanded = items.Any(i => i.IsExpanded);

            // Keep one section open once the last one has been collapsed
            if (!hasExpanded)
            {
                // Example: in the bar whose name matches the first looked-up name, collapsing its
                // last open item re-expands its first item; in the bar matching the second name,
                // the second item is re-expanded.
                if (panelBar.Name == ResourceStrings.Lookup(93598))
                {
                    items.First().IsExpanded = true;
                    return;
                }

                if (panelBar.Name == ResourceStrings.Lookup(90711))
                {
                    items[1].IsExpanded = true;
                }
            }
        }

        /// <summary>
        /// Opens each known section only when it has content and closes it otherwise; items with
        /// other names keep their state.
        /// </summary>
        private void ExpandNonEmptySections(Telerik.Windows.Controls.RadPanelBar panelBar)
        {
            foreach (var item in panelBar.Items.Cast<Telerik.Windows.Controls.RadPanelBarItem>().ToList())
            {
                string name = item.Name;
                if (name == ResourceStrings.Lookup(90690))
                {
                    string ingredients = IngredientsTextBox.Text;
                    item.IsExpanded = ingredients != null && StringExtensions.HasContent(ingredients);
                }
                else if (name == ResourceStrings.Lookup(90736))
                {
                    string nutrition = NutritionTextBox.Text;
                    bool hasNutritionText = nutrition != null && StringExtensions.HasContent(nutrition);
                    // Nutrition also opens when the document holds non-empty nutrition data, even
                    // if the raw text is empty.
                    item.IsExpanded = hasNutritionText || (Document.Nutrition != null && !Document.Nutrition.IsEmpty);
                }
                else if (name == ResourceStrings.Lookup(167690))
                {
                    string description = DescriptionTextBox.Text;
                    item.IsExpanded = description != null && StringExtensions.HasContent(description);
                }
                else if (name == ResourceStrings.Lookup(167738))
                {
                    string directions = DirectionsTextBox.Text;
                    item.IsExpanded = directions != null && StringExtensions.HasContent(directions);
                }
                else if (name == ResourceStrings.Lookup(167886))
                {
                    string notes = NotesTextBox.Text;
                    item.IsExpanded = notes != null && StringExtensions.HasContent(notes);
                }
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // Hides the edit grid and shows the details view, which shares the page's album view
            // model.
            EditGrid.Visibility = Visibility.Collapsed;
            DetailsView.Visibility = Visibility.Visible;
        }

        // MARK: Image clips

        /// <summary>
        /// Applies corner radius to recipe images' RectangleGeometry:
        /// </summary>
        private void ApplyImageCornerRadius()
        {
            if (PhotoImage != null)
            {
                // Removing the handler before adding it keeps exactly one subscription even if
                // Loaded fires more than once.
                PhotoImage.SizeChanged -= ImgRecipeThumbSizeChanged;
                PhotoImage.SizeChanged += ImgRecipeThumbSizeChanged;
                applyClip(PhotoImage);
            }
            if (PlaceholderImage != null)
            {
                PlaceholderImage.SizeChanged -= ImgRecipeThumbSizeChanged;
                PlaceholderImage.SizeChanged += ImgRecipeThumbSizeChanged;
                applyClip(PlaceholderImage);
            }
        }

        private void ImgRecipeThumbSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is Image img)
            {
                applyClip(img);
            }
        }

        /// <summary>
        /// Example: a 200 by 150 image gets a 200 by 150 rectangle clip with corners rounded by 6
        /// units; a zero width or height, as before layout, clears the clip.
        /// </summary>
        private void applyClip(Image img)
        {
            double w = img.ActualWidth;
            double h = img.ActualHeight;
            if (w > 0 && h > 0)
            {
                img.Clip = new System.Windows.Media.RectangleGeometry(
                    new Rect(0, 0, w, h), ImageCornerRadius, ImageCornerRadius);
            }
            else
            {
                img.Clip = null;
            }
        }
    }
}
