using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Paprika.Shared.Billing;

namespace Recipes;

/// <summary>
/// Represents the side panel control that displays account and sync status.
/// </summary>
public partial class AccountStatusView : ViewBase
{
	/// <summary>
	/// Indicates whether a license is active.
	/// </summary>
	private bool hasLicense;

	/// <summary>
	/// Initializes a new instance of the <see cref="AccountStatusView"/> class.
	/// </summary>
	public AccountStatusView()
	{
		InitializeComponent();

		AutomationExtensions.SetAutomationId(EmailText, ResourceStrings.Lookup(110825));
		AutomationExtensions.SetAutomationId(statusText, ResourceStrings.Lookup(118621));
		AutomationExtensions.SetAutomationId(detailText, ResourceStrings.Lookup(118629));
		AutomationExtensions.SetAutomationId(actionButton, ResourceStrings.Lookup(118553));
	}

	/// <summary>
	/// Executed when the control is loaded.
	/// </summary>
	/// <param name="sender">Event sender.</param>
	/// <param name="e">Event args.</param>
	protected override void ControlLoaded(object sender, RoutedEventArgs e)
	{
		base.ControlLoaded(sender, e);

		// The license state is read once here and afterwards only changed by the activation and
		// removal messages.
		hasLicense = SessionState.AppSettings.IsSyncing;
		RefreshView();

		// Events
		MessageBus.Instance.Subscribe<ResultHolder>(OnLicenseActivated);
		// Each subscription is mirrored in ControlUnloaded; removing one side leaves handlers
		// attached after the view unloads or duplicates them on reload.
		MessageBus.Instance.Subscribe<OperationResult>(OnLicenseRemoved);
		MessageBus.Instance.Subscribe<ShoppingListDraft>(OnSyncCompleted);
		MessageBus.Instance.Subscribe<PantryDraft>(OnSyncFailed);
		MessageBus.Instance.Subscribe<SyncQueue>(OnAccountChanged);
		MessageBus.Instance.Subscribe<PurchaseModeHolder>(OnPriceChanged);
	}

	/// <summary>
	/// Executed when the control is unloaded.
	/// </summary>
	/// <param name="sender">Event sender.</param>
	/// <param name="e">Event args.</param>
	protected override void ControlUnloaded(object sender, RoutedEventArgs e)
	{
		base.ControlUnloaded(sender, e);

		// Events
		MessageBus.Instance.Unsubscribe<ResultHolder>(OnLicenseActivated);
		MessageBus.Instance.Unsubscribe<OperationResult>(OnLicenseRemoved);
		MessageBus.Instance.Unsubscribe<ShoppingListDraft>(OnSyncCompleted);
		MessageBus.Instance.Unsubscribe<PantryDraft>(OnSyncFailed);
		MessageBus.Instance.Unsubscribe<SyncQueue>(OnAccountChanged);
		MessageBus.Instance.Unsubscribe<PurchaseModeHolder>(OnPriceChanged);
	}

	/// <summary>
	/// Executed when the action button is clicked.
	/// </summary>
	/// <param name="sender">Event sender.</param>
	/// <param name="e">Event args.</param>
	private void OnActionClick(object sender, RoutedEventArgs e)
	{
		if (SessionState.AppSettings.ShouldShowWelcome)
		{
			SessionState.AppSettings.MarkWelcomeShown();

			var loginWindow = new PurchaseWindow(Stage.Fourth);
			loginWindow.Owner = Window.GetWindow(this);
			loginWindow.Show();
		}
		else if (SessionState.AppSettings.IsDebug)
		{
			SessionState.AppSettings.StartSync(true, true);
		}
		else
		{
			MessageBus.Instance.Publish<EnabledFlag>(new EnabledFlag(true));
		}
	}

	/// <summary>
	/// Executed when a license is activated.
	/// </summary>
	/// <param name="message">Event args.</param>
	private void OnLicenseActivated(ResultHolder message)
	{
		hasLicense = true;
		RefreshView();
	}

	/// <summary>
	/// Executed when a license is removed.
	/// </summary>
	/// <param name="message">Event args.</param>
	private void OnLicenseRemoved(OperationResult message)
	{
		hasLicense = false;
		RefreshView();
	}

