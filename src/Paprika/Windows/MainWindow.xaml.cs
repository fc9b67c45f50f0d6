/*
 * Main application window. It defines keyboard-bound routed commands for exit, help, print,
 * opening a location and switching among six navigation sections. Menu clicks either open dialogs
 * or publish navigation and settings messages on the shared message bus. On load it points
 * bindings at itself, subscribes to settings and licence-status messages, restores the saved view
 * and queues the import of any file path given before loading. On closing it saves the view and
 * marks itself closed. The web handler's licence state decides whether import, sync and the
 * activate menu item go ahead or lead to purchase or settings dialogs.
 */
using Paprika.Windows.Base;
using Paprika.Windows.Billing;
using Paprika.Windows.Dialogs;
using Paprika.Windows.Navigation;
using Paprika.Windows.Properties;
using Paprika.Windows.Settings;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace Paprika.Windows
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : BaseWindow
    {
        /// <summary>
        /// The commands are static, so the gestures attached in the static constructor are shared
        /// by every instance. The six section commands each carry their target section inside the
        /// command object.
        /// </summary>
        public static RoutedCommand ExitCommand = new RoutedCommand();
        public static RoutedCommand HelpCommand = new RoutedCommand();
        public static RoutedCommand OpenLocationCommand = new RoutedCommand();
        public static RoutedCommand PrintCommand = new RoutedCommand();
        public static RoutedCommand ShowRecipesCommand = new ShowSectionRoutedCommand(NavigationSection.Recipes);
        public static RoutedCommand ShowBrowserCommand = new ShowSectionRoutedCommand(NavigationSection.Browser);
        public static RoutedCommand ShowGroceriesCommand = new ShowSectionRoutedCommand(NavigationSection.Groceries);
        public static RoutedCommand ShowPantryCommand = new ShowSectionRoutedCommand(NavigationSection.Pantry);
        public static RoutedCommand ShowMealsCommand = new ShowSectionRoutedCommand(NavigationSection.Meals);
        public static RoutedCommand ShowMenusCommand = new ShowSectionRoutedCommand(NavigationSection.Menus);

        /// <summary>
        /// Win32 hit-test message id, the only message WndProc reacts to.
        /// </summary>
        private const int WM_NCHITTEST = 0x0084;

        #region Constructors

        /// <summary>
        /// Runs once, before the first window is created. Ctrl plus the digit-row keys D1 to D6
        /// select Recipes, Browser, Groceries, Pantry, Meals and Menus in that order; numpad digits
        /// are not bound.
        /// </summary>
        static MainWindow()
        {
            Telerik.Windows.Controls.MaterialControls.ThemeEffectsHelper.IsAcrylicEnabled = false;

            ExitCommand.InputGestures.Add(new KeyGesture(Key.F4, ModifierKeys.Alt));

            HelpCommand.InputGestures.Add(new KeyGesture(Key.F1));

            OpenLocationCommand.InputGestures.Add(new KeyGesture(Key.L, ModifierKeys.Control));

            PrintCommand.InputGestures.Add(new KeyGesture(Key.P, ModifierKeys.Control));

            ShowRecipesCommand.InputGestures.Add(new KeyGesture(Key.D1, ModifierKeys.Control));
            ShowBrowserCommand.InputGestures.Add(new KeyGesture(Key.D2, ModifierKeys.Control));
            ShowGroceriesCommand.InputGestures.Add(new KeyGesture(Key.D3, ModifierKeys.Control));
            ShowPantryCommand.InputGestures.Add(new KeyGesture(Key.D4, ModifierKeys.Control));
            ShowMealsCommand.InputGestures.Add(new KeyGesture(Key.D5, ModifierKeys.Control));
            ShowMenusCommand.InputGestures.Add(new KeyGesture(Key.D6, ModifierKeys.Control));
        }

        public MainWindow()
        {
            InitializeComponent();

            // The Fluent palette is static, so these values apply to every Fluent-themed control.
            // Mouse-over reuses the plain accent colour, while pressed uses the light accent.
            Telerik.Windows.Controls.FluentPalette.Palette.FontSize = 16.0;
            Telerik.Windows.Controls.FluentPalette.Palette.AccentColor = ThemeBrushes.Accent.Color;
            Telerik.Windows.Controls.FluentPalette.Palette.AccentMouseOverColor = ThemeBrushes.Accent.Color;
            Telerik.Windows.Controls.FluentPalette.Palette.AccentPressedColor = ThemeBrushes.AccentLight.Color;
            Telerik.Windows.Controls.FluentPalette.Palette.MarkerColor = ThemeBrushes.AccentDark.Color;
            Telerik.Windows.Controls.FluentPalette.Palette.MouseOverColor = ThemeBrushes.AccentFade.Color;
            Telerik.Windows.Controls.FluentPalette.Palette.InputOpacity = 0.8;
        }

        #endregion

        #region Fields

        /// <summary>
        /// Set by the caller before the window loads. WindowLoaded schedules its import, and
        /// ImportCommandLineFilePath clears it so the import runs once.
        /// </summary>
        private string commandLineFilePath;

        private bool isClosed;

        #endregion

        #region Properties

        public string CommandLineFilePath
        {
            get => commandLineFilePath;
            set => commandLineFilePath = value;
        }

        /// <summary>
        /// Becomes true in WindowClosing and is never reset.
        /// </summary>
        public bool IsClosed
        {
            get => isClosed;
            private set => isClosed = value;
        }

        #endregion

        #region Base Overrides

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);

            // Makes XAML bindings resolve against this window's own properties.
            DataContext = this;

            // Each message type is routed to a handler on this window. SettingsPageMessage is also
            // published by this window's own sync menu handlers.
            global::Recipes.MessageBus.Instance.Subscribe<SettingsPageMessage>(EditSettings);
            global::Recipes.MessageBus.Instance.Subscribe<StatusLicensedMessage>(Licensed);
            global::Recipes.MessageBus.Instance.Subscribe<StatusUnlicensedMessage>(Unlicensed);

            RecipesApplication.Controller.RestoreCurrentView();

            // BeginInvoke queues the import to run after the Loaded handler returns, rather than
            // inside it. Nothing is queued when no path was supplied.
            if (commandLineFilePath != null) Dispatcher.BeginInvoke(new Action(ImportCommandLineFilePath));

            // Sets the activate menu header from the current licence state. Later changes arrive
            // through the Licensed and Unlicensed message handlers.
            CheckStatus(WebHandler.Current.IsLicensed);

            WebHandler.Current.CheckAccountLimits();
        }

        private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The view is saved before the window is flagged as closed.
            RecipesApplication.Controller.SaveCurrentView();

            isClosed = true;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // Software rendering is forced only when the setting parses to SoftwareOnly. A
            // missing, unparseable or different value leaves the default render mode.
            if (Enum.TryParse(AppSettings.RenderMode, out RenderMode mode) && mode == RenderMode.SoftwareOnly && PresentationSource.FromVisual(this) is HwndSource source) source.CompositionTarget.RenderMode = RenderMode.SoftwareOnly;

            (PresentationSource.FromVisual(this) as HwndSource).AddHook(WndProc);
        }

        /// <summary>
        /// This hook sees every message sent to the window. Returning zero with handled left false
        /// lets WPF process the message as usual.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case WM_NCHITTEST:
                    try
                    {
                        // In a 64-bit process lParam can hold a value outside the int range, and
                        // ToInt32 then throws OverflowException. In that case the message is
                        // marked handled, so WPF's own processing is skipped and zero becomes the
                        // result.
                        int x = lParam.ToInt32();
                    }
                    catch (OverflowException)
                    {
                        handled = true;
                    }
                    break;
            }

            return IntPtr.Zero;
        }

        #endregion

        #region Command Handlers

        private void Import(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            ImportRecipesDialog dialog = new ImportRecipesDialog { Owner = this };

            // "is true" treats false and null the same. Format.Value assumes the dialog always
            // sets a format when it returns true.
            if (dialog.ShowDialog() is true) Import(dialog.Path, dialog.Format.Value);
        }

        private void Settings(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            SettingsWindow window = new SettingsWindow { Owner = this };

            window.ShowDialog();
        }

        /// <summary>
        /// Called from the import dialog and from ImportCommandLineFilePath. Being async void, it
        /// returns at the first await and callers cannot observe its exceptions. When importing is
        /// not allowed, the purchase dialog appears and no confirmation is asked.
        /// </summary>
        public async void Import(string filePath, Recipe.Format format)
        {
            if (WebHandler.Current.CanImport())
            {
                if (await Confirm(Strings.MultipleImport, Strings.ImportRecipes))
                {
                    new ImportProgressDialog { CommandLineFilePath = filePath, Format = format, Owner = this }.ShowDialog();
                }
            }
            else
            {
                // Show is modeless, so this returns without waiting for the purchase dialog.
                new PurchaseDialog(false, true) { Owner = this }.Show();
            }
        }

        private void About(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            AboutDialog dialog = new AboutDialog { Owner = this };

            dialog.ShowDialog();
        }

        private void Minimize(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void Restore(object sender, RoutedEventArgs e)
        {
            // Toggles between maximized and normal. A minimized window goes to maximized.
            if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
            else WindowState = WindowState.Maximized;
        }

        private void Close(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void WindowStateChanged(object sender, EventArgs e)
        {
            // Insets the dock panel by 6 pixels on each side only while maximized.
            if (WindowState == WindowState.Maximized)
                DockPanel.Margin = new Thickness(6.0);
            else
                DockPanel.Margin = new Thickness(0);
        }

        private void Export(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            ExportRecipesDialog dialog = new ExportRecipesDialog { Owner = this };

            dialog.ShowDialog();
        }

        private void Help(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            Launcher.Open(Hidden.SupportUri);
        }

        private async void Activate(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            if (WebHandler.Current.IsLicensed)
            {
                if (await Confirm(Strings.DeactivateConfirmation, Strings.DeactivateMenuItemText))
                {
                    try
                    {
                        // The header switches only after Deactivate completes without throwing. On
                        // any exception its message is shown and the header stays as it was.
                        await WebHandler.Current.Deactivate();

                        CheckStatus(false);

                        MessageHandler.Show(Strings.DeactivateComplete, Strings.Success, null, null);
                    }
                    catch (Exception tex)
                    {
                        ShowError(tex.Message, null);
                    }
                }
            }
            else
            {
                PurchaseDialog dialog = new PurchaseDialog(false, false) { Owner = this };

                dialog.ShowDialog();
            }
        }

        private void CheckForUpdates(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            UpdateChecker.Current.CheckForUpdates(true);
        }

        private void SyncNow(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            // Both conditions are required. Otherwise the sync settings page opens through
            // EditSettings, which is subscribed to this message.
            if (CloudSync.Current.IsEnabled && WebHandler.Current.IsLicensed)
            {
                CloudSync.Current.Sync(true, true);
            }
            else
            {
                global::Recipes.MessageBus.Instance.Publish(new SettingsPageMessage(true));
            }
        }

        private void ShowSyncSettings(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            global::Recipes.MessageBus.Instance.Publish(new SettingsPageMessage(true));
        }

        private void History(object sender, RoutedEventArgs e)
        {
            global::Recipes.MessageBus.Instance.Publish(new NavigationViewMessage(NavigationSection.Recipes, null, false, true));
        }

        private void ExecuteExitCommand(object sender, ExecutedRoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void ExecuteHelpCommand(object sender, ExecutedRoutedEventArgs e)
        {
            Launcher.Open(Hidden.SupportUri);
        }

        private void ExecuteOpenLocationCommand(object sender, ExecutedRoutedEventArgs e)
        {
            global::Recipes.MessageBus.Instance.Publish(new NavigationViewMessage(NavigationSection.Browser, null, true, false));
        }

        private void ExecuteShowSectionCommand(object sender, ExecutedRoutedEventArgs e)
        {
            // The cast assumes this handler runs only for ShowSectionRoutedCommand instances; any
            // other command would throw InvalidCastException.
            ShowSectionRoutedCommand command = (ShowSectionRoutedCommand)e.Command;

            global::Recipes.MessageBus.Instance.Publish(new NavigationViewMessage(command.Section, null, false, false));
        }

        private void CanExecutePrintCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            // WPF queries this to enable or disable the print command and its Ctrl+P gesture.
            e.CanExecute = NavigationView.CanPrint;
        }

        private void ExecutePrintCommand(object sender, ExecutedRoutedEventArgs e)
        {
            NavigationView.Print();
        }

        #endregion

        #region Navigation Methods

        /// <summary>
        /// Opens the requested settings page as a modal window owned by this one. It handles
        /// messages from SyncNow and ShowSyncSettings as well as other publishers.
        /// </summary>
        private void EditSettings(SettingsPageMessage args)
        {
            Window dialog = new SettingsWindow { Owner = this, Page = args.SettingsPage };

            dialog.ShowDialog();
        }

        #endregion

        #region Status Methods

        private void Licensed(StatusLicensedMessage args)
        {
            CheckStatus(true);
        }

        private void Unlicensed(StatusUnlicensedMessage args)
        {
            CheckStatus(false);
        }

        public void CheckStatus(bool isLicensed)
        {
            // The same menu item deactivates when licensed and offers the full version otherwise.
            // Its click handler, Activate, branches on the same licence state.
            ActivateMenuItem.Header = isLicensed ? Strings.DeactivateMenuItemText : Strings.UnlockFullVersion;
        }

        #endregion

        /// <summary>
        /// Command-line files are always imported in Paprika format. The path is cleared afterwards
        /// so the import is not repeated.
        /// </summary>
        private void ImportCommandLineFilePath()
        {
            Import(commandLineFilePath, Recipe.Format.Paprika);

            commandLineFilePath = null;
        }
    }
}
