using Newtonsoft.Json;

namespace Recipes;

/// <summary>
/// Scraped recipe details. All fields are best effort, as scraping is never guaranteed 100% robust.
/// </summary>
public class Recipe3
{
	/// <summary>
	/// Name of the recipe
	/// </summary>
	[JsonProperty( "name" )]
	public string Name { get; set; }

	/// <summary>
	/// Description, if present.
	/// </summary>
	[JsonProperty( "description" )]
	public string Description { get; set; }

	/// <summary>
	/// List of ingredients, if present.
	/// </summary>
	[JsonProperty( "ingredients" )]
	public List<string> Ingredients { get; set; } = [];

	/// <summary>
	/// List of instructions, if present.
	/// </summary>
	[JsonProperty( "instructions" )]
	public List<string> Instructions { get; set; } = [];

	[JsonProperty( "nutrition" )]
	public NutritionInfo Nutrition { get; set; }

	[JsonProperty( "times" )]
	public RecipeTimes Times { get; set; }

	[JsonProperty( "yield" )]
	public string Yield { get; set; }

	[JsonProperty( "category" )]
	public string Category { get; set; }

	[JsonProperty( "images" )]
	public List<string> Images { get; set; } = [];

	/// <summary>
	/// A recipe counts as complete only when it has a non-blank name, at least one non-blank
	/// ingredient and at least one non-blank instruction. FirstRecipe depends on this.
	/// </summary>
	public bool IsComplete => Name.HasContent()
		&& Ingredients?.Any( a => a.HasContent() ) == true
		&& Instructions?.Any( a => a.HasContent() ) == true;

	/// <summary>
	/// Skips blank entries and trims the first remaining one. Returns null when there are none.
	/// </summary>
	public string FirstImage => Images?.FirstOrDefault( a => a.HasContent() )?.Trim();
	public string IngredientsText => JoinLines( Ingredients, "\n" );
	/// <summary>
	/// Instructions are separated by a blank line and ingredients by a single newline. Blank
	/// entries are dropped and every entry is trimmed.
	/// </summary>
	public string InstructionsText => JoinLines( Instructions, "\n\n" );

	public string NutritionText => Nutrition?.NutritionSummary ?? "";
	/// <summary>
	/// A null list gives an empty string rather than throwing.
	/// </summary>
	private static string JoinLines( List<string> values, string separator ) => values == null ? "" : string.Join( separator, values.Where( line => line.HasContent() ).Select( line => line.Trim() ) );
}
