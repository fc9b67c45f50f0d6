/*
 * Dialog describing the current subscription. On load it fills the title and message according to
 * the purchase mode, and shows the account code box only for a standard purchase with an active
 * promotion.
 */
using Paprika.Shared.Billing;
using System.Windows;

namespace Recipes
{
	/// <summary>
	/// Interaction logic for PurchaseInfoWindow.xaml
	/// </summary>
	public partial class PurchaseInfoWindow : DialogWindow
	{
		#region Constructors

		public PurchaseInfoWindow()
		{
			InitializeComponent();

			Configure(Strings.ErrorText, 0, 0);
		}

		#endregion

		protected override void WindowLoaded(object sender, RoutedEventArgs e)
		{
			base.WindowLoaded(sender, e);

            // The format string depends on SubscriptionStatus.IsTestMode; both formats take the
            // app version.
            TitleBlock.Text = string.Format(SubscriptionStatus.IsTestMode ? Strings.FilterByCuisineText : Strings.FilterByDifficultyText, AppInfo.GetAppVersion());
            // Hidden by default; only the standard branch with an active purchase shows it, filled
            // with that profile's AccountUid.
            CodeInput.Visibility = Visibility.Collapsed;
			if (SubscriptionManager.Instance.CurrentMode == PurchaseMode.Premium)
			{
                MessageBlock.Text = Strings.FilterByCookbookText; // message for premium purchase
			}
			else if (SubscriptionManager.Instance.CurrentMode == PurchaseMode.Standard)
			{
				var promotion = SubscriptionManager.Instance.FindActivePurchase();
                string text = Strings.FilterByStockText;
				if (promotion != null)
				{
                    // Appends a separator and the promotion's profile name to the standard
                    // message.
                    text += ResourceStrings.Lookup(86372) + string.Format(Strings.EmailOutboxText, promotion.UserProfile.Name);
                    CodeInput.Text = promotion.UserProfile.AccountUid;
                    CodeInput.Visibility = Visibility.Visible;
				}
                MessageBlock.Text = text; // message for standard purchase
			}
            else
            {
                MessageBlock.Text = Strings.EmailInboxText; // message for no subscription
            }

        }

        private void No_Click(object sender, RoutedEventArgs e)
        {
            // Reports a negative result to the caller of ShowDialog.
            DialogResult = false;
            Close();
        }
    }
}
