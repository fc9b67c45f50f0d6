/*
 * Builds the notice shown when recipes are pending and the current email differs from the stored
 * or sync address, plus a shorter reminder that names the signed-in address. Create decides
 * whether a notice is needed and assembles its body from localized paragraphs. Heading and
 * ActionLabel vary by Kind and by whether an owner address was found. CreateForCurrent and
 * CreateDefaultReminder gather their inputs from stored settings, the session and the pending
 * count.
 */
using System;
using System.Collections.Generic;

namespace Recipes
{
    public class Notice
    {
        private readonly Visibility2 kind;
        private readonly string recipient;
        private readonly string body;

        public Visibility2 Kind
        {
            get
            {
                return this.kind;
            }
        }
        public string Recipient
        {
            get
            {
                return this.recipient;
            }
        }
        public string Title
        {
            get
            {
                return Strings.ThumbnailPreviewText;
            }
        }
        public string Body
        {
            get
            {
                return this.body;
            }
        }
        public string Heading
        {
            get
            {
                if (this.Kind != Visibility2.Shown)
                {
                    return Strings.QuickShareText;
                }
                return Strings.QuickViewText;
            }
        }
        public string ActionLabel
        {
            get
            {
                // An action is offered only for the Shown kind, and only when Create found an
                // owner address to put in Recipient.
                if (this.Kind != Visibility2.Shown || this.Recipient == null)
                {
                    return null;
                }
                return Strings.QuickEditText;
            }
        }

        private Notice(Visibility2 kind, string recipient, string body)
        {
            this.kind = kind;
            this.recipient = recipient;
            this.body = body;
        }

        public static Notice Create(Visibility2 kind, string currentEmail, EmailAddress signedIn, string syncEmail, DateTime? lastSynced, int count)
        {
            // A zero or negative count means there is nothing to report, so no notice is made.
            if (count <= 0)
            {
                return null;
            }
            // The signed-in address wins over the sync address; when the owner matches the current
            // email there is no mismatch to report.
            string owner = signedIn?.Email ?? EmailAddress.NormalizeEmail(syncEmail);
            if (owner != null && EmailAddress.SameEmail(owner, currentEmail))
            {
                return null;
            }
            // Falls back to the trimmed raw value, or to an empty string, so the labeled paragraph
            // below always has text even when currentEmail is blank.
            string current = EmailAddress.NormalizeEmail(currentEmail) ?? currentEmail?.Trim() ?? "";
            List<string> paragraphs = new List<string>();
            // The first paragraph names the owner if known, else the last sync date, else just the
            // count.
            if (owner != null)
            {
                paragraphs.Add(Notice.Labeled(String.Format(Strings.SearchResultsText, count), owner));
            }
            else if (lastSynced.HasValue)
            {
                paragraphs.Add(String.Format(Strings.NoResultsText, count, DateTimeExtensions.FormatLongDateNoYear(lastSynced.Value)));
            }
            else
            {
                paragraphs.Add(String.Format(Strings.SearchHintText, count));
            }
            // Shown notices add the current address and a suggestion that depends on whether an
            // owner was known; other kinds add two fixed paragraphs.
            if (kind == Visibility2.Shown)
            {
                paragraphs.Add(Notice.Labeled(Strings.SearchHistoryText, current));
                paragraphs.Add((owner != null) ? Strings.SearchSuggestionText : Strings.SearchFilterText);
            }
            else
            {
                paragraphs.Add(Strings.SearchSortText);
                paragraphs.Add(Strings.QuickAddText);
            }
            return new Notice(kind, owner, String.Join(ResourceStrings.Lookup(33690), paragraphs));
        }

        private static string Labeled(string label, string value)
        {
            return label + ResourceStrings.Lookup(33265) + value;
        }

        public static Notice CreateForCurrent(Visibility2 kind, string currentEmail)
        {
            SessionState settings = SessionState.AppSettings;
            // The sync email is passed only in debug mode; otherwise only the stored address can
            // supply an owner.
            return Notice.Create(kind, currentEmail, EmailAddress.Stored, settings.IsDebug ? settings.SyncEmail : null, DateHelper.ParseDate(AppSettings2.LastSyncedDate2), Stores.MealGroupService.CountPendingRecipes());
        }

        public static HighlightedEmail CreateReminder(bool suppressed, EmailAddress signedIn, int count)
        {
            // Suppression, a missing signed-in address or nothing pending each give no reminder.
            if (suppressed || signedIn?.Email == null || count <= 0)
            {
                return null;
            }
            // Protecting hyphens before formatting makes the email inside the text match the one
            // passed for the Position search.
            string email = HighlightedEmail.ProtectHyphens(signedIn.Email);
            return new HighlightedEmail(String.Format(Strings.QuickPrintText, email), email);
        }

        public static HighlightedEmail CreateDefaultReminder()
        {
            EmailAddress stored = EmailAddress.Stored;
            // Debug mode or a missing stored address gives no default reminder.
            if (SessionState.AppSettings.IsDebug || stored == null)
            {
                return null;
            }
            return Notice.CreateReminder(false, stored, Stores.MealGroupService.CountPendingRecipes());
        }
    }
}
