/*
 * Code-behind for a category view whose add button handler calls AddNew on the CategoryTreeView
 * control.
 */
using System.Windows;
using Paprika.Windows.Base;

namespace Paprika.Windows.Categories
{
	/// <summary>
	/// Interaction logic for CategoriesView.xaml
	/// </summary>
	public partial class CategoriesView : BaseControl
	{
		public CategoriesView()
		{
			InitializeComponent();
		}

		private void AddCategory_Clicked(object sender, RoutedEventArgs e)
		{
			CategoryTreeView.AddNew();
		}
	}
}
