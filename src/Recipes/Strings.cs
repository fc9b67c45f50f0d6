/*
 * Turns string keys into user-interface text in the current thread's UI language. Translations
 * come from XML resources that are parsed once per culture and kept in a static cache. Localize is
 * the single path for every lookup: it strips an optional key prefix, tries the active language's
 * dictionary, falls back to a fixed default culture, and as a last resort logs and returns the key
 * itself. LoadCultureStrings fills CultureCache on demand, but only for names listed in
 * SupportedCultures. The many properties and the Format helpers are thin wrappers that hand fixed
 * keys to Localize, and FormatPlural adds a plural-category choice and string.Format on top.
 */
using System;
using System.Collections.Generic;

namespace Recipes;

/// <summary>
/// Holds no instance state: every member is static and shares CultureCache and SupportedCultures,
/// so an instance offers nothing beyond the static members. All the text-returning properties go
/// through Localize and so share its prefix handling and three-tier fallback.
/// </summary>
public class Strings
{
	/// <summary>
	/// Resolves a key in three tiers: the active culture, then the default culture named by
	/// Lookup(61305), then the key itself. Example: if the UI language is not the default and its
	/// file lacks the key but the default file has it, the default text is returned. If neither
	/// file has it, an error is logged and the stripped key comes back. The key must not be null,
	/// because StartsWith is called on it first. For any non-null key the result is non-null, so
	/// callers can display it directly.
	/// </summary>
	public static string Localize(string key)
	{
		// Read from the calling thread on every call, so a change to CurrentUICulture takes effect
		// on the next lookup. A background thread with a different UI culture gets text in its own
		// language. Only the two-letter language part is used, so regional variants of one
		// language share a single dictionary.
		string active = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
		// Remembers whether the key carried the prefix, so the prefix can be put back on a
		// default-culture result at the end.
		bool flag = key.StartsWith(ResourceStrings.Lookup(61251));
		if (flag)
		{
			// Replace removes every occurrence of the prefix text, not only the leading one: with
			// prefix P, the key PaPb becomes ab. The stripped key is what gets looked up, logged
			// and, on a total miss, returned.
			key = key.Replace(ResourceStrings.Lookup(61251), "");
		}
		// When the active language already is the default culture, this branch is skipped so the
		// same dictionary is not searched twice. The default-culture lookup below is then the only
		// one.
		if (active != ResourceStrings.Lookup(61305))
		{
			// Null here means the language is not in SupportedCultures or its resource could not
			// be obtained; either way control falls through to the default culture.
			Dictionary<string, string> xmlDictionaryFromACulture = LoadCultureStrings(active);
			if (xmlDictionaryFromACulture != null)
			{
				// A null result means this culture's file has no entry for the stripped key, which
				// also sends control on to the default culture.
				string text = DictionaryExtensions.GetValueOrNull<string, string>(xmlDictionaryFromACulture, key);
				if (text != null)
				{
					// A hit in the active culture is returned exactly as stored; the prefix
					// removed earlier is not added back on this path.
					return text;
				}
			}
		}
		// Default-culture lookup, reached when the active language is the default, is unsupported,
		// failed to load or lacks the key.
		string text2 = DictionaryExtensions.GetValueOrNull<string, string>(LoadCultureStrings(ResourceStrings.Lookup(61305)), key);
		if (text2 == null)
		{
			// The message is the key framed by two fixed pieces. It is written on every miss,
			// because misses are not remembered anywhere.
			TraceLog.LogError(ResourceStrings.Lookup(61184) + key + ResourceStrings.Lookup(61433));
			// Returning the stripped key gives the caller a usable non-null string; the prefix is
			// not restored here even if the original key had it.
			return key;
		}
		if (flag)
		{
			// Restores the prefix stripped at the start, so a prefixed key yields prefixed text
			// when the text comes from the default culture.
			text2 = ResourceStrings.Lookup(61251) + text2;
		}
		return text2;
	}

	/// <summary>
	/// Returns the key-to-text dictionary for a culture name, or null if the name is unsupported or
	/// its resource is absent. Loaded dictionaries stay cached for the rest of the process. Null
	/// results are not cached, so a missing culture is checked again on every call.
	/// </summary>
	private static Dictionary<string, string> LoadCultureStrings(string cultureName)
	{
		// The cache is consulted before SupportedCultures, so a culture that has already loaded
		// skips both the list check and the XML parse.
		Dictionary<string, string> text = DictionaryExtensions.GetValueOrNull<string, Dictionary<string, string>>(CultureCache, cultureName);
		if (text != null)
		{
			return text;
		}
		// List.Contains uses the default string comparer, so the match is exact and
		// case-sensitive. An unlisted name is refused before any resource access.
		if (!SupportedCultures.Contains(cultureName))
		{
			return null;
		}
		// Reading Application.Current forces the Application type's static initialization before
		// the resource URI below is built; the value itself is discarded.
		_ = System.Windows.Application.Current;
		// The URI is the culture name placed between a fixed prefix and a fixed suffix, so each
		// supported language needs one resource at exactly that path: culture xx maps to prefix +
		// xx + suffix.
		System.Windows.Resources.StreamResourceInfo resourceStream = System.Windows.Application.GetResourceStream(new System.Uri(ResourceStrings.Lookup(61348) + cultureName + ResourceStrings.Lookup(61032)));
		if (resourceStream != null)
		{
			// The dictionary is filled completely before it is stored, so CultureCache never holds
			// a half-read culture. If parsing throws, nothing is cached and the next lookup tries
			// again.
			text = new Dictionary<string, string>();
			// The nested usings close both the reader and the underlying stream, including when
			// parsing throws partway.
			using (System.IO.Stream stream = resourceStream.Stream)
			{
				using (System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(stream))
				{
					// Walks every node of the document in order. Only the matching elements
					// selected below contribute entries, so the file may contain any other
					// structure around them.
					while (xmlReader.Read())
					{
						// Skips anything that is not a start element with the expected name, such
						// as the XML declaration, whitespace, end tags and elements with other
						// names.
						if (xmlReader.NodeType != System.Xml.XmlNodeType.Element || xmlReader.Name != ResourceStrings.Lookup(61029))
						{
							continue;
						}
						// The key comes from a named attribute on the element; the element's
						// content supplies the text.
						string attribute = xmlReader.GetAttribute(ResourceStrings.Lookup(60948));
						// Advances one node, so Value below is read from the node that follows the
						// element start, normally its text content.
						xmlReader.Read();
						string value = xmlReader.Value;
						// The two replacements run in order, so the second one also sees text
						// produced by the first: if the first turned A into B and the second
						// turned B into C, an A in the file would end up as C. Assigning through
						// the indexer means a key repeated in the file keeps its last value
						// instead of throwing.
						text[attribute] = value.Replace(ResourceStrings.Lookup(60945), ResourceStrings.Lookup(60940)).Replace(ResourceStrings.Lookup(60938), ResourceStrings.Lookup(60937));
					}
				}
			}
			// Stored under the requested name, which is the same key the cache check at the top of
			// this method uses.
			CultureCache[cultureName] = text;
			return text;
		}
		// A null resource leaves the cache untouched, so this path is retried on every lookup for
		// that culture.
		return null;
	}

	/// <summary>
	/// The localized value of a fixed key. FormatPlural passes it to PluralRules as the locale, so
	/// the plural rules in use follow whatever the active language's file stores for this key.
	/// </summary>
	public static string CurrentLocaleText => Localize(ResourceStrings.Lookup(58266));

	/// <summary>
	/// Picks one of three keys by the plural category of count, localizes that key and formats it.
	/// The category depends only on count, never on the other args, so callers must pass as count
	/// the number that decides the wording.
	/// </summary>
	private static string FormatPlural(long count, string firstKey, string secondKey, string otherKey, params object[] args)
	{
		string key;
		// Localize runs here for CurrentLocaleText and again below for the chosen key, so each
		// call makes two full lookups.
		switch (PluralRules.GetPluralCategory(count, CurrentLocaleText))
		{
		// The Clipboard category selects firstKey; only Clipboard and Messages get keys of their
		// own.
		case ShareTarget.Clipboard:
			key = firstKey;
			break;
		// The Messages category selects secondKey.
		case ShareTarget.Messages:
			key = secondKey;
			break;
		// Every other category value falls to otherKey, so otherKey is the form used whenever the
		// category is neither of the two above.
		default:
			key = otherKey;
			break;
		}
		// With no extra args, count alone fills {0}: FormatSingleCount(3) formats the chosen
		// template with a boxed long 3. When args are given they replace count entirely, so count
		// appears in the text only if the caller passes it again, as FormatPairCount does.
		return string.Format(Localize(key), (args.Length != 0) ? args : new object[1] { count });
	}

	/// <summary>
	/// count is widened to long for FormatPlural and, with no extra args, becomes the only format
	/// argument, {0}.
	/// </summary>
	public static string FormatSingleCount(int count)
	{
		return FormatPlural(count, ResourceStrings.Lookup(58295), ResourceStrings.Lookup(57936), ResourceStrings.Lookup(57968));
	}

	/// <summary>
	/// Passes first and count as {0} and {1}, while only count picks the plural form:
	/// FormatPairCount(2, 5) chooses the key by 5 and formats it with 2 and 5 in that order.
	/// </summary>
	public static string FormatPairCount(int first, int count)
	{
		return FormatPlural(count, ResourceStrings.Lookup(57871), ResourceStrings.Lookup(58068), ResourceStrings.Lookup(58102), first, count);
	}

	/// <summary>
	/// The single-count helpers from here on differ only in their three keys. All three templates
	/// in each set need {0}, because string.Format ignores unused arguments and the number would
	/// silently vanish from the text.
	/// </summary>
	public static string FormatCookbookCount(int count)
	{
		return FormatPlural(count, ResourceStrings.Lookup(58082), ResourceStrings.Lookup(58031), ResourceStrings.Lookup(57684));
	}

	public static string FormatRecipeCount(int count)
	{
		return FormatPlural(count, ResourceStrings.Lookup(57726), ResourceStrings.Lookup(57625), ResourceStrings.Lookup(57662));
	}

	/// <summary>
	/// Argument order is count then name, so templates use {0} for the number and {1} for name; the
	/// plural key is still chosen by count alone.
	/// </summary>
	public static string FormatNamedCount(int count, string name)
	{
		return FormatPlural(count, ResourceStrings.Lookup(57640), ResourceStrings.Lookup(57805), ResourceStrings.Lookup(57845), count, name);
	}

	public static string FormatImageCount(int count)
	{
		return FormatPlural(count, ResourceStrings.Lookup(57758), ResourceStrings.Lookup(57731), ResourceStrings.Lookup(57771));
	}

	public static string FormatStockCount(int count)
	{
		return FormatPlural(count, ResourceStrings.Lookup(57422), ResourceStrings.Lookup(57459), ResourceStrings.Lookup(57371));
	}

	/// <summary>
	/// Follows the same pattern as FormatCookbookCount but reads a different key triple, so the two
	/// helpers can word the same count differently.
	/// </summary>
	public static string NumCookbooks(int count)
	{
		return FormatPlural(count, ResourceStrings.Lookup(57348), ResourceStrings.Lookup(57388), ResourceStrings.Lookup(57563));
	}

	public static string FormatNoteCount(int count)
	{
		return FormatPlural(count, ResourceStrings.Lookup(57547), ResourceStrings.Lookup(57526), ResourceStrings.Lookup(57511));
	}

	/// <summary>
	/// As in FormatPairCount, first becomes {0} and count {1}, and count alone decides which of the
	/// three keys is localized.
	/// </summary>
	public static string FormatCategoryCount(int first, int count)
	{
		return FormatPlural(count, ResourceStrings.Lookup(65369), ResourceStrings.Lookup(65405), ResourceStrings.Lookup(7988), first, count);
	}

	public static string FormatServingCount(int count)
	{
		return FormatPlural(count, ResourceStrings.Lookup(5708), ResourceStrings.Lookup(11174), ResourceStrings.Lookup(10841));
	}

	/// <summary>
	/// A template that uses only {1} still receives first as an argument; string.Format accepts the
	/// surplus argument without complaint.
	/// </summary>
	public static string FormatTimeCount(int first, int count)
	{
		return FormatPlural(count, ResourceStrings.Lookup(10540), ResourceStrings.Lookup(10643), ResourceStrings.Lookup(10682), first, count);
	}

	public static string FormatRatingCount(int count)
	{
		return FormatPlural(count, ResourceStrings.Lookup(10253), ResourceStrings.Lookup(10290), ResourceStrings.Lookup(10278));
	}

	public static string FormatDateCount(int count)
	{
		return FormatPlural(count, ResourceStrings.Lookup(9516), ResourceStrings.Lookup(9686), ResourceStrings.Lookup(9675));
	}

	public static string FormatEmailCount(int count)
	{
		return FormatPlural(count, ResourceStrings.Lookup(9716), ResourceStrings.Lookup(9066), ResourceStrings.Lookup(8988));
	}

	public static string FormatLinkCount(int count)
	{
		return FormatPlural(count, ResourceStrings.Lookup(8973), ResourceStrings.Lookup(9181), ResourceStrings.Lookup(9196));
	}

	public static string FormatThumbnailCount(int count)
	{
		return FormatPlural(count, ResourceStrings.Lookup(24313), ResourceStrings.Lookup(24290), ResourceStrings.Lookup(28630));
	}

	public static string FormatPhotoCount(int count)
	{
		return FormatPlural(count, ResourceStrings.Lookup(28615), ResourceStrings.Lookup(28556), ResourceStrings.Lookup(28604));
	}

	public static string FormatSourceCount(int count)
	{
		return FormatPlural(count, ResourceStrings.Lookup(28587), ResourceStrings.Lookup(31018), ResourceStrings.Lookup(31197));
	}

	/// <summary>
	/// Which of the three keys a given count selects is decided by PluralRules for the current
	/// CurrentLocaleText, not by this class.
	/// </summary>
	public static string FormatDifficultyCount(int count)
	{
		return FormatPlural(count, ResourceStrings.Lookup(117100), ResourceStrings.Lookup(116437), ResourceStrings.Lookup(116477));
	}

	public static string FormatQuantityCount(int count)
	{
		return FormatPlural(count, ResourceStrings.Lookup(116459), ResourceStrings.Lookup(116397), ResourceStrings.Lookup(116209));
	}

	public static string FormatUnitCount(int count)
	{
		return FormatPlural(count, ResourceStrings.Lookup(116119), ResourceStrings.Lookup(116141), ResourceStrings.Lookup(115784));
	}

	/// <summary>
	/// Last of the counted helpers. As with the rest, a translation lacking its placeholder drops
	/// the number rather than failing.
	/// </summary>
	public static string FormatTotalCount(int count)
	{
		return FormatPlural(count, ResourceStrings.Lookup(125462), ResourceStrings.Lookup(125216), ResourceStrings.Lookup(125367));
	}

	/// <summary>
	/// A plain lookup with nothing appended, unlike the five properties that follow it.
	/// </summary>
	public static string ColumnHeaderText => Localize(ResourceStrings.Lookup(125014));

