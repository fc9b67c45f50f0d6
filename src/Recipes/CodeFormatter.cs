using System;
using System.Linq;

namespace Recipes;

/// <summary>
/// Formatting of digit-only codes of 8, 12 and 13 digits.
/// </summary>
public static class CodeFormatter
{
    /// <summary>
    /// Format selector for <see cref="FormatCode"/>.
    /// </summary>
    public enum CodeKind
    {
        Thirteen,
        Eight,
        Twelve,
        ExpandedEight,
        Unknown
    }

    /// <summary>
    /// Render a code. Null when the code is not digit-only or has the wrong length.
    /// </summary>
    public static string FormatCode(CodeKind kind, string code)
    {
        // Only ASCII digits are accepted; char.IsDigit would also allow other Unicode digits.
        if (string.IsNullOrEmpty(code) || !code.All(ch => ch >= '0' && ch <= '9'))
        {
            return null;
        }
        switch (kind)
        {
            case CodeKind.Thirteen:
                if (code.Length != 13)
                {
                    return null;
                }
                return code;
            case CodeKind.Eight:
                if (code.Length != 8)
                {
                    return null;
                }
                return code;
            case CodeKind.Twelve:
                if (code.Length != 12)
                {
                    return null;
                }
                // A 12-digit code gets a leading prefix to bring it to the 13-digit form.
                return ResourceStrings.Lookup(55503) + code;
            case CodeKind.ExpandedEight:
                string expanded = ExpandShortCode(code);
                if (expanded != null)
                {
                    return ResourceStrings.Lookup(55503) + expanded;
                }
                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Expand an 8-digit code to its 12-digit form; a 12-digit code is returned as is.
    /// Returns null when the code is neither 8 nor 12 characters long.
    /// </summary>
    public static string ExpandShortCode(string code)
    {
        if (code == null || code.Length == 12)
        {
            return code;
        }
        if (code.Length != 8)
        {
            return null;
        }
        // The six digits between the first and last digit; the last of them decides how they are
        // expanded.
        string middle = code.Substring(1, 6);
        string body;
        switch (middle[5])
        {
            case '0':
            case '1':
            case '2':
                // For a final digit 0–2, the result is the first two digits, the final digit, a
                // fill, then the remaining three.
                body = middle[..2] + middle[5] + ResourceStrings.Lookup(55483) + middle.Substring(2, 3);
                break;
            case '3':
                body = middle.Substring(0, 3) + ResourceStrings.Lookup(55054) + middle.Substring(3, 2);
                break;
            case '4':
                body = middle.Substring(0, 4) + ResourceStrings.Lookup(55054) + middle[4];
                break;
            default:
                body = middle[..5] + ResourceStrings.Lookup(55483) + middle[5];
                break;
        }
        char first = code[0];
        // The first and last digits of the 8-digit code are kept at both ends of the 12-digit
        // result.
        return first
            + body
            + code[7];
    }

    /// <summary>
    /// Suppresses the same code reported again within a short window.
    /// </summary>
    public class DuplicateGuard
    {
        public static readonly TimeSpan DuplicateWindow = TimeSpan.FromSeconds(3);

        private string lastCode;
        private DateTime lastTime;

        /// <summary>
        /// True when the code matches the last remembered one within the duplicate window.
        /// </summary>
        public bool IsDuplicate(string code, DateTime time)
        {
            // A null code is never a duplicate; a time earlier than the remembered one gives a
            // negative span and counts as within the window.
            return code != null && code == lastCode && time - lastTime < DuplicateWindow;
        }

        /// <summary>
        /// Remember a code for the next check.
        /// </summary>
        public void Remember(string code, DateTime time)
        {
            // Callers must call this after accepting a code, or IsDuplicate compares against a
            // stale code.
            lastCode = code;
            lastTime = time;
        }
    }
}
