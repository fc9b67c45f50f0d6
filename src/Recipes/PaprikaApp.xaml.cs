/*
 * WPF application class that starts the app and relays work from later launches. The constructor
 * routes unhandled dispatcher exceptions to logging and Sentry. OnStartup builds singletons,
 * checks that the web view is available, and creates the shell window once. It then wires up
 * background services and a UI stall monitor whose running state follows the profiler.
 * TryActivateWithArgs takes a path from a second launch and either opens it in the shell or keeps
 * it in pendingArgument until OnStartup creates the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Sentry;
using Telerik.Windows.Controls;
namespace Recipes;


/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class MainApplication : Application
{
    /// <summary>
    /// Null until OnStartup creates it; TryActivateWithArgs uses null to tell that startup has not
    /// reached the window yet.
    /// </summary>
    private DoubleSortComparer shell;
    public DoubleSortComparer Shell { get => shell; private set => shell = value; }

    /// <summary>
    /// Holds only the most recent path relayed before the shell existed; OnStartup reads it and
    /// clears it.
    /// </summary>
    private string pendingArgument;

    private UiStallMonitor viewHost;

    public MainApplication()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // Crash and session reporting is turned on only when no custom data root is set.
        if (!AppPaths.HasCustomDataRoot) SentrySdk.Init(o => { o.Dsn = Paprika.Properties.Resources.SentryDsn; o.IsGlobalModeEnabled = true; /*Track session health for crash-free users*/ o.AutoSessionTracking = true; });
    }
    public void Activate()
    {
        // Bring the (possibly hidden) main window back on top.
        var w = MainWindow;
        if (w == null) return;
        // Restores a minimized window first, since Show and Activate alone leave it minimized.
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        w.Show();
        w.Activate();
    }

    private void OnStartup(object sender, StartupEventArgs e)
    {
        Current.Resources["vmMain"] = "STRING REPLACED FROM ENGLISH";
        LocalizationManager.Manager = new LocalizationOverrides();
        LocalizationOverrides.RegisterLoadedHandler();
        // Disable databinding logging of exceptions in the Output window.
        PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Critical;

        using (Profiler.Begin2(ResourceStrings.Lookup(113808), null)) TraceLog.Initialize();
        // If the database singleton cannot be created, the user sees the message and the process
        // exits at once without going through the rest of startup.
        try { using (Profiler.Begin2(ResourceStrings.Lookup(113793), null)) _ = Database.Instance; } catch (Exception ex) { TraceLog.LogError("Error in CultureTextResolver Instance", ex); MessageDialogs.ShowSimpleAlert(ResourceStrings.Lookup(113354) + ex.Message, Strings.TermsText, null); Environment.Exit(0); return; }
        // Reading each Instance forces these singletons to be built here on the UI thread, in this
        // order.
        using (Profiler.Begin2(ResourceStrings.Lookup(113306), null)) { _ = GroceryService.Instance; _ = PantryService.Instance; _ = CategoryRegistry.Instance; _ = TimerManager.Instance; _ = SubscriptionManager.Instance; _ = CookbookManager.Instance; }
        // Builds the index and tokenizer on a pool thread without waiting, then deletes stale web
        // view data on that same thread.
        Task.Run(() => { using (Profiler.Begin2(ResourceStrings.Lookup(130160), null)) { _ = EntryIndex.Instance; _ = WebTokenizer.Instance; } WebViewHelper.DeleteStaleData(); });
        using (Profiler.Begin2(ResourceStrings.Lookup(113291), null)) AppSettings2.PersistDefaults();

        // When the web view check fails, TryInitializeData has already called Shutdown, so the
        // rest of startup is skipped.
        using (Profiler.Begin2(ResourceStrings.Lookup(113336), null)) if (!TryInitializeData()) return;
        using (Profiler.Begin2(ResourceStrings.Lookup(110937), null)) SubscriptionManager.Instance.StartRefresh();

        if (Shell == null)
        {
            using (Profiler.Begin2(ResourceStrings.Lookup(110969), null)) Shell = new();
            // A path given on this launch's command line takes precedence over one relayed
            // earlier. pendingArgument is cleared in either case.
            Shell.PendingCookbookKey = GetStartupFilePath(e) ?? pendingArgument; pendingArgument = null;
            using (Profiler.Begin2("Show", null)) Shell.Show();
            // ApplicationIdle runs this only after higher-priority dispatcher work, such as
            // showing the window, has finished; JIT figures are added only while profiling is on.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                Profiler.Mark(ResourceStrings.Lookup(130048), null);
                if (Profiler.IsEnabled2)
                    Profiler.Mark(ResourceStrings.Lookup(130101), JitInfo.GetCompiledMethodCount(false) + ResourceStrings.Lookup(130089) + JitInfo.GetCompilationTime(false).TotalMilliseconds.ToString(ResourceStrings.Lookup(130268)) + ResourceStrings.Lookup(67223));
            }));
        }

        MessageBus.Instance.Subscribe<OperationResult>(result =>
        {
            // Only warnings that carry an exception raise an alert; other results pass through
            // silently.
            if (result.Result == Severity.Warning && result.Error != null)
                MessageDialogs.ShowSimpleAlert(ExceptionExtensions.GetFullMessage(result.Error), Strings.GlazeText, null);
        });

        // Runs only without a custom data root: the settings call here and again after resume from
        // sleep or when the network comes back.
        if (!AppPaths.HasCustomDataRoot)
        {
            using (Profiler.Begin2(ResourceStrings.Lookup(114849), null)) SessionState.AppSettings.no(true);
            SystemEvents.PowerModeChanged += (_, args) => { if (args.Mode == PowerModes.Resume) SessionState.AppSettings.nr(); };
            NetworkChange.NetworkAvailabilityChanged += (_, args) => { if (args.IsAvailable) SessionState.AppSettings.nr(); };
        }

        SyncEmailJob.SyncEmailAsync(false);
        OfferReporter.Instance.StartFlush();
        ReleaseManifest.RefreshInBackground();
        // On first run this records the install date and skips the update check; later runs check
        // for updates.
        if (string.IsNullOrEmpty(AppSettings2.InstallDate2))
            AppSettings2.InstallDate2 = DateHelper.FormatDate(DateTime.Now, false);
        else
            UpdateChecker.Instance.CheckForUpdates(false, Shell);

        using (Profiler.Begin2(ResourceStrings.Lookup(122699), null)) ThemeManager.ApplyTheme(ThemeManager.ThemeSetting);

        // Created last, so ScheduleViewRefresh, subscribed just after, always finds it set.
        viewHost = new UiStallMonitor(Dispatcher);
        viewHost.SetRunning(Profiler.IsEnabled2);
        Profiler.EnabledChanged += ScheduleViewRefresh;
    }

    private void OnExit(object sender, ExitEventArgs e)
    {
        ImageService.Instance.ClearAllFiles();
        Profiler.Stop();
    }

    /// <summary>
    /// Extract a path to open from the startup arguments.
    /// Only used when a file or directory path is passed to the program at start.
    /// </summary>
    private static string GetStartupFilePath(StartupEventArgs e)
    {
        // Passing false strips configuration options without applying them again; the first
        // remaining argument is taken as the path.
        string[] args = CommandLine.ParseArgs(e.Args, false);

        return args.Length > 0 ? args[0] : null;
    }

    /// <summary>
    /// Relay an argument (usually a path) from the second instance (which has closed without doing anything else)
    /// to the main instance.
    /// </summary>
    public bool TryActivateWithArgs(IList<string> arguments)
    {
        string[] args = CommandLine.ParseArgs(arguments, false);
        string path = args.Length > 0 ? args[0] : null;

        if (Shell == null)
        {
            // Returning false tells the caller that the path was only stored, not opened.
            if (path != null) pendingArgument = path; // Save for later processing (or overwrite).
            return false;
        }

        Activate();

        if (path != null)
            Shell.OpenCookbookAsync(path, RecipeReader.RecipeSource.Paprika, null, false);

        return true;
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        TraceLog.LogError("WPF thread aborted", e.Exception);
        SentrySdk.CaptureException(e.Exception);
        // Marking the exception as handled keeps the app running after it is logged and reported.
        e.Handled = true;
    }

    private bool TryInitializeData()
    {
        try { WebViewHelper.GetAvailableVersion(); return true; }
        catch (Exception ex)
        {
            string separator = ResourceStrings.Lookup(121294);
            // OK opens a help link, and Cancel skips it; in both cases the app then shuts down.
            if (MessageBox.Show(Strings.ChooseDateText + separator + Strings.WelcomeBodyText + separator + ex.Message + separator + Strings.ChooseTimeText, Strings.TermsText, MessageBoxButton.OKCancel, MessageBoxImage.Error) == MessageBoxResult.OK)
                SystemHelper.OpenUrl(ResourceStrings.Lookup(119806));

            Shutdown();
            return false;
        }
    }

    private void ScheduleViewRefresh()
    {
        // Profiler.EnabledChanged may be raised off the UI thread, so the monitor update is queued
        // on the dispatcher.
        Dispatcher.BeginInvoke(new Action(RefreshViewHost));
    }

    private void RefreshViewHost()
    {
        viewHost.SetRunning(Profiler.IsEnabled2);
    }
}
