/*
 * Recipe picker control that, once loaded, hands its own list box and search box to the inherited
 * recipe-list logic and routes category tree selections to it.
 */
#region

using System.Windows;
using System.Windows.Controls;
using Paprika.Shared;
using Paprika.Windows.Base;
using Telerik.Windows.Controls;

#endregion

namespace Paprika.Windows.Meals {
	public partial class ChooseRecipeControl {
		public ChooseRecipeControl() {
			InitializeComponent();
		}

		protected override void ControlLoaded(object sender, RoutedEventArgs e) {
			RecipeListBox = RecipesListBox;
			SearchBox = RecipesSearchBox;

			CategoryTreeView.CategorySelected += CategorySelected;

			base.ControlLoaded(sender, e);
		}
	}
}
