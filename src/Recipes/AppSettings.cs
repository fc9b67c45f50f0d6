/*
 * Holds a set of user defaults as enum, decimal and bool properties, and copies them to and from
 * the shared dictionary AppSettings2.PrintOptions2. LoadFromStore reads each entry back and
 * converts it to the property's type. SaveToStore builds a fresh dictionary that holds enums as
 * ints and boxes decimals and bools unchanged. Alignment, Sections and Score take part in neither
 * transfer, so they keep whatever value they are given in memory.
 */
using System.Collections.Generic;

namespace Recipes;

/// <summary>
/// User-facing defaults, persisted in the prefs dictionary.
/// </summary>
public class AppSettings
{
    public ShareMethod Alignment { get; set; }
    public ImportSource Measure { get; set; }
    public TimerState Orientation { get; set; }
    public SearchScope LabelStyle { get; set; }
    /// <summary>
    /// Lunch is also the fallback of MealSlot's font-size, line-height and name mappings, which
    /// gives 13-point text on a 16-point line.
    /// </summary>
    public MealSlot Font { get; set; } = MealSlot.Lunch;
    public decimal Spacing { get; set; } = 0.25M;

    public CookState Format { get; set; }
    public RatingFilter Portion { get; set; }
    public decimal Padding { get; set; } = 0.10M;

    public ReminderMode Display { get; set; }
    public ToggleOption Colors { get; set; }
    public bool ShowImages { get; set; } = true;
    public bool ShowNotes { get; set; } = true;
    public bool ShowHeader { get; set; } = true;
    public ImageSize Thumbnails { get; set; }
    public ListSection ThumbnailSize { get; set; }
    public SyncMode ThumbnailPosition { get; set; }

    public ListFilter Layout { get; set; }

    public List<System.Collections.Generic.Dictionary<string, string>> Sections { get; set; }

    public ImportMode? Score { get; set; }

    /// <summary>
    /// When no dictionary is stored, every property keeps its current value, including the
    /// initialisers above. Otherwise each property listed below is overwritten with whatever its
    /// entry converts to.
    /// </summary>
    public void LoadFromStore()
    {
        var d = AppSettings2.PrintOptions2;
        if (d == null)
        {
            return;
        }

        // Enums come back through Convert.ToInt32, which accepts the boxed ints saved below; a
        // null converts to 0, the first member, e.g. ImportSource.File. The cast does not check
        // that the number is a declared member, so a stored 7 yields an undeclared value whose
        // GetTitle is null.
        Measure = (ImportSource)System.Convert.ToInt32(DictionaryExtensions.GetValueOrNull(d, ResourceStrings.Lookup(58333)));
        Orientation = (TimerState)System.Convert.ToInt32(DictionaryExtensions.GetValueOrNull(d, ResourceStrings.Lookup(58315)));
        LabelStyle = (SearchScope)System.Convert.ToInt32(DictionaryExtensions.GetValueOrNull(d, ResourceStrings.Lookup(58305)));
        Font = (MealSlot)System.Convert.ToInt32(DictionaryExtensions.GetValueOrNull(d, ResourceStrings.Lookup(58357)));
        // Convert.ToDecimal likewise turns a null into 0, which replaces the 0.25 initialiser
        // rather than keeping it.
        Spacing = System.Convert.ToDecimal(DictionaryExtensions.GetValueOrNull(d, ResourceStrings.Lookup(57907)));
        Format = (CookState)System.Convert.ToInt32(DictionaryExtensions.GetValueOrNull(d, ResourceStrings.Lookup(58078)));
        Portion = (RatingFilter)System.Convert.ToInt32(DictionaryExtensions.GetValueOrNull(d, ResourceStrings.Lookup(57696)));
        Padding = System.Convert.ToDecimal(DictionaryExtensions.GetValueOrNull(d, ResourceStrings.Lookup(62670)));
        Display = (ReminderMode)System.Convert.ToInt32(DictionaryExtensions.GetValueOrNull(d, ResourceStrings.Lookup(61725)));
        Colors = (ToggleOption)System.Convert.ToInt32(DictionaryExtensions.GetValueOrNull(d, ResourceStrings.Lookup(61712)));
        // Bools are unboxed with a direct cast instead of Convert, so the stored object must be a
        // boxed bool; a null or any other type throws here and leaves the properties after this
        // one unloaded.
        ShowImages = (bool)DictionaryExtensions.GetValueOrNull(d, ResourceStrings.Lookup(61700));
        ShowNotes = (bool)DictionaryExtensions.GetValueOrNull(d, ResourceStrings.Lookup(61757));
        ShowHeader = (bool)DictionaryExtensions.GetValueOrNull(d, ResourceStrings.Lookup(61747));
        Thumbnails = (ImageSize)System.Convert.ToInt32(DictionaryExtensions.GetValueOrNull(d, ResourceStrings.Lookup(61914)));
        ThumbnailSize = (ListSection)System.Convert.ToInt32(DictionaryExtensions.GetValueOrNull(d, ResourceStrings.Lookup(61902)));
        ThumbnailPosition = (SyncMode)System.Convert.ToInt32(DictionaryExtensions.GetValueOrNull(d, ResourceStrings.Lookup(61888)));
        Layout = (ListFilter)System.Convert.ToInt32(DictionaryExtensions.GetValueOrNull(d, ResourceStrings.Lookup(61846)));
    }

    public void SaveToStore()
    {
        // A new dictionary is assigned on every call instead of editing the stored one. Enum
        // properties are cast to int so the values are plain numbers that LoadFromStore's
        // Convert.ToInt32 can read back.
        AppSettings2.PrintOptions2 = new Dictionary<string, object>
        {
            [ResourceStrings.Lookup(1222)] = (int)Measure,
            [ResourceStrings.Lookup(4836)] = (int)Orientation,
            [ResourceStrings.Lookup(4762)] = (int)LabelStyle,
            [ResourceStrings.Lookup(12028)] = (int)Font,
            [ResourceStrings.Lookup(12021)] = Spacing,
            [ResourceStrings.Lookup(12009)] = (int)Format,
            [ResourceStrings.Lookup(12000)] = (int)Portion,
            [ResourceStrings.Lookup(11938)] = Padding,
            [ResourceStrings.Lookup(11606)] = (int)Display,
            [ResourceStrings.Lookup(11584)] = (int)Colors,
            [ResourceStrings.Lookup(11636)] = ShowImages,
            [ResourceStrings.Lookup(11629)] = ShowNotes,
            [ResourceStrings.Lookup(11541)] = ShowHeader,
            [ResourceStrings.Lookup(8475)] = (int)Thumbnails,
            [ResourceStrings.Lookup(8465)] = (int)ThumbnailSize,
            [ResourceStrings.Lookup(8451)] = (int)ThumbnailPosition,
            [ResourceStrings.Lookup(8497)] = (int)Layout
        };
    }
}
