/*
 * Three purchase tiers numbered 0 to 2; Free is the default zero value.
 */
namespace Paprika.Shared.Billing;

public enum PurchaseMode
{
    Free = 0,
    Standard = 1,
    Premium = 2
}
