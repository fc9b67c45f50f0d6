using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace Recipes
{
    public class CommandLine
    {
        // Command-line argument names
        private static string DataDirArgName = "--data-dir";
        private static string awnHost = "--server";
        private static string awnHostArgName = "--server-host";
        private static string awnPortArgName = "--server-port";
        private static string _WebDevToolsPortArgName = "--devtools-port";
        private const string PerfLogArgName = "--perf-log";
        private const string LogLevelArgName = "--log-level";
        private const string ThemeArgName = "--theme";
        private const string CultureArgName = "--culture";
        private const string ScanPhotoArgName = "--scan-photo";
        private const string ScanFixtureArgName = "--scan-fixture";
        private const string SharingFixtureArgName = "--sharing-fixture";
        private const string UpdatesFixtureArgName = "--updates-fixture";
        private const string PageFixturesArgName = "--page-fixtures";
        private const string WelcomeFlowArgName = "--welcome-flow";
        private const string SuggestDelayArgName = "--suggest-delay";
        private const string ScanDelayArgName = "--scan-delay";
        private const string DevicePlanArgName = "--device-plan";

        /// <summary>
        /// DevTools remote debugging port.
        /// </summary>
        internal static int DevToolsPort { get; private set; }

        /// <summary>
        /// Performance log file path.
        /// </summary>
        internal static string DataDirectory { get; set; }

        /// <summary>
        /// UI theme override (lower case); null when not given.
        /// Not persisted.
        /// </summary>
        internal static string Theme { get; private set; }

        [STAThread]
        public static void Main(string[] args)
        {
            // Resolve the performance log file so startup is already logged into it.
            args = ParseArgs(args, true);
            // The profiler starts before the single-instance check so the whole launch is logged;
            // DataDirectory here holds the --perf-log path, or null.
            Profiler.Start(DataDirectory, Environment.CurrentManagedThreadId, -1d);
            Profiler.AddSink(PerfEventSource.Instance);
            Profiler.Mark(ResourceStrings.Lookup(66266), null);

            // The single-instance guard takes true only when no custom data root was given.
            SingleInstanceGuard guard = new SingleInstanceGuard(AppPaths.CustomDataRoot == null);

            // args is already stripped of options, so only paths are passed on.
            try { guard.Launch(args); }
            catch (LaunchException)
            {
                // A failed launch is reported in a dialog; nothing else is done.
                MessageBox.Show(Strings.ChooseFolderText + ResourceStrings.Lookup(66273) + Strings.ChooseColorText, Strings.TermsText, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Entfernt Commandzeilenargumente, die von der Anwendung nicht als Pfad zu einer Datei, einem Ordner oder einem Volume,
        /// sondern als Konfigurationsbefehl erkannt wurden, aus der Argumentliste und konfiguriert die Anwendung entsprechend.
        /// </summary>
        internal static string[] ParseArgs(IEnumerable<string> args, bool extractAndApply = false)
        {
            // Null yields an empty array, so callers can always read Length.
            if (args == null) return new string[0];

            string[] items = args.ToArray();
            List<string> result = new List<string>();
            string secAwn = null, secAwnHost = null;
            int secAwnPort = 0;

            for (int n = 0; n < items.Length; n++)
            {
                string s = items[n];

                // Each branch calls TryArgument, which may advance n past a separate value; the
                // value is then never added to the result. An option given last with no value
                // still matches with a null value.
                if (TryArgument(items, ref n, DataDirArgName, out var dataDir))
                { if (extractAndApply && dataDir != null) AppPaths.CustomDataRoot = dataDir; }
                else if (TryArgument(items, ref n, awnHost, out var host))
                    secAwn = host ?? secAwn;
                else if (TryArgument(items, ref n, awnHostArgName, out var host2))
                    secAwnHost = host2 ?? secAwnHost;
                else if (TryArgument(items, ref n, awnPortArgName, out var port))
                { if (int.TryParse(port, out var portNr)) secAwnPort = portNr; }
                else if (TryArgument(items, ref n, _WebDevToolsPortArgName, out var devToolsPort))
                { if (extractAndApply && int.TryParse(devToolsPort, out var devToolsPortNr)) DevToolsPort = devToolsPortNr; }
                else if (TryArgument(items, ref n, PerfLogArgName, out var perfLog))
                {
                    if (extractAndApply && !string.IsNullOrWhiteSpace(perfLog))
                        DataDirectory = Path.GetFullPath(perfLog);
                }
                else if (TryArgument(items, ref n, LogLevelArgName, out var logLevel))
                {
                    // Log threshold override: applies to this run only (not persisted, like --devtools-port).
                    if (extractAndApply && TraceLog.TryParseLevel(logLevel, out var level))
                        TraceLog.MinimumLevel = level;
                }
                else if (TryArgument(items, ref n, ThemeArgName, out var theme))
                {
                    // UI theme override: applies to this run only.
                    if (extractAndApply && theme != null)
                        Theme = theme.ToLowerInvariant();
                }
                else if (TryArgument(items, ref n, CultureArgName, out var culture))
                {
                    // UI culture for this run (e.g. --culture en-US, --culture de-DE): not persisted, like --log-level.
                    if (extractAndApply && !string.IsNullOrWhiteSpace(culture))
                        ApplyCulture(culture);
                }
                else if (!TryArgument(items, ref n, ScanPhotoArgName, out _)
                      && !TryArgument(items, ref n, ScanFixtureArgName, out _)
                      && !TryArgument(items, ref n, SharingFixtureArgName, out _)
                      && !TryArgument(items, ref n, UpdatesFixtureArgName, out _)
                      && !TryArgument(items, ref n, PageFixturesArgName, out _)
                      && !TryArgument(items, ref n, WelcomeFlowArgName, out _)
                      && !TryArgument(items, ref n, SuggestDelayArgName, out _)
                      && !TryArgument(items, ref n, ScanDelayArgName, out _)
                      && !TryArgument(items, ref n, DevicePlanArgName, out _))
                    result.Add(s);
            }

            // Server settings apply only when --server was given; host and port alone do nothing.
            if (extractAndApply && secAwn != null)
                ApplyWebArgs(host: secAwnHost, port: secAwnPort, path: secAwn);

            return result.ToArray();
        }

        /// <summary>
        /// Extracts an option value from the arguments: <c>--option=value</c> or <c>--option value</c>.
        /// <paramref name="index"/> advances over a separate value if consumed.
        /// </summary>
        private static bool TryArgument(string[] args, ref int index, string option, out string value)
        {
            string a = args[index];

            value = null;

            // Matching ignores case. With "--server-host=x", the check for "--server" fails
            // because '=' must follow it directly, so the prefix options do not collide.
            if (a.StartsWith(option + '=', StringComparison.OrdinalIgnoreCase))
            {
                // Example: option "--theme", argument "--theme=Dark": the value starts at index 8,
                // giving "Dark".
                value = a[(option.Length + 1)..];
                return true;
            }

            if (a.Equals(option, StringComparison.OrdinalIgnoreCase))
            {
                // The next item is consumed even when it looks like another option: "--theme
                // --culture" takes "--culture" as the theme.
                if (index + 1 < args.Length) { index++; value = args[index]; }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Applies the <see cref="awnHost"/>/<see cref="awnHostArgName"/>/<see cref="awnPortArgName"/> options
        /// to the server endpoint.
        /// </summary>
        private static void ApplyWebArgs(string host, int port, string path)
        {
            // An unparsable --server value leaves the default endpoint unchanged.
            if (KindParser.TryParseKind(path, out var hc))
                ServerEndpoint.Default = new ServerEndpoint(hc, host, port);
        }

        /// <summary>
        /// Applies the <see cref="CultureArgName"/> option: sets the UI culture for this run
        /// (resource resolution and formatting), e.g. <c>--culture en-US</c>.
        /// </summary>
        private static void ApplyCulture(string culture)
        {
            CultureInfo info;

            // An unknown culture name is ignored and keeps the system culture.
            try { info = CultureInfo.GetCultureInfo(culture); }
            catch (CultureNotFoundException) { return; }

            // Affects the threads created/marshalled afterwards (the WPF dispatcher inherits the
            // default); the current thread gets the values directly.
            CultureInfo.DefaultThreadCurrentCulture = info;
            CultureInfo.DefaultThreadCurrentUICulture = info;
            CultureInfo.CurrentCulture = info;
            CultureInfo.CurrentUICulture = info;

            // WPF elements take their formatting language from this property, not from
            // CurrentCulture. OverrideMetadata throws if called twice for the same type, so this
            // must run only once per process.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(info.IetfLanguageTag)));
        }
    }
}
