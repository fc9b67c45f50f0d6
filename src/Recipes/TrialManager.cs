/*
 * Runs the trial and purchase flow for a dialog window. StartTrialAsync either opens a trial page
 * in the browser or asks the user to pick a sign-in path, then checks the profile and requests a
 * purchase link from the API. CheckLicenseAsync and ProcessPurchaseAsync report progress through
 * IsPromptVisible, IsUpgradeEnabled, IsAccessGranted and IsBusy, and each change raises
 * PromptChanged or StatusChanged. requestVersion lets newer work discard a stale license result.
 * pendingUpgrade records that a browser page was opened, so OpenUpgradeWindow can act once the
 * subscription reads Premium.
 */
namespace Recipes
{
	using Paprika;
	using Paprika.Shared.Billing;
	using System;
	using System.Threading.Tasks;

	internal class TrialManager
	{
		private const string TrialPageUrl = "https://www.trialsite.example/trial/?from=app";

		private readonly DialogWindow dialogWindow;
		private readonly System.Func<OfferDescriptor> offerProvider;
		/// <summary>
		/// Each CheckLicenseAsync call increments this, and so does a purchase reply that carries a
		/// title; a check applies its prompt state only if the counter still holds the value it
		/// took at start.
		/// </summary>
		private int requestVersion;
		/// <summary>
		/// Set whenever a trial or purchase page is opened in the browser, and cleared by
		/// OpenUpgradeWindow.
		/// </summary>
		private bool pendingUpgrade;

		public event Action<ViewMode> StateChanged;

		public event EventHandler StatusChanged;

		public bool IsAccessGranted { get; private set; }

		public bool IsBusy { get; private set; }

		public event EventHandler PromptChanged;

		public bool IsPromptVisible { get; private set; }

		public bool IsUpgradeEnabled { get; private set; }

		public bool IsUpgradeReady => pendingUpgrade && SubscriptionManager.Instance.CurrentMode == Paprika.Shared.Billing.PurchaseMode.Premium;

		public TrialManager(DialogWindow window, System.Func<OfferDescriptor> offers)
		{
			this.dialogWindow = window;
			this.offerProvider = offers;
		}

		/// <summary>
		/// Appends the URI-escaped install id after the first localized fragment. A null offer
		/// stops there; otherwise kind and placement follow, and sub-placement is added only when
		/// it has a value.
		/// </summary>
		internal static string BuildTrialUrl(OfferDescriptor offer)
		{
			string url = ResourceStrings.Lookup(180475) + System.Uri.EscapeDataString(AppSettings2.InstallUid2);
			if(offer == null)
				return url;
			url = url + ResourceStrings.Lookup(188226) + System.Uri.EscapeDataString(EnumNameExtensions.GetName(offer.Kind));
			url = url + ResourceStrings.Lookup(188274) + System.Uri.EscapeDataString(EnumNameExtensions.GetName(offer.Placement));
			if(offer.SubPlacement.HasValue)
				url = url + ResourceStrings.Lookup(188260) + System.Uri.EscapeDataString(EnumNameExtensions.GetName(offer.SubPlacement.Value));
			return url;
		}

		public async Task StartTrialAsync()
		{
			if(SessionState.AppSettings.IsDebug)
			{
				await this.ProcessPurchaseAsync(this.IsPromptVisible);
				return;
			}
			// With no active purchase, the user is sent to the trial page and the upgrade is
			// marked pending, without calling the API.
			if(SubscriptionManager.Instance.FindActivePurchase() == null)
			{
				this.pendingUpgrade = true;
				SystemHelper.OpenUrl(BuildTrialUrl(this.offerProvider()));
				return;
			}
			// A cancelled choice dialog, a declined prompt or a failed sign-in all end the flow
			// here.
			if(!(await this.ResolveTrialChoiceAsync()))
				return;
			this.StateChanged?.Invoke(ViewMode.Compact);
			// Already Premium after the choice step, so there is nothing to buy.
			if(SubscriptionManager.Instance.CurrentMode == Paprika.Shared.Billing.PurchaseMode.Premium)
				return;
			(bool, string) licenseResult = await this.CheckLicenseAsync();
			bool isVerified = licenseResult.Item1;
			string displayName = licenseResult.Item2;
			// For an unverified result, a returned display name is shown as a warning; with no
			// name, a generic message is shown.
			if(!isVerified)
			{
				if(!string.IsNullOrEmpty(displayName))
					UIElementExtensions.ShowWarning(this.dialogWindow, displayName, Strings.ColorErrorText, null);
				else
					UIElementExtensions.ShowMessage(this.dialogWindow, Strings.ColorBorderText, null);
				return;
			}
			await this.ProcessPurchaseAsync(true);
		}

