/*
 * Edits one PantryItem in a dialog. The constructor keeps a reference to the item. WindowLoaded
 * copies the item's fields into the controls and fills the aisle and shopping-list combos.
 * ok_Click writes the control values back into that same object, saves it, publishes a message and
 * assigns the ingredient's aisle in the background. The selectNotifyComboBox flag stops the
 * selection handler from reacting while the code itself changes the shopping-list combo.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;

namespace Recipes;

/// <summary>
/// Interaction logic for IngredientEditWindow.xaml
/// </summary>
public partial class IngredientEditWindow : DialogWindow
{
	/// <summary>
	/// The object is changed in place by ok_Click, so the caller's reference sees the edits even
	/// though the dialog returns nothing else.
	/// </summary>
	PantryItem currentItem;

	public IngredientEditWindow(PantryItem currentItem)
	{
		InitializeComponent();

		AutomationExtensions.SetAutomationId(CancelButton, ResourceStrings.Lookup(83481));
		AutomationExtensions.SetAutomationId(IngredientText, ResourceStrings.Lookup(83511));
		AutomationExtensions.SetAutomationId(InStockCheck, ResourceStrings.Lookup(83495));
		AutomationExtensions.SetAutomationId(NotesText, ResourceStrings.Lookup(83647));
		AutomationExtensions.SetAutomationId(QuantityText, ResourceStrings.Lookup(83280));

		Configure(Strings.NewestText, 300, 0);

		this.currentItem = currentItem;
	}

	protected override void WindowLoaded(object sender, RoutedEventArgs e)
	{
		base.WindowLoaded(sender, e);

		IngredientText.Text = currentItem.Ingredient;
		QuantityText.Text = currentItem.Quantity;
		NotesText.Text = currentItem.Notes;
		InStockCheck.IsChecked = currentItem.InStock;
		PurchaseDatePicker.SelectedDate = currentItem.PurchaseDate;
		ExpirationDatePicker.SelectedDate = currentItem.ExpirationDate;

		// check if item is in stock based on quantity typed
		QuantityText.TextChanged += delegate
		{
			// Any null along this chain leaves q null and the check box untouched, so only a
			// parsed quantity changes it: 0 clears it and any positive value sets it.
			double? q = MethodBodyRewriter.Instance.RewriteMethodBody(QuantityText.Text ?? "", false)?.Ingredient?.Quantity?.ToDouble();

			if (q != null)
			{
				InStockCheck.IsChecked = q > 0;
			}
		};

		// Kept in a field so ok_Click can map RecipeCombo.SelectedIndex back to the same Aisle
		// instance.
		aisles = Stores.Identities.FetchAll().ToList();

		RecipeCombo.ItemsSource = aisles;

		int aindex = aisles.FindIndex(v => v.Uid == currentItem.AisleUid);

		// Falls back to the first aisle when the stored one is missing, or to -1 when the list is
		// empty, which ok_Click then rejects.
		RecipeCombo.SelectedIndex = aindex >= 0 ? aindex : aisles.Count > 0 ? 0 : -1;

		string list = currentItem.LocationUid;

		// use the default location if passed in a null or empty value
		if (string.IsNullOrEmpty(list))
		{
			Aisle2 y = PantryService.Instance.GetOrCreateDefaultLocation();
			list = y.Uid;
		}

		shoppingLists = Stores.Subscriptions.FetchSubscriptions().ToList();

		// Set while ItemsSource and SelectedIndex are assigned, so the initial selection is not
		// checked for availability or reverted.
		selectNotifyComboBox = true;

		// Availability is judged against the item's stored LocationUid, not the default location
		// substituted into list above.
		AisleCombo.ItemsSource = shoppingLists.Select(v => new SelectableItem(v, v.DisplayName, !PurchaseAccess.CanUseRecipe(v, currentItem.LocationUid))).ToList();

		int lindex = shoppingLists.FindIndex(v => v.Uid == list);

		if (lindex >= 0)
		{
			AisleCombo.SelectedIndex = lindex;
		}
		else
		{
			// default to the first entry
			AisleCombo.SelectedIndex = 0;
		}

		// Seeds the index the selection handler restores when an unavailable entry is picked.
		previousShoppingListIndex = AisleCombo.SelectedIndex;

		selectNotifyComboBox = false;
	}

	bool selectNotifyComboBox;
	// remember the last selected entry so an unavailable selection
	// can be reverted instead of being shown as selected
	int previousShoppingListIndex;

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
			// The flag keeps the reverting assignment from re-entering this handler.
			selectNotifyComboBox = true;
			AisleCombo.SelectedIndex = previousShoppingListIndex;
			selectNotifyComboBox = false;
		}
		else
		{
			previousShoppingListIndex = AisleCombo.SelectedIndex;
		}
	}

	List<Aisle> aisles;
	List<Aisle2> shoppingLists;

	private void ok_Click(object sender, RoutedEventArgs e)
	{
		Aisle wrapped = null;

		// Without a selection in both combos nothing is written and the dialog stays open.
		if (RecipeCombo.SelectedIndex < 0 || AisleCombo.SelectedIndex < 0)
		{
			return;
		}

		wrapped = aisles[RecipeCombo.SelectedIndex];
		Aisle2 location = shoppingLists[AisleCombo.SelectedIndex];

		currentItem.Quantity = QuantityText.Text;
		currentItem.Ingredient = IngredientText.Text;
		currentItem.Notes = NotesText.Text;
		currentItem.InStock = InStockCheck.IsChecked.GetValueOrDefault();
		currentItem.ExpirationDate = ExpirationDatePicker.SelectedDate;
		currentItem.HasExpiration = ExpirationDatePicker.SelectedDate != null;
		currentItem.PurchaseDate = PurchaseDatePicker.SelectedDate;
		currentItem.AisleUid = wrapped.Uid;
		currentItem.AisleName = wrapped.Name;
		currentItem.LocationUid = location.Uid;

		// The item is saved first, then an ItemAssignment is published for PantryItem, then the
		// aisle assignment runs on a thread-pool task that the dialog does not wait for.
		Stores.ItemLists.Save(currentItem, true);

		MessageBus.Instance.Publish(new ItemAssignment(currentItem, ListKind.Custom, true), typeof(PantryItem));

		Task.Run(delegate
			{
				// The lambda reads currentItem.Ingredient when the task runs, after the text was
				// copied in above.
				GroceryService.Instance.AssignIngredientAisle(currentItem.Ingredient, wrapped);
			}
		);

		DialogResult = true;

		Close();
	}

	private void cancelButton_Click(object sender, RoutedEventArgs e)
	{
		DialogResult = false;

		Close();
	}
}
