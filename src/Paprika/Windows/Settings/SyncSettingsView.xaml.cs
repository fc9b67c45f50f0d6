/*
 * Drives the sync settings panel, which shows one of five sub-panels (disabled, manage, login,
 * sign-up, reset) according to the purchase mode and the outcome of account actions. Button
 * handlers check the form input, call ApiClient asynchronously while a busy indicator shows, and
 * on a returned token store the credentials through Login, which switches the panel to sync
 * management. Sync progress arrives through MessageBus messages that are subscribed on load and
 * unsubscribed on unload. These messages toggle the Sync Now button and refresh the email,
 * last-synced date and status labels. The update-mode combo box maps its selected index back to
 * ModeExtensions.AllModes to set the sync direction.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using Telerik.Windows.Controls;
using Newtonsoft.Json.Linq;
using Paprika.Shared.Network;
using Paprika.Windows.Base;
using Paprika.Windows.Billing;
using Recipes;
using Texts = Paprika.Localization.Strings;

namespace Paprika.Windows.Settings
{
    public partial class SyncSettingsView : BaseControl
    {
        /// <summary>
        /// Holds the panel most recently selected by SetControl.
        /// </summary>
        private ControlState controlState;
        
        #region Constructor
        public SyncSettingsView()
        {
            InitializeComponent();
        }
        #endregion
        
        #region Private Methods
        protected override void ControlLoaded(object sender, RoutedEventArgs e)
        {
            base.ControlLoaded(sender, e);
            
            // Free mode always shows the disabled panel; any paid mode shows the manage panel when
            // IsDebug is set and the login panel otherwise.
            SetControl(SubscriptionManager.Instance.CurrentMode != Paprika.Shared.Billing.PurchaseMode.Free ? (SessionState.AppSettings.IsDebug ? ControlState.ManageSync : ControlState.Login) : ControlState.DisabledSync);
            SetSyncing(SessionState.AppSettings.IsSyncing);
            SetSyncInfo();
            
            // Subscribing here and unsubscribing in ControlUnloaded pairs each registration with
            // one load, so a view loaded again does not receive each message twice.
            MessageBus.Instance.Subscribe<ResultHolder>(OnSyncStarted);
            MessageBus.Instance.Subscribe<OperationResult>(OnSyncComplete);
            
            var currentUpdate = ModeExtensions.ParseMode(AppSettings2.SyncUpdate2);
            // The combo box items are the titles in AllModes order, so a selected index maps
            // straight back to a mode in OnSyncUpdateChanged.
            SyncUpdateComboBox.ItemsSource = ModeExtensions.AllModes.Select(x => ModeExtensions.GetTitle(x));
            // If the stored mode is not in AllModes, IndexOf gives -1 and nothing is selected.
            SyncUpdateComboBox.SelectedIndex = ModeExtensions.AllModes.IndexOf(currentUpdate);
        }
        
        protected override void ControlUnloaded(object sender, RoutedEventArgs e)
        {
            base.ControlUnloaded(sender, e);
            
            MessageBus.Instance.Unsubscribe<ResultHolder>(OnSyncStarted);
            MessageBus.Instance.Unsubscribe<OperationResult>(OnSyncComplete);
        }
        
        private async void LoginButton_OnClick(object sender, RoutedEventArgs e)
        {
            // In an async void handler an escaping exception cannot be awaited by a caller, so
            // this outer catch logs whatever the inner handling lets through.
            try
            {
                var email = LoginEmailTextBox.Text.Trim().ToLower();
                var password = LoginPasswordTextBox.Password;
                
                if (email.Length == 0)
                {
                    ShowWarning(Texts.PromptEmail);
                    return;
                }
                else if (password.Length == 0)
                {
                    ShowWarning(Texts.PromptPassword);
                    return;
                }
                
                // Stays null when the request throws, which skips Login below.
                string token = null;
                
                LoginButton.IsEnabled = false;
                LoginIndicator.Show();
                
                try
                {
                    var deviceId = AppSettings2.InstallUid2;
                    if (deviceId == null) { throw new Exception($"{nameof(deviceId)} mustn't be null!"); }
                    
                    // Any failure here, including a missing "token" key or a non-string value in
                    // the cast, lands in the catch below and is shown to the user.
                    var result = await ApiClient.Instance.SubmitRecord(email, password, SubscriptionManager.Instance.FindActivePurchase(), null);
                    token = (string)result["token"];
                }
                catch (Exception ex)
                {
                    ShowWarning(ExceptionExtensions.GetFullMessage(ex));
                }
                finally
                {
                    // Runs on success and failure alike, so the button is never left disabled and
                    // the indicator never left showing.
                    LoginButton.IsEnabled = true;
                    LoginIndicator.Hide();
                }
                
                if (token != null)
                {
                    Login(email, token);
                }
            }
            catch (Exception ex) { TraceLog.LogError(ex.Message, ex); }
        }
        
        private void CancelLoginButton_OnClick(object sender, RoutedEventArgs e)
        {
            SetControl(ControlState.Login);
        }
        
        private void ShowSignUpButton_OnClick(object sender, RoutedEventArgs e)
        {
            SetControl(ControlState.SignUp);
        }
        
        private void ForgotPasswordHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            SetControl(ControlState.Reset);
        }
        
        /// <summary>
        /// Blocks an empty email, then disables both buttons while DeleteItem runs so the request
        /// cannot be repeated or cancelled mid-flight.
        /// </summary>
        private async void ResetButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var email = ResetEmailTextBox.Text.Trim().ToLower();
                
                if (string.IsNullOrEmpty(email))
                {
                    ShowWarning(Texts.PromptEmail);
                    return;
                }
                
                ResetButton.IsEnabled = false;
                CancelResetButton.IsEnabled = false;
                ResetIndicator.Show();
                
                try
                {
                    await ApiClient.Instance.DeleteItem(email);
                    
                    ShowWarning(Texts.PasswordResetSuccess, Texts.PasswordResetTitle);
                    // Returns to the login panel only when the call succeeds; on an exception the
                    // reset panel stays open with the entered email.
                    SetControl(ControlState.Login);
                }
                catch (Exception ex)
                {
                    ShowWarning(ExceptionExtensions.GetFullMessage(ex));
                }
                finally
                {
                    ResetButton.IsEnabled = true;
                    CancelResetButton.IsEnabled = true;
                    ResetIndicator.Hide();
                }
            }
            catch (Exception ex) { TraceLog.LogError(ex.Message, ex); }
        }
        
        private void CancelResetButton_OnClick(object sender, RoutedEventArgs e)
        {
            SetControl(ControlState.Login);
        }
        
        private async void LogoutButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Nothing changes unless the user confirms.
                if (await ShowConfirm(Texts.PleaseConfirm, Texts.LogOut))
                {
                    // Disconnects before switching panels, so the login panel appears only after
                    // the stored sync connection is dropped.
                    SessionState.AppSettings.Disconnect();
                    
                    SetControl(ControlState.Login);
                    
                    ShowWarning(Texts.BackupLogoutSuccess, Texts.BackupTitle);
                }
            }
            catch (Exception ex) { TraceLog.LogError(ex.Message, ex); }
        }
        
        private void SyncNowButton_OnClick(object sender, RoutedEventArgs e)
        {
            SessionState.AppSettings.StartSync(true, true);
        }
        
        private void UpgradeButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The purchase dialog takes over the settings window's owner before that window
            // closes, so the dialog keeps a live owner; ShowDialog then blocks until it is
            // dismissed.
            var window = Window.GetWindow(this);
            var dialog = new PurchaseDialog(false, false);
            dialog.Owner = window.Owner;
            window.Close();
            dialog.ShowDialog();
        }
        
        private async void SignUpButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var email = SignupEmailTextBox.Text.Trim().ToLower();
                var confirmEmail = SignupConfirmEmailTextBox.Text.Trim().ToLower();
                var password = SignupPasswordTextBox.Password;
                var confirmPassword = SignupConfirmPasswordTextBox.Password;
                
                // Checks run in a fixed order and stop at the first failure: with an empty email
                // and a five-character password, only PromptEmail appears. A five-character
                // password such as "abc12" gets PasswordTooShort even if its confirmation differs.
                if (email.Length == 0)
                {
                    ShowWarning(Texts.PromptEmail);
                    return;
                }
                else if (password.Length == 0)
                {
                    ShowWarning(Texts.PromptPassword);
                    return;
                }
                else if (password.Length < 6)
                {
                    ShowWarning(Texts.PasswordTooShort);
                    return;
                }
                else if (password != confirmPassword)
                {
                    ShowWarning(Texts.PasswordsDontMatch);
                    return;
                }
                else if (email != confirmEmail)
                {
                    ShowWarning(Texts.EmailsDontMatch);
                    return;
                }
                
                string token = null;
                
                SignupButton.IsEnabled = false;
                CancelSignupButton.IsEnabled = false;
                SignupIndicator.Show();
                
                try
                {
                    var deviceId = AppSettings2.InstallUid2;
                    if (deviceId == null) { throw new Exception($"{nameof(deviceId)} mustn't be null!"); }
                    
                    var result = await ApiClient.Instance.SubmitRecordPair(string.Empty, email, password, SubscriptionManager.Instance.FindActivePurchase(), null);
                    token = (string)result["token"];
                }
                catch (Exception ex)
                {
                    ShowWarning(ExceptionExtensions.GetFullMessage(ex));
                }
                finally
                {
                    SignupButton.IsEnabled = true;
                    CancelSignupButton.IsEnabled = true;
                    SignupIndicator.Hide();
                }
                
                if (token != null)
                {
                    // Login runs before the success message, so the manage panel is already
                    // showing when the message appears.
                    Login(email, token);
                    ShowWarning(Texts.SignUpSuccess, Texts.Done);
                }
            }
            catch (Exception ex) { TraceLog.LogError(ex.Message, ex); }
        }
        
        private void OnSyncUpdateChanged(object sender, SelectionChangedEventArgs e)
        {
            // A negative index means no selection, as when the stored mode was not found in
            // ControlLoaded; it would fail as a list index.
            if (SyncUpdateComboBox.SelectedIndex < 0) { return; }
            
            var selectedUpdate = ModeExtensions.AllModes[SyncUpdateComboBox.SelectedIndex];
            SessionState.AppSettings.SetSyncDirection(selectedUpdate);
        }
        
        /// <summary>
        /// Any ResultHolder message on the bus is treated as the start of a sync.
        /// </summary>
        private void OnSyncStarted(ResultHolder e)
        {
            SetSyncing(true);
        }
        
        private void OnSyncComplete(OperationResult e)
        {
            // Refreshes the labels before re-enabling Sync Now, so the status and date match the
            // finished run.
            SetSyncInfo();
            SetSyncing(false);
        }
        #endregion
        
        #region Private Methods
        private void SetControl(ControlState state)
        {
            // Each panel is visible only when its state matches, so exactly one of the five is
            // visible after each call.
            DisabledSyncPanel.Visibility = state == ControlState.DisabledSync ? Visibility.Visible : Visibility.Collapsed;
            ManageSyncPanel.Visibility = state == ControlState.ManageSync ? Visibility.Visible : Visibility.Collapsed;
            
            LoginPanel.Visibility = state == ControlState.Login ? Visibility.Visible : Visibility.Collapsed;
            SignupPanel.Visibility = state == ControlState.SignUp ? Visibility.Visible : Visibility.Collapsed;
            ResetPasswordPanel.Visibility = state == ControlState.Reset ? Visibility.Visible : Visibility.Collapsed;
            
            controlState = state;
        }
        
        private void SetSyncInfo()
        {
            SyncEmailLabel.Content = SessionState.AppSettings.SyncEmail;
            LastSyncedLabel.Content = GetLastSyncedString(AppSettings2.LastSyncedDate2);
            // A null SyncError2 counts as success, so the status shows the Success text.
            SyncStatusLabel.Content = AppSettings2.SyncError2 ?? Texts.Success;
        }
        
        private void SetSyncing(bool syncing)
        {
            // Disabling the button while syncing prevents a second manual sync from starting on
            // top of a running one.
            SyncNowButton.IsEnabled = !syncing;
            SyncNowButton.Content = syncing ? Texts.SyncingEllipses : Texts.SyncNow;
            SyncIndicator.Visibility = syncing ? Visibility.Visible : Visibility.Collapsed;
        }
        
        private void ShowWarning(string message, string title = null) => UIElementExtensions.ShowWarning(this, message, title);

        private Task<bool> ShowConfirm(string message, string title) => UIElementExtensions.ConfirmAsync(this, message, title);

        /// <summary>
        /// Sets the email label directly because SetSyncInfo is not called here; the date and
        /// status labels keep their current values until the next sync completes.
        /// </summary>
        private void Login(string email, string token)
        {
            SessionState.AppSettings.SaveCredentials(email, token);
            SyncEmailLabel.Content = email;
            SetControl(ControlState.ManageSync);
        }
        
        /// <summary>
        /// Returns the Never text both when no date is stored and when DateHelper.ParseDate yields
        /// null, so an unparsable value never reaches FormatYearMonth.
        /// </summary>
        private string GetLastSyncedString(string backupDate)
        {
            if (backupDate == null) { return Texts.Never; }
            
            var date = DateHelper.ParseDate(backupDate);
            return date != null ? date.Value.FormatYearMonth() : Texts.Never;
        }
        #endregion
    }
}
