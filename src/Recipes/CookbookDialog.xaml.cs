/*
 * Hosts a cookbook picker in a dialog: purchase opens a purchase window or adds a cookbook, OK
 * stores and publishes the selected cookbook, and a context menu checks and applies the sort
 * order.
 */
using System.Windows;
using Paprika.Shared.Models;
using Telerik.Windows.Controls;

namespace Recipes;

/// <summary>Interaction logic for CookbookDialog.xaml</summary>
public partial class CookbookDialog : DialogWindow {

	public CookbookDialog() {
		InitializeComponent();

		AutomationExtensions.SetAutomationId(PurchaseButton, "CreateCookbookDialog.NewCookbook");
		AutomationExtensions.SetAutomationId(CancelButton, "CreateCookbookDialog.OK");
		AutomationExtensions.SetAutomationId(CookbookPicker, "CreateCookbookDialog.Panel");

		Configure(Strings.Cookbooks, 400, 450);
	}

	private void OnPurchaseClick(object sender, RoutedEventArgs e) {
		// Without access, a purchase window owned by this dialog is shown non-modally and no
		// cookbook is added.
		if (!PurchaseAccess.HasAccess(SearchResultKind.Cookbooks)) {
			new PurchaseWindow(Stage.Second, false, SearchResultKind.Cookbooks, null, false) {
				Owner = this
			}.Show();
			return;
		}
		CookbookPicker.AddCookbook();
	}

	private void OnOkClick(object sender, RoutedEventArgs e) {
		// When nothing or a non-cookbook is selected, the dialog still closes with a true result,
		// but the setting is left unchanged and nothing is published.
		if (CookbookPicker.CookbookTree.SelectedItem is Cookbook selected) {
			AppSettings2.SelectedCookbook2 = selected.Uid;
			MessageBus.Instance.Publish(new CookbookHolder(selected));
		}
		DialogResult = true;
		Close();
	}

	private void OnCancelClick(object sender, RoutedEventArgs e) {
		DialogResult = false;
		Close();
	}

	private void OnMenuOpened(object sender, RoutedEventArgs e) {
		var myMenu = (RadContextMenu)sender;
		var menuGroupItem = (RadMenuGroupItem)myMenu.Items[0];
		var sortOrder = (ItemGrouping)AppSettings2.CookbookSortOrder2;
		// Each item's Tag holds its grouping; only items whose Tag matches the stored sort order
		// end up checked, so the marks follow the setting each time the menu opens.
		for (var i = 0; i < menuGroupItem.Items.Count; i++) {
			var item = (RadMenuItem)menuGroupItem.Items[i];
			var itemOrder = (ItemGrouping)item.Tag;
			item.IsChecked = sortOrder == itemOrder;
		}
	}

	private void OnMenuItemClick(object sender, RoutedEventArgs e) {
		var menuItem = (RadMenuItem)sender;
		CookbookPicker.ApplyFilter((ItemGrouping)menuItem.Tag);
	}
}
