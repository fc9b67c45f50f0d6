/*
 * Turns an inline markup string into a flat list of render nodes. Parse moves TextScanner's
 * position through the text. At each step it first checks for a link that LinkFinder found in
 * advance. Otherwise it treats '*' or '_' runs as emphasis delimiters, '[' and ']' as bracket
 * constructs, and everything else as plain text. A delimiter with no match is stored as a
 * TextBlock2 node, and its index is pushed on a stack kept for its marker text. A later closer
 * turns the latest opener on that stack into an opening tag and appends the matching closing tag.
 * The parser keeps state in fields, and Parse resets that state at the start of each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Recipes
{
    /// <summary>
    /// Uses TextScanner's text, position, PeekChar, IsInBounds, MatchesAt and FindUnescaped.
    /// </summary>
    internal class InlineParser : TextScanner
    {
        /// <summary>
        /// Maps each marker text to a stack of indexes into nodes, each pointing at an opener
        /// TextBlock2 that has no match yet. Any step that shrinks nodes must call TrimOpeners so
        /// these indexes stay valid.
        /// </summary>
        private readonly Dictionary<string, List<int>> openers = new Dictionary<string, List<int>>();
        private List<IRecipeRenderer> nodes;
        /// <summary>
        /// Keyed by the link's start offset. The value holds the position to jump to after the link
        /// and the node that replaces its text.
        /// </summary>
        private Dictionary<int, (int, LinkNode)> links = new Dictionary<int, (int, LinkNode)>();
        /// <summary>
        /// Characters that end a plain-text run. Parse sends each of them to its own handler before
        /// it would call ParseText, so ParseText always starts on an ordinary character, consumes
        /// at least one, and the main loop moves forward.
        /// </summary>
        private static readonly char[] SpecialChars = new char[] { '*', '_', '[', ']' };
        public List<IRecipeRenderer> Parse(string input)
        {
            // The text must be set before CollectLinks, which reads this.text.
            base.text = input;
            position = 0;
            this.nodes = new List<IRecipeRenderer>();
            this.openers.Clear();
            this.links = this.CollectLinks();

            ClearCache();

            while (IsInBounds(null))
            {
                char? current = PeekChar(0, null);
                if (current == null)
                {
                    break;
                }

                // Links are checked before anything else, so a link's span is skipped whole and
                // its characters never reach the delimiter or bracket handlers. The preceding text
                // block is flagged to keep its trailing newline.
                if (this.links.Count > 0 && this.links.TryGetValue(position, out var link))
                {
                    if (this.nodes.LastOrDefault() is TextBlock2 last)
                    {
                        last.KeepTrailingNewline = true;
                    }
                    this.nodes.Add(link.Item2);
                    position = link.Item1;
                    continue;
                }

                // 42 is '*' and 95 is '_'. Only the same character twice, "**" or "__", counts as
                // a double delimiter. A mixed pair such as "*_" is handled as two single
                // delimiters.
                if (current == 42 || current == 95)
                {
                    char? next = PeekChar(1, null);
                    if ((next == 42 || next == 95) && current == next)
                    {
                        this.ParseDoubleDelimiter();
                        continue;
                    }
                }

                if (current == 42 || current == 95)
                {
                    this.ParseSingleDelimiter();
                    continue;
                }
                // 91 is '[' and 93 is ']'.
                if (current == 91)
                {
                    this.ParseOpenBracket();
                }
                else if (current == 93)
                {
                    this.ParseCloseBracket();
                }
                else
                {
                    this.ParseText();
                }
            }

            return this.nodes;
        }

        /// <summary>
        /// Flanking is tested on the character before the pair and the character after it. For "a
        /// **b** c", the first pair has ' ' before and 'b' after, so it can only open and is pushed
        /// as an opener. The second pair has 'b' before and ' ' after, so it closes, and the first
        /// pair becomes &lt;strong&gt;.
        /// </summary>
        private void ParseDoubleDelimiter()
        {
            string marker = $"{PeekChar(0, null).Value}{PeekChar(1, null).Value}";
            char? before = PeekChar(-1, null);
            char? after = PeekChar(2, null);
            (bool isOpener, bool isCloser) = this.GetFlanking(before, after);

            if (isCloser)
            {
                // Any earlier unmatched marker with the same text is used, whether or not it was
                // flagged as able to open.
                var close_star_tag = this.FindOpener(marker, true, false);
                if (close_star_tag != null)
                {
                    this.ReplaceOpener(close_star_tag.Value, new EmphasisTag("<strong>"));
                    this.nodes.Add(new EmphasisTag("</strong>"));
                    position += 2;
                    return;
                }
            }
            // A pair that cannot close, or finds no opener, stays as literal text and is pushed so
            // a later pair can match it.
            this.AddOpener(new TextBlock2(marker, false, isOpener));
            position += 2;
        }

        /// <summary>
        /// Works like ParseDoubleDelimiter with a single character, and produces &lt;em&gt; instead
        /// of &lt;strong&gt;. The opener flag goes in the second TextBlock2 argument here, and in
        /// the third for double delimiters.
        /// </summary>
        private void ParseSingleDelimiter()
        {
            string marker = $"{PeekChar(0, null).Value}";
            char? before = PeekChar(-1, null);
            char? after = PeekChar(1, null);
            (bool isOpener, bool isCloser) = this.GetFlanking(before, after);

            if (isCloser)
            {
                var close_star_tag = this.FindOpener(marker, false, true);
                if (close_star_tag != null)
                {
                    this.ReplaceOpener(close_star_tag.Value, new EmphasisTag("<em>"));
                    this.nodes.Add(new EmphasisTag("</em>"));
                    position++;
                    return;
                }
            }
            this.AddOpener(new TextBlock2(marker, isOpener, false));
            position++;
        }
        /// <summary>
        /// A delimiter can open when it sits at the start of the text or after a boundary character
        /// and is followed by a non-whitespace character. It can close in the mirror case. For
        /// example, in "x*y" the '*' is neither, because 'x' and 'y' are not boundaries.
        /// </summary>
        private (bool, bool) GetFlanking(char? before, char? after)
        {
            bool isStar = before == null || IsBoundary((char)before);
            bool isFlank = after != null && !char.IsWhiteSpace((char)after);
            bool isCloseStar = after == null || IsBoundary((char)after);
            bool isCloseFlank = before != null && !char.IsWhiteSpace((char)before);
            bool isOpener = isStar && isFlank;
            bool isCloser = isCloseStar && isCloseFlank;
            return (isOpener, isCloser);
        }
        private static bool IsBoundary(char value)
        {
            return char.IsWhiteSpace(value) || char.IsPunctuation(value) || IsCjk(value);
        }
        /// <summary>
        /// Tests six fixed inclusive ranges of UTF-16 values. A character in any of them counts as
        /// a boundary, so delimiters next to it can open or close without spaces.
        /// </summary>
        private static bool IsCjk(char value)
        {
            return value >= 4352 && value <= 4607
                   || value >= 11904 && value <= 40959
                   || value >= 44032 && value <= 55215
                   || value >= 55360 && value <= 55487
                   || value >= 63744 && value <= 64255
                   || value >= 65280 && value <= 65519;
        }
        private void ParseOpenBracket()
        {
            char? current = PeekChar(0, null);
            if (current == null)
            {
                return;
            }

            // Each of the two prefixes needs an unescaped ']' later in the text. The text between
            // the prefix and the ']' has two replacements applied and becomes a SymbolNode or a
            // ReferenceNode. If no ']' is found, the code falls through.
            if (MatchesAt(ResourceStrings.Lookup(58823), position))
            {
                var end = this.FindUnescaped(position, ']');
                if (end != null)
                {
                    string content = StringExtensions.Slice(this.text, position + ResourceStrings.Lookup(58823).Length, end.Value);
                    content = content.Replace(ResourceStrings.Lookup(2187), ResourceStrings.Lookup(2182)).Replace(ResourceStrings.Lookup(2180), ResourceStrings.Lookup(2179));
                    this.nodes.Add(new SymbolNode(content));
                    position = end.Value + 1;
                    return;
                }
            }

            if (MatchesAt(ResourceStrings.Lookup(1910), position))
            {
                var end = this.FindUnescaped(position, ']');
                if (end != null)
                {
                    string content = StringExtensions.Slice(this.text, position + ResourceStrings.Lookup(1910).Length, end.Value);
                    content = content.Replace(ResourceStrings.Lookup(2187), ResourceStrings.Lookup(2182)).Replace(ResourceStrings.Lookup(2180), ResourceStrings.Lookup(2179));
                    this.nodes.Add(new ReferenceNode(content));
                    position = end.Value + 1;
                    return;
                }
            }

            // A plain '[' is pushed as an opener so a later "](" can find it and wrap the nodes
            // that follow it.
            this.AddOpener(new TextBlock2(current.Value.ToString(), false, false));
            position++;
        }

        private void ParseCloseBracket()
        {
            char? current = PeekChar(0, null);
            if (current == null)
            {
                return;
            }

            var next = PeekChar(1, null);
            // 40 is '('. The target is taken from position + 2, just after "](", up to the
            // unescaped ')'.
            if (next == 40)
            {
                var close = this.FindUnescaped(position, ')');
                if (close != null)
                {
                    var linkTarget = StringExtensions.Slice(this.text, position + 2, close.Value);
                    int? linkStart = this.FindOpener(ResourceStrings.Lookup(1894), false, false);
                    if (linkStart != null)
                    {
                        // Every node after the opener goes into the CompositeNode, and the opener
                        // itself is dropped. Openers at or beyond that index no longer point at
                        // their blocks, so TrimOpeners removes them.
                        var composite = new CompositeNode(ListExtensions.Slice(this.nodes, linkStart.Value + 1, this.nodes.Count), linkTarget);
                        ListExtensions.ReplaceRange<IRecipeRenderer>(this.nodes, linkStart.Value, this.nodes.Count, composite);
                        this.TrimOpeners(linkStart.Value);
                        position = close.Value + 1;
                        return;
                    }
                }
            }

            // A ']' that does not complete a link is added as plain text and is not pushed as an
            // opener.
            this.nodes.Add(new TextBlock2(current.Value.ToString(), false, false));
            position++;
        }

        /// <summary>
        /// Stops at the end of the text, at a special character, or at a link start, so the main
        /// loop handles that character next.
        /// </summary>
        private void ParseText()
        {
            var sb = new System.Text.StringBuilder();
            while (true)
            {
                char? current = PeekChar(0, null);
                if (current == null || SpecialChars.Contains(current.Value) || (links.Count > 0 && links.ContainsKey(position)))
                {
                    break;
                }
                sb.Append(current.Value);
                position++;
            }
            this.nodes.Add(new TextBlock2(sb.ToString(), false, false));
        }
        private Dictionary<int, (int, LinkNode)> CollectLinks()
        {
            Dictionary<int, (int, LinkNode)> result = new Dictionary<int, (int, LinkNode)>();
            // If two links share a start offset, the later one overwrites the earlier one.
            foreach ((int offset, int close, string target, string defa) in LinkFinder.FindLinks(this.text))
            {
                result[offset] = (close, new LinkNode(target, defa));
            }

            return result;
        }
        /// <summary>
        /// Only looks at the top index on the marker's stack and does not pop it. ReplaceOpener
        /// does the popping.
        /// </summary>
        private int? FindOpener(string marker, bool isStrong, bool isEmphasis)
        {
            if (this.openers.TryGetValue(marker, out List<int> positions) && positions.Count > 0)
            {
                return positions[positions.Count - 1];
            }
            return null;
        }
        private void AddOpener(TextBlock2 block)
        {
            if (!this.openers.TryGetValue(block.Text, out var list))
            {
                this.openers[block.Text] = list = new List<int>();
            }

            list.Add(this.nodes.Count);
            this.nodes.Add(block);
        }
        /// <summary>
        /// Pops the stack only when the node at this index is a TextBlock2 whose own marker stack
        /// has this index on top, and then overwrites the node.
        /// </summary>
        private void ReplaceOpener(int index, IRecipeRenderer replacement)
        {
            if (this.nodes[index] is TextBlock2 block && this.openers.TryGetValue(block.Text, out var list) && list.Count > 0 && list[list.Count - 1] == index)
            {
                list.RemoveAt(list.Count - 1);
            }

            this.nodes[index] = replacement;
        }
        /// <summary>
        /// Indexes are pushed as nodes grows, and anything at or past index is cut here, so every
        /// stack stays in ascending order and popping from the top removes exactly the stale
        /// entries.
        /// </summary>
        private void TrimOpeners(int index)
        {
            foreach (var list in this.openers.Values)
            {
                while (list.Count > 0 && list[list.Count - 1] >= index)
                {
                    list.RemoveAt(list.Count - 1);
                }
            }
        }
    }
}
