/*
 * Splits filter text into flagged terms, and provides fixed help link rows and a fallback row.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Recipes
{
	public static class FilterParser
	{
		public static readonly RowItem FallbackRow = new RowItem(null, null, ResourceStrings.Lookup(106169), ResourceStrings.Lookup(106152), false);

		private static readonly Regex s_Splitter = new Regex(ResourceStrings.Lookup(105797));

		public static List<RowItem> HelpLinks
		{
			get
			{
				return new List<RowItem>
				{
					new RowItem(null, Strings.AboutTermsText, ResourceStrings.Lookup(106087), ResourceStrings.Lookup(106020), false),
					new RowItem(null, Strings.SharingLinkText, ResourceStrings.Lookup(106204), ResourceStrings.Lookup(106176), false),
					new RowItem(null, Strings.AboutFeedbackText, ResourceStrings.Lookup(106124), ResourceStrings.Lookup(106115), false)
				};
			}
		}

		/// <summary>
		/// Null text is treated as empty, and empty parts are skipped. A part longer than two
		/// characters that starts and ends with the marker string is flagged true with its first
		/// and last characters cut off, so a 5-character part keeps its middle 3. Any other part is
		/// flagged false with every marker removed, which can leave empty text.
		/// </summary>
		public static List<KeyValuePair<string, bool>> ParseTerms(string text)
		{
			List<KeyValuePair<string, bool>> terms = new List<KeyValuePair<string, bool>>();
			foreach (string part in s_Splitter.Split(text ?? ""))
			{
				if (part.Length == 0)
					continue;

				if (part.Length > 2 && part.StartsWith(ResourceStrings.Lookup(106171)) && part.EndsWith(ResourceStrings.Lookup(106171)))
				{
					terms.Add(new KeyValuePair<string, bool>(part.Substring(1, part.Length - 2), true));
				}
				else
				{
					terms.Add(new KeyValuePair<string, bool>(part.Replace(ResourceStrings.Lookup(106171), ""), false));
				}
			}
			return terms;
		}
	}
}
