/*
 * Indexes shortcut phrases by the token keys they parse into, so Match can find the longest
 * shortcut starting at a cursor. One-key shortcuts go into singles. Longer ones go into forests
 * under their first key, stored as their remaining keys, and each forest list is sorted longest
 * first. Match reads the cursor but never advances it, so the caller must move it by the number of
 * tokens returned.
 */
namespace Recipes {
    public class CitationIndex {
        // Hash of forests, by first element of path
        //  Key is the first element of the path, values are lists of paths that start with it, subsuequent terms in the paths
        private System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<System.Collections.Generic.List<string>>> forests = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<System.Collections.Generic.List<string>>>();
 
        // Hash of singles
        private System.Collections.Generic.HashSet<string> singles = new System.Collections.Generic.HashSet<string>();
 
        public CitationIndex(System.Collections.Generic.IEnumerable<string> shortcuts) {
            Build(shortcuts);
        }
 
        // Split all the shortcuts into trees, maintaining order.
 
        private void Build(System.Collections.Generic.IEnumerable<string> shortcuts) {
            MarkupLineParser parser = new MarkupLineParser();
 
            // Duplicate shortcut strings are dropped before parsing, and a shortcut that parses to
            // no tokens is ignored.
            foreach (string shortcut in new System.Collections.Generic.HashSet<string>(shortcuts)) {
                System.Collections.Generic.List<string> keys = System.Linq.Enumerable.ToList<string>(System.Linq.Enumerable.Select<Token, string>((System.Collections.Generic.IEnumerable<Token>)parser.ParseLines(shortcut), token => token.Key));
 
                if (keys.Count == 1) {
                    singles.Add(keys[0]);
                } else if (keys.Count > 1) {
                    string first = keys[0];
 
                    if (!forests.ContainsKey(first)) {
                        forests[first] = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();
                    }
 
                    forests[first].Add(keys.GetRange(1, keys.Count - 1));
                }
            }
           
            // Sort lists by reverse
 
            foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<System.Collections.Generic.List<string>>> entry in forests) {
                // Sorting descending by length makes Match try longer paths first, so the longest
                // path that fits wins.
                entry.Value.Sort((x, y) => y.Count.CompareTo(x.Count));
            }
        }
 
        /// <summary>
        /// Example: under key a, with forest paths b,c and b and following tokens keyed b,x, path
        /// b,c fails and b matches, giving the tokens for a and b. If no path fits but the key is
        /// also a single, only the current token is returned. Otherwise, or past the end, the list
        /// is empty.
        /// </summary>
        public System.Collections.Generic.List<Token> Match(TokenCursor2 cursor) {
            Token current = cursor.Current;
 
            if (current != null) {
                bool isSingle = singles.Contains(current.Key); // check for single matches
                bool isForest = forests.ContainsKey(current.Key); // check for forest matches
 
                if (isSingle && !isForest) {
                    return new System.Collections.Generic.List<Token>() {current};
                }
 
                if (isForest) { // check for forest matches, longest first
                    foreach (System.Collections.Generic.List<string> path in forests[current.Key]) {
                        if (cursor.MatchesAhead(path)) {
                            System.Collections.Generic.List<Token> result = new System.Collections.Generic.List<Token>() {current};
 
                            result.AddRange((System.Collections.Generic.IEnumerable<Token>)cursor.TakeAhead(path.Count));
                            return result;
                        }
                    }
                }
 
                if (isSingle) { // no forest matches
                    return new System.Collections.Generic.List<Token>() {current};
                }
            }
            return new System.Collections.Generic.List<Token>();
        }
    }
}
