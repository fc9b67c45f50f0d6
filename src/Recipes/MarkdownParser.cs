/*
 * Turns lightly marked-up text into the block tree of MarkdownBlocks and renders it as HTML or
 * plain text. DocumentRenderer is the entry point: it normalizes line breaks, passes the text to
 * the MarkdownParser it keeps, then renders the returned ElementGroup, handing itself to the
 * blocks so they can read TagName. MarkdownParser uses TextScanner's cursor helpers in three
 * passes: cut the text into paragraphs at runs of line breaks, split each into headings, lists and
 * paragraphs, then merge neighbouring lists and parse inline content.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Recipes {
    /// <summary>
    /// Cursor over a string whose text and position the subclass sets; lookups are bounds-checked,
    /// so reads past either end yield null or false instead of throwing.
    /// </summary>
    class TextScanner {
        protected int position;
        protected string text = "";

        /// <summary>
        /// Maps a target character to the index where its last failed FindUnescaped search stopped,
        /// a newline or the end of text; ClearCache empties it.
        /// </summary>
        private readonly Dictionary<char, int>
            searchCache = new Dictionary<char, int>(); // Cache for FindUnescaped results

        /// <summary>
        /// Reads the character offset places from 'from', or from the current position when from is
        /// null; offset -1 looks one character back.
        /// </summary>
        public char? PeekChar(int offset, int? from = null) {
            int index = (from ?? position) + offset;

            if (index >= 0 && index < text.Length) {
                return text[index];
            }

            return null;
        }

        public bool IsInBounds(int? at = null) {
            int index = at ?? position;
            return index >= 0 && index < text.Length;
        }

        /// <summary>
        /// Returns the index of the first non-whitespace character at or after position, or
        /// text.Length if only whitespace remains; position itself is not moved. Line breaks count
        /// as whitespace, so this skips across blank lines.
        /// </summary>
        public int SkipWhitespace() {
            int index = position;

            for (; IsInBounds(index); index++) {
                char? current = PeekChar(0, index);

                if (current == null || !char.IsWhiteSpace((char)current)) {
                    break;
                }
            }

            return index;
        }

        protected void ClearCache() {
            searchCache.Clear();
        }

        /// <summary>
        /// Searches from start along the current line for target not preceded by a backslash,
        /// returning its index, or null when a newline or the end of text comes first. A failure
        /// records where it stopped, and a later call for the same character starting before that
        /// point returns null without scanning.
        /// </summary>
        public int? FindUnescaped(int start, char target) {
            if (searchCache.TryGetValue(target, out var stoppedAt) && start < stoppedAt) {
                return null;
            }

            var index = start;

            while (IsInBounds(index)) {
                var current = PeekChar(0, index);

                if (current != null) {
                    if (current == target) {
                        if (PeekChar(-1, index) != '\\') {
                            return index;
                        }
                    }

                    if (current == '\n') {
                        break;
                    }

                    index++;
                }
            }

            searchCache[target] = index; // Cache
            return null;
        }

        /// <summary>
        /// Ordinal comparison of value against text at index; a range running past either end gives
        /// false rather than an exception.
        /// </summary>
        public bool MatchesAt(string value, int index) {
            if (index < 0 || index + value.Length > text.Length) {
                return false;
            }

            return String.CompareOrdinal(text, index, value, 0, value.Length) == 0;
        }
    }

    public class DocumentRenderer {
        public RecipeField Format {
            get => format;
            set => format = value;
        }

        /// <summary>
        /// Suffix for the paraspacing CSS class: 1 for titles and empty for every other field, so
        /// descriptions get paraspacing- with nothing after.
        /// </summary>
        public string TagName {
            get {
                switch (Format) {
                    case RecipeField.Title:
                        return "1";
                    case RecipeField.Description:
                        return "";
                }

                return "";
            }
        }

        public bool AutoLinks {
            get => autoLinks;
            set => autoLinks = value;
        }

        public bool Typographic {
            get => typographic;
            set => typographic = value;
        }

        public string Prefix {
            get => prefix;
            set => prefix = value;
        }

        public List<RecipePhoto> References {
            get => references;
            set => references = value;
        }

        public List<Dictionary<string, string>> Attributes {
            get => attributes;
            set => attributes = value;
        }

        /// <summary>
        /// Format is set first so TagName matches this call while blocks render. The text is
        /// normalized and HTML-encoded before parsing, so block markers are detected on the encoded
        /// text.
        /// </summary>
        public string ToHtml(string markdown, RecipeField format, bool isTight = false) {
            Format = format;
            string encoded = StringExtensions.HtmlEncode(StringExtensions.NormalizeLineBreaks(markdown));

            return parser!.Parse(encoded, format).RenderHtml(this, isTight);
        }

        public string ToPlainText(string markdown, RecipeField format, bool removeHeadings = false, bool mergeParagraphs = false) {
            // As in ToHtml, line breaks are normalized first; unlike ToHtml, the input is not encoded.
            var document = parser!.Parse(StringExtensions.NormalizeLineBreaks(markdown), format);

            // Headings are removed from the tree before rendering, and matches of
            // TextBlock2.LineBreakPattern are then deleted from the rendered text.
            if (removeHeadings) {
                document.RemoveHeadings();
            }

            string text = document.RenderText(this);

            if (removeHeadings) {
                text = TextBlock2.LineBreakPattern.Replace(text, "");
            }

            if (mergeParagraphs) {
                text = TextBlock2.InlinePattern.Replace(text, "\n").Trim();
            }

            return text.Trim();
        }

        /// <summary>
        /// Returns the url of the first attribute whose key matches ignoring case under the current
        /// culture, or null when none matches or Attributes is unset. Each dictionary needs both
        /// key and url entries, otherwise the indexer throws KeyNotFoundException.
        /// </summary>
        public string FindAttribute(string key) {
            if (Attributes != null) {
                foreach (var attribute in Attributes) {
                    string attributeKey = attribute["key"];
                    string url = attribute["url"];

                    if (string.Compare(attributeKey, key, StringComparison.CurrentCultureIgnoreCase) == 0) {
                        return url;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same rule as FindAttribute, matched on photo name: first case-insensitive match, or
        /// null.
        /// </summary>
        public RecipePhoto? FindReference(string name) {
            if (References != null) {
                foreach (var reference in References) {
                    if (string.Compare(name, reference.Name, StringComparison.CurrentCultureIgnoreCase) == 0) {
                        return reference;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// One parser serves every call; Parse resets its text, position and paragraph list at the
        /// start.
        /// </summary>
        private MarkdownParser? parser = new MarkdownParser();
        private RecipeField format;
        private bool autoLinks = true;
        private bool typographic = true;
        private string prefix = "";
        private List<RecipePhoto> references;
        private List<Dictionary<string, string>> attributes;
    }

    class MarkdownParser : TextScanner {
        private enum LineKind2 {
            Heading,
            Bullet,
            Numbered,
            Text
        }

        private List<Paragraph> paragraphs;

        public ElementGroup Parse(string markdown, RecipeField format) {
            text = markdown;
            position = 0;
            paragraphs = new List<Paragraph> { };

            Paragraph? current = new Paragraph();
            paragraphs.Add(current);

            StringBuilder buffer = new StringBuilder();

            while (IsInBounds()) {
                char? ch = PeekChar(0);

                if (ch == null) {
                    break;
                }

                // At a line break the whole following whitespace run is measured, with \r
                // characters not counted. A run below the threshold keeps only this one break
                // character, so indentation on the next line is dropped. A longer run ends the
                // paragraph and keeps the surplus as BreakCount: outside descriptions, a\n\n\nb
                // gives length 3, threshold 2, so a gets BreakCount 1. In descriptions the
                // threshold is 1, so every line break starts a new paragraph.
                if (CharExtensions.IsLineBreak((char)ch)) {
                    int end = SkipWhitespace();
                    string breaks = StringExtensions.Slice(markdown, position, end).Replace("\r", "");
                    int threshold = format == RecipeField.Description ? 1 : 2;

                    if (breaks.Length < threshold) {
                        buffer.Append((char)ch);
                    } else {
                        current.BreakCount = breaks.Length - threshold;
                        current.RawText = buffer.ToString();
                        buffer.Clear();
                        current = new Paragraph();
                        paragraphs.Add(current);
                    }

                    position = end;
                } else {
                    buffer.Append((char)ch);
                    position++;
                }
            }

            // The text after the last break becomes the final paragraph, which may be empty.
            current.RawText = buffer.ToString();

            // Parse all
            var parsed = new List<IRecipeRenderer>();

            foreach (Paragraph paragraph in paragraphs) {
                parsed.AddRange(SplitBlocks(paragraph));
            }

            // Merge
            List<IRecipeRenderer> merged = new List<IRecipeRenderer>();

            // Adjacent lists of the same kind are joined even across paragraph breaks, so two
            // bullet items separated by a blank line form one ul. The earlier list keeps its
            // StartNumber and takes the later list's BreakCount, so the breaks after the joined
            // list are the later one's.
            foreach (IRecipeRenderer block in parsed) {
                if (block is ListBlock) {
                    var previous = merged.LastOrDefault() as ListBlock;
                    var list = block as ListBlock;

                    if (previous != null && previous.Ordered == list.Ordered) {
                        previous.Items.AddRange(list.Items);
                        previous.BreakCount = list.BreakCount;
                        continue;
                    }
                }

                merged.Add(block);
            }

            // Inline parsing runs after merging, so items moved into an earlier list are parsed
            // once, through that list.
            foreach (IRecipeRenderer block in merged) {
                (block as Paragraph)?.ParseInlines();
                (block as Heading)?.ParseInlines();
                (block as ListBlock)?.ParseInlines();
            }

            return new ElementGroup(merged);
        }

        /// <summary>
        /// Returns the kind, a number and the text after the marker. A heading needs one to six #
        /// then a space, so ####### x and #x are plain text; its number is the level. A bullet
        /// needs a dash then a space.
        /// </summary>
        private (LineKind2 Kind, int Value, string Content) ClassifyLine(string line) {
            int hashes = 0;

            for (; hashes < line.Length && line[hashes] == '#'; hashes++) {
            }

            if (hashes >= 1 && hashes <= 6 && hashes < line.Length && line[hashes] == ' ') {
                return (LineKind2.Heading, hashes, line.Substring(hashes + 1));
            }

            if (line.Length >= 2 && line[0] == '-' && line[1] == ' ') {
                return (LineKind2.Bullet, 0, line.Substring(2));
            }

            int digits = 0;

            for (; digits < line.Length && char.IsDigit(line[digits]); digits++) {
            }

            // A numbered item needs digits, a period and a space: 12. Eggs gives 12 and Eggs. More
            // than nine digits, or digits int.TryParse rejects, fall back to 1 instead of
            // overflowing.
            if (digits >= 1 && digits + 1 < line.Length && line[digits] == '.' && line[digits + 1] == ' ') {
                int number = digits <= 9 && int.TryParse(line.Substring(0, digits), NumberStyles.None, CultureInfo.InvariantCulture, out int parsedNumber) ? parsedNumber : 1;
                return (LineKind2.Numbered, number, line.Substring(digits + 2));
            }

            return (LineKind2.Text, 0, line);
        }

        /// <summary>
        /// A paragraph whose first line is plain text comes back unchanged, even if later lines
        /// look like list items or headings. Otherwise each heading line becomes its own block,
        /// consecutive items of one kind gather in a ListBlock, and runs of plain lines become new
        /// Paragraphs; switching between bullet and numbered items starts a new list, and a plain
        /// line ends the current one.
        /// </summary>
        private List<IRecipeRenderer> SplitBlocks(Paragraph paragraph) {
            string[] lines = paragraph.RawText.Split('\n');

            if (lines.Length == 0 || ClassifyLine(lines[0]).Kind == LineKind2.Text) {
                return new List<IRecipeRenderer> { paragraph };
            }

            var blocks = new List<IRecipeRenderer>();
            var pendingLines = new List<string>();
            ListBlock currentList = null;

            foreach (string line in lines) {
                var classified = ClassifyLine(line);
                LineKind2 kind = classified.Kind;
                int value = classified.Value;
                string content = classified.Content;

                switch (kind) {
                    case LineKind2.Heading:
                        FlushParagraph();
                        FlushList();
                        blocks.Add(new Heading(value) { RawText = content });
                        continue;
                    case LineKind2.Bullet:
                        FlushParagraph();
                        if (currentList == null || currentList.Ordered) {
                            FlushList();
                            currentList = new ListBlock(false);
                        }
                        currentList.Items.Add(new ListItem { RawText = content });
                        continue;
                    case LineKind2.Numbered:
                        FlushParagraph();
                        if (currentList == null || !currentList.Ordered) {
                            FlushList();
                            // Only the first item's number sets StartNumber, so items numbered 3,
                            // 7, 1 render as 3, 4, 5.
                            currentList = new ListBlock(true) { StartNumber = value };
                        }
                        currentList.Items.Add(new ListItem { RawText = content });
                        continue;
                    case LineKind2.Text:
                        break;
                    default:
                        continue;
                }

                FlushList();
                pendingLines.Add(content);
            }

            // At most one of the pending lines and the current list holds content here, since each
            // kind of line flushes the other first.
            FlushParagraph();
            FlushList();

            // The blank lines after the source paragraph go after its last derived block; the
            // other derived blocks keep BreakCount 0.
            var breakCount = paragraph.BreakCount;

            if (breakCount > 0 && blocks.Count > 0) {
                var last = blocks[^1];

                breakCount = paragraph.BreakCount;

                switch (last) {
                    case Paragraph lastParagraph:
                        lastParagraph.BreakCount = breakCount;
                        break;
                    case Heading lastHeading:
                        lastHeading.BreakCount = breakCount;
                        break;
                    case ListBlock lastList:
                        lastList.BreakCount = breakCount;
                        break;
                }
            }

            return blocks;

            // These local helpers share blocks, pendingLines and currentList with the loop, and do
            // nothing when there is nothing to emit.
            void FlushParagraph() {
                if (pendingLines.Count == 0) {
                    return;
                }

                Paragraph block = new Paragraph();
                block.RawText = string.Join("\n", pendingLines);
                blocks.Add(block);
                pendingLines.Clear();
            }

            void FlushList() {
                if (currentList != null) {
                    blocks.Add(currentList);
                    currentList = null;
                }
            }
        }
    }
}
