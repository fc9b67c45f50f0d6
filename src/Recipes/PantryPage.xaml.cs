/*
 * Hosts the item tree beside a print view. On load it routes ItemSelected to PrintView.SelectAisle
 * and restores the split grid's column widths, which WindowClosing saves under the same key.
 * CanPrint and Print forward to PrintView.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Recipes;

public partial class PantryPage : ViewBase, IPrintable
{
   

    public PantryPage()
    {
        InitializeComponent();
        AutomationExtensions.SetAutomationId(ItemPage, ResourceStrings.Lookup(85668));
     
    }

    protected override void ControlLoaded(object? sender, RoutedEventArgs e)
    {
        base.ControlLoaded(sender, e);
        ItemPage.ItemSelected += PrintView.SelectAisle;
        LayoutStateManager.Instance.RestoreColumnWidths(LayoutStateManager.Key.PantrySplitViewState, SplitViewGrid);
    }

    protected override void WindowClosing(object? sender, CancelEventArgs e)
    {
        base.WindowClosing(sender, e);
        LayoutStateManager.Instance.SaveColumnWidths(LayoutStateManager.Key.PantrySplitViewState, SplitViewGrid);
    }

    public bool CanPrint => PrintView.CanPrint;

    public void Print()
    {
        PrintView.Print();
    }
}
