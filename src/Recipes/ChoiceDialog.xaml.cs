namespace Recipes;

using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

/// <summary>Displays a message with an optional primary button,
///         a secondary button and a Cancel button.  Returns
///         <see langword="null"/> when cancelled.</summary>
public partial class ChoiceDialog : DialogWindow
{
    /// <summary>
    /// Stays null unless the primary or secondary handler sets it, so cancelling or closing the
    /// window any other way returns null from ShowAsync.
    /// </summary>
    private int? choice;

    private const double ButtonPadding = 15;

    #region Constructor

    public ChoiceDialog(string title,
               string message,
               string? primaryText,
               string? secondaryText,
               bool primaryIsDefault = false)
    {
        InitializeComponent();
        AutomationExtensions.SetAutomationId(CancelButton, ResourceStrings.Lookup(93992));
        AutomationExtensions.SetAutomationId(PrimaryButton, ResourceStrings.Lookup(94114));
        AutomationExtensions.SetAutomationId(SecondaryButton, ResourceStrings.Lookup(93783));

        // Width 420 is only a floor; the content-panel measurement below may widen it.
        Configure(title, 420, 0);
        MessageText.Text = message;
        PrimaryButton.Content = primaryText;
        UIElementExtensions.SetVisible(PrimaryButton, primaryText != null);
        // Only a visible primary button may be the default, otherwise Enter would trigger a hidden
        // action.
        PrimaryButton.IsDefault = primaryIsDefault && primaryText != null;
        SecondaryButton.Content = secondaryText;

        // Widen the window to fit the content panel.
        ContentPanel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Measuring with infinite space gives the buttons' natural width; ButtonPadding 15 is
        // added for margin, e.g. 480 wide buttons give a 495 wide window.
        Width = Math.Max(Width, ContentPanel.DesiredSize.Width + ButtonPadding);
    }
    #endregion

    #region Static entry points

    /// <summary>Shows the dialog and returns 0 for the primary
    ///         action, 1 for the secondary action, or
    ///         <see langword="null"/> if the user cancelled.</summary>
    public static async Task<int?> ShowAsync(object? owner,
                                        string title,
                                        string message,
                                        string? primaryText,
                                        string? secondaryText,
                                        bool isDefault = false)
    {
        var dlg = new ChoiceDialog(title, message,
                            primaryText, secondaryText, isDefault);
        // A Window is used as owner directly, any other DependencyObject is resolved to its
        // hosting window, and null or other objects leave the dialog unowned.
        dlg.AttachOwner(owner);

        await dlg.ShowDialogAsync();
        // Read after the dialog closes: 0 for primary, 1 for secondary, null for cancel.
        return dlg.choice;
    }
    #endregion

    // Attach the window to its caller.
    private void AttachOwner(object? owner)
    {
        switch (owner)
        {
            case Window window:
                Owner = window;
                break;

            case DependencyObject dependencyObject:
                Owner = Window.GetWindow(dependencyObject);
                break;
        }
    }
    #region Button handlers

    // Primary button → dialog result = 0, close.
    private void OnPrimaryClick(object sender, RoutedEventArgs e)
    {
        choice = 0;
        DialogResult = true;
        Close();
    }

    // Secondary button → dialog result = 1, close.
    private void OnSecondaryClick(object sender, RoutedEventArgs e)
    {
        choice = 1;
        DialogResult = true;
        Close();
    }

    // Cancel button → leave result null, close.
    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
    #endregion
}
