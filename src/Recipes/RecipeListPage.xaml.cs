using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Recipes;

/// <summary>
/// Right pane of the sharing section: the items shared with the account, newest first, from
/// EmptyStateListViewModel. Scrolling to the end asks for older items; a double click imports the
/// chosen item.
/// </summary>
public partial class RecipeListPage : ViewBase<EmptyStateListViewModel>
{
	public RecipeListPage()
	{
		InitializeComponent();
	}

	protected override void ControlLoaded(object sender, RoutedEventArgs e)
	{
		base.ControlLoaded(sender, e);
		Fetch();
	}

	/// <summary>
	/// An empty page from the server sets HasLoadFailed, after which the end of the list asks no more.
	/// </summary>
	private void SharedList_ScrollChanged(object sender, ScrollChangedEventArgs e)
	{
		if (viewModel != null && !viewModel.IsLoading && !viewModel.HasLoadFailed && e.VerticalChange > 0 && e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight)
		{
			viewModel.LoadOlderItemsAsync();
		}
	}

	private async void SharedList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
	{
		if (viewModel?.SelectedItem == null)
		{
			return;
		}

		await new ImportProgressWindow
		{
			Mode = ImportProgressWindow.ImportMode.Import,
			Options = viewModel.SelectedItem,
			ImportedRecipes = viewModel.SelectedItem.Recipes,
			Owner = Window.GetWindow(this)
		}.ShowDialogAsync();
	}
}
