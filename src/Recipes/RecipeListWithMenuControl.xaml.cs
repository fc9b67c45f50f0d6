/*
 * Provides a recipe list whose context menu and double-click pass the clicked recipe to
 * ParentHost.ApplyRecipeAsync. ControlLoaded maps its named controls onto the base before the base
 * load runs, like the category panel does. Each time the context menu opens, the apply item is
 * enabled only when the clicked item's data context is a Recipe4.
 */
using System.Windows;
using System.Windows.Input;
using Telerik.Windows.Controls;

namespace Recipes;

public partial class RecipeListWithMenuControl : RecipeListView
{
    public RecipeListWithMenuControl()
    {
        this.InitializeComponent();

        AutomationExtensions.SetAutomationId(this.CategoriesToggleButton, ResourceStrings.Lookup(95289));
        AutomationExtensions.SetAutomationId(this.CategoryListBox, ResourceStrings.Lookup(95448));
        AutomationExtensions.SetAutomationId(this.CategorySearchBox, ResourceStrings.Lookup(95433));
    }

    protected override void ControlLoaded(object sender, RoutedEventArgs e)
    {
        this.RecipeListBox = this.CategoryListBox;
        this.SearchBox = this.CategorySearchBox;
        this.CategoriesButton = this.CategoriesToggleButton;
        this.CategoryTitle = this.CategoriesTextBlock;
        base.ControlLoaded(sender, e);
    }

    private void OnContextMenuOpened(object sender, RoutedEventArgs e)
    {
        var recipe = ContextMenuExtensions.GetClickedDataContext<RadListBoxItem>(this.CategoryContextMenu) as Recipe4;
        this.ApplyCategoryMenuItem.IsEnabled = recipe is not null;
    }

    private void OnApplyCategoryClicked(object sender, RoutedEventArgs e)
    {
        var recipe = ContextMenuExtensions.GetClickedDataContext<RadListBoxItem>(this.CategoryContextMenu) as Recipe4;
        // Unlike the double-click path, this passes the recipe on without a null check; it relies
        // on the item having been disabled when no recipe was found.
        this.ParentHost?.ApplyRecipeAsync(recipe);
    }

    private void OnListDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var recipe = RoutedEventArgsExtensions.GetDataContextOfType<RadListBoxItem>(e) as Recipe4;
        // A double-click that is not on a list item holding a Recipe4 is ignored.
        if (recipe is not null) {
            this.ParentHost?.ApplyRecipeAsync(recipe);
        }
    }
}
