/*
 * Login form that validates the typed username and password, runs an account notice check, and
 * submits the credentials with any active purchase. On success it stores the returned session and
 * token and shows a message that depends on the subscription mode. Hosts learn the outcome, or
 * what the user asked for, through three events. A hint line is rebuilt each time the control
 * becomes visible and can show a reminder with its email address in bold.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Telerik.Windows.Controls;

namespace Recipes
{
    public partial class LoginControl3 : UserControl
    {
        public event EventHandler? ForgotPasswordRequested;
        public event EventHandler? UpgradeRequested;
        public event EventHandler? LoginSucceeded;
        private static bool IsTestMode => SubscriptionStatus.IsTestMode;

        public LoginControl3()
        {
            InitializeComponent();

            // Automation ids come from resource lookups so UI tests can find these four elements.
            AutomationExtensions.SetAutomationId(UsernameTextBox, ResourceStrings.Lookup(130532));
            AutomationExtensions.SetAutomationId(HintText, ResourceStrings.Lookup(130495));
            AutomationExtensions.SetAutomationId(PasswordInput, ResourceStrings.Lookup(67758));
            AutomationExtensions.SetAutomationId(LoginButton, ResourceStrings.Lookup(69803));

            IsVisibleChanged += OnVisibleChanged;
        }

        private async void OnLoginClick(object sender, RoutedEventArgs e)
        {
            // The username is trimmed and lowercased before the checks and the submission, while
            // the password is used exactly as typed.
            var username = UsernameTextBox.Text.Trim().ToLower(); var password = PasswordInput.Password;
            if (username.Length == 0) {
                UIElementExtensions.ShowMessage(this, Strings.BeginText, null);
                return;
            }
            if (password.Length == 0) {
                UIElementExtensions.ShowMessage(this, Strings.EndText, null);
                return;
            }
            // Login stops here unless CheckAccountAsync returns true.
            if (!await CheckAccountAsync(username)) return;

            // The button stays disabled during the request so a second click cannot submit twice.
            // The finally block restores it even when the call throws.
            LoginButton.IsEnabled = false;
            UIElementExtensions.Show(LoginProgress);
            JObject? response = null; var purchase = SubscriptionManager.Instance.FindActivePurchase();
            try { response = await ApiClient.Instance.SubmitRecord(username, password, purchase, null); }
            catch (Exception ex) { UIElementExtensions.ShowMessage(this, ApiErrorException.IsInvalidInputError(ex) ? Strings.FormatRemovedMessage(ApiErrorException.GetErrorDetail(ex)) : ExceptionExtensions.GetFullMessage(ex), null); }
            finally { LoginButton.IsEnabled = true; UIElementExtensions.Hide(LoginProgress); }
            // A null response means the request failed and its error was already shown, so nothing
            // is stored.
            if (response == null) return;

            // The session value is saved to settings and applied to the subscription manager
            // before the credentials are saved.
            var sessionId = (string)response[ResourceStrings.Lookup(129143)]!; AppSettings2.AccountStatus2 = sessionId; SubscriptionManager.Instance.ApplyToken(sessionId);
            var token = (string)response[ResourceStrings.Lookup(127920)]!; SessionState.AppSettings.SaveCredentials(username, token);

            string message = Strings.WelcomeText + ResourceStrings.Lookup(127480);
            // The added text depends on test mode and on whether the current mode is Premium,
            // which gives four possible endings.
            if (IsTestMode) message += SubscriptionManager.Instance.CurrentMode == Paprika.Shared.Billing.PurchaseMode.Premium ? Strings.ViewAsListText : (Strings.ZoomResetText + ResourceStrings.Lookup(127480) + Strings.PreviewText);
            else message += SubscriptionManager.Instance.CurrentMode == Paprika.Shared.Billing.PurchaseMode.Premium ? Strings.ExitFullScreenText : (Strings.FullScreenText + ResourceStrings.Lookup(127480) + Strings.ToolbarText);
            UIElementExtensions.ShowWarning(this, message, Strings.CookingStepsText, null);
            LoginSucceeded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns true when no notice exists for the username or when the check result is Blocked,
        /// and false for any other result. On Allowed it fills in the notice recipient and clears
        /// the password so the user has to type it again.
        /// </summary>
        private async Task<bool> CheckAccountAsync(string username)
        {
            var notice = Notice.CreateForCurrent(Visibility2.Hidden, username);
            if (notice == null) return true;

            AccessChecker.AccessResult result; result = await AccessChecker.CheckAccessAsync(this, notice);
            if (result == AccessChecker.AccessResult.Allowed) { UsernameTextBox.Text = notice.Recipient; PasswordInput.Password = ""; PasswordInput.Focus(); }
            return result == AccessChecker.AccessResult.Blocked;
        }

        private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Runs only when the control becomes visible, so hiding it leaves the hint as it was.
            if (!IsVisible) return;

            HighlightedEmail? email = Notice.CreateDefaultReminder(); HintText.Inlines.Clear();
            if (email != null && email.Position >= 0) {
                var end = email.Position + email.Email.Length; HintText.Inlines.Add(new Run(email.Text.Substring(0, email.Position)));
                HintText.Inlines.Add(new Bold(new Run(email.Email))); HintText.Inlines.Add(new Run(email.Text.Substring(end)));
            } else if (email != null) HintText.Inlines.Add(new Run(email.Text));
            // The hint is hidden when there is no reminder.
            UIElementExtensions.SetVisible(HintText, email != null);
        }

        private void OnForgotPasswordClick(object sender, RoutedEventArgs e) => ForgotPasswordRequested?.Invoke(this, EventArgs.Empty);
        /// <summary>
        /// Free users get a purchase window owned by this window's owner. In any other mode the
        /// host handles the upgrade through UpgradeRequested.
        /// </summary>
        private void OnUpgradeClick(object sender, RoutedEventArgs e) { if (SubscriptionManager.Instance.CurrentMode == Paprika.Shared.Billing.PurchaseMode.Free) new PurchaseWindow(Stage.First, false, null, null, false) { Owner = Window.GetWindow(this)!.Owner }.Show(); else UpgradeRequested?.Invoke(this, EventArgs.Empty); }
    }
}
