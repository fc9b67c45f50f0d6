using System.Collections.Generic;

namespace Recipes {
    /// <summary>
    /// Splits text into word tokens. Punctuation before a word goes to its prefix, punctuation
    /// right after it to its trailer and the spacing after it to its suffix, so joining the full
    /// texts of the tokens gives the text back.
    /// </summary>
    public class MarkupLineParser {
        /// <summary>Characters kept inside a word when a word character follows, as in "1/2", "1.5" or "don't".</summary>
        private const string Connectors = ".,/-'’";

        public List<Token> ParseLines(string text) {
            List<Token> tokens = new List<Token>();
            Token current = new Token();
            for (int i = 0; i < text.Length; i++) {
                char c = text[i];
                bool hasBody = current.Body.Length > 0;
                bool open = current.Trailer.Length == 0 && current.Suffix.Length == 0;
                if (IsWordChar(c) || (hasBody && open && Connectors.IndexOf(c) >= 0 && i + 1 < text.Length && IsWordChar(text[i + 1]))) {
                    if (hasBody && !open) {
                        tokens.Add(current);
                        current = new Token();
                    }
                    current.AppendKeyAndBody(c);
                } else if (char.IsWhiteSpace(c)) {
                    if (hasBody) {
                        current.AppendSuffix(c);
                    } else if (current.Prefix.Length > 0) {
                        current.AppendInfix(c);
                    } else {
                        current.AppendPrefix(c);
                    }
                } else if (hasBody && current.Suffix.Length == 0) {
                    current.AppendTrailer(c);
                } else {
                    if (hasBody) {
                        tokens.Add(current);
                        current = new Token();
                    }
                    current.AppendPrefix(c);
                }
            }
            if (current.Body.Length > 0) {
                tokens.Add(current);
            } else if (tokens.Count > 0) {
                // Punctuation and spacing after the last word stay with it.
                Token last = tokens[tokens.Count - 1];
                last.Suffix += current.Prefix + current.Infix;
            }
            return tokens;
        }

        private static bool IsWordChar(char c) {
            return char.IsLetterOrDigit(c) || char.IsNumber(c);
        }
    }
}
