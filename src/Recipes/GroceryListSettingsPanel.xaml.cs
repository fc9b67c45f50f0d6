/*
 * Binds two boolean grocery list settings to combo boxes. ControlLoaded selects each combo from
 * AppSettings2. Each selection handler writes its setting only when it differs and then publishes
 * a MessageBus notice keyed by that setting. A button handler opens an AddItemDialog owned by the
 * panel's window and discards its result.
 */
using System.Windows;
using System.Windows.Controls;

namespace Recipes;

public partial class GroceryListSettingsPanel : ViewBase, ISettingsStore
{
	public GroceryListSettingsPanel()
	{
		InitializeComponent();
	}

	protected override void ControlLoaded(object s, RoutedEventArgs e)
	{
		base.ControlLoaded(s, e);
		ComboBoxExtensions.SetFirstItemSelected(ConsolidationCombo, AppSettings2.GroceryListConsolidation2);
		ComboBoxExtensions.SetFirstItemSelected(ShowRecipesCombo, AppSettings2.GroceryListShowRecipes2);
	}

	/// <summary>
	/// Left empty: the handlers write their settings as the selection changes.
	/// </summary>
	public void SaveSettings()
	{
	}

	private async void BtnDisplayCacheSizeInfoClick(object sender, RoutedEventArgs e)
	{
		_ = await new AddItemDialog { Owner = Window.GetWindow(this) }.ShowDialogAsync();
	}

	private void ShoppingListConsolidationButtonClick(object s, SelectionChangedEventArgs e)
	{
		var value = ComboBoxExtensions.IsFirstItemSelected(ConsolidationCombo);
		// Skipping equal values avoids a redundant write and publish when the selection already
		// matches the stored setting.
		if (value != AppSettings2.GroceryListConsolidation2)
		{
			AppSettings2.GroceryListConsolidation2 = value;
			MessageBus.Instance.Publish(new KeyHolder(AppSettings2.Key.GroceryListConsolidation), AppSettings2.Key.GroceryListConsolidation);
		}
	}

	private void ShowReferencesClick(object s, SelectionChangedEventArgs e)
	{
		var value = ComboBoxExtensions.IsFirstItemSelected(ShowRecipesCombo);
		if (value != AppSettings2.GroceryListShowRecipes2)
		{
			AppSettings2.GroceryListShowRecipes2 = value;
			MessageBus.Instance.Publish(new KeyHolder(AppSettings2.Key.GroceryListShowRecipes), AppSettings2.Key.GroceryListShowRecipes);
		}
	}
}
