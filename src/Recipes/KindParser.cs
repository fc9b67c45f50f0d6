/*
 * Maps a provider name, compared without regard to case, to an Alignment value and returns whether
 * the name was recognized.
 */
#nullable disable

using System;

namespace Recipes
{
    public static class KindParser
    {
        #region IParsing

        public static bool TryParseKind(string s, out Alignment result)
        {
            if (string.Equals(s, "openai", StringComparison.OrdinalIgnoreCase))
            {
                result = Alignment.Left;
                return true;
            }

            if (string.Equals(s, "ollama", StringComparison.OrdinalIgnoreCase))
            {
                result = Alignment.Center;
                return true;
            }

            if (string.Equals(s, "litellm", StringComparison.OrdinalIgnoreCase))
            {
                result = Alignment.Right;
                return true;
            }

            // Unrecognized input, including null, still sets result to Alignment.Left, so callers
            // must check the returned flag rather than the value.
            result = Alignment.Left;
            return false;
        }
        #endregion
    }
}
