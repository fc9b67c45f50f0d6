/*
 * Shows the current import source on a settings page and lets the user refresh, reset, copy or
 * open its link, toggle combined meals, and choose the first day of the week. On load it renders
 * the cached ResultLoader.CurrentResult at once, then replaces it with the awaited result unless a
 * worker started in the meantime. The upgrade, export and history-checkbox actions all run through
 * RunSyncWorkerAsync, which sets the shared _workerRunning flag and disables the action controls
 * until the work ends. LoadSource maps a source, or null, onto control visibility and values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Paprika.Shared.Billing;

namespace Recipes;

public partial class SettingsPage : ViewBase, ISettingsStore
{
    /// <summary>
    /// True while RunSyncWorkerAsync is executing; the click handlers and the load continuation
    /// check it so that a second operation does not start and a late load result does not overwrite
    /// the view.
    /// </summary>
    private bool _workerRunning;

    public SettingsPage()
    {
        InitializeComponent();

        AutomationExtensions.SetAutomationId(IncludeHistoryCheckBox, ResourceStrings.Lookup(69179));
        AutomationExtensions.SetAutomationId(OpenLinkButton, ResourceStrings.Lookup(69333));
        AutomationExtensions.SetAutomationId(UpgradeButton, ResourceStrings.Lookup(66166));
        AutomationExtensions.SetAutomationId(UrlTextBox, ResourceStrings.Lookup(66074));
        AutomationExtensions.SetAutomationId(ExportButton, ResourceStrings.Lookup(66110));
        AutomationExtensions.SetAutomationId(ShareButton, ResourceStrings.Lookup(70584));
        AutomationExtensions.SetAutomationId(WeekStartComboBox, ResourceStrings.Lookup(70235));
    }

    protected override async void ControlLoaded(object sender, RoutedEventArgs e)
    {
        base.ControlLoaded(sender, e);

        WeekStartComboBox.ItemsSource = DateHelper.DayNames.ToList();
        // Casting the day to int relies on DayNames listing the days in DayOfWeek order, with
        // Sunday as 0; the selection handler casts the index back the same way.
        WeekStartComboBox.SelectedIndex = (int)DateHelper.FirstDayOfWeek;

        // The cached result is shown immediately so the page is not empty while the fresh result
        // is fetched.
        LoadSource(ResultLoader.CurrentResult);

        try
        {
            var source = await ResultLoader.GetResultAsync();

            // A worker that started during the await owns the view, and its own LoadSource call
            // takes precedence over this older result.
            if (_workerRunning)
                return;

            LoadSource(source);
        }
        catch { }
    }

    public void SaveSettings()
    {
    }

    private async void PremiumInfoButtonClick(object sender, RoutedEventArgs e)
    {
        await new TreePickerDialog
        {
            Owner = Window.GetWindow(this)
        }.ShowDialogAsync();
    }

    private async void UpgradeButtonClick(object sender, RoutedEventArgs e)
    {
        // Checked() returns true only when AppSettings.IsDebug is set; otherwise it shows a
        // message and nothing runs.
        if (_workerRunning || !Checked())
            return;

        // Non-premium users get a modeless purchase window instead of a refresh, and no worker is
        // started.
        if (SubscriptionManager.Instance.CurrentMode != PurchaseMode.Premium)
        {
            new PurchaseWindow(Stage.Second, false, SearchResultKind.Servings, null, false)
            {
                Owner = Window.GetWindow(this)
            }.Show();
            return;
        }

        await RunSyncWorkerAsync(RefreshViewAsync);
    }

    private void OpenLinkButtonClick(object sender, RoutedEventArgs e)
    {
        var source = ResultLoader.CurrentResult;

        if (source == null)
            return;

        // A failure comes back through the out error and is shown as a message; on success a
        // warning-style notice is shown instead.
        if (ClipboardHelper.SetText(source.Url, out var error))
        {
            UIElementExtensions.ShowWarning(this, Strings.SortByNameText, Strings.ExportZipText, null);
            return;
        }

        UIElementExtensions.ShowMessage(this, error, null);
    }

    private async void ExportButtonClick(object sender, RoutedEventArgs e)
    {
        if (_workerRunning || !Checked())
            return;

        // The reset runs only after the user confirms; a false answer leaves the source untouched.
        var result = await UIElementExtensions.ConfirmAsync(this, Strings.SortByPopularityText, Strings.SortByTimeText, Strings.CreatePageText, Strings.PrivacyText);

        if (!result)
            return;

        await RunSyncWorkerAsync(ClearViewAsync);
    }

    private async void IncludeHistoryCheckBoxClick(object sender, RoutedEventArgs e)
    {
        var includeHistory = IncludeHistoryCheckBox.IsChecked.GetValueOrDefault();

        // The checkbox value is read before the guard. LoadSource runs even when the refresh is
        // skipped, so the checkbox returns to the source's CombineMeals value whenever no worker
        // ran.
        if (!_workerRunning && Checked())
            await RunSyncWorkerAsync(() => ResultLoader.RefreshAsync(includeHistory));

        LoadSource(ResultLoader.CurrentResult);
    }

    private void ShareButtonClick(object sender, RoutedEventArgs e)
    {
        var source = ResultLoader.CurrentResult;

        if (source != null)
            UrlLauncher.OpenInBrowser(source.DisplayUrl);
    }

    private void LoadSource(ImportSource2 source)
    {
        // A null source gives the disconnected layout: the upgrade button is visible, the content,
        // actions and share button are hidden, the checkbox is cleared and the URL box is emptied.
        var isConnected = source != null;

        UpgradeButton.Visibility = isConnected ? Visibility.Collapsed : Visibility.Visible;
        ContentGrid.Visibility = isConnected ? Visibility.Visible : Visibility.Collapsed;
        ActionPanel.Visibility = isConnected ? Visibility.Visible : Visibility.Collapsed;
        IncludeHistoryCheckBox.IsChecked = source?.CombineMeals ?? false;
        ShareButton.Visibility = isConnected ? Visibility.Visible : Visibility.Collapsed;
        UrlTextBox.Text = source?.Url ?? "";
    }

    private bool Checked()
    {
        if (SessionState.AppSettings.IsDebug)
            return true;

        UIElementExtensions.ShowMessage(this, Strings.SortByCategoryText, null);
        return false;
    }

    private async Task RunSyncWorkerAsync(Func<Task> work)
    {
        // The finally block re-enables the controls even if the work or the error dialogs throw.
        SetWorkerRunning(true);

        try
        {
            try
            {
                await work();
            }
            catch (Exception ex)
            {
                TraceLog.LogError(ResourceStrings.Lookup(69270), ex);

                // When ShowForException returns false, the exception's message is shown as a plain
                // message instead.
                if (!PurchaseWindow.ShowForException(ex, Window.GetWindow(this), SearchResultKind.Servings))
                    UIElementExtensions.ShowMessage(this, ex.Message, null);
            }
        }
        finally
        {
            SetWorkerRunning(false);
        }
    }

    private void SetWorkerRunning(bool running)
    {
        _workerRunning = running;
        UpgradeButton.IsEnabled = !running;
        OpenLinkButton.IsEnabled = !running;
        ExportButton.IsEnabled = !running;
        // ShareButton is left enabled, so sharing stays available while a worker runs.
        IncludeHistoryCheckBox.IsEnabled = !running;
    }

    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
    private void WeekDaysComboBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var day = (DayOfWeek)WeekStartComboBox.SelectedIndex;
        var dayString = day.ToString();

        // Comparing with the stored string means the setting is rewritten and the change published
        // only when the chosen day actually differs.
        if (dayString != AppSettings2.WeekStartDay2)
        {
            AppSettings2.WeekStartDay2 = dayString;
            MessageBus.Instance.Publish(new KeyHolder(AppSettings2.Key.WeekStartDay), (object)AppSettings2.Key.WeekStartDay);
        }
    }

    private async Task RefreshViewAsync()
    {
        // Any failure here is caught by RunSyncWorkerAsync, so LoadSource is skipped and the view
        // keeps its previous state.
        var source = await ResultLoader.LoadResultAsync();
        LoadSource(source);
    }

    private async Task ClearViewAsync()
    {
        // Passing null after the reset switches the page to its disconnected layout.
        await ResultLoader.ResetAsync();
        LoadSource(null);
    }
}
