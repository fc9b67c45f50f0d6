/*
 * Parses a plain-text recipe export line by line, decoding it with a named encoding, and saves
 * each recipe found between start and end marker lines. Parse keeps the current recipe's fields,
 * ingredients, directions and categories in local lists. A section value routes body lines:
 * nothing is collected until a servings line switches to ingredients, and a blank line after at
 * least one ingredient switches to directions. SaveRecipe turns the collected text into a stored
 * recipe.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Recipes;

internal class TextRecipeParser2 : RecipeImporter
{
	/// <summary>
	/// Compiled once and shared; group 1 holds the text of an ingredient group heading.
	/// </summary>
	private static Regex headingPattern = new Regex(ResourceStrings.Lookup(19351));

	public override int Parse(Stream stream)
	{
		ExportFieldSet section = ExportFieldSet.None;
		Dictionary<string, string> fields = new Dictionary<string, string>();
		List<string> directions = new List<string>();
		List<string> ingredients = new List<string>();
		List<string> categories = new List<string>();
		foreach (string line in StreamExtensions.ReadLines(stream, Encoding.GetEncoding(ResourceStrings.Lookup(14738))))
		{
			string trimmed = line.Trim();
			// A start marker discards anything collected since the last end but does not reset
			// section.
			if (IsRecipeStart(trimmed))
			{
				fields = new Dictionary<string, string>();
				directions = new List<string>();
				ingredients = new List<string>();
				categories = new List<string>();
			}
			else if (IsRecipeEnd(trimmed))
			{
				// Only title and servings lines add fields. A block with neither is dropped at its
				// end marker, and its lists stay until the next start marker.
				if (fields.Count > 0)
				{
					SaveRecipe(fields, ingredients, directions, categories);
					int count = ImportedCount;
					ImportedCount = count + 1;
					section = ExportFieldSet.None;
					fields = new Dictionary<string, string>();
					directions = new List<string>();
					ingredients = new List<string>();
					categories = new List<string>();
				}
			}
			else if (trimmed.StartsWith(ResourceStrings.Lookup(14729)))
			{
				string title = Regex.Replace(trimmed, ResourceStrings.Lookup(14720), "");
				fields[ResourceStrings.Lookup(14774)] = title;
			}
			else if (trimmed.StartsWith(ResourceStrings.Lookup(14771)))
			{
				// The prefix is stripped and the rest is split into several categories, each
				// assigned separately when the recipe is saved.
				string[] parts = Regex.Split(Regex.Replace(trimmed, ResourceStrings.Lookup(14759), ""), ResourceStrings.Lookup(14422));
				foreach (string category in parts)
				{
					categories.Add(category);
				}
			}
			else if (trimmed.StartsWith(ResourceStrings.Lookup(14414)) || trimmed.StartsWith(ResourceStrings.Lookup(14409)))
			{
				string servings = Regex.Replace(trimmed, ResourceStrings.Lookup(14463), "");
				fields[ResourceStrings.Lookup(14440)] = servings;
				// A servings line is what starts ingredient collection.
				section = ExportFieldSet.Title;
			}
			else
			{
				// Body lines before the servings line are ignored.
				if (section == ExportFieldSet.None)
				{
					continue;
				}
				// Only a blank line after at least one ingredient ends the ingredient list. Blank
				// lines before any ingredient fall through and add nothing.
				if (trimmed.Length == 0 && ingredients.Count > 0 && section == ExportFieldSet.Title)
				{
					section = ExportFieldSet.Description;
					continue;
				}
				Match match = headingPattern.Match(trimmed);
				// A heading switches back to ingredients even from directions. It adds a blank
				// entry first unless it is the first ingredient, and it gets the looked-up suffix
				// if missing.
				if (match.Success)
				{
					section = ExportFieldSet.Title;
					string heading = StringExtensions.Capitalize(match.Groups[1].Value);
					if (heading.Length > 0)
					{
						if (ingredients.Count > 0)
						{
							ingredients.Add("");
						}
						ingredients.Add(heading.EndsWith(ResourceStrings.Lookup(14433)) ? heading : (heading + ResourceStrings.Lookup(14433)));
					}
				}
				else if (section == ExportFieldSet.Title)
				{
					// The raw line is tested, so the marker must start the line. The first 12
					// characters are dropped and the rest is appended to the previous ingredient,
					// or added on its own when there is none.
					if (line.StartsWith(ResourceStrings.Lookup(14382)))
					{
						string continuation = line.Substring(12).Trim();
						if (ingredients.Count > 0)
						{
							int lastIndex = ingredients.Count - 1;
							string previous = ingredients[lastIndex];
							ingredients[lastIndex] = previous + ResourceStrings.Lookup(14563) + continuation;
						}
						else
						{
							ingredients.Add(continuation);
						}
					}
					else if (trimmed.Length > 0)
					{
						// Matches of the pattern inside an ingredient line are replaced by the
						// looked-up separator.
						ingredients.Add(Regex.Replace(trimmed, ResourceStrings.Lookup(14470), ResourceStrings.Lookup(14563)));
					}
				}
				else if (section == ExportFieldSet.Description)
				{
					// Each direction line carries its own suffix, and a blank line becomes the
					// looked-up separator; this is why SaveRecipe joins directions with an empty
					// string.
					if (trimmed.Length > 0)
					{
						directions.Add(trimmed + ResourceStrings.Lookup(14563));
					}
					else
					{
						directions.Add(ResourceStrings.Lookup(14464));
					}
				}
			}
		}
		return ImportedCount;
	}

	private bool IsRecipeStart(string line)
	{
		if (line.StartsWith(ResourceStrings.Lookup(14223)) || line.StartsWith(ResourceStrings.Lookup(14270)))
		{
			// Either start prefix qualifies only when the line also contains the marker text.
			return line.Contains(ResourceStrings.Lookup(14264));
		}
		return false;
	}

	private bool IsRecipeEnd(string line)
	{
		if (line.StartsWith(ResourceStrings.Lookup(13939)))
		{
			// An end line must consist only of what the pattern removes, so extra text after the
			// prefix makes it an ordinary line.
			return Regex.Replace(line, ResourceStrings.Lookup(13933), "").Length == 0;
		}
		if (line.StartsWith(ResourceStrings.Lookup(13872)))
		{
			return Regex.Replace(line, ResourceStrings.Lookup(14044), "").Length == 0;
		}
		return false;
	}

	private void SaveRecipe(Dictionary<string, string> fields, List<string> ingredients, List<string> directions, List<string> categories)
	{
		ThrowIfCancelled();
		// Each saved recipe counts one against the limit, after the cancellation check.
		CheckLimit(1);
		Recipe4 recipe = new Recipe4();
		recipe.Name = DictionaryExtensions.GetValueOrNull(fields, ResourceStrings.Lookup(19684));
		// Ingredients are joined with the looked-up separator, keeping the blank entries that
		// divide groups. A missing name or servings field gives null.
		recipe.Ingredients = string.Join(ResourceStrings.Lookup(19602), ingredients);
		recipe.Directions = string.Join("", directions).Trim();
		recipe.Servings = DictionaryExtensions.GetValueOrNull(fields, ResourceStrings.Lookup(19435));
		foreach (string category in categories)
		{
			AssignCategory(category, recipe);
		}
		// The caller increments ImportedCount after this returns.
		NormalizeRecipe(recipe, true);
	}
}
