/*
 * Provides a dialog for choosing a recipe from an embedded category panel. OK stores the panel
 * list's selected item in SelectedRecipe, which is null if nothing is selected or the item is not
 * a Recipe4, and closes with a true result. Cancel closes with false and leaves SelectedRecipe
 * unchanged.
 */
using System.Windows;

namespace Recipes;

public partial class RecipePickerDialog : DialogWindow
{
    public Recipe4? SelectedRecipe { get; set; }

    public RecipePickerDialog()
    {
        this.InitializeComponent();

        AutomationExtensions.SetAutomationId(this.CancelButton, ResourceStrings.Lookup(95314));
        AutomationExtensions.SetAutomationId(this.CategoryPanel, ResourceStrings.Lookup(95300));
        AutomationExtensions.SetAutomationId(this.OkButton, ResourceStrings.Lookup(95348));
        this.Configure(Strings.StockLevelText, 420, 600);
    }

    private void OnOkClicked(object sender, RoutedEventArgs e)
    {
        this.SelectedRecipe = this.CategoryPanel.CategoryListBox.SelectedItem as Recipe4;
        this.DialogResult = true;
        this.Close();
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        this.DialogResult = false;
        this.Close();
    }
}
