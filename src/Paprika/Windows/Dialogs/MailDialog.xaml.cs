/*
 * Sends an email built from a caller-supplied subject and HTML body, with optional meal plan
 * attachments, to the recipients typed into the dialog. The caller sets Subject, HtmlBody and
 * mealPlanAttachments before the window loads, since WindowLoaded copies them into the fields. A
 * typed message is spliced into the body just after its MIME boundary declaration. One
 * cancellation token source is shared by the send, the Cancel button and window unload; it is
 * cancelled at most once and then dropped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Windows;
using Paprika.Windows.Base;
using Recipes;
using MealPlanAttachments = Recipes.RecipeExport;
using Strings = Paprika.Localization.Strings;

namespace Paprika.Windows.Dialogs
{
    /// <summary>
    /// Interaction logic for MailDialog.xaml
    /// </summary>
    public partial class MailDialog : BaseWindow
    {
        public string Subject { get; set; }
        public string HtmlBody { get; set; }
        public MealPlanAttachments mealPlanAttachments { get; set; }

        /// <summary>
        /// Matches a boundary parameter whose quoted value is made only of digits and equals signs;
        /// when no such boundary is found, the typed message is left out of the body.
        /// </summary>
        private static Regex sBoundary = new Regex("boundary=\"([0-9=]+)\"");
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public MailDialog()
        {
            InitializeComponent();
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            this.ToText.Text = AppSettings2.DefaultRecipeEmail2;
            this.SubjectText.Text = this.Subject;
            if (this.mealPlanAttachments == null)
                this.attachmentsLabel.Visibility = Visibility.Hidden;
            else
                this.attachmentsLabel.Text = this.mealPlanAttachments.GetCountLabel();
        }

        protected override void WindowUnloaded(object sender, RoutedEventArgs e)
        {
            base.WindowUnloaded(sender, e);
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = null;
        }

        private async void SendButtonClicked(object e, RoutedEventArgs f)
        {
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                this.ShowMessage(Strings.ErrorNoInternet, Strings.Error);
                return;
            }

            // Recipients may be separated by semicolons, commas or line breaks; empty pieces are
            // dropped.
            string[] to = this.ToText.Text.Trim().Split(new string[] { ";", ",", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            string subject = this.SubjectText.Text.Trim();
            string message = this.MessageText.Text.Trim();
            string body = this.HtmlBody;

            // check message content if we need to create boundary
            if ((this.HtmlBody.Length > 0) && (message != null && !string.IsNullOrWhiteSpace(message)))
            {
                try
                {
                    // embed message into body
                    Match match = sBoundary.Match(this.HtmlBody);
                    if (match.Success)
                    {
                        // The index points just past the closing quote, so for boundary="==123"
                        // the message, framed by blank lines, starts right after it.
                        int index = match.Index + match.Length;
                        // The message goes into a copy; HtmlBody stays as given, so a Send retried
                        // after a failure inserts it only once.
                        body = this.HtmlBody.Insert(index, "\r\n\r\n"+message+"\r\n");
                    }
                }
                catch(Exception ex)
                {
                    TraceLog.LogWarning("Exception during parse: " + ex.Message);
                }
            }

            try
            {
                this.Indicator.Show();
                this.SendButton.IsEnabled = false;

                await MailSender.SendMailAsync(subject, body, to, this.mealPlanAttachments, _cancellationTokenSource.Token);
                
                this.Close();
            }
            catch (TaskCanceledException)
            {
                // Cancellation only comes from the Cancel button or unload, which close the
                // window, so the busy state is not undone here.
                TraceLog.LogWarning("Send cancelled");
            }
            catch (Exception exception)
            {
                // On other failures the indicator and Send button are restored so the user can
                // retry.
                this.Indicator.Hide();
                this.SendButton.IsEnabled = true;
                this.ShowMessage(exception.Message);
            }
        }

        private void CancelButtonClicked(object e, RoutedEventArgs f)
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = null;
            this.Close();
        }
    }
}
