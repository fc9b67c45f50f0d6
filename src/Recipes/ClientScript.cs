/*
 * Connects a WebView2 page to the host in both directions. The page side is ScriptSource: it sends
 * each call on its objects, and its wheel, scroll, key and content-height events, as an object
 * with a method name and an argument array. ParseMessage turns each posted JSON string back into a
 * ScriptMessage, whose getters read the positional arguments leniently. WebResourceServer hooks
 * request interception on the CoreWebView2 as soon as it is constructed. It answers each request
 * with the HTML last passed to ShowHtml, a file from a mapped folder, or a 404.
 */
using System.Windows;
using System.Windows.Controls;

namespace Recipes
{
    /// <summary>
    /// Script injected into the page. It exposes window.Paprika and window.paprika and
    /// posts their calls, together with wheel, scroll, key and height events, to the host
    /// through window.chrome.webview.
    /// </summary>
    public static class ClientScript
    {
        /// <summary>
        /// Holds one parsed page message; Args is a cloned JsonElement, so it stays usable after
        /// ParseMessage disposes the JsonDocument it was read from.
        /// </summary>
        public sealed class ScriptMessage
        {
            public ScriptMessage(string method, System.Text.Json.JsonElement args)
            {
                Method = method;
                Args = args;
            }

            public string Method { get; }

            public System.Text.Json.JsonElement Args { get; }

            /// <summary>
            /// Anything other than a JSON array counts as zero arguments, including the default
            /// Undefined element left when the message had no args property, so the getters below
            /// return their fallbacks for such messages.
            /// </summary>
            public int ArgCount
            {
                get
                {
                    return Args.ValueKind != System.Text.Json.JsonValueKind.Array ? 0 : Args.GetArrayLength();
                }
            }

            /// <summary>
            /// Returns null for an index past the end; a JSON string yields its unescaped text and
            /// any other kind yields its text form, so the number 3 comes back as "3".
            /// </summary>
            public string GetString(int index)
            {
                if (index >= ArgCount)
                    return null;

                System.Text.Json.JsonElement element = Args[index];
                return element.ValueKind == System.Text.Json.JsonValueKind.String ? element.GetString() : element.ToString();
            }

