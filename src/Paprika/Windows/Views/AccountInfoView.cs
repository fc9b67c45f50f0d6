/*
 * Shows a sync-status area and drives its add button, both based on the subscription mode,
 * SessionState.AppSettings.IsDebug and the isSyncing flag. On load the view seeds isSyncing from
 * the current settings and redraws once. It then subscribes to seven MessageBus message types, and
 * on unload it removes the same seven subscriptions. ResultHolder and OperationResult messages
 * flip isSyncing, and every handler ends in UpdateOrientation, which hides all status elements and
 * then re-shows one combination. The button click branches on the same mode and IsDebug checks
 * that UpdateOrientation uses.
 */
using Paprika.Windows.Base;
using Paprika.Windows.Billing;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Recipes;
using Paprika.Shared.Billing;

namespace Paprika.Windows.Views
{
    public partial class AccountInfoView
    {
        /// <summary>
        /// Set true by ResultHolder and false by OperationResult. UpdateOrientation checks it
        /// before the stored error and date, so while it is true the syncing text and indicator win
        /// even if an error is stored.
        /// </summary>
        private bool isSyncing;

        public AccountInfoView()
        {
            InitializeComponent();
        }

        protected override void ControlLoaded(object sender, RoutedEventArgs e)
        {
            base.ControlLoaded(sender, e);

            // Seeds the flag from the current state because a sync may already be running before
            // this view subscribes to ResultHolder (sync started).
            isSyncing = SessionState.AppSettings.IsSyncing;
            // Draws the initial state now, because the subscriptions below only redraw when a
            // message arrives.
            UpdateOrientation();

            // Each of these seven subscriptions is removed in ControlUnloaded with the same type
            // and handler, so adding one here needs a matching Unsubscribe there.
            global::Recipes.MessageBus.Instance.Subscribe<SyncQueue>(OnPropertyChangedHandler);
            global::Recipes.MessageBus.Instance.Subscribe<ClientHolder>(OnPropertyChangedHandler);
            global::Recipes.MessageBus.Instance.Subscribe<ResultHolder>(OnSyncHandler);
            global::Recipes.MessageBus.Instance.Subscribe<OperationResult>(OnSyncHandler);
            global::Recipes.MessageBus.Instance.Subscribe<ShoppingListDraft>(OnPropertyChangedHandler);
            global::Recipes.MessageBus.Instance.Subscribe<PurchaseModeHolder>(OnPropertyChangedHandler);
            global::Recipes.MessageBus.Instance.Subscribe<PantryDraft>(OnPropertyChangedHandler);
        }

        protected override void ControlUnloaded(object sender, RoutedEventArgs e)
        {
            base.ControlUnloaded(sender, e);

            global::Recipes.MessageBus.Instance.Unsubscribe<SyncQueue>(OnPropertyChangedHandler);
            global::Recipes.MessageBus.Instance.Unsubscribe<ClientHolder>(OnPropertyChangedHandler);
            global::Recipes.MessageBus.Instance.Unsubscribe<ResultHolder>(OnSyncHandler);
            global::Recipes.MessageBus.Instance.Unsubscribe<OperationResult>(OnSyncHandler);
            global::Recipes.MessageBus.Instance.Unsubscribe<ShoppingListDraft>(OnPropertyChangedHandler);
            global::Recipes.MessageBus.Instance.Unsubscribe<PurchaseModeHolder>(OnPropertyChangedHandler);
            global::Recipes.MessageBus.Instance.Unsubscribe<PantryDraft>(OnPropertyChangedHandler);
        }

