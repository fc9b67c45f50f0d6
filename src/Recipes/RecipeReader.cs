/*
 * Chooses a parser for an import file from the selected recipe source and the file's extension,
 * runs it, and reports how many recipes were imported and skipped. SourceExtensions gives each
 * source a display title and a list of domain strings. From these it builds descriptions and a
 * combined summary, and it finds the sources that list a given domain. RecipeReader holds the
 * cancellation token, progress reporter, target cookbook and strict flag, and copies them onto the
 * chosen parser before calling Parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Recipes;

public static class SourceExtensions
{
	/// <summary>
	/// Any value outside the declared members gets null.
	/// </summary>
	public static string GetTitle(this RecipeReader.RecipeSource source)
	{
		return source switch
		{
			RecipeReader.RecipeSource.Paprika => ResourceStrings.Lookup(14031), 
			RecipeReader.RecipeSource.RecipeBox => ResourceStrings.Lookup(14071), 
			RecipeReader.RecipeSource.MealMaster => ResourceStrings.Lookup(14058), 
			RecipeReader.RecipeSource.Html => ResourceStrings.Lookup(14049), 
			RecipeReader.RecipeSource.RecipeKeeper => ResourceStrings.Lookup(13973), 
			RecipeReader.RecipeSource.MasterCook => ResourceStrings.Lookup(14074), 
			RecipeReader.RecipeSource.Cookn => ResourceStrings.Lookup(13958), 
			RecipeReader.RecipeSource.LivingCookbook => ResourceStrings.Lookup(13953), 
			RecipeReader.RecipeSource.MyCookbook => ResourceStrings.Lookup(14001), 
			_ => null, 
		};
	}

	/// <summary>
	/// Sources can share an entry; the same looked-up string is listed under both Html and
	/// RecipeKeeper. Undefined values get an empty array rather than null.
	/// </summary>
	public static string[] GetDomains(this RecipeReader.RecipeSource source)
	{
		return source switch
		{
			RecipeReader.RecipeSource.Paprika => [ResourceStrings.Lookup(13989), ResourceStrings.Lookup(13650)], 
			RecipeReader.RecipeSource.RecipeBox => [ResourceStrings.Lookup(13690), ResourceStrings.Lookup(13686), ResourceStrings.Lookup(13682)], 
			RecipeReader.RecipeSource.MealMaster => [ResourceStrings.Lookup(13678)], 
			RecipeReader.RecipeSource.Html => [ResourceStrings.Lookup(13674), ResourceStrings.Lookup(13670)], 
			RecipeReader.RecipeSource.RecipeKeeper => [ResourceStrings.Lookup(13674)], 
			RecipeReader.RecipeSource.MasterCook => [ResourceStrings.Lookup(13637), ResourceStrings.Lookup(13633)], 
			RecipeReader.RecipeSource.Cookn => [ResourceStrings.Lookup(13669)], 
			RecipeReader.RecipeSource.LivingCookbook => [ResourceStrings.Lookup(13665), ResourceStrings.Lookup(13597)], 
			RecipeReader.RecipeSource.MyCookbook => [ResourceStrings.Lookup(13590)], 
			_ => [], 
		};
	}

	public static string GetDescription(this RecipeReader.RecipeSource source)
	{
		string title = source.GetTitle();
		string[] domains = source.GetDomains();
		// Builds the title, then a separator, then each domain with its prefix, joined. A source
		// with no domains gives just the title and the separator.
		return title + ResourceStrings.Lookup(13584) + string.Join(ResourceStrings.Lookup(13586), domains.Select((string domain) => ResourceStrings.Lookup(12726) + domain));
	}

	public static List<RecipeReader.RecipeSource> GetSourcesWithName(string name)
	{
		// Uses an exact, case-sensitive match against each domain list. Because Html and
		// RecipeKeeper share an entry, that name returns both, in enum value order.
		return (from source in SourceExtensions.AllSources
			where source.GetDomains().Contains(name)
			select source).ToList();
	}

	/// <summary>
	/// Built fresh on each access and ordered by enum value, so Cookn comes first.
	/// </summary>
	public static List<RecipeReader.RecipeSource> AllSources => Enum.GetValues(typeof(RecipeReader.RecipeSource)).Cast<RecipeReader.RecipeSource>().ToList();

	/// <summary>
	/// Recomputed on every access: all descriptions are joined, then every domain of every source
	/// follows with its own prefix. A domain listed by two sources appears twice.
	/// </summary>
	public static string Summary => string.Join(ResourceStrings.Lookup(13572), AllSources.Select((RecipeReader.RecipeSource source) => source.GetDescription())) + ResourceStrings.Lookup(12684) + string.Join(ResourceStrings.Lookup(13563), AllSources.SelectMany((RecipeReader.RecipeSource source) => source.GetDomains().Select((string domain) => ResourceStrings.Lookup(12725) + domain)));
}

public class RecipeReader
{
	/// <summary>
	/// Declaration order sets the numeric values, and with them the order of AllSources and
	/// Summary.
	/// </summary>
	public enum RecipeSource
	{
		Cookn,
		RecipeKeeper,
		LivingCookbook,
		RecipeBox,
		MealMaster,
		Paprika,
		Html,
		MasterCook,
		MyCookbook
	}

	private RecipeImporter.IImportProgress progress;

	private CancellationToken cancellation;

	private Paprika.Shared.Models.Cookbook cookbook;

	private bool strictMode;

	/// <summary>
	/// Holds the progress reporter that ReadRecipe copies onto the parser's ProgressReporter.
	/// </summary>
	public RecipeImporter.IImportProgress Options
	{
		get
		{
			return progress;
		}
		set
		{
			progress = value;
		}
	}

	public CancellationToken Cancellation
	{
		get
		{
			return cancellation;
		}
		set
		{
			cancellation = value;
		}
	}

	/// <summary>
	/// Copied onto the parser only when non-null, so null leaves the parser's own value in place.
	/// </summary>
	public Paprika.Shared.Models.Cookbook Cookbook
	{
		get
		{
			return cookbook;
		}
		set
		{
			cookbook = value;
		}
	}

	/// <summary>
	/// Has an effect only when the chosen parser is a JsonRecipeParser, where it sets
	/// ImportsCookbook.
	/// </summary>
	public bool StrictMode
	{
		get
		{
			return strictMode;
		}
		set
		{
			strictMode = value;
		}
	}

	/// <summary>
	/// Opens the file read-only and closes it whether parsing returns or throws. Only the file name
	/// is passed on, for extension matching.
	/// </summary>
	public (int imported, int skipped) ReadRecipe(string path, RecipeSource source)
	{
		using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read);
		string fileName = Path.GetFileName(path);
		return ReadRecipe(stream, fileName, source);
	}

	public (int imported, int skipped) ReadRecipe(Stream stream, string fileName, RecipeSource source)
	{
		RecipeImporter importer = null;
		// Some formats are read in Windows code pages, which .NET serves only through this provider.
		System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
		// Gives the extension in lower case without its dot: "Recipes.ZIP" gives "zip", and a name
		// with no extension gives an empty string.
		string extension = Path.GetExtension(fileName).ToLower().TrimStart('.');
		// Some sources take one parser regardless of extension. Others match fixed extensions and
		// leave importer null for anything else.
		switch (source)
		{
		case RecipeSource.Paprika:
			if (extension == ResourceStrings.Lookup(13486))
			{
				// Under Paprika, a file with this extension is checked for the archive signature,
				// so it may hold either an archive or plain JSON.
				if (IsZipArchive(stream))
				{
					importer = new ZipRecipeParser3();
				}
				else
				{
					importer = new JsonRecipeParser();
				}
			}
			else if (extension == ResourceStrings.Lookup(13143))
			{
				importer = new ZipRecipeParser3();
			}
			break;
		case RecipeSource.RecipeBox:
			if (extension == ResourceStrings.Lookup(13183))
			{
				importer = new RecipeDictParser();
			}
			else if (extension == ResourceStrings.Lookup(13179))
			{
				importer = new TextRecipeParser();
			}
			else if (extension == ResourceStrings.Lookup(13175))
			{
				importer = new ZipTextRecipeParser();
			}
			break;
		case RecipeSource.MasterCook:
			importer = new RecipeYamlParser();
			break;
		case RecipeSource.LivingCookbook:
			if (extension == ResourceStrings.Lookup(13171))
			{
				importer = new RecipeXmlParser();
			}
			else if (extension == ResourceStrings.Lookup(13167))
			{
				importer = new ZipRecipeParser2();
			}
			break;
		case RecipeSource.MealMaster:
			importer = new TextRecipeParser2();
			break;
		case RecipeSource.Cookn:
			importer = new ZipRecipeParser();
			break;
		case RecipeSource.Html:
			if (extension == ResourceStrings.Lookup(13160))
			{
				importer = new SqliteRecipeParser();
			}
			else if (extension == ResourceStrings.Lookup(12812))
			{
				importer = new TextRecipeParser3();
			}
			break;
		case RecipeSource.RecipeKeeper:
			importer = new HtmlRecipeParser();
			break;
		case RecipeSource.MyCookbook:
			importer = new ZipXmlParser();
			break;
		}
		// Settings are copied before Parse so the parser sees cancellation and progress from its
		// first step.
		if (importer != null)
		{
			importer.CancelToken = Cancellation;
			importer.ProgressReporter = Options;
			if (Cookbook != null)
			{
				importer.Cookbook = Cookbook;
			}
			if (StrictMode && importer is JsonRecipeParser jsonParser)
			{
				jsonParser.ImportsCookbook = true;
			}
			importer.Parse(stream);
			// The parser's FailedCount is reported as skipped.
			return (imported: importer.ImportedCount, skipped: importer.FailedCount);
		}
		// Reached when no parser matched the source and extension.
		throw new Exception(Strings.PinterestText);
	}

	private bool IsZipArchive(Stream stream)
	{
		// A stream that cannot seek cannot be rewound after peeking, so it counts as not an
		// archive and Paprika falls back to the JSON parser.
		if (!stream.CanSeek)
		{
			return false;
		}
		// The stream's first four bytes must equal these to count as an archive.
		byte[] signature = new byte[4] { 80, 75, 3, 4 };
		byte[] header = new byte[4];
		if (stream.Read(header, 0, header.Length) != header.Length)
		{
			return false;
		}
		// Rewinds so the chosen parser reads from the start.
		stream.Seek(0L, SeekOrigin.Begin);
		return header.SequenceEqual(signature);
	}
}
