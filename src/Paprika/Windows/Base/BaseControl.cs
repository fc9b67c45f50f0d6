/*
 * Base user control that ties itself to the lifetime of its hosting window and offers dialog
 * helpers. Outside design mode the constructor hooks Initialized, Loaded and Unloaded. Loaded
 * finds the owning window and subscribes WindowClosing. Unloaded removes that subscription and
 * closes any ModalWindow still set. The dialog helpers pass the current window to MessageDialogs
 * as owner. Subclasses override the virtual handlers and should call base, or the logging and
 * window tracking are lost.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Paprika.Shared.Utils;

namespace Paprika.Windows.Base
{
    public class BaseControl : UserControl
    {
        /// <summary>
        /// Window shown modally for this control; it is closed and cleared when the control
        /// unloads.
        /// </summary>
        private Window _modalWindow;

        /// <summary>
        /// Window whose Closing event this control is subscribed to; set in ControlLoaded and
        /// cleared in ControlUnloaded.
        /// </summary>
        private Window _ownerWindow;

        public BaseControl()
        {
            // In the designer no lifecycle handlers are attached, so logging and window tracking
            // never run there.
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            Initialized += ControlInitialized;
            Loaded += ControlLoaded;
            Unloaded += ControlUnloaded;
        }

        /// <summary>
        /// Walks up the visual tree to the nearest main window; it returns null when the control is
        /// not yet in the tree or is hosted elsewhere.
        /// </summary>
        public global::Recipes.DoubleSortComparer MainWindow
        {
            get
            {
                // Checks each ancestor, starting from the direct visual parent, and returns the
                // first one of type DoubleSortComparer.
                DependencyObject parent = VisualTreeHelper.GetParent(this);
                while (parent != null)
                {
                    var result = parent as global::Recipes.DoubleSortComparer;
                    if (result != null)
                        return result;
                    parent = VisualTreeHelper.GetParent(parent);
                }
                return null;
            }
        }

        public Window ModalWindow
        {
            get => _modalWindow;
            set => _modalWindow = value;
        }

        public Window OwnerWindow
        {
            get => _ownerWindow;
            set => _ownerWindow = value;
        }

        protected virtual void ControlInitialized(object sender, System.EventArgs e)
        {
            // Logs a looked-up format string filled in with this control's ToString value.
            global::Recipes.TraceLog.LogInfo(string.Format(global::Recipes.ResourceStrings.Lookup(63756), this));
        }

        protected virtual void ControlLoaded(object sender, RoutedEventArgs e)
        {
            global::Recipes.TraceLog.LogInfo(string.Format(global::Recipes.ResourceStrings.Lookup(63781), this));
            // GetWindow returns null when no window hosts the control; then nothing is subscribed
            // and OwnerWindow keeps its previous value.
            if (Window.GetWindow(this) is {} window)
            {
                window.Closing += WindowClosing;
                _ownerWindow = window;
            }
        }

        protected virtual void ControlUnloaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes from the window stored at load time rather than looking the window up
            // again.
            if (_ownerWindow != null)
            {
                _ownerWindow.Closing -= WindowClosing;
                _ownerWindow = null;
            }

            global::Recipes.TraceLog.LogInfo(string.Format(global::Recipes.ResourceStrings.Lookup(63961), this));
            // An open modal window is closed together with the control, and the field is cleared
            // either way.
            if (_modalWindow != null)
                _modalWindow.Close();
            _modalWindow = null;
        }

        public void ShowAlert(string title, string message = null)
        {
            // The owner comes from Window.GetWindow, which is null when the control is not inside
            // a window.
            global::Recipes.MessageDialogs.ShowAlert(message, title, null, Window.GetWindow(this));
        }

        public Task<bool> ShowConfirmation(string title, string message, string yesText = null, string noText = null)
        {
            // The arguments reach ConfirmAsync as message then title, the reverse of this method's
            // parameter order.
            return global::Recipes.MessageDialogs.ConfirmAsync(message, title, Window.GetWindow(this), yesText, noText);
        }

        public void ShowError(string title, string subtitle, string exception = null)
        {
            // A non-null exception text goes on its own line below the subtitle, for example "Save
            // failed" followed by the exception text.
            global::Recipes.MessageDialogs.ShowAlert(exception == null ? subtitle : subtitle + System.Environment.NewLine + exception, title, null, Window.GetWindow(this));
        }

        /// <summary>
        /// Empty hook that runs while the owning window closes; overrides can set e.Cancel to keep
        /// the window open.
        /// </summary>
        protected virtual void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }
    }
}
