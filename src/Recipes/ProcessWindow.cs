/*
 * Collects a recipient list, the text of the path box and an optional note, then sends ContentText
 * through MailSender. The caller sets SourcePath, ContentText and Result before showing the
 * window, and WindowLoaded copies them into the boxes and the status line. RunButton_Click splits
 * the title box into entries, may insert the note into a copy of the body, disables Run, shows
 * progress and awaits the send with a token from cancellationSource. Closing or cancelling cancels
 * that token and drops the source, and the TaskCanceledException that results is swallowed.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Recipes
{
    public partial class ProcessWindow : DialogWindow
    {
        /// <summary>
        /// Built once and shared by every instance; RunButton_Click inserts the note right after
        /// this pattern's first match in the body.
        /// </summary>
        private static Regex insertPattern = new Regex(ResourceStrings.Lookup(92064));

        private string sourcePath;

        private string contentText;

        private RecipeExport result;

        /// <summary>
        /// Created with the window and set to null once it has been cancelled, so the null checks
        /// in WindowUnloaded and CancelButton_Click never cancel it twice.
        /// </summary>
        private CancellationTokenSource cancellationSource = new CancellationTokenSource();

        public string SourcePath
        {
            get
            {
                return this.sourcePath;
            }
            set
            {
                this.sourcePath = value;
            }
        }

        public string ContentText
        {
            get
            {
                return this.contentText;
            }
            set
            {
                this.contentText = value;
            }
        }

        public RecipeExport Result
        {
            get
            {
                return this.result;
            }
            set
            {
                this.result = value;
            }
        }

        public ProcessWindow()
        {
            InitializeComponent();
            AutomationExtensions.SetAutomationId(this.CancelButton, ResourceStrings.Lookup(92115));
            AutomationExtensions.SetAutomationId(this.RunButton, ResourceStrings.Lookup(92151));
            AutomationExtensions.SetAutomationId(this.TitleBox, ResourceStrings.Lookup(92139));
            Configure(Strings.ChooseRecipeText, 400, 360);
        }

        /// <summary>
        /// The title box is refilled from the default address setting on every load. Result is
        /// optional: without it the status line is hidden, and with it the line shows Result's
        /// count label.
        /// </summary>
        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            this.TitleBox.Text = AppSettings2.DefaultRecipeEmail2;
            this.PathBox.Text = this.SourcePath;
            if (this.Result == null)
            {
                this.StatusText.Visibility = Visibility.Hidden;
                return;
            }
            this.StatusText.Text = this.Result.GetCountLabel();
        }

        /// <summary>
        /// Cancelling here stops a send that is still running however the window goes away, not
        /// only through the Cancel button.
        /// </summary>
        protected override void WindowUnloaded(object sender, RoutedEventArgs e)
        {
            base.WindowUnloaded(sender, e);
            bool flag = this.cancellationSource != null;
            if (flag)
            {
                this.cancellationSource.Cancel();
                this.cancellationSource = null;
            }
        }

        private async void RunButton_Click(object sender, RoutedEventArgs e)
        {
            if (!MailSender.IsConfigured())
            {
                UIElementExtensions.ShowWarning(this, Strings.WindowText, Strings.TabText, null);
            }
            else
            {
                // The three resource strings act as separators, and RemoveEmptyEntries drops the
                // blanks. For example, "a", two separators in a row and then "b" gives two
                // entries, not three.
                string[] array = new string[]{ ResourceStrings.Lookup(91666), ResourceStrings.Lookup(171102), ResourceStrings.Lookup(169242) };
                string[] array2 = this.TitleBox.Text.Trim().Split(array, StringSplitOptions.RemoveEmptyEntries);
                string text = this.PathBox.Text.Trim();
                string text2 = this.ExtraBox.Text.Trim();
                string body = this.ContentText;
                // The note is considered only when there is a body and the extra box holds more
                // than whitespace. Because of the trimming above, leading and trailing spaces
                // never reach the body.
                bool flag = this.ContentText.Length > 0 && !string.IsNullOrWhiteSpace(text2);
                if (flag)
                {
                    try
                    {
                        // The note goes right after the first match of insertPattern, into a copy
                        // so that ContentText stays as given and a retried send inserts it only
                        // once; with no match the body is sent unchanged.
                        Match match = ProcessWindow.insertPattern.Match(this.ContentText);
                        bool success = match.Success;
                        if (success)
                        {
                            // If the match starts at index 10 and is 5 characters long, the
                            // wrapped note goes in at index 15, directly after the match.
                            int startIndex = match.Index + match.Length;
                            body = this.ContentText.Insert(startIndex, ResourceStrings.Lookup(169240) + text2 + ResourceStrings.Lookup(169220));
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed insertion is only logged, and the send goes ahead with the
                        // unmodified body.
                        TraceLog.LogError(ResourceStrings.Lookup(169217) + ex.Message);
                    }
                }
                // A cancelled send ends silently without restoring the controls, because the token
                // is cancelled only while the window is closing.
                try
                {
                    UIElementExtensions.Show(this.ProgressBar);
                    this.RunButton.IsEnabled = false;
                    // Run is disabled before the await, so a second click cannot start another
                    // send while this one is pending.
                    await MailSender.SendMailAsync(text, body, array2, this.Result, this.cancellationSource.Token);
                    this.Close();
                }
                catch (TaskCanceledException)
                {
                }
                catch (Exception ex2)
                {
                    // On any other failure the progress bar is hidden and Run is enabled again, so
                    // the user can change the input and retry after reading the error.
                    UIElementExtensions.Hide(this.ProgressBar);
                    this.RunButton.IsEnabled = true;
                    UIElementExtensions.ShowMessage(this, ex2.Message, null);
                }
            }
        }

        /// <summary>
        /// Cancels a pending send before closing. WindowUnloaded then finds the source already null
        /// and skips its own cancel.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            bool flag = this.cancellationSource != null;
            if (flag)
            {
                this.cancellationSource.Cancel();
                this.cancellationSource = null;
            }
            this.Close();
        }
    }
}
