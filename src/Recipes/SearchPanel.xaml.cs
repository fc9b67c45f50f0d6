/*
 * Takes a name typed by the user, passes it to ApiClient.Instance.DeleteItem, and reports the
 * outcome. On success it raises Completed. The cancel button raises Cancelled, and the hosting
 * control decides which view comes next.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Recipes
{
    public partial class SearchPanel : UserControl
    {
        public event EventHandler Completed;
        public event EventHandler Cancelled;
        public SearchPanel()
        {
            this.InitializeComponent();
            AutomationExtensions.SetAutomationId(CancelButton, ResourceStrings.Lookup(68985));
            AutomationExtensions.SetAutomationId(SearchBox, ResourceStrings.Lookup(69106));
            AutomationExtensions.SetAutomationId(SearchButton, ResourceStrings.Lookup(69007));
        }
        async void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            // The input is normalized first, so "  Alice " becomes "alice". Blank input shows a
            // message and makes no call.
            string username = SearchBox.Text.Trim().ToLower();
            if (string.IsNullOrEmpty(username))
            {
                UIElementExtensions.ShowMessage(this, Strings.BeginText, null);
                return;
            }
            // Both buttons stay disabled while the call is awaited, which blocks a second
            // submission. The finally block re-enables them even when the catch returns early.
            SearchButton.IsEnabled = false;
            CancelButton.IsEnabled = false;
            UIElementExtensions.Show(ProgressBar);
            try
            {
                await ApiClient.Instance.DeleteItem(username);
            }
            catch (Exception ex)
            {
                // On failure only the message is shown, and Completed is not raised.
                UIElementExtensions.ShowMessage(this, ExceptionExtensions.GetFullMessage(ex), null);
                return;
            }
            finally
            {
                SearchButton.IsEnabled = true;
                CancelButton.IsEnabled = true;
                UIElementExtensions.Hide(ProgressBar);
            }
            // The warning is shown before Completed is raised.
            UIElementExtensions.ShowWarning(this, Strings.AccountText, Strings.ProfileText, null);
            if (Completed != null) Completed(this, EventArgs.Empty);
        }
        void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.Cancelled != null) this.Cancelled(this, EventArgs.Empty);
        }
    }
}
