/*
 * A dialog that hosts the menus list and reports the chosen menu. Add raises MenuSelected with the
 * list's selected item, which is null when nothing is selected or the item is not a MealPlan, and
 * closes with DialogResult true. Cancel closes with false and raises nothing.
 */
using System;
using System.Windows;

using Paprika.Windows.Base;
using Menu = Recipes.MealPlan;

namespace Paprika.Windows.Meals
{
    /// <summary>
    /// Interaction logic for ChooseMealMenuDialog.xaml
    /// </summary>
    public partial class ChooseMealMenuDialog : BaseWindow
    {
        #region Variables

        public event EventHandler<Menu> MenuSelected;

        #endregion

        public ChooseMealMenuDialog()
        {
            InitializeComponent();
        }

        private void OnAddButton_Click(object e, RoutedEventArgs f)
        {
            var menu = MenusControl.ListBox.SelectedItem as Menu;

            // The event is raised before DialogResult is set, so subscribers run while the dialog
            // is still open.
            MenuSelected?.Invoke(this, menu);

            DialogResult = true;
        }

        private void OnCancel_Click(object e, RoutedEventArgs f)
        {
            DialogResult = false;
        }
    }
}