            /// <summary>
            /// Returns 0 past the end or when the text does not parse; non-number values are parsed
            /// with the invariant culture, so a string "2.5" gives 2.5 whatever the user's locale.
            /// </summary>
            public double GetNumber(int index)
            {
                if (index >= ArgCount)
                    return 0;

                System.Text.Json.JsonElement element = Args[index];
                if (element.ValueKind == System.Text.Json.JsonValueKind.Number)
                    return element.GetDouble();

                // Numbers may also arrive as text.
                return double.TryParse(element.ToString(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : 0;
            }

            /// <summary>
            /// The cast truncates toward zero rather than rounding, so 2.9 gives 2 and -2.9 gives
            /// -2.
            /// </summary>
            public int GetInt(int index)
            {
                return (int)GetNumber(index);
            }
        }

        /// <summary>
        /// Positions are converted at the boundary: the host sends and receives device pixels,
        /// while the page scrolls in CSS pixels. wantedScroll keeps a host-requested position until
        /// the page reaches it, and a resize re-applies it; scroll events that stop at the bottom
        /// limit short of it are not reported. At devicePixelRatio 1.5, paprikaScrollTo(900) aims
        /// for 600. If the page can only reach 400, that event is dropped; a later resize scrolls
        /// to 600, which clears wantedScroll and reports 900.
        /// </summary>
        public const string ScriptSource = @"
(function () {
    function send(method, args) {
        if (window.chrome && window.chrome.webview)
            window.chrome.webview.postMessage({ method: method, args: Array.prototype.slice.call(args) });
    }
    window.Paprika = {
        changeSelectedIngredients: function () { send('changeSelectedIngredients', arguments); },
        changeSelectedDirection: function () { send('changeSelectedDirection', arguments); },
        timerClicked: function () { send('timerClicked', arguments); },
        imageClicked: function () { send('imageClicked', arguments); }
    };
    window.paprika = {
        renderComplete: function () { send('renderComplete', arguments); }
    };
    document.addEventListener('wheel', function (e) { send('wheel', [e.deltaY, e.deltaMode]); }, { passive: true });
    var wantedScroll = null;
    window.paprikaScrollTo = function (y) {
        y = y / window.devicePixelRatio;
        wantedScroll = Math.round(y);
        window.scrollTo(0, y);
    };
    window.addEventListener('resize', function () {
        if (wantedScroll !== null && Math.round(window.scrollY) !== wantedScroll)
            window.scrollTo(0, wantedScroll);
    });
    window.addEventListener('scroll', function () {
        var y = Math.round(window.scrollY);
        if (wantedScroll !== null) {
            var max = Math.round(document.documentElement.scrollHeight - window.innerHeight);
            if (y === wantedScroll)
                wantedScroll = null;
            else if (y === max)
                return; // Clamped by a viewport the host is still changing; see resize.
        }
        send('scrolled', [window.scrollY * window.devicePixelRatio]);
    }, { passive: true });
    document.addEventListener('keydown', function (e) {
        var t = e.target;
        if (t && (t.tagName === 'INPUT' || t.tagName === 'TEXTAREA' || t.isContentEditable))
            return;
        if (['ArrowUp', 'ArrowDown', 'PageUp', 'PageDown', 'Home', 'End'].indexOf(e.key) >= 0) {
            send('scrollKey', [e.key]);
            e.preventDefault();
        }
    });
    function observeHeight() {
        // This script runs at document creation, before there is a document element to
        // observe, so the observer is attached once the DOM exists.
        if (!window.ResizeObserver || !document.documentElement)
            return;
        var reported = -1;
        new ResizeObserver(function () {
            var height = document.documentElement.offsetHeight * window.devicePixelRatio;
            if (height !== reported) {
                reported = height;
                send('contentHeight', [height]);
            }
        }).observe(document.documentElement);
    }
    if (document.readyState === 'loading')
        document.addEventListener('DOMContentLoaded', observeHeight);
    else
        observeHeight();
})();";

        /// <summary>
        /// Parses a message posted from the page shim into its method and arguments.
        /// Returns null when the message is not a Paprika method call.
        /// </summary>
        public static ClientScript.ScriptMessage ParseMessage(string raw)
        {
            // A null string would make JsonDocument.Parse throw ArgumentNullException, which the
            // catch below does not handle, so null and empty input are rejected first.
            if (string.IsNullOrEmpty(raw))
                return null;

            try
            {
                using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(raw);
                System.Text.Json.JsonElement root = doc.RootElement;
                // Valid JSON that is not an object, or an object without the method property, is
                // ignored the same way as a parse failure.
                if (root.ValueKind != System.Text.Json.JsonValueKind.Object
                    || !root.TryGetProperty(ResourceStrings.Lookup(170459), out System.Text.Json.JsonElement methodElement))
                {
                    return null;
                }

                // The args property is optional; when it is absent argsElement stays default
                // (Undefined), which ArgCount reports as zero arguments.
                root.TryGetProperty(ResourceStrings.Lookup(170446), out System.Text.Json.JsonElement argsElement);
                // Clone detaches the arguments from doc, which the using declaration disposes when
                // this method returns.
                return new ClientScript.ScriptMessage(methodElement.GetString(), argsElement.Clone());
            }
            catch (System.Text.Json.JsonException)
            {
                // Malformed JSON yields null just like a message that is not a call, so callers
                // need only a null check.
                return null;
            }
        }
    }
    /// <summary>
    /// Serves files from the temporary folder on a virtual host, and generated page HTML,
    /// by answering the WebView2 WebResourceRequested event with the bytes.
    /// </summary>
    public sealed class WebResourceServer
    {
        public const string VirtualHostName = "recipe.paprika";

