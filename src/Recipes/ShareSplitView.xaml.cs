/*
 * Split-view window that restores its grid's column widths from saved layout state when loaded. It
 * saves them back under the same key while the window is closing, so the widths carry over to the
 * next opening.
 */
namespace Recipes;

using System.ComponentModel;
using System.Windows;
using System.Windows.Markup;

public partial class SharingSplitViewWindow : ViewBase, IComponentConnector
{
	public SharingSplitViewWindow()
	{
		InitializeComponent();
		
		AutomationExtensions.SetAutomationId(sharingView, ResourceStrings.Lookup(124723));
		AutomationExtensions.SetAutomationId(sharingPanel, ResourceStrings.Lookup(124709));
	}
	
	protected override void ControlLoaded(object sender, RoutedEventArgs e)
	{
		base.ControlLoaded(sender, e);
		
		LayoutStateManager.Instance.RestoreColumnWidths(LayoutStateManager.Key.SharingSplitViewState, splitViewGrid);
	}
	
	protected override void WindowClosing(object? sender, CancelEventArgs e)
	{
		base.WindowClosing(sender, e);
		
		LayoutStateManager.Instance.SaveColumnWidths(LayoutStateManager.Key.SharingSplitViewState, splitViewGrid);
	}
}
