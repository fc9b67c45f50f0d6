/*
 * Asks the user for one line of text in a modal dialog and hands it back to the caller. ShowAsync
 * builds the dialog, attaches it to an owner window, awaits ShowDialogAsync and returns the text
 * only when the dialog result is true. OK and Enter set the result to true, and Cancel sets it to
 * false. The box is pre-filled with the default text and fully selected on load, so typing
 * replaces it.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls;

namespace Recipes
{
    public partial class InputDialog : DialogWindow
    {
        public string EnteredText
        {
            get
            {
                return this.InputBox.Text;
            }
        }

        /// <summary>
        /// A null defaultText becomes an empty string so the box never holds null, and the message
        /// line is shown only when message is non-empty.
        /// </summary>
        public InputDialog(string title, string defaultText = "", string message = null)
        {
            InitializeComponent();
            AutomationExtensions.SetAutomationId(this.CancelButton, ResourceStrings.Lookup(180060));
            AutomationExtensions.SetAutomationId(this.InputBox, ResourceStrings.Lookup(180034));
            Configure(title, 400, 0);
            this.InputBox.Text = (defaultText ?? "");
            bool flag = !string.IsNullOrEmpty(message);
            if (flag)
            {
                this.MessageText.Text = message;
                this.MessageText.Visibility = Visibility.Visible;
            }
        }

        public static async Task<string> ShowAsync(object owner, string title, string defaultText = "", string message = null)
        {
            InputDialog dialog = new InputDialog(title, defaultText, message);
            dialog.SetOwner(owner);
            bool? result = await dialog.ShowDialogAsync();
            // GetValueOrDefault treats a null result like false, so any close without a true
            // result returns null, while confirming an empty box returns an empty string.
            return result.GetValueOrDefault() ? dialog.EnteredText : null;
        }

        /// <summary>
        /// A Window is used as the owner directly, and any other DependencyObject resolves to the
        /// window that hosts it. Anything else, including null, leaves Owner unset.
        /// </summary>
        private void SetOwner(object owner)
        {
            Window window = owner as Window;
            bool flag = window != null;
            if (flag)
            {
                this.Owner = window;
            }
            else
            {
                DependencyObject dependencyObject = owner as DependencyObject;
                bool flag2 = dependencyObject != null;
                if (flag2)
                {
                    this.Owner = Window.GetWindow(dependencyObject);
                }
            }
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);
            // With all the default text selected, the first keystroke replaces it instead of
            // appending to it.
            this.InputBox.SelectAll();
            this.InputBox.Focus();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void InputBox_KeyUp(object sender, KeyEventArgs e)
        {
            // Enter confirms exactly like OK, and every other key is ignored here.
            bool flag = e.Key == Key.Return;
            if (flag)
            {
                this.DialogResult = true;
                this.Close();
            }
        }
    }
}
