/*
 * Provides a dialog for picking a meal from an embedded meal page. OK raises ItemChosen with the
 * list's selected item, which is null when nothing is selected or the item is not a MealPlan, and
 * then closes with a true result. Cancel closes with false and raises no event.
 */
using System;
using System.Windows;

namespace Recipes;

public partial class MealPickerDialog : DialogWindow
{
    public event EventHandler<MealPlan>? ItemChosen;

    public MealPickerDialog()
    {
        this.InitializeComponent();

        AutomationExtensions.SetAutomationId(this.CancelButton, ResourceStrings.Lookup(89454));
        AutomationExtensions.SetAutomationId(this.MealPage, ResourceStrings.Lookup(89373));
        this.Configure(Strings.StockWarningText, 300, 400);
    }

    private void OnOkClicked(object sender, RoutedEventArgs e)
    {
        var chosen = this.MealPage.MealListBox.SelectedItem as MealPlan;
        this.ItemChosen?.Invoke(this, chosen);
        this.DialogResult = true;
        this.Close();
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        this.DialogResult = false;
        this.Close();
    }
}
