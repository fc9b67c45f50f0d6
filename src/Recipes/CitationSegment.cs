/*
 * A run of tokens tagged with one or more candidate marks and linked to its neighbours in a chain.
 * PrimaryMark returns the override when one is set and the first mark otherwise, so callers can
 * force a choice without discarding the candidates. The mark queries compare Marks as sets, and
 * Copy duplicates the lists but not the chain links.
 */
namespace Recipes {
    public class CitationSegment : CitationNode {
        private System.Collections.Generic.List<InstructionField> marks;
        private System.Collections.Generic.List<Token> tokens;
        /// <summary>
        /// Previous, Next and Position are filled in when CitationChain links its segments.
        /// </summary>
        private CitationSegment previous;
        private CitationSegment next;
        private int position;
        private System.Nullable<InstructionField> overrideMark;
 
        public System.Collections.Generic.List<InstructionField> Marks {
            get {
                return marks;
            }
            set {
                marks = value;
            }
        }
 
        public System.Collections.Generic.List<Token> Tokens {
            get {
                return this.tokens;
            }
            set {
                this.tokens = value;
            }
        }
 
        public CitationSegment Previous {
            get {
                return previous;
            }
            set {
                previous = value;
            }
        }
 
        public CitationSegment Next {
            get {
                return next;
            }
            set {
                next = value;
            }
        }
 
        public int Position {
            get {
                return position;
            }
            set {
                position = value;
            }
        }
 
        public System.Nullable<InstructionField> OverrideMark {
            get {
                return this.overrideMark;
            }
            set {
                this.overrideMark = value;
            }
        }
 
        public InstructionField PrimaryMark {
            get {
                System.Nullable<InstructionField> mark = this.OverrideMark;
                if (!mark.HasValue) {
                    // Marks must be non-empty when no override is set, or this index throws.
                    return Marks[0];
                }
                return mark.GetValueOrDefault();
            }
        }
 
        public string Text {
            get { // keys of all tokens, joined
                // Uses the tokens' keys rather than their display text, joined with a looked-up
                // separator; this is the form CitationChain checks against EntryIndex.
                return string.Join(ResourceStrings.Lookup(10221), System.Linq.Enumerable.Select<Token, string>((System.Collections.Generic.IEnumerable<Token>)this.Tokens, token => token.Key));
            }
        }
 
        public bool IsAmbiguous {
            get {
                // Counts list entries, so a mark listed twice also reads as ambiguous.
                return Marks.Count > 1;
            }
        }
 
        public CitationSegment(InstructionField mark, Token token) : this(new System.Collections.Generic.List<InstructionField>() {mark}, new System.Collections.Generic.List<Token>() {token}) {
        }
 
        public CitationSegment(System.Collections.Generic.List<InstructionField> marks, System.Collections.Generic.List<Token> tokens) {
            Marks = marks;
            this.Tokens = tokens;
        }
 
        public void SetOverrideMark(InstructionField mark) {
            this.OverrideMark = new System.Nullable<InstructionField>(mark);
        }
 
        public bool HasExactMarks(params InstructionField[] marks) {
            // Order and duplicates are ignored: Marks of Weight and Image satisfy
            // HasExactMarks(Image, Weight, Image).
            return new System.Collections.Generic.HashSet<InstructionField>((System.Collections.Generic.IEnumerable<InstructionField>)Marks).SetEquals((System.Collections.Generic.IEnumerable<InstructionField>)new System.Collections.Generic.HashSet<InstructionField>((System.Collections.Generic.IEnumerable<InstructionField>)marks));
        }
 
        public bool HasAnyMark(params InstructionField[] marks) { // or set
            // True when Marks and the arguments share at least one mark; with no arguments it is
            // false.
            return System.Linq.Enumerable.Count<InstructionField>(System.Linq.Enumerable.Intersect<InstructionField>((System.Collections.Generic.IEnumerable<InstructionField>)new System.Collections.Generic.HashSet<InstructionField>((System.Collections.Generic.IEnumerable<InstructionField>)Marks), (System.Collections.Generic.IEnumerable<InstructionField>)marks)) > 0;
        }
 
        public bool HasMark(InstructionField mark) {
            return HasAnyMark(new InstructionField[] {mark});
        }
 
        public override CitationNode Copy() {
            // The mark and token lists are new but hold the same Token objects; Previous and Next
            // stay unset, so the copy is not linked into any chain.
            return new CitationSegment(new System.Collections.Generic.List<InstructionField>((System.Collections.Generic.IEnumerable<InstructionField>)Marks), new System.Collections.Generic.List<Token>((System.Collections.Generic.IEnumerable<Token>)this.Tokens)) {
                Position = Position, OverrideMark = this.OverrideMark
            };
        }
    }
}
