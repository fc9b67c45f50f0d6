/*
 * Flags every selected group with the inverse of the menu item's checked state, which was set from
 * the clicked row when the menu was built.
 */
using System.Windows;
using Telerik.Windows.Controls;

namespace Recipes
{
    public partial class GroceryListPage
    {
        private void ToggleBoolProperty(object sender, RoutedEventArgs e)
        {
            var cb = (RadMenuItem)sender;
            foreach (var item in GetSelectedGroceries())
                item.IsFlagged = !cb.IsChecked;
        }
    }
}
