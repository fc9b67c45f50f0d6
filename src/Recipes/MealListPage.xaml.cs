/*
 * Sets up the meal list page: on load it applies the saved menu sort order to the view model's
 * filter and then fetches the list.
 */
using System.Windows;

namespace Recipes;

public partial class MealListPage : ViewBase<MealListViewModel>
{
    public MealListPage()
    {
        this.InitializeComponent();

        AutomationExtensions.SetAutomationId(this.MealListBox, ResourceStrings.Lookup(81965));
    }

    protected override void ControlLoaded(object sender, RoutedEventArgs e)
    {
        base.ControlLoaded(sender, e);

        this.viewModel.Filter.Field = (CookbookSortKey)AppSettings2.MenuSortOrder2;

        this.Fetch();
    }
}