	/// <summary>
	/// The suffix is concatenated after localization, so it is the same in every language and is
	/// appended even when Localize falls back to returning the raw key.
	/// </summary>
	public static string PromptText => Localize(ResourceStrings.Lookup(125005)) + ResourceStrings.Lookup(124993);

	/// <summary>
	/// Same shape as PromptText: localized text followed by a fixed tail that no translation file
	/// can change.
	/// </summary>
	public static string PromptLabelText => Localize(ResourceStrings.Lookup(125053)) + ResourceStrings.Lookup(125044);

	public static string ButtonText => Localize(ResourceStrings.Lookup(125144)) + ResourceStrings.Lookup(125139);

	public static string ConfirmText => Localize(ResourceStrings.Lookup(125135)) + ResourceStrings.Lookup(125182);

	public static string WarningText => Localize(ResourceStrings.Lookup(125178)) + ResourceStrings.Lookup(125172);

	/// <summary>
	/// From here on, most properties are a single Localize call. Nothing raises a change
	/// notification, so a value that has already been read keeps the language it was read in.
	/// </summary>
	public static string ErrorText => Localize(ResourceStrings.Lookup(125170));

	public static string InfoText => Localize(ResourceStrings.Lookup(125164));

	public static string SuccessText => Localize(ResourceStrings.Lookup(125156));

	public static string MenuItemText => Localize(ResourceStrings.Lookup(125078));

	/// <summary>
	/// ToolTipText, TooltipText and TooltipHintText read three unrelated keys; the similar names
	/// share nothing at lookup time.
	/// </summary>
	public static string ToolTipText => Localize(ResourceStrings.Lookup(125070));

	public static string HeaderText => Localize(ResourceStrings.Lookup(125063));

	/// <summary>
	/// Each read repeats the prefix check and the dictionary lookups, so code that reads a label
	/// many times in a loop can hold the result in a local.
	/// </summary>
	public static string AddCookbook => Localize(ResourceStrings.Lookup(125115));

	/// <summary>
	/// The key text comes from ResourceStrings.Lookup, not from the property name, so renaming a
	/// property here leaves its output unchanged. The numbers in the ExtraText names likewise have
	/// no link to the keys they read.
	/// </summary>
	public static string ExtraText1 => Localize(ResourceStrings.Lookup(125103));

	public static string ExtraText2 => Localize(ResourceStrings.Lookup(124766));

	public static string ExtraText3 => Localize(ResourceStrings.Lookup(124784));

	public static string ExtraText4 => Localize(ResourceStrings.Lookup(124686));

	public static string ExtraText5 => Localize(ResourceStrings.Lookup(124674));

	public static string ExtraText6 => Localize(ResourceStrings.Lookup(124800));

	public static string ExtraText7 => Localize(ResourceStrings.Lookup(124318));

	public static string ExtraText8 => Localize(ResourceStrings.Lookup(123480));

	public static string ExtraText9 => Localize(ResourceStrings.Lookup(123475));

	public static string ExtraText10 => Localize(ResourceStrings.Lookup(123496));

	public static string ExtraText11 => Localize(ResourceStrings.Lookup(123493));

	public static string ExtraText12 => Localize(ResourceStrings.Lookup(123419));

	public static string ExtraText13 => Localize(ResourceStrings.Lookup(123407));

	public static string ExtraText14 => Localize(ResourceStrings.Lookup(123395));

	public static string ExtraText15 => Localize(ResourceStrings.Lookup(123448));

	public static string ExtraText16 => Localize(ResourceStrings.Lookup(123436));

	public static string ExtraText17 => Localize(ResourceStrings.Lookup(123144));

	/// <summary>
	/// A key missing from both the active and the default files makes a property return the key
	/// string and log an error on every read.
	/// </summary>
	public static string FooterText => Localize(ResourceStrings.Lookup(72588));

	public static string TitleBarText => Localize(ResourceStrings.Lookup(70480));

	public static string StatusText => Localize(ResourceStrings.Lookup(70468));

	public static string DialogText => Localize(ResourceStrings.Lookup(70503));

	public static string FieldLabelText => Localize(ResourceStrings.Lookup(70422));

	public static string PlaceholderText => Localize(ResourceStrings.Lookup(77374));

	public static string EmptyStateText => Localize(ResourceStrings.Lookup(77520));

	public static string LoadingText => Localize(ResourceStrings.Lookup(77558));

	public static string SavedText => Localize(ResourceStrings.Lookup(77537));

	/// <summary>
	/// Short names such as Cook follow the same lookup path as the longer Text-suffixed properties;
	/// the naming style does not affect lookup.
	/// </summary>
	public static string Cook => Localize(ResourceStrings.Lookup(77458));

	public static string DeletedText => Localize(ResourceStrings.Lookup(82987));

	public static string CopiedText => Localize(ResourceStrings.Lookup(87962));

	public static string MovedText => Localize(ResourceStrings.Lookup(93303));

	public static string ImportedText => Localize(ResourceStrings.Lookup(93037));

	public static string ExportedText => Localize(ResourceStrings.Lookup(93033));

	public static string SharedText => Localize(ResourceStrings.Lookup(92942));

	public static string LinkedText => Localize(ResourceStrings.Lookup(92933));

	public static string UnlinkedText => Localize(ResourceStrings.Lookup(93061));

	public static string UpdatedText => Localize(ResourceStrings.Lookup(93112));

	public static string CreatedText => Localize(ResourceStrings.Lookup(93089));

	public static string RenamedText => Localize(ResourceStrings.Lookup(92797));

	public static string SortedText => Localize(ResourceStrings.Lookup(96656));

	public static string FilteredText => Localize(ResourceStrings.Lookup(96275));

	/// <summary>
	/// ExtraText18 and the later numbered ones sit among unrelated labels, but each still reads
	/// only its own fixed key.
	/// </summary>
	public static string ExtraText18 => Localize(ResourceStrings.Lookup(96314));

	public static string SelectedText => Localize(ResourceStrings.Lookup(96296));

	public static string HiddenText => Localize(ResourceStrings.Lookup(96510));

	public static string VisibleText => Localize(ResourceStrings.Lookup(96503));

	public static string ExtraText19 => Localize(ResourceStrings.Lookup(96486));

	public static string EnabledText => Localize(ResourceStrings.Lookup(96481));

	public static string DisabledText => Localize(ResourceStrings.Lookup(96396));

	public static string RequiredText => Localize(ResourceStrings.Lookup(96387));

	/// <summary>
	/// Gmail resolves through the same path as its neighbours; nothing in this class treats it
	/// specially.
	/// </summary>
	public static string Gmail => Localize(ResourceStrings.Lookup(95826));

	public static string OptionalText => Localize(ResourceStrings.Lookup(166163));

	public static string DefaultText => Localize(ResourceStrings.Lookup(166356));

	public static string PreferenceText => Localize(ResourceStrings.Lookup(169060));

	public static string SettingsText => Localize(ResourceStrings.Lookup(168645));

	public static string AboutText => Localize(ResourceStrings.Lookup(168698));

	public static string HelpText => Localize(ResourceStrings.Lookup(168688));

	public static string FeedbackText => Localize(ResourceStrings.Lookup(168583));

	public static string ReminderText => Localize(ResourceStrings.Lookup(175480));

	public static string NotificationText => Localize(ResourceStrings.Lookup(175464));

	public static string AlertText => Localize(ResourceStrings.Lookup(175459));

	public static string ConflictText => Localize(ResourceStrings.Lookup(175386));

	public static string MergeText => Localize(ResourceStrings.Lookup(175392));

	public static string SplitText => Localize(ResourceStrings.Lookup(175281));

	public static string BackupText => Localize(ResourceStrings.Lookup(175271));

	public static string RestoreText => Localize(ResourceStrings.Lookup(174937));

	public static string SyncText => Localize(ResourceStrings.Lookup(174925));

	public static string OfflineText => Localize(ResourceStrings.Lookup(174915));

	public static string OnlineText => Localize(ResourceStrings.Lookup(174968));

	/// <summary>
	/// NewEmail and the Email-named properties further down read separate keys, so each is
	/// translated on its own.
	/// </summary>
	public static string NewEmail => Localize(ResourceStrings.Lookup(174962));

	public static string ArchiveText => Localize(ResourceStrings.Lookup(174955));

	public static string TrashText => Localize(ResourceStrings.Lookup(174879));

	public static string PrintText => Localize(ResourceStrings.Lookup(174859));

	public static string ShareText => Localize(ResourceStrings.Lookup(174909));

	public static string CommentText => Localize(ResourceStrings.Lookup(174894));

	public static string TagText => Localize(ResourceStrings.Lookup(174882));

	public static string SearchText => Localize(ResourceStrings.Lookup(175062));

	public static string FilterLabelText => Localize(ResourceStrings.Lookup(175055));

	public static string SortLabelText => Localize(ResourceStrings.Lookup(175045));

	public static string GroupLabelText => Localize(ResourceStrings.Lookup(175098));

	public static string ViewLabelText => Localize(ResourceStrings.Lookup(175087));

	public static string LayoutText => Localize(ResourceStrings.Lookup(175077));

	/// <summary>
	/// The first read of any property after the UI language changes parses that language's whole
	/// XML file on the calling thread; later reads are dictionary hits.
	/// </summary>
	public static string Prep => Localize(ResourceStrings.Lookup(175006));

	public static string ColorText => Localize(ResourceStrings.Lookup(175003));

	public static string FontText => Localize(ResourceStrings.Lookup(174988));

	public static string LanguageText => Localize(ResourceStrings.Lookup(174980));

	public static string RegionText => Localize(ResourceStrings.Lookup(175034));

	public static string TimeZoneText => Localize(ResourceStrings.Lookup(175029));

	public static string DateFormatText => Localize(ResourceStrings.Lookup(174684));

	public static string NumberFormatText => Localize(ResourceStrings.Lookup(174669));

	public static string CurrencyText => Localize(ResourceStrings.Lookup(174707));

	public static string UnitsText => Localize(ResourceStrings.Lookup(174690));

	/// <summary>
	/// Unit names are looked up per culture like any other label; nothing in this class converts
	/// quantities between unit systems.
	/// </summary>
	public static string MetricText => Localize(ResourceStrings.Lookup(174117));

	public static string ImperialText => Localize(ResourceStrings.Lookup(174286));

	public static string CelsiusText => Localize(ResourceStrings.Lookup(174273));

	public static string FahrenheitText => Localize(ResourceStrings.Lookup(182939));

	public static string GramsText => Localize(ResourceStrings.Lookup(182915));

	public static string OuncesText => Localize(ResourceStrings.Lookup(182642));

	public static string LitersText => Localize(ResourceStrings.Lookup(182631));

	public static string CupsText => Localize(ResourceStrings.Lookup(182558));

	public static string TablespoonsText => Localize(ResourceStrings.Lookup(182537));

	public static string TeaspoonsText => Localize(ResourceStrings.Lookup(182587));

	public static string PintsText => Localize(ResourceStrings.Lookup(182574));

	public static string QuartsText => Localize(ResourceStrings.Lookup(182560));

	public static string GallonsText => Localize(ResourceStrings.Lookup(182743));

	public static string MillilitersText => Localize(ResourceStrings.Lookup(182731));

	public static string KilogramsText => Localize(ResourceStrings.Lookup(182724));

	public static string PoundsText => Localize(ResourceStrings.Lookup(182779));

	/// <summary>
	/// The time-unit labels carry no count. For counted phrases, the Format helpers above choose
	/// the plural form.
	/// </summary>
	public static string MinutesText => Localize(ResourceStrings.Lookup(182775));

	public static string HoursText => Localize(ResourceStrings.Lookup(182767));

	public static string SecondsText => Localize(ResourceStrings.Lookup(182756));

	public static string DaysText => Localize(ResourceStrings.Lookup(182677));

	public static string WeeksText => Localize(ResourceStrings.Lookup(182670));

	public static string MonthsText => Localize(ResourceStrings.Lookup(182715));

	public static string YearsText => Localize(ResourceStrings.Lookup(182692));

	/// <summary>
	/// These labels also have no plural handling; the same text is returned whatever number they
	/// are shown next to.
	/// </summary>
	public static string StarsText => Localize(ResourceStrings.Lookup(181272));

	public static string ReviewsText => Localize(ResourceStrings.Lookup(181256));

	public static string TagsText => Localize(ResourceStrings.Lookup(181181));

	public static string LabelsText => Localize(ResourceStrings.Lookup(180786));

	/// <summary>
	/// SuggestCategories is a single-key lookup with no formatting, so any placeholders in its
	/// translation are shown literally.
	/// </summary>
	public static string SuggestCategories => Localize(ResourceStrings.Lookup(185089));

	public static string ImportText => Localize(ResourceStrings.Lookup(192054));

	public static string ExportText => Localize(ResourceStrings.Lookup(192035));

	public static string PrintRecipeText => Localize(ResourceStrings.Lookup(192201));

	public static string ScaleText => Localize(ResourceStrings.Lookup(192247));

	public static string ConvertText => Localize(ResourceStrings.Lookup(192238));

	public static string RotateText => Localize(ResourceStrings.Lookup(192156));

	public static string CropText => Localize(ResourceStrings.Lookup(192141));

	public static string ResizeText => Localize(ResourceStrings.Lookup(192184));

	public static string EditText => Localize(ResourceStrings.Lookup(191811));

	public static string AddText => Localize(ResourceStrings.Lookup(191860));

	public static string RemoveText => Localize(ResourceStrings.Lookup(191841));

	/// <summary>
	/// ShowNotes, and ShowRecipeNames below, are plain labels; whatever they switch on or off is
	/// handled outside this class.
	/// </summary>
	public static string ShowNotes => Localize(ResourceStrings.Lookup(191766));

	public static string SaveText => Localize(ResourceStrings.Lookup(191756));

	public static string CancelText => Localize(ResourceStrings.Lookup(191806));

	public static string ShowRecipeNames => Localize(ResourceStrings.Lookup(191797));

	public static string ExtraText20 => Localize(ResourceStrings.Lookup(191781));

	/// <summary>
	/// OkText, YesText and NoText are translated independently of any system dialog text.
	/// </summary>
	public static string OkText => Localize(ResourceStrings.Lookup(191896));

	public static string YesText => Localize(ResourceStrings.Lookup(191880));

	public static string NoText => Localize(ResourceStrings.Lookup(191933));

	public static string CloseText => Localize(ResourceStrings.Lookup(191926));

	public static string BackText => Localize(ResourceStrings.Lookup(189874));

	public static string NextText => Localize(ResourceStrings.Lookup(189869));

	public static string FinishText => Localize(ResourceStrings.Lookup(189862));

	/// <summary>
	/// ThumbnailPosition and ThumbnailSize differ from the Label-suffixed thumbnail properties
	/// further down, which read keys of their own.
	/// </summary>
	public static string ThumbnailPosition => Localize(ResourceStrings.Lookup(189533));

	public static string ThumbnailSize => Localize(ResourceStrings.Lookup(189515));

	public static string ApplyText => Localize(ResourceStrings.Lookup(189565));