        private void OnAddButtonClick(object sender, RoutedEventArgs e)
        {
            // The branch order mirrors UpdateOrientation: Free opens the purchase dialog; non-Free
            // with IsDebug false publishes EnabledFlag(true); non-Free with IsDebug true starts a
            // sync directly.
            if (SubscriptionManager.Instance.CurrentMode == PurchaseMode.Free)
            {
                // Owner is set to the containing window so the dialog is modal to it, and
                // ShowDialog blocks until the dialog closes.
                PurchaseDialog purchaseDialog = new PurchaseDialog(false, false) { Owner = Window.GetWindow(this) };
                purchaseDialog.ShowDialog();
            }
            else if (!SessionState.AppSettings.IsDebug)
            {
                global::Recipes.MessageBus.Instance.Publish(new EnabledFlag(true));
            }
            else
            {
                SessionState.AppSettings.StartSync(true, true);
            }
        }

        /// <summary>
        /// ResultHolder (sync started) and OperationResult (sync ended) are not read; only the flag they toggle changes what
        /// UpdateOrientation shows.
        /// </summary>
        private void OnSyncHandler(ResultHolder e)
        {
            isSyncing = true;
            UpdateOrientation();
        }

        private void OnSyncHandler(OperationResult e)
        {
            isSyncing = false;
            UpdateOrientation();
        }

        /// <summary>
        /// These five handlers ignore their payload and only redraw, because UpdateOrientation
        /// reads everything it needs from SubscriptionManager, settings and isSyncing.
        /// </summary>
        private void OnPropertyChangedHandler(PurchaseModeHolder e)
        {
            UpdateOrientation();
        }

        private void OnPropertyChangedHandler(ShoppingListDraft e)
        {
            UpdateOrientation();
        }

        private void OnPropertyChangedHandler(PantryDraft e)
        {
            UpdateOrientation();
        }

        private void OnPropertyChangedHandler(SyncQueue e)
        {
            UpdateOrientation();
        }

        private void OnPropertyChangedHandler(ClientHolder e)
        {
            UpdateOrientation();
        }

        private void UpdateOrientation()
        {
            // Every element starts hidden so that each branch below only turns on what it needs;
            // without this, elements shown for an earlier state would stay visible.
            global::Recipes.UIElementExtensions.SetVisible(SetupSyncText, false);
            global::Recipes.UIElementExtensions.SetVisible(EmailText, false);
            global::Recipes.UIElementExtensions.SetVisible(StatusText, false);
            global::Recipes.UIElementExtensions.SetVisible(Indicator, false);
            global::Recipes.UIElementExtensions.SetVisible(SyncIcon, false);
            global::Recipes.UIElementExtensions.SetVisible(SyncErrorIcon, false);
            global::Recipes.UIElementExtensions.SetVisible(UnlockIcon, false);

            // Example: mode not Free, IsDebug true, not syncing, SyncError2 empty and a date that
            // parses shows the email, the last-synced text and SyncIcon.
            if (SubscriptionManager.Instance.CurrentMode != PurchaseMode.Free)
            {
                if (SessionState.AppSettings.IsDebug)
                {
                    global::Recipes.UIElementExtensions.SetVisible(EmailText, true);
                    EmailText.Text = SessionState.AppSettings.SyncEmail;

                    string error = AppSettings2.SyncError2;
                    DateTime? lastModified = DateHelper.ParseDate(AppSettings2.LastSyncedDate2);
                    // The cases run in priority order, syncing then error then date, and each one
                    // returns so that a lower case cannot overwrite StatusText.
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
                    // A null parsed date, with no error and no sync running, falls through to show
                    // only the email and SyncIcon.
                    if (lastModified != null)
                    {
                        StatusText.Text = Paprika.Localization.Strings.LastSynced + ": " + lastModified.Value.FormatMonthDay();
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
                // Reached by the non-debug setup branch and by the debug branch when nothing
                // matched above; both end with SyncIcon visible.
                global::Recipes.UIElementExtensions.SetVisible(SyncIcon, true);
            }
            else
            {
                // Free mode shows only the unlock text and UnlockIcon; the email and status stay
                // hidden.
                SetupSyncText.Text = Paprika.Localization.Strings.UnlockFullVersion;
                global::Recipes.UIElementExtensions.SetVisible(SetupSyncText, true);
                global::Recipes.UIElementExtensions.SetVisible(UnlockIcon, true);
            }
        }
    }
}
