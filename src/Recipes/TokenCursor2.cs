/*
 * A forward-only position over a token list. Current is null once the position passes the end, and
 * the lookahead methods inspect the tokens after Current without moving.
 */
namespace Recipes {
    public class TokenCursor2 {
        private int position;
        private System.Collections.Generic.List<Token> tokens;
 
        public TokenCursor2(System.Collections.Generic.List<Token> tokens) {
            position = 0;
            this.tokens = tokens;
        }
 
        public Token Current {
            get {
                if (position >= this.tokens.Count) {
                    return null;
                }
                return this.tokens[position];
            }
        }
 
        public bool HasNext() {
            return position < this.tokens.Count;
        }
 
        /// <summary>
        /// There is no bounds check; moving past the end makes Current null.
        /// </summary>
        public Token Advance(int count) {
            position += count;
            return Current;
        }
 
        public bool MatchesAhead(System.Collections.Generic.List<string> keys) {
            // Needs keys.Count tokens after Current: at position 2 with three keys, the list must
            // hold at least six tokens. Keys must match exactly, including case.
            if (position + keys.Count + 1 > this.tokens.Count) {
                return false;
            }
            for (int index = 0; index < keys.Count; index++) {
                string key = keys[index];
                Token token = this.tokens[position + index + 1];
 
                if (key != token.Key) {
                    return false;
                }
            }
            return true;
        }
 
        public System.Collections.Generic.List<Token> TakeAhead(int count) {// take count tokens after the current position
            return ListExtensions.Slice<Token>(this.tokens, position + 1, position + 1 + count);
        }
    }
}
