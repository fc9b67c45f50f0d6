using Newtonsoft.Json;

namespace Recipes;

/// <summary>
/// Recipe durations kept as the scraped strings; no parsing or validation is done here.
/// </summary>
public class RecipeTimes
{
	/// <summary>
	/// Duration of prep
	/// </summary>
	[JsonProperty( "prepTime" )]
	public string PrepTime { get; set; }

	/// <summary>
	/// Duration is cook time
	/// </summary>
	[JsonProperty( "cookTime" )]
	public string CookTime { get; set; }

	/// <summary>
	/// Duration is total time (start to finish)
	/// </summary>
	[JsonProperty( "totalTime" )]
	public string TotalTime { get; set; }

	/// <summary>
	/// N.B. This property is very unfriendlily named as "performTime". Coalesces <see cref="PrepTime" /> and <see cref="CookTime" />
	/// when totalTime is missing.
	/// </summary>
	[JsonProperty( "performTime" )]
	public string PerformTime { get; set; }
}
