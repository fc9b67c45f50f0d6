/*
 * Modal dialog around the recipe picker control. Save reports the picked recipe through Recipe and
 * closes with a true result, and Cancel closes with false.
 */
#region

using System.Windows;
using System.Windows.Controls;
using Recipe = Recipes.Recipe4;
using Paprika.Windows.Base;
using Telerik.Windows.Controls;

#endregion

namespace Paprika.Windows.Meals {
	public partial class ChooseRecipeDialog {
		public Recipe Recipe { get; set; }

		public ChooseRecipeDialog() {
			InitializeComponent();
		}

		private void SaveButtonClick(object sender, RoutedEventArgs e) {
			// Null when nothing is selected.
			Recipe = RecipesControl.RecipesListBox.SelectedItem as Recipe;
			DialogResult = true;
		}

		private void CancelButtonClick(object sender, RoutedEventArgs e) {
			DialogResult = false;
		}
	}
}
