/*
 * A labelled node that groups other nodes, including nested groups, and exposes their segments and
 * tokens as flat lists built fresh on each read. Segments walks the children depth-first, Tokens
 * concatenates those segments' tokens, and Text joins the tokens' full text.
 */
namespace Recipes {
    public class CitationGroup : CitationNode {
        private string label;
        private System.Collections.Generic.List<CitationNode> children;
 
        public string Label {
            get {
                return this.label;
            }
            set {
                this.label = value;
            }
        }
 
        public System.Collections.Generic.List<CitationNode> Children {
            get {
                return children;
            }
            set {
                children = value;
            }
        }
 
        /// <summary>
        /// The children list is stored as given, not copied.
        /// </summary>
        public CitationGroup(string label, System.Collections.Generic.List<CitationNode> children) {
            this.Label = label;
            Children = children;
        }
 
        public string Text {
            get {
                // Tokens are joined with no separator, and only the outer ends of the result are
                // trimmed.
                return string.Join("", System.Linq.Enumerable.Select<Token, string>((System.Collections.Generic.IEnumerable<Token>)this.Tokens, token => token.FullText)).Trim();
            }
        }
 
        /// <summary>
        /// Children that are neither segments nor groups contribute nothing; the returned list is
        /// new each time, so editing it does not change the group.
        /// </summary>
        public System.Collections.Generic.List<CitationSegment> Segments { // actual tags
            get {
                System.Collections.Generic.List<CitationSegment> result = new System.Collections.Generic.List<CitationSegment>();
 
                foreach (CitationNode child in Children) {
                    CitationSegment segment = child as CitationSegment;
 
                    if (segment != null) {
                        result.Add(segment);
                    } else {
                        CitationGroup group = child as CitationGroup;
 
                        if (group != null) {
                            result.AddRange((System.Collections.Generic.IEnumerable<CitationSegment>)group.Segments);
                        }
                    }
                }
                return result;
            }
        }
 
        public System.Collections.Generic.List<Token> Tokens { // all pieces
            get {
                System.Collections.Generic.List<Token> result = new System.Collections.Generic.List<Token>();
 
                foreach (CitationSegment segment in Segments) {
                    result.AddRange((System.Collections.Generic.IEnumerable<Token>)segment.Tokens);
                }
                return result;
            }
        }
 
        /// <summary>
        /// Deep copy: each child is copied through its own Copy, so a child type that does not
        /// override Copy contributes null.
        /// </summary>
        public override CitationNode Copy() {
            CitationGroup copy = new CitationGroup(this.Label, new System.Collections.Generic.List<CitationNode>());
 
            foreach (CitationNode child in Children) {
                copy.Children.Add(child.Copy());
            }
            return copy;
        }
    }
}
