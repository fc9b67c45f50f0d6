/*
 * Shows Telerik RadWindow alert and confirm dialogs from any thread and exposes their closing as
 * tasks. Each async method queues its dialog on the application dispatcher with BeginInvoke. It
 * returns a TaskCompletionSource task that the dialog's Closed handler completes. The void
 * ShowAlert and ShowSimpleAlert start the same work and discard the task. Message strings go into
 * a fixed-width wrapping TextBlock from CreateTextBlock. The string ConfirmAsync builds that
 * TextBlock on the dispatcher before calling the UIElement overload.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Telerik.Windows.Controls;

namespace Recipes
{
    /// <summary>
    /// 自前MessageBoxクラス
    /// スレッドセーフにTelerikのAlertとConfirmをかける
    /// </summary>
    class MessageDialogs
    {
        /// <summary>
        /// Width in device-independent units at which message text wraps, shared by every dialog
        /// built from a string.
        /// </summary>
        static int textBlockWidth = 250;

        static TextBlock CreateTextBlock(string text)
        {
            return new TextBlock
            {
                Text = text,
                Width = textBlockWidth,
                TextWrapping = TextWrapping.Wrap
            };
        }

        public static void ShowAlert(string message, string header, string? okButtonText = null, Window? owner = null)
        {
            // The returned task is discarded, so the caller does not wait for the dialog to close.
            _ = ShowAlertAsync(message, header, okButtonText, owner);
        }

        public static Task ShowAlertAsync(string message, string header, string? okButtonText = null, Window? owner = null)
        {
            var dispatcher = Application.Current.Dispatcher;

            // RunContinuationsAsynchronously keeps code awaiting this task from running inline
            // inside the dialog's Closed handler on the UI thread.
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            // save settingwindowを呼びながら開くのでBeginInvokeする
            dispatcher.BeginInvoke(() =>
             {
                 // The owner falls back to the main window as it is when the queued callback runs,
                 // not when this method was called.
                 RadWindow.Alert(new DialogParameters()
                 {
                     Owner = owner ?? Application.Current.MainWindow,
                     Content = CreateTextBlock(message), // Width指定するためTextBlockを自前で持つ
                     Header = header,
                     OkButtonContent = okButtonText ?? Strings.LegalText,
                     DialogStartupLocation = WindowStartupLocation.CenterOwner,
                     Closed = (s, e) =>
                     {
                         completion.TrySetResult();
                     },
                 });
             });

            // The task completes when the dialog closes, whichever way the user closed it.
            return completion.Task;
        }

        /// <summary>
        /// Unwrap turns the nested task from InvokeAsync into the inner confirm task, so the caller
        /// awaits the user's choice, not just the queuing.
        /// </summary>
        public static Task<bool> ConfirmAsync(string message, string header, Window? owner = null, string? okButtonText = null, string? cancelButtonText = null)
        {
            // The text block is made on the dispatcher, as the alerts make theirs, so any thread may
            // call this.
            return Application.Current.Dispatcher.InvokeAsync(() => ConfirmAsync(CreateTextBlock(message), header, owner, okButtonText, cancelButtonText)).Task.Unwrap();
        }

        /// <summary>
        /// content is a UI element, so it must be created on the dispatcher thread. Callers on
        /// other threads use the string overload.
        /// </summary>
        public static Task<bool> ConfirmAsync(UIElement content, string header, Window? owner = null, string? okButtonText = null, string? cancelButtonText = null)
        {
            var dispatcher = Application.Current.Dispatcher;

            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            // save settingwindowを呼びながら開くのでBeginInvokeする
            dispatcher.BeginInvoke(() =>
            {
                RadWindow.Confirm(new DialogParameters()
                {
                    Owner = owner ?? Application.Current.MainWindow,
                    Content = content, // Width指定するためTextBlockを自前で持つ
                    Header = header,
                    OkButtonContent = okButtonText ?? Strings.CreditsText,
                    CancelButtonContent = cancelButtonText ?? Strings.CancelText,
                    DialogStartupLocation = WindowStartupLocation.CenterOwner,
                    Closed = (s, e) =>
                    {
                        // DialogResult is null when the dialog is closed without choosing a
                        // button. That counts as a cancel and yields false.
                        bool result = e.DialogResult ?? false;
                        completion.TrySetResult(result);
                    },
                });
            });

            return completion.Task;
        }

        public static void ShowSimpleAlert(string message, string? header = null, Window? owner = null)
        {
            _ = ShowSimpleAlertAsync(message, header, owner);
        }

        public static Task ShowSimpleAlertAsync(string message, string? header = null, Window? owner = null)
        {
            var dispatcher = Application.Current.Dispatcher;

            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            // save settingwindowを呼びながら開くのでBeginInvokeする
            dispatcher.BeginInvoke(() =>
            {
                RadWindow.Alert(new DialogParameters()
                {
                    Owner = owner ?? Application.Current.MainWindow,
                    Content = CreateTextBlock(message), // Width指定するためTextBlockを自前で持つ
                    Header = header ?? Strings.TermsText,
                    OkButtonContent = Strings.LegalText,
                    DialogStartupLocation = WindowStartupLocation.CenterOwner,
                    Closed = (s, e) =>
                    {
                        completion.TrySetResult();
                    },
                });
            });

            return completion.Task;
        }
    }
}
