/*
 * Collects an email and password, sends them to the account service, and on success stores the
 * returned account status and the credentials before closing with a true result. The buttons and
 * busy indicator are locked for the length of the request and restored whether it succeeds or
 * fails.
 */
using System;
using System.Windows;
using CefSharp;
using CefSharp.Wpf;
using Newtonsoft.Json.Linq;
using Recipes;
using Paprika.Windows.Base;
using Strings = Paprika.Localization.Strings;

namespace Paprika.Windows.Dialogs
{
    /// <summary>
    /// Interaction logic for LoginDialog.xaml
    /// </summary>
    public partial class LoginDialog : BaseWindow
    {
        public LoginDialog()
        {
            InitializeComponent();
        }

        private async void LoginButtonClicked(object e, RoutedEventArgs f)
        {
            string email = this.EmailTextBox.Text.Trim().ToLower();
            string password = this.PasswordTextBox.Password;

            if (email.Length == 0)
            {
                this.ShowMessage(Strings.CloudLoginEmailMissing);
                return;
            }
            if (password.Length == 0)
            {
                this.ShowMessage(Strings.CloudLoginPasswordMissing);
                return;
            }

            string token = null;

            // Both buttons are disabled so the request cannot be sent twice or the dialog closed
            // while it is pending.
            this.LoginButton.IsEnabled = false;
            this.CancelButton.IsEnabled = false;
            this.Indicator.Show();
            try
            {
                JObject result = await ApiClient.Instance.SubmitRecord(email, password, SubscriptionManager.Instance.FindActivePurchase(), null);
                // The account status is stored and applied to the subscription manager before the
                // token is read, so it is kept even if no token comes back.
                AppSettings2.AccountStatus2 = (string)result[ResourceStrings.Lookup(166222)];
                SubscriptionManager.Instance.ApplyToken(AppSettings2.AccountStatus2);
                token = (string)result[ResourceStrings.Lookup(166243)];
            }
            catch (Exception exception)
            {
                this.ShowMessage(exception.Message);
            }
            finally
            {
                this.LoginButton.IsEnabled = true;
                this.CancelButton.IsEnabled = true;
                this.Indicator.Hide();
            }

            // The token stays null when the request threw, so the dialog remains open for another
            // try.
            if (token != null)
            {
                this.ShowMessage(Strings.CloudLoginSuccess, Strings.Success);
                Login(email, token);
            }
        }

        private void CancelButtonClicked(object e, RoutedEventArgs f)
        {
            this.DialogResult = false;
        }

        private void Login(string email, string token)
        {
            SessionState.AppSettings.SaveCredentials(email, token);
            // Setting DialogResult closes the dialog and reports true to the caller of ShowDialog.
            this.DialogResult = true;
        }
    }
}
