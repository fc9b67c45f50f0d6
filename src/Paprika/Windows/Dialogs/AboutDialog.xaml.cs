/*
 * Shows the application version and, depending on subscription state, either the licensee's name
 * and account identifier or a trial notice once the window has loaded. The base load handler runs
 * first, then the version label is filled, then exactly one of the two setup helpers fills the
 * license area.
 */
using System.Windows;
using Recipes;
using Paprika.Localization;
using Paprika.Windows.Base;
using Telerik.Windows.Controls;
using HelpersLoc = Paprika.Localization.Strings;
using InformationLoc = Paprika.Localization.Strings;

namespace Paprika.Windows.Dialogs
{
    public partial class AboutDialog : BaseWindow
    {
        #region Constructors

        public AboutDialog()
        {
            this.InitializeComponent();
        }

        #endregion



        #region Public Methods

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);

            this.VersionLabel.Text = string.Format(HelpersLoc.VersionFormat, AppInfo.GetAppVersion());

            if (SubscriptionManager.Instance.HasStandardAccess)
            {
                this.SetupLicenseInformation();
            }
            else
            {
                this.SetupTrialInformation();
            }
        }

        #endregion



        #region Event Handlers

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        #endregion

        private void SetupLicenseInformation()
        {
            // Called only when standard access is reported, and reads the purchase's profile
            // directly, so it depends on an active purchase being found in that state.
            var license = SubscriptionManager.Instance.FindActivePurchase();

            this.LicenseLabel.Text = string.Format(InformationLoc.LicensedTo, license.UserProfile.Name);
            this.LicenseNumberTextBox.Text = license.UserProfile.AccountUid;
            this.LicenseNumberTextBox.Visibility = Visibility.Visible;
        }

        private void SetupTrialInformation()
        {
            this.LicenseLabel.Text = InformationLoc.TrialVersion;
            // Collapsing rather than hiding takes the account box out of the layout in trial mode.
            this.LicenseNumberTextBox.Visibility = Visibility.Collapsed;
        }
    }
}
