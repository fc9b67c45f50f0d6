/*
 * Runs a step-by-step license dialog in which a single purchaseEntry value decides which panel is
 * visible and what the left and right buttons say and do. WindowLoaded shows an optional error
 * message based on the constructor flags, then starts at Activation. Back and Proceed clicks move
 * between steps through SetEntry, which is the only place that writes purchaseEntry, so panels and
 * buttons stay in step. At LicenseKey, Proceed runs Validate, which sends the typed key to
 * SubscriptionManager and advances to Activated only if TryActivateSubscription accepts the reply.
 * A successful sign-up or sign-in jumps straight to OtherDevices.
 */
using System;
using System.Windows;
using Newtonsoft.Json.Linq;
using Paprika.Windows.Base;
using Telerik.Windows.Controls;
using Recipes;
using Paprika.Windows.Dialogs;
using s = Paprika.Localization.Strings;

namespace Paprika.Windows.Billing
{
    public partial class PurchaseDialog
    {
        /// <summary>
        /// Holds the current step. The Back and Proceed handlers read it, and only SetEntry sets
        /// it.
        /// </summary>
        Entry purchaseEntry;

        /// <summary>
        /// When true, WindowLoaded shows the cloud-sync-unavailable message. It takes precedence
        /// over HideSync, so when both are set only this message appears.
        /// </summary>
        public bool HideActivation { get; set; }

        /// <summary>
        /// When true and HideActivation is false, WindowLoaded shows the credential-switch message
        /// instead.
        /// </summary>
        public bool HideSync { get; set; }

        /// <summary>
        /// Steps in forward order. Activation and LicenseKey come before a key is accepted, and
        /// Activated, CloudSync and OtherDevices come after.
        /// </summary>
        enum Entry
        {
            Activation,
            LicenseKey,
            Activated,
            CloudSync,
            OtherDevices,
        }

        /// <summary>
        /// The flags are stored before the window loads, so WindowLoaded sees them. They can also
        /// be set through the properties before loading.
        /// </summary>
        public PurchaseDialog(bool hideActivation = false, bool hideSync = false)
        {
            InitializeComponent();
            HideActivation = hideActivation;
            HideSync = hideSync;
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);

            // Handle various entry points for this dialog
            if (HideActivation)
            {
                ErrorText.Text = s.PaprikaCloudSyncUnavailable;
                UIElementExtensions.SetVisible(ErrorText, true);
            }
            else if (HideSync)
            {
                ErrorText.Text = s.CredentialSwitchRequired;
                UIElementExtensions.SetVisible(ErrorText, true);
            }

            OtherAppsText.Text = $"{s.AlsoAvailableOn}\u2028\u2028{s.RestartTheseApplications}";
            SetEntry(Entry.Activation);
        }

        void ActivateDesktopClick(object sender, RoutedEventArgs e)
        {
            SetEntry(Entry.LicenseKey);
        }

        /// <summary>
        /// Hands activation to ActivationHelper with this window as its argument. This handler does
        /// not change the dialog's step.
        /// </summary>
        async void ActivationLinkClick(object sender, RoutedEventArgs e)
        {
            await ActivationHelper.ActivateAsync(this);
        }

        /// <summary>
        /// Moves one step back. Activation and Activated have no case, which matches SetEntry
        /// hiding the left button on those steps.
        /// </summary>
        void BackButtonClick(object sender, RoutedEventArgs e)
        {
            switch (purchaseEntry)
            {
                case Entry.LicenseKey:
                    SetEntry(Entry.Activation);
                    break;
                case Entry.CloudSync:
                    SetEntry(Entry.Activated);
                    break;
                case Entry.OtherDevices:
                    SetEntry(Entry.CloudSync);
                    break;
            }
        }

        /// <summary>
        /// The right button closes the dialog on the first and last steps, validates on LicenseKey,
        /// and otherwise advances one step. For example, CloudSync goes to OtherDevices, where the
        /// button reads Done.
        /// </summary>
        void ProceedButtonClick(object sender, RoutedEventArgs e)
        {
            switch (purchaseEntry)
            {
                case Entry.Activation: Close(); break;
                case Entry.LicenseKey: Validate(); break;
                case Entry.Activated: SetEntry(Entry.CloudSync); break;
                case Entry.CloudSync: SetEntry(Entry.OtherDevices); break;
                case Entry.OtherDevices: Close(); break;
            }
        }

        /// <summary>
        /// Only a dialog result of true moves on. A false or null result keeps the current step.
        /// </summary>
        void SignUpButtonClick(object sender, RoutedEventArgs e)
        {
            var dialog = new CreateAccountDialog() { Owner = this };
            if (dialog.ShowDialog() == true) SetEntry(Entry.OtherDevices);
        }

