using System;
using System.Collections.Generic;
using System.Windows;
using Recipes;

namespace Paprika.Windows.Base
{
    /// <summary>
    /// Keeps the size and place of the other version's WPF windows in the program's settings
    /// (AppSettings2), one entry per key, the way LayoutStateManager keeps those of RadWindows.
    /// </summary>
    public class WindowStateManager
    {
        public enum Key
        {
            ChooseCategoriesWindowsState,
        }

        public static WindowStateManager Instance { get; } = new WindowStateManager();

        private static string SettingName(Key key) => nameof(WindowStateManager) + key;

        public void SaveWindowState(Key key, Window window)
        {
            AppSettings2.SetValue(SettingName(key), new Dictionary<string, double>
            {
                [nameof(Window.Left)] = Math.Max(window.Left, 0d),
                [nameof(Window.Top)] = Math.Max(window.Top, 0d),
                [nameof(Window.Width)] = Math.Max(window.Width, window.MinWidth),
                [nameof(Window.Height)] = Math.Max(window.Height, window.MinHeight),
                [nameof(Window.WindowState)] = window.WindowState == WindowState.Maximized ? 1 : 0,
            });
        }

        /// <summary>
        /// Restores the saved size and maximized state; the saved place only with
        /// <paramref name="restorePosition"/>, else the window opens centred on its owner.
        /// </summary>
        public void OpenWindowMaximized(Key key, Window window, bool restorePosition)
        {
            var values = AppSettings2.GetValue<Dictionary<string, double>>(SettingName(key), null);
            if (values == null)
                return;

            window.Width = Math.Max(values[nameof(Window.Width)], window.MinWidth);
            window.Height = Math.Max(values[nameof(Window.Height)], window.MinHeight);
            window.WindowState = values[nameof(Window.WindowState)] == 1d ? WindowState.Maximized : WindowState.Normal;
            if (restorePosition)
            {
                window.Left = Math.Min(values[nameof(Window.Left)], SystemParameters.PrimaryScreenWidth - window.Width);
                window.Top = Math.Min(values[nameof(Window.Top)], SystemParameters.PrimaryScreenHeight - window.Height);
            }
            else
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
        }
    }
}
