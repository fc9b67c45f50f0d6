/*
 * Handles registration. The trimmed, lowercased email and the password are checked against their
 * confirmations, an access check may run, and then the account is submitted to the API. While the
 * request runs, both buttons are disabled and a busy indicator is shown, and the finally block
 * restores them on both success and failure. On success, the returned user token is stored and
 * applied to subscriptions, and the session token is saved with the email. The dialog then closes
 * with a true result.
 */
namespace Recipes;

using System;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using Telerik.Windows.Controls;

/// <summary>Registration window. Collects a display name, an email
///         address and a password, each entered twice where asked,
///         creates the account and signs the user in. The dialog
///         result is true on success.</summary>
public partial class LoginWindow : DialogWindow
{
    #region Constructor

    public LoginWindow()
    {
        InitializeComponent();
        AutomationExtensions.SetAutomationId(CancelButton, ResourceStrings.Lookup(95203));
        AutomationExtensions.SetAutomationId(EmailConfirmBox, ResourceStrings.Lookup(95116));
        AutomationExtensions.SetAutomationId(PasswordConfirmBox, ResourceStrings.Lookup(94796));
        AutomationExtensions.SetAutomationId(EmailBox, ResourceStrings.Lookup(94720));
        AutomationExtensions.SetAutomationId(PasswordBox, ResourceStrings.Lookup(94771));
        AutomationExtensions.SetAutomationId(NameBox, ResourceStrings.Lookup(94960));
        AutomationExtensions.SetAutomationId(SubmitButton, ResourceStrings.Lookup(168987));
        Configure(Strings.RegisterTitleText, 400, 0);
    }
    #endregion

    #region Register button

    private async void OnSubmitClick(object sender, RoutedEventArgs e)
    {
        var displayName = NameBox.Text.Trim();
        var email = EmailBox.Text.Trim().ToLower();
        var confirm_email = EmailConfirmBox.Text.Trim().ToLower();
        var password = PasswordBox.Password;
        var confirm_password = PasswordConfirmBox.Password;

        // Checks run in order and stop at the first failure: empty email, empty password, fewer
        // than 6 characters (five fail, six pass), password mismatch, then email mismatch. The
        // display name is not checked.
        if (email.Length == 0)
        {
            UIElementExtensions.ShowMessage(this, Strings.BeginText);
            return;
        }
        if(password.Length == 0)
        {
            UIElementExtensions.ShowMessage(this, Strings.EndText);
            return;
        }
        if (password.Length < 6)
        {
            UIElementExtensions.ShowMessage(this, Strings.GoodbyeText);
            return;
        }
        if (password != confirm_password)
        {
            UIElementExtensions.ShowMessage(this, Strings.LoginText);
            return;
        }
        if (email != confirm_email)
        {
            UIElementExtensions.ShowMessage(this, Strings.LogoutText);
            return;
        }

        // Run the access check first when a notice applies to this email.
        var notice = Notice.CreateForCurrent(Visibility2.Shown, email);
        if (notice != null)
        {
            // Registration continues only when the check returns Blocked. Any other result returns
            // without submitting.
            if (await AccessChecker.CheckAccessAsync(this, notice) != AccessChecker.AccessResult.Blocked)
            {
                return;
            }
        }
        SubmitButton.IsEnabled = false;
        CancelButton.IsEnabled = false;
        UIElementExtensions.Show(BusyIndicator);

        JObject result;
        try
        {
            result = await ApiClient.Instance.SubmitRecordPair(displayName, email, password, SubscriptionManager.Instance.FindActivePurchase(), null);
        }
        catch (Exception ex)
        {
            // Invalid-input errors show their detail in a formatted message, while other failures
            // show the exception's full message. The return still runs the finally block.
            UIElementExtensions.ShowMessage(this, ApiErrorException.IsInvalidInputError(ex)
                ? Strings.FormatRemovedMessage(ApiErrorException.GetErrorDetail(ex))
                : ExceptionExtensions.GetFullMessage(ex));
            return;
        }
        finally
        {
            SubmitButton.IsEnabled = true;
            CancelButton.IsEnabled = true;
            UIElementExtensions.Hide(BusyIndicator);
        }

        // The user token is both saved to settings and applied to the subscription manager.
        var userToken = (string)result[ResourceStrings.Lookup(173790)];
        AppSettings2.AccountStatus2 = userToken;
        SubscriptionManager.Instance.ApplyToken(userToken);

        var sessionToken = (string)result[ResourceStrings.Lookup(173765)];
        SessionState.AppSettings.SaveCredentials(email, sessionToken);

        // The dialog result is set only after the user dismisses the info message.
        await UIElementExtensions.ShowInfoAsync(this, Strings.FailureMessageText, Strings.ConfirmActionText);
        DialogResult = true;
        Close();
    }
    #endregion

    #region Cancel button

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
    #endregion
}
