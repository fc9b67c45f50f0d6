/*
 * Takes an email address, rejects an empty one, and awaits ApiClient.Instance.GetItemById with it
 * while the buttons are disabled and the progress bar shows. On success, a string read from the
 * response is stored in AppSettings2.AccountStatus2 and then passed to
 * SubscriptionManager.Instance.ApplyToken. After that a warning is shown, ResetCompleted is raised
 * and the box is emptied. Cancel raises Cleared with this control as sender and empties the box.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Recipes
{
    public partial class ForgotPasswordControl : UserControl
    {
        public event EventHandler? ResetCompleted;
        public event EventHandler? Cleared;

        public ForgotPasswordControl()
        {
            InitializeComponent();

            AutomationExtensions.SetAutomationId(cancelButton, ResourceStrings.Lookup(123126));
            AutomationExtensions.SetAutomationId(emailTextBox, ResourceStrings.Lookup(123112));
            AutomationExtensions.SetAutomationId(submitButton, ResourceStrings.Lookup(123034));
        }

        private async void OnSubmitClick(object sender, RoutedEventArgs routedEventArgs)
        {
            string text = emailTextBox.Text;
            // Only an empty string is rejected; the text is not trimmed, so whitespace-only input
            // such as " " is sent as typed.
            if (text.Length == 0)
            {
                UIElementExtensions.ShowMessage(this, Strings.AboutTeamText, null);
                return;
            }

            submitButton.IsEnabled = false;
            cancelButton.IsEnabled = false;
            UIElementExtensions.Show(progressBar);
            JObject jObject;
            try
            {
                jObject = await ApiClient.Instance.GetItemById(text);
            }
            catch (Exception ex)
            {
                // On failure the email stays in the box for a retry, and the finally block still
                // re-enables the buttons.
                UIElementExtensions.ShowMessage(this, ExceptionExtensions.GetFullMessage(ex), null);
                return;
            }
            finally
            {
                submitButton.IsEnabled = true;
                cancelButton.IsEnabled = true;
                UIElementExtensions.Hide(progressBar);
            }

            // The string cast yields null if the key is absent, and that null is stored and
            // applied unchanged.
            string text2 = (string)jObject[ResourceStrings.Lookup(130931)];
            AppSettings2.AccountStatus2 = text2;
            SubscriptionManager.Instance.ApplyToken(text2);
            UIElementExtensions.ShowWarning(this, Strings.TutorialText, Strings.CookingStepsText, null);
            ResetCompleted?.Invoke(this, EventArgs.Empty);
            ClearFields();
        }

        private void OnCancelClick(object sender, RoutedEventArgs routedEventArgs)
        {
            // Here the sender is this control, not the cancel button.
            Cleared?.Invoke(this, EventArgs.Empty);
            ClearFields();
        }

        private void ClearFields()
        {
            emailTextBox.Text = "";
        }
    }
}
