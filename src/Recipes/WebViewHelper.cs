/*
 * Manages one shared WebView2 browser environment and sets up the WebView2 controls the app hosts.
 * GetEnvironmentAsync creates the environment lazily, with browser arguments taken from settings
 * and the command line, and each setup path awaits it before configuring a control. Configured
 * webviews are tracked through weak references, so a later theme change can push the color scheme
 * to every live one and drop dead or failing entries. Helpers also run scripts with a timeout,
 * unwrap JSON string results and delete a second folder under the data directory.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Recipes;

public static class WebViewHelper
{
    /// <summary>
    /// Cached creation task shared by all callers, so while it has not failed only one environment
    /// is ever built.
    /// </summary>
    private static Task<CoreWebView2Environment> environmentTask;

    /// <summary>
    /// Weak references let webviews be collected once their controls go away; dead entries are
    /// pruned on register and on broadcast.
    /// </summary>
    private static readonly List<System.WeakReference<CoreWebView2>> webViews
        = new List<System.WeakReference<CoreWebView2>>();

    public static string UserDataFolder
        => Path.Combine(AppPaths.DataDirectory, ResourceStrings.Lookup(166215));

    private static string StaleDataFolder
        => Path.Combine(AppPaths.DataDirectory, ResourceStrings.Lookup(166265));

    /// <summary>
    /// Errors are logged, not thrown, so a locked folder never stops the caller.
    /// </summary>
    public static void DeleteStaleData()
    {
        try
        {
            string folder = StaleDataFolder;
            if (!Directory.Exists(folder))
                return;

            Directory.Delete(folder, true);
        }
        catch (System.Exception ex)
        {
            TraceLog.LogError(ResourceStrings.Lookup(166151), ex);
        }
    }

    public static string GetAvailableVersion()
    {
        return CoreWebView2Environment.GetAvailableBrowserVersionString();
    }

    public static Task<CoreWebView2Environment> GetEnvironmentAsync()
    {
        // A faulted or canceled task is replaced so the next call retries, while a running or
        // completed task is reused.
        if (environmentTask == null || environmentTask.IsFaulted || environmentTask.IsCanceled)
            environmentTask = CreateEnvironmentAsync();

        return environmentTask;
    }

    async private static Task<CoreWebView2Environment> CreateEnvironmentAsync()
    {
        Directory.CreateDirectory(UserDataFolder);

        var arguments = new List<string>();
        // With the GPU setting on and no port, the list stays empty and the join below yields an
        // empty argument string.
        if (!AppSettings2.BrowserGpuEnabled2)
            arguments.Add(ResourceStrings.Lookup(166274));

        // The port is appended only when positive; for example 9222 becomes the prefix followed by
        // "9222".
        if (CommandLine.DevToolsPort > 0)
            arguments.Add($"{ResourceStrings.Lookup(166324)}{CommandLine.DevToolsPort}");

        var options = new CoreWebView2EnvironmentOptions
        {
            AdditionalBrowserArguments = string.Join(ResourceStrings.Lookup(165981), arguments)
        };

        // The profiler scope spans the await, so the timing covers environment creation.
        using var scope = Profiler.Begin2(ResourceStrings.Lookup(165979), null);
        var environment = await CoreWebView2Environment.CreateAsync(null, UserDataFolder, options);

        return environment;
    }

    async public static Task<WebResourceServer> CreateBrowserAsync(WebView2 webView)
    {
        var environment = await GetEnvironmentAsync();
        var controllerOptions = environment.CreateCoreWebView2ControllerOptions();

        // Private mode is requested for this controller.
        controllerOptions.IsInPrivateModeEnabled = true;

        using (Profiler.Begin2(ResourceStrings.Lookup(165944), null))
            await webView.EnsureCoreWebView2Async(environment, controllerOptions);

        var coreWebView = webView.CoreWebView2;
        var settings = coreWebView.Settings;
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreDevToolsEnabled = false;
        settings.AreDefaultScriptDialogsEnabled = false;
        settings.AreHostObjectsAllowed = false;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.IsPinchZoomEnabled = false;
        settings.IsSwipeNavigationEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsWebMessageEnabled = true;

        // The script is registered to run on every new document, before that page's own scripts.
        await coreWebView.AddScriptToExecuteOnDocumentCreatedAsync(ResourceStrings.Lookup(166108));

        RegisterWebView(coreWebView);

        return new WebResourceServer(coreWebView);
    }

    /// <summary>
    /// Lighter setup than CreateBrowserAsync: default controller options and only three settings
    /// changed.
    /// </summary>
    async public static Task InitializeWebViewAsync(WebView2 webView)
    {
        var environment = await GetEnvironmentAsync();
        await webView.EnsureCoreWebView2Async(environment);

        var coreWebView = webView.CoreWebView2;
        var settings = coreWebView.Settings;
        settings.AreDevToolsEnabled = false;
        settings.AreHostObjectsAllowed = false;
        settings.IsStatusBarEnabled = false;

        RegisterWebView(coreWebView);
    }

    private static void RegisterWebView(CoreWebView2 webView)
    {
        // Pruning dead references before adding keeps the list from growing, and the new webview
        // gets the current scheme at once.
        webViews.RemoveAll(reference => !reference.TryGetTarget(out _));
        webViews.Add(new System.WeakReference<CoreWebView2>(webView));
        ApplyColorScheme(webView, ThemeManager.PreferredColorScheme);
    }

    public static void ApplyPreferredColorScheme(CoreWebView2PreferredColorScheme colorScheme)
    {
        // Iterates over a copy because the loop removes entries; a webview that throws when the
        // scheme is applied is dropped so it is not tried again.
        foreach (var reference in webViews.ToArray())
        {
            if (!reference.TryGetTarget(out var webView))
            {
                webViews.Remove(reference);
                continue;
            }

            try { ApplyColorScheme(webView, colorScheme); }
            catch (System.Exception) { webViews.Remove(reference); }
        }
    }

    private static void ApplyColorScheme(CoreWebView2 webView, CoreWebView2PreferredColorScheme colorScheme)
    {
        webView.Profile.PreferredColorScheme = colorScheme;

        // Any scheme other than Dark or Light leaves an empty value between the two fixed
        // fragments.
        string value = colorScheme == CoreWebView2PreferredColorScheme.Dark ? ResourceStrings.Lookup(166345)
                 : colorScheme == CoreWebView2PreferredColorScheme.Light ? ResourceStrings.Lookup(166362)
                 : "";
        string parametersJson = ResourceStrings.Lookup(166338) + value + ResourceStrings.Lookup(166284);
        // Not awaited; failures are logged inside SetEmulatedMediaAsync, so this method returns
        // without waiting for the call.
        SetEmulatedMediaAsync(webView, parametersJson);
    }

    async private static Task SetEmulatedMediaAsync(CoreWebView2 webView, string parametersJson)
    {
        try
        {
            await webView.CallDevToolsProtocolMethodAsync(ResourceStrings.Lookup(165917), parametersJson);
        }
        catch (System.Exception ex)
        {
            TraceLog.LogError(ResourceStrings.Lookup(168498), ex);
        }
    }

    /// <summary>
    /// Creates a hidden controller only to clear the profile's disk cache and all site data, then
    /// closes it in the finally block even if clearing throws.
    /// </summary>
    async public static Task CreateHostedControllerAsync(nint parentHandle)
    {
        var environment = await GetEnvironmentAsync();
        var controller = await environment.CreateCoreWebView2ControllerAsync(parentHandle);
        try
        {
            controller.IsVisible = false;
            await controller.CoreWebView2.Profile.ClearBrowsingDataAsync(
                CoreWebView2BrowsingDataKinds.DiskCache |
                CoreWebView2BrowsingDataKinds.AllSite);
        }
        finally
        {
            controller.Close();
        }
    }

    /// <summary>
    /// With a null timeout the script is simply awaited; on timeout a TimeoutException is thrown
    /// while the script task itself is left running, uncanceled.
    /// </summary>
    async public static Task<string> ExecuteScriptWithTimeoutAsync(this CoreWebView2 webView, string script, System.Nullable<System.TimeSpan> timeout = null)
    {
        var scriptTask = webView.ExecuteScriptAsync(script);

        if (timeout is System.TimeSpan limit)
        {
            var completed = await Task.WhenAny(scriptTask, Task.Delay(limit));
            if (completed != scriptTask)
                throw new System.TimeoutException($"{ResourceStrings.Lookup(165959)}{limit.TotalSeconds.ToString(ResourceStrings.Lookup(165993))}{ResourceStrings.Lookup(165991)}");
        }

        return await scriptTask;
    }

    public static string UnwrapJsonString(string json)
    {
        // Null, empty or one fixed input string gives null, as does a non-string root; for example
        // the JSON text "abc" in quotes returns abc, and invalid JSON makes Parse throw.
        if (string.IsNullOrEmpty(json) || json == ResourceStrings.Lookup(166281))
            return null;

        using var document = System.Text.Json.JsonDocument.Parse(json);
        var root = document.RootElement;

        return root.ValueKind == JsonValueKind.String ? root.GetString() : null;
    }

}
