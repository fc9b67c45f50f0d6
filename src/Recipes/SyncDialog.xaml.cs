/*
 * Shows a dialog with two pages, an account page and a summary page. The page field and the mode
 * picked in the constructor decide which page is built. Refresh rebuilds the content and button
 * visibility from that field and the sync email, which it reads only when the debug setting is on.
 * The first render runs without animation once the window has loaded. The demo handler moves to
 * the summary page with a slide-and-fade transition, and that page's two buttons open login
 * windows that close this dialog when they succeed.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Recipes {
    /// <summary>
    /// Account and sync window with a details page and a summary page.
    /// </summary>
    public partial class SyncDialog : DialogWindow {
        public enum Mode { Reset = 0, Standard = 1 }

        /// <summary>
        /// Fixed at construction, it picks the header text and which account-page texts are shown.
        /// </summary>
        private readonly Mode mode;
        /// <summary>
        /// Starts at Details, the enum default, so the window opens on the account page. Only
        /// DemoClick changes it, and nothing sets it back.
        /// </summary>
        private Page page;

        public SyncDialog(Mode _mode = Mode.Standard) {
            InitializeComponent();
            mode = _mode;
            Header = mode == Mode.Reset ? Strings.SharingStatusText : Strings.ZoomInText;
            AutomationExtensions.SetAutomationId(CloseButton, ResourceStrings.Lookup(168379));
            AutomationExtensions.SetAutomationId(LoginButton, ResourceStrings.Lookup(168019));
            AutomationExtensions.SetAutomationId(ConfirmButton, ResourceStrings.Lookup(168007));
            AutomationExtensions.SetAutomationId(SubmitButton, ResourceStrings.Lookup(168038));
        }

        protected override void WindowLoaded(object _sender, RoutedEventArgs _e) {
            base.WindowLoaded(_sender, _e);
            // The first render waits until the window has loaded and uses no animation.
            Refresh(false);
        }

        /// <summary>
        /// General close button handler.
        /// </summary>
        private void GeneralClose(object _sender, RoutedEventArgs _e) {
            Close();
        }

        /// <summary>
        /// Switches to the summary page.
        /// </summary>
        private void DemoClick(object _sender, RoutedEventArgs _e) {
            page = Page.Summary;
            Refresh(true);
        }

        /// <summary>
        /// Opens the second login window and closes this one when it succeeds.
        /// </summary>
        private async void ConfirmClick(object _sender, RoutedEventArgs _e) {
            // ShowDialogAsync yields a nullable bool. Only true closes this dialog, while false or
            // null leaves it open.
            var _closeMe = await new LoginWindow2 { Owner = this }.ShowDialogAsync();
            if (_closeMe == true) {
                Close();
            }
        }

        /// <summary>
        /// Opens the login window and closes this one when it succeeds.
        /// </summary>
        private async void SubmitClick(object _sender, RoutedEventArgs _e) {
            var _closeMe = await new LoginWindow { Owner = this }.ShowDialogAsync();
            if (_closeMe == true) {
                Close();
            }
        }

        private void Refresh(bool _animate) {
            // The account is read only in debug mode. Otherwise it stays null, and the page takes
            // the signed-out layout.
            string? _active = SessionState.AppSettings.IsDebug ? SessionState.AppSettings.SyncEmail : null;
            bool _isSummary = page == Page.Summary;
            // On the details page exactly one of Login and Close shows: Login when there is no
            // account, Close when there is one. On the summary page both are hidden, and Submit
            // and Confirm show instead.
            UIElementExtensions.SetVisible(LoginButton, !_isSummary && _active == null);
            UIElementExtensions.SetVisible(CloseButton, !_isSummary && _active != null);
            UIElementExtensions.SetVisible(SubmitButton, _isSummary);
            UIElementExtensions.SetVisible(ConfirmButton, _isSummary);
            // The content is rebuilt on every call rather than cached, so it always reflects the
            // current settings.
            ContentHost.Content = _isSummary ? CreateContentDemo() : CreateContentAccount(_active);
            _scroll.ScrollToTop();
            // The new content slides in from 60 units to the right to its resting place with an
            // ease-out over 220 ms, fading in from transparent at the same time.
            if (_animate) {
                var _duration = TimeSpan.FromMilliseconds(220);
                SlideTransform.BeginAnimation(TranslateTransform.XProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(60, 0, _duration) {
                        EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
                    });
                ContentHost.BeginAnimation(OpacityProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(0, 1, _duration));
            }
        }

        /// <summary>
        /// Always starts with the icon and title. Reset mode adds one note, plus the account line
        /// and a second note when an account is known. Standard mode adds two fixed notes. Any mode
        /// without an account ends with one more note; for example, reset with a null account gives
        /// icon, title, PrintFailedText, ExportProgressText.
        /// </summary>
        private FrameworkElement CreateContentAccount(string? _account) {
            bool _reset = mode == Mode.Reset;
            var _panel = new StackPanel();
            var _icon = ViewFactory.CreateIconBadge(FilterParser.FallbackRow.ActionLabel, FilterParser.FallbackRow.ActionIcon, 84);
            _icon.HorizontalAlignment = HorizontalAlignment.Center;
            _icon.Margin = new Thickness(0, 0, 0, 20);
            _ = _panel.Children.Add(_icon);
            _ = _panel.Children.Add(Title(_reset ? Strings.ExportDateText : Strings.ViewAsTimelineText, 16));
            if (_reset) {
                _ = _panel.Children.Add(Info(Strings.PrintFailedText));
                if (_account != null) {
                    _ = _panel.Children.Add(CreateLoginInfo(_account));
                    _ = _panel.Children.Add(Info(Strings.AboutLegalText));
                }
            } else {
                _ = _panel.Children.Add(Info(Strings.ZoomOutText));
                _ = _panel.Children.Add(Info(Strings.ToolbarText));
            }
            if (_account == null) {
                _ = _panel.Children.Add(Info(Strings.ExportProgressText));
            }
            return _panel;
        }

        private FrameworkElement CreateContentDemo() {
            var _panel = new StackPanel();
            _ = _panel.Children.Add(Title(Strings.ViewAsGridText, 8));
            var _intro = Info(Strings.ImportAgainText);
            _intro.Margin = new Thickness(0, 0, 0, 24);
            _ = _panel.Children.Add(_intro);
            foreach (var _benefit in FilterParser.HelpLinks) {
                _ = _panel.Children.Add(ViewFactory.CreateDetailRow(_benefit));
            }
            var _section = ViewFactory.CreateText(null, ResourceStrings.Lookup(167953));
            // Each parsed term's Key becomes a run of text, and its Value picks italic or normal,
            // so the runs keep the parsed order.
            foreach (var _user in FilterParser.ParseTerms(Strings.PrintOptionsText)) {
                var _italic = _user.Value;
                var _run = new Run(_user.Key) {
                    FontStyle = _italic ? FontStyles.Italic : FontStyles.Normal
                };
                _section.Inlines.Add(_run);
            }
            _section.TextAlignment = TextAlignment.Center;
            _section.Margin = new Thickness(0, 6, 0, 0);
            _ = _panel.Children.Add(_section);
            return _panel;
        }

        private TextBlock CreateLoginInfo(string _account) {
            var _info = Info(null);
            var _template = Strings.PrintProgressText;
            // Splits the template at a marker so the account can be drawn as its own run with a
            // resource-driven colour.
            int _account_collection = _template.IndexOf(ResourceStrings.Lookup(168129), System.StringComparison.Ordinal);
            if (_account_collection < 0) {
                // When the marker is absent, the account is formatted into plain text instead,
                // with no separate colouring.
                _info.Text = string.Format(_template, _account);
                return _info;
            }
            _info.Inlines.Add(new Run(_template.Substring(0, _account_collection)));
            var _account_info = new Run(_account);
            _account_info.SetResourceReference(TextElement.ForegroundProperty, ResourceStrings.Lookup(168075));
            _info.Inlines.Add(_account_info);
            // Text resumes three characters past the marker's start, so those three characters are
            // left out of the output.
            _info.Inlines.Add(new Run(_template.Substring(_account_collection + 3)));
            return _info;
        }

        /// <summary>
        /// Both helpers centre their text; only the bottom margin differs, and the title takes it
        /// as an argument.
        /// </summary>
        private static TextBlock Title(string? _text, double _bottom_margin) {
            var _title = ViewFactory.CreateText(_text, ResourceStrings.Lookup(168123));
            _title.TextAlignment = TextAlignment.Center;
            _title.HorizontalAlignment = HorizontalAlignment.Center;
            _title.Margin = new Thickness(0, 0, 0, _bottom_margin);
            return _title;
        }

        private static TextBlock Info(string? _text) {
            var _info = ViewFactory.CreateText(_text, ResourceStrings.Lookup(175991));
            _info.TextAlignment = TextAlignment.Center;
            _info.Margin = new Thickness(0, 0, 0, 12);
            return _info;
        }

        private enum Page { Details = 0, Summary = 1 }
    }
}
