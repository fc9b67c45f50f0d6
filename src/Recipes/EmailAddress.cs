/*
 * Holds an email address with a display name and a secondary name, and normalizes the address to
 * trimmed lower case when it is built. Instances come either from a token's claims through
 * FromToken or from three last-synced app settings through Stored. Persist writes those same
 * settings back in matching order, so a Persist followed by Stored rebuilds the same values.
 * SameEmail and every null check here rely on NormalizeEmail returning null for blank input.
 */
using System;
using System.IdentityModel.Tokens.Jwt;

namespace Recipes
{
    public class EmailAddress
    {
        private readonly string email;
        private readonly string fullName;
        private readonly string userName;

        public string Email
        {
            get
            {
                return this.email;
            }
        }
        public string FullName
        {
            get
            {
                return this.fullName;
            }
        }
        public string UserName
        {
            get
            {
                return this.userName;
            }
        }

        public EmailAddress(string email, string fullName, string userName)
        {
            this.email = NormalizeEmail(email);
            this.fullName = String.IsNullOrEmpty(fullName) ? null : fullName;
            this.userName = String.IsNullOrEmpty(userName) ? this.FullName : userName;
        }

        public static string NormalizeEmail(string email)
        {
            // Null, empty or whitespace-only input all end as null, never as an empty string.
            string normalized = email?.Trim().ToLowerInvariant();
            if (!String.IsNullOrEmpty(normalized))
            {
                return normalized;
            }
            return null;
        }

        public static bool SameEmail(string first, string second)
        {
            string normalized = EmailAddress.NormalizeEmail(first);
            // Two blank addresses compare as different, because the first must be non-null.
            return normalized != null && normalized == EmailAddress.NormalizeEmail(second);
        }

        public static EmailAddress FromToken(string email, JwtSecurityToken token, string fallbackName)
        {
            if (EmailAddress.NormalizeEmail(email) == null)
            {
                return null;
            }
            // Without a token both claims are null, so the name comes from fallbackName and
            // UserName then falls back to that name through the constructor.
            string name = token != null ? JwtExtensions.GetClaimValue(token, ResourceStrings.Lookup(33694)) : null;
            if (String.IsNullOrEmpty(name))
            {
                name = fallbackName;
            }
            string objectId = token != null ? JwtExtensions.GetClaimValue(token, ResourceStrings.Lookup(33276)) : null;
            return new EmailAddress(email, name, objectId);
        }

        public static EmailAddress Stored
        {
            get
            {
                string storedEmail = AppSettings2.LastSyncedEmail2;
                if (EmailAddress.NormalizeEmail(storedEmail) == null)
                {
                    return null;
                }
                return new EmailAddress(storedEmail, AppSettings2.LastSyncedAccountUid2, AppSettings2.LastSyncedLibraryUid2);
            }
        }

        internal static void Persist(EmailAddress address)
        {
            if (address?.Email == null)
            {
                return;
            }
            AppSettings2.LastSyncedEmail2 = address.Email;
            AppSettings2.LastSyncedAccountUid2 = address.FullName;
            AppSettings2.LastSyncedLibraryUid2 = address.UserName;
        }
    }
}
