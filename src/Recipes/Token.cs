/*
 * One parsed piece of text: Key is the form compared when matching, while Body, Prefix, Infix,
 * Trailer and Suffix hold the visible text. The Append methods grow a token one character at a
 * time, and FullText reassembles the visible parts in a fixed order.
 */
namespace Recipes {
    public class Token {
        private string key;
        private string body;
        private string prefix;
        private string suffix;
        private string infix;
        private string trailer;
 
        public string Key {
            get {
                return this.key;
            }
            set {
                this.key = value;
            }
        }
 
        public string Body {
            get {
                return body;
            }
            set {
                body = value;
            }
        }
 
        public string Prefix {
            get {
                return prefix;
            }
            set {
                prefix = value;
            }
        }
 
        public string Suffix {
            get {
                return suffix;
            }
            set {
                suffix = value;
            }
        }
 
        public string Infix {
            get {
                return infix;
            }
            set {
                infix = value;
            }
        }
 
        public string Trailer {
            get {
                return trailer;
            }
            set {
                trailer = value;
            }
        }
 
        /// <summary>
        /// Every part defaults to an empty string, so appends and concatenation start from "".
        /// </summary>
        public Token(string key = "", string body = "", string prefix = "", string suffix = "", string infix = "", string trailer = "") {
            this.Key = key;
            Body = body;
            Prefix = prefix;
            Suffix = suffix;
            Infix = infix;
            Trailer = trailer;
        }
 
        /// <summary>
        /// The key character is lowercased before it joins Key. Body gets the body character when
        /// one is given, otherwise the key character in its original case: ('A') adds "a" to Key
        /// and "A" to Body, ('A','b') adds "a" and "b", and (null,'x') changes only Body.
        /// </summary>
        public void AppendKeyAndBody(System.Nullable<char> keyChar = null, System.Nullable<char> bodyChar = null) {
            char value;
 
            if (keyChar.HasValue) {
                string currentKey = this.Key;
 
                value = keyChar.Value;
                // ToLower on a string follows the current culture.
                this.Key = currentKey + value.ToString().ToLower();
            }
            if (bodyChar.HasValue) {
                System.ReadOnlySpan<char> currentBody = Body;
 
                value = bodyChar.Value;
                Body = string.Concat(currentBody, new System.ReadOnlySpan<char>(in value));
                return;
            }
 
            if (keyChar.HasValue) {
                System.ReadOnlySpan<char> currentBody = Body;
                char keyValue = keyChar.Value;
 
                Body = string.Concat(currentBody, new System.ReadOnlySpan<char>(in keyValue));
            }
        }
 
        /// <summary>
        /// Each Append method adds one character to the end of its own part.
        /// </summary>
        public void AppendPrefix(char c) {
            System.ReadOnlySpan<char> current = Prefix;
            char value = c;
 
            Prefix = string.Concat(current, new System.ReadOnlySpan<char>(in value));
        }
 
        public void AppendSuffix(char c) {
            System.ReadOnlySpan<char> current = Suffix;
            char value = c;
 
            Suffix = string.Concat(current, new System.ReadOnlySpan<char>(in value));
        }
 
        public void AppendInfix(char c) {
            System.ReadOnlySpan<char> current = Infix;
            char value = c;
 
            Infix = string.Concat(current, new System.ReadOnlySpan<char>(in value));
        }
 
        public void AppendTrailer(char c) {
            System.ReadOnlySpan<char> current = Trailer;
            char value = c;
 
            Trailer = string.Concat(current, new System.ReadOnlySpan<char>(in value));
        }
 
        /// <summary>
        /// Prefix is not checked, so a token holding only a prefix reports no content.
        /// </summary>
        public bool HasContent {
            get {
                System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
 
                parts.Add(Infix);
                parts.Add(Body);
                parts.Add(Trailer);
                parts.Add(Suffix);
                foreach (string part in parts) {
                    if (part.Length > 0) {
                        return true;
                    }
                }
                return false;
            }
        }
 
        public string BodyWithSuffix {
            get { // main text
                return Body + Suffix;
            }
        }
 
        public string FullText {
            get { // all visible text
                // Trailer comes before Suffix here, whereas BodyWithSuffix leaves out the trailer,
                // prefix and infix.
                return Prefix + Infix + Body + Trailer + Suffix;
            }
        }
    }
}
