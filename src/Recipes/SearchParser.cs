/*
 * Splits search text into tokens and marks parts wrapped in either of two markers as strong or
 * emphasis.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Recipes
{
	public static class SearchParser
	{
		private static readonly Regex s_Splitter = new Regex(ResourceStrings.Lookup(106062), RegexOptions.Singleline);

		public static List<SearchToken> Tokenize(string text)
		{
			List<SearchToken> tokens = new List<SearchToken>();
			foreach (string part in s_Splitter.Split(text ?? ""))
			{
				if (part.Length == 0)
					continue;

				// A part longer than four characters that starts and ends with the first marker
				// becomes strong, and one wrapped in the second marker becomes emphasis. Two
				// characters are cut from each end, so a 9-character part keeps its middle 5.
				// Otherwise both markers are removed from the part.
				if (part.Length > 4 && part.StartsWith(ResourceStrings.Lookup(106392)) && part.EndsWith(ResourceStrings.Lookup(106392)))
				{
					tokens.Add(new SearchToken(part.Substring(2, part.Length - 4), true, false));
				}
				else if (part.Length > 4 && part.StartsWith(ResourceStrings.Lookup(106373)) && part.EndsWith(ResourceStrings.Lookup(106373)))
				{
					tokens.Add(new SearchToken(part.Substring(2, part.Length - 4), false, true));
				}
				else
				{
					tokens.Add(new SearchToken(part.Replace(ResourceStrings.Lookup(106392), "").Replace(ResourceStrings.Lookup(106373), ""), false, false));
				}
			}
			return tokens;
		}
	}
}