        private readonly Microsoft.Web.WebView2.Core.CoreWebView2 coreWebView;
        /// <summary>
        /// Maps a request host name, compared case-insensitively, to the local folder whose files
        /// it serves; the constructor registers one host for the temporary directory.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> hostFolders;
        /// <summary>
        /// Set together with pageHtml by ShowHtml and kept until the next call, so any later
        /// request for this same path receives the same HTML.
        /// </summary>
        private string pageUrl;
        private string pageHtml;
        /// <summary>
        /// Incremented on every ShowHtml call so each navigation uses a URL that differs from the
        /// previous one.
        /// </summary>
        private int pageCount;

        public WebResourceServer(Microsoft.Web.WebView2.Core.CoreWebView2 webView)
        {
            coreWebView = webView;
            hostFolders = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                [ResourceStrings.Lookup(170433)] = AppPaths.TempDirectory
            };
            // WebResourceRequested is raised only for requests that match a registered filter;
            // this one applies to every resource context.
            webView.AddWebResourceRequestedFilter(ResourceStrings.Lookup(170477), Microsoft.Web.WebView2.Core.CoreWebView2WebResourceContext.All);
            webView.WebResourceRequested += OnWebResourceRequested;
        }

        /// <summary>
        /// Navigates to the recipe HTML as if it were a served page, by stashing the HTML
        /// and navigating to a URL that the interception below answers with it. That gives
        /// it a real base address under the given folder, so relative links work, and a
        /// distinct URL each time so that re-navigating to the same recipe is not
        /// suppressed like a same-page reference. Returns the URL it navigated to.
        /// </summary>
        public string ShowHtml(string html, string baseFolder)
        {
            // The handler compares this value with each request's URL cut back to its path, so
            // only the path part of the navigated URL decides whether the stashed HTML is
            // returned.
            pageUrl = ResourceStrings.Lookup(170386) + baseFolder;
            pageHtml = html;
            // The pre-increment makes the first URL end in 1, the next in 2, and so on.
            string url = $"{pageUrl}{ResourceStrings.Lookup(170426)}{++pageCount}";
            coreWebView.Navigate(url);
            return url;
        }

        /// <summary>
        /// The deferral is taken first so WebView2 waits for e.Response across the await below.
        /// Complete sits in finally, so it runs on the early returns and after exceptions as well.
        /// </summary>
        private async void OnWebResourceRequested(object sender, Microsoft.Web.WebView2.Core.CoreWebView2WebResourceRequestedEventArgs e)
        {
            Microsoft.Web.WebView2.Core.CoreWebView2Deferral deferral = e.GetDeferral();
            try
            {
                System.Uri uri = new System.Uri(e.Request.Uri);
                // Drops query and fragment, so a page URL carrying the counter suffix can still
                // equal pageUrl.
                string absoluteUrl = uri.GetLeftPart(System.UriPartial.Path);
                // The stashed page is checked before any folder lookup, so it wins even when its
                // host also maps a folder; until ShowHtml has run this branch never matches.
                if (pageHtml != null && absoluteUrl == pageUrl)
                {
                    e.Response = CreateResponse(System.Text.Encoding.UTF8.GetBytes(pageHtml), ResourceStrings.Lookup(169747));
                    return;
                }

                // Hosts with no mapped folder get a 404 rather than a file lookup.
                if (!hostFolders.TryGetValue(uri.Host, out string folder))
                {
                    e.Response = CreateNotFound();
                    return;
                }

                // Decodes percent escapes and turns the URL path into a folder-relative path, so
                // /img/a%20b.jpg becomes img\a b.jpg on Windows.
                string relativePath = System.Uri.UnescapeDataString(uri.AbsolutePath)
                    .TrimStart('/')
                    .Replace('/', System.IO.Path.DirectorySeparatorChar);
                // Ending the base with exactly one separator keeps the prefix check below from
                // accepting a sibling folder whose name merely starts with the same text.
                string baseFull = System.IO.Path.GetFullPath(folder).TrimEnd(System.IO.Path.DirectorySeparatorChar)
                    + System.IO.Path.DirectorySeparatorChar;
                // GetFullPath resolves any .. segments left after decoding, so a path that climbs
                // out of the folder no longer starts with baseFull.
                string fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseFull, relativePath));

