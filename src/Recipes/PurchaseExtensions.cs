/*
 * Extension helpers on Phase: one marks Start, Middle and Finish as store-backed, and the other
 * maps each phase to a localized string.
 */
namespace Recipes
{
    public static class PurchaseExtensions
    {
        public static bool IsStoreBacked(this Phase state)
        {
            return state == Phase.Start || state == Phase.Middle || state == Phase.Finish;
        }

        public static string GetDisplayName(this Phase state)
        {
            switch (state)
            {
                case Phase.Start: return ResourceStrings.Lookup(168606);
                case Phase.Middle: return ResourceStrings.Lookup(174424);
                case Phase.Finish: return ResourceStrings.Lookup(174401);
                case Phase.Paused: return ResourceStrings.Lookup(174364);
                case Phase.Cancelled: return ResourceStrings.Lookup(174374);
                // Any other Phase value falls back to one shared string.
                default: return ResourceStrings.Lookup(179961);
            }
        }
    }
}
