/*
 * This dialog exchanges a typed token for a subscription. The trimmed text goes to the
 * subscription manager along with the instance id, machine name and OS version, and the returned
 * jwt and userId form a receipt that is then activated. On success it starts an email sync and
 * closes with a true result; the other button closes with false.
 */
using System;
using System.Windows;
using Newtonsoft.Json.Linq;
using Paprika.Localization;

namespace Recipes;

public partial class LoginWindow3 : DialogWindow
{
    public LoginWindow3()
    {
        InitializeComponent();
        AutomationExtensions.SetAutomationName(CancelButton, Lang.btn_free_trial);
        AutomationExtensions.SetAutomationName(EmailBox, Lang.btn_enter_key);
        AutomationExtensions.SetAutomationName(SignInButton, Lang.btn_exchange);
        Configure(Strings.ZoomInText, 500, 0);
    }

    private async void Exchange_Click(object sender, RoutedEventArgs e)
    {
        var token = EmailBox.Text.Trim();
        SignInButton.IsEnabled = false;
        UIElementExtensions.Show(ProgressBar);
        JObject? result;
        try
        {
            result = await SubscriptionManager.Instance.SendRequestAsync(
                token, SystemHelper.GetOrCreateInstanceId(), Environment.MachineName, AppInfo.GetOsVersion());
        }
        catch (Exception ex)
        {
            UIElementExtensions.ShowMessage(this, ExceptionExtensions.GetFullMessage(ex), null);
            return;
        }
        finally
        {
            // This runs on success and on failure, so the button and progress bar are restored
            // even when the catch returns early.
            SignInButton.IsEnabled = true;
            UIElementExtensions.Hide(ProgressBar);
        }
        var jwt = (string?)result!["jwt"];
        var userId = (string?)result["userId"];
        var receipt = new PurchaseReceipt(jwt, userId);
        // A rejected receipt leaves the dialog open so the user can try again.
        if (!SubscriptionManager.Instance.TryActivateSubscription(receipt)) { UIElementExtensions.ShowMessage(this, Strings.EmailSpamText, null); return; }
        SyncEmailJob.SyncEmailAsync(true);
        DialogResult = true;
        Close();
    }

    private void Trial_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
