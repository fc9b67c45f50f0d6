/*
 * Decides whether a mode is blocked: never Premium, always Standard, otherwise the flag.
 */
using Paprika.Shared.Billing;

namespace Recipes
{
    internal static class PurchaseRules
    {
        public static bool IsPremiumBlocked(PurchaseMode purchaseMode, bool isFreeWithTrialAvailable)
        {
            if (purchaseMode == PurchaseMode.Premium) return false;

            return purchaseMode == PurchaseMode.Standard || isFreeWithTrialAvailable;
        }
    }
}
