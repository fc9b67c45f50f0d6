using System;
using System.Windows;
using CefSharp;
using CefSharp.Wpf;
using Newtonsoft.Json.Linq;
using Paprika.CloudConversion;
using Paprika.Utilities;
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

        /// <summary>
        /// Validates input, then signs in through the cloud client and stores the returned token;
        /// the dialog closes with DialogResult true only when a token was obtained.
        /// </summary>
        private async void LoginButtonClicked(object e, RoutedEventArgs f)
        {
            // The e-mail is trimmed and lower-cased before both validation and login, so the
            // stored account e-mail is always in lower case.
            string email = this.EmailTextBox.Text.Trim().ToLower();
            string password = this.PasswordTextBox.Password;

            if (email.Length == 0)
            {
                ShowMessage(Strings.CloudLoginEmailMissing);
                return;
            }
            if (password.Length == 0)
            {
                ShowMessage(Strings.CloudLoginPasswordMissing);
                return;
            }

            // Stays null on any failure, so the success branch below runs only when the login call
            // returned a "token" value.
            string token = null;

            // Both buttons are disabled while the request runs so the dialog cannot be submitted
            // twice or closed mid-login.
            this.LoginButton.IsEnabled = false;
            this.CancelButton.IsEnabled = false;
            Utility.StartProgressBar(this.Indicator);
            try
            {
                CloudCacheManager cacheManager = CloudCache.CacheManager;
                if (cacheManager == null)
                    throw new Exception("Unable to get CacheManager");

                JObject result = await CloudClient.Login(email, password, cacheManager);
                token = (string)result["token"];
            }
            catch (Exception exception)
            {
                ShowMessage(exception.Message);
            }
            finally
            {
                // Controls are re-enabled in finally so a failed login leaves the dialog usable
                // for another try.
                this.LoginButton.IsEnabled = true;
                this.CancelButton.IsEnabled = true;
                Utility.StopProgressBar(this.Indicator);
            }

            // Success handling runs after the finally block, so the success message appears with
            // the buttons already re-enabled and the progress bar stopped.
            if (token != null)
            {
                ShowMessage(Strings.CloudLoginSuccess, Strings.Success);
                Login(email, token);
            }
        }

        private void CancelButtonClicked(object e, RoutedEventArgs f)
        {
            this.DialogResult = false;
        }

        private void Login(string email, string token)
        {
            PaprikaApp.Settings.Login(email, token);
            this.DialogResult = true;
        }
    }
}