	/// <summary>
	/// Total, TotalSumText, TotalTime and FormatTotalCount each use different keys, so their
	/// wording can differ within one language.
	/// </summary>
	public static string Total => Localize(ResourceStrings.Lookup(189560));

	public static string ResetText => Localize(ResourceStrings.Lookup(189554));

	/// <summary>
	/// Unpin and UnpinText read different keys, so the two may translate differently in the same
	/// language.
	/// </summary>
	public static string Unpin => Localize(ResourceStrings.Lookup(189551));

	public static string RefreshText => Localize(ResourceStrings.Lookup(189545));

	public static string PinText => Localize(ResourceStrings.Lookup(189536));

	public static string UnpinText => Localize(ResourceStrings.Lookup(189452));

	public static string OpenText => Localize(ResourceStrings.Lookup(189442));

	public static string CloseAllText => Localize(ResourceStrings.Lookup(189499));

	public static string ExpandText => Localize(ResourceStrings.Lookup(189492));

	public static string CollapseText => Localize(ResourceStrings.Lookup(189481));

	public static string SelectAllText => Localize(ResourceStrings.Lookup(189475));

	public static string ClearSelectionText => Localize(ResourceStrings.Lookup(189661));

	public static string UndoText => Localize(ResourceStrings.Lookup(189695));

	public static string RedoText => Localize(ResourceStrings.Lookup(189670));

	public static string CutText => Localize(ResourceStrings.Lookup(189597));

	public static string PasteText => Localize(ResourceStrings.Lookup(189583));

	public static string DuplicateText => Localize(ResourceStrings.Lookup(189572));

	public static string ExtractText => Localize(ResourceStrings.Lookup(189043));

	public static string CombineText => Localize(ResourceStrings.Lookup(189031));

	public static string DivideText => Localize(ResourceStrings.Lookup(188991));

	public static string MultiplyText => Localize(ResourceStrings.Lookup(188962));

	public static string SubtractText => Localize(ResourceStrings.Lookup(189135));

	public static string SortAscText => Localize(ResourceStrings.Lookup(189179));

	public static string SortDescText => Localize(ResourceStrings.Lookup(189105));

	public static string GroupText => Localize(ResourceStrings.Lookup(189100));

	public static string UngroupText => Localize(ResourceStrings.Lookup(189099));

	public static string LockText => Localize(ResourceStrings.Lookup(188767));

	public static string UnlockText => Localize(ResourceStrings.Lookup(188779));

	public static string FavoriteText => Localize(ResourceStrings.Lookup(188691));

	public static string UnfavoriteText => Localize(ResourceStrings.Lookup(188687));

	public static string FollowText => Localize(ResourceStrings.Lookup(188682));

	public static string UnfollowText => Localize(ResourceStrings.Lookup(188732));

	public static string BlockText => Localize(ResourceStrings.Lookup(188717));

	public static string UnblockText => Localize(ResourceStrings.Lookup(188708));

	public static string MuteText => Localize(ResourceStrings.Lookup(188705));

	public static string UnmuteText => Localize(ResourceStrings.Lookup(188893));

	public static string ReportText => Localize(ResourceStrings.Lookup(188885));

	public static string FlagText => Localize(ResourceStrings.Lookup(188873));

	public static string UnflagText => Localize(ResourceStrings.Lookup(188864));

	public static string PublishText => Localize(ResourceStrings.Lookup(188925));

	public static string UnpublishText => Localize(ResourceStrings.Lookup(188921));

	public static string DraftText => Localize(ResourceStrings.Lookup(188907));

	public static string ReviewText => Localize(ResourceStrings.Lookup(188896));

	public static string ApproveText => Localize(ResourceStrings.Lookup(188824));

	public static string RejectText => Localize(ResourceStrings.Lookup(188814));

	public static string SubmitText => Localize(ResourceStrings.Lookup(188808));

	public static string ResubmitText => Localize(ResourceStrings.Lookup(188802));

	public static string RetryText => Localize(ResourceStrings.Lookup(188860));

	public static string SkipText => Localize(ResourceStrings.Lookup(188846));

	public static string ContinueText => Localize(ResourceStrings.Lookup(188839));

	public static string StopText => Localize(ResourceStrings.Lookup(188500));

	public static string PauseText => Localize(ResourceStrings.Lookup(188486));

	public static string ResumeText => Localize(ResourceStrings.Lookup(188536));

	public static string StartText => Localize(ResourceStrings.Lookup(188530));

	public static string BeginText => Localize(ResourceStrings.Lookup(188520));

	public static string EndText => Localize(ResourceStrings.Lookup(188439));

	public static string LeaveText => Localize(ResourceStrings.Lookup(188416));

	public static string JoinText => Localize(ResourceStrings.Lookup(188467));

	public static string InviteText => Localize(ResourceStrings.Lookup(188458));

	public static string AcceptText => Localize(ResourceStrings.Lookup(188636));

	public static string DeclineText => Localize(ResourceStrings.Lookup(188626));

	/// <summary>
	/// ConfirmActionText and UndoActionText are separate from ConfirmText and UndoText earlier,
	/// each with its own key.
	/// </summary>
	public static string ConfirmActionText => Localize(ResourceStrings.Lookup(188574));

	public static string UndoActionText => Localize(ResourceStrings.Lookup(188567));

	public static string SuccessMessageText => Localize(ResourceStrings.Lookup(188544));

	public static string FailureMessageText => Localize(ResourceStrings.Lookup(188592));

	/// <summary>
	/// The welcome, sign-in and account labels are plain lookups; nothing here depends on a
	/// signed-in state.
	/// </summary>
	public static string WelcomeText => Localize(ResourceStrings.Lookup(196438));

	public static string GoodbyeText => Localize(ResourceStrings.Lookup(196420));

	public static string LoginText => Localize(ResourceStrings.Lookup(196469));

	public static string LogoutText => Localize(ResourceStrings.Lookup(196449));

	public static string SignUpText => Localize(ResourceStrings.Lookup(196366));

	public static string ResetPasswordText => Localize(ResourceStrings.Lookup(196352));

	public static string ChangePasswordText => Localize(ResourceStrings.Lookup(196405));

	public static string ProfileText => Localize(ResourceStrings.Lookup(196573));

	public static string AccountText => Localize(ResourceStrings.Lookup(196551));

	public static string SubscriptionText => Localize(ResourceStrings.Lookup(196589));

	public static string BillingText => Localize(ResourceStrings.Lookup(196507));

	public static string PaymentText => Localize(ResourceStrings.Lookup(196482));

	public static string InvoiceText => Localize(ResourceStrings.Lookup(196521));

	public static string ReceiptText => Localize(ResourceStrings.Lookup(196185));

	public static string OrderText => Localize(ResourceStrings.Lookup(196167));

	public static string CartText => Localize(ResourceStrings.Lookup(196203));

	public static string CheckoutText => Localize(ResourceStrings.Lookup(196126));

	public static string WishlistText => Localize(ResourceStrings.Lookup(196115));

	public static string HistoryText => Localize(ResourceStrings.Lookup(196107));

	public static string RecentText => Localize(ResourceStrings.Lookup(196099));

	public static string PopularText => Localize(ResourceStrings.Lookup(196153));

	public static string TrendingText => Localize(ResourceStrings.Lookup(196141));

	public static string FeaturedText => Localize(ResourceStrings.Lookup(196134));

	public static string NewestText => Localize(ResourceStrings.Lookup(196310));

	public static string OldestText => Localize(ResourceStrings.Lookup(196297));

	public static string BestText => Localize(ResourceStrings.Lookup(196344));

	public static string WorstText => Localize(ResourceStrings.Lookup(196337));

	public static string AverageText => Localize(ResourceStrings.Lookup(196329));

	public static string MedianText => Localize(ResourceStrings.Lookup(196254));

	public static string MaximumText => Localize(ResourceStrings.Lookup(196247));

	public static string MinimumText => Localize(ResourceStrings.Lookup(196238));

	public static string TotalSumText => Localize(ResourceStrings.Lookup(196231));

	public static string CountText => Localize(ResourceStrings.Lookup(196287));

	public static string RatioText => Localize(ResourceStrings.Lookup(196280));

	public static string PercentText => Localize(ResourceStrings.Lookup(196277));

	public static string ValueText => Localize(ResourceStrings.Lookup(196268));

	public static string WeightText => Localize(ResourceStrings.Lookup(196261));

	public static string VolumeText => Localize(ResourceStrings.Lookup(195935));

	public static string LengthText => Localize(ResourceStrings.Lookup(195922));

	/// <summary>
	/// None, like AllText and OtherText after it, is only display text; MapSpecialValueToKey uses
	/// NoneValueText instead.
	/// </summary>
	public static string None => Localize(ResourceStrings.Lookup(195967));

	public static string AllText => Localize(ResourceStrings.Lookup(195960));

	public static string OtherText => Localize(ResourceStrings.Lookup(195951));

	/// <summary>
	/// Categories, AllCategories and AllCategoriesShort read three keys, so a short and a long form
	/// can coexist per language.
	/// </summary>
	public static string Categories => Localize(ResourceStrings.Lookup(195943));

	/// <summary>
	/// Name, NameLabelText and NamePlaceholderText read three separate keys; editing one
	/// translation does not touch the others.
	/// </summary>
	public static string Name => Localize(ResourceStrings.Lookup(195866));

	public static string NameLabelText => Localize(ResourceStrings.Lookup(195863));

	public static string NamePlaceholderText => Localize(ResourceStrings.Lookup(195851));

	public static string Notes => Localize(ResourceStrings.Lookup(195902));

	public static string NotesLabelText => Localize(ResourceStrings.Lookup(195896));

	public static string NotesPlaceholderText => Localize(ResourceStrings.Lookup(195886));

	public static string DescriptionText => Localize(ResourceStrings.Lookup(195873));

	public static string InstructionsText => Localize(ResourceStrings.Lookup(196048));

	public static string IngredientsText => Localize(ResourceStrings.Lookup(196034));

	public static string StepsText => Localize(ResourceStrings.Lookup(196081));

	public static string DirectionsText => Localize(ResourceStrings.Lookup(196064));

	public static string PrepTimeText => Localize(ResourceStrings.Lookup(195988));

	public static string CookTimeText => Localize(ResourceStrings.Lookup(195974));

	public static string ServingsLabelText => Localize(ResourceStrings.Lookup(196028));

	public static string YieldText => Localize(ResourceStrings.Lookup(196005));

	public static string CalorieText => Localize(ResourceStrings.Lookup(195662));

	public static string ProteinText => Localize(ResourceStrings.Lookup(195698));

	public static string FatText => Localize(ResourceStrings.Lookup(195689));

	public static string CarbohydrateText => Localize(ResourceStrings.Lookup(195602));

	public static string SodiumText => Localize(ResourceStrings.Lookup(195590));

	public static string SugarText => Localize(ResourceStrings.Lookup(195635));

	public static string FiberText => Localize(ResourceStrings.Lookup(195619));

	public static string CholesterolText => Localize(ResourceStrings.Lookup(195791));

	public static string NutritionText => Localize(ResourceStrings.Lookup(195835));

	public static string AllergenText => Localize(ResourceStrings.Lookup(195818));

	public static string VegetarianText => Localize(ResourceStrings.Lookup(195743));

	public static string VeganText => Localize(ResourceStrings.Lookup(195734));

	public static string GlutenFreeText => Localize(ResourceStrings.Lookup(195722));

	public static string DairyFreeText => Localize(ResourceStrings.Lookup(195715));

	public static string NutFreeText => Localize(ResourceStrings.Lookup(195764));

	public static string OrganicText => Localize(ResourceStrings.Lookup(195752));

	public static string SeasonText => Localize(ResourceStrings.Lookup(195419));

	public static string CuisineText => Localize(ResourceStrings.Lookup(195394));

	public static string MealTypeText => Localize(ResourceStrings.Lookup(195433));

	public static string CourseText => Localize(ResourceStrings.Lookup(195358));

	public static string OccasionText => Localize(ResourceStrings.Lookup(195345));

	public static string TechniqueText => Localize(ResourceStrings.Lookup(195389));

	public static string EquipmentText => Localize(ResourceStrings.Lookup(195371));

	public static string ToolsText => Localize(ResourceStrings.Lookup(195547));

	public static string StorageText => Localize(ResourceStrings.Lookup(195524));

	public static string ReheatText => Localize(ResourceStrings.Lookup(195583));

	public static string FreezeText => Localize(ResourceStrings.Lookup(195553));

	public static string ThawText => Localize(ResourceStrings.Lookup(195136));

	/// <summary>
	/// TotalTime, Difficulty, Servings and Source are bare nouns that sit next to their counted
	/// helpers above but are not routed through FormatPlural.
	/// </summary>
	public static string TotalTime => Localize(ResourceStrings.Lookup(195173));

	public static string Difficulty => Localize(ResourceStrings.Lookup(195099));

	public static string Servings => Localize(ResourceStrings.Lookup(195086));

	public static string Source => Localize(ResourceStrings.Lookup(195079));

	public static string SourceUrl => Localize(ResourceStrings.Lookup(195134));

	public static string Rating => Localize(ResourceStrings.Lookup(195124));

	public static string ReviewCountText => Localize(ResourceStrings.Lookup(195119));

	public static string LikesText => Localize(ResourceStrings.Lookup(195104));

	public static string DislikesText => Localize(ResourceStrings.Lookup(195290));

	public static string ViewsText => Localize(ResourceStrings.Lookup(195285));

	public static string DownloadsText => Localize(ResourceStrings.Lookup(195279));

	public static string UploadsText => Localize(ResourceStrings.Lookup(195327));

	public static string AttachmentsText => Localize(ResourceStrings.Lookup(195213));

	public static string LinksText => Localize(ResourceStrings.Lookup(194897));

	/// <summary>
	/// Email is a plain label, distinct from the Email-prefixed properties later in the class.
	/// </summary>
	public static string Email => Localize(ResourceStrings.Lookup(194884));

	public static string PhoneText => Localize(ResourceStrings.Lookup(194942));

	public static string AddressText => Localize(ResourceStrings.Lookup(194934));

	public static string CityText => Localize(ResourceStrings.Lookup(194927));

	public static string StateText => Localize(ResourceStrings.Lookup(195033));

	public static string PostalCodeText => Localize(ResourceStrings.Lookup(195029));

	public static string CountryText => Localize(ResourceStrings.Lookup(195023));

	public static string LatitudeText => Localize(ResourceStrings.Lookup(195012));

	public static string LongitudeText => Localize(ResourceStrings.Lookup(195069));

	public static string WebsiteText => Localize(ResourceStrings.Lookup(195061));

	public static string FacebookText => Localize(ResourceStrings.Lookup(195052));

	public static string TwitterText => Localize(ResourceStrings.Lookup(195049));

	public static string InstagramText => Localize(ResourceStrings.Lookup(194974));

	public static string PinterestText => Localize(ResourceStrings.Lookup(194971));

	public static string YouTubeText => Localize(ResourceStrings.Lookup(194953));

	public static string RssText => Localize(ResourceStrings.Lookup(195002));

	public static string ContactText => Localize(ResourceStrings.Lookup(194991));

	public static string SupportText => Localize(ResourceStrings.Lookup(194645));

