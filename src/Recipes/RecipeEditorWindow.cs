/*
 * Edits a search query as a tree of groups whose terms are either single conditions or nested
 * subgroups, plus an optional sort field and direction, and manages a list of saved searches. All
 * editable state lives in the SearchEditor view model. UI handlers write into it and then call the
 * matching Refresh methods to bring the controls back in line. Any structural change rebuilds the
 * whole condition tree through RebuildConditions, while plain value edits only refresh the primary
 * button. Apply stores ViewModel.ToQuery() in Result and closes with a true DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Automation;

namespace Recipes;

public partial class RecipeEditorWindow : DialogWindow {
    /// <summary>
    /// Holds every editable value shown by the window; created once in the constructor from the
    /// query passed in, which may be null.
    /// </summary>
    private SearchEditor viewModel;
    /// <summary>
    /// Set only by OnApplyClick, so it stays null when the dialog is cancelled or closed any other
    /// way.
    /// </summary>
    private SearchQuery? result;
    /// <summary>
    /// True only while RefreshSortControls assigns SelectedIndex values. OnCategoryChanged and
    /// OnVisibilityChanged check it so they ignore the SelectionChanged events raised by those
    /// assignments.
    /// </summary>
    private bool isRefreshingSort;

    public SearchEditor ViewModel {
        get {
            return viewModel;
        }
        private set {
            viewModel = value;
        }
    }

    public SearchQuery? Result {
        get {
            return result;
        }
        private set {
            result = value;
        }
    }

    /// <summary>
    /// The view model is created before InitializeComponent. Automation ids are set afterwards
    /// because the named controls only exist once InitializeComponent has run.
    /// </summary>
    public RecipeEditorWindow(SearchQuery? query = null) {
        Configure(Strings.WholeText, 720, 640);
        MinWidth = 640;
        MinHeight = 480;
        ViewModel = new SearchEditor(query);
        InitializeComponent();
        AutomationExtensions.SetAutomationId(cancelButton, ResourceStrings.Lookup(68368));
        AutomationExtensions.SetAutomationId(nameTextBox, ResourceStrings.Lookup(68388));
        AutomationExtensions.SetAutomationId(ingredientsListBox, ResourceStrings.Lookup(68566));
        AutomationExtensions.SetAutomationId(primaryButton, ResourceStrings.Lookup(68546));
        AutomationExtensions.SetAutomationId(visibilityComboBox, ResourceStrings.Lookup(68593));
        AutomationExtensions.SetAutomationId(categoryComboBox, ResourceStrings.Lookup(68502));
    }

    protected override void WindowLoaded(object sender, System.Windows.RoutedEventArgs e) {
        base.WindowLoaded(sender, e);
        // Index 0 is the Strings.UploadsText entry, meaning no sort; index i above 0 maps to
        // AllFields[i - 1]. RefreshSortControls and OnCategoryChanged both rely on this offset of
        // one.
        categoryComboBox.ItemsSource = new[] { Strings.UploadsText }.Concat(FieldExtensions.AllFields.Select(key => FieldExtensions.GetTitle(key))).ToList();
        // Index 0 means descending and index 1 means ascending, as OnVisibilityChanged maps them.
        visibilityComboBox.ItemsSource = new[] { Strings.PrintCopiesText, Strings.PrintOrientationText };
        // Runs after both ItemsSource assignments because it selects items by index in those
        // lists.
        RefreshSortControls();
        RefreshNamePanel();
        RefreshSavedList();
        RebuildConditions();
    }

    private void RefreshNamePanel() {
        // The name panel is visible only for a saved search. The text box is written only when it
        // differs, which avoids a needless TextChanged round trip back into ViewModel.Name.
        namePanel.Visibility = ViewModel.IsSaved ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        if (nameTextBox.Text != ViewModel.Name) {
            nameTextBox.Text = ViewModel.Name;
        }
    }

    private void OnNameTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) {
        // Writes through on every keystroke because primary button enablement depends on HasName
        // and IsDirty.
        ViewModel.Name = nameTextBox.Text;
        RefreshPrimaryButton();
    }

    private void RefreshSortControls() {
        isRefreshingSort = true;
        // Example: a sort on the field at AllFields index 2 selects item 3, and no sort selects 0.
        // A field missing from AllFields gives IndexOf -1, which also selects 0.
        categoryComboBox.SelectedIndex = ViewModel.SinceDate.HasValue ? FieldExtensions.AllFields.IndexOf(ViewModel.SinceDate.Value.Field) + 1 : 0;
        // Only an existing ascending sort (Descending == false) selects 1. No sort, a descending
        // sort or a null direction all select 0.
        visibilityComboBox.SelectedIndex = ViewModel.SinceDate?.Descending == false ? 1 : 0;
        visibilityComboBox.Visibility = ViewModel.SinceDate.HasValue ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        isRefreshingSort = false;
    }

    private void OnCategoryChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
        if (isRefreshingSort) {
            return;
        }
        int selectedIndex = categoryComboBox.SelectedIndex;
        // Example: picking item 3 sorts on AllFields[2] with a null direction, which
        // RefreshSortControls then shows as index 0. Picking item 0 clears the sort and collapses
        // the direction box.
        ViewModel.SinceDate = selectedIndex <= 0 ? null : new SortOrder2(FieldExtensions.AllFields[selectedIndex - 1], null);
        RefreshSortControls();
        RefreshPrimaryButton();
    }

    private void OnVisibilityChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
        // Direction changes are ignored while no sort field is chosen.
        if (isRefreshingSort || !ViewModel.SinceDate.HasValue) {
            return;
        }
        // Index 0 stores Descending = true and index 1 stores false, keeping the chosen field.
        ViewModel.SinceDate = new SortOrder2(ViewModel.SinceDate.Value.Field, visibilityComboBox.SelectedIndex == 0);
        RefreshPrimaryButton();
    }

    private void RefreshSavedList() {
        // Clearing ItemsSource first makes the list box re-read Entries even when it is the same
        // collection instance as before.
        ingredientsListBox.ItemsSource = null;
        ingredientsListBox.ItemsSource = ViewModel.Entries;
        // With zero entries the empty-state text replaces the list.
        bool hasEntries = ViewModel.Entries.Count > 0;
        ingredientsListBox.Visibility = hasEntries ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        emptyIngredientsText.Visibility = hasEntries ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        RefreshPrimaryButton();
        BuildListContextMenu();
    }

    private void RefreshPrimaryButton() {
        primaryButton.Content = ViewModel.IsSaved ? Strings.HandfulText : Strings.DashText;
        // An unsaved search can always be saved, because saving asks for a name. A saved one can
        // be saved again only when it has changes and a name.
        primaryButton.IsEnabled = !ViewModel.IsSaved || (ViewModel.IsDirty && ViewModel.HasName);
    }

    private void BuildListContextMenu() {
        System.Windows.Controls.ContextMenu menu = new();
        System.Windows.Controls.MenuItem renameItem = new System.Windows.Controls.MenuItem(){Header = Strings.CookbookNameText};
        System.Windows.Controls.MenuItem renameMenuItem = renameItem;
        renameMenuItem.Click += OnRenameMenuClick;
        menu.Items.Add(renameMenuItem);
        System.Windows.Controls.MenuItem deleteItem = new System.Windows.Controls.MenuItem(){Header = Strings.MarinadeText};
        System.Windows.Controls.MenuItem deleteMenuItem = deleteItem;
        deleteMenuItem.Click += OnDeleteMenuClick;
        menu.Items.Add(deleteMenuItem);
        ingredientsListBox.ContextMenu = menu;
    }

    /// <summary>
    /// Returns null when nothing is selected or the selected item is not a SavedSearch.
    /// </summary>
    private SavedSearch? GetSelectedSearch() {
        return ingredientsListBox.SelectedItem as SavedSearch;
    }

    /// <summary>
    /// Loads a saved search over the current edits after the user confirms. Every panel is
    /// refreshed because LoadFrom can change the name, sort and criteria. Refusing the confirmation
    /// leaves everything unchanged.
    /// </summary>
    private async void OnListDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) {
        SavedSearch? search = GetSelectedSearch();
        if (search == null) {
            return;
        }
        string message = string.Concat(string.Format(Strings.RangeText, search.Name), ResourceStrings.Lookup(67871), Strings.MinAmountText);
        if (!await UIElementExtensions.ConfirmAsync(this, message, Strings.PinchText, Strings.CookbookUnlockText, null)) {
            return;
        }
        ViewModel.LoadFrom(search);
        RefreshNamePanel();
        RefreshSortControls();
        RefreshPrimaryButton();
        RebuildConditions();
    }

    /// <summary>
    /// The dialog is awaited inside an async void method, so callers return before the rename
    /// happens. A null, empty or whitespace answer leaves the name as it was. Unlike
    /// OnPrimaryButtonClick, the new name is passed on untrimmed.
    /// </summary>
    private async void RenameSearch(SavedSearch search) {
        string? newName = await InputDialog.ShowAsync(this, Strings.ToTasteText, search.Name, null);
        if (!string.IsNullOrWhiteSpace(newName)) {
            ViewModel.Rename(search, newName);
            RefreshNamePanel();
            RefreshSavedList();
        }
    }

    /// <summary>
    /// Saving needs PurchaseAccess for SearchResultKind.Difficulty. Without it, a non-modal
    /// purchase window owned by this dialog opens and nothing is saved.
    /// </summary>
    private async void OnPrimaryButtonClick(object sender, System.Windows.RoutedEventArgs e) {
        if (!PurchaseAccess.HasAccess(SearchResultKind.Difficulty)) {
            new PurchaseWindow(Stage.Second, false, SearchResultKind.Difficulty, null, false) {Owner = this}.Show();
            return;
        }
        // An unsaved search first asks for a name, seeded with the current one. A blank answer
        // aborts, and a valid one is trimmed before being stored.
        if (!ViewModel.IsSaved) {
            string? name = await InputDialog.ShowAsync(this, Strings.ThirdText, ViewModel.Name, Strings.ExactText);
            if (string.IsNullOrWhiteSpace(name)) {
                return;
            }
            ViewModel.Name = name.Trim();
        }
        // A search that is already saved goes straight to Save under its current name.
        // RefreshSavedList also refreshes the primary button.
        ViewModel.Save();
        RefreshNamePanel();
        RefreshSavedList();
    }

    private void OnApplyClick(object sender, System.Windows.RoutedEventArgs e) {
        Result = ViewModel.ToQuery();
        DialogResult = new System.Nullable<bool>(true);
        Close();
    }

    private void OnCancelClick(object sender, System.Windows.RoutedEventArgs e) {
        DialogResult = new System.Nullable<bool>(false);
        Close();
    }

    /// <summary>
    /// The root group gets a null delete action, so it never shows a delete button. The primary
    /// button is refreshed because structural edits change the dirty state.
    /// </summary>
    private void RebuildConditions() {
        ingredientsPanel.Children.Clear();
        ingredientsPanel.Children.Add(BuildGroup(ViewModel.Criteria, null));
        RefreshPrimaryButton();
    }

    /// <summary>
    /// Builds one group recursively: a header with an All/Any combo (index 0 All, 1 Any), the add
    /// menu and an optional delete button, then a body indented 18 pixels per level holding the
    /// group's terms.
    /// </summary>
    private System.Windows.UIElement BuildGroup(Group2 group, System.Action? onDelete) {
        System.Windows.Controls.StackPanel container = new System.Windows.Controls.StackPanel();
        System.Windows.Controls.StackPanel header = new System.Windows.Controls.StackPanel{Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 2, 0, 2)};
        header.Children.Add(new System.Windows.Controls.TextBlock{Text = Strings.PrintFooterText, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 6, 0)});
        Telerik.Windows.Controls.RadComboBox logicComboBox = new Telerik.Windows.Controls.RadComboBox{ItemsSource = new[] { Strings.DateValueText, Strings.ListValueText }, SelectedIndex = group.Logic == Group2.GroupLogic.All ? 0 : 1, MinWidth = 70};
        // The logic change is written straight into the group without a rebuild, because it does
        // not change the layout.
        logicComboBox.SelectionChanged += (sender, e) => {
            group.Logic = logicComboBox.SelectedIndex == 0 ? Group2.GroupLogic.All : Group2.GroupLogic.Any;
            RefreshPrimaryButton();
        };
        AutomationProperties.SetName(logicComboBox, Strings.PrintFooterText);
        header.Children.Add(logicComboBox);
        header.Children.Add(new System.Windows.Controls.TextBlock{Text = Strings.BooleanText, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(6, 0, 8, 0)});
        header.Children.Add(BuildAddMenu(group));
        if (onDelete != null) {
            header.Children.Add(RenderDeleteButton(onDelete, new System.Windows.Thickness(10, 0, 0, 0)));
        }
        container.Children.Add(header);
        System.Windows.Controls.StackPanel body = new System.Windows.Controls.StackPanel{Margin = new System.Windows.Thickness(18, 0, 0, 0)};
        // Iterates over a snapshot of Terms; removals happen later in click handlers, which
        // rebuild the tree anyway.
        foreach (Term term in group.Terms.ToList()) {
            if (term.HasClause) {
                body.Children.Add(BuildConditionRow(term.Clause, group, term));
            } else {
                // The delete action removes this subgroup's term from its parent group. Each
                // iteration captures its own term, because foreach variables are fresh per
                // iteration.
                body.Children.Add(BuildGroup(term.Group, () => {
                    group.Terms.Remove(term);
                    RebuildConditions();
                }));
            }
        }
        container.Children.Add(body);
        return container;
    }

    /// <summary>
    /// Builds the add menu: five disabled headings, each followed by its fields, then a separator
    /// and an item that adds an empty All subgroup. Picking a field appends a condition with that
    /// field's first comparison and default value, closes the drop-down and rebuilds.
    /// </summary>
    private System.Windows.UIElement BuildAddMenu(Group2 group) {
        Telerik.Windows.Controls.RadDropDownButton addButton = new Telerik.Windows.Controls.RadDropDownButton {Content = ResourceStrings.Lookup(68211), FontWeight = System.Windows.FontWeights.Bold, Foreground = System.Windows.Media.Brushes.Green, Padding = new System.Windows.Thickness(8, 0, 8, 2)};
        AutomationProperties.SetName(addButton, Strings.CookbookRevisionText);
        Telerik.Windows.Controls.RadContextMenu menu = new Telerik.Windows.Controls.RadContextMenu {FontWeight = System.Windows.FontWeights.Normal};

        void AddTagGroup(string title, IEnumerable<RecipeColumn> fields) {
            menu.Items.Add(new Telerik.Windows.Controls.RadMenuItem {Header = title, IsEnabled = false, FontWeight = System.Windows.FontWeights.SemiBold});
            foreach (RecipeColumn field in fields) {
                Telerik.Windows.Controls.RadMenuItem fieldItem = new Telerik.Windows.Controls.RadMenuItem {Header = RecipeExtensions.GetTitle(field)};
                fieldItem.Click += (sender, e) => {
                    // FirstOrDefault gives the enum's default value when GetOptions returns no
                    // comparisons.
                    RecipeFilterFlags comparison = RecipeExtensions.GetOptions(field).FirstOrDefault();
                    group.Terms.Add(new Term(new Condition(field, comparison, RecipeExtensions.CreateDefaultValue(field))));
                    addButton.IsOpen = false;
                    RebuildConditions();
                };
                menu.Items.Add(fieldItem);
            }
        }

        AddTagGroup(Strings.CookbookTitleText, RecipeExtensions.TextFields);
        AddTagGroup(Strings.MaxAmountText, RecipeExtensions.NumericFields);
        AddTagGroup(Strings.StepSizeText, RecipeExtensions.DateFields);
        AddTagGroup(Strings.NumericText, RecipeExtensions.ListFields);
        AddTagGroup(Strings.PhotoCaptionText, RecipeExtensions.MediaFields);
        menu.Items.Add(new Telerik.Windows.Controls.RadMenuItem {IsSeparator = true});
        Telerik.Windows.Controls.RadMenuItem groupItem = new Telerik.Windows.Controls.RadMenuItem {Header = Strings.TextualText};
        Telerik.Windows.Controls.RadMenuItem addGroupItem = groupItem;
        addGroupItem.Click += (sender, e) => {
            group.Terms.Add(new Term(new Group2(Group2.GroupLogic.All, null)));
            addButton.IsOpen = false;
            RebuildConditions();
        };
        menu.Items.Add(addGroupItem);
        addButton.DropDownContent = menu;
        return addButton;
    }

    /// <summary>
    /// Shared by groups (left margin 10) and condition rows (left margin 4). The caller's action
    /// decides what gets removed.
    /// </summary>
    private System.Windows.UIElement RenderDeleteButton(System.Action onDelete, System.Windows.Thickness margin) {
        System.Windows.Controls.Button deleteButton = new System.Windows.Controls.Button(){Content = ResourceStrings.Lookup(72634), FontWeight = System.Windows.FontWeights.Bold, Foreground = System.Windows.Media.Brushes.Red, Padding = new System.Windows.Thickness(8, 0, 8, 2), Margin = margin, VerticalAlignment = System.Windows.VerticalAlignment.Center};
        AutomationProperties.SetName(deleteButton, Strings.MarinadeText);
        deleteButton.Click += (sender, e) => onDelete();
        return deleteButton;
    }

    /// <summary>
    /// Text fields are checkable and multi-select, and the menu stays open while they are toggled.
    /// Every other category is single-select and closes the drop-down. Both kinds rebuild so the
    /// button label and the comparison and value editors match the new field.
    /// </summary>
    private System.Windows.UIElement BuildFieldPicker(Condition condition) {
        Telerik.Windows.Controls.RadDropDownButton pickerButton = new Telerik.Windows.Controls.RadDropDownButton {Content = RecipeExtensions.JoinFieldTitles(condition), MinWidth = 120, Margin = new System.Windows.Thickness(0, 0, 6, 0), DropDownIndicatorVisibility = System.Windows.Visibility.Visible};
        Telerik.Windows.Controls.RadContextMenu menu = new Telerik.Windows.Controls.RadContextMenu();

        void AddTagOptions(string title, IEnumerable<RecipeColumn> fields, bool allowMultiple) {
            menu.Items.Add(new Telerik.Windows.Controls.RadMenuItem {Header = title, IsEnabled = false, FontWeight = System.Windows.FontWeights.SemiBold});
            foreach (RecipeColumn field in fields) {
                bool isSelected = condition.Fields.Contains(field);
                // Only multi-select items can show a check mark.
                Telerik.Windows.Controls.RadMenuItem fieldItem = new Telerik.Windows.Controls.RadMenuItem {Header = RecipeExtensions.GetTitle(field), IsCheckable = allowMultiple, IsChecked = allowMultiple & isSelected, StaysOpenOnClick = allowMultiple};
                fieldItem.Click += (sender, e) => {
                    if (allowMultiple) {
                        ToggleField(condition, field);
                    } else {
                        SetSingleField(condition, field);
                    }
                    if (!allowMultiple) {
                        pickerButton.IsOpen = false;
                    }
                    RebuildConditions();
                };
                menu.Items.Add(fieldItem);
            }
        }

        AddTagOptions(Strings.CookbookTitleText, RecipeExtensions.TextFields, true);
        AddTagOptions(Strings.MaxAmountText, RecipeExtensions.NumericFields, false);
        AddTagOptions(Strings.StepSizeText, RecipeExtensions.DateFields, false);
        AddTagOptions(Strings.NumericText, RecipeExtensions.ListFields, false);
        AddTagOptions(Strings.PhotoCaptionText, RecipeExtensions.MediaFields, false);
        pickerButton.DropDownContent = menu;
        return pickerButton;
    }

    /// <summary>
    /// When the condition's current field is a text field, this adds or removes the clicked field
    /// but refuses to remove the last one. Example: TextFields [A, B, C] with selection [C];
    /// toggling A gives [A, C], and toggling C on [C] does nothing. A non-text current field is
    /// replaced outright via SetSingleField.
    /// </summary>
    private void ToggleField(Condition condition, RecipeColumn field) {
        if (RecipeExtensions.TextFields.Contains(condition.Field)) {
            List<RecipeColumn> fields = new List<RecipeColumn>(condition.Fields);
            if (fields.Contains(field)) {
                if (fields.Count == 1) {
                    return;
                }
                fields.Remove(field);
            } else {
                fields.Add(field);
            }
            // Rebuilding in TextFields order keeps the selection order independent of click order.
            condition.Fields = RecipeExtensions.TextFields.Where(fields.Contains).ToList();
        } else {
            SetSingleField(condition, field);
        }
    }

    /// <summary>
    /// Re-picking the field a condition already uses alone is a no-op, so its comparison and value
    /// survive. Any other pick resets both to the new field's first comparison and default value.
    /// </summary>
    private void SetSingleField(Condition condition, RecipeColumn field) {
        if (condition.Fields.Count == 1 && condition.Field == field) {
            return;
        }
        condition.Field = field;
        condition.Comparison = RecipeExtensions.GetOptions(field).FirstOrDefault();
        condition.Value = RecipeExtensions.CreateDefaultValue(field);
    }

    /// <summary>
    /// A row holds the field picker, the comparison combo, any value editors and a delete button
    /// that removes this term from its group.
    /// </summary>
    private System.Windows.UIElement BuildConditionRow(Condition condition, Group2 group, Term term) {
        System.Windows.Controls.WrapPanel row = new System.Windows.Controls.WrapPanel{Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 3, 0, 3)};
        row.Children.Add(BuildFieldPicker(condition));
        List<RecipeFilterFlags> comparisons = RecipeExtensions.GetOptions(condition.Field).ToList();
        // Math.Max falls back to the first comparison when the current one is missing from the
        // field's options.
        Telerik.Windows.Controls.RadComboBox comparisonComboBox = new Telerik.Windows.Controls.RadComboBox{ItemsSource = comparisons.Select(option => RecipeExtensions.GetDisplayTitle(option)).ToList(), SelectedIndex = Math.Max(0, comparisons.IndexOf(condition.Comparison)), MinWidth = 110, Margin = new System.Windows.Thickness(0, 0, 6, 0)};
        AutomationProperties.SetName(comparisonComboBox, RecipeExtensions.JoinFieldTitles(condition));
        comparisonComboBox.SelectionChanged += (sender, e) => {
            // SelectedIndex is -1 when the selection is cleared; that case is ignored.
            if (comparisonComboBox.SelectedIndex < 0) {
                return;
            }
            RecipeFilterFlags previous = condition.Comparison;
            condition.Comparison = comparisons[comparisonComboBox.SelectedIndex];
            RefreshPrimaryButton();
            // A rebuild is needed only when the editor shape changes: the comparison starts or
            // stops taking a value, or it enters or leaves Drink, which edits two range bounds.
            // Otherwise refreshing the button is enough.
            if (RecipeExtensions.HasValueOption(previous) != RecipeExtensions.HasValueOption(condition.Comparison) || previous == RecipeFilterFlags.Drink || condition.Comparison == RecipeFilterFlags.Drink) {
                if (condition.Comparison == RecipeFilterFlags.Drink && condition.Value.Kind != FilterValue.FilterValueKind.Range) {
                    // Entering Drink turns a single number into a range with both bounds equal, so
                    // 10 becomes (10, 10).
                    condition.Value = FilterValue.FromRange(condition.Value.PrimaryNumber, condition.Value.PrimaryNumber);
                } else if (previous == RecipeFilterFlags.Drink && condition.Value.Kind == FilterValue.FilterValueKind.Range) {
                    // Leaving Drink keeps only the lower bound, so (20, 40) becomes 20.
                    condition.Value = FilterValue.FromNumber(condition.Value.RangeBounds.Item1);
                }
                RebuildConditions();
            }
        };
        row.Children.Add(comparisonComboBox);
        foreach (System.Windows.UIElement editor in BuildValueEditors(condition)) {
            row.Children.Add(editor);
        }
        row.Children.Add(RenderDeleteButton(() => {
            group.Terms.Remove(term);
            RebuildConditions();
        }, new System.Windows.Thickness(4, 0, 0, 0)));
        return row;
    }

    private IEnumerable<System.Windows.UIElement> BuildValueEditors(Condition condition) {
        List<System.Windows.UIElement> editors = [];
        // Comparisons that take no value get no editor at all.
        if (!RecipeExtensions.HasValueOption(condition.Comparison)) {
            return editors;
        }
        // Minimal fields get a text box, or a fixed combo for Difficulty. Basic fields get one or
        // two number inputs plus an optional hint. Categories and Cookbooks share a list button.
        switch (RecipeFieldInfo.GetKind(condition.Field)) {
        case RecipeSubset.Minimal:
            if (condition.Field == RecipeColumn.Difficulty) {
                List<string> difficultyOptions = new List<string>{ResourceStrings.Lookup(70832), ResourceStrings.Lookup(70829), ResourceStrings.Lookup(77757)};
                // The combo shows mapped display strings, but the condition stores the raw option
                // string at the same index.
                Telerik.Windows.Controls.RadComboBox difficultyComboBox = new Telerik.Windows.Controls.RadComboBox{ItemsSource = difficultyOptions.Select(Strings.MapSpecialValueToKey).ToList(), SelectedIndex = Math.Max(0, difficultyOptions.IndexOf(condition.Value.TextOrEmpty)), MinWidth = 100, Margin = new System.Windows.Thickness(0, 0, 6, 0)};
                AutomationProperties.SetName(difficultyComboBox, Strings.Difficulty);
                // A value that is not text or not one of the options is reset to option 0,
                // matching the combo's fallback index so the UI and the model agree.
                if (condition.Value.Kind != FilterValue.FilterValueKind.Text || (!difficultyOptions.Contains(condition.Value.TextOrEmpty))) {
                    condition.Value = FilterValue.FromText(difficultyOptions[0]);
                }
                difficultyComboBox.SelectionChanged += (sender, e) => {
                    if (difficultyComboBox.SelectedIndex >= 0) {
                        condition.Value = FilterValue.FromText(difficultyOptions[difficultyComboBox.SelectedIndex]);
                        RefreshPrimaryButton();
                    }
                };
                editors.Add(difficultyComboBox);
            } else {
                System.Windows.Controls.TextBox valueTextBox = new System.Windows.Controls.TextBox(){Text = condition.Value.TextOrEmpty, MinWidth = 160, VerticalContentAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 6, 0)};
                AutomationProperties.SetName(valueTextBox, Strings.PrintPreviewText);
                valueTextBox.TextChanged += (sender, e) => { condition.Value = FilterValue.FromText(valueTextBox.Text); RefreshPrimaryButton(); };
                editors.Add(valueTextBox);
            }
            break;
        case RecipeSubset.Basic:
            if (condition.Comparison == RecipeFilterFlags.Drink) {
                (double lower, double upper) = condition.Value.RangeBounds;
                editors.Add(BuildNumberInput(condition, lower, value => condition.Value = FilterValue.FromRange(value, condition.Value.RangeBounds.Item2)));
                editors.Add(new System.Windows.Controls.TextBlock{Text = Strings.SortDescText, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 6, 0)});
                editors.Add(BuildNumberInput(condition, upper, value => condition.Value = FilterValue.FromRange(condition.Value.RangeBounds.Item1, value)));
            } else {
                editors.Add(BuildNumberInput(condition, condition.Value.PrimaryNumber, value => condition.Value = FilterValue.FromNumber(value)));
            }
            string? hint = RecipeExtensions.GetHint(condition.Field);
            if (hint != null) {
                editors.Add(new System.Windows.Controls.TextBlock{Text = hint, VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = System.Windows.Media.Brushes.Gray, Margin = new System.Windows.Thickness(0, 0, 6, 0)});
            }
            break;
        case RecipeSubset.Categories:
        case RecipeSubset.Cookbooks:
            editors.Add(BuildListButton(condition));
            break;
        }
        return editors;
    }

    private System.Windows.UIElement BuildNumberInput(Condition condition, double value, System.Action<double> onChanged) {
        // Inputs are whole numbers from 0 up. The step is 1 for Rating and Servings and 5
        // otherwise, and Rating is also capped at 5.
        Telerik.Windows.Controls.RadNumericUpDown numericUpDown = new Telerik.Windows.Controls.RadNumericUpDown{Value = value, Minimum = 0, IsInteger = true, SmallChange = condition.Field == RecipeColumn.Rating || condition.Field == RecipeColumn.Servings ? 1 : 5, Width = 120, Margin = new System.Windows.Thickness(0, 0, 6, 0)};
        if (condition.Field == RecipeColumn.Rating) {
            numericUpDown.Maximum = 5;
        }
        AutomationProperties.SetName(numericUpDown, Strings.PrintPreviewText);
        // A cleared input reports null, which GetValueOrDefault turns into 0.
        numericUpDown.ValueChanged += (sender, e) => { onChanged(numericUpDown.Value.GetValueOrDefault()); RefreshPrimaryButton(); };
        return numericUpDown;
    }

    private System.Windows.UIElement BuildListButton(Condition condition) {
        System.Windows.Controls.Button listButton = new System.Windows.Controls.Button{Padding = new System.Windows.Thickness(8, 2, 8, 2), Margin = new System.Windows.Thickness(0, 0, 6, 0), MaxWidth = 260};

        // Shows the sorted items joined with a separator, or the all-categories or all-cookbooks
        // placeholder when empty. It is called after each value change, so it also refreshes the
        // primary button.
        void RefreshButtonText() {
            List<string> items = RecipeExtensions.SortedItemsFor(condition.Value.ItemsOrEmpty, condition.Field);
            string placeholder = condition.Field == RecipeColumn.Categories ? Strings.AllCategories : Strings.AllCookbooks;
            listButton.Content = new System.Windows.Controls.TextBlock{Text = items.Count > 0 ? string.Join(ResourceStrings.Lookup(67918), items) : placeholder, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis};
            RefreshPrimaryButton();
        }

        RefreshButtonText();
        listButton.Click += async (sender, e) => {
            if (condition.Field == RecipeColumn.Categories) {
                ChooseCategoriesWindow picker = new ChooseCategoriesWindow(Priority.Medium);
                picker.Filter = CookbookSelection.OfMany(null);
                picker.Selection = ToCategorySelection(condition.Value.ItemsOrEmpty);
                picker.Owner = this;
                // Only a true dialog result writes the picker's selection back. A false or null
                // result leaves the value as it was.
                if ((await picker.ShowDialogAsync()).GetValueOrDefault()) {
                    condition.Value = FilterValue.FromItems(FromCategorySelection(picker.Selection));
                    RefreshButtonText();
                }
            } else {
                ShowCookbookMenu(listButton, condition, RefreshButtonText);
            }
        };
        return listButton;
    }

    /// <summary>
    /// Uids are resolved with FindByName, dropping unknown ones and those whose Status matches the
    /// looked-up resource string. Zero matches gives RecipeFilter2.All, one gives that category
    /// alone, and more give the list, because the picker's Selection takes all three shapes.
    /// </summary>
    private object ToCategorySelection(List<string> uids) {
        List<RecipeCategory> categories = uids.Select(uid => Stores.RecipeCategories.FindByName(uid)).Where(category => category != null && category.Status != ResourceStrings.Lookup(68142)).ToList();
        if (categories.Count == 0) {
            return RecipeFilter2.All;
        }
        if (categories.Count == 1) {
            return categories[0];
        }
        return categories;
    }

    /// <summary>
    /// The reverse mapping: one category gives its uid, a list gives all their uids, and any other
    /// object, RecipeFilter2.All included, gives an empty list.
    /// </summary>
    private List<string> FromCategorySelection(object selection) {
        RecipeCategory? category = selection as RecipeCategory;
        if (category != null) {
            return new List<string> {category.Uid};
        }
        List<RecipeCategory>? categories = selection as List<RecipeCategory>;
        if (categories != null) {
            return categories.Select(item => item.Uid).ToList();
        }
        return new List<string>();
    }

    /// <summary>
    /// One checkable item per cookbook from the store. The menu stays open on click so several can
    /// be toggled, and each toggle stores a new items value and calls onChanged to update the
    /// button text. The menu opens at the button without being attached to it.
    /// </summary>
    private void ShowCookbookMenu(System.Windows.Controls.Button button, Condition condition, System.Action onChanged) {
        System.Windows.Controls.ContextMenu menu = new System.Windows.Controls.ContextMenu();
        foreach (Paprika.Shared.Models.Cookbook cookbook in Stores.Cookbooks.FetchCookbooks()) {
            // Copied into a local so each item's handlers keep their own id.
            string cookbookId = cookbook.Uid;
            System.Windows.Controls.MenuItem cookbookItem = new System.Windows.Controls.MenuItem {Header = cookbook.DisplayName, IsCheckable = true, IsChecked = condition.Value.ItemsOrEmpty.Contains(cookbookId), StaysOpenOnClick = true};
            System.Windows.Controls.MenuItem menuItem = cookbookItem;
            menuItem.Checked += (sender, e) => {
                List<string> ids = condition.Value.ItemsOrEmpty;
                // The guard keeps a cookbook id from being stored twice.
                if (!ids.Contains(cookbookId)) {
                    ids.Add(cookbookId);
                }
                condition.Value = FilterValue.FromItems(ids);
                onChanged();
            };
            menuItem.Unchecked += (sender, e) => {
                List<string> ids = condition.Value.ItemsOrEmpty;
                ids.Remove(cookbookId);
                condition.Value = FilterValue.FromItems(ids);
                onChanged();
            };
            menu.Items.Add(menuItem);
        }
        menu.PlacementTarget = button;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Acts only when a SavedSearch is selected in the list.
    /// </summary>
    private void OnRenameMenuClick(object sender, System.Windows.RoutedEventArgs e) {
        SavedSearch? search = GetSelectedSearch();
        if (search != null) {
            RenameSearch(search);
        }
    }

    /// <summary>
    /// After deleting the selected search, the name panel and the saved list are both refreshed to
    /// match the view model.
    /// </summary>
    private void OnDeleteMenuClick(object sender, System.Windows.RoutedEventArgs e) {
        SavedSearch? search = GetSelectedSearch();
        if (search != null) {
            ViewModel.Delete(search);
            RefreshNamePanel();
            RefreshSavedList();
        }
    }
}
