/*
 * Hosts the menus screen: once loaded it links the menu bar to the presenter, restores the split
 * view's column widths, and saves them again when the window closes. Printing is handed to the
 * presenter.
 */
using System.ComponentModel;

namespace Recipes;

public partial class MenusView : ViewBase, IPrintable
{
    public MenusView()
    {
        this.InitializeComponent();
        AutomationExtensions.SetAutomationId(this.MenuBar, ResourceStrings.Lookup(88177));
        AutomationExtensions.SetAutomationId(this.ContentPanel, ResourceStrings.Lookup(93474));
    }

    protected override void ControlLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        base.ControlLoaded(sender, e);

        // The bar's category choice and rollback drive the presenter, and the presenter reports
        // each created menu back to the bar.
        this.MenuBar.CategorySelectionChanged += this.MenuPresenter.SetMenu;
        this.MenuBar.Rollback += this.MenuPresenter.ClearMenu;

        this.MenuPresenter.MenuCreated += this.MenuBar.MenuCreated;

        LayoutStateManager.Instance.RestoreColumnWidths(LayoutStateManager.Key.MenusSplitViewState, this.RootGrid);
    }

    protected override void WindowClosing(object sender, CancelEventArgs e)
    {
        base.WindowClosing(sender, e);
        // Widths are saved under the same key that ControlLoaded restores from.
        LayoutStateManager.Instance.SaveColumnWidths(LayoutStateManager.Key.MenusSplitViewState, this.RootGrid);
    }

    /// <summary>
    /// Both the print check and the print call go to the presenter.
    /// </summary>
    public bool CanPrint
    {
        get
        {
            return this.MenuPresenter.CanPrint;
        }
    }

    public void Print()
    {
        this.MenuPresenter.Print();
    }
}
