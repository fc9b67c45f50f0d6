/*
 * Shows the grocery list settings: two combo boxes loaded from AppSettings2, where the first item
 * means true, and a button that opens the aisles dialog. Each combo box stores its setting as soon
 * as its selection changes and publishes the setting's key on the MessageBus when the value
 * actually differs. This is why SaveSettings has nothing to do.
 */
using System.Windows;
using System.Windows.Controls;
using Paprika.Windows.Base;
using Paprika.Windows.Groceries;
using Recipes;

namespace Paprika.Windows.Settings
{
	/// <summary>
	/// Interaction logic for GrocerySettingsView.xaml
	/// </summary>
	public partial class GrocerySettingsView : BaseControl, ISettingsStore
	{
		public GrocerySettingsView()
		{
			InitializeComponent();
		}

		protected override void ControlLoaded(object sender, RoutedEventArgs e)
		{
			base.ControlLoaded(sender, e);
			ConsolidateIngredientsComboBox.SetFirstItemSelected(AppSettings2.GroceryListConsolidation2);
			ShowRecipeNamesComboBox.SetFirstItemSelected(AppSettings2.GroceryListShowRecipes2);
		}


		public void SaveSettings()
		{

		}

		private void ConfigureAislesButton_OnClick(object sender, RoutedEventArgs e)
		{
			// Owner is the window that hosts this control, so the modal dialog opens over it;
			// ShowDialog blocks until the dialog closes.
			var win = new GroceryAislesDialog
			{
				Owner = Window.GetWindow(this)
			};
			win.ShowDialog();
		}

		#region Events

		private void ConsolidateIngredientsComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var show = ConsolidateIngredientsComboBox.IsFirstItemSelected();
			// An unchanged value returns before anything is stored or published.
			if (show == AppSettings2.GroceryListConsolidation2)
				return;

			AppSettings2.GroceryListConsolidation2 = show;
			global::Recipes.MessageBus.Instance.Publish(new KeyHolder(AppSettings2.Key.GroceryListConsolidation),
				AppSettings2.Key.GroceryListConsolidation);
		}

		private void ShowRecipeNamesComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var show = ShowRecipeNamesComboBox.IsFirstItemSelected();
			if (show == AppSettings2.GroceryListShowRecipes2)
				return;

			AppSettings2.GroceryListShowRecipes2 = show;
			global::Recipes.MessageBus.Instance.Publish(new KeyHolder(AppSettings2.Key.GroceryListShowRecipes),
				AppSettings2.Key.GroceryListShowRecipes);
		}
		#endregion
	}
}