        void SignInButtonClick(object sender, RoutedEventArgs e)
        {
            var dialog = new LoginDialog() { Owner = this };
            if (dialog.ShowDialog() == true) SetEntry(Entry.OtherDevices);
        }

        void BuyLicenseKeyClick(object sender, RoutedEventArgs e)
        {
            SystemHelper.OpenUrl(TrialManager.BuildTrialUrl(null));
        }

        void RecoverLicenseKeyClick(object sender, RoutedEventArgs e)
        {
            TrialManager.OpenThirdLink();
        }

        /// <summary>
        /// Called from ProceedButtonClick without awaiting. Errors from the request are shown in a
        /// message box and not rethrown.
        /// </summary>
        async void Validate()
        {
            var key = LicenseKeyTextBox.Text.Trim();
            // A key with exactly seven hyphen-separated parts, such as A-B-C-D-E-F-G, opens
            // InvalidKeyDialog modelessly and sends nothing to the server.
            if (key.Split('-').Length == 7)
            {
                new InvalidKeyDialog() { Owner = this }.Show();
                return;
            }

            // The right button is disabled and the busy indicator shown while waiting, so Proceed
            // cannot start a second request. The finally block restores both on success and
            // failure alike.
            RightButton.IsEnabled = false;
            UIElementExtensions.Show(Indicator);
            JObject validation = null;
            try
            {
                // Sends the key along with this install's instance id, the machine name and the OS
                // version.
                validation = await SubscriptionManager.Instance.SendRequestAsync(key, SystemHelper.GetOrCreateInstanceId(), Environment.MachineName,
                    AppInfo.GetOsVersion());
            }
            catch (Exception exception)
            {
                UIElementExtensions.ShowMessage(this, ExceptionExtensions.GetFullMessage(exception));
                return;
            }
            finally
            {
                RightButton.IsEnabled = true;
                UIElementExtensions.Hide(Indicator);
            }

            // The validation reply is non-null here, because the failure path has already
            // returned. A missing jwt or userId field becomes null through the string cast.
            var licenseValidation = new PurchaseReceipt((string)validation["jwt"], (string)validation["userId"]);
            // The server's answer alone is not enough. Activation also needs
            // TryActivateSubscription to accept the returned receipt and its signature.
            if (!SubscriptionManager.Instance.TryActivateSubscription(licenseValidation))
            {
                UIElementExtensions.ShowMessage(this, s.UnrecognizedLicenseKey);
                return;
            }

            // The dialog moves on only after the receipt is accepted. The email sync is started
            // with true and is not awaited.
            SetEntry(Entry.Activated);
            SyncEmailJob.SyncEmailAsync(true);
        }

        /// <summary>
        /// Exactly one panel is visible for any step, and both buttons are relabelled to match. A
        /// null label hides a button.
        /// </summary>
        void SetEntry(Entry entry)
        {
            purchaseEntry = entry;
            UIElementExtensions.SetVisible(ActivationPanel, entry == Entry.Activation);
            UIElementExtensions.SetVisible(LicenseKeyPanel, entry == Entry.LicenseKey);
            UIElementExtensions.SetVisible(ActivatedPanel, entry == Entry.Activated);
            UIElementExtensions.SetVisible(SyncPanel, entry == Entry.CloudSync);
            UIElementExtensions.SetVisible(OtherDevicesPanel, entry == Entry.OtherDevices);
            switch (entry)
            {
                case Entry.Activation:
                    SetLeftButton(null);
                    SetRightButton(s.Close);
                    break;
                case Entry.LicenseKey:
                    SetLeftButton(s.Back);
                    SetRightButton(s.Next);
                    break;
                case Entry.Activated:
                    SetLeftButton(null);
                    SetRightButton(s.Next);
                    break;
                case Entry.CloudSync:
                    SetLeftButton(s.Back);
                    SetRightButton(s.Next);
                    break;
                case Entry.OtherDevices:
                    SetLeftButton(s.Back);
                    SetRightButton(s.Done);
                    break;
            }
        }

        void SetLeftButton(string text)
        {
            SetButton(LeftButton, text);
        }

        void SetRightButton(string text)
        {
            SetButton(RightButton, text);
        }

        void SetButton(RadButton button, string text)
        {
            // Null or empty text collapses the button, so it takes no layout space. Otherwise the
            // button is shown with the text as its content.
            button.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            button.Content = text;
        }
    }
}
