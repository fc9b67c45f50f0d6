using Newtonsoft.Json;

namespace Recipes;

/// <summary>
/// Core reference data from a page scrape
/// </summary>
public class PageData
{
	/// <summary>
	/// List of potential recipes, likely discovered via Microdata, RDFa, JSON-LD, microformats entities
	/// Note: No particular order is guaranteed. Use <see cref="FirstRecipe" /> for what the service has determined to be the "best" recipe, if present.
	/// </summary>
	[JsonProperty( "recipes" )]
	public List<Recipe3> Recipes { get; set; } = [];

	/// <summary>
	/// Captions scraped from images
	/// </summary>
	[JsonProperty( "captions" )]
	public List<SearchHit> Captions { get; set; } = [];

	/// <summary>
	/// List of images scraped, typically the "good" ones are prioritized
	/// </summary>
	[JsonProperty( "images" )]
	public List<RecipeImage> Images { get; set; } = [];

	/// <summary>
	/// Unformatted HTML of the remainder of the page. Useful if a consumer wants to project their own recipe discovery.
	/// </summary>
	[JsonProperty( "pageText" )]
	public string PageText { get; set; }

	/// <summary>
	/// Semantic version of the extractor, for testing and analysis
	/// </summary>
	[JsonProperty( "extractorVersion" )]
	public string ExtractorVersion { get; set; }

	/// <summary>
	/// URL of the page actually visited. May be rewritten by a website for analytics. Prefer <see cref="CanonicalUrl" />, if provided.
	/// </summary>
	[JsonProperty( "pageURL" )]
	public string PageUrl { get; set; }

	/// <summary>
	/// Canonical URL of the page.
	/// Interpret this as the "true" id of the page. Typically a humane URL, but can help with providing URL redirect logic to avoid 404s
	/// due to eventually consistent website structural changes.
	/// </summary>
	[JsonProperty( "canonicalURL" )]
	public string CanonicalUrl { get; set; }

	/// <summary>
	/// Any potential errors encountered during scraping. Should be latent and ignored by consumers of this library
	/// unless you want more detailed logging.
	/// </summary>
	[JsonProperty( "errors" )]
	public List<SyncStatus> Errors { get; set; } = [];

	/// <summary>
	/// If scraping a Facebook Post, this is the specific post requested.
	/// </summary>
	[JsonProperty( "facebookPost" )]
	public FacebookPost FacebookPost { get; set; }

	/// <summary>
	/// Indicates the user is not logged in to Facebook.
	/// </summary>
	[JsonProperty( "facebookPageState" )]
	public string FacebookPageState { get; set; }
	/// <summary>
	/// True only for the two login-related states; any other value, including null, counts as not a
	/// Facebook page.
	/// </summary>
	[JsonIgnore]
	public bool IsFacebookPage => FacebookPageState == "loginRequired" || FacebookPageState == "redirectLogin";

	/// <summary>
	/// Parse <see cref="PageData" />
	/// </summary>
	public static PageData FromJson( string json )
	{
		if ( string.IsNullOrWhiteSpace( json ) )
			return null;

		return JsonConvert.DeserializeObject<PageData>( json );
	}

	/// <summary>
	/// The "best" representative <see cref="Recipe3" />, or <see langword="null" /> if not present.
	/// </summary>
	public Recipe3 FirstRecipe => Recipes?.FirstOrDefault( a => a.IsComplete );

	/// <summary>
	/// The "best" caption scraped, or <see langword="null" /> if not present.
	/// </summary>
	public SearchHit FirstCaption => Captions?.FirstOrDefault( a => a.Text.HasContent() );

	/// <summary>
	/// The "biggest" image scraped, or <see langword="null" /> if not present.
	/// </summary>
	public string BestImageUrl => Images?
		.Where( image => image.Url.HasContent() )
		.OrderByDescending( image => image.Score )
		.ThenByDescending( image => (long)image.Width * (long)image.Height )
		.FirstOrDefault()?
		.Url;

	/// <summary>
	/// Social-media URLs are tried signed out first; every other URL is tried signed in first. Both
	/// states are always returned.
	/// </summary>
	public IEnumerable<AuthState> GetSourceOrder( string sourceUrl )
	{
		if ( IsFacebookUrl( sourceUrl ) )
			return new[] { AuthState.SignedOut, AuthState.SignedIn };

		return new[] { AuthState.SignedIn, AuthState.SignedOut };
	}

	/// <summary>
	/// Matches the bare domain or any subdomain, so "m.facebook.com" matches but "notfacebook.com"
	/// does not. Returns false for empty, relative or unparseable input.
	/// </summary>
	public static bool IsFacebookUrl( string sourceUrl )
	{
		if ( !sourceUrl.HasContent() || !Uri.TryCreate( sourceUrl, UriKind.Absolute, out var uri ) )
			return false;

		var host = uri.Host?.ToLowerInvariant();
		if ( !host.HasContent() ) return false;
		if ( host.StartsWith( "www." ) )
			host = host.Substring( 4 );

		return new[] { "facebook.com", "instagram.com",
			"tiktok.com", "pinterest.com",
			"twitter.com", "x.com" }.Any( domain => host == domain || host.EndsWith( "." + domain ) );
	}

