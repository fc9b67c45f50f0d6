/*
 * A purchase and trial dialog that shows a TrialManager presenter's licence state and reacts to
 * its changes. The constructor records the caller's options, creates the presenter with a lambda
 * that returns the current offer, and subscribes to its three events. On load, the window sets the
 * header from the stage, lays out the controls in UpdateState, builds and reports the offer,
 * starts a licence check, and subscribes to MessageBus messages and window activation. Unload
 * removes those subscriptions. Presenter events either refresh the button, redraw the layout or
 * close the window. Reporting is skipped whenever a purchase mode was requested explicitly.
 */
using Paprika.Shared.Billing;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Recipes
{
    public partial class PurchaseWindow : DialogWindow
    {
        private readonly TrialManager presenter;

        private Stage stage;
        private readonly bool obtainActivationKey;
        private readonly SearchResultKind? source;
        private readonly PurchaseMode? requestedPurchaseMode;

        private OfferDescriptor offer;

        /// <summary>
        /// Returns false, showing nothing, when the exception is null or is not the specific error.
        /// Otherwise it shows a Stage.Second window owned by the given control, without waiting for
        /// it, and returns true.
        /// </summary>
        public static bool ShowForException(Exception exception, ContentControl owner, SearchResultKind? source = null)
        {
            if (exception is null || !TaskExtensions.IsSpecificError(exception)) return false;

            new PurchaseWindow(Stage.Second, false, source, null, false)
            {
                Owner = owner
            }.Show();

            return true;
        }

        /// <summary>
        /// Field initializers run before the constructor body, so the override below can still
        /// clear this flag.
        /// </summary>
        private readonly bool web = SubscriptionStatus.IsTestMode;

        public PurchaseWindow(Stage stage = Stage.None, bool obtainActivationKey = false, SearchResultKind? source = null, PurchaseMode? requestedPurchaseMode = null, bool ignoreExpiredState = false)
        {
            this.obtainActivationKey = obtainActivationKey;
            this.source = source;
            this.requestedPurchaseMode = requestedPurchaseMode;

            // A requested mode or ignoreExpiredState always turns off the web layout.
            // GoToLicenseInfo relies on this by reopening with ignoreExpiredState true.
            if (requestedPurchaseMode.HasValue || ignoreExpiredState)
            {
                web = false;
            }

            InitializeComponent();

            // Named elements exist only after InitializeComponent, so automation ids are assigned
            // here and not earlier.
            AutomationExtensions.SetAutomationId(headerText, ResourceStrings.Lookup(168565));
            AutomationExtensions.SetAutomationId(freeButton, ResourceStrings.Lookup(175830));
            AutomationExtensions.SetAutomationId(loginButton, ResourceStrings.Lookup(175867));
            AutomationExtensions.SetAutomationId(upgradeButton, ResourceStrings.Lookup(175774));
            AutomationExtensions.SetAutomationId(signInButton, ResourceStrings.Lookup(175750));
            AutomationExtensions.SetAutomationId(primaryButton, ResourceStrings.Lookup(175792));
            AutomationExtensions.SetAutomationId(learnMoreLink, ResourceStrings.Lookup(175448));

            trialLabel.Text = Strings.ButtonPressedText.ToUpper();
            planLabel.Text = Strings.ColorSuccessText.ToUpper();

            this.stage = stage;
            // The lambda reads offer when called, not now. offer stays null until ReportShown runs
            // on load.
            this.presenter = new TrialManager(this, () => offer);

            presenter.StateChanged += PresenterStateChanged;
            presenter.StatusChanged += PresenterIsWaitingForStateChanged;
            presenter.PromptChanged += PresenterPromptChanged;

            SetupContent();
        }

        /// <summary>
        /// The button is enabled only when access is neither granted nor upgrade-enabled. Its label
        /// depends on whether the prompt is visible.
        /// </summary>
        private void SetupContent()
        {
            primaryButton.Content = presenter.IsPromptVisible ? Strings.ColorErrorText : Strings.ColorWarningText;
            primaryButton.IsEnabled = !presenter.IsAccessGranted && !presenter.IsUpgradeEnabled;
        }

        private async void CheckLicense()
        {
            // In the web layout no licence check is started.
            if (web) return;

            await presenter.CheckLicenseAsync();
        }

        /// <summary>
        /// An explicitly requested mode takes precedence over the live subscription mode.
        /// </summary>
        private PurchaseMode CurrentPurchaseMode => requestedPurchaseMode ?? SubscriptionManager.Instance.CurrentMode;

        private void ReportShown()
        {
            // Uses the live SubscriptionManager mode, not CurrentPurchaseMode, so a requested mode
            // does not affect the offer.
            offer = OfferDescriptor.CreateForPlacement(ToStateKind(stage, obtainActivationKey), SubscriptionManager.Instance.CurrentMode, source);

            if (!requestedPurchaseMode.HasValue)
            {
                OfferReporter.Instance.ReportEvent(offer, MealPlanView.Day);
            }
        }

        /// <summary>
        /// Depends on offer having been built by ReportShown. The same requested-mode gate applies
        /// here.
        /// </summary>
        private void Report(MealPlanView view)
        {
            if (!requestedPurchaseMode.HasValue)
            {
                OfferReporter.Instance.ReportEvent(offer, view);
            }
        }

        private void OnClosed(object sender, Telerik.Windows.Controls.WindowClosedEventArgs e)
        {
            // Premium users who close the window produce no Agenda report.
            if (SubscriptionManager.Instance.CurrentMode != PurchaseMode.Premium)
            {
                Report(MealPlanView.Agenda);
            }
        }

        /// <summary>
        /// obtainActivationKey matters only for stages not listed in the switch. For example,
        /// Stage.None with true gives Author, and with false gives Rating.
        /// </summary>
        internal static FilterKind ToStateKind(Stage stage, bool obtainActivationKey)
        {
            switch (stage)
            {
                case Stage.Third:
                    return FilterKind.All;
                case Stage.Second:
                    return FilterKind.Text;
                case Stage.First:
                    return FilterKind.Tag;
                case Stage.Fourth:
                    return FilterKind.Date;
                default:
                    return obtainActivationKey ? FilterKind.Author : FilterKind.Rating;
            }
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);

            // Stage.None keeps the header text from the markup.
            switch (stage)
            {
                case Stage.Second:
                    headerText.Text = web ? Strings.NewCookbookNameText : Strings.ColumnText;
                    break;
                case Stage.First:
                    headerText.Text = web ? Strings.NewCookbookNameText : Strings.ChecklistText;
                    break;
                case Stage.Third:
                    headerText.Text = Strings.TableText;
                    break;
                case Stage.Fourth:
                    headerText.Text = web ? Strings.NewCookbookNameText : SessionState.AppSettings.DisplayName;
                    break;
            }

            // The mode badge appears for every stage except None.
            UIElementExtensions.SetVisible(modeBadgeBorder, stage != Stage.None);

            // UpdateState runs before ReportShown. The Closed handler is attached here and is
            // never detached in WindowUnloaded.
            UpdateState();
            ReportShown();

            Closed += OnClosed;

            CheckLicense();

            MessageBus.Instance.Subscribe<ShoppingListDraft>(OnShoppingListDraftChanged);
            MessageBus.Instance.Subscribe<PantryDraft>(OnPantryDraftChanged);
            MessageBus.Instance.Subscribe<PurchaseModeHolder>(OnPurchaseModeChanged);

            Activated += OnActivated;
        }

        protected override void WindowUnloaded(object sender, RoutedEventArgs e)
        {
            base.WindowUnloaded(sender, e);

            Activated -= OnActivated;

            MessageBus.Instance.Unsubscribe<ShoppingListDraft>(OnShoppingListDraftChanged);
            MessageBus.Instance.Unsubscribe<PantryDraft>(OnPantryDraftChanged);
            MessageBus.Instance.Unsubscribe<PurchaseModeHolder>(OnPurchaseModeChanged);
        }

        /// <summary>
        /// Runs on every activation with false. The refresh button passes true instead.
        /// </summary>
        private async void OnActivated(object sender, EventArgs e)
        {
            await presenter.RefreshStateAsync(false);
        }

        private void PresenterIsWaitingForStateChanged(object sender, EventArgs e)
        {
            SetupContent();
            learnMoreLink.IsEnabled = !presenter.IsBusy;
        }

        private void PresenterPromptChanged(object sender, EventArgs e)
        {
            SetupContent();
        }

        private void PresenterStateChanged(ViewMode resultType)
        {
            // When an upgrade is ready, the upgrade window opens and this window stays as it is,
            // with no layout update.
            if (presenter.IsUpgradeReady)
            {
                presenter.OpenUpgradeWindow();
                return;
            }

            if (SubscriptionManager.Instance.CurrentMode == PurchaseMode.Premium)
            {
                // A Premium user is closed out on a default result, or on Expanded outside the web
                // layout. Premium with Expanded while web is true falls through to UpdateState.
                if (resultType == default(ViewMode) || (resultType == ViewMode.Expanded && !web))
                {
                    Close();
                    return;
                }
            }

            UpdateState();
        }

        private void UpdateState()
        {
            PurchaseMode purchaseMode = CurrentPurchaseMode;
            bool isPremium = purchaseMode == PurchaseMode.Premium;
            bool isDebug = SessionState.AppSettings.IsDebug;

            TitleText.Text = web ? ResourceStrings.Lookup(175426) : Strings.FilterByDateText;

            UIElementExtensions.SetVisible(trialBorder, web);

            // Shown only outside the web layout. For example, Standard gives true. Free gives true
            // only when no mode was requested and standard access exists.
            bool isUpgradeVisible = !web && PurchaseRules.IsPremiumBlocked(purchaseMode, !requestedPurchaseMode.HasValue && SubscriptionManager.Instance.HasStandardAccess);
            UIElementExtensions.SetVisible(upgradeBorder, isUpgradeVisible);

            // The detail text has three cases: the web text, the upgrade text joined with the
            // sharing text, or the sharing text alone.
            if (web)
            {
                detailText.Text = Strings.AboutChangelogText;
            }
            else if (isUpgradeVisible)
            {
                detailText.Text = string.Concat(Strings.MenuBarText, ResourceStrings.Lookup(175466), Strings.SharingMemberText);
            }
            else
            {
                detailText.Text = Strings.SharingMemberText;
            }

            // The flag is true only for the default PurchaseMode value outside the web layout.
            priceContent.Content = ViewFactory.CreateCardGrid(FeatureRows.GetFeatures(purchaseMode == default(PurchaseMode) && !web));

            UIElementExtensions.SetVisible(paidPanel, !web);
            UIElementExtensions.SetVisible(trialPanel, web);
            UIElementExtensions.SetVisible(signInButton, !isDebug);
            UIElementExtensions.SetVisible(upgradeButton, !isPremium);
            UIElementExtensions.SetVisible(primaryButton, !isPremium);
            UIElementExtensions.SetVisible(accountText, !isDebug);
            UIElementExtensions.SetVisible(loginButton, !isDebug);
            // In debug settings, the manage button replaces sign-in for non-Premium users, and the
            // close button appears for Premium users.
            UIElementExtensions.SetVisible(manageButton, isDebug && !isPremium);
            UIElementExtensions.SetVisible(closeButton, isDebug && isPremium);
            UIElementExtensions.SetVisible(restoreButton, !isDebug);
            UIElementExtensions.SetVisible(freeButton, purchaseMode == PurchaseMode.Free);
            // The button grid is hidden only in debug settings for a mode other than Free.
            UIElementExtensions.SetVisible(buttonGrid, !isDebug || purchaseMode == PurchaseMode.Free);
            UIElementExtensions.SetVisible(renewalText, isDebug && !isPremium);
        }

        #region WPF
        private async void PurchaseOrExtend(object sender, RoutedEventArgs e)
        {
            // The Grid event is reported before the trial starts, so it is logged even if
            // StartTrialAsync fails.
            Report(MealPlanView.Grid);

            await presenter.StartTrialAsync();
        }

        private async void SignIn(object sender, RoutedEventArgs e)
        {
            await presenter.TryActivateAsync();
        }

        private async void ShowNextWindow(object sender, RoutedEventArgs e)
        {
            // Only a true result opens the sync dialog, which shares this window's owner, and then
            // closes this window.
            if (await presenter.ShowDialogAsync())
            {
                new SyncDialog(SyncDialog.Mode.Standard) { Owner = Owner }.Show();

                Close();
            }
        }

        private async void RefreshState(object sender, RoutedEventArgs e)
        {
            await presenter.RefreshStateAsync(true);
        }

        private void OnFirstLinkClick(object sender, RoutedEventArgs e)
        {
            TrialManager.OpenFirstLink();
        }

        private void OnSecondLinkClick(object sender, RoutedEventArgs e)
        {
            TrialManager.OpenSecondLink();
        }

        private void OnThirdLinkClick(object sender, RoutedEventArgs e)
        {
            TrialManager.OpenThirdLink();
        }

        private void GoToLicenseInfo(object sender, RoutedEventArgs e)
        {
            // Reopens with the same stage, key and source but no requested mode and
            // ignoreExpiredState true, which forces the non-web layout.
            new PurchaseWindow(stage, obtainActivationKey, source, null, true) { Owner = Owner }.Show();
            Close();
        }

        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            Close();
        }
        #endregion

        /// <summary>
        /// A change to either draft redraws the layout and rechecks the licence. A mode change only
        /// redraws.
        /// </summary>
        private void OnShoppingListDraftChanged(ShoppingListDraft draft)
        {
            UpdateState();
            CheckLicense();
        }

        private void OnPantryDraftChanged(PantryDraft draft)
        {
            UpdateState();
            CheckLicense();
        }

        private void OnPurchaseModeChanged(PurchaseModeHolder holder)
        {
            UpdateState();
        }
    }
}
