using Newtonsoft.Json;

namespace Recipes;

/// <summary>
/// Nutrition values as scraped. Each is free text, not a parsed number.
/// </summary>
public class NutritionInfo
{
	/// <summary>
	/// calories appears to often be in human form (e.g., 41 kcal). Should include at least a number and probably includes the unit.
	/// </summary>
	[JsonProperty( "calories" )]
	public string Calories { get; set; }

	/// <summary>
	/// servingSize is in human form (e.g., 294 g). Should include at least a number and probably includes the unit.
	/// </summary>
	[JsonProperty( "servingSize" )]
	public string ServingSize { get; set; }

	/// <summary>
	/// fatContent appears to often be in human form (e.g., 1 g). Should include at least a number and probably includes the unit.
	/// </summary>
	[JsonProperty( "fatContent" )]
	public string FatContent { get; set; }

	/// <summary>
	/// saturatedFatContent appears to often be in human form (e.g., 0 g). Should include at least a number and probably includes the unit.
	/// </summary>
	[JsonProperty( "saturatedFatContent" )]
	public string SaturatedFatContent { get; set; }

	/// <summary>
	/// unsaturatedFatContent appears to often be in human form (e.g., 0.5 g). Should include at least a number and probably includes the unit.
	/// </summary>
	[JsonProperty( "unsaturatedFatContent" )]
	public string UnsaturatedFatContent { get; set; }

	/// <summary>
	/// transFatContent appears to often be in human form (e.g., 0 g). Should include at least a number and probably includes the unit.
	/// </summary>
	[JsonProperty( "transFatContent" )]
	public string TransFatContent { get; set; }

	/// <summary>
	/// carbohydrateContent appears to often be in human form (e.g., 13 g). Should include at least a number and probably includes the unit.
	/// </summary>
	[JsonProperty( "carbohydrateContent" )]
	public string CarbohydrateContent { get; set; }

	/// <summary>
	/// proteinContent appears to often be in human form (e.g., 1 g). Should include at least a number and probably includes the unit.
	/// </summary>
	[JsonProperty( "proteinContent" )]
	public string ProteinContent { get; set; }

	/// <summary>
	/// fiberContent appears to often be in human form (e.g., 3 g). Should include at least a number and probably includes the unit.
	/// </summary>
	[JsonProperty( "fiberContent" )]
	public string FiberContent { get; set; }

	/// <summary>
	/// sugarContent appears to often be in human form (e.g., 7 g). Should include at least a number and probably includes the unit.
	/// </summary>
	[JsonProperty( "sugarContent" )]
	public string SugarContent { get; set; }

	/// <summary>
	/// sodiumContent appears to often be in human form (e.g., 15 mg). Should include at least a number and probably includes the unit.
	/// </summary>
	[JsonProperty( "sodiumContent" )]
	public string SodiumContent { get; set; }

	/// <summary>
	/// cholesterolContent appears to often be in human form (e.g., 0 mg). Should include at least a number and probably includes the unit.
	/// </summary>
	[JsonProperty( "cholesterolContent" )]
	public string CholesterolContent { get; set; }

	/// <summary>
	/// One "name:\tvalue" line per non-blank field, in the fixed order below, joined with newlines.
	/// Example: only calories "41 kcal" and fat " 1 g" give "calories:\t41 kcal\nfatContent:\t1 g".
	/// Returns an empty string when every field is blank.
	/// </summary>
	public string NutritionSummary
	{
		get
		{
			var listt = new (string, string)[]
			{
				("calories", Calories),
				("servingSize", ServingSize),
				("fatContent", FatContent),
				("saturatedFatContent", SaturatedFatContent),
				("unsaturatedFatContent", UnsaturatedFatContent),
				("transFatContent", TransFatContent),
				("carbohydrateContent", CarbohydrateContent),
				("proteinContent", ProteinContent),
				("fiberContent", FiberContent),
				("sugarContent", SugarContent),
				("sodiumContent", SodiumContent),
				("cholesterolContent", CholesterolContent)
			}.Where( a => a.Item2.HasContent() ).Select( a => a.Item1 + ":\t" + a.Item2.Trim() );

			return string.Join( "\n", listt );
		}
	}
}
