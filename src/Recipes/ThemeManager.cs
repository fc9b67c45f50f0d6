/*
 * Holds the active theme and applies it to the Telerik Windows11 palette and to WebView2 content.
 * ThemeSetting resolves the wanted theme, checking the command-line value first and the stored
 * setting second. ApplyTheme records the theme in CurrentTheme, loads the matching palette preset
 * and pushes the matching color scheme to the web views. Both switches map Pdf to light, Markdown
 * to dark and everything else to the system or automatic choice, so the two must stay in step.
 */
using Microsoft.Web.WebView2.Core;
using Telerik.Windows.Controls;

namespace Recipes
{
    /// <summary>
    /// TelerikのUIのテーマを司る
    /// </summary>
    public static class ThemeManager
    {
        public static ExportFormat CurrentTheme { get; private set; }
        /// <summary>
        /// 環境設定からテーマを変更した時の、PaprikaMailのテーマ
        /// </summary>
        public static ExportFormat ThemeSetting
        {
            get
            {
                // A command-line theme matching one of three lookup strings wins. Any other value
                // falls through to the stored setting.
                string theme = CommandLine.Theme;
                if (theme == ResourceStrings.Lookup(118757))
                    return ExportFormat.Pdf;
                if (theme == ResourceStrings.Lookup(118695))
                    return ExportFormat.Markdown;
                if (theme == ResourceStrings.Lookup(118688))
                    return ExportFormat.Text;
                return AccountTitles.ParseAccountKind(AppSettings2.Theme2);
            }
        }

        public static CoreWebView2PreferredColorScheme PreferredColorScheme
        {
            get
            {
                switch (CurrentTheme)
                {
                    case ExportFormat.Pdf:
                        return CoreWebView2PreferredColorScheme.Light;
                    case ExportFormat.Markdown:
                        return CoreWebView2PreferredColorScheme.Dark;
                    default:
                        return CoreWebView2PreferredColorScheme.Auto;
                }
            }
        }

        public static void ApplyTheme(ExportFormat theme)
        {
            // CurrentTheme is set before the palette load, so PreferredColorScheme reflects the
            // new theme even if loading fails.
            CurrentTheme = theme;
            try
            {
                // Only a type initialization failure is logged and skipped. Other exceptions
                // propagate, and the web view step is not reached.
                Windows11Palette.LoadPreset(ToColorVariation(theme));
            }
            catch (System.TypeInitializationException ex)
            {
                TraceLog.LogError(ResourceStrings.Lookup(118363), ex);
            }
            WebViewHelper.ApplyPreferredColorScheme(PreferredColorScheme);
        }

        static Windows11Palette.ColorVariation ToColorVariation(ExportFormat theme)
        {
            switch (theme)
            {
                case ExportFormat.Pdf:
                    return Windows11Palette.ColorVariation.Light;
                case ExportFormat.Markdown:
                    return Windows11Palette.ColorVariation.Dark;
                default:
                    return Windows11Palette.ColorVariation.System;
            }
        }
    }
}
