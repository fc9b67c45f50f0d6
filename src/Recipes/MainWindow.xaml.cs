/*
 * Code-behind for the application's shell window, a RadWindow that wires keyboard commands,
 * message-bus subscriptions, host-window events and menu handlers. Seven static commands carry an
 * ImageQuality item, and a single executed handler turns the item into a published DownloadItem.
 * OnLoaded subscribes to the bus, restores layout, queues the reopening of any pending cookbook,
 * refreshes menu visibility and then runs at most one purchase flow. When Telerik creates the host
 * window, its SourceInitialized, Activated and ContentRendered events are hooked. Closing saves
 * layout and sets IsClosing. Most menu handlers open a dialog owned by the host window.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Paprika.Shared.Billing;
using Telerik.Windows;
using Telerik.Windows.Controls;

namespace Recipes;

/// <summary>Main window of the Paprika application.</summary>
public partial class DoubleSortComparer : RadWindow
{
    /// <summary>
    /// Static, so the commands and their gestures are shared by every instance; the gestures are
    /// attached once, in the static constructor.
    /// </summary>
    public static RoutedCommand AltActionCommand = new RoutedCommand();
    public static RoutedCommand ActionCommand = new RoutedCommand();
    public static RoutedCommand CtrlActionCommand = new RoutedCommand();
    public static RoutedCommand CtrlAltActionCommand = new RoutedCommand();
    /// <summary>
    /// Each ItemCommand stores an ImageQuality that OnExecuteCommand reads back, so one handler
    /// serves all seven; Ctrl+1 publishes Low and Ctrl+7 publishes Full.
    /// </summary>
    public static RoutedCommand SelectTab1Command = new ItemCommand(ImageQuality.Low);
    public static RoutedCommand SelectTab2Command = new ItemCommand(ImageQuality.Medium);
    public static RoutedCommand SelectTab3Command = new ItemCommand(ImageQuality.High);
    public static RoutedCommand SelectTab4Command = new ItemCommand(ImageQuality.Original);
    public static RoutedCommand SelectTab5Command = new ItemCommand(ImageQuality.Thumbnail);
    public static RoutedCommand SelectTab6Command = new ItemCommand(ImageQuality.Preview);
    public static RoutedCommand SelectTab7Command = new ItemCommand(ImageQuality.Full);

    /// <summary>
    /// A path set before the window loads; OnLoaded queues ReopenPendingCookbook only when this is
    /// non-null, and that method clears it.
    /// </summary>
    private string pendingCookbookKey;
    private bool isClosing;

    public string PendingCookbookKey
    {
        get => pendingCookbookKey;
        set
        {
            pendingCookbookKey = value;
        }
    }

    public bool IsClosing
    {
        get => isClosing;
        // Only OnPreviewClosed sets this, to true; nothing shown here sets it back to false.
        private set
        {
            isClosing = value;
        }
    }

    /// <summary>
    /// The runtime runs a static constructor once, before first use of the type, so each gesture is
    /// added to its command exactly once however many windows are created.
    /// </summary>
    static DoubleSortComparer()
    {
        AltActionCommand.InputGestures.Add(new KeyGesture(Key.F4, ModifierKeys.Alt));
        ActionCommand.InputGestures.Add(new KeyGesture(Key.F1));
        CtrlActionCommand.InputGestures.Add(new KeyGesture(Key.L, ModifierKeys.Control));
        CtrlAltActionCommand.InputGestures.Add(new KeyGesture(Key.P, ModifierKeys.Control));
        SelectTab1Command.InputGestures.Add(new KeyGesture(Key.D1, ModifierKeys.Control));
        SelectTab2Command.InputGestures.Add(new KeyGesture(Key.D2, ModifierKeys.Control));
        SelectTab3Command.InputGestures.Add(new KeyGesture(Key.D3, ModifierKeys.Control));
        SelectTab4Command.InputGestures.Add(new KeyGesture(Key.D4, ModifierKeys.Control));
        SelectTab5Command.InputGestures.Add(new KeyGesture(Key.D5, ModifierKeys.Control));
        SelectTab6Command.InputGestures.Add(new KeyGesture(Key.D6, ModifierKeys.Control));
        SelectTab7Command.InputGestures.Add(new KeyGesture(Key.D7, ModifierKeys.Control));
    }

    public DoubleSortComparer()
    {
        InitializeComponent();
        // PrintHost exists only after InitializeComponent has built the XAML tree, so the
        // automation id must be set after that call.
        AutomationExtensions.SetAutomationId(this.PrintHost, ResourceStrings.Lookup(106576));
    }

    /// <summary>
    /// The handlers subscribe to the host window passed in e.HostWindow, and each later casts its
    /// sender back to a WPF Window.
    /// </summary>
    private void OnHostWindowCreated(object sender, HostWindowCreatedEventArgs e)
    {
        e.HostWindow.SourceInitialized += this.OnSourceInitialized;
        e.HostWindow.Activated += this.OnActivated;
        e.HostWindow.ContentRendered += this.OnContentRenderedOnce;
    }

    private void OnContentRenderedOnce(object sender, EventArgs e)
    {
        ((System.Windows.Window)sender).ContentRendered -= this.OnContentRenderedOnce;
        Profiler.Mark(ResourceStrings.Lookup(113950), null);
    }

    private void OnActivated(object sender, EventArgs e)
    {
        // Runs on every activation, so timers are checked again each time the window regains
        // focus.
        TimerManager.Instance.CheckTimers();
    }

    private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        Profiler.Mark(ResourceStrings.Lookup(113741), null);
        // Bindings in the XAML resolve against this window's own properties.
        base.DataContext = this;
        // EnabledFlag messages open the settings dialog; ClientHolder and PurchaseModeHolder
        // messages only refresh menu visibility.
        MessageBus.Instance.Subscribe<EnabledFlag>(this.OnSelectionChanged);
        MessageBus.Instance.Subscribe<ClientHolder>(this.OnStateChanged);
        MessageBus.Instance.Subscribe<PurchaseModeHolder>(this.OnNotificationReceived);
        // Disposing the scope ends the timing, so the measurement covers just the layout restore.
        using (ProfileScope scope = Profiler.Begin2(ResourceStrings.Lookup(113778), null))
        {
            LayoutStateManager.Instance.RestoreMainWindow();
        }

        if (this.PendingCookbookKey != null)
        {
            // BeginInvoke queues the reopen on the dispatcher, so it runs after OnLoaded returns,
            // that is, after RefreshMenuState and RunStartupChecks have started.
            base.Dispatcher.BeginInvoke(new Action(this.ReopenPendingCookbook), Array.Empty<object>());
        }

        this.RefreshMenuState();
        this.RunStartupChecks();
    }

    /// <summary>
    /// Starts at most one purchase flow, and the first matching check wins; nothing runs when a
    /// custom data root is set.
    /// </summary>
    private void RunStartupChecks()
    {
        if (AppPaths.HasCustomDataRoot)
        {
            return;
        }

        // An outdated version takes priority over a pending offer, and a pending offer takes
        // priority over showing a new offer.
        if (PurchaseFlow.IsVersionOutdated())
        {
            this.ProcessPremiumStateAsync();
            return;
        }

        if (PurchaseFlow.IsOfferPending)
        {
            this.ProcessPremiumCheckAsync();
            return;
        }

        if (PurchaseFlow.ShouldShowOffer)
        {
            this.ProcessPremiumUpgradeAsync();
        }
    }

    /// <summary>
    /// Awaiting PendingRefresh makes CurrentMode current before the tier lookup. With no tier,
    /// nothing happens and the version is not reset. Otherwise the version is reset, the offer
    /// applied, and the switcher shown with flags true, false.
    /// </summary>
    private async void ProcessPremiumStateAsync()
    {
        await SubscriptionManager.Instance.PendingRefresh;
        var tier = PurchaseFlow.TierFor(SubscriptionManager.Instance.CurrentMode);
        if (tier.HasValue)
        {
            PurchaseFlow.ResetVersion();
            PurchaseFlow.ApplyOffer(tier.Value);
            this.ShowOwnedWindow(new KeyedPanelSwitcher(tier.Value, true, false));
        }
    }

    private async void ProcessPremiumCheckAsync()
    {
        await SubscriptionManager.Instance.PendingRefresh;
        var tier = PurchaseFlow.TierFor(SubscriptionManager.Instance.CurrentMode);
        // The offer is consumed before the tier check, so a pending offer is cleared even when no
        // tier is found and no window is shown.
        PurchaseFlow.ConsumeOffer();
        if (tier.HasValue)
        {
            this.ShowOwnedWindow(new KeyedPanelSwitcher(tier.Value, true, true));
        }
    }

    /// <summary>
    /// Premium users return early. Otherwise the connectivity probe result goes to HandleAction,
    /// and IsOfferPending is read again afterwards because only that call can have set it in this
    /// path.
    /// </summary>
    private async void ProcessPremiumUpgradeAsync()
    {
        await SubscriptionManager.Instance.PendingRefresh;
        if (SubscriptionManager.Instance.CurrentMode == PurchaseMode.Premium)
        {
            return;
        }

        PurchaseFlow.HandleAction(await OfferReporter.Instance.ProbeConnectivityAsync());
        if (!PurchaseFlow.IsOfferPending)
        {
            return;
        }

        var tier = PurchaseFlow.TierFor(SubscriptionManager.Instance.CurrentMode);
        PurchaseFlow.ConsumeOffer();
        if (tier.HasValue)
        {
            this.ShowOwnedWindow(new KeyedPanelSwitcher(tier.Value, true, true));
        }
    }

    private void ShowOwnedWindow(DialogWindow window)
    {
        ((Telerik.Windows.Controls.WindowBase)window).Owner = (System.Windows.Controls.ContentControl)System.Windows.Window.GetWindow((System.Windows.DependencyObject)(object)this);
        window.Show();
    }

    private void OnPreviewClosed(object sender, WindowPreviewClosedEventArgs e)
    {
        // Layout is saved before IsClosing is set, while the window is still in its final state.
        LayoutStateManager.Instance.SaveMainWindow();
        this.IsClosing = true;
    }

    private void OnSourceInitialized(object sender, EventArgs e)
    {
        // TryParse fails on a null or unknown setting, which leaves the default render mode; only
        // SoftwareOnly forces software rendering for this host window.
        if (Enum.TryParse<RenderMode>(AppSettings2.RenderMode2, out var result) && result == RenderMode.SoftwareOnly)
        {
            // The as cast yields null rather than throwing, hence the null check.
            HwndSource source = PresentationSource.FromVisual((System.Windows.Window)sender) as HwndSource;
            if (source != null)
            {
                source.CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
            }
        }

        ((HwndSource)PresentationSource.FromVisual((System.Windows.Window)sender)).AddHook(this.OnWindowMessage);
    }

    /// <summary>
    /// For message 132 only, lParam is tested for fitting in 32 bits. ToInt32 throws
    /// OverflowException when a 64-bit value such as 0x1_0000_0000 exceeds int range. The message
    /// is then marked handled and IntPtr.Zero is its result. All other messages return unhandled.
    /// </summary>
    private IntPtr OnWindowMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == 132)
        {
            try
            {
                // The result is discarded; the call exists only for the exception it may throw.
                lParam.ToInt32();
            }
            catch (OverflowException)
            {
                handled = true;
            }
        }

        return IntPtr.Zero;
    }

    private async void OnLicenseMenuClick(object sender, RadRoutedEventArgs e)
    {
        CookbookImportDialog dialog = new CookbookImportDialog();
        ((Telerik.Windows.Controls.WindowBase)dialog).Owner = (System.Windows.Controls.ContentControl)System.Windows.Window.GetWindow(this);
        // GetValueOrDefault treats a null dialog result as cancel. OpenCookbookAsync is async
        // void, so this handler does not wait for the import.
        if ((await dialog.ShowDialogAsync()).GetValueOrDefault())
        {
            this.OpenCookbookAsync(dialog.FileName, dialog.SelectedFormat.Value, dialog.Cookbook, dialog.ImportsSingleFormat);
        }
    }

    private async void OnSettingsMenuClick(object sender, RadRoutedEventArgs e)
    {
        await new SettingsWindow
        {
            Owner = (System.Windows.Controls.ContentControl)System.Windows.Window.GetWindow(this)
        }.ShowDialogAsync();
    }

    /// <summary>
    /// Asks for confirmation first, and declining returns without importing. Exceptions from the
    /// confirmation or from the import window are logged and shown, with the exception text
    /// formatted into the message.
    /// </summary>
    public async void OpenCookbookAsync(string path, RecipeReader.RecipeSource source, Paprika.Shared.Models.Cookbook cookbook = null, bool selectCookbook = false)
    {
        try
        {
            if (!await UIElementExtensions.ConfirmAsync(this, Strings.ExportInstructionsText, Strings.StopText, null, null))
            {
                return;
            }

            await new ImportProgressWindow
            {
                Mode = ImportProgressWindow.ImportMode.None,
                ImportPath = path,
                Format = source,
                Cookbook = cookbook,
                IsCookbookSelected = selectCookbook,
                Owner = (System.Windows.Controls.ContentControl)System.Windows.Window.GetWindow(this)
            }.ShowDialogAsync();
        }
        catch (Exception ex)
        {
            TraceLog.LogError(ResourceStrings.Lookup(110655), ex);
            UIElementExtensions.ShowMessage(this, string.Format(Strings.WelcomeActionText, ex.Message), null);
        }
    }

    private async void OnOwnedDialogMenuClick(object sender, RadRoutedEventArgs e)
    {
        await new PurchaseInfoWindow
        {
            Owner = (System.Windows.Controls.ContentControl)System.Windows.Window.GetWindow(this)
        }.ShowDialogAsync();
    }

    private void OnMinimizeClick(object sender, System.Windows.RoutedEventArgs e)
    {
        base.WindowState = WindowState.Minimized;
    }

    private void OnMaximizeRestoreClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // Toggles between maximized and normal; a minimized window goes to maximized.
        if (base.WindowState == WindowState.Maximized)
        {
            base.WindowState = WindowState.Normal;
            return;
        }

        base.WindowState = WindowState.Maximized;
    }

    private void OnExitClick(object sender, System.Windows.RoutedEventArgs e)
    {
        System.Windows.Application.Current.Shutdown();
    }

    private async void OnTrialDialogClick(object sender, RadRoutedEventArgs e)
    {
        await new ExportDialog
        {
            Owner = (System.Windows.Controls.ContentControl)System.Windows.Window.GetWindow(this)
        }.ShowDialogAsync();
    }

    private void OnPurchaseClick(object sender, RadRoutedEventArgs e)
    {
        // Without Calories access a second-stage purchase window opens instead; with access the
        // recipe list opens modelessly.
        if (!PurchaseAccess.HasAccess(SearchResultKind.Calories))
        {
            this.ShowOwnedWindow(new PurchaseWindow(Stage.Second, false, SearchResultKind.Calories, null, false));
            return;
        }

        new RecipeListWindow
        {
            Owner = (System.Windows.Controls.ContentControl)System.Windows.Window.GetWindow(this)
        }.Show();
    }

    private void OnHelpClick(object sender, RadRoutedEventArgs e)
    {
        SystemHelper.OpenUrl(ResourceStrings.Lookup(113693));
    }

    private async void OnPurchaseFlowClick(object sender, RadRoutedEventArgs e)
    {
        // Nothing is verified unless the user confirms. After a successful verification the menus
        // are refreshed to match the possibly changed mode, and any failure shows the full
        // exception message.
        if (!await UIElementExtensions.ConfirmAsync(this, Strings.EmailDraftsFolderText, Strings.EmailSentFolderText, null, null))
        {
            return;
        }

        try
        {
            await SubscriptionManager.Instance.VerifyActivePurchase();
            this.RefreshMenuState();
            UIElementExtensions.ShowWarning(this, Strings.EmailUnreadText, Strings.CookingStepsText, null);
        }
        catch (Exception ex)
        {
            UIElementExtensions.ShowMessage(this, ExceptionExtensions.GetFullMessage(ex), null);
        }
    }

    private void OnShowNoneWindowClick(object sender, RadRoutedEventArgs e)
    {
        new PurchaseWindow(Stage.None, false, null, null, false)
        {
            Owner = (System.Windows.Controls.ContentControl)System.Windows.Window.GetWindow(this)
        }.Show();
    }

    private void OnSyncClick(object sender, RadRoutedEventArgs e)
    {
        UpdateChecker.Instance.CheckForUpdates(true, this);
    }

    private void OnMenuActionClick(object sender, RadRoutedEventArgs e)
    {
        // Chooses among three branches. The first-time welcome marks itself shown before opening,
        // so it appears once. Debug starts a sync. Otherwise an EnabledFlag is published, which
        // this window's own OnSelectionChanged receives.
        if (SessionState.AppSettings.ShouldShowWelcome)
        {
            SessionState.AppSettings.MarkWelcomeShown();
            new PurchaseWindow(Stage.Fourth, false, null, null, false)
            {
                Owner = (System.Windows.Controls.ContentControl)System.Windows.Window.GetWindow(this)
            }.Show();
        }
        else if (SessionState.AppSettings.IsDebug)
        {
            SessionState.AppSettings.StartSync(true, true);
        }
        else
        {
            MessageBus.Instance.Publish(new EnabledFlag(true));
        }
    }

    private void OnRefreshClick(object sender, RadRoutedEventArgs e)
    {
        MessageBus.Instance.Publish(new EnabledFlag(true));
    }

    private void OnNewCookbookClick(object sender, System.Windows.RoutedEventArgs e)
    {
        MessageBus.Instance.Publish(new DownloadItem(ImageQuality.Low, null, false, true, false, null));
    }

    private async void OnPrintClick(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            // When HandleLink returns false the print does not run here; the lambda passed in
            // re-runs this handler with the same sender and arguments.
            if (!LinkRouter.HandleLink(this, SearchResultKind.Category, () => this.OnPrintClick(sender, e)))
            {
                return;
            }

            PhotoFileDialog.OpenAndAddPhotos(this.PrintHost, null, true);
        }
        catch (Exception ex)
        {
            TraceLog.LogError(ResourceStrings.Lookup(111235), ex);
            UIElementExtensions.ShowMessage(this, string.Format(Strings.GetStartedText, ex.Message), null);
        }
    }

    private void OnExecuteExit(object sender, ExecutedRoutedEventArgs e)
    {
        System.Windows.Application.Current.Shutdown();
    }

    private void OnExecuteHelp(object sender, ExecutedRoutedEventArgs e)
    {
        SystemHelper.OpenUrl(ResourceStrings.Lookup(113720));
    }

    private void OnExecuteNewCookbook(object sender, ExecutedRoutedEventArgs e)
    {
        MessageBus.Instance.Publish(new DownloadItem(ImageQuality.Medium, null, true, false, false, null));
    }

    private void OnExecuteCommand(object sender, ExecutedRoutedEventArgs e)
    {
        // The cast succeeds only for ItemCommand, so this handler must be bound only to commands
        // of that type, such as the seven SelectTab commands.
        ItemCommand command = (ItemCommand)e.Command;
        MessageBus.Instance.Publish(new DownloadItem(command.Item, null, false, false, false, null));
    }

    private void OnPrintCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        // Disables the print command and its gestures whenever PrintHost reports it cannot print.
        e.CanExecute = this.PrintHost.CanPrint;
    }

    private void OnPrintExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        this.PrintHost.Print();
    }

    /// <summary>
    /// Each EnabledFlag message opens a new modal settings dialog, with RestoreLastTab taken from
    /// the message.
    /// </summary>
    private async void OnSelectionChanged(EnabledFlag msg)
    {
        await new SettingsWindow
        {
            Owner = (System.Windows.Controls.ContentControl)System.Windows.Window.GetWindow(this),
            RestoreLastTab = msg.IsActive
        }.ShowDialogAsync();
    }

    private void OnStateChanged(ClientHolder msg)
    {
        this.RefreshMenuState();
    }

    private void OnNotificationReceived(PurchaseModeHolder msg)
    {
        this.RefreshMenuState();
    }

    /// <summary>
    /// Standard mode shows all three items, Premium hides all three, and any other mode shows only
    /// the upgrade item and its separator.
    /// </summary>
    public void RefreshMenuState()
    {
        UIElementExtensions.SetVisible(this.StandardModeItem, SubscriptionManager.Instance.CurrentMode == PurchaseMode.Standard);
        UIElementExtensions.SetVisible(this.UpgradeMenuItem, SubscriptionManager.Instance.CurrentMode != PurchaseMode.Premium);
        UIElementExtensions.SetVisible(this.UpgradeSeparator, SubscriptionManager.Instance.CurrentMode != PurchaseMode.Premium);
    }

    private void ReopenPendingCookbook()
    {
        // OpenCookbookAsync runs synchronously up to its first await and already holds the path,
        // so clearing the key afterwards does not affect this open.
        this.OpenCookbookAsync(this.PendingCookbookKey, RecipeReader.RecipeSource.Paprika, null, false);
        this.PendingCookbookKey = null;
    }
}
