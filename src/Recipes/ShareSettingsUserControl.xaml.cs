/*
 * Settings control that loads three AppSettings2 values into its inputs when loaded: a text field,
 * a two-option combo for a boolean flag and a combo of status titles. The two combos write their
 * value back as soon as the selection changes. The text is written only when SaveSettings is
 * called. The action button creates a hosted web controller for the host window's handle and
 * reports success or failure in a warning.
 */
namespace Recipes;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;

public partial class GeneralSettingsControl : ViewBase, ISettingsStore, IComponentConnector
{
	public GeneralSettingsControl()
	{
		InitializeComponent();
		
		AutomationExtensions.SetAutomationId(actionButton, ResourceStrings.Lookup(124821));
	}
	
	protected override void ControlLoaded(object sender, RoutedEventArgs e)
	{
		base.ControlLoaded(sender, e);
		
		displayNameBox.Text = AppSettings2.DefaultBrowserUrl2;

		ComboBoxExtensions.SetFirstItemSelected(enabledOptionBox, AppSettings2.BrowserGpuEnabled2);
		selectionComboBox.ItemsSource = StatusTitles.Titles;
		// If the stored mode isn't in AllStatuses, IndexOf gives -1 and nothing is selected. The
		// selection handler then returns early without saving.
		selectionComboBox.SelectedIndex = StatusTitles.AllStatuses.IndexOf(AppSettings2.OpenLinksIn2);
	}
	
	public void SaveSettings()
	{
		// The text field is saved only here, and only when it differs from the stored value.
		if (displayNameBox.Text != AppSettings2.DefaultBrowserUrl2)
		{
			AppSettings2.DefaultBrowserUrl2 = displayNameBox.Text;
		}
	}
	
	private void selectionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		int index = selectionComboBox.SelectedIndex;
		
		if (index < 0)
		{
			return;
		}
		
		// Titles and AllStatuses must share the same order, so that a combo index maps straight to
		// its mode.
		ViewMode2 viewMode = StatusTitles.AllStatuses[index];
		
		if (viewMode != AppSettings2.OpenLinksIn2)
		{
			AppSettings2.OpenLinksIn2 = viewMode;
		}
	}
	
	private void enabledOptionBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		bool isEnabled = ComboBoxExtensions.IsFirstItemSelected(enabledOptionBox);
		
		// Only a real change saves and shows the warning. A selection that matches the stored
		// value does nothing.
		if (isEnabled != AppSettings2.BrowserGpuEnabled2)
		{
			AppSettings2.BrowserGpuEnabled2 = isEnabled;
			
			UIElementExtensions.ShowWarning(this, Strings.EmailDateText, Strings.SkipText, null);
		}
	}
	
	private async void actionButton_Click(object sender, RoutedEventArgs e)
	{
		// The button stays disabled during the await so that repeated clicks can't start
		// overlapping controller creations.
		actionButton.IsEnabled = false;
		
		try
		{
			// Falls back to the application's main window when this control isn't inside a window.
			IntPtr windowHandle = new WindowInteropHelper(Window.GetWindow(this) ?? Application.Current.MainWindow).Handle;
			
			await WebViewHelper.CreateHostedControllerAsync(windowHandle);
			
			UIElementExtensions.ShowWarning(this, Strings.CheckoutText, Strings.CookingStepsText, null);
		}
		catch (Exception ex)
		{
			TraceLog.LogError(ResourceStrings.Lookup(124304), ex);
			
			UIElementExtensions.ShowWarning(this, ex.Message, Strings.TermsText, null);
		}
		finally
		{
			// Runs in finally, so the button comes back after success or after a logged failure.
			actionButton.IsEnabled = true;
		}
	}
}
