/*
 * Holds an immutable description of an offer and builds it from a billing purchase mode. Both
 * factories first pass the purchase mode through MapPurchaseMode and return null when it gives no
 * ScanMode, so callers must handle a null descriptor; OfferReporter.ReportEvent ignores a null
 * one.
 */
namespace Recipes
{
    /// <summary>
    /// Describes an offer being presented, together with its placement and purchase mode.
    /// </summary>
    public class OfferDescriptor
    {
        private readonly RefreshMode _action;
        private readonly FilterKind _reason;
        private readonly SearchResultKind? _mode;
        private readonly ScanOption? _queue;
        private readonly ScanMode _access;

        public RefreshMode Kind => _action;
        public FilterKind Placement => _reason;
        public SearchResultKind? SubPlacement => _mode;
        public ScanOption? Variant => _queue;
        public ScanMode Mode => _access;
        /// <summary>
        /// Parameter order differs from storage order: access becomes Mode, mode becomes
        /// SubPlacement and purchasing_mode becomes Variant.
        /// </summary>
        public OfferDescriptor(RefreshMode action, FilterKind reason, ScanMode access, SearchResultKind? mode = null, ScanOption? purchasing_mode = null) => (_action, _reason, _access, _mode, _queue) = (action, reason, access, mode, purchasing_mode);
        /// <summary>
        /// Helper to normalize the access mode
        /// </summary>
        public static ScanMode? MapPurchaseMode(Paprika.Shared.Billing.PurchaseMode mode) => mode switch
        {
            Paprika.Shared.Billing.PurchaseMode.Free => ScanMode.Barcode,
            Paprika.Shared.Billing.PurchaseMode.Standard => ScanMode.Photo,
            _ => null
            // ignore the others
        };
        /// <summary>
        /// Builds a Manual descriptor; for example, Standard gives Mode Photo, while Premium maps
        /// to null and so this returns null.
        /// </summary>
        public static OfferDescriptor? CreateForPlacement(FilterKind reason, Paprika.Shared.Billing.PurchaseMode mode, SearchResultKind? line_handling = null)
        {
            if (MapPurchaseMode(mode) is { } mode_type)
            {
                return new(RefreshMode.Manual, reason, mode_type, line_handling);
            }

            return null;
        }
        public static OfferDescriptor? CreateForVariant(ScanOption? closing_mode, Paprika.Shared.Billing.PurchaseMode mode, bool isAccept = false)
        {
            // Normalize between Free / Standard.
            if (!(closing_mode is { } closing) || MapPurchaseMode(mode) is not { } lineEnding)
                return null;

            // Here default! is null for the nullable SubPlacement; isAccept picks Source,
            // otherwise Author.
            return new(RefreshMode.Automatic, isAccept ? FilterKind.Source : FilterKind.Author, lineEnding, default!, closing);
        }
    }
}
