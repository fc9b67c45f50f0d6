using System.Collections.Generic;

namespace Recipes;

/// <summary>
/// Submits the sync email address together with installation details.
/// </summary>
internal class SyncEmailJob
{
    /// <summary>
    /// Logging entry point; its body is empty, so calls to it have no effect.
    /// </summary>
    public static void LogMessage(string message, IDictionary<string, string> properties = null)
    {
    }

    /// <summary>
    /// Sends the sync email request; skipped when a custom data root is in use. Failures are logged.
    /// </summary>
    public static async void SyncEmailAsync(bool forceSync)
    {
        if (AppPaths.HasCustomDataRoot)
        {
            return;
        }
        try
        {
            string instanceId = SystemHelper.GetOrCreateInstanceId();
            string platform = ResourceStrings.Lookup(55675);
            string osVersion = AppInfo.GetOsVersion();
            string appVersion = AppInfo.GetAppVersion();
            string syncEmail = SessionState.AppSettings.SyncEmail;
            // Active mode means any subscription mode other than the default value.
            bool isActiveMode = SubscriptionManager.Instance.CurrentMode != default;
            await ApiClient.Instance.SearchItems(instanceId, platform, osVersion, appVersion, syncEmail, isActiveMode, forceSync);
        }
        catch (System.Exception ex)
        {
            TraceLog.LogError(ResourceStrings.Lookup(55572), ex);
        }
    }
}
