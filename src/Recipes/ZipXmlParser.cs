/*
 * Imports recipes from a ZIP archive that holds an XML document of recipes alongside image files.
 * Parse keeps the archive in a field so ReadImage can resolve image paths while the XML is read.
 * It then finds the first entry with the looked-up extension and streams it through ParseRecipes.
 * ParseRecipes walks the XML with an XmlReader: start elements open a recipe or choose which list
 * item text goes to, text nodes accumulate, and end elements assign the trimmed text to a recipe
 * field. Each recipe end element hands the built recipe to SaveRecipe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml;

namespace Recipes;

internal class ZipXmlParser : RecipeImporter
{
	/// <summary>
	/// Set by Parse and valid only while its using block is open; ReadImage depends on it.
	/// </summary>
	private ZipArchive archive;

	public override int Parse(Stream stream)
	{
		// Disposing a ZipArchive opened without leaveOpen also disposes the caller's stream.
		using (ZipArchive zip = (archive = new ZipArchive(stream, ZipArchiveMode.Read)))
		{
			ZipArchiveEntry entry = FindRecipeEntry(archive);
			// An archive with no matching entry imports nothing and returns the current count
			// without error.
			if (entry != null)
			{
				using Stream entryStream = entry.Open();
				ParseRecipes(entryStream);
			}
		}
		return ImportedCount;
	}

	private ZipArchiveEntry FindRecipeEntry(ZipArchive archive)
	{
		string value = ResourceStrings.Lookup(13856);
		foreach (ZipArchiveEntry entry in archive.Entries)
		{
			// Compares the lower-cased extension without its dot, so the first match in archive
			// order wins.
			if (Path.GetExtension(entry.Name).ToLower().TrimStart('.') == value)
			{
				return entry;
			}
		}
		return null;
	}

	private void ParseRecipes(Stream stream)
	{
		using XmlReader xmlReader = XmlReader.Create(stream);
		Recipe4 recipe = null;
		List<string> ingredients = null;
		List<string> directions = null;
		List<string> descriptions = null;
		List<string> nutrition = null;
		List<string> sources = null;
		List<string> categories = null;
		byte[] image = null;
		ExportFilter section = ExportFilter.None;
		// Text nodes are gathered here, and the buffer is cleared at every end element, so each
		// end element sees only the text since the previous one.
		string text = "";
		while (xmlReader.Read())
		{
			XmlNodeType nodeType = xmlReader.NodeType;
			if (nodeType != XmlNodeType.Element)
			{
				// Only Text nodes feed the buffer; CDATA, whitespace and other node types are
				// skipped.
				if (nodeType != XmlNodeType.Text)
				{
					if (nodeType != XmlNodeType.EndElement)
					{
						continue;
					}
					string endName = xmlReader.Name;
					string value = text.Trim();
					if (endName.Equals(ResourceStrings.Lookup(19278)))
					{
						recipe.Name = value;
					}
					else if (endName.Equals(ResourceStrings.Lookup(19621)))
					{
						// Item text goes to the list chosen by the most recent section start
						// element. With no section yet, it is dropped.
						switch (section)
						{
						case ExportFilter.Title:
							ingredients.Add(value);
							break;
						case ExportFilter.Description:
							directions.Add(value);
							break;
						case ExportFilter.Source2:
							descriptions.Add(value);
							break;
						case ExportFilter.Servings:
							nutrition.Add(value);
							break;
						case ExportFilter.Source:
							sources.Add(value);
							break;
						}
					}
					else if (endName.Equals(ResourceStrings.Lookup(19272)))
					{
						recipe.Notes = value;
					}
					else if (endName.Equals(ResourceStrings.Lookup(19265)))
					{
						categories.Add(value);
					}
					else if (endName.Equals(ResourceStrings.Lookup(19318)))
					{
						recipe.ImageUrl = value;
					}
					else if (endName.Equals(ResourceStrings.Lookup(19311)))
					{
						recipe.PrepTime = value;
					}
					else if (endName.Equals(ResourceStrings.Lookup(19300)))
					{
						recipe.CookTime = value;
					}
					else if (endName.Equals(ResourceStrings.Lookup(19229)))
					{
						recipe.TotalTime = value;
					}
					else if (endName.Equals(ResourceStrings.Lookup(19219)))
					{
						recipe.SourceUrl = value;
					}
					else if (endName.Equals(ResourceStrings.Lookup(19215)))
					{
						image = ReadImage(value);
					}
					else if (endName.Equals(ResourceStrings.Lookup(19205)))
					{
						recipe.Servings = value;
					}
					else if (endName.Equals(ResourceStrings.Lookup(19258)))
					{
						// Non-numeric ratings are ignored, and others are clamped to 0 through 5:
						// 7 becomes 5 and -2 becomes 0.
						if (int.TryParse(value, out var rating))
						{
							recipe.Rating = Math.Max(0, Math.Min(rating, 5));
						}
					}
					else if (endName.Equals(ResourceStrings.Lookup(19645)))
					{
						// When the description element held item children, they are joined;
						// otherwise the element's own text is used.
						if (descriptions.Count > 0)
						{
							recipe.Description = string.Join(ResourceStrings.Lookup(21152), descriptions);
						}
						else
						{
							recipe.Description = value;
						}
					}
					else if (endName.Equals(ResourceStrings.Lookup(20830)))
					{
						if (sources.Count > 0)
						{
							recipe.Source = string.Join(ResourceStrings.Lookup(20648), sources);
						}
						else
						{
							recipe.Source = value;
						}
					}
					else if (endName.Equals(ResourceStrings.Lookup(14023)))
					{
						// Lists are joined only at their section's end element, so items read
						// after it do not reach the recipe.
						recipe.Ingredients = string.Join(ResourceStrings.Lookup(21152), ingredients);
					}
					else if (endName.Equals(ResourceStrings.Lookup(19600)))
					{
						recipe.Directions = string.Join(ResourceStrings.Lookup(21152), directions);
					}
					else if (endName.Equals(ResourceStrings.Lookup(19591)))
					{
						recipe.NutritionalInfo = string.Join(ResourceStrings.Lookup(21152), nutrition);
					}
					else if (endName.Equals(ResourceStrings.Lookup(14036)))
					{
						// A recipe end element with no recipe started is ignored. After saving,
						// the per-recipe state resets, though categories stay until the next
						// recipe start.
						if (recipe != null)
						{
							SaveRecipe(recipe, categories, image);
						}
						recipe = null;
						ingredients = null;
						directions = null;
						descriptions = null;
						sources = null;
						nutrition = null;
						image = null;
						section = ExportFilter.None;
					}
					text = "";
				}
				else
				{
					text += xmlReader.Value;
				}
				continue;
			}
			// Start elements only set up state; field values are read at their end elements.
			string name = xmlReader.Name;
			if (name.Equals(ResourceStrings.Lookup(14036)))
			{
				recipe = new Recipe4();
				ingredients = new List<string>();
				directions = new List<string>();
				descriptions = new List<string>();
				nutrition = new List<string>();
				sources = new List<string>();
				categories = new List<string>();
			}
			else if (name.Equals(ResourceStrings.Lookup(14023)))
			{
				section = ExportFilter.Title;
			}
			else if (name.Equals(ResourceStrings.Lookup(19600)))
			{
				section = ExportFilter.Description;
			}
			else if (name.Equals(ResourceStrings.Lookup(19591)))
			{
				section = ExportFilter.Servings;
			}
			else if (name.Equals(ResourceStrings.Lookup(19645)))
			{
				section = ExportFilter.Source2;
			}
			else if (name.Equals(ResourceStrings.Lookup(19633)))
			{
				section = ExportFilter.Source;
			}
			else
			{
				// XmlReader raises no EndElement for a self-closing item, so an empty entry is
				// added here to keep blank lines in the list.
				if (!name.Equals(ResourceStrings.Lookup(19621)) || !xmlReader.IsEmptyElement)
				{
					continue;
				}
				switch (section)
				{
				case ExportFilter.Title:
					ingredients.Add("");
					break;
				case ExportFilter.Description:
					directions.Add("");
					break;
				case ExportFilter.Source2:
					descriptions.Add("");
					break;
				case ExportFilter.Servings:
					nutrition.Add("");
					break;
				case ExportFilter.Source:
					sources.Add("");
					break;
				}
			}
		}
	}

	private byte[] ReadImage(string path)
	{
		// Only the file name of the stored path is used, prefixed with a looked-up folder. If the
		// archive has no entry under that name, the result is null.
		string fileName = Path.GetFileName(path);
		string key = ResourceStrings.Lookup(29839) + fileName;
		ZipArchiveEntry entry = archive.GetEntry(key);
		if (entry != null)
		{
			using (Stream entryStream = entry.Open())
			{
				byte[] data = StreamExtensions.ToByteArray(entryStream);
				if (data != null)
				{
					return data;
				}
			}
		}
		return null;
	}

	private void SaveRecipe(Recipe4 recipe, List<string> categories, byte[] image)
	{
		ThrowIfCancelled();
		CheckLimit(1);
		List<RecipePhoto> photos = new List<RecipePhoto>();
		if (image != null)
		{
			// Each recipe gets one image at most, added with normal orientation. When several
			// image elements appear, the last one read is used.
			AddImage(image, recipe, photos, ImageService.ExifOrientation.Normal, false);
		}
		foreach (string category in categories)
		{
			AssignCategory(category, recipe);
		}
		// Runs even when the list is empty. ImportedCount is incremented here rather than by the
		// caller.
		SaveImages(photos);
		NormalizeRecipe(recipe, true);
		ImportedCount++;
	}
}
