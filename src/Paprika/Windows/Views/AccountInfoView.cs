using Paprika.Windows.Base;
using Paprika.Windows.Billing;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Paprika.Windows.Views
{
    public partial class AccountInfoView
    {
        private bool isSyncing;

        public AccountInfoView()
        {
            InitializeComponent();
        }

        protected override void ControlLoaded(object sender, RoutedEventArgs e)
        {
            base.ControlLoaded(sender, e);

            // Seeds the flag from the current state because a sync may already be running before
            // this view subscribes to SyncStarted.
            isSyncing = CloudSync.Instance.IsSyncing;
            UpdateOrientation();

            global::Recipes.MessageBus.Instance.Subscribe<CloudSyncCredentialsChanged>(OnPropertyChangedHandler);
            global::Recipes.MessageBus.Instance.Subscribe<CloudSyncCountChanged>(OnPropertyChangedHandler);
            global::Recipes.MessageBus.Instance.Subscribe<SyncStarted>(OnSyncHandler);
            global::Recipes.MessageBus.Instance.Subscribe<SyncEnded>(OnSyncHandler);
            global::Recipes.MessageBus.Instance.Subscribe<SyncChanged>(OnPropertyChangedHandler);
            global::Recipes.MessageBus.Instance.Subscribe<AddOnChanged>(OnPropertyChangedHandler);
            global::Recipes.MessageBus.Instance.Subscribe<IntegrationChanged>(OnPropertyChangedHandler);
        }

        /// <summary>
        /// Each registration made in ControlLoaded is undone here, so an unloaded view stops
        /// reacting to messages; a reload registers again.
        /// </summary>
        protected override void ControlUnloaded(object sender, RoutedEventArgs e)
        {
            base.ControlUnloaded(sender, e);

            global::Recipes.MessageBus.Instance.Unsubscribe<CloudSyncCredentialsChanged>(OnPropertyChangedHandler);
            global::Recipes.MessageBus.Instance.Unsubscribe<CloudSyncCountChanged>(OnPropertyChangedHandler);
            global::Recipes.MessageBus.Instance.Unsubscribe<SyncStarted>(OnSyncHandler);
            global::Recipes.MessageBus.Instance.Unsubscribe<SyncEnded>(OnSyncHandler);
            global::Recipes.MessageBus.Instance.Unsubscribe<SyncChanged>(OnPropertyChangedHandler);
            global::Recipes.MessageBus.Instance.Unsubscribe<AddOnChanged>(OnPropertyChangedHandler);
            global::Recipes.MessageBus.Instance.Unsubscribe<IntegrationChanged>(OnPropertyChangedHandler);
        }

        /// <summary>
        /// The click follows the same precedence as the display: purchase if locked, account setup
        /// if there are no credentials, otherwise a sync.
        /// </summary>
        private void OnAddButtonClick(object sender, RoutedEventArgs e)
        {
            if (!StoreMonitor.Instance.IsUnlocked)
            {
                // Owned by the host window so the modal dialog stays on top of it.
                PurchaseDialog purchaseDialog = new PurchaseDialog(false, false) { Owner = Window.GetWindow(this) };
                purchaseDialog.ShowDialog();
            }
            else if (!CloudSync.Instance.HasSyncCredentials)
            {
                global::Recipes.MessageBus.Instance.Publish(new AccountTypeRequested(true));
            }
            else
            {
                CloudSync.Instance.RequestSync(true, true);
            }
        }

        /// <summary>
        /// SyncStarted and SyncEnded carry no state; only the flag they toggle changes what
        /// UpdateOrientation shows.
        /// </summary>
        private void OnSyncHandler(SyncStarted e)
        {
            isSyncing = true;
            UpdateOrientation();
        }

        private void OnSyncHandler(SyncEnded e)
        {
            isSyncing = false;
            UpdateOrientation();
        }

        private void OnPropertyChangedHandler(AddOnChanged e)
        {
            UpdateOrientation();
        }

        private void OnPropertyChangedHandler(SyncChanged e)
        {
            UpdateOrientation();
        }

        private void OnPropertyChangedHandler(IntegrationChanged e)
        {
            UpdateOrientation();
        }

        private void OnPropertyChangedHandler(CloudSyncCredentialsChanged e)
        {
            UpdateOrientation();
        }

        private void OnPropertyChangedHandler(CloudSyncCountChanged e)
        {
            UpdateOrientation();
        }

        /// <summary>
        /// Shows exactly one state: every icon and text is hidden first, then one branch turns on
        /// its own set. Precedence is locked (unlock prompt), no credentials (setup prompt),
        /// syncing, failed, last-synced time, else a bare sync icon.
        /// </summary>
        private void UpdateOrientation()
        {
            global::Recipes.UIElementExtensions.SetVisible(SetupSyncText, false);
            global::Recipes.UIElementExtensions.SetVisible(EmailText, false);
            global::Recipes.UIElementExtensions.SetVisible(StatusText, false);
            global::Recipes.UIElementExtensions.SetVisible(Indicator, false);
            global::Recipes.UIElementExtensions.SetVisible(SyncIcon, false);
            global::Recipes.UIElementExtensions.SetVisible(SyncErrorIcon, false);
            global::Recipes.UIElementExtensions.SetVisible(UnlockIcon, false);

            if (StoreMonitor.Instance.IsUnlocked)
            {
                if (CloudSync.Instance.HasSyncCredentials)
                {
                    global::Recipes.UIElementExtensions.SetVisible(EmailText, true);
                    EmailText.Text = CloudSync.Instance.AccountEmail;

                    string error = SystemValues.SyncError;
                    DateTime? lastModified = DateTimeParser.Parse(SystemValues.SyncLastModified);
                    // Syncing is checked before the stored error, so a sync in progress hides an
                    // earlier failure until it ends.
                    if (isSyncing)
                    {
                        StatusText.Text = Paprika.Localization.Strings.Syncing;
                        global::Recipes.UIElementExtensions.SetVisible(StatusText, true);
                        global::Recipes.UIElementExtensions.SetVisible(Indicator, true);
                        return;
                    }
                    if (!string.IsNullOrEmpty(error))
                    {
                        StatusText.Text = Paprika.Localization.Strings.SyncFailed;
                        global::Recipes.UIElementExtensions.SetVisible(StatusText, true);
                        global::Recipes.UIElementExtensions.SetVisible(SyncErrorIcon, true);
                        return;
                    }
                    if (lastModified != null)
                    {
                        StatusText.Text = Paprika.Localization.Strings.LastSynced + ": " + lastModified.Value.ToRelativeDateString();
                        global::Recipes.UIElementExtensions.SetVisible(StatusText, true);
                        global::Recipes.UIElementExtensions.SetVisible(SyncIcon, true);
                        return;
                    }
                }
                else
                {
                    SetupSyncText.Text = Paprika.Localization.Strings.SetUpSync;
                    global::Recipes.UIElementExtensions.SetVisible(SetupSyncText, true);
                }
                // Reached with credentials but no error and no parsable last-sync time, or with no
                // credentials; either way the sync icon is shown.
                global::Recipes.UIElementExtensions.SetVisible(SyncIcon, true);
            }
            else
            {
                SetupSyncText.Text = Paprika.Localization.Strings.UnlockFullVersion;
                global::Recipes.UIElementExtensions.SetVisible(SetupSyncText, true);
                global::Recipes.UIElementExtensions.SetVisible(UnlockIcon, true);
            }
        }
    }
}
