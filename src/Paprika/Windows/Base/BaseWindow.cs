/*
 * Base window that, outside design mode, routes its Initialized, Loaded and Unloaded events to
 * empty virtual handlers for subclasses to override. It adds an awaitable way to show itself
 * modally. Its dialog helpers make this window the owner of each alert or confirmation.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using Paprika.Shared.Utils;

namespace Paprika.Windows.Base
{
    public class BaseWindow : Window
    {
        public BaseWindow()
        {
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            Initialized += WindowInitialized;
            Loaded += WindowLoaded;
            Unloaded += WindowUnloaded;
        }

        protected virtual void WindowInitialized(object sender, System.EventArgs e)
        {
        }

        protected virtual void WindowLoaded(object sender, RoutedEventArgs e)
        {
        }

        protected virtual void WindowUnloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Shows the window modally from async code: ShowDialog starts through the dispatcher and
        /// the task completes with its result.
        /// </summary>
        public Task<bool?> ShowDialogAsync()
        {
            // Continuations run asynchronously, so code awaiting the task does not resume inside
            // SetResult within the dispatcher callback.
            var completion = new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The call is queued rather than made directly, so the task is returned before the
            // blocking loop of ShowDialog begins; the callback stays blocked until the window
            // closes.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                // An exception thrown by ShowDialog faults the returned task instead of escaping
                // into the dispatcher.
                try { completion.SetResult(ShowDialog()); }
                catch (System.Exception ex) { completion.SetException(ex); }
            }));
            return completion.Task;
        }

        public void ShowAlert(string title, string message = null)
        {
            global::Recipes.MessageDialogs.ShowAlert(message, title, owner: this);
        }

        public Task<bool> ShowConfirmation(string title, string message)
        {
            // Unlike the BaseControl version, no custom button texts can be passed.
            return global::Recipes.MessageDialogs.ConfirmAsync(message, title, owner: this);
        }

        public void ShowError(string title, string subtitle, string exception = null)
        {
            // Joins subtitle and exception text with a newline, in the same way as
            // BaseControl.ShowError.
            global::Recipes.MessageDialogs.ShowAlert(exception == null ? subtitle : subtitle + System.Environment.NewLine + exception, title, owner: this);
        }
    }
}
