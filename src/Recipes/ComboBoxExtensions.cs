/*
 * Treats a RadComboBox as a two-way choice: index 0 counts as selected, false selects index 1
 * rather than clearing, and no selection reads as false.
 */
using Telerik.Windows.Controls;

namespace Recipes
{
    public static class ComboBoxExtensions
    {
        public static bool IsFirstItemSelected(this RadComboBox comboBox)
        {
            return comboBox.SelectedIndex == 0;
        }

        public static void SetFirstItemSelected(this RadComboBox comboBox, bool selected)
        {
            comboBox.SelectedIndex = selected ? 0 : 1;
        }
    }
}
