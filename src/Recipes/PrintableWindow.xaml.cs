/*
 * View that links an aisle list to a print host and exposes that host's printing through
 * IPrintable. Once loaded, choosing an item in the list calls the host's SetStore, and the split
 * grid's column widths are restored under a fixed layout key; when the window closes they are
 * saved under the same key.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Linq;

namespace Recipes
{
    public partial class PrintableWindow : ViewBase, IPrintable
    {
        #region Event Handlers
        public PrintableWindow()
        {
            InitializeComponent();
            AutomationExtensions.SetAutomationId(AisleList, ResourceStrings.Lookup(92508));
        }

        protected override void ControlLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            base.ControlLoaded(sender, e);
            AisleList.ItemSelected += PrintHost.SetStore;
            LayoutStateManager.Instance.RestoreColumnWidths(LayoutStateManager.Key.GroceriesSplitViewState, SplitViewGrid);
        }

        protected override void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            base.WindowClosing(sender, e);
            LayoutStateManager.Instance.SaveColumnWidths(LayoutStateManager.Key.GroceriesSplitViewState, SplitViewGrid);
        }
        #endregion

        /// <summary>
        /// Both IPrintable members pass straight through to PrintHost.
        /// </summary>
        public bool CanPrint
        {
            get
            {
                return PrintHost.CanPrint;
            }
        }

        public void Print()
        {
            PrintHost.Print();
        }
    }
}
