/*
 * Tests text against a compiled regex built from a resource string, returning the caller's
 * fallback instead when the text is null.
 */
using System.Text.RegularExpressions;

namespace Recipes
{
    internal class PatternMatcher
    {
        public static bool Matches(string text, bool fallback = false)
        {
            if (text == null)
                return fallback;
            return Pattern.IsMatch(text);
        }

        public static Regex Pattern = new Regex(ResourceStrings.Lookup(63937), RegexOptions.Compiled);
    }
}
