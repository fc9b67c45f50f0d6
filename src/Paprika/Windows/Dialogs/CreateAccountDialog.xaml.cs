/*
 * Validates the sign-up form, submits the email and password through the API client, and on
 * success stores the returned account status, saves the credentials and closes the dialog with a
 * true result. The checks run in a fixed order and only the first failing one is shown. Both
 * buttons stay disabled while the request is in flight.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Paprika.Shared.Models;
using Paprika.Windows.Base;
using Newtonsoft.Json.Linq;
using Recipes;
using strings = Paprika.Localization.Strings;

namespace Paprika.Windows.Dialogs
{
	public partial class CreateAccountDialog
	{
		public CreateAccountDialog()
		{
			InitializeComponent();
		}

		private async void HandleSignupButtonClick(object e, RoutedEventArgs f)
		{
			var email = EmailTextBox.Text.Trim().ToLower();
			var emailConfirm = ConfirmEmailTextBox.Text.Trim().ToLower();
			var passwd = PasswordTextBox.Password;
			var passwdConfirm = ConfirmPasswordTextBox.Password;

			if (email.Length == 0)
			{
				this.ShowMessage(strings.XAlertTextSignupEmailNotSpecified);
			}
			else if (passwd.Length == 0)
			{
				this.ShowMessage(strings.XAlertTextSignupPasswordNotSpecified);
			}
			else if (passwd.Length < 6)
			{
				this.ShowMessage(strings.XAlertTextSignupPasswordLengthMnimum6);
			}
			else if (passwd != passwdConfirm)
			{
				this.ShowMessage(strings.XAlertTextSignupPasswordNotSame);
			}
			else if (email != emailConfirm)
			{
				this.ShowMessage(strings.XAlertTextSignupEmailNotSame);
			}
			else
			{
				// This stays null when the request throws, so the login step below is skipped and
				// the dialog stays open.
				string l_token = null;

				SignupButton.IsEnabled = false;
				CancelButton.IsEnabled = false;

				Indicator.Show();
				try
				{
					var session = await ApiClient.Instance.SubmitRecordPair(string.Empty, email, passwd, SubscriptionManager.Instance.FindActivePurchase(), null);
					// The account status is stored and handed to the subscription manager before
					// the token is read from the same response.
					AppSettings2.AccountStatus2 = (string)session[ResourceStrings.Lookup(173790)];
					SubscriptionManager.Instance.ApplyToken(AppSettings2.AccountStatus2);
					l_token = (string)session[ResourceStrings.Lookup(173765)];
				}
				catch (Exception ex)
				{
					this.ShowMessage(ex.Message);
				}
				finally
				{
					SignupButton.IsEnabled = true;
					CancelButton.IsEnabled = true;
					Indicator.Hide();
				}

				// This runs after the finally block, so the buttons are already re-enabled when
				// the success message appears.
				if (l_token != null)
				{
					this.ShowMessage(strings.XMessageTextSignupOk, strings.XMessageCaptionAccountCreatedOk);
					DoLogin(email, l_token);
				}
			}
		}

		private void HandleCloseButtonClick(object e, RoutedEventArgs f)
		{
			DialogResult = false;
		}

		private void DoLogin(string email, string token)
		{
			SessionState.AppSettings.SaveCredentials(email, token);
			// Setting DialogResult to true closes the modal dialog and tells the caller the
			// account was created.
			DialogResult = true;
		}
	}
}
