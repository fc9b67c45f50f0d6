/*
 * Finds, downloads and reads release manifests. LoadNewer parses the manifest cached in a state
 * directory and returns it only when its version is strictly newer than the fallback; any read or
 * parse failure falls back instead. RefreshInBackground starts DownloadAsync on the thread pool.
 * DownloadAsync sends a GET that carries the stored ETag when a cached copy exists, writes the new
 * body through a temporary file and then records or clears the ETag. ResolveAsync reads page data
 * through a caller-supplied reader and can switch from a cached manifest to the fallback when the
 * cached one gives no page or a page with errors.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Recipes;

internal partial class ReleaseManifest
{
    public static ReleaseManifest BuiltIn
    {
        get => _BuiltInValue.Value;
    }

    /// <summary>
    /// Rereads and parses the cache file on every access; nothing is memoised here.
    /// </summary>
    public static ReleaseManifest Active
        => LoadNewer(BuiltIn, AppPaths.StateDirectory);

    internal static ReleaseManifest LoadNewer(ReleaseManifest fallback, string directory)
    {
        ReleaseManifest? disk = null;

        try
        {
            var path = CacheFilePath(directory);
            if (File.Exists(path))
            {
                // A missing header or a mismatched header makes Parse return null, so the fallback
                // is used below.
                disk = Parse(File.ReadAllText(path, Encoding.UTF8), true);
            }
        }
        catch (Exception ex)
        {
            TraceLog.LogError(ResourceStrings.Lookup(53317), ex);
        }

        if (disk is null)
        {
            return fallback;
        }

        if (fallback is null && disk is not null)
        {
            return disk;
        }

        // Ties go to the fallback. For example, with the same Id, cached revision 2 beats built-in
        // revision 1, but equal revisions keep the built-in manifest.
        return disk!.Version > fallback!.Version ? disk : fallback;
    }

    internal static string CacheFilePath(string currentPath)
    {
        var directory = currentPath;
        // FormatVersion is part of the file name, so a file written under another FormatVersion
        // value is never read.
        return Path.Combine(directory, $"{ResourceStrings.Lookup(53256)}{FormatVersion}{ResourceStrings.Lookup(53310)}");
    }

    internal static string ETagFilePath(string currentPath)
    {
        var directory = currentPath;
        return Path.Combine(directory, $"{ResourceStrings.Lookup(58371)}{FormatVersion}{ResourceStrings.Lookup(58424)}");
    }

    public static void RefreshInBackground()
    {
        // No background refresh happens when a custom data root is configured.
        if (AppPaths.HasCustomDataRoot)
        {
            return;
        }

        // The URL and the directory are captured on the calling thread, before the background task
        // starts.
        var url = $"{ServerEndpoint.Default.ConnectionString}{ResourceStrings.Lookup(58417)}{FormatVersion}{ResourceStrings.Lookup(58598)}";
        var cacheDirectory = AppPaths.StateDirectory;

        // The task is discarded, so the catch below is the only place its failures surface.
        _ = Task.Run(async () =>
        {
            try
            {
                await DownloadAsync(
                    url,
                    cacheDirectory,
                    _ReusedHttpClient.Value);
            }
            catch (Exception ex)
            {
                TraceLog.LogError(ResourceStrings.Lookup(53480), ex);
            }
        });
    }

    internal enum FetchResult
    {
        NotModified = 0,
        Updated = 1,
        Failed = 2,
    }

    /// <summary>
    /// Downloads the release manifest from <paramref name="url"/> and caches it in <paramref name="cacheDirectory"/>.
    /// </summary>
    internal static async Task<FetchResult> DownloadAsync(string url, string cacheDirectory, HttpClient client)
    {
        var path = CacheFilePath(cacheDirectory);
        var etagPath = ETagFilePath(cacheDirectory);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);

        // The validator is sent only when both files exist, so a missing cache file forces a full
        // download even if an ETag is stored.
        if (File.Exists(path) && File.Exists(etagPath))
        {
            request.Headers.TryAddWithoutValidation(ResourceStrings.Lookup(61265), File.ReadAllText(etagPath));
        }

        using var response = await client.SendAsync(request);
        // A 304 leaves the cache file and the ETag file untouched.
        if (response.StatusCode == HttpStatusCode.NotModified)
        {
            return FetchResult.NotModified;
        }

        byte[]? bytes = null;
        ReleaseManifest? manifest = null;
        // Any status other than 200 leaves manifest null. A 200 body that is not valid UTF-8, or
        // that has a bad header, also leaves it null.
        if (response.StatusCode == HttpStatusCode.OK)
        {
            bytes = await response.Content.ReadAsByteArrayAsync();
            manifest = ReleaseManifest.Parse(ReleaseManifestUTF8String(bytes), true);
        }

        if (manifest is null)
        {
            TraceLog.LogError($"{ResourceStrings.Lookup(61204)}{url}{ResourceStrings.Lookup(61113)}{(int)response.StatusCode}{ResourceStrings.Lookup(60145)}");
            return FetchResult.Failed;
        }

        Directory.CreateDirectory(cacheDirectory);
        // The cache path is replaced only after the whole body has been written to the temporary
        // file, and any existing file is overwritten.
        var tempPath = path + ResourceStrings.Lookup(59471);
        File.WriteAllBytes(tempPath, bytes!);
        File.Move(tempPath, path, true);

        // The ETag is stored in its header form, so it can be sent back unchanged on the next
        // request.
        var etag = response.Headers.ETag?.ToString();

        if (etag != null)
        {
            File.WriteAllText(etagPath, etag);
        }
        else if (File.Exists(etagPath))
        {
            // A stale ETag is removed so that it is never paired with a body it did not come from.
            File.Delete(etagPath);
        }

        TraceLog.LogInfo($"{ResourceStrings.Lookup(59492)}{manifest.Version}{ResourceStrings.Lookup(59414)}{url}{ResourceStrings.Lookup(58743)}");
        return FetchResult.Updated;
    }

    private static string? ReleaseManifestUTF8String(byte[] data)
    {
        try
        {
            // With throwOnInvalidBytes set, malformed bytes raise a DecoderFallbackException,
            // which is an ArgumentException. This method then returns null, and Parse turns that
            // into a null manifest.
            var encoding = new UTF8Encoding(false, true);
            return encoding.GetString(data);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Active rereads the disk, so each call can pick up a manifest written by a background
    /// refresh.
    /// </summary>
    public static Task<(string? text, PageData? page)> ResolveNewestAsync(Func<string, Task<string?>> reader) =>
        ResolveAsync(reader, Active, BuiltIn);

    internal static async Task<(string? text, PageData? page)> ResolveAsync(
        Func<string, Task<string?>> reader,
        ReleaseManifest? preferred,
        ReleaseManifest fallback)
    {
        if (preferred is null)
        {
            throw new InvalidOperationException(ResourceStrings.Lookup(53435));
        }

        // A preferred manifest that did not come from the cache, or a missing fallback, means
        // there is nothing to compare, so only one read happens.
        if (!preferred.IsFromCache || fallback is null)
        {
            return await ReadSourceAsync(preferred, reader);
        }

        var result = await ReadSourceAsync(preferred, reader);
        // The page is null when the reader returned nothing or the JSON failed to parse.
        if (result.page is null)
        {
            TraceLog.LogError($"{ResourceStrings.Lookup(60979)}{preferred.Version}{ResourceStrings.Lookup(60966)}{fallback.Version}{ResourceStrings.Lookup(61180)}");
            return await ReadSourceAsync(fallback, reader);
        }

        if (result.page.Errors == null || result.page.Errors.Count == 0)
        {
            return result;
        }

        // The fallback is used only if its page exists and has no errors. Otherwise the preferred
        // result is kept, errors and all.
        var alternate = await ReadSourceAsync(fallback, reader);
        if (alternate.page is not null && (alternate.page.Errors == null || alternate.page.Errors.Count == 0))
        {
            TraceLog.LogError($"{ResourceStrings.Lookup(60979)}{preferred.Version}{ResourceStrings.Lookup(60026)}{fallback.Version}{ResourceStrings.Lookup(59760)}");
            return alternate;
        }

        return result;
    }

    private static async Task<(string? text, PageData? page)>
        ReadSourceAsync(ReleaseManifest manifest, Func<string, Task<string?>> reader)
    {
        // Source holds the complete manifest text, so the reader receives that text with a
        // looked-up suffix appended.
        var text = await reader(manifest.Source + ResourceStrings.Lookup(58857));
        if (string.IsNullOrEmpty(text))
        {
            return (null, null);
        }

        try
        {
            return (text, PageData.FromJson(text));
        }
        catch (Exception ex)
        {
            TraceLog.LogError($"{ResourceStrings.Lookup(58757)}{manifest.Version}{ResourceStrings.Lookup(58808)}", ex);
            // The raw text is still returned when parsing fails; only the page is null.
            return (text, null);
        }
    }

    public static string? ParseJsonString(string? text)
    {
        // Returns the value only when the root is a JSON string. For example, a quoted abc gives
        // abc, while 42, an object, malformed JSON, an empty input or the looked-up sentinel text
        // all give null.
        if (string.IsNullOrEmpty(text) || text == ResourceStrings.Lookup(58524))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.ValueKind == JsonValueKind.String
                    ? document.RootElement.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