		private async Task<bool> ResolveTrialChoiceAsync()
		{
			int? choice = await ChoiceDialog.ShowAsync(dialogWindow, Strings.ImportLocationText, Strings.StatusBarText, Strings.ResumeText, Strings.DeclineText, false);
			if(!choice.HasValue)
				return false;
			// Button index 0 opens the trial prompt and any other index opens the sign-in window;
			// a dialog closed without a result counts as false.
			if(choice.Value == 0)
				return await this.ShowTrialPromptAsync();
			bool? signedIn = await new LoginWindow { Owner = dialogWindow }.ShowDialogAsync();
			return signedIn.GetValueOrDefault();
		}

		public async Task<(bool, string)> CheckLicenseAsync()
		{
			// Example: two overlapping calls take versions 1 and 2. When call 1 finishes,
			// requestVersion is 2, so call 1 returns its values but leaves the prompt state to
			// call 2.
			int version = ++this.requestVersion;
			if(SubscriptionManager.Instance.CurrentMode == Paprika.Shared.Billing.PurchaseMode.Premium)
			{
				this.SetPromptState(false, false);
				return (false, null);
			}
			if(!SessionState.AppSettings.IsDebug)
			{
				this.SetPromptState(true, false);
				return (true, null);
			}
			// The upgrade option stays enabled while the profile is fetched. A failed fetch is
			// only logged, leaving flag false and text null.
			this.SetPromptState(false, true);
			bool flag = false;
			string text = null;
			try
			{
				UserInfo userInfo = await ApiClient.Instance.GetProfileInfo();
				flag = userInfo.IsVerified;
				text = userInfo.DisplayName;
			}
			catch(System.Exception exception)
			{
				TraceLog.LogWarning(ResourceStrings.Lookup(188307) + exception.Message);
			}
			if(version == this.requestVersion)
				this.SetPromptState(flag, false);
			return (flag, text);
		}

		private void SetPromptState(bool promptVisible, bool upgradeEnabled)
		{
			this.IsPromptVisible = promptVisible;
			this.IsUpgradeEnabled = upgradeEnabled;
			if(this.PromptChanged != null)
				this.PromptChanged(this, EventArgs.Empty);
		}

		private async Task ProcessPurchaseAsync(bool enableUpgrade)
		{
			// Re-entry guard: a call made while a request is in flight returns at once. The
			// finally block clears the flag on every exit, including the early returns.
			if(this.IsAccessGranted)
				return;
			this.SetAccessGranted(true);
			try
			{
				LinkInfo link;
				try
				{
					link = await ApiClient.Instance.ExecuteRequest(SubscriptionManager.Instance.FindActivePurchase(), this.offerProvider(), enableUpgrade);
				}
				catch(System.Exception exception) when(ApiErrorException.IsAccessDeniedError(exception))
				{
					// An access-denied error starts a purchase-mode status refresh instead of
					// showing a message.
					await this.RefreshStateAsync(true);
					return;
				}
				catch(ApiErrorException apiException)
				{
					TraceLog.LogWarning(ResourceStrings.Lookup(188014) + apiException.Message);
					UIElementExtensions.ShowMessage(this.dialogWindow, apiException.Message, null);
					return;
				}
				catch(System.Exception exception)
				{
					TraceLog.LogWarning(ResourceStrings.Lookup(187773) + exception.Message);
					UIElementExtensions.ShowMessage(this.dialogWindow, Strings.ColorBorderText, null);
					return;
				}
				// A title on the link is shown as a warning. Bumping requestVersion first makes
				// any license check still running drop its result, so the hidden prompt is not
				// shown again.
				if(enableUpgrade && link.Title != null)
				{
					this.requestVersion++;
					this.SetPromptState(false, false);
					UIElementExtensions.ShowWarning(this.dialogWindow, link.Title, Strings.ColorErrorText, null);
					return;
				}
				if(enableUpgrade && !link.IsHidden)
				{
					TraceLog.LogWarning(ResourceStrings.Lookup(187748));
					UIElementExtensions.ShowMessage(this.dialogWindow, Strings.ColorBorderText, null);
					return;
				}
				if(string.IsNullOrEmpty(link.Url))
				{
					TraceLog.LogError(ResourceStrings.Lookup(187680));
					UIElementExtensions.ShowMessage(this.dialogWindow, Strings.ColorBorderText, null);
					return;
				}
				// For an inactive link with a description, while premium is blocked, the user must
				// confirm before the URL opens; declining returns without marking the upgrade
				// pending.
				if(!link.IsActive && !string.IsNullOrEmpty(link.Description) && PurchaseRules.IsPremiumBlocked(SubscriptionManager.Instance.CurrentMode, SubscriptionManager.Instance.HasStandardAccess))
				{
					TraceLog.LogInfo(ResourceStrings.Lookup(187901) + link.Description);
					if(!(await UIElementExtensions.ConfirmAsync(this.dialogWindow, link.Description + ResourceStrings.Lookup(187806) + Strings.SidebarText, Strings.ColorSuccessText, Strings.CookbookOpenText, Strings.PrivacyText)))
						return;
				}
				this.pendingUpgrade = true;
				SystemHelper.OpenUrl(link.Url);
			}
			finally
			{
				this.SetAccessGranted(false);
			}
		}