	public static string LegalText => Localize(ResourceStrings.Lookup(194627));

	public static string PrivacyText => Localize(ResourceStrings.Lookup(194686));

	public static string TermsText => Localize(ResourceStrings.Lookup(194681));

	public static string LicenseText => Localize(ResourceStrings.Lookup(194675));

	public static string CreditsText => Localize(ResourceStrings.Lookup(194668));

	public static string ExtraText21 => Localize(ResourceStrings.Lookup(194664));

	public static string VersionText => Localize(ResourceStrings.Lookup(194663));

	public static string ChangelogText => Localize(ResourceStrings.Lookup(194591));

	public static string UpdateNotesText => Localize(ResourceStrings.Lookup(194574));

	public static string ReleaseText => Localize(ResourceStrings.Lookup(194564));

	public static string BetaText => Localize(ResourceStrings.Lookup(194614));

	public static string DebugText => Localize(ResourceStrings.Lookup(194776));

	public static string DiagnosticsText => Localize(ResourceStrings.Lookup(194763));

	public static string LogText => Localize(ResourceStrings.Lookup(194754));

	/// <summary>
	/// Longer instruction texts are stored whole under a single key; the code adds no line breaks
	/// or formatting of its own.
	/// </summary>
	public static string ImportInstructions => Localize(ResourceStrings.Lookup(194813));

	public static string ExportInstructionsText => Localize(ResourceStrings.Lookup(194792));

	public static string SyncInstructionsText => Localize(ResourceStrings.Lookup(194711));

	public static string BackupInstructionsText => Localize(ResourceStrings.Lookup(194692));

	public static string RestoreInstructionsText => Localize(ResourceStrings.Lookup(194743));

	public static string ShareInstructionsText => Localize(ResourceStrings.Lookup(194728));

	public static string PrintInstructionsText => Localize(ResourceStrings.Lookup(194385));

	public static string WelcomeMessageText => Localize(ResourceStrings.Lookup(194369));

	public static string EmptyListMessageText => Localize(ResourceStrings.Lookup(194414));

	/// <summary>
	/// The error texts are returned as stored; nothing here formats them or inserts details.
	/// </summary>
	public static string ErrorMessageText => Localize(ResourceStrings.Lookup(194321));

	public static string WarningMessageText => Localize(ResourceStrings.Lookup(194472));

	public static string InfoMessageText => Localize(ResourceStrings.Lookup(194118));

	public static string ConfirmMessageText => Localize(ResourceStrings.Lookup(194170));

	public static string DeleteMessageText => Localize(ResourceStrings.Lookup(194151));

	public static string SaveMessageText => Localize(ResourceStrings.Lookup(194070));

	public static string LoadMessageText => Localize(ResourceStrings.Lookup(194058));

	/// <summary>
	/// These messages are plain strings. Any caller that wants to embed details must do its own
	/// formatting.
	/// </summary>
	public static string NetworkErrorText => Localize(ResourceStrings.Lookup(193631));

	public static string TimeoutErrorText => Localize(ResourceStrings.Lookup(193606));

	public static string ServerErrorText => Localize(ResourceStrings.Lookup(193658));

	public static string NotFoundText => Localize(ResourceStrings.Lookup(193642));

	public static string PermissionDeniedText => Localize(ResourceStrings.Lookup(193562));

	public static string InvalidInputText => Localize(ResourceStrings.Lookup(193543));

	public static string DuplicateEntryText => Localize(ResourceStrings.Lookup(193597));

	public static string MissingFieldText => Localize(ResourceStrings.Lookup(193585));

	public static string UnknownErrorText => Localize(ResourceStrings.Lookup(193578));

	public static string RetryMessageText => Localize(ResourceStrings.Lookup(193750));

	public static string CancelMessageText => Localize(ResourceStrings.Lookup(193740));

	public static string CompleteMessageText => Localize(ResourceStrings.Lookup(193733));

	public static string ProgressText => Localize(ResourceStrings.Lookup(193780));

	public static string QueuedText => Localize(ResourceStrings.Lookup(193693));

	public static string PendingText => Localize(ResourceStrings.Lookup(193678));

	public static string ProcessingText => Localize(ResourceStrings.Lookup(193712));

	/// <summary>
	/// EmptyCookbookText, CookbookEmptyText and CookbookEmptyMessageText read different keys and
	/// can word an empty cookbook differently.
	/// </summary>
	public static string EmptyCookbookText => Localize(ResourceStrings.Lookup(193250));

	public static string AllCategories => Localize(ResourceStrings.Lookup(133058));

	public static string UncategorizedText => Localize(ResourceStrings.Lookup(133108));

	public static string NoCategoryText => Localize(ResourceStrings.Lookup(133101));

	public static string AllCategoriesShort => Localize(ResourceStrings.Lookup(133018));

	public static string AddCategoryText => Localize(ResourceStrings.Lookup(133001));

	/// <summary>
	/// AddRecipeInstruction is a single lookup; placeholders in its translation are not filled
	/// here.
	/// </summary>
	public static string AddRecipeInstruction => Localize(ResourceStrings.Lookup(133049));

	public static string RemoveCategoryText => Localize(ResourceStrings.Lookup(133026));

	public static string RenameCategoryText => Localize(ResourceStrings.Lookup(132695));

	public static string MergeCategoryText => Localize(ResourceStrings.Lookup(132676));

	public static string MoveCategoryText => Localize(ResourceStrings.Lookup(132726));

	/// <summary>
	/// CategoryCountText carries no number and no plural choice; FormatCategoryCount is the counted
	/// form.
	/// </summary>
	public static string CategoryCountText => Localize(ResourceStrings.Lookup(132639));

	public static string CategoryNameText => Localize(ResourceStrings.Lookup(132671));

	public static string CategoryListText => Localize(ResourceStrings.Lookup(132654));

	public static string CategoryEditorText => Localize(ResourceStrings.Lookup(132820));

	public static string CategoryPickerText => Localize(ResourceStrings.Lookup(132853));

	public static string CategoryFilterText => Localize(ResourceStrings.Lookup(132835));

	public static string CategorySearchText => Localize(ResourceStrings.Lookup(132749));

	public static string CategoryEmptyText => Localize(ResourceStrings.Lookup(132795));

	public static string CategoryHintText => Localize(ResourceStrings.Lookup(132778));

	public static string RecipeTitleText => Localize(ResourceStrings.Lookup(132440));

	public static string RecipeSubtitleText => Localize(ResourceStrings.Lookup(132433));

	public static string RecipeAuthorText => Localize(ResourceStrings.Lookup(132424));

	public static string RecipeDateText => Localize(ResourceStrings.Lookup(132421));

	public static string RecipeImageText => Localize(ResourceStrings.Lookup(132478));

	public static string Images => Localize(ResourceStrings.Lookup(132475));

	public static string ImageCountText => Localize(ResourceStrings.Lookup(132466));

	public static string ImageSizeText => Localize(ResourceStrings.Lookup(132460));

	public static string ImageFormatText => Localize(ResourceStrings.Lookup(132455));

	public static string ImageQualityText => Localize(ResourceStrings.Lookup(132373));

	public static string ImageWidthText => Localize(ResourceStrings.Lookup(132365));

	public static string ImageHeightText => Localize(ResourceStrings.Lookup(132359));

	public static string ImageRotationText => Localize(ResourceStrings.Lookup(132352));

	public static string StockLevelText => Localize(ResourceStrings.Lookup(132567));

	public static string StockWarningText => Localize(ResourceStrings.Lookup(132545));

	public static string StockEmptyText => Localize(ResourceStrings.Lookup(132584));

	public static string StockFullText => Localize(ResourceStrings.Lookup(132576));

	/// <summary>
	/// ExpirationDate and NoExpirationDate are separate keys, so the absent-date wording is
	/// translated on its own, not built from the first.
	/// </summary>
	public static string ExpirationDate => Localize(ResourceStrings.Lookup(132502));

	public static string InStock => Localize(ResourceStrings.Lookup(132537));

	public static string OutOfStockText => Localize(ResourceStrings.Lookup(132529));

	public static string LowStockText => Localize(ResourceStrings.Lookup(132516));

	public static string ShelfLifeText => Localize(ResourceStrings.Lookup(132188));

	public static string StorageDateText => Localize(ResourceStrings.Lookup(132180));

	public static string PurchaseDateText => Localize(ResourceStrings.Lookup(132169));

	public static string OpenedDateText => Localize(ResourceStrings.Lookup(132217));

	public static string BestBeforeText => Localize(ResourceStrings.Lookup(132198));

	public static string NoExpirationDate => Localize(ResourceStrings.Lookup(132112));

	public static string ExpiredText => Localize(ResourceStrings.Lookup(132097));

	public static string ExpiringSoonText => Localize(ResourceStrings.Lookup(132144));

	public static string FreshText => Localize(ResourceStrings.Lookup(132297));

	public static string SpoiledText => Localize(ResourceStrings.Lookup(132340));

	public static string PantryText => Localize(ResourceStrings.Lookup(132253));

	public static string FridgeText => Localize(ResourceStrings.Lookup(132237));

	public static string FreezerText => Localize(ResourceStrings.Lookup(132227));

	public static string CounterText => Localize(ResourceStrings.Lookup(132287));

	public static string CupboardText => Localize(ResourceStrings.Lookup(132278));

	public static string ShoppingListText => Localize(ResourceStrings.Lookup(132272));

	public static string GroceryText => Localize(ResourceStrings.Lookup(132264));

	public static string MarketText => Localize(ResourceStrings.Lookup(131929));

	public static string StoreText => Localize(ResourceStrings.Lookup(131905));

	public static string AisleText => Localize(ResourceStrings.Lookup(131945));

	public static string BrandText => Localize(ResourceStrings.Lookup(131878));

	public static string ProducerText => Localize(ResourceStrings.Lookup(131872));

	public static string SupplierText => Localize(ResourceStrings.Lookup(132057));

	public static string ManufacturerText => Localize(ResourceStrings.Lookup(132040));

	public static string BarcodeText => Localize(ResourceStrings.Lookup(132094));

	public static string SkuText => Localize(ResourceStrings.Lookup(132079));

	public static string LotText => Localize(ResourceStrings.Lookup(132064));

	public static string BatchText => Localize(ResourceStrings.Lookup(131989));

	public static string ReorderText => Localize(ResourceStrings.Lookup(131975));

	public static string ParLevelText => Localize(ResourceStrings.Lookup(132021));

	public static string MinimumStockText => Localize(ResourceStrings.Lookup(132006));

	public static string MaximumStockText => Localize(ResourceStrings.Lookup(132001));

	public static string ItemText => Localize(ResourceStrings.Lookup(131663));

	public static string ItemsText => Localize(ResourceStrings.Lookup(131650));

	public static string IngredientNameText => Localize(ResourceStrings.Lookup(131705));

	public static string IngredientAmountText => Localize(ResourceStrings.Lookup(131693));

	public static string IngredientUnitText => Localize(ResourceStrings.Lookup(131612));

	public static string IngredientNoteText => Localize(ResourceStrings.Lookup(131601));

	public static string IngredientGroupText => Localize(ResourceStrings.Lookup(131585));

	public static string IngredientSubstituteText => Localize(ResourceStrings.Lookup(131639));

	public static string IngredientOptionalText => Localize(ResourceStrings.Lookup(131626));

	public static string StepNumberText => Localize(ResourceStrings.Lookup(131806));

	public static string StepTitleText => Localize(ResourceStrings.Lookup(131792));

	public static string StepDurationText => Localize(ResourceStrings.Lookup(131834));

	public static string StepTemperatureText => Localize(ResourceStrings.Lookup(131825));

	public static string StepImageText => Localize(ResourceStrings.Lookup(131742));

	public static string StepNoteText => Localize(ResourceStrings.Lookup(131772));

	public static string StepTimerText => Localize(ResourceStrings.Lookup(131759));

	public static string TimerStartText => Localize(ResourceStrings.Lookup(131419));

	public static string TimerStopText => Localize(ResourceStrings.Lookup(131410));

	public static string TimerResetText => Localize(ResourceStrings.Lookup(131401));

	public static string TimerAlarmText => Localize(ResourceStrings.Lookup(131447));

	public static string PrepStepsText => Localize(ResourceStrings.Lookup(138813));

	public static string CookingStepsText => Localize(ResourceStrings.Lookup(138982));

	public static string ServeStepsText => Localize(ResourceStrings.Lookup(138587));

	public static string PlatingText => Localize(ResourceStrings.Lookup(138574));

	public static string GarnishText => Localize(ResourceStrings.Lookup(138620));

	public static string SauceText => Localize(ResourceStrings.Lookup(138602));

	public static string MarinadeText => Localize(ResourceStrings.Lookup(138596));

	public static string DressingText => Localize(ResourceStrings.Lookup(138527));

	public static string StockBaseText => Localize(ResourceStrings.Lookup(138507));

	public static string BrothText => Localize(ResourceStrings.Lookup(138548));

	public static string SeasoningText => Localize(ResourceStrings.Lookup(138530));

	public static string SpiceText => Localize(ResourceStrings.Lookup(138697));

	public static string HerbText => Localize(ResourceStrings.Lookup(138743));

	public static string OilText => Localize(ResourceStrings.Lookup(138648));

	public static string VinegarText => Localize(ResourceStrings.Lookup(138682));

	public static string SweetenerText => Localize(ResourceStrings.Lookup(138665));

	public static string FlourText => Localize(ResourceStrings.Lookup(138333));

	public static string DoughText => Localize(ResourceStrings.Lookup(138306));

	public static string BatterText => Localize(ResourceStrings.Lookup(138344));

	public static string CrustText => Localize(ResourceStrings.Lookup(138337));

	public static string FillingText => Localize(ResourceStrings.Lookup(138257));

	public static string TopperText => Localize(ResourceStrings.Lookup(138244));

	public static string GlazeText => Localize(ResourceStrings.Lookup(138297));

	public static string FrostingText => Localize(ResourceStrings.Lookup(138287));

	public static string ToppingText => Localize(ResourceStrings.Lookup(138274));

	public static string RecipeListText => Localize(ResourceStrings.Lookup(138454));

	/// <summary>
	/// Returned by FormatAddedMessage when its name argument is null.
	/// </summary>
	public static string NoRecipesText => Localize(ResourceStrings.Lookup(138432));

	/// <summary>
	/// Not routed through FormatPlural, so it has a single form for every count.
	/// </summary>
	public static string RecipeCountMessageText => Localize(ResourceStrings.Lookup(138398));

	/// <summary>
	/// Returned by FormatRemovedMessage when its name argument is null.
	/// </summary>
	public static string NoCookbooksText => Localize(ResourceStrings.Lookup(138431));

	/// <summary>
	/// Serves as the template in FormatAddedMessage, so each translation needs {0}; an unmatched
	/// brace would make string.Format throw FormatException there.
	/// </summary>
	public static string CookbookCountMessageText => Localize(ResourceStrings.Lookup(138077));

	/// <summary>
	/// Serves as the template in FormatRemovedMessage, with the same {0} requirement as the
	/// template above.
	/// </summary>
	public static string RecipeAddedMessageText => Localize(ResourceStrings.Lookup(138102));

