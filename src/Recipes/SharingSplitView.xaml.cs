using System.Windows;
using Recipes;

/// <summary>
/// Left pane of the sharing section: the account's family members and open invites from
/// EmptyStateViewModel, with its empty-state texts; the view model reports the results of the
/// context-menu actions back through IUserNotifier.
/// </summary>
public partial class SharingSplitView : ViewBase<EmptyStateViewModel>, IUserNotifier
{
	public SharingSplitView()
	{
		InitializeComponent();
	}

	protected override void ControlLoaded(object sender, RoutedEventArgs e)
	{
		base.ControlLoaded(sender, e);
		viewModel.Alerts = this;
		Fetch();
	}

	/// <summary>
	/// Members offer their own entry, invites the other two; the menu stays closed on empty space.
	/// </summary>
	private void MemberMenu_Opened(object sender, RoutedEventArgs e)
	{
		object item = MemberList.SelectedItem;
		UIElementExtensions.SetVisible(MemberItemsMenuItem, item is FamilyMember);
		UIElementExtensions.SetVisible(RestoreMenuItem, item is IngredientGroup2);
		UIElementExtensions.SetVisible(ProductsMenuItem, item is IngredientGroup2);
		MemberMenu.IsOpen = item is FamilyMember || item is IngredientGroup2;
	}

	private void MemberItemsMenuItem_Click(object sender, RoutedEventArgs e)
	{
		viewModel.LoadGroupItemsAsync((FamilyMember)MemberList.SelectedItem);
	}

	private void RestoreMenuItem_Click(object sender, RoutedEventArgs e)
	{
		viewModel.RestoreAccountAsync((IngredientGroup2)MemberList.SelectedItem);
	}

	private void ProductsMenuItem_Click(object sender, RoutedEventArgs e)
	{
		viewModel.LoadProductsAsync((IngredientGroup2)MemberList.SelectedItem);
	}

	public void ShowPremiumRequired()
	{
		new PurchaseWindow(Stage.None, false, null, null, false) { Owner = Window.GetWindow(this) }.Show();
	}

	public void ShowAlert(string title, string message)
	{
		UIElementExtensions.ShowWarning(this, message, title);
	}

	public void ShowError(string message)
	{
		UIElementExtensions.ShowMessage(this, message);
	}
}
