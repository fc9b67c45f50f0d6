/*
 * Helpers that map typographic characters in a string to plain ones.
 */
namespace Recipes {
    public class TextNormalizer {
        public static string NormalizeDashes(string text) {
            return text.Replace('⁄', '/').Replace('–', '-').Replace('—', '-');
        }
 
        public static string CleanTitle(string text) {
            char[] trimChars = new char[] {
                '+',
                '-',
                '–',
                '—',
                '_',
                '•',
                '·',
                '*',
                '#',
            };
 
            // Trimming happens first, so characters left at the ends after removing the two
            // looked-up strings are kept; curly quotes and the backtick then become straight
            // quotes.
            return text.Trim(trimChars).Replace(ResourceStrings.Lookup(9592), "").Replace(ResourceStrings.Lookup(9690), "").Replace('’', '\'').Replace('‘', '\'').Replace('`', '\'').Replace('“', '"').Replace('”', '"');
        }
    }
}
