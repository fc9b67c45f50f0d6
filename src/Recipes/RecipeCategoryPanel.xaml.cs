/*
 * Provides a recipe category panel that connects its named XAML controls to the RecipeListView
 * base. ControlLoaded assigns the list, search box, toggle button and title before calling the
 * base, so the base's load logic finds them already set.
 */
using System.Windows;

namespace Recipes;

public partial class RecipeCategoryPanel : RecipeListView
{
    public RecipeCategoryPanel()
    {
        this.InitializeComponent();

        AutomationExtensions.SetAutomationId(this.CategoriesToggleButton, ResourceStrings.Lookup(86586));
        AutomationExtensions.SetAutomationId(this.CategoryListBox, ResourceStrings.Lookup(92561));
        AutomationExtensions.SetAutomationId(this.CategorySearchBox, ResourceStrings.Lookup(95705));
    }

    protected override void ControlLoaded(object sender, RoutedEventArgs e)
    {
        this.RecipeListBox = this.CategoryListBox;
        this.SearchBox = this.CategorySearchBox;
        this.CategoriesButton = this.CategoriesToggleButton;
        this.CategoryTitle = this.CategoriesTextBlock;
        base.ControlLoaded(sender, e);
    }
}
