/*
 * Two WPF user controls share the static AppSettings2 store. LoginControl2 checks a registration
 * form and sends it to ApiClient. On success it saves the returned status and token, then raises
 * LoginSucceeded. SettingsControl fills its mail and SMTP fields from the settings each time it
 * loads, and SaveSettings writes back only the values that changed, keeping the SMTP password
 * encrypted with StringCipher. Selection and button handlers keep the visible groups and the Gmail
 * account status in step with the stored settings.
 */
namespace Recipes {
    public partial class LoginControl2 : System.Windows.Controls.UserControl {
        /// <summary>
        /// Raised by OnCancelClick, which passes the clicked button as sender rather than this
        /// control.
        /// </summary>
        public event System.EventHandler Cancelled;

        /// <summary>
        /// Raised only after the response status and token have been stored and the warning message
        /// has been shown.
        /// </summary>
        public event System.EventHandler LoginSucceeded;

        public LoginControl2() {
            InitializeComponent();
            // Each input and button gets an automation identifier taken from the resource strings.
            AutomationExtensions.SetAutomationId(CancelButton, ResourceStrings.Lookup(67856));
            AutomationExtensions.SetAutomationId(EmailConfirmBox, ResourceStrings.Lookup(67884));
            AutomationExtensions.SetAutomationId(ConfirmPasswordBox, ResourceStrings.Lookup(68055));
            AutomationExtensions.SetAutomationId(EmailBox, ResourceStrings.Lookup(68093));
            AutomationExtensions.SetAutomationId(PasswordBox, ResourceStrings.Lookup(68076));
            AutomationExtensions.SetAutomationId(NameBox, ResourceStrings.Lookup(67994));
            AutomationExtensions.SetAutomationId(SubmitButton, ResourceStrings.Lookup(67980));
        }

        /// <summary>
        /// Checks run in a fixed order: empty email, empty password, short password, password
        /// mismatch, then email mismatch. The first check that fails shows its message and returns,
        /// so each click shows at most one message.
        /// </summary>
        private async void OnSubmitClick(object sender, System.Windows.RoutedEventArgs e) {
            string name = NameBox.Text.Trim();
            string email = EmailBox.Text.Trim().ToLower();
            string emailConfirm = EmailConfirmBox.Text.Trim().ToLower();
            string password = PasswordBox.Password;
            string passwordConfirm = ConfirmPasswordBox.Password;

            if (email.Length == 0) {
                UIElementExtensions.ShowMessage(this, Strings.BeginText, null);
                return;
            }

            if (password.Length == 0) {
                UIElementExtensions.ShowMessage(this, Strings.EndText, null);
                return;
            }

            // A five-character password such as "abcde" stops here, while "abcdef" passes.
            if (password.Length < 6) {
                UIElementExtensions.ShowMessage(this, Strings.GoodbyeText, null);
                return;
            }

            if (password != passwordConfirm) {
                UIElementExtensions.ShowMessage(this, Strings.LoginText, null);
                return;
            }

            if (email != emailConfirm) {
                UIElementExtensions.ShowMessage(this, Strings.LogoutText, null);
                return;
            }

            Notice notice = Notice.CreateForCurrent(Visibility2.Shown, email);

            if (notice != null && await AccessChecker.CheckAccessAsync(this, notice) != AccessChecker.AccessResult.Blocked) {
                return;
            }

            // Both buttons are disabled and the progress bar is shown for the whole request, which
            // blocks a second submit. The finally block undoes this whether the call succeeds or
            // throws.
            SubmitButton.IsEnabled = false;
            CancelButton.IsEnabled = false;
            UIElementExtensions.Show(ProgressBar);
            Newtonsoft.Json.Linq.JObject response;

            try {
                // The active purchase receipt found by SubscriptionManager is sent along with the
                // name, email and password.
                PurchaseReceipt receipt = SubscriptionManager.Instance.FindActivePurchase();
                response = await ApiClient.Instance.SubmitRecordPair(name, email, password, receipt, null);
            } catch (System.Exception ex) {
                // API invalid-input errors show a formatted message built from the error detail.
                // Any other exception shows its full message. The return still runs the finally
                // block first.
                UIElementExtensions.ShowMessage(this, ApiErrorException.IsInvalidInputError(ex) ? Strings.FormatRemovedMessage(ApiErrorException.GetErrorDetail(ex)) : ExceptionExtensions.GetFullMessage(ex), null);
                return;
            } finally {
                SubmitButton.IsEnabled = true;
                CancelButton.IsEnabled = true;
                UIElementExtensions.Hide(ProgressBar);
            }

            // The response is read only after a successful call. The status goes to both the
            // settings and the subscription manager before the token is saved under the lowercased
            // email.
            string status = (string)response[ResourceStrings.Lookup(67661)];
            AppSettings2.AccountStatus2 = status;
            SubscriptionManager.Instance.ApplyToken(status);
            string token = (string)response[ResourceStrings.Lookup(67590)];
            SessionState.AppSettings.SaveCredentials(email, token);
            UIElementExtensions.ShowWarning(this, Strings.FailureMessageText, Strings.ConfirmActionText, null);
            LoginSucceeded?.Invoke(this, System.EventArgs.Empty);
        }

