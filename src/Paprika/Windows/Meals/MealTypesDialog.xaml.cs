/*
 * Dialog hosting the meal types list, whose add button opens an empty EditMealTypeDialog owned by
 * this window.
 */
using System.Windows;
using Telerik.Windows.Controls;

namespace Paprika.Windows.Meals
{
	/// <summary>
	/// Interaction logic for MealTypesDialog.xaml
	/// </summary>
	public partial class MealTypesDialog : Window
	{
		public MealTypesDialog()
		{
			InitializeComponent();
		}

		private void AddType_Click(object e, RoutedEventArgs f)
		{
			new EditMealTypeDialog
			{
				Owner = this
			}.ShowDialog();
		}
	}
}
