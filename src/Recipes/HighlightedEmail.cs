/*
 * Pairs a message with an email it contains and records where that email starts, using an ordinal
 * search that yields -1 when the text lacks it.
 */
using System;

namespace Recipes
{
    public class HighlightedEmail
    {
        private readonly string text;
        private readonly string email;
        private readonly int position;

        public string Text
        {
            get
            {
                return this.text;
            }
        }
        public string Email
        {
            get
            {
                return this.email;
            }
        }

        public static string ProtectHyphens(string value)
        {
            // Swaps each ASCII hyphen for a non-breaking hyphen, which keeps line breaks out of
            // the address.
            return value.Replace('-', '‑');
        }

        public int Position
        {
            get
            {
                return this.position;
            }
        }

        public HighlightedEmail(string text, string email)
        {
            this.text = text;
            this.email = email;
            this.position = text.IndexOf(email, StringComparison.Ordinal);
        }
    }
}