		private void SetAccessGranted(bool value)
		{
			this.IsAccessGranted = value;
			if(this.StatusChanged != null)
				this.StatusChanged(this, EventArgs.Empty);
		}

		public void OpenUpgradeWindow()
		{
			// Acts only after a page was opened and the mode now reads Premium; clearing the flag
			// first makes a repeat call do nothing.
			if(!this.IsUpgradeReady)
				return;
			this.pendingUpgrade = false;
			// The sync dialog is owned by this window's owner, so it stays open after this window
			// closes.
			new SyncDialog(SyncDialog.Mode.Reset) { Owner = dialogWindow.Owner }.Show();
			dialogWindow.Close();
		}

		public async Task<bool> TryActivateAsync()
		{
			if(SessionState.AppSettings.IsDebug)
			{
				UIElementExtensions.ShowMessage(this.dialogWindow, Strings.FilterByTagText, null);
				return false;
			}
			if(!(await this.ShowTrialPromptAsync()))
				return false;
			if(this.StateChanged != null)
				this.StateChanged(ViewMode.Compact);
			return true;
		}

		private async Task<bool> ShowTrialPromptAsync()
		{
			bool? accepted = await new LoginWindow2 { Owner = dialogWindow }.ShowDialogAsync();
			return accepted.GetValueOrDefault();
		}

		public async Task<bool> ShowDialogAsync()
		{
			bool? accepted = await new LoginWindow3 { Owner = dialogWindow }.ShowDialogAsync();
			return accepted.GetValueOrDefault();
		}

		public async Task RefreshStateAsync(bool isPurchase)
		{
			// Skips when a refresh is already running or IsDebug is off; a non-purchase refresh is
			// also skipped once the mode is Premium.
			if(IsBusy || !SessionState.AppSettings.IsDebug)
				return;
			if(!isPurchase && SubscriptionManager.Instance.CurrentMode == Paprika.Shared.Billing.PurchaseMode.Premium)
				return;
			// StatusChanged is raised both before and after the refresh, and the finally block
			// resets IsBusy even if the refresh throws.
			this.IsBusy = true;
			if(this.StatusChanged != null)
				this.StatusChanged(this, EventArgs.Empty);
			try
			{
				await SubscriptionManager.Instance.RefreshStatusAsync();
			}
			finally
			{
				this.IsBusy = false;
				if(this.StatusChanged != null)
					this.StatusChanged(this, EventArgs.Empty);
			}
			// A purchase refresh expands the view, and a mode that is still not Premium then
			// brings a warning whose text depends on test mode.
			if(this.StateChanged != null)
				this.StateChanged(isPurchase ? ViewMode.Expanded : ViewMode.Compact);
			if(isPurchase && SubscriptionManager.Instance.CurrentMode != Paprika.Shared.Billing.PurchaseMode.Premium)
				UIElementExtensions.ShowWarning(this.dialogWindow, SubscriptionStatus.IsTestMode ? Strings.ZoomResetText : Strings.FullScreenText, Strings.GramsText, null);
		}

		/// <summary>
		/// Each of these static helpers opens one fixed localized address in the browser.
		/// </summary>
		public static void OpenFirstLink()
		{
			SystemHelper.OpenUrl(ResourceStrings.Lookup(188167));
		}

		public static void OpenSecondLink()
		{
			SystemHelper.OpenUrl(ResourceStrings.Lookup(188374));
		}

		public static void OpenThirdLink()
		{
			SystemHelper.OpenUrl(ResourceStrings.Lookup(188402));
		}
	}
}