	/// <summary>
	/// A null name selects the fixed NoRecipesText. Any other name, including the empty string, is
	/// inserted as {0} of CookbookCountMessageText. Example: the name Soup gives that template with
	/// Soup in place of {0}.
	/// </summary>
	public static string FormatAddedMessage(string name)
	{
		if (name == null)
		{
			return NoRecipesText;
		}
		// The template is localized again on each call, so the result follows the current UI
		// culture.
		return string.Format(CookbookCountMessageText, name);
	}

	/// <summary>
	/// Mirrors FormatAddedMessage, with NoCookbooksText for a null name and RecipeAddedMessageText
	/// as the template; both are read fresh on every call.
	/// </summary>
	public static string FormatRemovedMessage(string name)
	{
		if (name == null)
		{
			return NoCookbooksText;
		}
		return string.Format(RecipeAddedMessageText, name);
	}

	/// <summary>
	/// The search labels are static texts; result counts, if shown, need a counted helper or a
	/// caller-side format.
	/// </summary>
	public static string SearchResultsText => Localize(ResourceStrings.Lookup(138003));

	public static string NoResultsText => Localize(ResourceStrings.Lookup(138035));

	public static string SearchHintText => Localize(ResourceStrings.Lookup(138196));

	public static string SearchHistoryText => Localize(ResourceStrings.Lookup(138239));

	public static string SearchSuggestionText => Localize(ResourceStrings.Lookup(138212));

	public static string SearchFilterText => Localize(ResourceStrings.Lookup(138122));

	public static string SearchSortText => Localize(ResourceStrings.Lookup(138156));

	public static string QuickAddText => Localize(ResourceStrings.Lookup(137809));

	public static string QuickEditText => Localize(ResourceStrings.Lookup(137843));

	public static string QuickViewText => Localize(ResourceStrings.Lookup(137758));

	public static string QuickShareText => Localize(ResourceStrings.Lookup(137746));

	public static string QuickPrintText => Localize(ResourceStrings.Lookup(137790));

	public static string QuickExportText => Localize(ResourceStrings.Lookup(137772));

	public static string QuickImportText => Localize(ResourceStrings.Lookup(137762));

	public static string ShoppingAddText => Localize(ResourceStrings.Lookup(137948));

	public static string ShoppingRemoveText => Localize(ResourceStrings.Lookup(137943));

	public static string ShoppingClearText => Localize(ResourceStrings.Lookup(137934));

	public static string ShoppingCheckText => Localize(ResourceStrings.Lookup(137930));

	public static string ShoppingUncheckText => Localize(ResourceStrings.Lookup(137925));

	public static string ShoppingEmailText => Localize(ResourceStrings.Lookup(137980));

	public static string ShoppingPrintText => Localize(ResourceStrings.Lookup(137974));

	public static string ShoppingShareText => Localize(ResourceStrings.Lookup(137971));

	public static string MealPlanText => Localize(ResourceStrings.Lookup(137962));

	public static string MealPlanAddText => Localize(ResourceStrings.Lookup(137959));

	public static string MealPlanRemoveText => Localize(ResourceStrings.Lookup(137953));

	public static string MealPlanWeekText => Localize(ResourceStrings.Lookup(137882));

	public static string MealPlanDayText => Localize(ResourceStrings.Lookup(137876));

	public static string MealPlanMonthText => Localize(ResourceStrings.Lookup(137909));

	public static string PhotoText => Localize(ResourceStrings.Lookup(137564));

	public static string PhotoCaptionText => Localize(ResourceStrings.Lookup(137548));

	public static string PhotoAltText => Localize(ResourceStrings.Lookup(137543));

	public static string PhotoUploadText => Localize(ResourceStrings.Lookup(137598));

	public static string PhotoDeleteText => Localize(ResourceStrings.Lookup(137587));

	public static string PhotoRotateText => Localize(ResourceStrings.Lookup(137577));

	public static string PhotoCropText => Localize(ResourceStrings.Lookup(137490));

	public static string PhotoFilterText => Localize(ResourceStrings.Lookup(137475));

	/// <summary>
	/// ChooseThumbnail and DeleteThumbnail are labels only; nothing in this class touches image
	/// data.
	/// </summary>
	public static string ChooseThumbnail => Localize(ResourceStrings.Lookup(137527));

	public static string DeleteThumbnail => Localize(ResourceStrings.Lookup(137511));

	public static string ThumbnailChangeText => Localize(ResourceStrings.Lookup(137687));

	public static string ThumbnailResetText => Localize(ResourceStrings.Lookup(137727));

	public static string ThumbnailSaveText => Localize(ResourceStrings.Lookup(137618));

	public static string ThumbnailPreviewText => Localize(ResourceStrings.Lookup(137654));

	public static string CookbookOpenText => Localize(ResourceStrings.Lookup(137299));

	public static string CookbookCloseText => Localize(ResourceStrings.Lookup(137320));

	public static string CookbookRenameText => Localize(ResourceStrings.Lookup(137237));

	public static string CookbookDeleteText => Localize(ResourceStrings.Lookup(137224));

	public static string CookbookShareText => Localize(ResourceStrings.Lookup(137279));

	public static string CookbookExportText => Localize(ResourceStrings.Lookup(137254));

	/// <summary>
	/// AddPhotoInstructions appears among the cookbook labels, but its position in the class has no
	/// effect on lookup.
	/// </summary>
	public static string AddPhotoInstructions => Localize(ResourceStrings.Lookup(137419));

	public static string CookbookImportText => Localize(ResourceStrings.Lookup(137460));

	public static string CookbookCopyText => Localize(ResourceStrings.Lookup(137453));

	public static string CookbookMoveText => Localize(ResourceStrings.Lookup(137446));

	public static string CookbookMergeText => Localize(ResourceStrings.Lookup(137440));

	public static string CookbookSplitText => Localize(ResourceStrings.Lookup(137361));

	public static string CookbookArchiveText => Localize(ResourceStrings.Lookup(137402));

	public static string CookbookRestoreText => Localize(ResourceStrings.Lookup(137385));

	public static string CookbookLockText => Localize(ResourceStrings.Lookup(137055));

	public static string CookbookUnlockText => Localize(ResourceStrings.Lookup(137043));

	/// <summary>
	/// GoogleAmpInstructions is a plain lookup like its neighbours; no external service is
	/// contacted here.
	/// </summary>
	public static string GoogleAmpInstructions => Localize(ResourceStrings.Lookup(137036));

	public static string CookbookFavoriteText => Localize(ResourceStrings.Lookup(137209));

	public static string CookbookFollowText => Localize(ResourceStrings.Lookup(137119));

	public static string CookbookBlockText => Localize(ResourceStrings.Lookup(137097));

	public static string CookbookReportText => Localize(ResourceStrings.Lookup(136725));

	public static string CookbookReviewText => Localize(ResourceStrings.Lookup(136765));

	public static string CookbookRatingText => Localize(ResourceStrings.Lookup(136924));

	public static string CookbookCommentText => Localize(ResourceStrings.Lookup(136901));

	public static string CookbookTagText => Localize(ResourceStrings.Lookup(136951));

	public static string CookbookLabelText => Localize(ResourceStrings.Lookup(136939));

	public static string CookbookSectionText => Localize(ResourceStrings.Lookup(136863));

	public static string CookbookPageText => Localize(ResourceStrings.Lookup(136856));

	public static string CookbookIndexText => Localize(ResourceStrings.Lookup(136851));

	public static string CookbookContentsText => Localize(ResourceStrings.Lookup(136843));

	public static string CookbookCoverText => Localize(ResourceStrings.Lookup(136832));

	public static string CookbookBackCoverText => Localize(ResourceStrings.Lookup(136886));

	public static string CookbookSpineText => Localize(ResourceStrings.Lookup(136883));

	public static string CookbookEditionText => Localize(ResourceStrings.Lookup(136867));

	public static string CookbookAuthorText => Localize(ResourceStrings.Lookup(136539));

	public static string CookbookPublisherText => Localize(ResourceStrings.Lookup(136562));

	public static string CookbookYearText => Localize(ResourceStrings.Lookup(136551));

	public static string CookbookIsbnText => Localize(ResourceStrings.Lookup(136464));

	public static string CookbookLanguageText => Localize(ResourceStrings.Lookup(136509));

	public static string CookbookGenreText => Localize(ResourceStrings.Lookup(136485));

	public static string CookbookSeriesText => Localize(ResourceStrings.Lookup(136645));

	public static string CookbookVolumeText => Localize(ResourceStrings.Lookup(136685));

	public static string CookbookPriceText => Localize(ResourceStrings.Lookup(136590));

	public static string CookbookSellerText => Localize(ResourceStrings.Lookup(136622));

	public static string CookbookBuyerText => Localize(ResourceStrings.Lookup(136273));

	public static string CookbookOwnerText => Localize(ResourceStrings.Lookup(136315));

	public static string CookbookMemberText => Localize(ResourceStrings.Lookup(136222));

	public static string CookbookGuestText => Localize(ResourceStrings.Lookup(136192));

	public static string CookbookAdminText => Localize(ResourceStrings.Lookup(136229));

	public static string CookbookRoleText => Localize(ResourceStrings.Lookup(136395));

	public static string CookbookPermissionText => Localize(ResourceStrings.Lookup(136335));

	public static string CookbookAccessText => Localize(ResourceStrings.Lookup(136369));

	public static string CookbookVisibilityText => Localize(ResourceStrings.Lookup(136026));

	public static string CookbookPrivacyText => Localize(ResourceStrings.Lookup(136033));

	public static string CookbookSharingLinkText => Localize(ResourceStrings.Lookup(135916));

	public static string CookbookInviteText => Localize(ResourceStrings.Lookup(135824));

	public static string CookbookJoinText => Localize(ResourceStrings.Lookup(135857));

	public static string CookbookLeaveText => Localize(ResourceStrings.Lookup(135501));

	public static string CookbookDeleteAllText => Localize(ResourceStrings.Lookup(135543));

	public static string CookbookEmptyText => Localize(ResourceStrings.Lookup(135450));

	public static string CookbookFullText => Localize(ResourceStrings.Lookup(135484));

	/// <summary>
	/// CookbookCountText, CookbookCountLabelText and CookbookCountMessageText use three different
	/// keys; only the message form is used as a format template.
	/// </summary>
	public static string CookbookCountText => Localize(ResourceStrings.Lookup(135462));

	public static string CookbookSizeText => Localize(ResourceStrings.Lookup(135629));

	public static string CookbookStatusText => Localize(ResourceStrings.Lookup(135666));

	public static string CookbookProgressText => Localize(ResourceStrings.Lookup(135578));

	public static string CookbookDetailsText => Localize(ResourceStrings.Lookup(135557));

	public static string CookbookSummaryText => Localize(ResourceStrings.Lookup(135601));

	/// <summary>
	/// Quantity, UnitText and AmountText are labels; the amounts themselves are formatted
	/// elsewhere.
	/// </summary>
	public static string Quantity => Localize(ResourceStrings.Lookup(135251));

	public static string UnitText => Localize(ResourceStrings.Lookup(135240));

	public static string AmountText => Localize(ResourceStrings.Lookup(135232));

	public static string PortionText => Localize(ResourceStrings.Lookup(135282));

	public static string PortionsText => Localize(ResourceStrings.Lookup(135268));

	public static string ScaleFactorText => Localize(ResourceStrings.Lookup(135192));

	public static string MultiplierText => Localize(ResourceStrings.Lookup(135185));

	public static string DivisorText => Localize(ResourceStrings.Lookup(135223));

	public static string RoundingText => Localize(ResourceStrings.Lookup(135207));

	public static string DecimalText => Localize(ResourceStrings.Lookup(135201));

	public static string FractionText => Localize(ResourceStrings.Lookup(135381));

	public static string MixedText => Localize(ResourceStrings.Lookup(135368));

	public static string WholeText => Localize(ResourceStrings.Lookup(135422));

	public static string HalfText => Localize(ResourceStrings.Lookup(135409));

	public static string QuarterText => Localize(ResourceStrings.Lookup(135396));

	public static string EighthText => Localize(ResourceStrings.Lookup(135319));

	public static string ThirdText => Localize(ResourceStrings.Lookup(135306));

	public static string PinchText => Localize(ResourceStrings.Lookup(135297));

	public static string DashText => Localize(ResourceStrings.Lookup(135347));

	public static string HandfulText => Localize(ResourceStrings.Lookup(135329));

	public static string ToTasteText => Localize(ResourceStrings.Lookup(143183));

	public static string OptionalAmountText => Localize(ResourceStrings.Lookup(143168));

	public static string ApproximateText => Localize(ResourceStrings.Lookup(143216));

	public static string ExactText => Localize(ResourceStrings.Lookup(143202));

	public static string RangeText => Localize(ResourceStrings.Lookup(143119));

	public static string MinAmountText => Localize(ResourceStrings.Lookup(143105));

	public static string MaxAmountText => Localize(ResourceStrings.Lookup(143146));

	public static string StepSizeText => Localize(ResourceStrings.Lookup(143137));

	public static string NumericText => Localize(ResourceStrings.Lookup(143314));

	public static string TextualText => Localize(ResourceStrings.Lookup(143300));

	public static string BooleanText => Localize(ResourceStrings.Lookup(143357));

	public static string DateValueText => Localize(ResourceStrings.Lookup(143340));

	public static string ListValueText => Localize(ResourceStrings.Lookup(143263));

	public static string MapValueText => Localize(ResourceStrings.Lookup(143246));

	public static string EnumValueText => Localize(ResourceStrings.Lookup(143234));

	public static string DefaultValueText => Localize(ResourceStrings.Lookup(143291));

	public static string CustomValueText => Localize(ResourceStrings.Lookup(143283));

	/// <summary>
	/// Thumbnail heads a run of thumbnail labels; HasNone below belongs to the same run but is
	/// still a single-key lookup.
	/// </summary>
	public static string Thumbnail => Localize(ResourceStrings.Lookup(143266));

	public static string ThumbnailTopText => Localize(ResourceStrings.Lookup(142936));

	public static string ThumbnailBottomText => Localize(ResourceStrings.Lookup(142931));

	/// <summary>
	/// HasNone returns whatever text its key maps to; it is not a flag or a comparison.
	/// </summary>
	public static string HasNone => Localize(ResourceStrings.Lookup(142921));

	public static string ThumbnailCenterText => Localize(ResourceStrings.Lookup(142913));

	public static string ThumbnailStretchText => Localize(ResourceStrings.Lookup(142962));

	public static string ThumbnailFillText => Localize(ResourceStrings.Lookup(142948));

	public static string ThumbnailFitText => Localize(ResourceStrings.Lookup(142869));

	public static string ThumbnailCropText => Localize(ResourceStrings.Lookup(142858));

	public static string ThumbnailPaddingText => Localize(ResourceStrings.Lookup(142909));

	public static string ThumbnailBorderText => Localize(ResourceStrings.Lookup(142896));

	public static string ThumbnailShadowText => Localize(ResourceStrings.Lookup(142889));

