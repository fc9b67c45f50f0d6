/*
 * Block-level elements of a parsed document, each rendering itself as HTML and as plain text in
 * which paragraph ends are written as the marker [NEWPARA]. Paragraph, Heading and ListItem keep
 * their raw line text until ParseInlines hands it to InlineParser, whose result replaces their
 * children; rendering before that call yields an empty child list. ListBlock owns its items and
 * forwards ParseInlines to each, and ElementGroup joins any sequence of blocks in order.
 * BreakCount on paragraphs, headings and lists counts extra blank lines to reproduce after the
 * block, as <br> in HTML or extra markers in text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Recipes {
    /// <summary>
    /// Renders a horizontal separator whose markup depends on the layout given at construction; a
    /// layout outside the four handled cases gives an empty string, and the plain-text form is
    /// always empty.
    /// </summary>
    class TokenElement : IRecipeRenderer {
        private PrintLayout layout;

        public TokenElement(PrintLayout layout) {
            this.layout = layout;
        }

        public string RenderHtml(DocumentRenderer renderer, bool isTight) {
            switch (layout) {
                case PrintLayout.Compact:
                    return "<div class='hr_dash'></div>";
                case PrintLayout.Full:
                    return "<hr class='hr_3star' />";
                case PrintLayout.Cards:
                    return "<hr class='hr_5equal'/>";
                case PrintLayout.Booklet:
                    return "<hr class='hr_underscore' />";
            }

            return "";
        }

        public string RenderText(DocumentRenderer renderer) {
            return "";
        }
    }

    class Paragraph : IRecipeRenderer {
        public string RawText = "";
        private List<IRecipeRenderer> children = new List<IRecipeRenderer>();
        public int BreakCount;

        /// <summary>
        /// Joins the children's HTML, then replaces each &lt;br&gt;&lt;br&gt; pair with one
        /// &lt;br&gt; in a single left-to-right pass, so three in a row become two. Blank output
        /// becomes &amp;nbsp; instead of an empty p; otherwise it is wrapped in a p whose spacing
        /// class ends with renderer.TagName, e.g. paraspacing-1 for titles. The BreakCount
        /// &lt;br&gt;s are appended afterwards, so they sit outside the p and escape the
        /// collapsing.
        /// </summary>
        public string RenderHtml(DocumentRenderer renderer, bool isTight) {
            var html = string.Join("", children.Select(child => child.RenderHtml(renderer, isTight)));

            html = html.Replace("<br><br>", "<br>");

            if (StringExtensions.IsBlank(html)) {
                html = "&nbsp;";
            } else {
                html = $"<p class='para paraspacing-{renderer.TagName}'>{html}</p>";
            }

            for (var i = 0; i < BreakCount; i++) {
                html += "<br>";
            }

            return html;
        }

        /// <summary>
        /// Ends with one [NEWPARA] for the paragraph itself plus one per BreakCount, so BreakCount
        /// 2 yields three markers.
        /// </summary>
        public string RenderText(DocumentRenderer renderer) {
            string text = string.Join("", children.Select(child => child.RenderText(renderer)));
            text += "[NEWPARA]";

            for (var i = 0; i < BreakCount; i++) {
                text += "[NEWPARA]";
            }

            return text;
        }

        /// <summary>
        /// Until this runs, children is empty and the paragraph renders as blank; calling it again
        /// reparses RawText and discards the earlier children.
        /// </summary>
        public void ParseInlines() {
            var parser = new InlineParser();
            children = parser.Parse(RawText);
        }
    }

    class Heading : IRecipeRenderer {
        public int Level;
        public string RawText = "";
        private List<IRecipeRenderer> children = new List<IRecipeRenderer>();
        public int BreakCount;

        public Heading(int level) {
            // Clamps the level into 1..6 so the h tag is valid: 0 becomes h1 and 9 becomes h6.
            Level = Math.Max(1, Math.Min(6, level));
        }

        public string RenderHtml(DocumentRenderer renderer, bool isTight) {
            // Children always render with isTight false whatever the caller passed, and their
            // content is wrapped in a bxtag with id newpara inside the h element.
            var content = string.Join("", children.Select(child => child.RenderHtml(renderer, false)));
            string html =
                $"<h{Level}><bxtag id='newpara'>{content}</bxtag></h{Level}>";

            for (var i = 0; i < BreakCount; i++) {
                html += "<br>";
            }

            return html;
        }

        public string RenderText(DocumentRenderer renderer) {
            string text = string.Join("", children.Select(child => child.RenderText(renderer)));
            text += "[NEWPARA]";

            for (var i = 0; i < BreakCount; i++) {
                text += "[NEWPARA]";
            }

            return text;
        }

        public void ParseInlines() {
            var parser = new InlineParser();
            children = parser.Parse(RawText);
        }
    }

    class ListItem : IRecipeRenderer {
        public string RawText = "";
        private List<IRecipeRenderer> children = new List<IRecipeRenderer>();

        public string RenderHtml(DocumentRenderer renderer, bool isTight) {
            string content = string.Join("", children.Select(child => child.RenderHtml(renderer, isTight)));

            return $"<li class='para paraspacing-{renderer.TagName}'>" + content + "</li>";
        }

        public string RenderText(DocumentRenderer renderer) {
            string content = string.Join("", children.Select(child => child.RenderText(renderer)));
            // Each item becomes a line starting with a dash and ending in [NEWPARA] for ordered
            // and unordered lists alike, since an item does not know its list type.
            return "- " + content + "[NEWPARA]";
        }

        public void ParseInlines() {
            var parser = new InlineParser();
            children = parser.Parse(RawText);
        }
    }

    class ListBlock : IRecipeRenderer {
        public bool Ordered = false;

        public List<ListItem> Items = new List<ListItem>();
        public int StartNumber = 1;
        public int BreakCount;

        public ListBlock(bool ordered) {
            Ordered = ordered;
        }

        public string RenderHtml(DocumentRenderer renderer, bool isTight) {
            string tag = Ordered ? "ol" : "ul";
            // The start attribute appears only for ordered lists not starting at 1, with the CSS
            // counter reset to one less so both agree: StartNumber 3 gives start="3" and
            // counter-reset: list-item 2.
            string start = Ordered && (StartNumber != 1) ? $" start=\"{StartNumber}\" style=\"counter-reset: list-item {StartNumber - 1}\"" : "";
            string items = string.Join("", Items.Select(item => item.RenderHtml(renderer, isTight)));

            var html = $"<{tag}{start}>" + items + $"</{tag}>";

            for (int i = 0; i < BreakCount; i++) {
                html += "<br>";
            }

            return html;
        }

        public string RenderText(DocumentRenderer renderer) {
            // Items are separated only by their own [NEWPARA]; BreakCount adds markers after the
            // last item.
            string text = string.Join("", Items.Select(item => item.RenderText(renderer)));

            for (int i = 0; i < BreakCount; i++) {
                text += "[NEWPARA]";
            }

            return text;
        }

        public void ParseInlines() {
            foreach (var item in Items) {
                item.ParseInlines();
            }
        }
    }

    /// <summary>
    /// Concatenates its blocks' output in order; MarkdownParser.Parse returns the document as one
    /// of these.
    /// </summary>
    class ElementGroup : IRecipeRenderer {
        private IEnumerable<IRecipeRenderer> children;

        public ElementGroup(IEnumerable<IRecipeRenderer> children) {
            this.children = children;
        }

        /// <summary>
        /// ToList materializes the filtered sequence, so afterwards the group holds its own list
        /// rather than the sequence it was built with.
        /// </summary>
        public void RemoveHeadings() {
            children = children.Where(child => child is not Heading).ToList();
        }

        public string RenderHtml(DocumentRenderer renderer, bool isTight) {
            return string.Join("", children.Select(child => child.RenderHtml(renderer, isTight)));
        }

        public string RenderText(DocumentRenderer renderer) {
            return string.Join("", children.Select(child => child.RenderText(renderer)));
        }
    }
}
