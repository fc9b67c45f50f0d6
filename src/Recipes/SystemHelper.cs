/*
 * Opens files or URLs through the Windows shell, and reads or creates an identifier kept in the
 * registry. GetOrCreateInstanceId checks two registry locations. It writes a new GUID only when
 * both are empty, so later calls return the stored value.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace Recipes
{
    /// <summary>
    /// WPFの何かのUIのクリックした時の標準的なもので使う
    /// EXE起動みたいなこと
    /// シェル操作
    /// </summary>
    public class SystemHelper
    {
        /// <summary>
        /// 指定したファイル（通常はexe）を開く
        /// </summary>
        public static void OpenUrl(string target)
        {
            try
            {
                // UseShellExecute lets the shell choose the handler, so a document or URL opens in
                // its associated application. Failures are logged, not thrown.
                ProcessStartInfo psi = new ProcessStartInfo(target)
                {
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                TraceLog.LogError(ResourceStrings.Lookup(117539) + target + ResourceStrings.Lookup(117715) + ex.Message);
            }
        }

        public static string? ReadRegistryValue()
        {
            // Registry.GetValue gives null when the key is missing and the empty default when only
            // the value is missing. Both cases end up as null.
            string apiKey = (string)Registry.GetValue(ResourceStrings.Lookup(117752), ResourceStrings.Lookup(117639), "");
            if (!string.IsNullOrEmpty(apiKey))
                return apiKey;
            return null;
        }

        public static string GetOrCreateInstanceId()
        {
            string? already = ReadRegistryValue();
            if (already != null)
                return already;

            string deviceKeyPath = $@"{ResourceStrings.Lookup(117691)}";
            string deviceKey = (string)Registry.GetValue(deviceKeyPath, ResourceStrings.Lookup(117362), "");

            if (!string.IsNullOrEmpty(deviceKey))
                return deviceKey;

            string newApiKey = Guid.NewGuid().ToString();
            // SetValue creates the key if needed. The value is written to the second location,
            // which this method reads again on later calls.
            Registry.SetValue(deviceKeyPath, ResourceStrings.Lookup(117362), newApiKey);
            return newApiKey;
        }
    }
}
