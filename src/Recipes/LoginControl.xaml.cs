/*
 * Validates an email, its confirmation and a password, then awaits ApiClient.Instance.UpdateItem
 * with the stored sync email, the new email and the password. The buttons are disabled and the
 * progress bar is shown during the call, and the finally block restores them. After success, and
 * only when ApiClient.Instance.Mode is Theme.Dark, two values are read from the response: one is
 * saved with the credentials, and the other is stored in AccountStatus2 and applied as a token. In
 * any other mode the credentials are saved with null. A warning follows, then LoggedIn is raised
 * and the fields are cleared.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Recipes
{
    public partial class LoginControl : UserControl
    {
        public event EventHandler? Cleared;
        public event EventHandler? LoggedIn;

        public LoginControl()
        {
            InitializeComponent();

            AutomationExtensions.SetAutomationId(cancelButton, ResourceStrings.Lookup(124335));
            AutomationExtensions.SetAutomationId(confirmTextBox, ResourceStrings.Lookup(68971));
            AutomationExtensions.SetAutomationId(emailTextBox, ResourceStrings.Lookup(68882));
            AutomationExtensions.SetAutomationId(passwordBox, ResourceStrings.Lookup(66255));
            AutomationExtensions.SetAutomationId(submitButton, ResourceStrings.Lookup(79750));
        }

        private async void OnSubmitClick(object sender, RoutedEventArgs routedEventArgs)
        {
            // The sync email held before this login is read first and sent with the new one.
            string text = AppSettings2.SyncEmail;
            string trim = emailTextBox.Text.Trim().ToLower();
            string trim2 = confirmTextBox.Text.Trim().ToLower();
            string password = passwordBox.Password;
            // Checks stop at the first failure: empty email (whitespace-only counts, since it was
            // trimmed), then empty password, then an email mismatch. The password itself is not
            // trimmed.
            if (trim.Length == 0)
            {
                UIElementExtensions.ShowMessage(this, Strings.BeginText, null);
                return;
            }
            if (password.Length == 0)
            {
                UIElementExtensions.ShowMessage(this, Strings.EndText, null);
                return;
            }
            if (trim != trim2)
            {
                UIElementExtensions.ShowMessage(this, Strings.LogoutText, null);
                return;
            }

            submitButton.IsEnabled = false;
            cancelButton.IsEnabled = false;
            UIElementExtensions.Show(progressBar);
            JObject jObject;
            try
            {
                jObject = await ApiClient.Instance.UpdateItem(text, trim, password);
            }
            catch (Exception ex)
            {
                UIElementExtensions.ShowMessage(this, ExceptionExtensions.GetFullMessage(ex), null);
                return;
            }
            finally
            {
                submitButton.IsEnabled = true;
                cancelButton.IsEnabled = true;
                UIElementExtensions.Hide(progressBar);
            }

            // The value stays null unless the mode branch runs, so SaveCredentials then receives
            // null as its third argument.
            string text2 = null;
            if (ApiClient.Instance.Mode == Theme.Dark)
            {
                text2 = (string)jObject[ResourceStrings.Lookup(123815)];
                // The value is stored in settings before it is applied, and a missing key gives
                // null in both places.
                string text3 = (string)jObject[ResourceStrings.Lookup(123195)];
                AppSettings2.AccountStatus2 = text3;
                SubscriptionManager.Instance.ApplyToken(text3);
            }

            SessionState.AppSettings.SaveCredentials(trim, password, text2);
            UIElementExtensions.ShowWarning(this, Strings.ChangePasswordText, Strings.ResetPasswordText, null);
            LoggedIn?.Invoke(this, EventArgs.Empty);
            ClearFields();
        }

        private void OnCancelClick(object sender, RoutedEventArgs routedEventArgs)
        {
            // As in the other controls' cancel handlers, the fields are cleared only after
            // subscribers have been notified.
            Cleared?.Invoke(sender, EventArgs.Empty);
            ClearFields();
        }

        private void ClearFields()
        {
            emailTextBox.Text = "";
            confirmTextBox.Text = "";
            passwordBox.Password = "";
        }
    }
}