        private void OnCancelClick(object sender, System.Windows.RoutedEventArgs e) {
            Cancelled?.Invoke(sender, System.EventArgs.Empty);
        }
    }

    public partial class SettingsControl : ViewBase, ISettingsStore {
        public SettingsControl() {
            InitializeComponent();
        }

        /// <summary>
        /// Each load copies the stored settings into the controls. The provider and security-mode
        /// combos are matched by name, and FindIndex gives -1 when no name matches, which leaves
        /// that combo with no selection. The port is written only when it is positive, so a stored
        /// 0 leaves PortBox untouched.
        /// </summary>
        protected override void ControlLoaded(object sender, System.Windows.RoutedEventArgs e) {
            base.ControlLoaded(sender, e);
            AccountNameBox.Text = AppSettings2.DefaultRecipeEmail2;
            SmtpEmailBox.Text = AppSettings2.SmtpEmail;
            SmtpUserBox.Text = AppSettings2.SmtpServer2;
            SmtpHostBox.Text = AppSettings2.SmtpUsername2;
            ComboBoxExtensions.SetFirstItemSelected(SslComboBox, AppSettings2.SmtpUseSsl2);
            ProviderComboBox.SelectedIndex = MailProviderExtensions.Providers.FindIndex(provider => MailProviderExtensions.GetName(provider) == AppSettings2.MailType2);
            ServerComboBox.SelectedIndex = SecurityModeExtensions.Modes.FindIndex(mode => SecurityModeExtensions.GetName(mode) == AppSettings2.SmtpConnectionType2);
            string storedPassword = AppSettings2.SmtpPassword2;

            if (!string.IsNullOrEmpty(storedPassword)) {
                SmtpPasswordBox.Password = StringCipher.Decrypt(storedPassword, ResourceStrings.Lookup(67772));
            }

            int port = AppSettings2.SmtpPort2;

            if (port > 0) {
                PortBox.Text = port.ToString();
            }

            // These run last because they read the combo selections and settings set above.
            UpdateConnectionTypeEnabled();
            UpdateProviderGroups();
            UpdateAccountStatus();
        }

