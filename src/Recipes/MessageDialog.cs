/*
 * Builds its body in code once loaded: an icon badge, the feature's title, a description formatted
 * with that title, and a heading followed by one row per entry in FilterParser.HelpLinks. Each of
 * the two action buttons opens a login window modally with this dialog as owner. Only a true
 * result from that window closes the dialog and then runs the caller's onClose callback. The close
 * button just closes without running it.
 */
using System.Windows;
using System.Windows.Controls;

namespace Recipes
{
    /// <summary>
    /// Telerik RadWindow shown when a feature is not available, describing the feature
    /// and offering the sign-in and purchase windows.
    /// </summary>
    public partial class MessageDialog : DialogWindow
    {
        private readonly SearchResultKind feature;
        /// <summary>
        /// May be null; it runs only after a successful login, never when the dialog is simply
        /// closed.
        /// </summary>
        private readonly System.Action onClose;

        public MessageDialog(SearchResultKind feature, System.Action onClose)
        {
            InitializeComponent();
            this.feature = feature;
            this.onClose = onClose;
            // Gives UI automation fixed IDs for the three buttons.
            AutomationExtensions.SetAutomationId(closeButton, ResourceStrings.Lookup(169894));
            AutomationExtensions.SetAutomationId(secondaryButton, ResourceStrings.Lookup(169297));
            AutomationExtensions.SetAutomationId(primaryButton, ResourceStrings.Lookup(169335));
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);
            // Fills contentHost after the base class has handled loading.
            contentHost.Content = BuildContent();
        }

        private async void BtnTrialClick(object sender, RoutedEventArgs e)
        {
            // ShowDialogAsync yields a nullable bool; comparing with true treats both false and
            // null as a cancel, leaving this dialog open.
            if (await new LoginWindow2 { Owner = this }.ShowDialogAsync() == true)
                Finish();
        }

        private async void BtnFullVersionClick(object sender, RoutedEventArgs e)
        {
            if (await new LoginWindow { Owner = this }.ShowDialogAsync() == true)
                Finish();
        }

        private void BtnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Finish()
        {
            // Closing first means the callback runs with this dialog already gone.
            Close();
            onClose?.Invoke();
        }

        private FrameworkElement BuildContent()
        {
            StackPanel panel = new StackPanel();

            FrameworkElement icon = ViewFactory.CreateIconBadge(FeatureRows.GetActionLabel(feature), FeatureRows.GetActionIcon(feature), 84);
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.Margin = new Thickness(0, 0, 0, 20);
            panel.Children.Add(icon);

            TextBlock name = ViewFactory.CreateText(FeatureRows.Title(feature), ResourceStrings.Lookup(169236));
            name.TextAlignment = TextAlignment.Center;
            name.HorizontalAlignment = HorizontalAlignment.Center;
            name.Margin = new Thickness(0, 0, 0, 12);
            panel.Children.Add(name);

            TextBlock description = ViewFactory.CreateText(string.Format(Strings.PrintFormatText, FeatureRows.Title(feature)), ResourceStrings.Lookup(169028));
            description.TextAlignment = TextAlignment.Center;
            description.Margin = new Thickness(0, 0, 0, 28);
            panel.Children.Add(description);

            TextBlock included = ViewFactory.CreateText(Strings.ImportAgainText, ResourceStrings.Lookup(176110));
            included.Margin = new Thickness(0, 0, 0, 16);
            panel.Children.Add(included);

            // Adds one detail row per entry, in list order, below the heading.
            foreach (RowItem goodie in FilterParser.HelpLinks)
                panel.Children.Add(ViewFactory.CreateDetailRow(goodie));

            return panel;
        }
    }
}
