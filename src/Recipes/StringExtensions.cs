/*
 * String helpers for the recipe code: comparison and blank checks, gzip and SHA-256 encoding, URL
 * host extraction and normalization, markup cleanup, splitting, file-name sanitizing and duration
 * parsing. Most members stand alone. ToCleanText chains StripMarkup and CollapseWhitespace,
 * ToNonEmptyLines relies on NormalizeLineBreaks, and SafeExtractHost guards ExtractHost. The regex
 * fields are static and shared by all callers. Null handling differs per method: some return null
 * or empty input unchanged, while others dereference it and throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Recipes
{
    public static class StringExtensions
    {
        /// <summary>
        /// Returns false when either side is null, including when both are null.
        /// </summary>
        public static bool EqualsIgnoreCase(this string value, string other)
        {
            return value != null && other != null && string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The GZipStream must be disposed before ToArray so the gzip trailer is written. Disposing
        /// it also closes sourceStream, but MemoryStream.ToArray still works on a closed stream.
        /// </summary>
        public static byte[] CompressGzip(this string value)
        {
            byte[] bufData = Encoding.UTF8.GetBytes(value);
            using var input = new MemoryStream(bufData);
            using var sourceStream = new MemoryStream();
            using (var gzipStream = new GZipStream(sourceStream, CompressionMode.Compress))
            {
                input.CopyTo(gzipStream);
            }
            return sourceStream.ToArray();
        }

        /// <summary>
        /// Throws on null; whitespace-only strings count as blank.
        /// </summary>
        public static bool IsBlank(this string value)
        {
            return value.Trim().Length == 0;
        }

        /// <summary>
        /// end is exclusive: "abcdef".Slice(1, 4) takes 3 characters and returns "bcd".
        /// </summary>
        public static string Slice(this string value, int start, int end)
        {
            return value.Substring(start, end - start);
        }

        /// <summary>
        /// A 300-character string with the default limit comes back as its first 235 characters;
        /// shorter strings are returned as is.
        /// </summary>
        public static string Truncate(this string value, int maxLength = 235)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            if (value.Length <= maxLength)
                return value;

            return value[..maxLength];
        }

        public static string ComputeSha256Hex(this string value)
        {
            var sha256 = SHA256.Create();
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            byte[] hashBytes = sha256.ComputeHash(bytes);
            // BitConverter produces "AB-CD-..."; removing the dashes leaves 64 uppercase hex
            // characters for the 32-byte hash.
            return BitConverter.ToString(hashBytes).Replace("-", string.Empty);
        }

        /// <summary>
        /// The pattern allows an optional minus sign, digits, an optional dot and at least one
        /// trailing digit. "-3", ".5" and "1.25" match; "1." and "" do not.
        /// </summary>
        public static bool IsNumeric(this string value)
        {
            if (value.Length == 1 && char.IsDigit(value[0]))
                return true;

            if (NumericPattern.IsMatch(value))
                return true;

            return false;
        }

        public static bool IsDecimal(this string value)
        {
            decimal num;

            // decimal.TryParse uses the current culture, so the accepted decimal and group
            // separators follow it.
            return decimal.TryParse(value, out num);
        }

        /// <summary>
        /// An empty string returns true, because the loop never runs.
        /// </summary>
        public static bool IsPunctuationOnly(this string value)
        {
            for (int left = 0; left < value.Length; left++)
            {
                if (!CharExtensions.IsPunctuationOrSymbol(value[left]))
                    return false;
            }
            return true;
        }

        public static bool StartsWithUpper(this string value)
        {
            // Throws on an empty string.
            return char.IsUpper(value[0]);
        }

        public static bool IsAllUpper(this string value)
        {
            // Strings with no letters, such as "123", count as all upper. ToUpper uses the current
            // culture.
            return value == value.ToUpper();
        }
        public static string Capitalize(this string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            // Only the first character is uppercased; the rest keep their case.
            return char.ToUpper(input.First()) + input.Substring(1);
        }

        public static bool HasContent(this string str)
        {
            return !String.IsNullOrWhiteSpace(str);
        }

        public static string ExtractHost(this string url)
        {
            string result = url;

            if (!url.StartsWith("https:") && !url.StartsWith("http:"))
            {
                url = "https:" + url;
            }

            try
            {
                Uri uri = new Uri(url);
                result = uri.Host;
            }
            catch (Exception ex)
            {
            }

            return result.Replace("www.", "").Capitalize();
        }

        public static string? NormalizeUrl(this string? rawText)
        {
            if (!rawText.HasContent()) return null;
            var cleaned = rawText.Trim();

            if (SchemePattern.IsMatch(cleaned))
            {
                if (!Uri.TryCreate(cleaned, UriKind.Absolute, out var direct))
                {
                    return null;
                }

                return cleaned;
            }

            var authorityDelimiter = cleaned.IndexOfAny(['/', '?', '#']);
            var authority = authorityDelimiter >= 0 ? cleaned[..authorityDelimiter] : cleaned;

            if (!authority.All(c => char.IsLetterOrDigit(c) || @"-._~%:@[]!$&'()*+,;=".IndexOf(c) >= 0))
                return null;

            var segments = authority.Split('.');
            var tld = segments.Last();

            if (segments.Length < 2 || segments.Any(string.IsNullOrWhiteSpace) || tld.Length < 2 || !tld.All(char.IsLetter))
            {
                return null;
            }

            var candidate = $"http://{cleaned}";

            if (!Uri.TryCreate(candidate, UriKind.Absolute, out _))
            {
                return null;
            }

            return candidate;
        }

        public static string SafeExtractHost(this string value)
        {
            // Null or whitespace input is returned unchanged instead of reaching ExtractHost,
            // which would throw on null.
            if (string.IsNullOrWhiteSpace(value))
                return value;
            return value.ExtractHost();
        }

        public static string? FindFirstMatch(this string text)
        {
            Match match = YouTubePattern.Match(text);
            return match.Success ? match.Groups[0].Value : null;
        }

        public static string[] Split5(this string input, DisplayMode delimiter)
        {
            if (string.IsNullOrEmpty(input))
                return [];

            // Split() with no arguments splits on any whitespace character.
            if (delimiter == DisplayMode.Dark)
                return input.Split();

            // Empty entries are kept, so "a,,b" gives "a", "" and "b".
            return input.Split(new[] { ",", ";", ":", "|", "\n" }, StringSplitOptions.None);
        }

        public static string[] Split4(this string input, string delimiter)
        {
            // The whole delimiter string is the separator, and empty entries are kept.
            return input.Split([delimiter], StringSplitOptions.None);
        }

        public static string? StripMarkup(this string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            // Removes anything from '<' to the next '>', so "<b>Salt</b>" becomes "Salt". A '<'
            // with no closing '>' stays in place.
            return Regex.Replace(input, @"<[^>]*>", string.Empty);
        }

        public static string? CollapseWhitespace(this string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            // Only runs of two or more whitespace characters collapse to one space; a single tab
            // or newline is kept. "a  \n b" becomes "a b".
            return Regex.Replace(input, @"\s{2,}", " ").Trim();
        }

        public static string? ToCleanText(this string? input)
        {
            if (input == null) return null;
            return input.StripMarkup()?.CollapseWhitespace();
        }

        public static List<string> ToNonEmptyLines(this string s)
        {
            if (string.IsNullOrEmpty(s))
                return new List<string>();

            // Normalizing CRLF and CR to LF first lets one split on '\n' handle every line ending.
            // Lines are trimmed, and empty ones are dropped.
            return s.NormalizeLineBreaks().Split('\n').Select(a => a.Trim()).Where(a => a.Length > 0).ToList();
        }

        public static string RemoveDiacritics(this string str)
        {
            if (string.IsNullOrEmpty(str))
                return str;

            // FormKD splits accented letters into a base letter plus combining marks, which the
            // loop drops, so "Crème" becomes "creme". Compatibility forms are also folded, such as
            // the "ﬁ" ligature to "fi".
            string normalized = str.Normalize(NormalizationForm.FormKD);
            var builder = new StringBuilder(normalized.Length);

            foreach (var c in normalized)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    builder.Append(c);
            }

            return builder.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
        }

        /// <summary>
        /// Keeps only printable ASCII (32 to 126) and drops the reserved characters listed below.
        /// "Mac &amp; Cheese: Best?" becomes "Mac &amp; Cheese Best", and "Crème" becomes "Crme".
        /// </summary>
        public static string SanitizeFileName(this string fileName)
        {
            var result = new StringBuilder();
            foreach (char c in fileName)
            {
                if (c >= 32 && c < 127)
                {
                    switch (c)
                    {
                        case '<':
                        case '>':
                        case ':':
                        case '"':
                        case '/':
                        case '\\':
                        case '|':
                        case '?':
                        case '*':
                            continue;
                        default:
                            result.Append(c);
                            break;
                    }
                }
            }

            return result.ToString();
        }

        public static string RemoveInvalidFileNameChars(this string fileName)
        {
            // The removed set comes from Path.GetInvalidFileNameChars, so it depends on the
            // platform.
            var invalidChars = Regex.Escape(new string(Path.GetInvalidFileNameChars()));
            var pattern = $"[{invalidChars}]";
            return Regex.Replace(fileName, pattern, "");
        }

        public static bool IsValidFileName(this string fileName)
        {
            Regex regex = new Regex($"^[^{Regex.Escape(new string(Path.GetInvalidFileNameChars()))}]+$");
            // True means the name is non-empty and holds no invalid character.
            return regex.IsMatch(fileName); // true if valid
        }

        public static string UrlEncode(this string input)
        {
            // Encodes everything but unreserved characters, so a space becomes "%20" and "/"
            // becomes "%2F".
            return Uri.EscapeDataString(input);
        }

        public static string UrlDecode(this string input)
        {
            return Uri.UnescapeDataString(input);
        }

        public static string HtmlEncode(this string input)
        {
            // Encodes only these five characters; the apostrophe becomes "&apos;".
            var sb = new StringBuilder(input.Length);

            foreach (char c in input)
            {
                switch (c)
                {
                    case '<': sb.Append("&lt;"); break;
                    case '>': sb.Append("&gt;"); break;
                    case '&': sb.Append("&amp;"); break;
                    case '\'': sb.Append("&apos;"); break;
                    case '"': sb.Append("&quot;"); break;
                    default: sb.Append(c); break;
                }
            }

            return sb.ToString();
        }


        // Convert literal entities (i.e. &gt; to >)
        public static string HtmlDecode(this string input)
        {
            return WebUtility.HtmlDecode(input);
        }

        /// <summary>
        /// Matches a CRLF pair or a lone CR, so both become a single LF.
        /// </summary>
        private static Regex LineBreakPattern = new Regex(@"\r\n?", RegexOptions.Compiled);
        public static string NormalizeLineBreaks(this string s)
        {
            return LineBreakPattern.Replace(s, "\n");
        }

        private static readonly Regex SchemePattern = new Regex(
            @"^[a-z][a-z\d+.-]*://",
            RegexOptions.Compiled);

        public static string? ReplaceRange(this string? input, int startIndex, int length, string newString)
        {

            // The removal count is length minus startIndex, so length acts as an end index.
            // ReplaceRange("abcdef", 1, 3, "X") removes "bc" and returns "aXdef". When the count
            // is zero or less, newString is only inserted. Null input is treated as an empty
            // string.
            int realDistanceToMove = length - startIndex;

            StringBuilder sb;
            if (input == null)
                sb = new StringBuilder();
            else
                sb = new StringBuilder(input);

            if (realDistanceToMove > 0)
            {
                sb.Remove(startIndex, realDistanceToMove);
            }

            sb.Insert(startIndex, newString);

            return sb.ToString();
        }

        public static Regex NumericPattern = new Regex(@"^-?\d*\.?\d+$");
        /// <summary>
        /// Group 1 captures the 11-character segment after "youtu.be/" or after "youtube.com/"
        /// followed by shorts/, live/ or a watch path.
        /// </summary>
        private static Regex YouTubePattern = new Regex(@"^(?:.*?/)?youtu(?:\.be/|be\.com/(?:shorts/|live/|watch(?:_popup)?(?:\?v=|/v/|/)?))([^?#&/]{11})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Returns -1 for blank input or when the duration parser gives no value; otherwise it
        /// returns the parsed amount.
        /// </summary>
        public static double ParseDoubleOrDefault(this string str)
        {
            double temp = -1;


            if (!HasContent(str)) return -1;

            double? amount = DurationParser.Instance.ParseExtendedDuration(str);
            if (amount.HasValue)
                return amount.Value;

            return temp;
        }
    }

}
