/*
 * Shows a multi-step plan and offer dialog whose current page, buttons and page dots are all
 * derived from a PurchaseFlow. Navigation clicks move the flow. Its Changed event re-renders the
 * page, and when the tier or step index actually moved it slides the new page in and recomputes
 * the offer session. Billing state comes from a TrialManager, whose events refresh the purchase
 * button or run a license check. The TrialManager reads the session lazily through a callback.
 * Message-bus subscriptions are attached when the window loads and removed when it unloads; each
 * one re-renders the page and rechecks the license.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Paprika.Shared.Billing;

namespace Recipes;

public partial class KeyedPanelSwitcher : DialogWindow
{
    #region Fields

    /// <summary>
    /// Step model for the dialog; every render reads its current step, tier and flags, and its
    /// Changed event drives re-rendering.
    /// </summary>
    private readonly PurchaseFlow flow;
    private readonly TrialManager purchase;
    /// <summary>
    /// Set by RefreshLicenseAsync after each page change and may be null; read by GetSession and by
    /// the close reporting.
    /// </summary>
    private OfferDescriptor session;
    /// <summary>
    /// Tier and step index captured at the last session refresh; null until the first refresh, so
    /// the first Changed always counts as a page change.
    /// </summary>
    private (NutritionPanel Tier, int StepIndex)? lastSnapshot;
    /// <summary>
    /// Latch that keeps the close reason from being reported more than once per window.
    /// </summary>
    private bool closeRequested;

    #endregion

    /// <summary>
    /// With useFactory set, the flow comes from PurchaseFlow.Create and isEnabled is ignored;
    /// otherwise the constructor receives tier, isEnabled and 0.
    /// </summary>
    public KeyedPanelSwitcher(NutritionPanel tier, bool isEnabled = true, bool useFactory = false)
    {
        InitializeComponent();

        Header = ResourceStrings.Lookup(173823);
        AutomationExtensions.SetAutomationId(BackButton, ResourceStrings.Lookup(173404));
        AutomationExtensions.SetAutomationId(ContinueButton, ResourceStrings.Lookup(173393));
        AutomationExtensions.SetAutomationId(DetailsButton, ResourceStrings.Lookup(173438));
        AutomationExtensions.SetAutomationId(StartTrialButton, ResourceStrings.Lookup(173419));
        AutomationExtensions.SetAutomationId(ConfirmButton, ResourceStrings.Lookup(173333));
        AutomationExtensions.SetAutomationId(SecondaryButton, ResourceStrings.Lookup(173372));
        AutomationExtensions.SetAutomationId(PurchaseButton, ResourceStrings.Lookup(173346));
        AutomationExtensions.SetAutomationId(CloseButton, ResourceStrings.Lookup(173517));
        AutomationExtensions.SetAutomationId(CloseTopButton, ResourceStrings.Lookup(173224));
        AutomationExtensions.SetAutomationId(FreeButton, ResourceStrings.Lookup(172882));

        flow = useFactory ? PurchaseFlow.Create(tier) : new PurchaseFlow(tier, isEnabled, 0);
        flow.Changed += OnFlowChanged;

        // Passing GetSession rather than the current value lets the manager see the session that
        // RefreshLicenseAsync sets later.
        purchase = new TrialManager(this, GetSession);
        purchase.StateChanged += OnPurchaseEvent;
        purchase.StatusChanged += OnBillingChanged;
        purchase.PromptChanged += OnStatusChanged;

        // Gives the purchase button a state before any TrialManager event has fired.
        RefreshPurchaseButton();
    }

    /// <summary>
    /// Label follows IsPromptVisible; the button stays enabled only while neither access is granted
    /// nor an upgrade is enabled.
    /// </summary>
    private void RefreshPurchaseButton()
    {
        PurchaseButton.Content = purchase.IsPromptVisible ? Strings.ColorErrorText : Strings.ColorWarningText;
        PurchaseButton.IsEnabled = !purchase.IsAccessGranted && !purchase.IsUpgradeEnabled;
    }

    #region Overrides

    /// <summary>
    /// Subscribes to the bus, wires activation and close, then renders the first page without
    /// animation and starts the session refresh and license check without waiting for them.
    /// </summary>
    protected override void WindowLoaded(object sender, RoutedEventArgs e)
    {
        base.WindowLoaded(sender, e);

        MessageBus.Instance.Subscribe<ShoppingListDraft>(OnPlanChanged);
        MessageBus.Instance.Subscribe<PantryDraft>(OnLicenseChanged);
        MessageBus.Instance.Subscribe<PurchaseModeHolder>(OnSessionEnded);

        Activated += OnActivated;
        Closed += WindowClosed;

        // Layout must be current before rendering, because BuildPageContent measures the scroller
        // to choose between full and compact pages.
        UpdateLayout();
        RenderPage(false);
        RefreshLicenseAsync();
        _ = purchase.CheckLicenseAsync();
    }

    /// <summary>
    /// Undoes the Activated hook and the three bus subscriptions made in WindowLoaded.
    /// </summary>
    protected override void WindowUnloaded(object sender, RoutedEventArgs e)
    {
        base.WindowUnloaded(sender, e);

        Activated -= OnActivated;
        MessageBus.Instance.Unsubscribe<ShoppingListDraft>(OnPlanChanged);
        MessageBus.Instance.Unsubscribe<PantryDraft>(OnLicenseChanged);
        MessageBus.Instance.Unsubscribe<PurchaseModeHolder>(OnSessionEnded);
    }

    #endregion

    /// <summary>
    /// Re-queries billing state, passing false, every time the window gains focus.
    /// </summary>
    private async void OnActivated(object sender, EventArgs e)
    {
        await purchase.RefreshStateAsync(false);
    }

    /// <summary>
    /// Only a real page move animates and recomputes the session; for example, stepping from (T, 1)
    /// to (T, 2) slides and refreshes, while a change that leaves tier and index equal just redraws
    /// in place.
    /// </summary>
    private void OnFlowChanged(object sender, EventArgs e)
    {
        bool pageChanged = lastSnapshot != (flow.Tier, flow.StepIndex);

        RenderPage(pageChanged);

        if (pageChanged)
        {
            RefreshLicenseAsync();
        }
    }

    /// <summary>
    /// An upgrade that is ready takes priority and ends the check; otherwise the flow tries to
    /// switch to the current subscription mode, and only a failed switch redraws here.
    /// </summary>
    private void HandleLicenseCheck()
    {
        if (purchase.IsUpgradeReady)
        {
            purchase.OpenUpgradeWindow();
            return;
        }

        if (!flow.TrySwitchTier(SubscriptionManager.Instance.CurrentMode))
        {
            RenderPage(false);
        }
    }

    /// <summary>
    /// Records the snapshot before the enabled check, so page-change detection works even for a
    /// disabled flow; step flags are captured before awaiting because the flow can move during the
    /// await.
    /// </summary>
    private async void RefreshLicenseAsync()
    {
        lastSnapshot = (flow.Tier, flow.StepIndex);

        if (!flow.IsEnabled)
        {
            return;
        }

        bool wasFirstPage = flow.StepIndex == 0;
        bool wasActive = flow.IsTrialStep;
        ScanOption? previousMode = flow.KindForTier;

        // Waits for any subscription refresh in progress so CurrentMode is up to date before
        // building the session.
        await SubscriptionManager.Instance.PendingRefresh;

        session = OfferDescriptor.CreateForVariant(previousMode, SubscriptionManager.Instance.CurrentMode, flow.HasBaseOffset);
        // A null session means nothing is reported, and later close reporting and GetSession see
        // that null.
        if (session == null)
        {
            return;
        }

        // The first page reports Week and a trial step reports Month; a first page that is also
        // the trial step reports both.
        if (wasFirstPage)
        {
            OfferReporter.Instance.ReportEvent(session, MealPlanView.Week);
        }

        if (wasActive)
        {
            OfferReporter.Instance.ReportEvent(session, MealPlanView.Month);
        }
    }

    #region Rendering

    /// <summary>
    /// Rebuilds all chrome from the flow's current state, then the page body; every flow change and
    /// bus message passes through here.
    /// </summary>
    private void RenderPage(bool animate)
    {
        NutritionLevel step = flow.CurrentStep;
        bool isDebug = SessionState.AppSettings.IsDebug;

        BackButton.Visibility = flow.CanGoBack ? Visibility.Visible : Visibility.Hidden;
        CloseButton.Visibility = flow.IsOptional ? Visibility.Visible : Visibility.Hidden;

        // Steps other than Trace and Unknown get no title, which hides the title element.
        NavTitle.Text = step switch
        {
            NutritionLevel.Trace => Strings.ChipText,
            NutritionLevel.Unknown => Strings.CaptionLabelText,
            _ => null
        };
        UIElementExtensions.SetVisible(NavTitle, NavTitle.Text != null);

        // Dots are recreated on each render, one per step, with the current index in the primary
        // brush; Hidden rather than Collapsed keeps their space on the last step.
        PageDots.Children.Clear();
        PageDots.Visibility = flow.IsLastStep ? Visibility.Hidden : Visibility.Visible;
        for (int index = 0; index < flow.Steps.Count; index++)
        {
            var dot = new Ellipse { Width = 7, Height = 7, Margin = new Thickness(3.5, 0, 3.5, 0) };
            if (index == flow.StepIndex)
            {
                dot.SetResourceReference(Shape.FillProperty, Telerik.Windows.Controls.Windows11ResourceKey.PrimaryForegroundBrush);
            }
            else
            {
                dot.SetResourceReference(Shape.FillProperty, ResourceStrings.Lookup(172925));
            }
            PageDots.Children.Add(dot);
        }

        bool isTrialStep = flow.IsTrialStep;
        UIElementExtensions.SetVisible(ContinueButton, step == NutritionLevel.VeryHigh || flow.IsOptional);
        UIElementExtensions.SetVisible(PurchaseButton, isTrialStep && flow.IsActive);
        UIElementExtensions.SetVisible(StartTrialButton, step == NutritionLevel.Unknown && !flow.IsActive);
        UIElementExtensions.SetVisible(FreeButton, step == NutritionLevel.Trace && !flow.IsActive);
        UIElementExtensions.SetVisible(CloseTopButton, step == NutritionLevel.Excess);
        // Collapsed removes the button on the trial step; Hidden keeps its space on other steps
        // except VeryHigh outside debug mode, where it shows.
        DetailsButton.Visibility = isTrialStep
            ? Visibility.Collapsed
            : step == NutritionLevel.VeryHigh && !isDebug ? Visibility.Visible : Visibility.Hidden;
        UIElementExtensions.SetVisible(ToggleHost, isTrialStep);
        UIElementExtensions.SetVisible(SecondaryButton, !isDebug);

        // The body builder measures the scroller, so layout is refreshed after the visibility
        // changes above.
        UpdateLayout();
        ContentHost.Content = BuildPageContent(step);
        ContentScroller.ScrollToTop();

        if (animate)
        {
            AnimatePageSlide(flow.IsForward);
        }
    }

    /// <summary>
    /// New content slides in from 60 pixels right when moving forward, or 60 left when moving back,
    /// while fading from 0 to 1 over the same 220 ms.
    /// </summary>
    private void AnimatePageSlide(bool forward)
    {
        var duration = TimeSpan.FromMilliseconds(220);
        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };

        SlideTransform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(forward ? 60 : -60, 0, duration) { EasingFunction = easing });
        ContentHost.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, duration));
    }

    /// <summary>
    /// Places the full page and measures it; any overflow at all triggers a single compact rebuild,
    /// which is returned even if it still overflows.
    /// </summary>
    private FrameworkElement BuildPageContent(NutritionLevel step)
    {
        FrameworkElement page = CreatePage(step, false);
        // Temporarily hosting the full page is what makes ScrollableHeight reflect its size.
        ContentHost.Content = page;
        ContentScroller.UpdateLayout();

        if (ContentScroller.ScrollableHeight > 0)
        {
            return CreatePage(step, true);
        }

        return page;
    }

    /// <summary>
    /// Maps each level to its page; Excess and any other unlisted level fall to the empty page.
    /// </summary>
    private FrameworkElement CreatePage(NutritionLevel step, bool compact)
    {
        switch (step)
        {
            case NutritionLevel.Low:
                return BuildPlanSection(Strings.IconColorText, true, FeatureCatalog.BasicRows, compact);
            case NutritionLevel.Moderate:
                return BuildPlanSection(Strings.PaddingText, false, FeatureCatalog.SubscriptionRows, compact);
            case NutritionLevel.High:
                return BuildPlanSection(Strings.BorderText, false, FeatureCatalog.ServiceRows, compact);
            case NutritionLevel.VeryHigh:
                return BuildPlanSection(Strings.PopupText, true, FeatureCatalog.AdvancedRows, compact);
            case NutritionLevel.Unknown:
                return BuildTrialPage(compact);
            case NutritionLevel.Trace:
                return BuildFreePage(compact);
            default:
                return BuildEmptyPage();
        }
    }

    /// <summary>
    /// Compact mode drops the icon, shrinks the title gap from 24 to 18 and the gap between rows
    /// from 18 to 12; the first row gets no top margin.
    /// </summary>
    private FrameworkElement BuildPlanSection(string title, bool showIcon, List<RowItem> rows, bool compact)
    {
        var panel = new StackPanel();

        if (showIcon && !compact)
        {
            panel.Children.Add(AppIcon(72));
        }

        panel.Children.Add(Title(title, compact ? 18 : 24));

        for (int index = 0; index < rows.Count; index++)
        {
            FrameworkElement row = ViewFactory.Row(rows[index], Strings.FilterByDateText);
            if (index > 0)
            {
                row.Margin = new Thickness(0, compact ? 12 : 18, 0, 0);
            }
            panel.Children.Add(row);
        }

        return panel;
    }

    /// <summary>
    /// Two option cards: a trial card with a badge and a button that opens the full row list, and a
    /// paid card with a mode note; compact mode trims the lists to 2 and 4 items.
    /// </summary>
    private FrameworkElement BuildTrialPage(bool compact)
    {
        var page = new StackPanel();

        var trialBody = new StackPanel();
        trialBody.Children.Add(ViewFactory.CreateText(Strings.SpacerText, ResourceStrings.Lookup(177622)));
        trialBody.Children.Add(ViewFactory.CreateValueList(TakeItems(FeatureCatalog.SectionKeys, compact, 2)));
        trialBody.Children.Add(CreatePurchaseButton(true));
        page.Children.Add(BuildPlanOption(Strings.DividerText, false, Strings.SeparatorText, trialBody, compact));

        var paidBody = new StackPanel();
        paidBody.Children.Add(ViewFactory.CreateValueList(TakeItems(FeatureCatalog.HighlightKeys, compact, 4)));
        paidBody.Children.Add(CreatePurchaseButton(false));
        paidBody.Children.Add(BuildModeBadge(PurchaseMode.Standard));
        page.Children.Add(WithTopMargin(BuildPlanOption(Strings.FilterByDateText, true, null, paidBody, compact), compact ? 10 : 14));

        return page;
    }

    /// <summary>
    /// The reminder list on the free card is never trimmed; only the paid card's list is limited in
    /// compact mode.
    /// </summary>
    private FrameworkElement BuildFreePage(bool compact)
    {
        var page = new StackPanel();
        page.Children.Add(BuildPlanOption(Strings.SeparatorText, false, null, ViewFactory.CreateValueList(FeatureCatalog.ReminderTexts), compact));

        var paidBody = new StackPanel();
        paidBody.Children.Add(ViewFactory.CreateValueList(TakeItems(FeatureCatalog.VisibleKeys, compact, 4)));
        paidBody.Children.Add(CreatePurchaseButton(false));
        paidBody.Children.Add(BuildModeBadge(PurchaseMode.Free));
        page.Children.Add(WithTopMargin(BuildPlanOption(Strings.FilterByDateText, true, null, paidBody, compact), compact ? 10 : 14));

        return page;
    }

    private FrameworkElement BuildEmptyPage()
    {
        var panel = new StackPanel();

        FrameworkElement icon = ViewFactory.CreateIconBadge(FeatureCatalog.EmptyRow.ActionLabel, FeatureCatalog.EmptyRow.ActionIcon, 84);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.Margin = new Thickness(0, 0, 0, 20);
        panel.Children.Add(icon);

        panel.Children.Add(Title(Strings.ScrollbarText, 16));

        TextBlock text = ViewFactory.CreateText(Strings.ViewportText, ResourceStrings.Lookup(177594));
        text.TextAlignment = TextAlignment.Center;
        panel.Children.Add(text);

        return panel;
    }

    /// <summary>
    /// Compact returns at most count items, fewer when the list is shorter; non-compact returns the
    /// list unchanged.
    /// </summary>
    private static IEnumerable<string> TakeItems(List<string> items, bool compact, int count)
    {
        if (!compact)
        {
            return items;
        }

        return items.Take(count);
    }

    /// <summary>
    /// When PurchaseRules reports premium blocked for this mode and the current standard access, a
    /// tag is added and the note text gets a prefix.
    /// </summary>
    private FrameworkElement BuildModeBadge(PurchaseMode mode)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };

        bool blocked = PurchaseRules.IsPremiumBlocked(mode, SubscriptionManager.Instance.HasStandardAccess);
        if (blocked)
        {
            Border tag = ViewFactory.CreateTag(Strings.ColorSuccessText);
            tag.Margin = new Thickness(0, 0, 0, 4);
            panel.Children.Add(tag);
        }

        string text = blocked
            ? Strings.MenuBarText + ResourceStrings.Lookup(177183) + Strings.SharingMemberText
            : Strings.SharingMemberText;
        panel.Children.Add(ViewFactory.CreateText(text, ResourceStrings.Lookup(177172)));

        return panel;
    }

    /// <summary>
    /// The click shows the rows dialog: all rows for the upgrade variant, or the tier-specific rows
    /// otherwise.
    /// </summary>
    private FrameworkElement CreatePurchaseButton(bool isUpgrade)
    {
        var button = new Telerik.Windows.Controls.RadButton
        {
            Content = (isUpgrade ? Strings.ButtonColorText : Strings.ContainerText) + ResourceStrings.Lookup(177208),
            HorizontalAlignment = HorizontalAlignment.Left,
            FontSize = 13,
            FontWeight = FontWeights.Normal,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 3, 0, 0)
        };
        button.SetResourceReference(StyleProperty, ResourceStrings.Lookup(177402));

        if (isUpgrade)
        {
            AutomationExtensions.SetAutomationId(button, ResourceStrings.Lookup(177383));
        }
        else
        {
            AutomationExtensions.SetAutomationId(button, ResourceStrings.Lookup(177289));
        }

        button.Click += (_, _) => ShowMessage(isUpgrade);
        return button;
    }

    /// <summary>
    /// A card is selected when its isActive flag equals flow.IsActive, so on these pages only one
    /// of the two cards, trial (false) or paid (true), is selected; checking a card writes its flag
    /// back to the flow.
    /// </summary>
    private FrameworkElement BuildPlanOption(string title, bool isActive, string badge, FrameworkElement body, bool compact)
    {
        bool isSelected = flow.IsActive == isActive;

        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 3) };
        header.Children.Add(ViewFactory.CreateText(title, ResourceStrings.Lookup(177330)));

        if (badge != null)
        {
            Border tag = ViewFactory.CreateTag(badge);
            tag.Margin = new Thickness(8, 0, 0, 0);
            header.Children.Add(tag);
        }

        var details = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
        details.Children.Add(header);
        details.Children.Add(body);

        var dock = new DockPanel();
        FrameworkElement indicator = CreateRadioIndicator(isSelected);
        DockPanel.SetDock(indicator, System.Windows.Controls.Dock.Left);
        dock.Children.Add(indicator);
        dock.Children.Add(details);

        var card = new Border
        {
            Padding = new Thickness(compact ? 12 : 14),
            CornerRadius = new CornerRadius(14),
            Child = dock
        };
        card.SetResourceReference(StyleProperty, ResourceStrings.Lookup(176985));
        card.BorderThickness = new Thickness(2);
        if (isSelected)
        {
            card.BorderBrush = (Brush)FindResource(ResourceStrings.Lookup(176968));
        }
        else
        {
            card.BorderBrush = Brushes.Transparent;
        }

        var option = new RadioButton { Content = card, IsChecked = isSelected, Cursor = Cursors.Hand };
        option.SetResourceReference(StyleProperty, ResourceStrings.Lookup(177016));

        if (isActive)
        {
            AutomationExtensions.SetAutomationId(option, ResourceStrings.Lookup(176997));
        }
        else
        {
            AutomationExtensions.SetAutomationId(option, ResourceStrings.Lookup(185539));
        }

        AutomationProperties.SetName(option, title);
        option.Checked += (_, _) => flow.SetActive(isActive);
        return option;
    }

    /// <summary>
    /// A selected option gets a filled 20-pixel circle with a white stroked mark; otherwise it gets
    /// a thin ring at 60 percent opacity.
    /// </summary>
    private static FrameworkElement CreateRadioIndicator(bool isSelected)
    {
        var indicator = new Grid
        {
            Width = 20,
            Height = 20,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0)
        };

        if (isSelected)
        {
            indicator.Children.Add(new Ellipse { Fill = ViewFactory.CreateBrush(ResourceStrings.Lookup(185582)) });
            indicator.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(ResourceStrings.Lookup(185574)),
                Stroke = Brushes.White,
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round
            });
        }
        else
        {
            var ring = new Ellipse { StrokeThickness = 1.5 };
            ring.SetResourceReference(Shape.StrokeProperty, Telerik.Windows.Controls.Windows11ResourceKey.SecondaryForegroundBrush);
            ring.Opacity = 0.6;
            indicator.Children.Add(ring);
        }

        return indicator;
    }

    private static FrameworkElement Title(string text, double bottomMargin)
    {
        TextBlock title = ViewFactory.CreateText(text, ResourceStrings.Lookup(185481));
        title.TextAlignment = TextAlignment.Center;
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.Margin = new Thickness(0, 0, 0, bottomMargin);
        return title;
    }

    /// <summary>
    /// Decodes every frame of the icon resource and shows the widest one scaled to size; OnLoad
    /// caching reads the image fully at creation.
    /// </summary>
    private static FrameworkElement AppIcon(double size)
    {
        BitmapDecoder decoder = BitmapDecoder.Create(new Uri(ResourceStrings.Lookup(185529)), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        return new Image
        {
            Source = decoder.Frames.OrderByDescending(frame => frame.PixelWidth).First(),
            Width = size,
            Height = size,
            Margin = new Thickness(0, 0, 0, 14),
            HorizontalAlignment = HorizontalAlignment.Center
        };
    }

    /// <summary>
    /// Replaces the whole margin, so any left, right or bottom margin set earlier is lost.
    /// </summary>
    private static FrameworkElement WithTopMargin(FrameworkElement element, double top)
    {
        element.Margin = new Thickness(0, top, 0, 0);
        return element;
    }

    #endregion

    #region Handlers

    /// <summary>
    /// Navigation handlers only move the flow; redrawing happens through its Changed event.
    /// </summary>
    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        flow.Retreat();
    }

    private void OnRestoreClick(object sender, RoutedEventArgs e)
    {
        flow.GoToLast();
    }

    private void OnContinueClick(object sender, RoutedEventArgs e)
    {
        flow.Advance();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Reports Agenda before closing; the latch then stops WindowClosed from reporting Timeline as
    /// well.
    /// </summary>
    private void OnDismissClick(object sender, RoutedEventArgs e)
    {
        RequestClose(MealPlanView.Agenda);
        Close();
    }

    /// <summary>
    /// Reports Grid before starting the trial, without closing the window.
    /// </summary>
    private async void OnPurchaseClick(object sender, RoutedEventArgs e)
    {
        RequestClose(MealPlanView.Grid);
        await purchase.StartTrialAsync();
    }

    /// <summary>
    /// Reports only while on the trial step and only once per window, even when session is null.
    /// </summary>
    private void RequestClose(MealPlanView reason)
    {
        if (!flow.IsTrialStep || closeRequested)
        {
            return;
        }

        closeRequested = true;
        OfferReporter.Instance.ReportEvent(session, reason);
    }

    /// <summary>
    /// Any close without a Premium mode reports Timeline, unless a reason was already sent.
    /// </summary>
    private void WindowClosed(object sender, Telerik.Windows.Controls.WindowClosedEventArgs e)
    {
        if (SubscriptionManager.Instance.CurrentMode != PurchaseMode.Premium)
        {
            RequestClose(MealPlanView.Timeline);
        }
    }

    private async void OnSecondaryClick(object sender, RoutedEventArgs e)
    {
        await purchase.TryActivateAsync();
    }

    /// <summary>
    /// The license check runs only when the dialog returns true.
    /// </summary>
    private async void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        if (await purchase.ShowDialogAsync())
        {
            HandleLicenseCheck();
        }
    }

    /// <summary>
    /// Opens a modeless dialog owned by this window.
    /// </summary>
    private void ShowMessage(bool showAll)
    {
        RowsDialog dialog = showAll
            ? new RowsDialog(Strings.ButtonSizeText, FeatureCatalog.AllRows)
            : new RowsDialog(Strings.WrapperText, FeatureCatalog.BuildRows(flow.Tier == NutritionPanel.Detailed));
        dialog.Owner = this;
        dialog.Show();
    }

    private void OnTermsClick(object sender, RoutedEventArgs e)
    {
        TrialManager.OpenFirstLink();
    }

    private void OnPrivacyClick(object sender, RoutedEventArgs e)
    {
        TrialManager.OpenSecondLink();
    }

    /// <summary>
    /// Both draft messages redraw with current data and then recheck the license.
    /// </summary>
    private async void OnPlanChanged(ShoppingListDraft message)
    {
        RenderPage(false);
        await purchase.CheckLicenseAsync();
    }

    private async void OnLicenseChanged(PantryDraft message)
    {
        RenderPage(false);
        await purchase.CheckLicenseAsync();
    }

    private void OnSessionEnded(PurchaseModeHolder message)
    {
        HandleLicenseCheck();
    }

    /// <summary>
    /// Returns the current session, which may be null before the first refresh completes.
    /// </summary>
    private OfferDescriptor GetSession()
    {
        return session;
    }

    /// <summary>
    /// The mode argument is not used; any state change just reruns the license check.
    /// </summary>
    private void OnPurchaseEvent(ViewMode mode)
    {
        HandleLicenseCheck();
    }

    private void OnBillingChanged(object sender, EventArgs e)
    {
        RefreshPurchaseButton();
    }

    private void OnStatusChanged(object sender, EventArgs e)
    {
        RefreshPurchaseButton();
    }

    #endregion
}
