/*
 * Collects the current, new and confirmation passwords, checks the new one locally, then awaits
 * ApiClient.Instance.GetRecord with the current and new passwords. While that call runs, both
 * buttons are disabled and the progress bar is shown, and the finally block restores them whether
 * the call succeeds or throws. On success it saves the stored sync email, the new password and a
 * string read from the response through SaveCredentials, shows a warning, raises PasswordChanged
 * and empties the boxes. Cancel raises Cleared and empties the boxes without calling the API.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Recipes
{
    public partial class ChangePasswordControl : UserControl
    {
        public event EventHandler? Cleared;
        public event EventHandler? PasswordChanged;

        public ChangePasswordControl()
        {
            InitializeComponent();

            // Each automation id is a ResourceStrings lookup by number, so UI tests find controls
            // by those strings rather than by their XAML names.
            AutomationExtensions.SetAutomationId(cancelButton, ResourceStrings.Lookup(130868));
            AutomationExtensions.SetAutomationId(confirmPasswordBox, ResourceStrings.Lookup(130854));
            AutomationExtensions.SetAutomationId(currentPasswordBox, ResourceStrings.Lookup(131020));
            AutomationExtensions.SetAutomationId(newPasswordBox, ResourceStrings.Lookup(131058));
            AutomationExtensions.SetAutomationId(submitButton, ResourceStrings.Lookup(130972));
        }

        private async void OnSubmitClick(object sender, RoutedEventArgs routedEventArgs)
        {
            string password = currentPasswordBox.Password;
            string password2 = newPasswordBox.Password;
            string password3 = confirmPasswordBox.Password;
            // Checks run in order and stop at the first failure: empty new password, then fewer
            // than 6 characters, then a mismatch with the confirmation. For example, "abc" gets
            // the length message even if the confirmation differs. The current password is not
            // checked here.
            if (password2.Length == 0)
            {
                UIElementExtensions.ShowMessage(this, Strings.EndText, null);
                return;
            }
            if (password2.Length < 6)
            {
                UIElementExtensions.ShowMessage(this, Strings.GoodbyeText, null);
                return;
            }
            if (password2 != password3)
            {
                UIElementExtensions.ShowMessage(this, Strings.LoginText, null);
                return;
            }

            // Disabling both buttons keeps a second submit or a cancel from starting while the
            // request is awaited.
            submitButton.IsEnabled = false;
            cancelButton.IsEnabled = false;
            UIElementExtensions.Show(progressBar);
            JObject jObject;
            try
            {
                jObject = await ApiClient.Instance.GetRecord(password, password2);
            }
            catch (Exception ex)
            {
                // The boxes keep their contents so the user can retry, and the finally block still
                // runs before this return.
                UIElementExtensions.ShowMessage(this, ExceptionExtensions.GetFullMessage(ex), null);
                return;
            }
            finally
            {
                submitButton.IsEnabled = true;
                cancelButton.IsEnabled = true;
                UIElementExtensions.Hide(progressBar);
            }

            string syncEmail = SessionState.AppSettings.SyncEmail;
            // The string cast gives null if the key is missing, and that null is passed on to
            // SaveCredentials.
            string text = (string)jObject[ResourceStrings.Lookup(123020)];
            SessionState.AppSettings.SaveCredentials(syncEmail, password2, text);
            UIElementExtensions.ShowWarning(this, Strings.PaymentText, Strings.InvoiceText, null);
            // Subscribers are notified before the boxes are emptied.
            PasswordChanged?.Invoke(this, EventArgs.Empty);
            ClearFields();
        }

        private void OnCancelClick(object sender, RoutedEventArgs routedEventArgs)
        {
            // The sender passed on is the cancel button, not this control.
            Cleared?.Invoke(sender, EventArgs.Empty);
            ClearFields();
        }

        private void ClearFields()
        {
            currentPasswordBox.Password = "";
            confirmPasswordBox.Password = "";
            newPasswordBox.Password = "";
        }
    }
}
