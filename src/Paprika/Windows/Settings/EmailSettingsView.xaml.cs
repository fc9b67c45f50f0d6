using System;
using System.Windows;
using System.Windows.Controls;
using Paprika.Email;
using Paprika.Email.Google;
using Paprika.Utils;
using Paprika.Windows.Base;
using Paprika.Windows.Utility;
using Telerik.Windows.Controls;

namespace Paprika.Windows.Settings
{
	/// <summary>
	/// Interaction logic for EmailSettingsView.xaml
	/// </summary>
	public partial class EmailSettingsView : BaseControl, ISettingsView
	{
		public EmailSettingsView()
		{
			InitializeComponent();
		}

		protected override void ControlLoaded(object sender, RoutedEventArgs e)
		{
			base.ControlLoaded(sender, e);

			DefaultEmailTextBox.Text = PaprikaSettings.DefaultEmail;
			SmtpEmailTextBox.Text = PaprikaSettings.CurrentUserEmail;
			SmtpServerTextBox.Text = PaprikaSettings.SmtpServer;
			SmtpUsernameTextBox.Text = PaprikaSettings.SmtpUsername;
			SmtpUseSslComboBox.SetSelected(PaprikaSettings.UseSmtpSsl);
			// Settings hold the enum member name, and the combo index is its position in
			// Enum.GetNames, so the items must follow the enum's declaration order. A stored name
			// that is not found gives -1 and leaves nothing selected.
			SendTypeComboBox.SelectedIndex = Array.IndexOf(Enum.GetNames(typeof(SendType)), PaprikaSettings.SendType);
			SmtpConnectionTypeComboBox.SelectedIndex = Array.IndexOf(Enum.GetNames(typeof(ConnectionType)), PaprikaSettings.SmtpConnectionType);
			// The password is stored encrypted with AppUrls.PaprikaKey; an empty value means none
			// is stored, so decryption is skipped.
			var encodedPass = PaprikaSettings.SmtpPassword;
			if (!string.IsNullOrEmpty(encodedPass))
			{
				SmtpPasswordTextBox.Password = Cryptography.Decrypt(encodedPass, AppUrls.PaprikaKey);
			}

			// A port of zero or less leaves the box empty rather than showing 0.
			var port = PaprikaSettings.SmtpPort;
			if (port > 0)
			{
				SmtpPortTextBox.Text = port.ToString();
			}

			// The handlers are called directly so dependent controls match the loaded values; they
			// never read their arguments, so null is passed.
			SmtpUseSslComboBox_OnSelectionChanged(null, null);
			SendTypeComboBox_OnSelectionChanged();
			UpdateGmailStatus();
		}

		/// <summary>
		/// Writes only the values that differ from what is stored.
		/// </summary>
		public void SaveSettings()
		{
			if (DefaultEmailTextBox.Text != PaprikaSettings.DefaultEmail)
			{
				PaprikaSettings.DefaultEmail = DefaultEmailTextBox.Text;
			}
			if (SmtpEmailTextBox.Text != PaprikaSettings.CurrentUserEmail)
			{
				PaprikaSettings.CurrentUserEmail = SmtpEmailTextBox.Text;
			}
			if (SmtpServerTextBox.Text != PaprikaSettings.SmtpServer)
			{
				PaprikaSettings.SmtpServer = SmtpServerTextBox.Text;
			}
			if (SmtpUsernameTextBox.Text != PaprikaSettings.SmtpUsername)
			{
				PaprikaSettings.SmtpUsername = SmtpUsernameTextBox.Text;
			}
			var useSmtpSsl = SmtpUseSslComboBox.GetSelected();
			if (useSmtpSsl != PaprikaSettings.UseSmtpSsl)
			{
				PaprikaSettings.UseSmtpSsl = useSmtpSsl;
			}
			var stype = Enum.GetNames(typeof(ConnectionType))[SmtpConnectionTypeComboBox.SelectedIndex];
			if (stype != PaprikaSettings.SmtpConnectionType)
			{
				PaprikaSettings.SmtpConnectionType = stype;
			}
			// Text that does not parse as an int leaves the stored port unchanged.
			if (int.TryParse(SmtpPortTextBox.Text, out int port))
			{
				if (port != PaprikaSettings.SmtpPort)
				{
					PaprikaSettings.SmtpPort = port;
				}
			}
			// An empty box clears any stored password.
			if (string.IsNullOrEmpty(SmtpPasswordTextBox.Password))
			{
				if (!string.IsNullOrEmpty(PaprikaSettings.SmtpPassword))
				{
					PaprikaSettings.SmtpPassword = "";
				}
			}
			else
			{
				var stored = PaprikaSettings.SmtpPassword;
				var savePass = true;
				// Comparing with the decrypted value avoids re-encrypting and rewriting a password
				// the user did not change.
				if (!string.IsNullOrEmpty(stored))
				{
					var storedpass = Cryptography.Decrypt(stored, AppUrls.PaprikaKey);
					if (SmtpPasswordTextBox.Password == storedpass)
					{
						savePass = false;
					}
				}
				if (savePass)
				{
					PaprikaSettings.SmtpPassword = Cryptography.Encrypt(SmtpPasswordTextBox.Password, AppUrls.PaprikaKey);
				}

			}

		}

		private void SmtpUseSslComboBox_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			var useSmtpSsl = SmtpUseSslComboBox.GetSelected();
			SmtpConnectionTypeComboBox.IsEnabled = useSmtpSsl;
		}

		/// <summary>
		/// The send type is stored as soon as it changes, not in SaveSettings.
		/// </summary>
		private void SendTypeComboBox_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			PaprikaSettings.SendType = Enum.GetNames(typeof(SendType))[SendTypeComboBox.SelectedIndex];

			SendTypeComboBox_OnSelectionChanged();
		}

		private void SendTypeComboBox_OnSelectionChanged()
		{
			// If the stored name does not parse, sendType is left at default(SendType).
			Enum.TryParse(PaprikaSettings.SendType, out SendType sendType);
			GmailBox.SetVisible(sendType == SendType.Gmail);
			SmtpBox.SetVisible(sendType == SendType.SMTP);
		}

		private async void SetupGmailButton_OnClick(object sender, RoutedEventArgs e)
		{
			// Stores the account email returned by the setup so the status below can show it.
			PaprikaSettings.GmailAccopuntEmail = await EmailModel.SetupGmailAuthAsync();
			UpdateGmailStatus();
		}

		private async void ResetGmailButton_OnClick(object sender, RoutedEventArgs e)
		{
			await EmailModel.ResetGmailAuthAsync();
			PaprikaSettings.GmailAccopuntEmail = null;
			UpdateGmailStatus();
		}

		/// <summary>
		/// The account label is shown only while an account email is stored, and exactly one of the
		/// setup and reset buttons is visible.
		/// </summary>
		private void UpdateGmailStatus()
		{
			var show = !string.IsNullOrEmpty(PaprikaSettings.GmailAccopuntEmail);

			if (show)
			{
				GmailAccountLabel.Content = PaprikaSettings.GmailAccopuntEmail;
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
