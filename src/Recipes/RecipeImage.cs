using Newtonsoft.Json;

namespace Recipes;

/// <summary>
/// Found image on a page
/// </summary>
public class RecipeImage
{
	/// <summary>
	/// URL of the image relative to the current page.
	/// </summary>
	[JsonProperty( "url" )]
	public string Url { get; set; }

	/// <summary>
	/// Width of the image in pixels
	/// </summary>
	[JsonProperty( "width" )]
	public int Width { get; set; }

	/// <summary>
	/// Height of the image in pixels
	/// </summary>
	[JsonProperty( "height" )]
	public int Height { get; set; }

	/// <summary>
	/// Primary sort key for BestImageUrl. A higher score always beats a larger area.
	/// </summary>
	[JsonProperty( "score" )]
	public int Score { get; set; }

	/// <summary>
	/// Scraped as-is; not used by the image-selection logic here.
	/// </summary>
	[JsonProperty( "source" )]
	public string Source { get; set; }
}