                // Confine requests to the mapped folder.
                if (!fullPath.StartsWith(baseFull, System.StringComparison.OrdinalIgnoreCase)
                    || !System.IO.File.Exists(fullPath))
                {
                    e.Response = CreateNotFound();
                    return;
                }

                using ProfileScope scope = Profiler.Begin2(ResourceStrings.Lookup(169779), fullPath);
                // The await returns control to WebView2 before e.Response is set, which is why the
                // deferral is needed.
                byte[] bytes = await System.IO.File.ReadAllBytesAsync(fullPath);
                e.Response = CreateResponse(bytes, ContentType(fullPath));
            }
            catch (System.Exception ex)
            {
                // Any failure, such as a malformed URI or an I/O error, is logged with the
                // requested URI and answered with a 404.
                TraceLog.LogError(ResourceStrings.Lookup(169765) + e.Request?.Uri, ex);
                e.Response = CreateNotFound();
            }
            finally
            {
                deferral.Complete();
            }
        }

        /// <summary>
        /// Builds a 200 response whose header text wraps the content type in fixed resource
        /// strings; the MemoryStream wraps the byte array without copying it.
        /// </summary>
        private Microsoft.Web.WebView2.Core.CoreWebView2WebResourceResponse CreateResponse(byte[] bytes, string contentType)
        {
            string headers = ResourceStrings.Lookup(170421) + contentType + ResourceStrings.Lookup(170404);
            return coreWebView.Environment.CreateWebResourceResponse(new System.IO.MemoryStream(bytes), 200, ResourceStrings.Lookup(170061), headers);
        }

        private Microsoft.Web.WebView2.Core.CoreWebView2WebResourceResponse CreateNotFound()
        {
            // A 404 with no content stream.
            return coreWebView.Environment.CreateWebResourceResponse(null, 404, ResourceStrings.Lookup(170056), "");
        }

        /// <summary>
        /// Compares the lower-cased extension against a fixed list and falls back to a default type
        /// for any extension not listed.
        /// </summary>
        private static string ContentType(string path)
        {
            string extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
            if (extension == ResourceStrings.Lookup(170110) || extension == ResourceStrings.Lookup(170013)) return ResourceStrings.Lookup(170040);
            if (extension == ResourceStrings.Lookup(170107)) return ResourceStrings.Lookup(170031);
            if (extension == ResourceStrings.Lookup(170100)) return ResourceStrings.Lookup(170021);
            if (extension == ResourceStrings.Lookup(170007)) return ResourceStrings.Lookup(170203);
            if (extension == ResourceStrings.Lookup(170097)) return ResourceStrings.Lookup(170190);
            if (extension == ResourceStrings.Lookup(170090)) return ResourceStrings.Lookup(170180);
            if (extension == ResourceStrings.Lookup(170087)) return ResourceStrings.Lookup(170230);
            if (extension == ResourceStrings.Lookup(170001)) return ResourceStrings.Lookup(170223);
            if (extension == ResourceStrings.Lookup(169989)) return ResourceStrings.Lookup(170213);
            if (extension == ResourceStrings.Lookup(170080)) return ResourceStrings.Lookup(170136);
            if (extension == ResourceStrings.Lookup(170044)) return ResourceStrings.Lookup(170112);
            if (extension == ResourceStrings.Lookup(169995)) return ResourceStrings.Lookup(170147);
            return ResourceStrings.Lookup(169800);
        }
    }
}
