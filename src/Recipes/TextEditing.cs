/*
 * Holds stateless editing helpers for plain text that uses Markdown-style line markers.
 * TryBackspaceListItem compares the text before and after a keystroke to detect one newline typed
 * after a list item, then either continues the list with the next marker or ends it. ToggleList
 * widens a selection to whole lines and adds, swaps or removes heading, bullet or numbered
 * markers, then reports where the caret or selection goes. RemoveLinePrefixes strips indentation,
 * bullet marks and an optional following token from each line while carrying a caret index across
 * the edit. The only shared state is the BulletCodePoints set, which is built once and read by the
 * prefix scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Recipes;

/// <summary>
/// Deterministic text transforms for Markdown-style lists in plain text editors.
/// </summary>
public static class TextEditing
{
    /// <summary>
    /// Document text and caret position after an edit.
    /// </summary>
    public struct TextEdit
    {
        public string Text;
        /// <summary>
        /// Caret position in Text, counted in UTF-16 chars.
        /// </summary>
        public int CaretIndex;
    }

    /// <summary>
    /// Continues or ends a Markdown list after a line break was typed; null when the edit is not
    /// a single line break typed after a list item.
    /// </summary>
    /// <remarks>
    /// When the list item holds nothing but its marker, the line break and the marker are removed.
    /// Otherwise the next marker ("- " or the following number) is inserted after the line break.
    /// </remarks>
    public static TextEdit? TryBackspaceListItem(string oldText, string newText, int caretIndex)
    {
        if (oldText == null || newText == null)
        {
            return null;
        }
        // Exactly one char must have been added, so pastes and deletions are ignored.
        if (newText.Length != oldText.Length + 1)
        {
            return null;
        }
        // The typed newline must sit just before the caret.
        int newlineIndex = caretIndex - 1;
        if (newlineIndex < 0 || newlineIndex >= newText.Length || newText[newlineIndex] != '\n')
        {
            return null;
        }
        // Removing that newline must give back the old text exactly, which proves it was inserted
        // at the caret and nowhere else.
        if (newText.Remove(newlineIndex, 1) != oldText)
        {
            return null;
        }
        // Walks back to the start of the line that the newline just ended; that line runs up to
        // the newline.
        int lineStart = newlineIndex;
        while (lineStart > 0 && newText[lineStart - 1] != '\n')
        {
            lineStart--;
        }
        var line = newText.Substring(lineStart, newlineIndex - lineStart);
        (int length, string marker)? parsed = ParseListMarker(line);
        if (!parsed.HasValue)
        {
            return null;
        }
        (int markerLength, string nextMarker) = parsed.Value;
        // The item holds only its marker, or only whitespace after it, so the list ends. The
        // newline is removed first because it lies after lineStart, so removing it leaves the
        // marker offsets unchanged.
        if (string.IsNullOrWhiteSpace(line[markerLength..]))
        {
            string ended = newText.Remove(newlineIndex, 1).Remove(lineStart, markerLength);
            return new TextEdit
            {
                Text = ended ,
                CaretIndex = lineStart
            };
        }
        // The next marker goes right after the newline, ahead of any text that followed the caret.
        // For "3. x" the marker length is 3 and the new marker is built from 4, and the caret
        // lands after it.
        string continued = newText.Insert(newlineIndex + 1, nextMarker);
        return new TextEdit
        {
            Text = continued ,
            CaretIndex = newlineIndex + 1 + nextMarker.Length
        };
    }

    /// <summary>
    /// Kind of line marker handled by <see cref="ToggleList"/>.
    /// </summary>
    public enum ListKind
    {
        Heading,
        Bullet,
        Numbered
    }

    /// <summary>
    /// Result of a transform, with the caret or selection to apply afterwards.
    /// </summary>
    public struct SelectionResult
    {
        public string Text;
        public int CaretStart;
        /// <summary>
        /// Zero means a plain caret with no selection.
        /// </summary>
        public int SelectionLength;
    }

    /// <summary>
    /// Adds or removes a heading, bullet or numbered marker on every line touched by the selection.
    /// </summary>
    /// <remarks>
    /// Blank lines inside a multi-line selection are left untouched. When every other line already
    /// carries the requested marker, the markers are removed; otherwise each line gets the marker,
    /// replacing any existing one, and numbered lines are numbered from 1.
    /// </remarks>
    public static SelectionResult ToggleList(string text, int start, int length, ListKind kind)
    {
        var context = new
        {
            Kind = kind
        };
        text = text ?? "";
        // Clamps start and length into the text so the slicing below cannot go out of range.
        start = Math.Max(0, Math.Min(start, text.Length));
        length = Math.Max(0, Math.Min(length, text.Length - start));
        // Widens the range to whole lines: back to the char after the previous '\n' and forward to
        // the next '\n' or the end of the text.
        int blockStart = start;
        while (blockStart > 0 && text[blockStart - 1] != '\n')
        {
            blockStart--;
        }
        int blockEnd = start + length;
        while (blockEnd < text.Length && text[blockEnd] != '\n')
        {
            blockEnd++;
        }
        string[] lines = text[blockStart..blockEnd].Split('\n');
        bool isSingleLine = lines.Length == 1;
        // A lone line always counts as content, even when it is blank, so toggling on an empty
        // line still adds a marker.
        Func<string, bool> isBlankLine = line => !isSingleLine && string.IsNullOrWhiteSpace(line);
        var contentLines = lines.Where(line => !isBlankLine(line)).ToList();
        // Only the requested kind is checked. A line with a different marker counts as unmarked,
        // so the whole block is switched to the requested kind instead of being stripped.
        bool allHavePrefix = contentLines.Count > 0 && contentLines.All(line => GetMarkerLength(line, context.Kind) > 0);
        int numberCounter = 0;
        string block = string.Join(ResourceStrings.Lookup(56131), lines.Select(line =>
        {
            if (isBlankLine(line))
            {
                return line;
            }
            if (allHavePrefix)
            {
                return line[GetMarkerLength(line, context.Kind)..];
            }
            // Only content lines advance the counter, so blank lines do not use up numbers: "a",
            // "", "b" become items 1 and 2. string.Join walks the lines once, in order.
            numberCounter++;
            // Any existing marker of any kind is cut first, so a bullet line turns into a numbered
            // line instead of carrying two markers.
            return GetMarker(context.Kind, numberCounter) + line[GetPrefixLength(line)..];
        }));
        string result = text[..blockStart] + block + text[blockEnd..];
        // A plain caret moves by the change in the first line's marker. Removing "- " from "- abc"
        // with the caret at 5 gives 3; with the caret at 1 the result is -1, which is clamped to
        // blockStart.
        if (length == 0)
        {
            string firstLine = lines[0];
            int shift = allHavePrefix
                ? -GetMarkerLength(firstLine, context.Kind)
                : GetMarker(context.Kind, 1).Length - GetPrefixLength(firstLine);
            return new SelectionResult
            {
                Text = result ,
                CaretStart = Math.Max(blockStart , start + shift) ,
                SelectionLength = 0
            };
        }
        // With a selection, the whole rewritten block is selected.
        return new SelectionResult
        {
            Text = result ,
            CaretStart = blockStart ,
            SelectionLength = block.Length
        };
    }

    /// <summary>
    /// Code points accepted as bullet characters by <see cref="RemoveLinePrefixes(string)"/>.
    /// </summary>
    private static readonly HashSet<int> BulletCodePoints = new HashSet<int>(EnumerateCodePoints(ResourceStrings.Lookup(65475)));

    private static string GetMarker(ListKind kind, int number)
    {
        switch (kind)
        {
            case ListKind.Heading:
                return ResourceStrings.Lookup(56258);
            case ListKind.Bullet:
                return ResourceStrings.Lookup(56311);
            default:
                break;
        }
        // Numbered markers are the number followed by a looked-up suffix.
        return number + ResourceStrings.Lookup(60839);
    }

    private static int GetPrefixLength(string line)
    {
        // Tries kinds in enum order, Heading, Bullet, then Numbered, and returns the first marker
        // found, or 0 when there is none.
        foreach (ListKind kind in System.Enum.GetValues(typeof(ListKind)))
        {
            int markerLength = GetMarkerLength(line, kind);
            if (markerLength > 0)
            {
                return markerLength;
            }
        }
        return 0;
    }

    private static int GetMarkerLength(string line, ListKind kind)
    {
        switch (kind)
        {
            case ListKind.Heading:
                int hashes = 0;
                while (hashes < line.Length && line[hashes] == '#')
                {
                    hashes++;
                }
                // A heading needs 1 to 6 '#' and then a space: "## a" gives 3, while "####### a"
                // and "#a" give 0.
                return hashes < 1 || hashes > 6 || hashes >= line.Length || line[hashes] != ' ' ? 0 : hashes + 1;
            case ListKind.Bullet:
                return line.Length < 2 || line[0] != '-' || line[1] != ' ' ? 0 : 2;
            default:
                int digits = 0;
                while (digits < line.Length && char.IsDigit(line[digits]))
                {
                    digits++;
                }
                // Digits followed by ". " are a marker: "12. a" gives 4. char.IsDigit also accepts
                // non-ASCII decimal digits.
                return digits < 1 || digits + 1 >= line.Length || line[digits] != '.' || line[digits + 1] != ' ' ? 0 : digits + 2;
        }
    }

    private static (int length, string marker)? ParseListMarker(string line)
    {
        if (line.Length >= 2 && line[0] == '-' && line[1] == ' ')
        {
            return (2, ResourceStrings.Lookup(60506));
        }
        int digits = 0;
        while (digits < line.Length && char.IsDigit(line[digits]))
        {
            digits++;
        }
        // int.TryParse fails on a number too large for int, and the line is then not treated as a
        // list item.
        if (digits >= 1 && digits + 1 < line.Length && line[digits] == '.' && line[digits + 1] == ' '
            && int.TryParse(line.AsSpan(0, digits), out int number))
        {
            return (digits + 2,
            number+1 + ResourceStrings.Lookup(65303));
        }
        return null;
    }

    private static IEnumerable<int> EnumerateCodePoints(string source)
    {
        // Steps two chars over a surrogate pair, so each supplementary character yields one code
        // point.
        for (int index = 0; index < source.Length; index += char.IsSurrogatePair(source, index) ? 2 : 1)
        {
            yield return char.ConvertToUtf32(source, index);
        }
    }

    /// <summary>
    /// Removes leading indentation and list markers from every line.
    /// </summary>
    public static string RemoveLinePrefixes(string text)
    {
        // Runs the caret-tracking overload with caret 0 and keeps only the text.
        return RemoveLinePrefixes(text, 0).Text;
    }

    /// <summary>
    /// Removes leading indentation and list markers from every line, tracking a caret index
    /// through the edit.
    /// </summary>
    public static SelectionResult RemoveLinePrefixes(string text, int caretIndex)
    {
        text = text ?? "";
        caretIndex = Math.Max(0, Math.Min(caretIndex, text.Length));
        var builder = new System.Text.StringBuilder(text.Length);
        int newCaret = 0;
        int lineOffset = 0;
        // Splitting only on '\n' leaves any '\r' at the end of each line, and the join below
        // restores the '\n' separators.
        string[] lines = text.Split('\n');
        for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            if (lineIndex > 0)
            {
                builder.Append('\n');
            }
            string line = lines[lineIndex];
            int prefixLength = GetBulletPrefixLength(line);
            // The range includes the line's end, so a caret at the end of a line belongs to that
            // line. The next line starts one char later, after its '\n', so the ranges never
            // overlap.
            if (caretIndex >= lineOffset && caretIndex <= lineOffset + line.Length)
            {
                // A caret inside the removed prefix moves to the start of the line: in "  - ab"
                // the prefix is 4 chars, so caret 5 maps to one char past the new line start.
                newCaret = builder.Length + Math.Max(0, caretIndex - lineOffset - prefixLength);
            }
            builder.Append(line, prefixLength, line.Length - prefixLength);
            // The +1 accounts for the '\n' consumed by Split.
            lineOffset += line.Length + 1;
        }
        return new SelectionResult
        {
            Text = builder.ToString() ,
            CaretStart = newCaret ,
            SelectionLength = 0
        };
    }

    private static int GetBulletPrefixLength(string line)
    {
        int indent = 0;
        while (indent < line.Length && IsIndentChar(line[indent]))
        {
            indent++;
        }
        // A line of only spaces and tabs has no prefix and is kept as it is.
        if (indent == line.Length)
        {
            return 0;
        }
        char first = line[indent];
        int markerEnd = indent + 1;
        bool isBullet;
        int prefixEnd;
        switch (first)
        {
            case '-':
                // A '-' counts as a bullet unless another '-' follows it directly, so "--" and
                // "---" are left alone.
                isBullet = markerEnd == line.Length || line[markerEnd] != '-';
                break;
            case '*':
                // A '*' counts as a bullet when whitespace or the line end follows it, or when no
                // later '*' appears. This keeps "**x" and "*a*" unchanged.
                isBullet = IsSeparatorAt(line, markerEnd) || (line[markerEnd] != '*' && line.IndexOf('*', markerEnd) < 0);
                break;
            case '+':
            case '.':
                isBullet = IsSeparatorAt(line, markerEnd);
                break;
            default:
                int codePoint = char.IsSurrogatePair(line, indent) ? char.ConvertToUtf32(line, indent) : first;
                // A marker that is not ASCII is read as a whole code point, and trailing U+FE0F or
                // U+FE0E variation selectors are counted as part of it.
                markerEnd = indent + (codePoint > 0xFFFF ? 2 : 1);
                while (markerEnd < line.Length && (line[markerEnd] == 0xFE0F || line[markerEnd] == 0xFE0E))
                {
                    markerEnd++;
                }
                isBullet = BulletCodePoints.Contains(codePoint);
                break;
        }
        if (!isBullet)
        {
            return 0;
        }
        prefixEnd = SkipIndent(line, markerEnd);
        // After the marker and its whitespace, at most one of these tokens is also removed. It
        // must match ordinally and be followed by a separator or the line end.
        foreach (string token in new[]
        {
            ResourceStrings.Lookup(65296),
            ResourceStrings.Lookup(65327),
            ResourceStrings.Lookup(65323)
        })
        {
            if (line.Length - prefixEnd >= token.Length
                && string.CompareOrdinal(line, prefixEnd, token, 0, token.Length) == 0
                && IsSeparatorAt(line, prefixEnd + token.Length))
            {
                prefixEnd = SkipIndent(line, prefixEnd + token.Length);
                break;
            }
        }
        return prefixEnd;
    }

    private static bool IsIndentChar(char value) => value == ' ' || value == '\t';

    /// <summary>
    /// The line end counts as a separator, and so does '\r', since lines split on '\n' keep it.
    /// </summary>
    private static bool IsSeparatorAt(string line, int index) => index >= line.Length || IsIndentChar(line[index]) || line[index] == '\r';

    /// <summary>
    /// Returns the index of the first char that is not a space or tab, or the line length.
    /// </summary>
    private static int SkipIndent(string line, int index)
    {
        while (index < line.Length && IsIndentChar(line[index]))
        {
            index++;
        }
        return index;
    }
}
