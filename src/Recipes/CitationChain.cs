/*
 * Keeps an ordered list of citation segments and, through Resolve, turns it into the output node
 * list that Text renders. Resolve links neighbouring segments, passes the chain to a
 * TokenRewriter, demotes Weight-marked alias segments that EntryIndex gives no support for, and
 * expands Image segments whose entry form has parts into Weight segments plus a leaf Image
 * segment. It then relinks the segments and copies them into OutputNodes. Text reads only
 * OutputNodes, flattening any CitationGroup nodes back into segments, so Resolve or an assignment
 * to OutputNodes must come first.
 */
namespace Recipes {
    public class CitationChain : CitationNode {
        private System.Collections.Generic.List<CitationSegment> segments = new System.Collections.Generic.List<CitationSegment>();
        private System.Collections.Generic.List<CitationNode> outputNodes;
 
        public System.Collections.Generic.List<CitationSegment> Segments {
            get {
                return segments;
            }
            set {
                segments = value;
            }
        }
 
        public System.Collections.Generic.List<CitationNode> OutputNodes {
            get {
                return outputNodes;
            }
            set {
                outputNodes = value;
            }
        }
 
        /// <summary>
        /// The first LinkSegments gives every segment its Position and neighbours before the
        /// rewriter sees the chain. The last one covers segments created during expansion, which
        /// start unlinked.
        /// </summary>
        public void Resolve() {
            LinkSegments();
 
            TokenRewriter rewriter = new TokenRewriter();
 
            rewriter.Rewrite(this);
 
            // A Weight-marked segment whose text is a known alias stays Weight only if that text
            // also resolves to a form, names a category, or is a sibling of some Image segment's
            // text in this chain.
            foreach (CitationSegment segment in Segments) { // clean up any wrongly-applied tags
                if (segment.PrimaryMark == InstructionField.Weight && EntryIndex.Instance.Aliases.Contains(segment.Text)) {
                    bool isWrong = true;
 
                    if (EntryIndex.Instance.FindForm(segment.Text) != null) {
                        isWrong = false;
                    }
 
                    if (EntryIndex.Instance.Categories.Contains(segment.Text)) {
                        isWrong = false;
                    }
 
                    foreach (CitationSegment imageSegment in System.Linq.Enumerable.Where<CitationSegment>((System.Collections.Generic.IEnumerable<CitationSegment>) Segments, candidate => candidate.PrimaryMark == InstructionField.Image)) {
                        if (EntryIndex.Instance.GetSiblings(imageSegment.Text).Contains(segment.Text)) {
                            isWrong = false;
                        }
                    }
 
                    if (isWrong) {
                        // List.Remove drops only the first Weight entry; the override is what
                        // makes PrimaryMark read Plain from now on, whatever Marks still holds.
                        segment.Marks.Remove(InstructionField.Weight);
                        segment.SetOverrideMark(InstructionField.Plain);
                    }
                }
            }
 
            // The loop is index-based because the list is edited while it is walked. When the text
            // equals the form's Name, the alternate parts and leaf are used; otherwise the name
            // parts and leaf are. Nothing changes if no form is found, the chosen parts list is
            // empty or its leaf is null.
            for (int index = 0; index < Segments.Count; index++) {
                CitationSegment segment = Segments[index];
 
                if (segment.PrimaryMark == InstructionField.Image) {
                    SeparatedName name = EntryIndex.Instance.FindForm(segment.Text);
 
                    if (name != null) {
                        if (segment.Text == name.Name) {
                            if (name.AlternateParts.Count > 0 && name.AlternateLeaf != null) {
                                System.Collections.Generic.List<CitationSegment> replacement = new System.Collections.Generic.List<CitationSegment>();
 
                                for (int partIndex = 0; partIndex < name.AlternateParts.Count; partIndex++) {
                                    string part = name.AlternateParts[partIndex];
                                    // Only the first part inherits the original first token's
                                    // prefix and infix, so the leading decoration appears once in
                                    // front of the run; every part gets the looked-up string as
                                    // its suffix.
                                    string infix = partIndex == 0 ? segment.Tokens[0].Infix : "";
                                    string prefix = partIndex == 0 ? segment.Tokens[0].Prefix : "";
 
                                    replacement.Add(new CitationSegment(InstructionField.Weight, new Token(part, part, prefix, ResourceStrings.Lookup(10141), infix, "")));
                                }
 
                                // The original last token's suffix and trailer move to the new
                                // leaf token, keeping trailing text at the end of the run; Tokens
                                // must not be empty here.
                                string trailer = segment.Tokens[segment.Tokens.Count - 1].Trailer;
                                string suffix = segment.Tokens[segment.Tokens.Count - 1].Suffix;
 
                                replacement.Add(new CitationSegment(InstructionField.Image, new Token(name.AlternateLeaf, name.AlternateLeaf, "", suffix, "", trailer)));
                                ListExtensions.ReplaceRange<CitationSegment>(Segments, index, index + 1, (System.Collections.Generic.IEnumerable<CitationSegment>)replacement);
                                // If ReplaceRange swaps the one segment at index for the
                                // replacement, this skips the inserted segments: two parts give
                                // three new segments, index grows by two, and the loop's increment
                                // lands after them, so the new leaf is not expanded again.
                                index += replacement.Count - 1;
                            }
                        } else if (name.NameParts.Count > 0 && name.NameLeaf != null) {
                            System.Collections.Generic.List<CitationSegment> replacement = new System.Collections.Generic.List<CitationSegment>();
 
                            for (int partIndex = 0; partIndex < name.NameParts.Count; partIndex++) {
                                string part = name.NameParts[partIndex];
                                string infix = partIndex == 0 ? segment.Tokens[0].Infix : "";
                                string prefix = partIndex == 0 ? segment.Tokens[0].Prefix : "";
 
                                replacement.Add(new CitationSegment(InstructionField.Weight, new Token(part, part, prefix, ResourceStrings.Lookup(10141), infix, "")));
                            }
 
                            string trailer = segment.Tokens[segment.Tokens.Count - 1].Trailer;
                            string suffix = segment.Tokens[segment.Tokens.Count - 1].Suffix;
 
                            replacement.Add(new CitationSegment(InstructionField.Image, new Token(name.NameLeaf, name.NameLeaf, "", suffix, "", trailer)));
                            ListExtensions.ReplaceRange<CitationSegment>(Segments, index, index + 1, (System.Collections.Generic.IEnumerable<CitationSegment>)replacement);
                            index += replacement.Count - 1;
                        }
                    }
                }
            }
 
            LinkSegments();
            // A fresh list holding the same segment objects, so replacing OutputNodes leaves
            // Segments alone, but edits to a segment show in both.
            OutputNodes = new System.Collections.Generic.List<CitationNode>((System.Collections.Generic.IEnumerable<CitationNode>)Segments);
        }
 
