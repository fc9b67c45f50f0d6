using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Recipes {
    /// <summary>
    /// Finds web addresses in text: each as (start, exclusive end, text as written, URL to open).
    /// </summary>
    static class LinkFinder {
        private static readonly Regex Candidate = new Regex(@"(?<![\w.@/-])(?:[a-zA-Z][a-zA-Z\d+.-]*://)?[\p{L}\d-]+(?:\.[\p{L}\d-]+)+(?:[/?#][^\s<>]*)?");

        public static List<(int, int, string, string)> FindLinks(string text) {
            var links = new List<(int, int, string, string)>();

            foreach (Match match in Candidate.Matches(text)) {
                string value = match.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', '\'', '"');
                string url = StringExtensions.NormalizeUrl(value);

                if (url != null) {
                    links.Add((match.Index, match.Index + value.Length, value, url));
                }
            }

            return links;
        }
    }
}
