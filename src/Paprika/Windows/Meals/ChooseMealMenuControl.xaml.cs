/*
 * A control bound to MenusViewModel that runs the base load handling and then calls Fetch, so its
 * list is filled each time it loads; ChooseMealMenuDialog reads the chosen menu from its ListBox.
 */
using System.Windows;

using Paprika.Menus;
using Paprika.Windows.Base;

namespace Paprika.Windows.Meals
{
    /// <summary>
    /// Interaction logic for ChooseMealMenuControl.xaml
    /// </summary>
    public partial class ChooseMealMenuControl : BaseControl<MenusViewModel>
    {
        public ChooseMealMenuControl()
        {
            InitializeComponent();
        }

        protected override void ControlLoaded(object sender, RoutedEventArgs e)
        {
            base.ControlLoaded( sender, e );

            Fetch();
        }
    }
}
