// Stand-in for EmailValidation.EmailValidator (the EmailValidation package, not served here), written from the
// project's caller (ShareWindow.xaml.cs): Validate(email, allowTopLevelDomains, allowInternational).
// System.Net.Mail.MailAddress does the address check.
using System.Linq;
using System.Net.Mail;

namespace EmailValidation
{
    public static class EmailValidator
    {
        public static bool Validate(string email, bool allowTopLevelDomains = false, bool allowInternational = false)
        {
            if (string.IsNullOrWhiteSpace(email) || !MailAddress.TryCreate(email, out MailAddress address) || address.Address != email)
                return false;
            if (!allowInternational && email.Any(c => c > 127))
                return false;
            return allowTopLevelDomains || address.Host.Contains('.');
        }
    }
}
