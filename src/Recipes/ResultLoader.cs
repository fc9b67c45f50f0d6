/*
 * Keeps the current ImportSource2 in AppSettings2.CalendarFeed2 and updates it through
 * ApiClient.Instance, by fetching with the local time zone id, refreshing the session list, or
 * clearing it after logout.
 */
#nullable disable
using System;
using System.Threading.Tasks;

namespace Recipes
{
    public static class ResultLoader
    {
        public static ImportSource2 CurrentResult
        {
            get
            {
                return AppSettings2.CalendarFeed2;
            }
        }
        public static async Task<ImportSource2> LoadResultAsync()
        {
            // Runs the request through TaskExtensions.RunAsync and stores the result before
            // returning it.
            return AppSettings2.CalendarFeed2 = await TaskExtensions.RunAsync(() => ApiClient.Instance.GetSessionById(TimeZoneInfo.Local.Id));
        }
        public static async Task<bool> ResetAsync()
        {
            // The stored value is cleared only after Logout completes; if Logout throws, it is
            // kept.
            await ApiClient.Instance.Logout();
            AppSettings2.CalendarFeed2 = null;
            return true;
        }
        public async static Task<ImportSource2> RefreshAsync(bool force)
        {
            return AppSettings2.CalendarFeed2 = await ApiClient.Instance.ListSessions(null, force);
        }
        public async static Task<ImportSource2> GetResultAsync()
        {
            // Outside debug mode the stored value is returned without a server call.
            if (!SessionState.AppSettings.IsDebug)
            {
                return CurrentResult;
            }
            return AppSettings2.CalendarFeed2 = await ApiClient.Instance.ListSessions(TimeZoneInfo.Local.Id, null);
        }
    }
}
