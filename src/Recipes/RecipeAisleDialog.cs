/*
 * Lets the user pick one shopping list (an Aisle2 subscription) and whether to include quantities.
 * The caller sets IsEditMode before showing the dialog, and after a true DialogResult it reads
 * SelectedAisle and IncludeQuantity. Unavailable lists are reverted through the same flag and
 * previous-index handling used in the ingredient editor.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;

namespace Recipes;

/// <summary>
/// Interaction logic for RecipeAisleDialog.xaml
/// </summary>
public partial class RecipeAisleDialog : DialogWindow
{
	List<Aisle2> shoppingLists;
	bool selectNotifyComboBox;
	// remember the last selected entry so an unavailable selection can be
	// reverted instead of being shown as selected
	int previousShoppingListIndex;

	/// <summary>
	/// Read only in WindowLoaded, so it must be set before the window loads to choose the header
	/// and OK text.
	/// </summary>
	public bool IsEditMode { get; set; }

	public Aisle2 SelectedAisle
	{
		// Indexes shoppingLists by the combo position, so it is valid only after WindowLoaded and
		// while an entry is selected, as a true result guarantees.
		get { return shoppingLists[AisleCombo.SelectedIndex]; }
	}

	public bool IncludeQuantity
	{
		get
		{
			return IncludeQuantityCheck.IsChecked.GetValueOrDefault();
		}
	}

	public RecipeAisleDialog()
	{
		InitializeComponent();

		AutomationExtensions.SetAutomationId(CancelButton, ResourceStrings.Lookup(83247));
		AutomationExtensions.SetAutomationId(IncludeQuantityCheck, ResourceStrings.Lookup(82963));
		AutomationExtensions.SetAutomationId(OkButton, ResourceStrings.Lookup(83006));

		Configure(Strings.SkuText, 350, 0);
	}

	protected override void WindowLoaded(object sender, RoutedEventArgs e)
	{
		base.WindowLoaded(sender, e);

		Header = IsEditMode ? Strings.ParLevelText : Strings.SkuText;
		OkButton.Content = IsEditMode ? Strings.CountText : Strings.RatioText;

		Aisle2 targetItem = PantryService.Instance.GetSelectedLocationOrDefault();
		shoppingLists = Stores.Subscriptions.FetchSubscriptions().ToList();
		selectNotifyComboBox = true;
		// Availability is checked with a null location here.
		AisleCombo.ItemsSource = shoppingLists.Select(v => new SelectableItem(v, v.DisplayName, !PurchaseAccess.CanUseRecipe(v, null))).ToList();
		// FindIndex returns -1 when the default location is not among the subscriptions, leaving
		// nothing selected.
		AisleCombo.SelectedIndex = shoppingLists.FindIndex(v => v.Id == targetItem.Id);
		previousShoppingListIndex = AisleCombo.SelectedIndex;
		selectNotifyComboBox = false;

		// Starts from the stored app setting each time the dialog loads.
		IncludeQuantityCheck.IsChecked = AppSettings2.TransferPantryQuantity2;
	}

	void ShoppingListComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (selectNotifyComboBox)
		{
			return;
		}

		SelectableItem item = AisleCombo.SelectedItem as SelectableItem;

		if (item == null)
		{
			return;
		}

		if (item.IsVisible)
		{
			// entry is not available: open the related screen and restore the previous selection
			NavigationHelper.ShowDestination(this, SearchResultKind.Step);
			selectNotifyComboBox = true;
			AisleCombo.SelectedIndex = previousShoppingListIndex;
			selectNotifyComboBox = false;
		}
		else
		{
			previousShoppingListIndex = AisleCombo.SelectedIndex;
		}
	}

	private void ok_Click(object sender, RoutedEventArgs e)
	{
		// Keeps the dialog open with no selection, so SelectedAisle is never read at index -1
		// after a true result.
		if (AisleCombo.SelectedIndex < 0)
		{
			return;
		}

		DialogResult = true;

		Close();
	}

	private void cancelButton_Click(object sender, RoutedEventArgs e)
	{
		DialogResult = false;

		Close();
	}
}
