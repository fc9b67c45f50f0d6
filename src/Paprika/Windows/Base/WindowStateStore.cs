using System;
using System.Collections.Generic;
using System.Windows;
using Newtonsoft.Json.Linq;
using Recipes;

namespace Paprika.Windows.Base
{
    /// <summary>
    /// Keeps a dialog's size, position and maximized state between sessions in the settings store,
    /// as the program's LayoutStateManager does for its own (Telerik) windows.
    /// </summary>
    public class WindowStateStore
    {
        public enum Key
        {
            ChooseIngredientsWindowState,
            ChooseCategoriesWindowsState
        }

        public static WindowStateStore Instance { get; } = new WindowStateStore();

        /// <summary>
        /// Stored apart from the program's layout settings, which hold its own windows' states.
        /// </summary>
        private static string SettingName(Key key) => nameof(WindowStateStore) + "." + key;

        public void Save(Key key, Window window)
        {
            AppSettings2.SetValue(SettingName(key), new Dictionary<string, double>
            {
                [nameof(Window.Left)] = Math.Max(window.Left, 0d),
                [nameof(Window.Top)] = Math.Max(window.Top, 0d),
                [nameof(Window.Width)] = Math.Max(window.Width, window.MinWidth),
                [nameof(Window.Height)] = Math.Max(window.Height, window.MinHeight),
                [nameof(Window.WindowState)] = window.WindowState == WindowState.Maximized ? 1 : 0
            });
        }

        /// <summary>
        /// Without restorePosition the window keeps its size and state but opens centred on its owner.
        /// </summary>
        public void Restore(Key key, Window window, bool restorePosition)
        {
            JObject values = AppSettings2.GetValue<JObject>(SettingName(key), null);
            if (values == null)
                return;

            window.Width = Math.Max((double)values[nameof(Window.Width)], window.MinWidth);
            window.Height = Math.Max((double)values[nameof(Window.Height)], window.MinHeight);
            window.WindowState = (double)values[nameof(Window.WindowState)] == 1d ? WindowState.Maximized : WindowState.Normal;
            if (restorePosition)
            {
                window.Left = (double)values[nameof(Window.Left)];
                window.Top = (double)values[nameof(Window.Top)];
            }
            else
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
        }
    }
}
