/*
 * Dialog window that hosts the tree page and is configured with Strings.MedianText and two numeric
 * arguments; its OK button opens and awaits a new RecipeDialog with no recipe set.
 */
using System.Windows;

namespace Recipes;

/// <summary>
/// 承载条目树的对话框。
/// </summary>
public partial class TreePickerDialog : DialogWindow
{
    public TreePickerDialog()
    {
        InitializeComponent();
        AutomationExtensions.SetAutomationId(okButton, ResourceStrings.Lookup(88437));
        AutomationExtensions.SetAutomationId(treePage, ResourceStrings.Lookup(88345));
        Configure(Strings.MedianText, 300, 400);
    }

    private async void OnOkClicked(object sender, RoutedEventArgs e)
    {
        await new RecipeDialog { Owner = Window.GetWindow(this) }.ShowDialogAsync();
    }
}
