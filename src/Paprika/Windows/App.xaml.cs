/*
 * Starts and runs the WPF application as a single instance: Main claims the single-instance slot,
 * runs the app, then releases that slot after Run returns. Startup starts telemetry and logging,
 * loads configuration (exiting on failure), and touches several singletons to create them. It then
 * starts database and context loading on a background task and initializes Chromium before
 * creating the main window. SignalExternalCommandLineArgs is the ISingleInstanceApp hook that
 * receives another launch's arguments; it brings the existing window forward and may open a tab.
 * On exit, the closing handler is notified.
 */
using CefSharp;
using CefSharp.Wpf;
using Google.Apis.Oauth2.v2;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Crashes;
using Paprika.Addon;
using Paprika.Credentials;
using Paprika.Endpoint.Gmail;
using Paprika.Notification;
using Paprika.Notification.History;
using Paprika.Properties.Resources_class;
using Paprika.Server;
using Paprika.Update;
using Paprika.Window;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Runtime.Hosting;
using System.Threading.Tasks;
using System.Windows;

namespace Paprika.Windows
{
    /// <summary>
    /// Logique d'interaction pour App.xaml
    /// </summary>
    public partial class App : Application, ISingleInstanceApp
    {
        public App()
        {
        }

        [STAThread]
        public static void Main()
        {
            // Only the first instance builds and runs the application; any later launch skips the
            // block and Main returns without creating a window.
            if (SingleInstance<App>.InitializeAsFirstInstance(Constants.CoreApp))
            {
                App application = new App();
                application.InitializeComponent();
                application.Run();

                // Allow single instance code to perform cleanup operations
                SingleInstance<App>.Cleanup();
            }
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            AppCenter.Start(Constants.MicrosoftAzureKey, typeof(Analytics), typeof(Crashes));

            // Limits WPF data-binding trace output to critical messages.
            PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Critical;

            Logger.Initialize();

            try
            {
                // Reading Instance forces the configuration to load here, so a broken
                // configuration is reported before anything depends on it; on failure the error is
                // logged and shown, and the process exits with code 0.
                var _ = Configuration.Instance;
            }
            catch (Exception ex)
            {
                Logger.ErrorException("Load Configuration", ex);
                _ = MessageBoxHelper.Message($"Configuration: {ex.Message}", IPC.Constants.PaprikaName);

                Environment.Exit(0);
                return;
            }

            // Démarre le système de versionning
            _ = ListVersionStorage.Instance;

            // Démarre le Context List Command
            _ = CredentialCommands.Instance;

            _ = StorageEndpointState.Instance;

            _ = Preferences.Instance;

            // Demande de chargement des fichiers de contextes et les contexts de messages
            _ = System.Threading.Tasks.Task.Run(() =>
           {
               _ = DBManager.Instance;
               _ = ContextManager.Instance;
           });

            Settings.Initialize();

            // When Chromium fails to initialize, LaunchApplication has already called Shutdown, so
            // startup stops before any window is created.
            if (!LaunchApplication())
                return;

            // Crée la première fenêtre
            if (MainWindow == null)
            {
                // The window receives the first startup argument, or the local path from
                // activation data, or null.
                this.MainWindow = new MainWindow { NamedPipClientArgs = GetCommandLineArgsNotDebug(e) };
                this.MainWindow.Show();
            }

            // Every error event that carries an exception is shown to the user as a message box.
            EventBus.Instance.Subscribe<AppEvent>(appEvent =>
            {
                if (appEvent.Type == AppEventType.Error && appEvent.Exception != null)
                    _ = MessageBoxHelper.Message(appEvent.Exception.Message, IPC.Constants.ErrorTitle);
            });

            if (Preferences.Instance.AlwaysMinimize)
                Window.Essential.Main.AsyncMinimize(true);

            Analytics.SetEnabledAsync(false);

            // An empty install date marks a first run, so the date is recorded and the update
            // check is skipped; later runs check for updates silently.
            if (string.IsNullOrEmpty(Settings.InstallDate))
                Settings.InstallDate = DateHelper.Format(DateTime.Now);
            else
                UpdateManagerWindows.Instance.CheckForUpdates(false);
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            ApplicationClosed.Instance.OnClosedApp();
        }

        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            // Bring window to foreground
            if (MainWindow != null)
            {
                // A minimized window is restored first so that activation actually brings it into
                // view.
                if (MainWindow.WindowState == WindowState.Minimized)
                {
                    MainWindow.WindowState = WindowState.Normal;
                }

                MainWindow.Activate();

                // A tab is opened only when exactly two arguments arrive, and the second is used
                // as the document path. The method returns false when there is no main window yet.
                if (args != null && args.Count == 2)
                {
                    ((MainWindow)MainWindow).OpenTab(args[1], Format.Paprika);
                }

                return true;
            }

