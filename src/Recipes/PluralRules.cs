using System;

namespace Recipes
{
    /// <summary>
    /// Plural category of a count in a language (CLDR cardinal rules, integers only):
    /// <see cref="ShareTarget.Clipboard"/> is "one", <see cref="ShareTarget.Messages"/> is "few",
    /// <see cref="ShareTarget.Other"/> is every other category.
    /// </summary>
    public static class PluralRules
    {
        public static ShareTarget GetPluralCategory(long count, string locale)
        {
            long n = Math.Abs(count);
            string language = (locale ?? "").Split('-', '_')[0].ToLowerInvariant();
            switch (language)
            {
                case "ja": case "zh": case "ko": case "vi": case "th": case "id": case "ms":
                    return ShareTarget.Other;
                case "fr": case "pt":
                    return n <= 1 ? ShareTarget.Clipboard : ShareTarget.Other;
                case "ru": case "uk": case "be": case "sr": case "hr": case "bs":
                    if (n % 10 == 1 && n % 100 != 11)
                        return ShareTarget.Clipboard;
                    return IsFew(n) ? ShareTarget.Messages : ShareTarget.Other;
                case "pl":
                    if (n == 1)
                        return ShareTarget.Clipboard;
                    return IsFew(n) ? ShareTarget.Messages : ShareTarget.Other;
                case "cs": case "sk":
                    if (n == 1)
                        return ShareTarget.Clipboard;
                    return n >= 2 && n <= 4 ? ShareTarget.Messages : ShareTarget.Other;
                default:
                    return n == 1 ? ShareTarget.Clipboard : ShareTarget.Other;
            }
        }

        // 2-4, 22-24, 32-34 ... but not 12-14.
        private static bool IsFew(long n) => n % 10 >= 2 && n % 10 <= 4 && (n % 100 < 12 || n % 100 > 14);
    }
}