	/// <summary>
	/// Executed when a sync completes.
	/// </summary>
	/// <param name="message">Event args.</param>
	private void OnSyncCompleted(ShoppingListDraft message)
	{
		RefreshView();
	}

	/// <summary>
	/// Executed when a sync fails.
	/// </summary>
	/// <param name="message">Event args.</param>
	private void OnSyncFailed(PantryDraft message)
	{
		RefreshView();
	}

	/// <summary>
	/// Executed when the account changes.
	/// </summary>
	/// <param name="message">Event args.</param>
	private void OnAccountChanged(SyncQueue message)
	{
		RefreshView();
	}

	/// <summary>
	/// Executed when the purchase mode changes.
	/// </summary>
	/// <param name="message">Event args.</param>
	private void OnPriceChanged(PurchaseModeHolder message)
	{
		RefreshView();
	}

	/// <summary>
	/// Updates the side panel control.
	/// </summary>
	private void RefreshView()
	{
		// Invisible
		UIElementExtensions.SetVisible(statusText, false);
		UIElementExtensions.SetVisible(EmailText, false);
		UIElementExtensions.SetVisible(detailText, false);
		UIElementExtensions.SetVisible(progressBar, false);
		UIElementExtensions.SetVisible(successIndicator, false);
		UIElementExtensions.SetVisible(warningIndicator, false);

		if (SessionState.AppSettings.IsDebug)
		{
			UIElementExtensions.SetVisible(EmailText, true);
			EmailText.Text = SessionState.AppSettings.SyncEmail;

			string error = AppSettings2.SyncError2;
			DateTime? subscribed = DateHelper.ParseDate(AppSettings2.LastSyncedDate2);

			// Branch order sets precedence: license, then the ow flag, then a sync error, then a
			// last-sync date; an error hides the date even when both exist.
			if (hasLicense)
			{
				detailText.Text = Strings.WishlistText;
				UIElementExtensions.SetVisible(detailText, true);
				UIElementExtensions.SetVisible(progressBar, true);
			}
			else if (SessionState.AppSettings.ShouldShowWelcome)
			{
				detailText.Text = Strings.FrostingText;
				UIElementExtensions.SetVisible(detailText, true);
				UIElementExtensions.SetVisible(successIndicator, true);
			}
			else if (!string.IsNullOrEmpty(error))
			{
				detailText.Text = Strings.GlazeText;
				UIElementExtensions.SetVisible(detailText, true);
				UIElementExtensions.SetVisible(warningIndicator, true);
			}
			else if (subscribed.HasValue)
			{
				// The date text is shown only when LastSyncedDate2 parses; an unparsable value
				// falls through to the bare success indicator.
				detailText.Text = Strings.FillingText + ResourceStrings.Lookup(118533) + DateTimeExtensions.FormatMonthDay(subscribed.Value);
				UIElementExtensions.SetVisible(detailText, true);
				UIElementExtensions.SetVisible(successIndicator, true);
			}
			else
			{
				UIElementExtensions.SetVisible(successIndicator, true);
			}
		}
		else
		{
			statusText.Text = Strings.TopperText;
			UIElementExtensions.SetVisible(statusText, true);
			UIElementExtensions.SetVisible(successIndicator, true);
		}

		// Must run after the texts and visibility are set, because the automation name is built
		// from them.
		UpdateAutomationName();
	}

	/// <summary>
	/// Updates the automation name of the action button.
	/// </summary>
	private void UpdateAutomationName()
	{
		string item;

		if (SessionState.AppSettings.IsDebug)
		{
			item = Strings.NextText + ResourceStrings.Lookup(118565) + EmailText.Text;

			// Hidden detail text is left out so screen readers do not announce stale text from an
			// earlier state.
			if (detailText.Visibility == Visibility.Visible)
			{
				item += ResourceStrings.Lookup(118565) + detailText.Text;
			}
		}
		else
		{
			item = statusText.Text;
		}

		AutomationProperties.SetName(actionButton, item);
	}
}
