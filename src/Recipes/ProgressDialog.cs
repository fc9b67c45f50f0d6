/*
 * Shows the progress of a long operation and then its outcome, driven by the caller through
 * ReportProgress and ShowResult. The caller sets IsCancelled to mark a cancelled run. When it is
 * set, the close button and the Closed handler both report false as the dialog result; otherwise
 * the close button reports true.
 */
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Recipes
{
    public partial class ProgressDialog : DialogWindow
    {
        /// <summary>
        /// Public field written by the caller and read only when the dialog closes, to choose the
        /// dialog result.
        /// </summary>
        public bool IsCancelled;

        public ProgressDialog()
        {
            InitializeComponent();
            AutomationExtensions.SetAutomationId(this.CloseButton, ResourceStrings.Lookup(169079));
            Configure(Strings.PhotoFilterText, 300, 0);
            this.Closed += this.Window_Closed;
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);
            this.CloseButton.Content = Strings.PrivacyText;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            bool flag = this.IsCancelled;
            if (flag)
            {
                this.DialogResult = false;
            }
            else
            {
                this.DialogResult = true;
            }
            this.Close();
        }

        private void Window_Closed(object sender, WindowClosedEventArgs e)
        {
            bool flag = this.IsCancelled;
            if (flag)
            {
                this.DialogResult = false;
            }
        }

        /// <summary>
        /// fraction is multiplied by 100 for the bar, so 0.25 gives 25. The text shows current and
        /// total.
        /// </summary>
        public void ReportProgress(float fraction, int current, int step, int total)
        {
            this.ProgressBar.Value = fraction * 100f;
            string text = string.Format(Strings.PhotoRotateText, current, total);
            this.MessageText.Text = text;
        }

        public void ShowResult(string message, int count, int first, int second)
        {
            this.ProgressBar.Visibility = Visibility.Collapsed;
            // A positive count selects the single-count text, and zero or a negative count falls
            // back to the pair text built from first and second.
            string text = count > 0 ? string.Format(Strings.PhotoCropText, count) : Strings.FormatPairCount(first, second);
            this.MessageText.Text = text;
            // The close button's label changes too, marking that the run is over.
            this.CloseButton.Content = Strings.CookbookOpenText;
        }
    }
}
