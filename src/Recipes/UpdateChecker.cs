using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace Recipes
{
    /// <summary>Provides remote update functions.</summary>
    public class UpdateChecker
    {
        private static string UpdateUrl = ResourceStrings.Lookup(84263);

        /// <summary>
        /// Lazy&lt;T&gt; builds the single shared instance on first access, and by default does so
        /// thread-safely.
        /// </summary>
        private static readonly Lazy<UpdateChecker> lazyInstance = new Lazy<UpdateChecker>(() => new UpdateChecker());

        private System.Version currentVersion;

        private HttpClient httpClient = new HttpClient();

        /// <summary>Gets the shared instance.</summary>
        public static UpdateChecker Instance
        {
            get { return lazyInstance.Value; }
        }

        /// <summary>Initializes a new instance.</summary>
        public UpdateChecker()
        {
            // gets the current application version
            currentVersion = Assembly.GetEntryAssembly().GetName().Version;
        }

        /// <summary>Contacts the vendors site for the latest update info.</summary>
        public async void CheckForUpdates(bool manualCheck, DoubleSortComparer window)
        {
            System.Version newVersion = null;
            string versionText = null;
            string url = null;
            string title = null;
            string checksum = null;
            string forceUpdate = null;

            // if it is not a manual and is within grace period then exit
            var gracePeriodEnds = DateHelper.ParseDate(AppSettings2.UpdateReminderDate2);
            // Automatic checks stay silent until the reminder date passes; a manual check always
            // goes ahead.
            if (gracePeriodEnds.HasValue && !manualCheck && DateTime.Now < gracePeriodEnds.Value) return;

            try
            {
                XmlDocument xmlDoc = new XmlDocument();

                HttpResponseMessage response = await httpClient.GetAsync(UpdateUrl);
                Stream mystream = await response.Content.ReadAsStreamAsync();

                xmlDoc.Load(mystream);
                // If this node is missing, newVersion stays null and the check counts as
                // unreadable.
                var nodeCheck = xmlDoc.SelectSingleNode(ResourceStrings.Lookup(84378));
                if (nodeCheck != null)
                {
                    // A missing child node throws here, and the catch below treats that the same
                    // as an unreadable feed.
                    versionText = nodeCheck.SelectSingleNode(ResourceStrings.Lookup(88398)).InnerText;
                    url = nodeCheck.SelectSingleNode(ResourceStrings.Lookup(88390)).InnerText;
                    title = nodeCheck.SelectSingleNode(ResourceStrings.Lookup(88444)).InnerText;
                    checksum = nodeCheck.SelectSingleNode(ResourceStrings.Lookup(88440)).InnerText;
                    forceUpdate = nodeCheck.SelectSingleNode(ResourceStrings.Lookup(88424)).InnerText;
                    // Version text that does not parse also throws and ends up as "no update
                    // info".
                    newVersion = new System.Version(versionText);
                }
                xmlDoc = null;
            }
            catch (Exception)
            {
                // an unreachable or unreadable update info is treated as missing
            }

            // the update info could not be read
            if (newVersion == null)
            {
                if (manualCheck) ShowUpdateMessage(Strings.EmailTemplateText, Strings.TermsText);
                return;
            }

            // skips a version the user has already been told about
            var skipVersion = AppSettings2.SkipCurrentVersion2;
            var oldFlag = AppSettings2.LastKnownVersion2;
            // The first time a version is seen, it is only recorded and the method returns without
            // prompting, even on a manual check.
            if (!string.IsNullOrEmpty(oldFlag))
            {
                var oldVersion = new System.Version(oldFlag);
                // Automatic checks stay quiet for a version the user chose to skip, until a newer
                // one appears.
                if (!manualCheck && skipVersion && newVersion <= oldVersion) return;
                if (newVersion > oldVersion)
                {
                    AppSettings2.SkipCurrentVersion2 = false;
                    AppSettings2.LastKnownVersion2 = newVersion.ToString(3);
                }
            }
            else
            {
                AppSettings2.SkipCurrentVersion2 = false;
                AppSettings2.LastKnownVersion2 = newVersion.ToString(3);
                return;
            }

            // This compares against the full entry-assembly version, including the revision.
            if (newVersion > currentVersion) // if a new version is available
            {
                // A new version is offered only when the feed marks it as forced or the user asked
                // for the check.
                if (forceUpdate == ResourceStrings.Lookup(88417) || manualCheck)
                {
                    ProceedUpdate(newVersion, title, url, checksum, window);
                }
            }
            else // if no new version is available
            {
                if (manualCheck) ShowUpdateMessage(Strings.EmailAddressText, Strings.EmailRecipientText);
            }
        }

        /// <summary>Shows a message about the update check.</summary>
        private void ShowUpdateMessage(string message, string title)
        {
            MessageDialogs.ShowAlert(message, title, null, null);
        }

        /// <summary>Shows the update dialog for the new version.</summary>
        private async void ProceedUpdate(System.Version newVersion, string title, string downloadUrl, string checksum,
            DoubleSortComparer window)
        {
            // asks the user to confirm the update
            if (window.IsClosing) return;
            await new UpdateDialog
            {
                Caption = title, CurrentVersion = newVersion, Url = downloadUrl, Body = checksum, NewVersion = currentVersion,
                Owner = (ContentControl)Window.GetWindow((DependencyObject)window)
            }.ShowDialogAsync();
        }
    }
}