	public static string ThumbnailRoundedText => Localize(ResourceStrings.Lookup(142881));

	public static string LayoutGridText => Localize(ResourceStrings.Lookup(143060));

	public static string LayoutListText => Localize(ResourceStrings.Lookup(143048));

	public static string LayoutCardText => Localize(ResourceStrings.Lookup(143041));

	public static string LayoutCompactText => Localize(ResourceStrings.Lookup(143097));

	public static string LayoutWideText => Localize(ResourceStrings.Lookup(143088));

	public static string LayoutNarrowText => Localize(ResourceStrings.Lookup(143080));

	public static string LayoutTileText => Localize(ResourceStrings.Lookup(143074));

	public static string LayoutColumnText => Localize(ResourceStrings.Lookup(143007));

	public static string LayoutRowText => Localize(ResourceStrings.Lookup(142993));

	public static string LayoutSpacingText => Localize(ResourceStrings.Lookup(142979));

	public static string LayoutMarginText => Localize(ResourceStrings.Lookup(143032));

	public static string LayoutPaddingText => Localize(ResourceStrings.Lookup(143024));

	public static string LayoutAlignText => Localize(ResourceStrings.Lookup(143017));

	public static string PrintLayoutText => Localize(ResourceStrings.Lookup(142681));

	public static string PrintMarginText => Localize(ResourceStrings.Lookup(142667));

	public static string PrintHeaderText => Localize(ResourceStrings.Lookup(142662));

	public static string PrintFooterText => Localize(ResourceStrings.Lookup(142656));

	public static string PrintPageText => Localize(ResourceStrings.Lookup(142714));

	public static string PrintCopiesText => Localize(ResourceStrings.Lookup(142708));

	public static string PrintOrientationText => Localize(ResourceStrings.Lookup(142698));

	public static string PrintPreviewText => Localize(ResourceStrings.Lookup(142689));

	public static string CookbookNameText => Localize(ResourceStrings.Lookup(142619));

	/// <summary>
	/// Cookbook, Cookbooks and CookbooksText read unrelated keys; none is derived from another by
	/// adding a plural ending.
	/// </summary>
	public static string Cookbook => Localize(ResourceStrings.Lookup(142610));

	public static string CookbookTitleText => Localize(ResourceStrings.Lookup(142603));

	public static string CookbookTypeText => Localize(ResourceStrings.Lookup(142593));

	/// <summary>
	/// AllCookbooks and ManageCookbooks are plain labels, not filters or commands.
	/// </summary>
	public static string AllCookbooks => Localize(ResourceStrings.Lookup(142649));

	public static string ManageCookbooks => Localize(ResourceStrings.Lookup(142634));

	public static string CookbookSettingsText => Localize(ResourceStrings.Lookup(142810));

	public static string CookbookOptionsText => Localize(ResourceStrings.Lookup(142794));

	public static string CookbookActionsText => Localize(ResourceStrings.Lookup(142845));

	public static string CookbookToolsText => Localize(ResourceStrings.Lookup(142828));

	public static string CookbookMenuText => Localize(ResourceStrings.Lookup(142746));

	public static string CookbookListText => Localize(ResourceStrings.Lookup(142727));

	/// <summary>
	/// ChangeCookbook is translated on its own key, separate from the choose and select cookbook
	/// texts.
	/// </summary>
	public static string ChangeCookbook => Localize(ResourceStrings.Lookup(142766));

	/// <summary>
	/// CopyCategories and DontCopyCategories are two separate keys rather than one text with a
	/// negation, so each language words both choices on its own.
	/// </summary>
	public static string CopyCategories => Localize(ResourceStrings.Lookup(142554));

	public static string DontCopyCategories => Localize(ResourceStrings.Lookup(142541));

	public static string CookbookChoiceText => Localize(ResourceStrings.Lookup(142584));

	public static string CookbookSelectText => Localize(ResourceStrings.Lookup(142492));

	public static string CookbookPromptText => Localize(ResourceStrings.Lookup(142522));

	public static string CookbookHintText => Localize(ResourceStrings.Lookup(142505));

	public static string CookbookEmptyMessageText => Localize(ResourceStrings.Lookup(142161));

	public static string CookbookCreateText => Localize(ResourceStrings.Lookup(142148));

	public static string CookbookUpdateText => Localize(ResourceStrings.Lookup(142205));

	public static string CookbookDuplicateText => Localize(ResourceStrings.Lookup(142191));

	public static string CookbookExpireText => Localize(ResourceStrings.Lookup(142182));

	public static string CookbookVersionText => Localize(ResourceStrings.Lookup(142102));

	public static string CookbookRevisionText => Localize(ResourceStrings.Lookup(142084));

	/// <summary>
	/// Cookbooks sits between singular-named properties but reads its own key.
	/// </summary>
	public static string Cookbooks => Localize(ResourceStrings.Lookup(142080));

	public static string CookbookSubtitleText => Localize(ResourceStrings.Lookup(142134));

	public static string CookbookNotesText => Localize(ResourceStrings.Lookup(142119));

	public static string CookbookDescriptionText => Localize(ResourceStrings.Lookup(142298));

	public static string CookbookDetailText => Localize(ResourceStrings.Lookup(142283));

	public static string CookbookInfoText => Localize(ResourceStrings.Lookup(142272));

	public static string CookbookHelpText => Localize(ResourceStrings.Lookup(142327));

	public static string CookbookFeedbackText => Localize(ResourceStrings.Lookup(142311));

	public static string CookbookStatsText => Localize(ResourceStrings.Lookup(142237));

	public static string CookbookCountLabelText => Localize(ResourceStrings.Lookup(142226));

	public static string CookbookTotalText => Localize(ResourceStrings.Lookup(142219));

	public static string CookbookAverageText => Localize(ResourceStrings.Lookup(142209));

	public static string CookbookOrderText => Localize(ResourceStrings.Lookup(142260));

	public static string CookbookSortText => Localize(ResourceStrings.Lookup(142250));

	/// <summary>
	/// ThumbnailOnly is a label; it does not restrict which thumbnail texts the other properties
	/// return.
	/// </summary>
	public static string ThumbnailOnly => Localize(ResourceStrings.Lookup(141917));

	public static string ThumbnailRatioText => Localize(ResourceStrings.Lookup(141903));

	public static string ThumbnailMarginText => Localize(ResourceStrings.Lookup(141893));

	public static string ThumbnailSpacingText => Localize(ResourceStrings.Lookup(141946));

	public static string ThumbnailSizeLabelText => Localize(ResourceStrings.Lookup(141936));

	public static string ThumbnailPositionLabelText => Localize(ResourceStrings.Lookup(141927));

	public static string ThumbnailAlignText => Localize(ResourceStrings.Lookup(141853));

	/// <summary>
	/// ThumbnailLeft and ThumbnailRight have no Text suffix but behave exactly like the
	/// Text-suffixed thumbnail labels around them.
	/// </summary>
	public static string ThumbnailLeft => Localize(ResourceStrings.Lookup(141842));

	public static string ThumbnailRight => Localize(ResourceStrings.Lookup(141828));

	public static string ThumbnailTopLabelText => Localize(ResourceStrings.Lookup(141879));

	public static string ThumbnailBottomLabelText => Localize(ResourceStrings.Lookup(141869));

	public static string ThumbnailCenterLabelText => Localize(ResourceStrings.Lookup(141857));

	public static string ThumbnailEdgeText => Localize(ResourceStrings.Lookup(142039));

	public static string ThumbnailCornerText => Localize(ResourceStrings.Lookup(142026));

	public static string ThumbnailGapText => Localize(ResourceStrings.Lookup(142077));

	public static string ThumbnailOffsetText => Localize(ResourceStrings.Lookup(142063));

	public static string ThumbnailScaleText => Localize(ResourceStrings.Lookup(142048));

	public static string ThumbnailQualityText => Localize(ResourceStrings.Lookup(141972));

	public static string ThumbnailFormatText => Localize(ResourceStrings.Lookup(141963));

	public static string ThumbnailSourceText => Localize(ResourceStrings.Lookup(141952));

	public static string ThumbnailTargetText => Localize(ResourceStrings.Lookup(142002));

	public static string ThumbnailCacheText => Localize(ResourceStrings.Lookup(141997));

	public static string ThumbnailRefreshText => Localize(ResourceStrings.Lookup(141991));

	public static string SendText => Localize(ResourceStrings.Lookup(141661));

	public static string SendEmailText => Localize(ResourceStrings.Lookup(141650));

	public static string SendLinkText => Localize(ResourceStrings.Lookup(141636));

	public static string SendCopyText => Localize(ResourceStrings.Lookup(141688));

	public static string SendInviteText => Localize(ResourceStrings.Lookup(141673));

	public static string SendReminderText => Localize(ResourceStrings.Lookup(141591));

	public static string SendFeedbackText => Localize(ResourceStrings.Lookup(141577));

	public static string SendReportText => Localize(ResourceStrings.Lookup(141630));

	public static string SendSuccessText => Localize(ResourceStrings.Lookup(141622));

	/// <summary>
	/// Title, SubtitleLabelText and TitlePlaceholderText each read their own key.
	/// </summary>
	public static string Title => Localize(ResourceStrings.Lookup(141617));

	public static string SubtitleLabelText => Localize(ResourceStrings.Lookup(141611));

	public static string TitlePlaceholderText => Localize(ResourceStrings.Lookup(141607));

	public static string HeadingText => Localize(ResourceStrings.Lookup(141786));

	public static string SubheadingText => Localize(ResourceStrings.Lookup(141780));

	public static string CaptionText => Localize(ResourceStrings.Lookup(141770));

	public static string LabelText => Localize(ResourceStrings.Lookup(141760));

	public static string BodyText => Localize(ResourceStrings.Lookup(141814));

	public static string ParagraphText => Localize(ResourceStrings.Lookup(141723));

	public static string QuoteText => Localize(ResourceStrings.Lookup(141699));

	public static string FootnoteText => Localize(ResourceStrings.Lookup(141747));

	public static string ListItemText => Localize(ResourceStrings.Lookup(141404));

	public static string NumberedListText => Localize(ResourceStrings.Lookup(141385));

	public static string BulletListText => Localize(ResourceStrings.Lookup(141379));

	public static string ChecklistText => Localize(ResourceStrings.Lookup(141418));

	public static string TableText => Localize(ResourceStrings.Lookup(141326));

	public static string ColumnText => Localize(ResourceStrings.Lookup(141373));

	public static string RowText => Localize(ResourceStrings.Lookup(141352));

	public static string CellText => Localize(ResourceStrings.Lookup(141530));

	public static string GridText => Localize(ResourceStrings.Lookup(141523));

	public static string PanelText => Localize(ResourceStrings.Lookup(141512));

	public static string SectionText => Localize(ResourceStrings.Lookup(141562));

	public static string GroupBoxText => Localize(ResourceStrings.Lookup(141536));

	public static string TabText => Localize(ResourceStrings.Lookup(141469));

	public static string WindowText => Localize(ResourceStrings.Lookup(141448));

	/// <summary>
	/// EmailSent and EmailFailedText are plain status labels; nothing here sends mail or records
	/// its outcome.
	/// </summary>
	public static string EmailSent => Localize(ResourceStrings.Lookup(141489));

	public static string EmailFailedText => Localize(ResourceStrings.Lookup(141479));

	public static string EmailDraftText => Localize(ResourceStrings.Lookup(141473));

	public static string EmailSubjectText => Localize(ResourceStrings.Lookup(141144));

	public static string EmailBodyText => Localize(ResourceStrings.Lookup(141138));

	public static string EmailRecipientText => Localize(ResourceStrings.Lookup(141135));

	public static string EmailSenderText => Localize(ResourceStrings.Lookup(141182));

	public static string EmailCopyText => Localize(ResourceStrings.Lookup(141168));

	public static string EmailAttachText => Localize(ResourceStrings.Lookup(141084));

	public static string EmailForwardText => Localize(ResourceStrings.Lookup(141062));

	public static string EmailReplyText => Localize(ResourceStrings.Lookup(141106));

	public static string EmailSignatureText => Localize(ResourceStrings.Lookup(141089));

	public static string EmailTemplateText => Localize(ResourceStrings.Lookup(141258));

	public static string EmailAddressText => Localize(ResourceStrings.Lookup(141305));

	public static string EmailInboxText => Localize(ResourceStrings.Lookup(141284));

	public static string EmailOutboxText => Localize(ResourceStrings.Lookup(141209));

	public static string EmailSentFolderText => Localize(ResourceStrings.Lookup(141194));

	public static string EmailDraftsFolderText => Localize(ResourceStrings.Lookup(141240));

	public static string EmailTrashFolderText => Localize(ResourceStrings.Lookup(141217));

	public static string EmailSpamText => Localize(ResourceStrings.Lookup(140879));

	public static string EmailUnreadText => Localize(ResourceStrings.Lookup(140921));

	public static string EmailReadText => Localize(ResourceStrings.Lookup(140822));

	public static string EmailFlagText => Localize(ResourceStrings.Lookup(140808));

	public static string EmailPriorityText => Localize(ResourceStrings.Lookup(140837));

	public static string EmailDateText => Localize(ResourceStrings.Lookup(141015));

	public static string EmailTimeText => Localize(ResourceStrings.Lookup(140995));

	public static string EmailSearchText => Localize(ResourceStrings.Lookup(141050));

	public static string EmailSyncText => Localize(ResourceStrings.Lookup(141040));

	/// <summary>
	/// Unlink reads a different key from UnlinkedText earlier in the class.
	/// </summary>
	public static string Unlink => Localize(ResourceStrings.Lookup(141037));

	public static string EmailAccountText => Localize(ResourceStrings.Lookup(141028));

	public static string EmailProviderText => Localize(ResourceStrings.Lookup(141025));

	public static string EmailPasswordText => Localize(ResourceStrings.Lookup(140953));

	public static string EmailUsernameText => Localize(ResourceStrings.Lookup(140942));

	public static string EmailHostText => Localize(ResourceStrings.Lookup(140935));

	public static string EmailPortText => Localize(ResourceStrings.Lookup(140990));

	public static string EmailSecurityText => Localize(ResourceStrings.Lookup(140982));

	/// <summary>
	/// MyCookbook and NewCookbook are default display names, returned fresh for the current
	/// language on each read.
	/// </summary>
	public static string MyCookbook => Localize(ResourceStrings.Lookup(140971));

	public static string NewCookbook => Localize(ResourceStrings.Lookup(140638));

	public static string NewCookbookNameText => Localize(ResourceStrings.Lookup(140626));

	public static string NewCookbookDescriptionText => Localize(ResourceStrings.Lookup(140609));

	public static string CreateText => Localize(ResourceStrings.Lookup(140659));

	public static string CreateCookbookText => Localize(ResourceStrings.Lookup(140651));

	public static string CreateRecipeText => Localize(ResourceStrings.Lookup(140643));

	public static string CreateCategoryText => Localize(ResourceStrings.Lookup(140555));

	public static string CreateListText => Localize(ResourceStrings.Lookup(140595));

	public static string CreateNoteText => Localize(ResourceStrings.Lookup(140766));

