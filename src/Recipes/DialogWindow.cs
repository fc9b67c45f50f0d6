/*
 * A base dialog built on RadWindow that applies a shared style and a resource-bound background,
 * offers an awaitable modal show, and maps a plain Escape press to the dialog's cancel button or,
 * failing that, to closing. Subclasses hook in through the three virtual lifecycle methods, which
 * are attached only outside the designer. Configure sets sizing and placement and is meant to run
 * before the dialog is shown.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls;
namespace Recipes {
    public class DialogWindow : Telerik.Windows.Controls.RadWindow {

        public DialogWindow() {
            Style = (Style)Application.Current.Resources[ResourceStrings.Lookup(173251)];
            // SetResourceReference keeps the background tied to the resource key, so a brush
            // swapped in the resources later is picked up without resetting the property.
            SetResourceReference(BackgroundProperty, Windows11ResourceKey.TertiaryBackgroundBrush);

            // In the designer the lifecycle handlers are not attached, so subclass overrides never
            // run there.
            if (!System.ComponentModel.DesignerProperties.GetIsInDesignMode(this)) {
                Initialized += new System.EventHandler(WindowInitialized);
                Loaded += new System.Windows.RoutedEventHandler(WindowLoaded);
                Unloaded += new System.Windows.RoutedEventHandler(WindowUnloaded);
            }
        }
        public Task<bool?> ShowDialogAsync() {
            // RunContinuationsAsynchronously keeps awaiting code from running inline inside
            // SetResult on the dispatcher callback. BeginInvoke queues ShowDialog, so the task is
            // returned before the modal loop starts, and an exception from ShowDialog reaches the
            // awaiter through the task.
            var completion = new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
            Dispatcher.BeginInvoke(new Action(delegate {
                try {
                    completion.SetResult(ShowDialog());
                }
                catch (Exception ex) {
                    completion.SetException(ex);
                }
            }));
            return completion.Task;
        }
        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);
            // Only an unhandled Escape with no modifier held continues; Shift+Escape or a key
            // already handled by a child is left alone.
            if (e.Handled || e.Key != Key.Escape || Keyboard.Modifiers != ModifierKeys.None) {
                return;
            }
            e.Handled = true;
            // Raising Click on the cancel button runs its own handlers; a cancel button that is
            // disabled or hidden is ignored and the dialog simply closes.
            if (FindCancelButton(this) is Button cancelButton && cancelButton.IsEnabled && cancelButton.IsVisible) {
                cancelButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
            else {
                Close();
            }
        }
        /// <summary>
        /// Depth-first search of the visual tree that returns the first IsCancel button in
        /// pre-order, or null when there is none; it only sees visuals that have already been
        /// generated.
        /// </summary>
        private static Button FindCancelButton(DependencyObject parent) {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++) {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is Button button && button.IsCancel) {
                    return button;
                }
                var found = FindCancelButton(child);
                if (found != null) {
                    return found;
                }
            }
            return null;
        }
        public void Configure(string header = null, int width = 0, int height = 0) {
            // Zero means "not given". SizeToContent is turned off only when both sizes are given,
            // so Configure("X", 400, 0) sets Width to 400 while SizeToContent stays true.
            SizeToContent = true;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if (header != null) {
                Header = header;
            }
            if (width != 0 && height != 0) {
                SizeToContent = false;
            }
            if (width != 0) {
                Width = width;
            }
            if (height != 0) {
                Height = height;
            }
            // The 100 by 100 minimum is applied on every call, whatever the arguments.
            MinWidth = 100;
            MinHeight = 100;
        }
        protected virtual void WindowInitialized(object sender, System.EventArgs e) {
        }
        protected virtual void WindowLoaded(object sender, System.Windows.RoutedEventArgs e) {
        }
        protected virtual void WindowUnloaded(object sender, System.Windows.RoutedEventArgs e) {
        }
    }
}
