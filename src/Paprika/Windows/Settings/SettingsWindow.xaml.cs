/*
 * A window of settings tabs that has each tab's view save when the user leaves it. Leaving a tab
 * saves its content through the removed items of the selection change, and closing the window
 * saves the tab still shown, since no tab switch happens then.
 */
#region

using System.Windows;
using Paprika.Windows.Base;
using Telerik.Windows.Controls;

#endregion

namespace Paprika.Windows.Settings
{
    public partial class SettingsWindow : BaseWindow
    {
        #region Constructors and Destructors

        public SettingsWindow()
        {
            InitializeComponent();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// This is read only when the window loads, so it must be set before then; when true, the
        /// sync tab is shown first.
        /// </summary>
        public bool LaunchAtSync { get; set; }

        #endregion

        #region Methods

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);

            if (LaunchAtSync)
            {
                TabControl.SelectedItem = SyncTabItem;
            }
        }

        #endregion

        #region Methods

        private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Tab content that does not implement the settings-store interface is skipped and not
            // saved.
            var selectedView = TabControl.SelectedContent as global::Recipes.ISettingsStore;
            if (selectedView != null)
            {
                selectedView.SaveSettings();
            }
        }

        private void TabControlSelectionChanged(object sender, RadSelectionChangedEventArgs e)
        {
            foreach (RadTabItem removedTabItem in e.RemovedItems)
            {
                var view = removedTabItem.Content as global::Recipes.ISettingsStore;
                if (view != null)
                {
                    view.SaveSettings();
                }
            }
        }

        #endregion
    }
}
