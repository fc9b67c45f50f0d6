/*
 * Code-behind for a split recipe page. On load it subscribes the category list to the cookbook
 * host's item selection and restores the content grid's column widths. On window close it saves
 * those widths under the same layout key.
 */
using System.ComponentModel;
using System.Windows;

namespace Recipes;

/// <summary>
/// Interaction logic for RecipeSplitPage.xaml
/// </summary>
public partial class RecipeSplitPage : ViewBase {
	public RecipeSplitPage() {
		InitializeComponent();
		AutomationExtensions.SetAutomationId(CategoryList, ResourceStrings.Lookup(70523));
		AutomationExtensions.SetAutomationId(Splitter, ResourceStrings.Lookup(70105));
	}

	protected override void ControlLoaded(object sender, RoutedEventArgs e) {
		base.ControlLoaded(sender, e);
		CategoriesView.CookbookHost.ItemSelected += CategoryList.CategorySelected;
		LayoutStateManager.Instance.RestoreColumnWidths(LayoutStateManager.Key.RecipesSplitViewState, ContentGrid);
	}

	protected override void WindowClosing(object sender, CancelEventArgs e) {
		base.WindowClosing(sender, e);
		LayoutStateManager.Instance.SaveColumnWidths(LayoutStateManager.Key.RecipesSplitViewState, ContentGrid);
	}
}
