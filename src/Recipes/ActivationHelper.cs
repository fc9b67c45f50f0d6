/*
 * Decides whether a premium purchase may go ahead and starts activation, either by opening the
 * resolved subscription URL or by showing its message as a warning.
 */
using Paprika.Shared.Billing;
using System.Threading.Tasks;
using System.Windows;

namespace Recipes;

internal static class ActivationHelper
{
    /// <summary>
    /// Both conditions must hold. If the cloud is not configured, the premium check is never
    /// consulted.
    /// </summary>
    public static bool IsPurchaseAllowed(bool cloudConfigured, PurchaseMode purchaseMode, bool isLicensed, bool gmailAppVerified) =>
        cloudConfigured && SubscriptionNavigation.IsPremiumPurchase(purchaseMode, isLicensed, gmailAppVerified);

    public static async Task ActivateAsync(UIElement anchor)
    {
        var navigation = await SubscriptionNavigation.ResolveSubscriptionAsync(ApiClient.Instance.GetConfig, SessionState.AppSettings.IsDebug, null);
        if (navigation.Url != null)
        {
            SystemHelper.OpenUrl(navigation.Url);
        }
        else
        {
            UIElementExtensions.ShowWarning(anchor, navigation.Message, Strings.ColorForegroundText, null);
        }
    }
}
