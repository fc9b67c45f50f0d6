/*
 * Code-behind for a small dialog about a rejected key. Its buttons open a recovery link through
 * TrialManager.OpenThirdLink, open the purchase URL built by TrialManager.BuildTrialUrl with a
 * null argument, or close the window.
 */
using Paprika.Windows.Base;
using Recipes;

namespace Paprika.Windows.Billing
{
    public partial class InvalidKeyDialog
    {
        public InvalidKeyDialog()
        {
            InitializeComponent();
        }

        void OpenRecoverySite(object sender, System.Windows.RoutedEventArgs e)
        {
            TrialManager.OpenThirdLink();
        }

        void OpenPurchaseSite(object sender, System.Windows.RoutedEventArgs e)
        {
            SystemHelper.OpenUrl(TrialManager.BuildTrialUrl(null));
        }

        void CloseButtonClick(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }
    }
}