        /// <summary>
        /// Sets Position to the list index and links each segment to its list neighbours in both
        /// directions.
        /// </summary>
        private void LinkSegments() {
            CitationSegment previous = null;
 
            for (int index = 0; index < Segments.Count; index++) {
                CitationSegment segment = Segments[index];
 
                if (previous != null) {
                    segment.Previous = previous;
                    previous.Next = segment;
                }
                segment.Position = index;
                previous = segment;
            }
        }
 
        /// <summary>
        /// Flattens OutputNodes into segments, descending into CitationGroup nodes and skipping
        /// other node types, then concatenates every token's FullText with no separator.
        /// </summary>
        public string Text {
            get {
                System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
                System.Collections.Generic.List<CitationSegment> flattened = new System.Collections.Generic.List<CitationSegment>();
                System.Collections.Generic.HashSet<CitationSegment> included;
 
                foreach (CitationNode node in OutputNodes) {
                    CitationSegment segment = node as CitationSegment;
 
                    if (segment != null) {
                        flattened.Add(segment);
                    } else {
                        CitationGroup group = node as CitationGroup;
 
                        if (group != null) {
                            flattened.AddRange((System.Collections.Generic.IEnumerable<CitationSegment>)group.Segments);
                        }
                    }
                }
                included = new System.Collections.Generic.HashSet<CitationSegment>((System.Collections.Generic.IEnumerable<CitationSegment>)flattened);
 
                for (int segmentIndex = 0; segmentIndex < flattened.Count; segmentIndex++) {
                    CitationSegment segment = flattened[segmentIndex];
                    System.Collections.Generic.List<Token> tokens = segment.Tokens;
 
                    for (int tokenIndex = 0; tokenIndex < tokens.Count; tokenIndex++) {
                        Token token = tokens[tokenIndex];
                        string text = token.FullText;
 
                        // Next follows the chain links, not the flattened order, so this fires
                        // when a segment's chain successor is a Duration segment that no output
                        // node carries. The looked-up string then follows the segment's last
                        // token, unless that token has a suffix or the segment is the last one
                        // output.
                        if (segmentIndex < flattened.Count - 1 && tokenIndex == tokens.Count - 1 && token.Suffix.Length == 0 && segment.Next != null && segment.Next.PrimaryMark == InstructionField.Duration && !included.Contains(segment.Next)) {
                            text += ResourceStrings.Lookup(9567);
                        }
                        parts.Add(text);
                    }
                }
 
                return string.Join("", (System.Collections.Generic.IEnumerable<string>)parts);
            }
        }
 
        public CitationChain() {
        }
    }
}
