/*
 * Places the menus list (MenusView) beside a single-menu view (MenuView) and wires them together
 * on load. Selecting a menu loads it, an add request clears it into edit mode, and a newly saved
 * menu becomes the list's selection. Column widths are restored on load and saved on window
 * closing under the same LayoutStateManager key. Printing goes to MenuView.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

using Paprika.Windows.Base;
using Recipes;

namespace Paprika.Windows.Menus
{
    /// <summary>
    /// Interaction logic for MenusSplitView.xaml
    /// </summary>
    public partial class MenusSplitView : BaseControl, global::Recipes.IPrintable
    {
        #region Initialization

        public MenusSplitView()
        {
            InitializeComponent();
        }

        protected override void ControlLoaded( object sender, RoutedEventArgs e )
        {
            base.ControlLoaded( sender, e );

            MenusView.SelectedMenuChanged += MenuView.SelectedMenu_Changed;
            MenusView.AddMenuRequested += MenuView.SelectedMenuChanged_MenuDeleted;
            MenuView.MenuChanged  += MenusView.SetSelectedMenu;

            LayoutStateManager.Instance.RestoreColumnWidths(LayoutStateManager.Key.MenusSplitViewState, SplitView);
        }

        protected override void WindowClosing( object sender, CancelEventArgs e )
        {
            base.WindowClosing( sender, e );

            LayoutStateManager.Instance.SaveColumnWidths(LayoutStateManager.Key.MenusSplitViewState, SplitView);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Printing is allowed only when MenuView has a menu and its view model has loaded.
        /// </summary>
        public bool CanPrint => MenuView.CanPrint;

        public void Print()
        {
            MenuView.Print();
        }

        #endregion
    }
}
