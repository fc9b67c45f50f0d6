/*
 * Holds the shared static state: the manifest format number, a lazily parsed built-in manifest
 * read from a resource with isFromCache false, and one lazily created HttpClient. That client
 * decompresses gzip and deflate responses and times out after 30 seconds.
 */
using System.Net.Http.Headers;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Recipes;

internal partial class ReleaseManifest
{
    public const int FormatVersion = 1;

    private static readonly Lazy<ReleaseManifest> _BuiltInValue =
        new(() => ReleaseManifest.Parse(
            AppPaths.ReadResourceText(ResourceStrings.Lookup(53448)),
            false)!);

    private static readonly Lazy<HttpClient> _ReusedHttpClient =
        new(() => new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression =
                DecompressionMethods.GZip | DecompressionMethods.Deflate
        })
        {
            Timeout = TimeSpan.FromSeconds(30)
        });
}