	/// <summary>
	/// Prefers the canonical URL, then the page URL, but only if it is absolute http(s) and on the
	/// same site as the given URL. If the given URL does not parse, either candidate is accepted.
	/// If nothing parses, the input is returned unchanged.
	/// </summary>
	public string SourceUrl( string sourceUrl )
	{
		Uri preferred;
		Uri.TryCreate(sourceUrl ?? "", UriKind.Absolute, out preferred);
		Uri best = null;
		foreach (var candidate in new[] { CanonicalUrl, PageUrl })
			if (candidate.HasContent() && Uri.TryCreate(candidate, UriKind.Absolute, out var uri)
				&& (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
				&& (preferred == null || GetSiteKey(uri) == GetSiteKey(preferred)))
			{
				best = uri;
				break;
			}

		// Whichever URL wins has its tracking parameters stripped before it is returned.
		var effective = best ?? preferred;
		return effective == null ? sourceUrl : StripTrackingParameters(effective);
	}

	internal static string GetSiteKey(Uri uri)
	{
		var host = uri.Host?.ToLowerInvariant();
		if (!host.HasContent()) return null;
		foreach (var prefix in new[] { "www.", "m.", "mobile.", "web.", "lite." })
			if (host.StartsWith(prefix)) host = host.Substring(prefix.Length);
		if (host == "youtu.be" || host == ResourceStrings.Lookup(11966)) return "youtube.com";
		if (host == "vm.tiktok.com") return "tiktok.com";
		if (host == "t.co") return "twitter.com";
		// Hosts starting with "vt." are short links, so they map to tiktok.com before the
		// two-label rule is applied.
		if (host.StartsWith("vt.")) return "tiktok.com";
		var labels = host.Split('.');
		return string.Join(".", labels.Skip(Math.Max(0, labels.Length - 2)));
	}

	static readonly HashSet<string> TrackingHosts = new(StringComparer.OrdinalIgnoreCase)
	{ "facebook.com", "instagram.com", "tiktok.com", "pinterest.com", "twitter.com", "x.com" };
	static readonly HashSet<string> TrackingParameters = new(StringComparer.OrdinalIgnoreCase)
	{ "t", "s", "t_o", "triedsw", "fbclid", "igshid",
		"trigger_version", "trigger_type", "trigger_payload",
		"is_from_webapp", "sender_device", "region", "share_id", "share_from", "enable_pc_redirect",
		"p", "platform", "app", "source", "tt_from", "language", "checksum", "no_redirect",
		"utm_source", "utm_medium", "utm_campaign", "utm_term", "utm_content" };

	internal static string StripTrackingParameters(Uri uri)
	{
		var query = uri.Query;
		// An empty query or a lone "?" needs no work, and the URL is returned as is.
		if (query.Length <= 1) return uri.AbsoluteUri;
		var host = GetSiteKey(uri) ?? "";
		// Empty segments from "&&" or a trailing "&" are dropped. Parameter names are unescaped
		// and lowercased before matching, so "UTM%5FSOURCE" is treated like "utm_source".
		var keep = query.Substring(1).Split('&').Where(a => a.Length > 0).Where(p =>
		{
			var name = Uri.UnescapeDataString(p.Split('=')[0]).ToLowerInvariant();
			if (name.StartsWith(ResourceStrings.Lookup(61522)) || name == ResourceStrings.Lookup(61512) || name == ResourceStrings.Lookup(3253)) return false;
			return !TrackingHosts.Contains(host) || !TrackingParameters.Contains(name);
		}).ToList();
		// When no parameters survive, the query is cleared so that no bare "?" remains.
		var b = new UriBuilder(uri) { Query = keep.Count > 0 ? string.Join("&", keep) : "" };
		// Port -1 stops UriBuilder from writing out a default port such as ":443".
		if (uri.IsDefaultPort) b.Port = -1;
		return b.Uri.AbsoluteUri;
	}
}

#region Facebook

/// <summary>
/// Post details returned when a single social-media post is scraped.
/// </summary>
public class FacebookPost
{
	[JsonProperty( "postId" )]
	public string PostId { get; set; }

	[JsonProperty( "author" )]
	public string Author { get; set; }

	[JsonProperty( "message" )]
	public string Message { get; set; }

	[JsonProperty( "authorComments" )]
	public List<string> AuthorComments { get; set; } = [];

	[JsonProperty( "source" )]
	public string Source { get; set; }
}

#endregion Facebook
