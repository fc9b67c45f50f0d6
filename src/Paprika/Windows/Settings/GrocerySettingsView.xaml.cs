using System.Windows;
using System.Windows.Controls;
using Paprika.Windows.Base;
using Paprika.Windows.Groceries;
using Paprika.Windows.Utility;

namespace Paprika.Windows.Settings
{
	/// <summary>
	/// Interaction logic for GrocerySettingsView.xaml
	/// </summary>
	public partial class GrocerySettingsView : BaseControl, ISettingsView
	{
		public GrocerySettingsView()
		{
			InitializeComponent();
		}

		protected override void ControlLoaded(object sender, RoutedEventArgs e)
		{
			base.ControlLoaded(sender, e);
			ConsolidateIngredientsComboBox.SetSelected(PaprikaSettings.GroceryListConsolidation);
			ShowRecipeNamesComboBox.SetSelected(PaprikaSettings.GroceryListShowRecipes);
		}


		/// <summary>
		/// Nothing to do here; each option is stored when its selection changes.
		/// </summary>
		public void SaveSettings()
		{

		}

		/// <summary>
		/// Setting Owner keeps the dialog above the settings window; ShowDialog blocks until the
		/// dialog closes.
		/// </summary>
		private void ConfigureAislesButton_OnClick(object sender, RoutedEventArgs e)
		{
			var win = new GroceryAislesDialog
			{
				Owner = Window.GetWindow(this)
			};
			win.ShowDialog();
		}

		#region Events

		private void ConsolidateIngredientsComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var show = ConsolidateIngredientsComboBox.GetSelected();
			// Returning when the value equals the stored one keeps the load-time SetSelected calls
			// from storing it again or sending a message.
			if (show == PaprikaSettings.GroceryListConsolidation)
				return;

			PaprikaSettings.GroceryListConsolidation = show;
			global::Recipes.MessageBus.Instance.Publish(new SettingsChangedMessage(PaprikaSettings.Key.GroceryListConsolidation),
				PaprikaSettings.Key.GroceryListConsolidation);
		}

		private void ShowRecipeNamesComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var show = ShowRecipeNamesComboBox.GetSelected();
			if (show == PaprikaSettings.GroceryListShowRecipes)
				return;

			PaprikaSettings.GroceryListShowRecipes = show;
			// The token is the key of the setting that changed, so only listeners registered for
			// that key receive it.
			global::Recipes.MessageBus.Instance.Publish(new SettingsChangedMessage(PaprikaSettings.Key.GroceryListConsolidation),
				PaprikaSettings.Key.GroceryListShowRecipes);
		}
		#endregion
	}
}
