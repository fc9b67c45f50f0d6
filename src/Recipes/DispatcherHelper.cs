/*
 * Tests whether the caller runs on the WPF dispatcher thread, treating a missing application as
 * yes, and queues actions there without waiting.
 */
namespace Recipes;

using System;
using System.Threading;
using System.Windows;

internal class DispatcherHelper
{
    public static bool IsOnUiThread()
    {
        return Application.Current is null || Thread.CurrentThread == Application.Current.Dispatcher.Thread;
    }

    public static void BeginInvokeOnUi(Action action)
    {
        Application.Current.Dispatcher.BeginInvoke(action);
    }
}
