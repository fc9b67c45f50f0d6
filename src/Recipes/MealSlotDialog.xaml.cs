/*
 * Dialog for adding or editing one meal plan entry. Mode decides the inputs: None shows a recipe
 * picker and a portion choice, while Recipe and Note show a free-text name. WindowLoaded fills the
 * day, portion and category lists from Plan and Meal, so both must be set before the window loads.
 * OnSave writes the inputs back, saves the category and the entry, and publishes an
 * ItemAssignment, with Shopping for a new entry and Custom for an existing one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Recipes;

/// <summary>
///     Interaktionslogik für MealSlotDialog.xaml
/// </summary>
public partial class MealSlotDialog : DialogWindow
{
    private List<ApiResponse> mealTypes;

    /// <summary>
    /// Used for a new entry: Meal stays null and the caller chooses the Mode.
    /// </summary>
    public MealSlotDialog(MealPlanEntry2.EntryKind mode)
    {
        this.InitializeComponent();
        this.SetAutomationIds();
        this.Configure(Strings.AverageText, 300, 0);
        this.Mode = mode;
    }

    public MealSlotDialog(MealPlanEntry2 meal)
    {
        // Field initializers run before this body, so this array replaces the initializer's list
        // and an edited entry is offered these portion labels instead.
        portionValues = new[] { "", ResourceStrings.Lookup(88661), ResourceStrings.Lookup(88601), ResourceStrings.Lookup(88595), ResourceStrings.Lookup(88591), ResourceStrings.Lookup(88587), ResourceStrings.Lookup(88583), ResourceStrings.Lookup(88579), ResourceStrings.Lookup(88639), ResourceStrings.Lookup(88635), ResourceStrings.Lookup(88633) };

        this.InitializeComponent();
        this.SetAutomationIds();

        this.Meal = meal;
        // Mode follows the entry: a linked recipe gives None, the ingredient flag gives Note, and
        // anything else gives Recipe.
        if (this.Meal.RecipeUid != null)
            this.Mode = MealPlanEntry2.EntryKind.None;
        else if (this.Meal.IsIngredient)
            this.Mode = MealPlanEntry2.EntryKind.Note;
        else
            this.Mode = MealPlanEntry2.EntryKind.Recipe;
    }

    public MealPlan Plan { get; set; }

    public MealPlanEntry2 Meal { get; set; }

    public MealPlanEntry2.EntryKind Mode { get; set; }

    public Recipe4 Recipe { get; set; }

    /// <summary>
    /// The empty first element lets the portion stay blank, which OnSave treats as no portion.
    /// </summary>
    private string[] portionValues = new[] { "", ResourceStrings.Lookup(82346), ResourceStrings.Lookup(82342), ResourceStrings.Lookup(89913), ResourceStrings.Lookup(89909), ResourceStrings.Lookup(89905), ResourceStrings.Lookup(89901), ResourceStrings.Lookup(89897), ResourceStrings.Lookup(88669), ResourceStrings.Lookup(88665), ResourceStrings.Lookup(88663) };

    private void SetAutomationIds()
    {
        AutomationExtensions.SetAutomationId(this.CancelButton, ResourceStrings.Lookup(82392));
        AutomationExtensions.SetAutomationId(this.PositionCombo, ResourceStrings.Lookup(82429));
        AutomationExtensions.SetAutomationId(this.NameTextBox, ResourceStrings.Lookup(82415));
        AutomationExtensions.SetAutomationId(this.PickRecipeButton, ResourceStrings.Lookup(82405));
        AutomationExtensions.SetAutomationId(this.OkButton, ResourceStrings.Lookup(82327));
        AutomationExtensions.SetAutomationId(this.PortionCombo, ResourceStrings.Lookup(82315));
        AutomationExtensions.SetAutomationId(this.MealTypeCombo, ResourceStrings.Lookup(82363));
    }

    protected override void WindowLoaded(object sender, RoutedEventArgs e)
    {
        base.WindowLoaded(sender, e);
        // The header tells editing apart from adding by whether Meal was given.
        this.Header = this.Meal != null ? Strings.SendFeedbackText : Strings.SendReportText;

        if (this.Mode == MealPlanEntry2.EntryKind.None)
            this.HeaderText.Text = Strings.ImageSizeText;
        else if (this.Mode == MealPlanEntry2.EntryKind.Recipe)
            this.HeaderText.Text = Strings.ImageHeightText;
        else if (this.Mode == MealPlanEntry2.EntryKind.Note)
            this.HeaderText.Text = Strings.TitlePlaceholderText;

        this.PickRecipeButton.Visibility = this.Mode == MealPlanEntry2.EntryKind.None ? Visibility.Visible : Visibility.Collapsed;
        this.NameTextBox.Visibility      = this.Mode == MealPlanEntry2.EntryKind.Recipe || this.Mode == MealPlanEntry2.EntryKind.Note ? Visibility.Visible : Visibility.Collapsed;
        UIElementExtensions.SetVisible(this.PortionLabel, this.Mode == MealPlanEntry2.EntryKind.None);
        UIElementExtensions.SetVisible(this.PortionCombo, this.Mode == MealPlanEntry2.EntryKind.None);
        this.PortionCombo.ItemsSource    = this.portionValues;

        // Without a Plan only one day is offered; a plan of 5 days gives the choices 1 to 5.
        long dayCount = this.Plan?.Days ?? 1;
        var days = Enumerable.Range(1, (int)dayCount).Select(x => (long)x).ToList();

        this.PositionCombo.ItemsSource = days;
        this.PositionCombo.SelectedIndex = 0;

        if (this.Meal != null)
        {
            if (this.Mode == MealPlanEntry2.EntryKind.Recipe || this.Mode == MealPlanEntry2.EntryKind.Note)
            {
                this.NameTextBox.Text = this.Meal.Name;
            }

            if (this.Meal.RecipeUid != null)
            {
                this.Recipe = Stores.MealGroupService.GetRecipeByUid(this.Meal.RecipeUid);
                this.PickRecipeButton.Content = this.Recipe?.DisplayName;
                this.PortionCombo.Text = this.Meal.Scale;
            }

            // Day counts from one, so Day 3 selects index 2.
            this.PositionCombo.SelectedIndex = (int)this.Meal.Day - 1;
        }

        // An existing entry keeps its own category, while a new one starts with the default; if no
        // category has that Uid, FindIndex gives -1, nothing is selected, and OnSave then returns
        // without saving.
        string typeUid = this.Meal?.TypeUid ?? CategoryRegistry.Instance.GetDefaultCategory()?.Uid;

        this.mealTypes = Stores.Devices.FetchAll();
        this.MealTypeCombo.ItemsSource = this.mealTypes;
        this.MealTypeCombo.SelectedIndex = this.mealTypes.FindIndex(x => x.Uid == typeUid);

        if (this.Mode == MealPlanEntry2.EntryKind.None)
        {
            // When picking a recipe, OK stays disabled until a recipe is known.
            this.OkButton.IsEnabled = this.Recipe != null;
        }

        if (this.Mode == MealPlanEntry2.EntryKind.Recipe || this.Mode == MealPlanEntry2.EntryKind.Note)
        {
            this.NameTextBox.Focus();
        }
    }

    /// <summary>
    /// Opens the picker owned by this dialog; only a confirmed result replaces the recipe, and a
    /// null pick disables OK and resets the button caption.
    /// </summary>
    private async void SelectRecipe(object sender, RoutedEventArgs e)
    {
        var window = new RecipePickerDialog
        {
            Owner = this
        };

        bool? dialogResult = await window.ShowDialogAsync();

        if (dialogResult == true)
        {
            this.Recipe = window.SelectedRecipe;
            this.OkButton.IsEnabled = this.Recipe != null;
            this.PickRecipeButton.Content = this.Recipe != null ? this.Recipe.DisplayName : Strings.StockLevelText;
        }
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Nothing is saved until a meal type is selected.
        if (this.MealTypeCombo.SelectedIndex < 0)
        {
            return;
        }

        ApiResponse mealType = this.mealTypes[this.MealTypeCombo.SelectedIndex];
        string name = this.NameTextBox.Text;

        MealPlanEntry2 meal = this.Meal;
        ListKind kind = ListKind.Custom;

        // A new entry is tied to the plan and takes its next order value, which also switches the
        // published kind to Shopping.
        if (meal == null)
        {
            meal = new MealPlanEntry2();
            meal.MenuUid = this.Plan.Uid;
            meal.OrderFlag = Stores.Images.NextId(this.Plan.Uid);
            kind = ListKind.Shopping;
        }

        // In None mode the name and RecipeUid come from the picked recipe; in the other modes the
        // typed name is used and the recipe link is cleared.
        meal.Name = this.Mode == MealPlanEntry2.EntryKind.None ? this.Recipe.DisplayName : name;
        meal.RecipeUid = this.Mode == MealPlanEntry2.EntryKind.None ? this.Recipe?.Uid : null;
        meal.TypeUid = mealType.Uid;
        meal.Day = this.PositionCombo.SelectedIndex + 1;
        meal.IsIngredient = this.Mode == MealPlanEntry2.EntryKind.Note;

        // A portion is kept only for a recipe-linked entry with non-empty text; otherwise any
        // earlier Scale is removed.
        if (meal.RecipeUid != null && !string.IsNullOrEmpty(this.PortionCombo.Text))
        {
            meal.Scale = this.PortionCombo.Text;
        }
        else
        {
            meal.Scale = null;
        }

        // The chosen category is saved before the entry that refers to it.
        Stores.Devices.Save(mealType);

        Stores.Images.Save(meal, true);
        MessageBus.Instance.Publish(new ItemAssignment(meal, kind, true), typeof(MealPlanEntry2));
        this.DialogResult = true;
        this.Close();
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        // Cancelling closes with a false result and saves nothing.
        this.DialogResult = false;
        this.Close();
    }
}
