/*
 * Names icon symbols by dotted string identifiers. Most end in '.fill'; BarcodeScanIcon,
 * SparklesIcon, CalendarIcon, SearchIcon, CheckIcon, DeviceIcon and SyncIcon do not. Each value is
 * a public const, so it is copied into the code that uses it at compile time, and changing one
 * means rebuilding those callers.
 */
namespace Recipes
{
  public static class SymbolNames
  {
    public const string ArchiveBoxIcon = "archivebox.fill";
    public const string CloudIcon = "cloud.fill";
    public const string QuoteBubbleIcon = "quote.bubble.fill";
    public const string PhotoIcon = "photo.fill";
    public const string PeopleIcon = "person.2.fill";
    public const string BookIcon = "book.fill";
    public const string BasketIcon = "basket.fill";
    public const string BarcodeScanIcon = "barcode.viewfinder";
    public const string MicIcon = "mic.fill";
    public const string CabinetIcon = "cabinet.fill";
    public const string ChartIcon = "chart.pie.fill";
    public const string SparklesIcon = "sparkles";
    public const string CalendarIcon = "calendar";
    public const string ClipboardIcon = "doc.on.clipboard.fill";
    public const string SearchIcon = "magnifyingglass";
    public const string SendIcon = "paperplane.fill";
    public const string PaintbrushIcon = "paintbrush.fill";
    public const string PanIcon = "frying.pan.fill";
    public const string CopyIcon = "doc.on.doc.fill";
    public const string SafariIcon = "safari.fill";
    public const string CheckIcon = "checkmark";
    public const string DeviceIcon = "laptopcomputer.and.iphone";
    public const string UnlockIcon = "lock.open.fill";
    public const string SyncIcon = "arrow.triangle.2.circlepath";
  }
}
