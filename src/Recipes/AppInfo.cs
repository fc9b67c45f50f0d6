namespace Recipes;

using System;

/// <summary>
/// Provides a means of accessing information about the currently-executing assembly.
/// </summary>
internal class AppInfo
{
    #region Private/Internal Methods

    public static bool Enabled = true;

    /// <summary>
    /// Retrieves the assembly's version.
    /// </summary>
    public static string GetAppVersion()
    {
        return System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(3);
    }

    public static string GetOsVersion()
    {
        return Environment.OSVersion.ToString();
    }

    public static string GetSystemInfo()
    {
        var versionString = GetAppVersion();
        var osString = GetOsVersion();
        // The app version, then the OS string, each wrapped by localized text pieces.
        return $"{ResourceStrings.Lookup(64052)}{versionString}{ResourceStrings.Lookup(64199)}{osString}{ResourceStrings.Lookup(64194)}";
    }
    #endregion Private/Internal Methods
}
