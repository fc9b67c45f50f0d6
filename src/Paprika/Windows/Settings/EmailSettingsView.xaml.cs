/*
 * Loads the mail settings from AppSettings2 into the form when the control loads, and SaveSettings
 * writes them back, assigning only values that differ from what is stored. The SMTP password goes
 * through StringCipher both ways and is encrypted again only when it differs from the decrypted
 * stored one. The send type is different: its handler writes MailType2 as soon as the selection
 * changes, and the parameterless SendTypeComboBox_OnSelectionChanged reads it back to show either
 * the Gmail box or the SMTP box. The Gmail buttons set or clear the stored account and then
 * refresh the account label and buttons.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Paprika.Windows.Base;
using Recipes;
using Telerik.Windows.Controls;

namespace Paprika.Windows.Settings
{
	/// <summary>
	/// Interaction logic for EmailSettingsView.xaml
	/// </summary>
	public partial class EmailSettingsView : BaseControl, ISettingsStore
	{
		public EmailSettingsView()
		{
			InitializeComponent();
		}

		protected override void ControlLoaded(object sender, RoutedEventArgs e)
		{
			base.ControlLoaded(sender, e);

			DefaultEmailTextBox.Text = AppSettings2.DefaultRecipeEmail2;
			SmtpEmailTextBox.Text = AppSettings2.SmtpEmail;
			SmtpServerTextBox.Text = AppSettings2.SmtpServer2;
			SmtpUsernameTextBox.Text = AppSettings2.SmtpUsername2;
			SmtpUseSslComboBox.SetFirstItemSelected(AppSettings2.SmtpUseSsl2);
			// The index is the position in MailProviderExtensions.Providers whose name equals the
			// stored MailType2, or -1 when no name matches.
			SendTypeComboBox.SelectedIndex = MailProviderExtensions.Providers.FindIndex(provider => MailProviderExtensions.GetName(provider) == AppSettings2.MailType2);
			SmtpConnectionTypeComboBox.SelectedIndex = SecurityModeExtensions.Modes.FindIndex(mode => SecurityModeExtensions.GetName(mode) == AppSettings2.SmtpConnectionType2);
			// The password is stored encrypted with the same key LoginControl2 saves with; an empty value means none
			// is stored, so decryption is skipped.
			var encodedPass = AppSettings2.SmtpPassword2;
			if (!string.IsNullOrEmpty(encodedPass))
			{
				SmtpPasswordTextBox.Password = StringCipher.Decrypt(encodedPass, ResourceStrings.Lookup(67403));
			}

			var port = AppSettings2.SmtpPort2;
			// A port of 0 or less counts as unset and leaves the box empty.
			if (port > 0)
			{
				SmtpPortTextBox.Text = port.ToString();
			}

			// The handlers are called directly so the enabled state and visible boxes match the
			// loaded values; null arguments are fine because the SSL handler reads only the combo
			// box.
			SmtpUseSslComboBox_OnSelectionChanged(null, null);
			SendTypeComboBox_OnSelectionChanged();
			UpdateGmailStatus();
		}

		public void SaveSettings()
		{
			if (DefaultEmailTextBox.Text != AppSettings2.DefaultRecipeEmail2)
			{
				AppSettings2.DefaultRecipeEmail2 = DefaultEmailTextBox.Text;
			}
			if (SmtpEmailTextBox.Text != AppSettings2.SmtpEmail)
			{
				AppSettings2.SmtpEmail = SmtpEmailTextBox.Text;
			}
			if (SmtpServerTextBox.Text != AppSettings2.SmtpServer2)
			{
				AppSettings2.SmtpServer2 = SmtpServerTextBox.Text;
			}
			if (SmtpUsernameTextBox.Text != AppSettings2.SmtpUsername2)
			{
				AppSettings2.SmtpUsername2 = SmtpUsernameTextBox.Text;
			}
			var useSmtpSsl = SmtpUseSslComboBox.IsFirstItemSelected();
			if (useSmtpSsl != AppSettings2.SmtpUseSsl2)
			{
				AppSettings2.SmtpUseSsl2 = useSmtpSsl;
			}
			// With no connection type selected (index -1) the stored name is reused, so the
			// comparison below changes nothing.
			var stype = SmtpConnectionTypeComboBox.SelectedIndex >= 0 ? SecurityModeExtensions.GetName(SecurityModeExtensions.Modes[SmtpConnectionTypeComboBox.SelectedIndex]) : AppSettings2.SmtpConnectionType2;
			if (stype != AppSettings2.SmtpConnectionType2)
			{
				AppSettings2.SmtpConnectionType2 = stype;
			}
			// Text that is not an integer, including an empty box, leaves the stored port
			// unchanged.
			if (int.TryParse(SmtpPortTextBox.Text, out int port))
			{
				if (port != AppSettings2.SmtpPort2)
				{
					AppSettings2.SmtpPort2 = port;
				}
			}
			// Clearing the password box erases any stored password.
			if (string.IsNullOrEmpty(SmtpPasswordTextBox.Password))
			{
				if (!string.IsNullOrEmpty(AppSettings2.SmtpPassword2))
				{
					AppSettings2.SmtpPassword2 = "";
				}
			}
			else
			{
				var stored = AppSettings2.SmtpPassword2;
				var savePass = true;
				// Comparing with the decrypted stored value keeps an unchanged password from being
				// encrypted and written again.
				if (!string.IsNullOrEmpty(stored))
				{
					var storedpass = StringCipher.Decrypt(stored, ResourceStrings.Lookup(67403));
					if (SmtpPasswordTextBox.Password == storedpass)
					{
						savePass = false;
					}
				}
				if (savePass)
				{
					AppSettings2.SmtpPassword2 = StringCipher.Encrypt(SmtpPasswordTextBox.Password, ResourceStrings.Lookup(67403));
				}

			}

		}

		private void SmtpUseSslComboBox_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			var useSmtpSsl = SmtpUseSslComboBox.IsFirstItemSelected();
			SmtpConnectionTypeComboBox.IsEnabled = useSmtpSsl;
		}

		private void SendTypeComboBox_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			// The provider name is stored here rather than in SaveSettings, because the overload
			// below reads MailType2 to choose which box to show.
			AppSettings2.MailType2 = MailProviderExtensions.GetName(MailProviderExtensions.Providers[SendTypeComboBox.SelectedIndex]);

			SendTypeComboBox_OnSelectionChanged();
		}

		private void SendTypeComboBox_OnSelectionChanged()
		{
			// If the stored name does not parse, sendType falls back to Smtp.
			var sendType = MailProviderExtensions.ParseProvider(AppSettings2.MailType2);
			GmailBox.SetVisible(sendType == MailSender.MailProvider.Gmail);
			SmtpBox.SetVisible(sendType == MailSender.MailProvider.Smtp);
		}

		private async void SetupGmailButton_OnClick(object sender, RoutedEventArgs e)
		{
			// The returned account address is stored, and the status updates once the await
			// completes.
			AppSettings2.GmailAccount2 = await GmailSender.GetUserEmailAsync();
			UpdateGmailStatus();
		}

		private async void ResetGmailButton_OnClick(object sender, RoutedEventArgs e)
		{
			// The token is cleared before the account is set to null, so the status afterwards
			// shows only the setup button.
			await GmailSender.ClearTokenAsync();
			AppSettings2.GmailAccount2 = null;
			UpdateGmailStatus();
		}

		private void UpdateGmailStatus()
		{
			// A null or empty account shows only the setup button, while a stored account shows
			// its address and the reset button.
			var show = !string.IsNullOrEmpty(AppSettings2.GmailAccount2);

			if (show)
			{
				GmailAccountLabel.Content = AppSettings2.GmailAccount2;
				GmailAccountLabel.SetVisible(show);
			}
			else
			{
				GmailAccountLabel.SetVisible(show);
			}
			SetupGmailButton.SetVisible(!show);
			ResetGmailButton.SetVisible(show);
		}
	}
}