            return false;
        }

        private bool LaunchApplication()
        {
            try
            {
                InitializeOffScreenChromiumNotMultiProcess();

                return true;
            }
            catch (Exception ex)
            {
                // Choosing OK opens the download page. In either case the application shuts down
                // and false is returned.
                if (MessageBox.Show($"You may not be using the correct build for your processor and operating system (32bit/64bit + libcef.dll): {ex.Message}\n\nDo you want to open download paprika webpage?", IPC.Constants.PaprikaName, MessageBoxButton.OKCancel, MessageBoxImage.Error) == MessageBoxResult.OK)
                {
                    ProcessHelper.OpenUrl("https://downloads.example/setup.html");
                }

                Shutdown();

                return false;
            }
        }

        #region Off Screen

        private void InitializeOffScreenChromiumNotMultiProcess()
        {
            global::Recipes.TraceLog.LogInfo("Cef: Initializing cef");

            // The browser cache lives under the shared configuration path and is created if it is
            // missing.
            var pathCache = Path.Combine(ConfigurationSharedFilePath.Path, "CacheWebbrowser");

            if (!Directory.Exists(pathCache))
            {
                Directory.CreateDirectory(pathCache);
            }

            var pathLog = Path.Combine(pathCache, "debug.log");
            try
            {
                // The Chromium log is deleted once it exceeds 10,000,000 bytes so it starts over;
                // a failed delete is only logged and initialization continues.
                if (File.Exists(pathLog) && new FileInfo(pathLog).Length > 10000000L)
                {
                    File.Delete(pathLog);
                }
            }
            catch (Exception exc)
            {
                global::Recipes.TraceLog.LogError(string.Format("Cef: OLD Log Deleting failed {0}", exc));
            }

            var cefSettings = new CefSettings() { CachePath = pathCache, LogFile = pathLog, LogSeverity = LogSeverity.Error };
            // With the GPU disabled, CefSharp's off-screen best-performance arguments are applied.
            if (!Settings.GPUEnabled)
                cefSettings.SetOffScreenRenderingBestPerformanceArgs();

            // Initialize cef with the provided settings
            Cef.Initialize(cefSettings);

            CefSharpSettings.LegacyJavascriptBindingEnabled = true;
            CefSharpSettings.WcfEnabled = true;

            global::Recipes.TraceLog.LogInfo("Cef: Initialization cef completed");
        }

        #endregion

        #region Command Line Arguments

        private string? GetCommandLineArgsNotDebug(StartupEventArgs? e)
        {
            if (e?.Args != null && e.Args.Length > 0)
            {
                return e.Args[0];
            }
            else
            {
                var activationArguments = AppDomain.CurrentDomain.SetupInformation.ActivationArguments;
                if (activationArguments != null &&
                    activationArguments.ActivationData != null &&
                    activationArguments.ActivationData.Length > 0)
                {
                    try
                    {
                        return new Uri(activationArguments.ActivationData[0]).LocalPath;
                    }
                    catch
                    {
                    }
                }
            }

            return null;
        }

        #endregion
    }
}
