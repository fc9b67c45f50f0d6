/*
 * Dialog that holds settings tabs. Each tab whose content implements ISettingsStore saves its
 * settings when the user leaves that tab or closes the window.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Recipes
{
    public partial class SettingsWindow : DialogWindow
    {
        /// <summary>
        /// When true, the loaded window selects DefaultTab. It must be set before the window loads
        /// to have any effect.
        /// </summary>
        public bool RestoreLastTab { get; set; }
        public SettingsWindow()
        {
            this.InitializeComponent();
            AutomationExtensions.SetAutomationId(SettingsTabs, ResourceStrings.Lookup(68687));
            this.Configure(Strings.SkipText, 640, 0);
        }
        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);
            if (RestoreLastTab)
            {
                SettingsTabs.SelectedItem = DefaultTab;
            }
        }
        /// <summary>
        /// On close only the selected tab is saved, because other tabs already saved when they were
        /// left.
        /// </summary>
        void SettingsWindow_Closing(object sender, WindowPreviewClosedEventArgs e)
        {
            ISettingsStore u = SettingsTabs.SelectedContent as ISettingsStore;
            if (u != null)
            {
                u.SaveSettings();
            }
        }
        void SettingsTabs_SelectionChanged(object sender, Telerik.Windows.Controls.RadSelectionChangedEventArgs e)
        {
            // RemovedItems holds the tab being left, so its content saves before the new tab
            // shows.
            foreach (object o in e.RemovedItems)
            {
                RadTabItem t = o as RadTabItem;
                ISettingsStore u = t.Content as ISettingsStore;
                if (u != null)
                {
                    u.SaveSettings();
                }
            }
        }
    }
}
