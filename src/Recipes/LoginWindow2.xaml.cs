/*
 * Logs in with an email and password, first running an access check when a notice exists for that
 * email, then sends the credentials with any active purchase receipt to the API. On success it
 * stores the returned user id and quota, applies the id to the subscription manager, shows a
 * message that depends on test mode and premium status, and closes with a true result.
 */
using System;
using System.Windows;
using Newtonsoft.Json.Linq;
using Paprika.Shared.Billing;

namespace Recipes;

public partial class LoginWindow2 : DialogWindow
{
	private static bool IsTestMode => SubscriptionStatus.IsTestMode;

	public LoginWindow2()
	{
		InitializeComponent();
		AutomationExtensions.SetAutomationId(cancelButton, ResourceStrings.Lookup(92633));
		AutomationExtensions.SetAutomationId(usernameBox, ResourceStrings.Lookup(96434));
		AutomationExtensions.SetAutomationId(passwordBox, ResourceStrings.Lookup(96421));
		AutomationExtensions.SetAutomationId(loginButton, ResourceStrings.Lookup(96083));
	}

	private async void login(object sender, RoutedEventArgs e)
	{
		// The email is trimmed and lowercased, while the password is used exactly as typed.
		string email = usernameBox.Text.Trim().ToLower();
		string password = passwordBox.Password;

		if (email.Length == 0)
		{
			UIElementExtensions.ShowMessage(this, Strings.BeginText, null);
			return;
		}
		if (password.Length == 0)
		{
			UIElementExtensions.ShowMessage(this, Strings.EndText, null);
			return;
		}

		Notice notice = Notice.CreateForCurrent(Visibility2.Hidden, email);

		// A null notice skips the access check.
		if (notice != null)
		{
			AccessChecker.AccessResult res = await AccessChecker.CheckAccessAsync(this, notice);

			if (res == AccessChecker.AccessResult.Allowed)
			{
				usernameBox.Text = notice.Recipient;
				passwordBox.Password = "";
				passwordBox.Focus();
			}

			// Login goes on only when the check returns Blocked; every other result, including
			// Allowed, ends here.
			if (res != AccessChecker.AccessResult.Blocked)
				return;
		}

		// The controls are locked during the request; the finally block unlocks them on both
		// success and failure.
		loginButton.IsEnabled = false;
		cancelButton.IsEnabled = false;
		UIElementExtensions.Show(progressBar);

		JObject result = null;
		PurchaseReceipt receipt = SubscriptionManager.Instance.FindActivePurchase();

		try
		{
			result = await ApiClient.Instance.SubmitRecord(email, password, receipt, null);
		}
		catch (Exception ex)
		{
			// Invalid-input errors show their detail and other errors show the full message; the
			// dialog stays open for another try.
			UIElementExtensions.ShowMessage(this, ApiErrorException.IsInvalidInputError(ex) ? Strings.FormatRemovedMessage(ApiErrorException.GetErrorDetail(ex)) : ExceptionExtensions.GetFullMessage(ex), null);

			return;
		}
		finally
		{
			loginButton.IsEnabled = true;
			cancelButton.IsEnabled = true;
			UIElementExtensions.Hide(progressBar);
		}

		string userid = (string)result[ResourceStrings.Lookup(166222)];
		AppSettings2.AccountStatus2 = userid;

		// The id is applied before CurrentMode is read below, so the message reflects the new
		// account.
		SubscriptionManager.Instance.ApplyToken(userid);

		string recipeQuota = (string)result[ResourceStrings.Lookup(166243)];

		SessionState.AppSettings.SaveCredentials(email, recipeQuota);

		// The message starts with the welcome text and adds one part for premium or two parts
		// otherwise, each joined by the same separator; test mode picks a different set of parts.
		string purchases = Strings.WelcomeText;

		if (IsTestMode)
		{
			if (SubscriptionManager.Instance.CurrentMode == PurchaseMode.Premium)
			{
				purchases = purchases + ResourceStrings.Lookup(166173) + Strings.ViewAsListText;
			}
			else
			{
				purchases = purchases + ResourceStrings.Lookup(166173) + Strings.ZoomResetText + ResourceStrings.Lookup(166173) + Strings.PreviewText;
			}
		}
		else
		{
			if (SubscriptionManager.Instance.CurrentMode == PurchaseMode.Premium)
			{
				purchases = purchases + ResourceStrings.Lookup(166173) + Strings.ExitFullScreenText;
			}
			else
			{
				purchases = purchases + ResourceStrings.Lookup(166173) + Strings.FullScreenText + ResourceStrings.Lookup(166173) + Strings.ToolbarText;
			}
		}

		// The dialog closes only after the message is dismissed.
		await UIElementExtensions.ShowInfoAsync(this, purchases, Strings.CookingStepsText, null);

		DialogResult = true;
		Close();
	}

	private void ButtonCancel(object sender, RoutedEventArgs e)
	{
		DialogResult = false;
		Close();
	}
}
