/*
 * Non-blocking progress dialog: Create shows it asynchronously and returns at once, and
 * RequestClose may arrive before or after the window has loaded. Three flags coordinate this, so a
 * close requested early is replayed on load and Close is not called once the window has already
 * closed.
 */
using System;
using System.Windows;

namespace Recipes
{
    /// <summary>
    /// Interaction logic for ProgressWindow.xaml
    /// </summary>
    public partial class ProgressWindow : DialogWindow
    {
        private bool _windowLoaded;
        private bool _hasFired;
        private bool _windowForceClosed;

        #region Constructors

        public ProgressWindow(string message)
        {
            InitializeComponent();
            ProgressBar.SetAutomationId(ResourceStrings.Lookup(86491));
            Configure(message, 260, 0);
            HideMinimizeButton = true;
            HideMaximizeButton = true;
            // Marks the window closed however it closes; WindowForceClose checks this flag.
            Closed += WeakClosed;
        }

        #endregion

        public static ProgressWindow Create(UIElement? owner, string message)
        {
            var result = new ProgressWindow(message)
            {
                Owner = owner is null ? null : Window.GetWindow(owner)
            };
            // Not awaited, so the caller gets the window while the dialog is still showing;
            // failures are logged rather than thrown.
            result.CreateAndWaitAsync();
            return result;
        }

        public void RequestClose()
        {
            _hasFired = true;
            if (_windowLoaded)
            {
                WindowForceClose();
            }
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);
            _windowLoaded = true;
            // A close requested before loading runs now, queued at Background priority so loading
            // finishes first.
            if (_hasFired)
            {
                Dispatcher.BeginInvoke(WindowForceClose, System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        private void WeakClosed(object? sender, Telerik.Windows.Controls.WindowClosedEventArgs e)
        {
            _windowForceClosed = true;
        }

        private void WindowForceClose()
        {
            // Skips Close on a window that has already closed.
            if (!_windowForceClosed)
            {
                Close();
            }
        }

        private async void CreateAndWaitAsync()
        {
            try
            {
                await ShowDialogAsync();
            }
            #pragma warning disable CA1031
            catch (Exception e)
            #pragma warning restore CA1031
            {
                TraceLog.LogError(ResourceStrings.Lookup(93972), e);
            }
        }
    }
}