	public static string CreateTagText => Localize(ResourceStrings.Lookup(140746));

	public static string CreateImageText => Localize(ResourceStrings.Lookup(140792));

	public static string CreateStockText => Localize(ResourceStrings.Lookup(140775));

	public static string CreateSectionText => Localize(ResourceStrings.Lookup(140700));

	public static string CreatePageText => Localize(ResourceStrings.Lookup(140685));

	public static string CreateMealPlanText => Localize(ResourceStrings.Lookup(140676));

	public static string CreateShoppingListText => Localize(ResourceStrings.Lookup(140728));

	public static string CreateReminderText => Localize(ResourceStrings.Lookup(140719));

	public static string SearchPlaceholderText => Localize(ResourceStrings.Lookup(140377));

	public static string SearchEmptyText => Localize(ResourceStrings.Lookup(140361));

	public static string SearchClearText => Localize(ResourceStrings.Lookup(140409));

	public static string SearchNoMatchText => Localize(ResourceStrings.Lookup(140316));

	public static string SearchMatchText => Localize(ResourceStrings.Lookup(140295));

	public static string SearchOptionsText => Localize(ResourceStrings.Lookup(140341));

	public static string SearchAdvancedText => Localize(ResourceStrings.Lookup(140321));

	public static string SearchScopeText => Localize(ResourceStrings.Lookup(140491));

	public static string SearchKeywordText => Localize(ResourceStrings.Lookup(140535));

	public static string SearchPhraseText => Localize(ResourceStrings.Lookup(140514));

	public static string SearchTagsText => Localize(ResourceStrings.Lookup(140435));

	public static string SearchIngredientsText => Localize(ResourceStrings.Lookup(140416));

	public static string SearchCategoryText => Localize(ResourceStrings.Lookup(140458));

	public static string SearchCookbookText => Localize(ResourceStrings.Lookup(140113));

	public static string SearchRecipeText => Localize(ResourceStrings.Lookup(140096));

	public static string SearchAllText => Localize(ResourceStrings.Lookup(140145));

	public static string SearchMineText => Localize(ResourceStrings.Lookup(140050));

	public static string SearchSharedText => Localize(ResourceStrings.Lookup(140095));

	public static string SearchRecentText => Localize(ResourceStrings.Lookup(140071));

	public static string SearchSavedText => Localize(ResourceStrings.Lookup(140265));

	/// <summary>
	/// SendCookbook, ShareCookbookText and CookbookShareText are three keys for related wording,
	/// each translated separately.
	/// </summary>
	public static string SendCookbook => Localize(ResourceStrings.Lookup(140189));

	public static string ShareCookbookText => Localize(ResourceStrings.Lookup(140174));

	public static string ShareRecipeText => Localize(ResourceStrings.Lookup(140209));

	public static string ShareLinkText => Localize(ResourceStrings.Lookup(140193));

	public static string ShareEmailText => Localize(ResourceStrings.Lookup(139855));

	public static string ShareSocialText => Localize(ResourceStrings.Lookup(139898));

	public static string ShareFacebookText => Localize(ResourceStrings.Lookup(139806));

	public static string ShareTwitterText => Localize(ResourceStrings.Lookup(139981));

	public static string SharePinterestText => Localize(ResourceStrings.Lookup(140028));

	public static string ShareCopyText => Localize(ResourceStrings.Lookup(139930));

	public static string ShareQrText => Localize(ResourceStrings.Lookup(139910));

	public static string ShareEmbedText => Localize(ResourceStrings.Lookup(139954));

	public static string ImportFileText => Localize(ResourceStrings.Lookup(139611));

	public static string ImportUrlText => Localize(ResourceStrings.Lookup(139585));

	public static string ImportClipboardText => Localize(ResourceStrings.Lookup(139625));

	public static string ImportFolderText => Localize(ResourceStrings.Lookup(139536));

	public static string ImportPhotoText => Localize(ResourceStrings.Lookup(139581));

	public static string ImportBackupText => Localize(ResourceStrings.Lookup(139558));

	public static string ExportFileText => Localize(ResourceStrings.Lookup(139738));

	public static string ExportPdfText => Localize(ResourceStrings.Lookup(139724));

	public static string ExportHtmlText => Localize(ResourceStrings.Lookup(139713));

	public static string ExportCsvText => Localize(ResourceStrings.Lookup(139764));

	public static string ExportJsonText => Localize(ResourceStrings.Lookup(139744));

	public static string ExportXmlText => Localize(ResourceStrings.Lookup(139656));

	public static string ExportZipText => Localize(ResourceStrings.Lookup(139696));

	public static string SortByNameText => Localize(ResourceStrings.Lookup(139359));

	public static string SortByDateText => Localize(ResourceStrings.Lookup(139333));

	public static string SortByRatingText => Localize(ResourceStrings.Lookup(139376));

	public static string SortByTimeText => Localize(ResourceStrings.Lookup(139291));

	public static string SortByPopularityText => Localize(ResourceStrings.Lookup(139326));

	public static string SortByCategoryText => Localize(ResourceStrings.Lookup(139300));

	public static string FilterByTagText => Localize(ResourceStrings.Lookup(139467));

	public static string FilterByCategoryText => Localize(ResourceStrings.Lookup(139515));

	public static string FilterByRatingText => Localize(ResourceStrings.Lookup(139490));

	public static string FilterByDateText => Localize(ResourceStrings.Lookup(139415));

	public static string FilterByCookbookText => Localize(ResourceStrings.Lookup(139407));

	public static string FilterByStockText => Localize(ResourceStrings.Lookup(139454));

	public static string FilterByDifficultyText => Localize(ResourceStrings.Lookup(139438));

	public static string FilterByCuisineText => Localize(ResourceStrings.Lookup(139429));

	public static string ViewAsGridText => Localize(ResourceStrings.Lookup(147284));

	public static string ViewAsListText => Localize(ResourceStrings.Lookup(147273));

	public static string ViewAsCardText => Localize(ResourceStrings.Lookup(147317));

	public static string ViewAsTableText => Localize(ResourceStrings.Lookup(147228));

	public static string ViewAsTimelineText => Localize(ResourceStrings.Lookup(147210));

	public static string ViewAsCalendarText => Localize(ResourceStrings.Lookup(147251));

	public static string ZoomInText => Localize(ResourceStrings.Lookup(147417));

	public static string ZoomOutText => Localize(ResourceStrings.Lookup(147401));

	public static string ZoomResetText => Localize(ResourceStrings.Lookup(147440));

	public static string FullScreenText => Localize(ResourceStrings.Lookup(147429));

	public static string ExitFullScreenText => Localize(ResourceStrings.Lookup(147343));

	public static string PreviewText => Localize(ResourceStrings.Lookup(147382));

	public static string ToolbarText => Localize(ResourceStrings.Lookup(147036));

	public static string StatusBarText => Localize(ResourceStrings.Lookup(147021));

	public static string SidebarText => Localize(ResourceStrings.Lookup(147061));

	public static string MenuBarText => Localize(ResourceStrings.Lookup(147041));

	/// <summary>
	/// ChooseCategories begins the chooser labels; each is one lookup with no arguments.
	/// </summary>
	public static string ChooseCategories => Localize(ResourceStrings.Lookup(146954));

	public static string ChooseCookbookText => Localize(ResourceStrings.Lookup(147000));

	public static string ChooseRecipeText => Localize(ResourceStrings.Lookup(146982));

	public static string ChooseImageText => Localize(ResourceStrings.Lookup(147163));

	public static string ChooseFileText => Localize(ResourceStrings.Lookup(147148));

	public static string ChooseFolderText => Localize(ResourceStrings.Lookup(147138));

	public static string ChooseDateText => Localize(ResourceStrings.Lookup(147174));

	public static string ChooseTimeText => Localize(ResourceStrings.Lookup(147095));

	public static string ChooseColorText => Localize(ResourceStrings.Lookup(147133));

	public static string ChooseFontText => Localize(ResourceStrings.Lookup(147110));

	public static string WelcomeTitleText => Localize(ResourceStrings.Lookup(146763));

	public static string WelcomeBodyText => Localize(ResourceStrings.Lookup(146804));

	public static string WelcomeActionText => Localize(ResourceStrings.Lookup(146789));

	public static string GetStartedText => Localize(ResourceStrings.Lookup(146697));

	public static string SkipIntroText => Localize(ResourceStrings.Lookup(146731));

	public static string TutorialText => Localize(ResourceStrings.Lookup(146910));

	public static string TutorialStepText => Localize(ResourceStrings.Lookup(146898));

	public static string TutorialDoneText => Localize(ResourceStrings.Lookup(146942));

	public static string TutorialNextText => Localize(ResourceStrings.Lookup(146926));

	public static string OnboardingText => Localize(ResourceStrings.Lookup(146847));

	public static string OnboardingTitleText => Localize(ResourceStrings.Lookup(146829));

	public static string OnboardingBodyText => Localize(ResourceStrings.Lookup(146879));

	public static string OnboardingActionText => Localize(ResourceStrings.Lookup(146858));

	public static string AboutAppText => Localize(ResourceStrings.Lookup(146522));

	public static string AboutTeamText => Localize(ResourceStrings.Lookup(146508));

	public static string AboutVersionText => Localize(ResourceStrings.Lookup(146557));

	public static string AboutContactText => Localize(ResourceStrings.Lookup(146543));

	public static string AboutLicenseText => Localize(ResourceStrings.Lookup(146532));

	public static string AboutPrivacyText => Localize(ResourceStrings.Lookup(146449));

	public static string AboutTermsText => Localize(ResourceStrings.Lookup(146495));

	public static string AboutCreditsText => Localize(ResourceStrings.Lookup(146654));

	public static string AboutSupportText => Localize(ResourceStrings.Lookup(146639));

	public static string AboutFeedbackText => Localize(ResourceStrings.Lookup(146682));

	public static string AboutUpdateText => Localize(ResourceStrings.Lookup(146668));

	public static string AboutChangelogText => Localize(ResourceStrings.Lookup(146588));

	public static string AboutLegalText => Localize(ResourceStrings.Lookup(146567));

	public static string AboutAcknowledgementsText => Localize(ResourceStrings.Lookup(146606));

	/// <summary>
	/// The sharing labels return text only; permissions and links are handled outside this class.
	/// </summary>
	public static string CookbookSharing => Localize(ResourceStrings.Lookup(146264));

	public static string SharingOptionsText => Localize(ResourceStrings.Lookup(146248));

	public static string SharingLinkText => Localize(ResourceStrings.Lookup(146293));

	public static string SharingEmailText => Localize(ResourceStrings.Lookup(146276));

	public static string SharingPermissionText => Localize(ResourceStrings.Lookup(146202));

	public static string SharingRevokeText => Localize(ResourceStrings.Lookup(146180));

	public static string SharingGrantText => Localize(ResourceStrings.Lookup(146232));

	public static string SharingInviteText => Localize(ResourceStrings.Lookup(146215));

	public static string SharingMemberText => Localize(ResourceStrings.Lookup(146390));

	public static string SharingRoleText => Localize(ResourceStrings.Lookup(146372));

	public static string SharingNoticeText => Localize(ResourceStrings.Lookup(146417));

	public static string SharingWarningText => Localize(ResourceStrings.Lookup(146329));

	public static string SharingStatusText => Localize(ResourceStrings.Lookup(146366));

	public static string SharingHistoryText => Localize(ResourceStrings.Lookup(146353));

	public static string SharingActivityText => Localize(ResourceStrings.Lookup(146341));

	public static string ExportOptionsText => Localize(ResourceStrings.Lookup(146011));

	public static string ExportFormatText => Localize(ResourceStrings.Lookup(145999));

	public static string ExportLocationText => Localize(ResourceStrings.Lookup(146046));

	public static string ExportNameText => Localize(ResourceStrings.Lookup(146037));

	public static string ExportDateText => Localize(ResourceStrings.Lookup(146024));

	public static string ExportProgressText => Localize(ResourceStrings.Lookup(145944));

	public static string ExportCompleteText => Localize(ResourceStrings.Lookup(145920));

	public static string ExportFailedText => Localize(ResourceStrings.Lookup(145975));

	public static string ExportCancelText => Localize(ResourceStrings.Lookup(145967));

	public static string ExportAgainText => Localize(ResourceStrings.Lookup(145956));

	public static string ImportOptionsText => Localize(ResourceStrings.Lookup(146133));

	public static string ImportFormatText => Localize(ResourceStrings.Lookup(146113));

	public static string ImportLocationText => Localize(ResourceStrings.Lookup(146151));

	public static string ImportNameText => Localize(ResourceStrings.Lookup(146077));

	public static string ImportDateText => Localize(ResourceStrings.Lookup(146060));

	public static string ImportProgressText => Localize(ResourceStrings.Lookup(146105));

	public static string ImportCompleteText => Localize(ResourceStrings.Lookup(145756));

	public static string ImportFailedText => Localize(ResourceStrings.Lookup(145739));

	public static string ImportCancelText => Localize(ResourceStrings.Lookup(145785));

	public static string ImportAgainText => Localize(ResourceStrings.Lookup(145770));

	public static string PrintOptionsText => Localize(ResourceStrings.Lookup(145693));

	public static string PrintFormatText => Localize(ResourceStrings.Lookup(145675));

	public static string PrintLocationText => Localize(ResourceStrings.Lookup(145713));

	public static string PrintNameText => Localize(ResourceStrings.Lookup(145884));

	public static string PrintDateText => Localize(ResourceStrings.Lookup(145866));

	public static string PrintProgressText => Localize(ResourceStrings.Lookup(145917));

	public static string PrintCompleteText => Localize(ResourceStrings.Lookup(145895));

	public static string PrintFailedText => Localize(ResourceStrings.Lookup(145811));

	public static string PrintCancelText => Localize(ResourceStrings.Lookup(145852));

	public static string PrintAgainText => Localize(ResourceStrings.Lookup(145846));

	public static string PrintPreviewLabelText => Localize(ResourceStrings.Lookup(145826));

	public static string ColorSchemeText => Localize(ResourceStrings.Lookup(145490));

	public static string ColorPrimaryText => Localize(ResourceStrings.Lookup(145530));

	public static string ColorSecondaryText => Localize(ResourceStrings.Lookup(145439));

	public static string ColorAccentText => Localize(ResourceStrings.Lookup(145469));

	public static string ColorBackgroundText => Localize(ResourceStrings.Lookup(145444));

	public static string ColorForegroundText => Localize(ResourceStrings.Lookup(145619));

	public static string ColorBorderText => Localize(ResourceStrings.Lookup(145662));

	public static string ColorHighlightText => Localize(ResourceStrings.Lookup(145642));

	public static string ColorShadowText => Localize(ResourceStrings.Lookup(145557));

	public static string ColorErrorText => Localize(ResourceStrings.Lookup(145542));

	public static string ColorWarningText => Localize(ResourceStrings.Lookup(145597));

	public static string ColorSuccessText => Localize(ResourceStrings.Lookup(145584));

	public static string ColorInfoText => Localize(ResourceStrings.Lookup(145568));

	public static string FontSizeText => Localize(ResourceStrings.Lookup(145233));

