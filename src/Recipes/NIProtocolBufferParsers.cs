/*
 * Imports recipes from several formats into the app through RecipeImporter subclasses: an XML
 * format (plain, or zipped with picture files), a second XML format where each record's fields are
 * gathered in a dictionary (plain, or many files in a zip), and a line-based text format. Each
 * parser reads records one at a time and keeps the current recipe's fields and lists in local
 * variables. When a record ends, it calls its own FinishRecipe, which checks cancellation and the
 * import limit, fills a Recipe4, assigns categories, saves images and normalizes the recipe.
 * ImportedCount grows by one per finished recipe and is what Parse returns. The zip subclasses
 * keep the open archive in a field so that their ParseImage overrides can read other entries while
 * parsing is under way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace Recipes
{
	/// <summary>
	/// Reads the XML format from one fixed entry inside a zip. Pictures that are not embedded in
	/// the XML are loaded from separate entries in the same archive.
	/// </summary>
	class ZipRecipeParser2 : RecipeXmlParser
	{
		/// <summary>
		/// Set only while Parse is running. ParseImage reads pictures from it, so ParseImage works
		/// only during the ParseRecipes call made inside Parse's using block; after that the
		/// archive is disposed.
		/// </summary>
		private System.IO.Compression.ZipArchive archive;
		public override int Parse(System.IO.Stream stream)
		{
			using (archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read))
			{
				// Opens the single XML entry and parses it in full before the archive is closed.
				using (System.IO.Stream entry = archive.GetEntry(ResourceStrings.Lookup(16255)).Open())
				{
					return ParseRecipes(entry);
				}
			}
		}
		/// <summary>
		/// Tries inline image data through the base method first. If that gives nothing, it loads
		/// the file named by an attribute from the archive, under a fixed path prefix. It returns
		/// null when there is no name attribute or no matching entry.
		/// </summary>
		protected override byte[] ParseImage(XmlReader reader)
		{
			byte[] data = base.ParseImage(reader);
			if (data == null)
			{
				string fileName = reader.GetAttribute(ResourceStrings.Lookup(19153));
				if (fileName != null)
				{
					System.IO.Compression.ZipArchiveEntry pictureEntry = archive.GetEntry(ResourceStrings.Lookup(23607) + fileName);
					if (pictureEntry != null)
					{
						using (System.IO.Stream entryStream = pictureEntry.Open())
						{
							return StreamExtensions.ToByteArray(entryStream);
						}
					}
				}
			}
			return data;
		}
	}
	/// <summary>
	/// Parses the XML recipe format in a single forward pass with XmlReader. Category elements are
	/// collected for the whole document, while each recipe element starts a fresh set of per-recipe
	/// lists.
	/// </summary>
	class RecipeXmlParser : RecipeImporter
	{
		public override int Parse(System.IO.Stream stream)
		{
			return ParseRecipes(stream);
		}
		/// <summary>
		/// Element start tags either fill the current recipe or add to its lists. The recipe's end
		/// tag calls FinishRecipe, and the end tag of the category container links parents. All
		/// child elements are assumed to appear inside a recipe element, because the lists and the
		/// Recipe4 they fill are only created there.
		/// </summary>
		protected int ParseRecipes(System.IO.Stream stream)
		{
			// The whole stream is decoded as UTF-8 and then matches of a regex are removed before
			// any XML parsing, so the text must fit in memory.
			string text = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8).ReadToEnd();
			string t = System.Text.RegularExpressions.Regex.Replace(text, ResourceStrings.Lookup(16191), "");
			using (System.IO.StringReader sr = new System.IO.StringReader(t))
			using (XmlReader xmlr = XmlReader.Create(sr))
			{
				Recipe4 recipe = null;
				List<string> ingredients = null, directions = null, notes = null, descriptions = null;
				List<RecipePhoto> images = null;
				// Keyed by the category id attribute. It lives for the whole document, so a later
				// element with the same id replaces the earlier one. A recipe's category attribute
				// can only be resolved against categories that were already read above it.
				Dictionary<string, ImageEntry> categoryList = new Dictionary<string, ImageEntry>();
				string categoryNames = null, categoryName = null;
				while (xmlr.Read())
				{
					if (xmlr.NodeType == XmlNodeType.Element)
					{
						string elem = xmlr.Name;
						if (elem.Equals(ResourceStrings.Lookup(16333)))
						{
							string id = xmlr.GetAttribute(ResourceStrings.Lookup(16372));
							string name = xmlr.GetAttribute(ResourceStrings.Lookup(16371));
							string parentId = xmlr.GetAttribute(ResourceStrings.Lookup(16361));
							categoryList[id] = new ImageEntry
							{
								Id = id,
								TargetId = parentId,
								Name = name,
							};
						}
						else if (elem.Equals(ResourceStrings.Lookup(16281)))
						{
							// Every per-recipe list is recreated here, so nothing carries over
							// from the previous recipe. Single-category and multi-category values
							// are cleared as well.
							recipe = new Recipe4();
							ingredients = new List<string>();
							directions = new List<string>();
							descriptions = new List<string>();
							notes = new List<string>();
							images = new List<RecipePhoto>();

							categoryName = null;
							categoryNames = null;

							recipe.Name = xmlr.GetAttribute(ResourceStrings.Lookup(16371));
							recipe.Difficulty = ParseDifficulty(xmlr.GetAttribute(ResourceStrings.Lookup(16272)));
							recipe.Source = xmlr.GetAttribute(ResourceStrings.Lookup(16303));
							recipe.SourceUrl = xmlr.GetAttribute(ResourceStrings.Lookup(15943));
							recipe.PrepTime = ParseMinutes(xmlr.GetAttribute(ResourceStrings.Lookup(15999)));
							recipe.CookTime = ParseMinutes(xmlr.GetAttribute(ResourceStrings.Lookup(15983)));
							recipe.TotalTime = ParseMinutes(xmlr.GetAttribute(ResourceStrings.Lookup(15971)));
							recipe.Servings = xmlr.GetAttribute(ResourceStrings.Lookup(15895));
							// Raw comma-separated category text, split later in FinishRecipe.
							categoryNames = xmlr.GetAttribute(ResourceStrings.Lookup(15884));

							// A non-blank attribute becomes the first description entry.
							string att = xmlr.GetAttribute(ResourceStrings.Lookup(15872));
							if (att != null && !StringExtensions.IsBlank(att))
							{
								descriptions.Add(att);
							}
							// This attribute holds a category id. It is looked up in categoryList
							// and only the matching entry's name is kept; an id that has not been
							// seen yet is dropped.
							att = xmlr.GetAttribute(ResourceStrings.Lookup(15929));
							if (att != null)
							{
								ImageEntry categEntry = DictionaryExtensions.GetValueOrNull(categoryList, att);
								if (categEntry != null)
								{
									categoryName = categEntry.Name;
								}
							}
						}
						else if (elem.Equals(ResourceStrings.Lookup(15911)))
						{
							// Image bytes come from the virtual ParseImage, so the zip subclass
							// can add file-based pictures. A null result adds nothing.
							byte[] data = ParseImage(xmlr);
							if (data != null)
							{
								AddImage(data, recipe, images, ImageService.ExifOrientation.Normal, true);
							}
						}
						else if (elem.Equals(ResourceStrings.Lookup(16091)))
						{
							// Moves the reader to the child text node and takes its value as one
							// direction step.
							xmlr.Read();
							directions.Add(xmlr.Value);
						}
						else if (elem.Equals(ResourceStrings.Lookup(16077)))
						{
							// Each AddNutrient call adds a part only when its attribute is
							// non-empty. The first two calls add no unit suffix and the rest do.
							// For example, if only the first and third attributes are present, two
							// parts are joined with the separator.
							List<string> nutritionParts = new List<string>();
							AddNutrient(xmlr, ResourceStrings.Lookup(16125), ResourceStrings.Lookup(16112), false, nutritionParts);
							AddNutrient(xmlr, ResourceStrings.Lookup(15630), ResourceStrings.Lookup(15630), false, nutritionParts);
							AddNutrient(xmlr, ResourceStrings.Lookup(15623), ResourceStrings.Lookup(15677), true, nutritionParts);
							AddNutrient(xmlr, ResourceStrings.Lookup(15656), ResourceStrings.Lookup(15834), true, nutritionParts);
							AddNutrient(xmlr, ResourceStrings.Lookup(15823), ResourceStrings.Lookup(15823), true, nutritionParts);
							AddNutrient(xmlr, ResourceStrings.Lookup(15841), ResourceStrings.Lookup(15841), true, nutritionParts);
							AddNutrient(xmlr, ResourceStrings.Lookup(15768), ResourceStrings.Lookup(15768), true, nutritionParts);
							AddNutrient(xmlr, ResourceStrings.Lookup(15758), ResourceStrings.Lookup(15805), true, nutritionParts);
							AddNutrient(xmlr, ResourceStrings.Lookup(15569), ResourceStrings.Lookup(15569), true, nutritionParts);
							AddNutrient(xmlr, ResourceStrings.Lookup(15563), ResourceStrings.Lookup(15563), true, nutritionParts);
							AddNutrient(xmlr, ResourceStrings.Lookup(15557), ResourceStrings.Lookup(15557), true, nutritionParts);

							recipe.NutritionalInfo = string.Join(ResourceStrings.Lookup(15613), nutritionParts);
						}
						else if (elem.Equals(ResourceStrings.Lookup(15601)))
						{
							// Up to three attributes are trimmed. Empty or missing ones are
							// skipped, and the rest are joined in order. For example, name " flour
							// " and quantity "2" with no third value give two pieces, "flour" and
							// "2". If none of the three has text, no ingredient line is added.
							string ingrName = xmlr.GetAttribute(ResourceStrings.Lookup(15518));
							string ingrQuantity = xmlr.GetAttribute(ResourceStrings.Lookup(15511));
							string ingrQuantity2 = xmlr.GetAttribute(ResourceStrings.Lookup(15504));
							string groupItem = xmlr.GetAttribute(ResourceStrings.Lookup(15495));
							List<string> igrName = new List<string>();
							foreach (string ingr in new List<string> { ingrName, ingrQuantity, ingrQuantity2 })
							{
								if (ingr != null && ingr.Trim().Length > 0)
								{
									igrName.Add(ingr.Trim());
								}
							}
							if (igrName.Count > 0)
							{
								string group = string.Join(ResourceStrings.Lookup(15551), igrName);
								// When the group attribute equals a fixed value, the line gets a
								// suffix, which marks it as a group heading rather than a plain
								// ingredient.
								ingredients.Add(ResourceStrings.Lookup(15049).Equals(groupItem) ? (group + ResourceStrings.Lookup(14654)) : group);
							}
						}
						else if (elem.Equals(ResourceStrings.Lookup(14802)))
						{
							// Text content is trimmed and added to notes only if non-empty.
							xmlr.Read();
							string note = xmlr.Value;
							if (note != null && note.Trim().Length > 0)
							{
								notes.Add(note.Trim());
							}
						}
						else if (elem.Equals(ResourceStrings.Lookup(14787)))
						{
							xmlr.Read();
							string description = xmlr.Value;
							if (description != null && description.Trim().Length > 0)
							{
								notes.Add(description.Trim());
							}
						}
						else if (elem.Equals(ResourceStrings.Lookup(14841)))
						{
							// A rating attribute that is missing or not an integer becomes 0. The
							// element's text, when the element is not self-closing, is also kept
							// as a note.
							recipe.Rating = ParseRating(xmlr.GetAttribute(ResourceStrings.Lookup(14826)));
							if (!xmlr.IsEmptyElement)
							{
								xmlr.Read();
								string stars = xmlr.Value;
								if (stars != null && stars.Trim().Length > 0)
								{
									notes.Add(stars.Trim());
								}
							}
						}
					}
					else if (xmlr.NodeType == XmlNodeType.EndElement)
					{
						string elem = xmlr.Name;
						// XmlReader emits no EndElement for a self-closing element, so an empty
						// recipe element never reaches FinishRecipe.
						if (elem.Equals(ResourceStrings.Lookup(16281)))
						{
							FinishRecipe(recipe, ingredients, directions, descriptions, notes, images, categoryName, categoryNames);
							ImportedCount++;
						}
						else if (elem.Equals(ResourceStrings.Lookup(14821)))
						{
							// Runs only once the category container closes, so every category is
							// known before parent ids are resolved.
							LinkCategoryParents(categoryList);
						}
					}
				}
			}
			// ImportedCount is inherited, so the value returned is the running total on this
			// importer, not only this stream's count.
			return ImportedCount;
		}
		/// <summary>
		/// Uses two passes so that a parent may appear after its child in the document. The first
		/// pass maps every entry id to a category found or created by name. The second pass sets
		/// the parents.
		/// </summary>
		private void LinkCategoryParents(Dictionary<string, ImageEntry> entries)
		{
			ThrowIfCancelled();
			Dictionary<string, RecipeCategory> dictionary = new Dictionary<string, RecipeCategory>();
			foreach (ImageEntry entry in entries.Values)
			{
				RecipeCategory category = this.GetOrCreateCategory(entry.Name);
				if (category != null)
				{
					dictionary[entry.Id] = category;
				}
			}
			foreach (ImageEntry entry in entries.Values)
			{
				// Entries with no parent id, or with a parent id equal to a fixed value, are
				// treated as top-level and skipped.
				if (!string.IsNullOrEmpty(entry.TargetId) && !(entry.TargetId == ResourceStrings.Lookup(19604)))
				{
					RecipeCategory category = DictionaryExtensions.GetValueOrNull(dictionary, entry.Id);
					RecipeCategory parent = DictionaryExtensions.GetValueOrNull(dictionary, entry.TargetId);
					// A category that already has a parent is left unchanged, and a category is
					// never made its own parent. Each change is saved and announced on the message
					// bus.
					if (category != null && parent != null && category.ParentUid == null && category.Uid != parent.Uid)
					{
						category.ParentUid = parent.Uid;
						Stores.RecipeCategories.Save(category);
						MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(category, ListKind.Custom, true), typeof(RecipeCategory));
					}
				}
			}
		}
		/// <summary>
		/// Clamps the parsed value to the range 0 to 5. For example, "7" becomes 5, "-2" becomes 0,
		/// and "abc" or null becomes 0.
		/// </summary>
		private int ParseRating(string value)
		{
			int result;
			bool b = int.TryParse(value, out result);
			if (!b)
			{
				return 0;
			}
			return Math.Max(Math.Min(result, 5), 0);
		}
		/// <summary>
		/// Returns an empty string when the value is not an integer. Otherwise it passes the whole
		/// number of minutes to DurationFormatter.
		/// </summary>
		private string ParseMinutes(string value)
		{
			int num;
			bool b = int.TryParse(value, out num);
			if (!b)
			{
				return "";
			}
			return DurationFormatter.FormatMinutes(num);
		}
		/// <summary>
		/// Maps integer levels to labels: 1 and 2 share one label, 3 has its own, and 4 and 5 share
		/// a third. Any other number, null or non-numeric text gives an empty string.
		/// </summary>
		private string ParseDifficulty(string value)
		{
			int num;
			bool b = int.TryParse(value, out num);
			if (!b)
			{
				return "";
			}
			int num2 = num;
			if (num2 != 1)
			{
				if (num2 != 2)
				{
					if (num2 != 3)
					{
						if (num2 == 4)
						{
							return ResourceStrings.Lookup(19291);
						}
						if (num2 != 5)
						{
							return "";
						}
						return ResourceStrings.Lookup(19291);
					}
					else
					{
						return ResourceStrings.Lookup(19616);
					}
				}
			}
			return ResourceStrings.Lookup(19624);
		}
		/// <summary>
		/// Decodes an embedded picture only when the encoding attribute matches a fixed value,
		/// compared without regard to case. The picture is read from the element's next node as
		/// base64, and Convert.FromBase64String throws FormatException on malformed text. Any other
		/// element returns null so that overrides can try other sources.
		/// </summary>
		protected virtual byte[] ParseImage(XmlReader reader)
		{
			string attribute = reader.GetAttribute(ResourceStrings.Lookup(19284));
			if (attribute != null && attribute.Equals(ResourceStrings.Lookup(19401), StringComparison.OrdinalIgnoreCase))
			{
				reader.Read();
				string b = reader.Value;
				if (b != null)
				{
					return Convert.FromBase64String(b);
				}
			}
			return null;
		}
		/// <summary>
		/// Appends one formatted part from the label, the attribute value and, when appendUnit is
		/// set, a fixed unit string. A missing or empty attribute adds nothing.
		/// </summary>
		private void AddNutrient(System.Xml.XmlReader reader, string label, string attributeName, bool appendUnit, List<string> parts)
		{
			string attribute = reader.GetAttribute(attributeName);
			if (!string.IsNullOrEmpty(attribute))
			{
				parts.Add(string.Format(ResourceStrings.Lookup(19452), label, attribute, appendUnit ? ResourceStrings.Lookup(19440) : ""));
			}
		}
		/// <summary>
		/// Cancellation and the import limit are checked before anything is saved. If either
		/// throws, whatever ImageService holds in this recipe's item folder is deleted and the
		/// exception is rethrown. Images were added while the recipe was parsed, so this cleanup
		/// must come first.
		/// </summary>
		private void FinishRecipe(Recipe4 recipe, List<string> ingredients, List<string> directions, List<string> descriptions, List<string> notes, List<RecipePhoto> images, string categoryName, string categoryNames)
		{
			try
			{
				this.ThrowIfCancelled();
				this.CheckLimit(1);
			}
			catch (Exception)
			{
				ImageService.Instance.DeleteItemFolder(recipe.Uid);
				throw;
			}
			// Directions, description and notes share one separator, while ingredients use a
			// different one.
			recipe.Ingredients = string.Join(ResourceStrings.Lookup(19438), ingredients);
			recipe.Directions = string.Join(ResourceStrings.Lookup(19436), directions);
			recipe.Description = string.Join(ResourceStrings.Lookup(19436), descriptions);
			recipe.Notes = string.Join(ResourceStrings.Lookup(19436), notes);
			if (categoryName != null)
			{
				this.AssignCategory(categoryName, recipe);
			}
			// Splits on commas and assigns each trimmed, non-empty name. For example, "Soup,
			// ,Quick" assigns "Soup" and "Quick".
			if (categoryNames != null)
			{
				string[] array = categoryNames.Split(',');
				foreach (string text in array)
				{
					if (text.Trim().Length > 0)
					{
						this.AssignCategory(text.Trim(), recipe);
					}
				}
			}
			// Images are saved before normalizing, once all categories have been assigned.
			this.SaveImages(images);
			this.NormalizeRecipe(recipe, true);
		}
		/// <summary>
		/// Holds one category element: its id, the id in TargetId that LinkCategoryParents treats
		/// as the parent, and its name.
		/// </summary>
		private class ImageEntry
		{
			private string id;
			private string targetId;
			private string name;
			public string Id
			{
				get
				{
					return this.id;
				}
				set
				{
					this.id = value;
				}
			}
			public string TargetId
			{
				get
				{
					return this.targetId;
				}
				set
				{
					this.targetId = value;
				}
			}
			public string Name
			{
				get
				{
					return this.name;
				}
				set
				{
					this.name = value;
				}
			}
		}
	}
	/// <summary>
	/// Parses an XML format in which recipe fields are stored in a dictionary under fixed keys and
	/// ingredients are built from quantity/measure elements. ParseImage is virtual so that the zip
	/// subclass can supply pictures.
	/// </summary>
	class RecipeDictParser : RecipeImporter
	{
		public override int Parse(System.IO.Stream stream)
		{
			return ParseRecipes(stream);
		}
		protected int ParseRecipes(System.IO.Stream stream)
		{
			// Decodes the stream with a named encoding and removes a fixed substring before
			// parsing.
			string text = new System.IO.StreamReader(stream, System.Text.Encoding.GetEncoding(ResourceStrings.Lookup(19424))).ReadToEnd().Replace(ResourceStrings.Lookup(18966), "");
			XmlReaderSettings xmlReaderSettings = new XmlReaderSettings();
			// With DTD processing set to Ignore, a DOCTYPE declaration is skipped instead of
			// making XmlReader.Create throw.
			xmlReaderSettings.DtdProcessing = DtdProcessing.Ignore;
			xmlReaderSettings.ValidationType = ValidationType.None;
			using (System.IO.StringReader sr = new System.IO.StringReader(text))
			using (XmlReader xmlr = XmlReader.Create(sr, xmlReaderSettings))
			{
				Dictionary<string, string> recipe = null;
				Dictionary<string, string> recipeQuantityMeasure = null;
				List<string> ingredients = null, categories = null, instructions = null;
				byte[] image = null;

				while (xmlr.Read())
				{
					// Reset on every node. It becomes true only for the node that completes one
					// quantity/measure element, and that node then builds one ingredient line
					// below.
					bool qMCompleted = false;
					if (xmlr.NodeType == XmlNodeType.Element)
					{
						string elem = xmlr.Name;
						if (elem.Equals(ResourceStrings.Lookup(24287)))
						{
							recipe = new Dictionary<string, string>();
							ingredients = new List<string>();
							instructions = new List<string>();
							categories = new List<string>();
							image = null;
							recipe[ResourceStrings.Lookup(24212)] = xmlr.GetAttribute(ResourceStrings.Lookup(24212));
							// An image attribute is resolved at once through ParseImage. The base
							// version always returns null.
							string imageAttr = xmlr.GetAttribute(ResourceStrings.Lookup(24209));
							if (imageAttr != null)
							{
								image = ParseImage(imageAttr);
							}
						}
						else if (elem.Equals(ResourceStrings.Lookup(24255)))
						{
							// Each quantity/measure element starts a new dictionary from its
							// attributes. Its optional child element adds the description.
							recipeQuantityMeasure = new Dictionary<string, string>();
							recipeQuantityMeasure[ResourceStrings.Lookup(23901)] = xmlr.GetAttribute(ResourceStrings.Lookup(24212));
							recipeQuantityMeasure[ResourceStrings.Lookup(25944)] = xmlr.GetAttribute(ResourceStrings.Lookup(26064));
							recipeQuantityMeasure[ResourceStrings.Lookup(25600)] = xmlr.GetAttribute(ResourceStrings.Lookup(25813));
							// A self-closing element produces no EndElement, so it is completed
							// right here.
							if (xmlr.IsEmptyElement)
							{
								qMCompleted = true;
							}
						}
						else if (elem.Equals(ResourceStrings.Lookup(25809)))
						{
							// A self-closing description child adds nothing.
							if (!xmlr.IsEmptyElement)
							{
								xmlr.Read();
								recipeQuantityMeasure[ResourceStrings.Lookup(25802)] = xmlr.Value.Trim();
							}
						}
						else if (elem.Equals(ResourceStrings.Lookup(25851)))
						{
							xmlr.Read();
							string description = xmlr.Value.Trim();
							if (description.Length > 0)
							{
								instructions.Add(description);
							}
						}
						else if (elem.Equals(ResourceStrings.Lookup(25844)))
						{
							recipe[ResourceStrings.Lookup(25841)] = xmlr.GetAttribute(ResourceStrings.Lookup(25813));
						}
						else if (elem.Equals(ResourceStrings.Lookup(29623)))
						{
							recipe[ResourceStrings.Lookup(29276)] = ParseTime(xmlr.GetAttribute(ResourceStrings.Lookup(29310)));
						}
						else if (elem.Equals(ResourceStrings.Lookup(29302)))
						{
							recipe[ResourceStrings.Lookup(29299)] = ParseTime(xmlr.GetAttribute(ResourceStrings.Lookup(29310)));
						}
						else if (elem.Equals(ResourceStrings.Lookup(29286)))
						{
							xmlr.Read();
							recipe[ResourceStrings.Lookup(29211)] = xmlr.Value;
						}
						else if (elem.Equals(ResourceStrings.Lookup(100045)))
						{
							recipe[ResourceStrings.Lookup(99806)] = xmlr.GetAttribute(ResourceStrings.Lookup(29211));
						}
						else if (elem.Equals(ResourceStrings.Lookup(108104)))
						{
							xmlr.Read();
							recipe[ResourceStrings.Lookup(108092)] = xmlr.Value.Trim();
						}
						else if (elem.Equals(ResourceStrings.Lookup(108077)))
						{
							xmlr.Read();
							recipe[ResourceStrings.Lookup(108243)] = xmlr.Value.Trim();
						}
						else if (elem.Equals(ResourceStrings.Lookup(107581)))
						{
							xmlr.Read();
							string category = xmlr.Value;
							categories.Add(category);
						}
					}
					else if (xmlr.NodeType == XmlNodeType.EndElement)
					{
						string elem = xmlr.Name;
						if (elem.Equals(ResourceStrings.Lookup(24255)))
						{
							qMCompleted = true;
						}
						else if (elem.Equals(ResourceStrings.Lookup(24287)))
						{
							FinishRecipe(recipe, ingredients, instructions, categories, image);
							ImportedCount++;
						}
					}
					// Builds the ingredient line in a fixed order: measure type, measure,
					// quantity, then description, with each missing or empty part left out. For
					// example, if only the quantity and description are present, only those two
					// formatted pieces appear.
					if (qMCompleted)
					{
						string measureType = DictionaryExtensions.GetValueOrNull(recipeQuantityMeasure, ResourceStrings.Lookup(25600));
						string measure = DictionaryExtensions.GetValueOrNull(recipeQuantityMeasure, ResourceStrings.Lookup(25944));
						string qty = DictionaryExtensions.GetValueOrNull(recipeQuantityMeasure, ResourceStrings.Lookup(23901));
						string description = DictionaryExtensions.GetValueOrNull(recipeQuantityMeasure, ResourceStrings.Lookup(25802));
						StringBuilder builder = new StringBuilder();
						if (!string.IsNullOrEmpty(measureType))
						{
							builder.AppendFormat(ResourceStrings.Lookup(107574), measureType);
						}
						if (!string.IsNullOrEmpty(measure))
						{
							builder.AppendFormat(ResourceStrings.Lookup(107574), measure);
						}
						if (!string.IsNullOrEmpty(qty))
						{
							builder.AppendFormat(ResourceStrings.Lookup(107571), qty);
						}
						if (!string.IsNullOrEmpty(description))
						{
							builder.AppendFormat(ResourceStrings.Lookup(107567), description);
						}
						// Always adds a line, even an empty one, if all four parts were missing.
						ingredients.Add(builder.ToString());
					}
				}
			}
			return ImportedCount;
		}
		/// <summary>
		/// The base format has no picture storage, so every image reference gives null.
		/// </summary>
		protected virtual byte[] ParseImage(string fileName)
		{
			return null;
		}
		/// <summary>
		/// Returns null for null, blank or either of two fixed values. Otherwise it splits on ':'.
		/// With exactly two parts, such as "1:30", each part is formatted unless it equals its own
		/// fixed value, and a separator goes between them when both appear. Any other number of
		/// parts gives an empty string, not null.
		/// </summary>
		private string ParseTime(string value)
		{
			if (value == null)
			{
				return null;
			}
			string text = value.Trim();
			if (text.Length == 0 || text == ResourceStrings.Lookup(114016) || text == ResourceStrings.Lookup(113931))
			{
				return null;
			}
			StringBuilder stringBuilder = new StringBuilder();
			string[] array = text.Split(':', StringSplitOptions.None);
			if (array.Length == 2)
			{
				string text2 = array[0];
				string text3 = array[1];
				if (text2 != ResourceStrings.Lookup(114153))
				{
					stringBuilder.AppendFormat(ResourceStrings.Lookup(114151), text2);
				}
				if (text3 != ResourceStrings.Lookup(111236))
				{
					if (stringBuilder.Length > 0)
					{
						stringBuilder.Append(ResourceStrings.Lookup(111267));
					}
					stringBuilder.AppendFormat(ResourceStrings.Lookup(111265), text3);
				}
			}
			return stringBuilder.ToString();
		}
		/// <summary>
		/// Builds the Recipe4 only after the cancellation and limit checks. This keeps a cancelled
		/// or over-limit import from creating anything.
		/// </summary>
		private void FinishRecipe(Dictionary<string, string> fields, List<string> ingredients, List<string> directions, List<string> categories, byte[] image)
		{
			this.ThrowIfCancelled();
			this.CheckLimit(1);
			Recipe4 recipe = new Recipe4();
			recipe.Name = DictionaryExtensions.GetValueOrNull(fields, ResourceStrings.Lookup(110972));
			recipe.Ingredients = string.Join(ResourceStrings.Lookup(110876), ingredients);
			recipe.Directions = string.Join(ResourceStrings.Lookup(110874), directions).Trim();
			recipe.Notes = DictionaryExtensions.GetValueOrNull(fields, ResourceStrings.Lookup(110873));
			recipe.Servings = DictionaryExtensions.GetValueOrNull(fields, ResourceStrings.Lookup(110867));
			recipe.PrepTime = DictionaryExtensions.GetValueOrNull(fields, ResourceStrings.Lookup(110856));
			recipe.TotalTime = DictionaryExtensions.GetValueOrNull(fields, ResourceStrings.Lookup(110886));
			recipe.Source = DictionaryExtensions.GetValueOrNull(fields, ResourceStrings.Lookup(110995));
			recipe.SourceUrl = DictionaryExtensions.GetValueOrNull(fields, ResourceStrings.Lookup(110986));
			recipe.ImageUrl = DictionaryExtensions.GetValueOrNull(fields, ResourceStrings.Lookup(110977));
			recipe.NutritionalInfo = DictionaryExtensions.GetValueOrNull(fields, ResourceStrings.Lookup(111031));
			// The picture, when present, is added with the last flag false; the XML parser passes
			// true.
			List<RecipePhoto> list = new List<RecipePhoto>();
			if (image != null)
			{
				this.AddImage(image, recipe, list, ImageService.ExifOrientation.Normal, false);
			}
			// Category strings are assigned exactly as read, without trimming or filtering out
			// empty values.
			foreach (string category in categories)
			{
				this.AssignCategory(category, recipe);
			}
			this.SaveImages(list);
			this.NormalizeRecipe(recipe, true);
		}
	}
	/// <summary>
	/// Parses plain-text recipes line by line. A start line, matched by RecipeStartRegex, begins
	/// each recipe, and prefixed lines switch between sections.
	/// </summary>
	class TextRecipeParser : RecipeImporter
	{
		static System.Text.RegularExpressions.Regex RecipeStartRegex = new System.Text.RegularExpressions.Regex(ResourceStrings.Lookup(15013));
		static System.Text.RegularExpressions.Regex YieldRegex = new System.Text.RegularExpressions.Regex(ResourceStrings.Lookup(14714));
		/// <summary>
		/// parserState reuses RecipeSortField values as section markers. Name takes the next
		/// non-empty line as the title, Title collects ingredients, Description collects
		/// directions, and Categories and Notes collect their lists. The input must open with a
		/// start line, because the dictionary and lists are null until one is seen.
		/// </summary>
		public override int Parse(System.IO.Stream stream)
		{
			RecipeSortField parserState = RecipeSortField.None;
			Dictionary<string, string> recipe = null;
			List<string> ingredients = null, directions = null, categories = null, notes = null;

			foreach (string l in StreamExtensions.ReadLines(stream, null))
			{
				string line = l.Trim();

				if (RecipeStartRegex.Match(line).Success)
				{
					// Save off the old recipe if present
					if (recipe != null)
					{
						// A recipe has no end marker, so the previous one is finished when the
						// next start line is found.
						FinishRecipe(recipe, ingredients, directions, notes, categories);
						ImportedCount++;
					}

					recipe = new Dictionary<string, string>();
					directions = new List<string>();
					ingredients = new List<string>();
					categories = new List<string>();
					notes = new List<string>();
					parserState = RecipeSortField.Name;
				}
				else if (line.StartsWith(ResourceStrings.Lookup(15666)))
				{
					// A regex strips the prefix and the rest of the line is stored under a fixed
					// key.
					string tt = System.Text.RegularExpressions.Regex.Replace(line, ResourceStrings.Lookup(15811), "");
					recipe[ResourceStrings.Lookup(15861)] = tt;
				}
				else if (line.StartsWith(ResourceStrings.Lookup(15852)))
				{
					// Group 1 holds the amount and group 2 the unit. A group that did not match
					// gives an empty string rather than null, so the length check and
					// ParseYieldUnit filter it out.
					System.Text.RegularExpressions.Match m = YieldRegex.Match(line);
					if (m.Success)
					{
						string yield = m.Groups[1].Value;
						string yieldUnit = m.Groups[2].Value;

						if (yield != null)
						{
							string d = yield.Trim();
							if (d.Length > 0)
							{
								recipe[ResourceStrings.Lookup(15787)] = string.Format(ResourceStrings.Lookup(15776), d);
							}
						}
						if (yieldUnit != null)
						{
							string d = ParseYieldUnit(yieldUnit);
							if (d != null)
							{
								recipe[ResourceStrings.Lookup(15445)] = d;
							}
						}
					}
				}
				else if (line.StartsWith(ResourceStrings.Lookup(15435)) || (line.Length == 0 && parserState == RecipeSortField.Title))
				{
					// Either a fixed prefix or the first blank line after the ingredients moves
					// the parser into the directions.
					parserState = RecipeSortField.Description;
				}
				else if (line.StartsWith(ResourceStrings.Lookup(15487)) && line.Contains(ResourceStrings.Lookup(15478)))
				{
					// A header line that has both the prefix and the marker text starts the
					// ingredient section.
					parserState = RecipeSortField.Title;
				}
				else if (line.StartsWith(ResourceStrings.Lookup(15383)))
				{
					parserState = RecipeSortField.Categories;
					// The prefix is removed and the rest of the line is split into categories.
					// Later lines in this state add more categories.
					foreach (string s in System.Text.RegularExpressions.Regex.Split(System.Text.RegularExpressions.Regex.Replace(line, ResourceStrings.Lookup(15370), ""), ResourceStrings.Lookup(15421)))
						categories.Add(s);
				}
				else if (line.StartsWith(ResourceStrings.Lookup(15412)))
				{
					parserState = RecipeSortField.Notes;
					string n = System.Text.RegularExpressions.Regex.Replace(line, ResourceStrings.Lookup(15406), "");
					notes.Add(n);
				}
				else
				{
					// Lines with either of two prefixes are ignored in every state, but only when
					// no branch above matched them.
					if (line.StartsWith(ResourceStrings.Lookup(15396)) || line.StartsWith(ResourceStrings.Lookup(15392)))
					{
						continue;
					}
					if (parserState == RecipeSortField.Description)
					{
						// Directions keep the untrimmed line so that indentation survives. A blank
						// line is replaced by a fixed string so that paragraph breaks are kept
						// after joining.
						if (l.Length > 0)
						{
							directions.Add(l);
						}
						else
						{
							directions.Add(ResourceStrings.Lookup(15570));
						}
					}
					else if (parserState == RecipeSortField.Title && line.Length > 0)
					{
						// Each non-empty ingredient line is rewritten by a regex replacement
						// before it is stored.
						string st = System.Text.RegularExpressions.Regex.Replace(line, ResourceStrings.Lookup(15611), ResourceStrings.Lookup(15606));
						ingredients.Add(st);
					}
					else if (parserState == RecipeSortField.Name && line.Length > 0)
					{
						recipe[ResourceStrings.Lookup(15604)] = line;
					}
					else if (parserState == RecipeSortField.Categories && line.Length > 0)
					{
						foreach (string s in System.Text.RegularExpressions.Regex.Split(line, ResourceStrings.Lookup(15421)))
							categories.Add(s);
					}
					else if (parserState == RecipeSortField.Notes && line.Length > 0)
					{
						notes.Add(line);
					}
				}
			}

			// The last recipe in the stream has no following start line, so it is finished here.
			if (recipe != null)
			{
				FinishRecipe(recipe, ingredients, directions, notes, categories);
				ImportedCount++;
			}

			return ImportedCount;
		}
		/// <summary>
		/// Returns null for an empty value or a fixed value. Otherwise it splits on ':' and, when
		/// there are exactly two parts, formats the first unless it equals a fixed string. The
		/// second part is replaced by that fixed string when it equals another value, and is then
		/// formatted. Any other number of parts gives an empty string.
		/// </summary>
		string ParseYieldUnit(string value)
		{
			string text = value.Trim();
			if (text.Length == 0 || text.Equals(ResourceStrings.Lookup(15275)))
			{
				return null;
			}
			StringBuilder stringBuilder = new StringBuilder();
			string[] array = text.Split(':', StringSplitOptions.None);
			if (array.Length == 2)
			{
				string text2 = array[0];
				string text3 = array[1];
				if (!text2.Equals(ResourceStrings.Lookup(15045)))
				{
					stringBuilder.AppendFormat(ResourceStrings.Lookup(15043), text2);
				}
				// The separator is added whenever the first part was written, because the second
				// part is always written after it.
				if (stringBuilder.Length > 0)
				{
					stringBuilder.Append(ResourceStrings.Lookup(15098));
				}
				if (text3.Equals(ResourceStrings.Lookup(15096)))
				{
					text3 = ResourceStrings.Lookup(15045);
				}
				stringBuilder.AppendFormat(ResourceStrings.Lookup(15087), text3);
			}
			return stringBuilder.ToString();
		}
		private void FinishRecipe(Dictionary<string, string> fields, List<string> ingredients, List<string> directions, List<string> notes, List<string> categories)
		{
			this.ThrowIfCancelled();
			this.CheckLimit(1);
			Recipe4 recipe = new Recipe4();
			recipe.Name = DictionaryExtensions.GetValueOrNull(fields, ResourceStrings.Lookup(14982));
			recipe.Ingredients = string.Join(ResourceStrings.Lookup(14979), ingredients);
			// Directions are joined with no separator, so line breaks must already be in the
			// entries. The result is trimmed.
			recipe.Directions = string.Join("", directions).Trim();
			recipe.Notes = string.Join(ResourceStrings.Lookup(14977), notes).Trim();
			recipe.Servings = DictionaryExtensions.GetValueOrNull(fields, ResourceStrings.Lookup(15039));
			recipe.PrepTime = DictionaryExtensions.GetValueOrNull(fields, ResourceStrings.Lookup(15028));
			recipe.Source = DictionaryExtensions.GetValueOrNull(fields, ResourceStrings.Lookup(15018));
			foreach (string category in categories)
			{
				this.AssignCategory(category, recipe);
			}
			this.NormalizeRecipe(recipe, true);
		}
	}
	/// <summary>
	/// Reads a zip of files in the dictionary-based XML format and resolves picture references to
	/// other entries in the same archive.
	/// </summary>
	class ZipTextRecipeParser : RecipeDictParser
	{
		private System.IO.Compression.ZipArchive archive;

		public override int Parse(System.IO.Stream stream)
		{
			// Entry names are decoded with a fixed encoding. The archive is stored in the field so
			// that ParseImage can reach it during each ParseRecipes call.
			using (archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read, false, System.Text.Encoding.GetEncoding(ResourceStrings.Lookup(14607))))
			{
				foreach (System.IO.Compression.ZipArchiveEntry zae in archive.Entries)
				{
					// Only entries whose lower-cased name ends with a fixed suffix are parsed.
					// Each one adds to the shared ImportedCount.
					if (zae.Name.ToLower().EndsWith(ResourceStrings.Lookup(14594)))
					{
						using (System.IO.Stream afm = zae.Open())
						{
							ParseRecipes(afm);
						}
					}
				}
				// Returned while the archive is still open, so it is the total across all parsed
				// entries.
				return ImportedCount;
			}
		}
		/// <summary>
		/// Returns null for an empty name. Any failure, including a name that is not in the archive
		/// (GetEntry then returns null), is logged and gives null, so a bad picture reference never
		/// stops the recipe import.
		/// </summary>
		protected override byte[] ParseImage(string fileName)
		{
			byte[] data;
			try
			{
				if (string.IsNullOrEmpty(fileName))
				{
					data = null;
					return data;
				}
				using (Stream entryStream = archive.GetEntry(fileName).Open())
				{
					data = StreamExtensions.ToByteArray(entryStream);
				}
			}
			catch (Exception e)
			{
				TraceLog.LogError(ResourceStrings.Lookup(14652), e);
				data = null;
			}
			return data;
		}
	}
}