        /// <summary>
        /// Each field is written back only when it differs from the stored value. When no server
        /// mode is selected, the stored connection type is kept. When the port text is not an
        /// integer, such as "abc" or empty, the stored port stays as it is.
        /// </summary>
        public void SaveSettings() {
            if (AccountNameBox.Text != AppSettings2.DefaultRecipeEmail2) {
                AppSettings2.DefaultRecipeEmail2 = AccountNameBox.Text;
            }

            if (SmtpEmailBox.Text != AppSettings2.SmtpEmail) {
                AppSettings2.SmtpEmail = SmtpEmailBox.Text;
            }

            if (SmtpUserBox.Text != AppSettings2.SmtpServer2) {
                AppSettings2.SmtpServer2 = SmtpUserBox.Text;
            }

            if (SmtpHostBox.Text != AppSettings2.SmtpUsername2) {
                AppSettings2.SmtpUsername2 = SmtpHostBox.Text;
            }

            bool useSsl = ComboBoxExtensions.IsFirstItemSelected(SslComboBox);

            if (useSsl != AppSettings2.SmtpUseSsl2) {
                AppSettings2.SmtpUseSsl2 = useSsl;
            }

            string connectionType = ServerComboBox.SelectedIndex >= 0 ? SecurityModeExtensions.GetName(SecurityModeExtensions.Modes[ServerComboBox.SelectedIndex]) : AppSettings2.SmtpConnectionType2;

            if (connectionType != AppSettings2.SmtpConnectionType2) {
                AppSettings2.SmtpConnectionType2 = connectionType;
            }

            int port;

            if (int.TryParse(PortBox.Text, out port) && port != AppSettings2.SmtpPort2) {
                AppSettings2.SmtpPort2 = port;
            }

            // An empty box clears any stored password. Otherwise the stored value is compared in
            // decrypted form and re-encrypted only when the text differs or nothing was stored.
            if (string.IsNullOrEmpty(SmtpPasswordBox.Password)) {
                if (!string.IsNullOrEmpty(AppSettings2.SmtpPassword2)) {
                    AppSettings2.SmtpPassword2 = "";
                }
            } else {
                string storedPassword = AppSettings2.SmtpPassword2;

                if (!string.IsNullOrEmpty(storedPassword)) {
                    string decrypted = StringCipher.Decrypt(storedPassword, ResourceStrings.Lookup(67403));

                    if (SmtpPasswordBox.Password != decrypted) {
                        AppSettings2.SmtpPassword2 = StringCipher.Encrypt(SmtpPasswordBox.Password, ResourceStrings.Lookup(67403));
                    }
                } else {
                    AppSettings2.SmtpPassword2 = StringCipher.Encrypt(SmtpPasswordBox.Password, ResourceStrings.Lookup(67403));
                }
            }
        }

        private void OnSslSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            UpdateConnectionTypeEnabled();
        }

        private void OnProviderSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            // The provider is saved right away, not left for SaveSettings, because
            // UpdateProviderGroups reads it from the settings.
            AppSettings2.MailType2 = MailProviderExtensions.GetName(MailProviderExtensions.Providers[ProviderComboBox.SelectedIndex]);
            UpdateProviderGroups();
        }

        private async void OnConnectClick(object sender, System.Windows.RoutedEventArgs e) {
            // Stores the account email returned by GmailSender, then refreshes the status
            // controls.
            AppSettings2.GmailAccount2 = await GmailSender.GetUserEmailAsync();
            UpdateAccountStatus();
        }

        private async void OnResetClick(object sender, System.Windows.RoutedEventArgs e) {
            // The stored token is cleared before the account name is set to null, so the refresh
            // that follows shows the disconnected state.
            await GmailSender.ClearTokenAsync();
            AppSettings2.GmailAccount2 = null;
            UpdateAccountStatus();
        }

        private void UpdateConnectionTypeEnabled() {
            bool useSsl = ComboBoxExtensions.IsFirstItemSelected(SslComboBox);
            // The server combo is enabled only while the first SSL item is selected. Both the load
            // code and the SSL selection handler call this.
            ServerComboBox.IsEnabled = useSsl;
        }

        private void UpdateProviderGroups() {
            MailSender.MailProvider provider = MailProviderExtensions.ParseProvider(AppSettings2.MailType2);
            // Gmail shows only the Gmail group and Smtp only the custom group. Any other parsed
            // provider hides both.
            UIElementExtensions.SetVisible(GmailGroup, provider == MailSender.MailProvider.Gmail);
            UIElementExtensions.SetVisible(CustomProviderGroup, provider == MailSender.MailProvider.Smtp);
        }

        private void UpdateAccountStatus() {
            // Connected means a non-empty account name. The label shows the account and Reset
            // appears only when connected, while Connect appears only when not. When disconnected,
            // the label keeps its old content but is hidden.
            bool connected = !string.IsNullOrEmpty(AppSettings2.GmailAccount2);

            if (connected) {
                StatusLabel.Content = AppSettings2.GmailAccount2;
            }

            UIElementExtensions.SetVisible(StatusLabel, connected);
            UIElementExtensions.SetVisible(ConnectButton, !connected);
            UIElementExtensions.SetVisible(ResetButton, connected);
        }
    }
}