	public static string FontWeightText => Localize(ResourceStrings.Lookup(145218));

	public static string FontFamilyText => Localize(ResourceStrings.Lookup(145263));

	public static string FontStyleText => Localize(ResourceStrings.Lookup(145182));

	public static string LineHeightText => Localize(ResourceStrings.Lookup(145169));

	public static string LetterSpacingText => Localize(ResourceStrings.Lookup(145215));

	public static string TextAlignText => Localize(ResourceStrings.Lookup(145199));

	public static string TextWrapText => Localize(ResourceStrings.Lookup(145371));

	public static string TextColorText => Localize(ResourceStrings.Lookup(145351));

	public static string TextSizeText => Localize(ResourceStrings.Lookup(145401));

	public static string TextStyleText => Localize(ResourceStrings.Lookup(145380));

	public static string TextDecorationText => Localize(ResourceStrings.Lookup(145300));

	public static string TextTransformText => Localize(ResourceStrings.Lookup(145342));

	public static string TextShadowText => Localize(ResourceStrings.Lookup(145321));

	public static string ButtonStyleText => Localize(ResourceStrings.Lookup(144975));

	public static string ButtonColorText => Localize(ResourceStrings.Lookup(145010));

	public static string ButtonSizeText => Localize(ResourceStrings.Lookup(144923));

	public static string ButtonShapeText => Localize(ResourceStrings.Lookup(144901));

	public static string ButtonIconText => Localize(ResourceStrings.Lookup(144946));

	public static string ButtonHintText => Localize(ResourceStrings.Lookup(144932));

	public static string ButtonPressedText => Localize(ResourceStrings.Lookup(145111));

	public static string ButtonHoverText => Localize(ResourceStrings.Lookup(145104));

	public static string ButtonDisabledText => Localize(ResourceStrings.Lookup(145151));

	public static string ButtonGroupText => Localize(ResourceStrings.Lookup(145049));

	public static string ButtonPrimaryText => Localize(ResourceStrings.Lookup(145040));

	public static string ButtonSecondaryText => Localize(ResourceStrings.Lookup(145085));

	public static string IconText => Localize(ResourceStrings.Lookup(144734));

	public static string IconSmallText => Localize(ResourceStrings.Lookup(144718));

	public static string IconLargeText => Localize(ResourceStrings.Lookup(144758));

	public static string IconColorText => Localize(ResourceStrings.Lookup(144742));

	public static string IconNameText => Localize(ResourceStrings.Lookup(144659));

	public static string IconSetText => Localize(ResourceStrings.Lookup(144703));

	public static string IconPathText => Localize(ResourceStrings.Lookup(144679));

	public static string MarginText => Localize(ResourceStrings.Lookup(144855));

	public static string PaddingText => Localize(ResourceStrings.Lookup(144835));

	public static string BorderText => Localize(ResourceStrings.Lookup(144876));

	public static string RadiusText => Localize(ResourceStrings.Lookup(144789));

	public static string WidthText => Localize(ResourceStrings.Lookup(144830));

	public static string HeightText => Localize(ResourceStrings.Lookup(144815));

	public static string MinWidthText => Localize(ResourceStrings.Lookup(144468));

	public static string MaxWidthText => Localize(ResourceStrings.Lookup(144451));

	/// <summary>
	/// CookbooksText sits among layout labels but reads a cookbook key; position in the class has
	/// no meaning.
	/// </summary>
	public static string CookbooksText => Localize(ResourceStrings.Lookup(144494));

	public static string MinHeightText => Localize(ResourceStrings.Lookup(144480));

	public static string MaxHeightText => Localize(ResourceStrings.Lookup(144394));

	public static string OpacityText => Localize(ResourceStrings.Lookup(144438));

	public static string VisibilityText => Localize(ResourceStrings.Lookup(144419));

	public static string ZIndexText => Localize(ResourceStrings.Lookup(144591));

	public static string CursorText => Localize(ResourceStrings.Lookup(144631));

	public static string TooltipText => Localize(ResourceStrings.Lookup(144543));

	public static string PlaceholderLabelText => Localize(ResourceStrings.Lookup(144525));

	public static string WatermarkText => Localize(ResourceStrings.Lookup(144564));

	public static string CaptionLabelText => Localize(ResourceStrings.Lookup(144544));

	public static string DividerText => Localize(ResourceStrings.Lookup(144204));

	public static string SeparatorText => Localize(ResourceStrings.Lookup(144248));

	public static string SpacerText => Localize(ResourceStrings.Lookup(144236));

	public static string ContainerText => Localize(ResourceStrings.Lookup(144153));

	public static string WrapperText => Localize(ResourceStrings.Lookup(144129));

	public static string ScrollText => Localize(ResourceStrings.Lookup(144170));

	public static string ScrollbarText => Localize(ResourceStrings.Lookup(144351));

	public static string ViewportText => Localize(ResourceStrings.Lookup(144330));

	public static string OverlayText => Localize(ResourceStrings.Lookup(144376));

	public static string ModalText => Localize(ResourceStrings.Lookup(144365));

	public static string PopupText => Localize(ResourceStrings.Lookup(144358));

	public static string FlyoutText => Localize(ResourceStrings.Lookup(144283));

	public static string DropdownText => Localize(ResourceStrings.Lookup(144260));

	public static string ComboBoxText => Localize(ResourceStrings.Lookup(144305));

	public static string CheckBoxText => Localize(ResourceStrings.Lookup(143960));

	public static string RadioText => Localize(ResourceStrings.Lookup(143937));

	public static string ToggleText => Localize(ResourceStrings.Lookup(143982));

	public static string SliderText => Localize(ResourceStrings.Lookup(143899));

	public static string SpinnerText => Localize(ResourceStrings.Lookup(143878));

	public static string ProgressBarText => Localize(ResourceStrings.Lookup(143921));

	public static string StatusIconText => Localize(ResourceStrings.Lookup(144092));

	public static string AvatarText => Localize(ResourceStrings.Lookup(144071));

	public static string BadgeText => Localize(ResourceStrings.Lookup(144111));

	public static string ChipText => Localize(ResourceStrings.Lookup(144024));

	public static string PillText => Localize(ResourceStrings.Lookup(144003));

	public static string HyperlinkText => Localize(ResourceStrings.Lookup(144045));

	public static string TooltipHintText => Localize(ResourceStrings.Lookup(143705));

	public static string ShortcutText => Localize(ResourceStrings.Lookup(143684));

	/// <summary>
	/// Maps a known key to its display text and passes any other key through untranslated; null
	/// returns null. Comparisons run top to bottom, and the first equal key wins. Some branches
	/// localize the same key they matched, others a different one. Example: a key equal to
	/// Lookup(143712) returns Localize of that same key, while one equal to Lookup(143726) returns
	/// Localize(Lookup(143575)).
	/// </summary>
	public static string LookupKeyName(string key)
	{
		// Checked first, so the string comparisons never run for null.
		if (key == null)
		{
			return null;
		}
		// Each test calls ResourceStrings.Lookup anew, so an unmatched key costs one lookup per
		// branch before it falls through.
		if (key == ResourceStrings.Lookup(143726))
		{
			return Localize(ResourceStrings.Lookup(143575));
		}
		if (key == ResourceStrings.Lookup(143712))
		{
			// This branch localizes the very key it matched, so the result depends only on the
			// translation files.
			return Localize(ResourceStrings.Lookup(143712));
		}
		if (key == ResourceStrings.Lookup(143634))
		{
			return Localize(ResourceStrings.Lookup(143634));
		}
		if (key == ResourceStrings.Lookup(143629))
		{
			return Localize(ResourceStrings.Lookup(143629));
		}
		if (key == ResourceStrings.Lookup(143620))
		{
			// Here the display key differs from the matched key; changing either number affects
			// only this branch.
			return Localize(ResourceStrings.Lookup(143560));
		}
		if (key == ResourceStrings.Lookup(143673))
		{
			return Localize(ResourceStrings.Lookup(143543));
		}
		if (key == ResourceStrings.Lookup(143658))
		{
			// The display key for this branch comes from another id range; every branch's pair of
			// ids is independent of the others.
			return Localize(ResourceStrings.Lookup(151317));
		}
		if (key == ResourceStrings.Lookup(143839))
		{
			return Localize(ResourceStrings.Lookup(143612));
		}
		if (key == ResourceStrings.Lookup(143818))
		{
			return Localize(ResourceStrings.Lookup(151414));
		}
		if (key == ResourceStrings.Lookup(143747))
		{
			return Localize(ResourceStrings.Lookup(143494));
		}
		if (key == ResourceStrings.Lookup(143793))
		{
			return Localize(ResourceStrings.Lookup(143531));
		}
		if (key == ResourceStrings.Lookup(143449))
		{
			// Another branch that localizes the key it matched, so adding a translation for that
			// key is enough to change its text.
			return Localize(ResourceStrings.Lookup(143449));
		}
		if (key == ResourceStrings.Lookup(143442))
		{
			return Localize(ResourceStrings.Lookup(143442));
		}
		if (key == ResourceStrings.Lookup(143487))
		{
			return Localize(ResourceStrings.Lookup(151373));
		}
		if (key == ResourceStrings.Lookup(143465))
		{
			return Localize(ResourceStrings.Lookup(151399));
		}
		if (key == ResourceStrings.Lookup(143379))
		{
			return Localize(ResourceStrings.Lookup(151305));
		}
		if (key == ResourceStrings.Lookup(143421))
		{
			return Localize(ResourceStrings.Lookup(151349));
		}
		if (key == ResourceStrings.Lookup(143399))
		{
			return Localize(ResourceStrings.Lookup(143399));
		}
		if (key == ResourceStrings.Lookup(143583))
		{
			return Localize(ResourceStrings.Lookup(143583));
		}
		if (key == ResourceStrings.Lookup(143865))
		{
			return Localize(ResourceStrings.Lookup(143865));
		}
		if (key == ResourceStrings.Lookup(143855))
		{
			return Localize(ResourceStrings.Lookup(143597));
		}
		if (key == ResourceStrings.Lookup(143766))
		{
			return Localize(ResourceStrings.Lookup(143512));
		}
		if (key == ResourceStrings.Lookup(143455))
		{
			return Localize(ResourceStrings.Lookup(143455));
		}
		if (key == ResourceStrings.Lookup(143439))
		{
			// The last mapped key; a key that matches no branch reaches the return below.
			return Localize(ResourceStrings.Lookup(151387));
		}
		// An unknown key is returned as given, neither localized nor logged, unlike the miss path
		// inside Localize.
		return key;
	}

	/// <summary>
	/// The localized text that MapSpecialValueToKey returns for its first raw value and that
	/// MapKeyToSpecialValue recognises.
	/// </summary>
	public static string NoneValueText => Localize(ResourceStrings.Lookup(151121));

	public static string FirstValueText => Localize(ResourceStrings.Lookup(151114));

	public static string SecondValueText => Localize(ResourceStrings.Lookup(151109));

	/// <summary>
	/// Turns one of three raw values into display text; anything else, null included, is returned
	/// unchanged. String == compares contents ordinally, so a value differing only in case does not
	/// match.
	/// </summary>
	public static string MapSpecialValueToKey(string value)
	{
		if (value == ResourceStrings.Lookup(151166))
		{
			return NoneValueText;
		}
		if (value == ResourceStrings.Lookup(151163))
		{
			return FirstValueText;
		}
		if (value == ResourceStrings.Lookup(151154))
		{
			return SecondValueText;
		}
		return value;
	}

	/// <summary>
	/// Runs the other way: text equal to NoneValueText, FirstValueText or SecondValueText becomes a
	/// fixed raw value. The tests run in that order, so the first match wins if two translations
	/// coincide. Each test localizes again, so text produced under a different UI culture will not
	/// match and passes through unchanged.
	/// </summary>
	public static string MapKeyToSpecialValue(string value)
	{
		if (!(value == NoneValueText))
		{
			if (!(value == FirstValueText))
			{
				if (value == SecondValueText)
				{
					// The raw values returned here come from their own Lookup ids, separate from
					// those tested in MapSpecialValueToKey; a round trip holds only where the two
					// sets agree.
					return ResourceStrings.Lookup(151139);
				}
				return value;
			}
			return ResourceStrings.Lookup(151144);
		}
		return ResourceStrings.Lookup(151151);
	}

	/// <summary>
	/// Sixteen culture names that LoadCultureStrings will load; a UI language outside this list
	/// goes straight to the default culture in Localize. Adding a language means adding its name
	/// here and placing its resource at the URI built in LoadCultureStrings. The initializer calls
	/// only ResourceStrings.Lookup, so it does not depend on CultureCache, which is declared below.
	/// </summary>
	private static List<string> SupportedCultures = new List<string>
	{
		ResourceStrings.Lookup(151068), ResourceStrings.Lookup(151067), ResourceStrings.Lookup(151062), ResourceStrings.Lookup(151061), ResourceStrings.Lookup(151056), ResourceStrings.Lookup(151055), ResourceStrings.Lookup(151050), ResourceStrings.Lookup(151049), ResourceStrings.Lookup(151044), ResourceStrings.Lookup(151043),
		ResourceStrings.Lookup(151102), ResourceStrings.Lookup(151101), ResourceStrings.Lookup(151096), ResourceStrings.Lookup(151095), ResourceStrings.Lookup(151090), ResourceStrings.Lookup(151089)
	};

	// Called by the sign-up window and the purchase receipt but absent from this list: looked up by
	// their own names, as Paprika.Localization.Strings does.
	public static string RegisterTitleText => Localize(nameof(RegisterTitleText));

	/// <summary>
	/// nameof yields the identifier text, so renaming one of these properties changes the key it
	/// requests, and the translation files must then hold an entry under the new name.
	/// </summary>
	public static string IAP_Receipt => Localize(nameof(IAP_Receipt));

	public static string IAP_Signature => Localize(nameof(IAP_Signature));

	public static string IAP_Environment => Localize(nameof(IAP_Environment));

	public static string IAP_BundleID => Localize(nameof(IAP_BundleID));

	public static string iAP_AppVersionID => Localize(nameof(iAP_AppVersionID));

	public static string IAP_ProductId => Localize(nameof(IAP_ProductId));

	public static string IAP_PurchaseDate => Localize(nameof(IAP_PurchaseDate));

	public static string IAP_IsActive => Localize(nameof(IAP_IsActive));

	public static string IAP_IsTrial => Localize(nameof(IAP_IsTrial));

	public static string IAP_IsCertValid => Localize(nameof(IAP_IsCertValid));

	/// <summary>
	/// Like its neighbours, this reads through Localize, so a missing entry returns the property's
	/// own name and logs an error.
	/// </summary>
	public static string IAP_ProductCount => Localize(nameof(IAP_ProductCount));

	/// <summary>
	/// Maps a culture name to its parsed dictionary. It is written only by LoadCultureStrings after
	/// a full parse and is never cleared in this class, so changes to a resource after its first
	/// load are not seen for the rest of the process.
	/// </summary>
	private static Dictionary<string, Dictionary<string, string>> CultureCache = new Dictionary<string, Dictionary<string, string>>();
}
