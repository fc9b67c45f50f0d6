/*
 * A user control that shows mail sync status and account actions, keeping its labels, menu items
 * and primary button in step with SessionState.AppSettings. On load it sets the busy state,
 * refreshes the status and subscribes four handlers on the shared message bus. Unloading
 * unsubscribes the same four, so the two lists must stay matched or a detached view keeps
 * receiving messages. Bus messages lead into RefreshStatus and SetBusy, which read the settings
 * afresh on each call. The upgrade, restore and manage menu items only raise events for a host to
 * handle.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Recipes;

public partial class MailSyncView : UserControl
{
    public event EventHandler? Refreshed;
    public event EventHandler? UpgradeRequested;
    public event EventHandler? RestoreRequested;
    public event EventHandler? ManageRequested;

    public MailSyncView()
    {
        InitializeComponent();
        // Automation ids are set after InitializeComponent because the named control fields are
        // only assigned by that call.
        AutomationExtensions.SetAutomationId(restoreMenuItem, ResourceStrings.Lookup(127134));
        AutomationExtensions.SetAutomationId(upgradeMenuItem, ResourceStrings.Lookup(66403));
        AutomationExtensions.SetAutomationId(manageMenuItem, ResourceStrings.Lookup(94305));
        AutomationExtensions.SetAutomationId(lastSyncLabel, ResourceStrings.Lookup(94258));
        AutomationExtensions.SetAutomationId(actionsDropDown, ResourceStrings.Lookup(94365));
        AutomationExtensions.SetAutomationId(syncMenuItem, ResourceStrings.Lookup(174323));
        AutomationExtensions.SetAutomationId(syncEmailLabel, ResourceStrings.Lookup(174216));
        AutomationExtensions.SetAutomationId(primaryButton, ResourceStrings.Lookup(174265));
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Busy state comes from the live syncing flag before subscribing, so a sync that is
        // already running when the view loads still shows as busy.
        SetBusy(SessionState.AppSettings.IsSyncing);
        RefreshStatus();
        MessageBus.Instance.Subscribe<ShoppingListDraft>(OnListChanged);
        MessageBus.Instance.Subscribe<ResultHolder>(OnSyncStarted);
        MessageBus.Instance.Subscribe<OperationResult>(OnSyncFinished);
        MessageBus.Instance.Subscribe<PurchaseModeHolder>(OnPurchaseModeChanged);

        // Titles are projected in AllModes order, so combo index i maps back to AllModes[i] in
        // OnSyncModeChanged, and the stored mode's position in AllModes picks the initial item.
        var direction = ModeExtensions.ParseMode(AppSettings2.SyncUpdate2);
        accountComboBox.ItemsSource = ModeExtensions.AllModes.Select(ModeExtensions.GetTitle);
        accountComboBox.SelectedIndex = ModeExtensions.AllModes.IndexOf(direction);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        MessageBus.Instance.Unsubscribe<ShoppingListDraft>(OnListChanged);
        MessageBus.Instance.Unsubscribe<ResultHolder>(OnSyncStarted);
        MessageBus.Instance.Unsubscribe<OperationResult>(OnSyncFinished);
        MessageBus.Instance.Unsubscribe<PurchaseModeHolder>(OnPurchaseModeChanged);
    }

    private async void OnDisconnectClicked(object sender, RoutedEventArgs e)
    {
        // Nothing changes unless the dialog is confirmed. Refreshed is raised after Disconnect, so
        // listeners see the new state before the warning appears.
        var confirmed = await UIElementExtensions.ConfirmAsync(this, Strings.InviteText, Strings.JoinText, null, null);
        if (confirmed)
        {
            SessionState.AppSettings.Disconnect();
            Refreshed?.Invoke(this, EventArgs.Empty);
            UIElementExtensions.ShowWarning(this, Strings.DeclineText, Strings.AcceptText, null);
        }
    }

    private void OnPrimaryClicked(object sender, RoutedEventArgs e)
    {
        // Signed-in users get the purchase window, owned by this control's window. Everyone else
        // is sent to connect instead.
        if (SessionState.AppSettings.SignedIn)
        {
            SessionState.AppSettings.PrepareUpgrade();
            new PurchaseWindow(Stage.Fourth, false, null, null, false) { Owner = Window.GetWindow(this) }.Show();
        }
        else
        {
            SessionState.AppSettings.Connect(true, true);
        }
    }

    private void OnSyncModeChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when nothing is selected, and indexing AllModes with it would throw.
        if (accountComboBox.SelectedIndex < 0)
        {
            return;
        }

        var direction = ModeExtensions.AllModes[accountComboBox.SelectedIndex];
        SessionState.AppSettings.SetSyncDirection(direction);
    }

    private void OnUpgradeClicked(object sender, RoutedEventArgs e) => UpgradeRequested?.Invoke(this, EventArgs.Empty);
    private void OnRestoreClicked(object sender, RoutedEventArgs e) => RestoreRequested?.Invoke(this, EventArgs.Empty);
    private void OnManageClicked(object sender, RoutedEventArgs e) => ManageRequested?.Invoke(this, EventArgs.Empty);

    private async void OnSyncClicked(object sender, RoutedEventArgs e)
    {
        await ActivationHelper.ActivateAsync(this);
    }

    private void OnListChanged(ShoppingListDraft message) => RefreshStatus();

    private void OnSyncStarted(ResultHolder message) => SetBusy(true);

    private void OnSyncFinished(OperationResult message)
    {
        // Busy is cleared whatever the result carries, because the message itself is never
        // inspected.
        RefreshStatus();
        SetBusy(false);
    }

    private void OnPurchaseModeChanged(PurchaseModeHolder message)
    {
        RefreshStatus();
        // Unlike the finish handler, busy comes from the live IsSyncing flag, since this message
        // can arrive while a sync is still in progress.
        SetBusy(SessionState.AppSettings.IsSyncing);
    }

    public void RefreshStatus()
    {
        syncEmailLabel.Content = SessionState.AppSettings.SyncEmail;
        lastSyncLabel.Content = FormatLastSync(AppSettings2.LastSyncedDate2);

        var signedIn = SessionState.AppSettings.SignedIn;
        statusLabel.Content = SessionState.AppSettings.LoginEmail;
        // The login email label shows only when signed out, and messageText only when signed in,
        // so each sign-in state shows one of the two.
        UIElementExtensions.SetVisible(statusLabel, !signedIn);

        messageText.Text = SessionState.AppSettings.BackgroundSyncMessage;
        UIElementExtensions.SetVisible(messageText, signedIn);

        // The sync menu item and its separator share one flag, computed from debug, subscription
        // mode, local-only and test-mode state.
        var showSync = ActivationHelper.IsPurchaseAllowed(SessionState.AppSettings.IsDebug, SubscriptionManager.Instance.CurrentMode, SubscriptionManager.Instance.IsLocalOnly, SubscriptionStatus.IsTestMode);
        UIElementExtensions.SetVisible(menuSeparator, showSync);
        UIElementExtensions.SetVisible(syncMenuItem, showSync);
    }

    private void SetBusy(bool isSyncing)
    {
        primaryButton.IsEnabled = !isSyncing;
        // The signed-in caption is read at call time, so after a sign-in change the text updates
        // only on the next SetBusy call.
        primaryButton.Content = isSyncing ? Strings.WishlistText : (SessionState.AppSettings.SignedIn ? Strings.ToppingText : Strings.HistoryText);
        UIElementExtensions.SetVisible(progressBar, isSyncing);
    }

    private string FormatLastSync(string? value)
    {
        // A null value skips parsing. If no date results, the fallback text is returned instead of
        // a year-and-month string.
        var date = value != null ? DateHelper.ParseDate(value) : null;
        return date.HasValue ? DateTimeExtensions.FormatYearMonth(date.Value) : Strings.PrepStepsText;
    }
}
