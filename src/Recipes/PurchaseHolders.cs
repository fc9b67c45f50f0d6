/*
 * Two holders each keep one constructor argument in a property that only their own class can
 * change.
 */
namespace Recipes
{
    public class ClientHolder(PurchaseReceipt purchase)
    {
        public PurchaseReceipt Client { get; private set; } = purchase;
    }

    public class PurchaseModeHolder(Paprika.Shared.Billing.PurchaseMode mode)
    {
        public Paprika.Shared.Billing.PurchaseMode Mode { get; private set; } = mode;
    }
}
