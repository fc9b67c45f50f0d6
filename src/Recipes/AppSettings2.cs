/*
 * Stores app preferences as JSON text in a key-value settings store, with an in-memory copy of the
 * whole map loaded on first use. Each typed property maps to one Key, whose enum name is the
 * stored key. Getters deserialize the stored JSON or fall back to a default that is not written
 * back. Setters serialize the value, save it to the store, then update the cache. A single lock
 * guards the cache, and a few properties add extra rules such as a one-time migration, legacy
 * fallbacks and a lazily generated identifier.
 */
namespace Recipes;

using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

public class AppSettings2
{
    public const string SiteBaseUrl = "https://www.recipeapp.example/sites/";
    #region In App Settings
    #region Static API
    /// <summary>
    /// Members are persisted by name through ToString, so renaming one orphans values already saved
    /// under the old name, while reordering or inserting members changes nothing stored.
    /// </summary>
    public enum Key
    {
        // General App Settings
        AlphabetizeCategories,
        DefaultBrowserUrl,
        BrowserPluginsEnabled,
        BrowserGpuEnabled,
        DefaultRecipeEmail,
        FontSize,
        WeekStartDay,        
        ShowImagePlaceholder,
        SyncEmail,
        SyncPassword,
        SyncToken,
        SyncError,
        SyncStackTrace,
        LastSyncedDate,
        SyncUpdate,
        KeepScreenOn,
        WelcomeDisplayed,

        // Remember view settings
        RecipesView,
        MealPlannerView,
        GroceryListView,
        PantryView,

        // Grocery List
        GroceryListShowRecipes,
        GroceryListConsolidation,

        // Print Options
        PrintOptions,

        // Mail Settings
        SmtpEmail,
        SmtpServer,
        SmtpPort,
        SmtpUsername,
        SmtpPassword,
        SmtpUseSsl,
        SmtpConnectionType,

        // Review Prompt
        LastReviewPromptDate,
        LastReviewPromptResponse,

        // Update tracking
        LastKnownVersion,
        SkipCurrentVersion,
        UpdateReminderDate,

        // installation tracking
        InstallDate,
        InstallUid,
        
        // Sorting and Filtering
        GrocerySortOrder,
        GroceryListSortOrder,
        PantrySortOrder,
        PantryLocationSortOrder,
        GroceryListPurchasedFilter,
        
        LastUsedGroceryList,
        LastViewedGroceryList,
        LastViewedPantryLocation,
        LastUsedPantryLocation,
        RecipeSortOrder,
        MenuSortOrder,
        CategorySortOrder,
        RecipeSortOrderMigrated,

        // Gmail

        MailType,

        GmailAccount,

        // Import

        LastImportPath,

        // Export

        LastExportPath,

        // WebView2 render mode

        RenderMode,

        // Recipe View

        RecipeRowOptions,
        RecipeSearchContext,
        RecipeSearchAllCategories,

        // Alexa Skill

        AlexaStatus,
        AlexaOauthState,
        TransferPantryQuantity,

        // Account

        AccountStatus,

        // Push Notifications

        DeviceToken,
        DeviceTokenUploaded,

        // Cookbook Sorting

        CookbookSortOrder,
        BookmarkSortOrder,
        SelectedCookbook,
        CollapsedCookbookSections,

        // Spellcheck

        EnableSpellcheck,

        // Version tracking
        LastSeenAppVersion,

        // Startup & Window Behavior
        StartupScreen,
        OpenLinksIn,
        SearchOptionsCollapsed,
        DuplicateMatchFields,
        ShowFormattingBar,

        // Category Auto-Assignment
        AutoSuggestCategoriesMode,
        SuggestNewCategories,

        // Calendar Feed
        CalendarFeed,
        CalendarFeedUrl,
        CalendarFeedCombineMeals,

        // Cook Mode
        CookModeListens,
        CookModeSpeaks,

        // Pro Offers
        OfferQueue,
        OfferConversions,

        // Theme
        Theme,
        LastSeenWhatsNew,
        WelcomeOfferPending,
        WelcomeOfferChecked,
        LastSyncedEmail,
        LastSyncedAccountUid,
        LastSyncedLibraryUid,
    }

    /// <summary>
    /// Guards _data; every method here that touches the cache holds it, and C# lock is reentrant
    /// for the owning thread, which SetIfUnset relies on.
    /// </summary>
    private static readonly object _lock = new object();
    /// <summary>
    /// Cached copy of the store's settings map, keyed by Key names or free-form strings with
    /// JSON-encoded values; null means not yet loaded or cleared.
    /// </summary>
    private static Dictionary<string, string> _data;
    /// <summary>
    /// Lazily loads the map from the store on first access. It takes no lock itself, so callers
    /// must hold _lock, otherwise two threads could each load and replace the map.
    /// </summary>
    private static Dictionary<string, string> data
    {
        get
        {
            if (_data == null)
            {

                _data = Stores.SettingsStore.GetSettingsMap();
            }
            return _data;
        }
    }

    /// <summary>
    /// Drops the cache so the next read reloads the full map from the store instead of using the
    /// entries held in memory.
    /// </summary>
    internal static void ClearCache()
    {
        lock (_lock)
        {
            _data = null;
        }
    }

    /// <summary>
    /// Uses the enum member's name as the store key, e.g. Key.FontSize reads the entry named
    /// FontSize.
    /// </summary>
    public static T GetValue<T>(Key key, T defaultValue)
    {
        return GetValue(key.ToString(), defaultValue);
    }

    /// <summary>
    /// Copies the raw string out under the lock and parses it afterwards, keeping JSON work outside
    /// the critical section. A missing key returns defaultValue, but a key stored as JSON null
    /// still counts as present, so defaultValue is not used for it. Example: a bool saved as the
    /// text true parses back to true.
    /// </summary>
    public static T GetValue<T>(string key, T defaultValue)
    {
        string value;
        lock (_lock)
        {
            value = data.GetValueOrDefault(key);
        }
        if (value != null)
        {
            return JToken.Parse(value).ToObject<T>();
        }
        return defaultValue;
    }

    public static void SetValue<T>(Key key, T value)
    {
        SetValue(key.ToString(), value);
    }

    /// <summary>
    /// Writes to the store before the cache, so if SaveSetting throws, the cache keeps the old
    /// value. Values are kept as JSON text: false stays false, the string abc becomes "abc" with
    /// its quotes, and null becomes null.
    /// </summary>
    public static void SetValue<T>(string key, T value)
    {
        string valueString = Newtonsoft.Json.JsonConvert.SerializeObject(value);
        Stores.SettingsStore.SaveSetting(key, valueString);
        lock (_lock)
        {
            // If the cache was cleared, this access reloads it first, then sets the new entry over
            // whatever was loaded.
            data[key] = valueString;
        }
    }

    /// <summary>
    /// Write-once: persists <paramref name="defaultValue"/> under <paramref name="key"/> only if the
    /// key isn't already set.
    /// </summary>
    private static void SetIfUnset<T>(Key key, T defaultValue)
    {
        string k = key.ToString();
        lock (_lock)
        {
            // The check and the write happen under one lock hold; SetValue re-acquires the same
            // lock, which the owning thread may do. No other thread can change the cached map
            // between the check and the write.
            if (!data.ContainsKey(k))
            {
                SetValue(k, defaultValue);
            }
        }
    }

    /// <summary>
    /// Deletes from the store first, then from the cache; removing an absent key from the
    /// dictionary does nothing.
    /// </summary>
    public static void RemoveKey(string key)
    {
        Stores.SettingsStore.DeleteSetting(key);
        lock (_lock)
        {
            data.Remove(key);
        }
    }
    #endregion

    #region Selected Preferences

    // General

    public static bool AlphabetizeCategories2
    {
        // Like most getters here, the default is returned but not saved, so an unset key keeps
        // following the code's default until a setter or PersistDefaults writes it.
        get => GetValue(Key.AlphabetizeCategories, true);
        set => SetValue(Key.AlphabetizeCategories, value);
    }

    public static string DefaultBrowserUrl2
    {
        // While the key is unset, the default is looked up in the resource table on every read.
        get => GetValue(Key.DefaultBrowserUrl, ResourceStrings.Lookup(64454));
        set => SetValue(Key.DefaultBrowserUrl, value);
    }

    public static bool BrowserPluginsEnabled2
    {
        get => GetValue(Key.BrowserPluginsEnabled, false);
        set => SetValue(Key.BrowserPluginsEnabled, value);
    }

    public static bool BrowserGpuEnabled2
    {
        get => GetValue(Key.BrowserGpuEnabled, true);
        set => SetValue(Key.BrowserGpuEnabled, value);
    }

    public static string DefaultRecipeEmail2
    {
        get => GetValue(Key.DefaultRecipeEmail, "");
        set => SetValue(Key.DefaultRecipeEmail, value);
    }

    public static string FontSize2
    {
        get => GetValue(Key.FontSize, ResourceStrings.Lookup(64395));
        set => SetValue(Key.FontSize, value);
    }

    public static string WeekStartDay2
    {
        get => GetValue(Key.WeekStartDay, DateHelper.FirstDayOfWeekName);
        set => SetValue(Key.WeekStartDay, value);
    }

    public static string SyncEmail
    {
        // The cast selects the generic overload with T as string, so an unset key yields null.
        get => GetValue(Key.SyncEmail, (string)null);
        set => SetValue(Key.SyncEmail, value);
    }

    public static string SyncToken2
    {
        get => GetValue(Key.SyncToken, (string)null);
        set => SetValue(Key.SyncToken, value);
    }
    
    public static string SyncPassword2
    {
        get => GetValue(Key.SyncPassword, (string)null);
        set => SetValue(Key.SyncPassword, value);
    }

    public static string SyncError2
    {
        get => GetValue(Key.SyncError, (string)null);
        set => SetValue(Key.SyncError, value);
    }

    public static string SyncStackTrace2
    {
        get => GetValue(Key.SyncStackTrace, (string)null);
        set => SetValue(Key.SyncStackTrace, value);
    }

    public static string LastSyncedDate2
    {
        get => GetValue(Key.LastSyncedDate, (string)null);
        set => SetValue(Key.LastSyncedDate, value);
    }

    public static string LastSyncedEmail2
    {
        get => GetValue(Key.LastSyncedEmail, (string)null);
        set => SetValue(Key.LastSyncedEmail, value);
    }

    public static string LastSyncedAccountUid2
    {
        get => GetValue(Key.LastSyncedAccountUid, (string)null);
        set => SetValue(Key.LastSyncedAccountUid, value);
    }

    public static string LastSyncedLibraryUid2
    {
        get => GetValue(Key.LastSyncedLibraryUid, (string)null);
        set => SetValue(Key.LastSyncedLibraryUid, value);
    }

    public static bool KeepScreenOn2
    {
        get => GetValue(Key.KeepScreenOn, true);
        set => SetValue(Key.KeepScreenOn, value);
    }

    public static bool CookModeListens2
    {
        get => GetValue(Key.CookModeListens, true);
        set => SetValue(Key.CookModeListens, value);
    }

    public static bool CookModeSpeaks2
    {
        get => GetValue(Key.CookModeSpeaks, true);
        set => SetValue(Key.CookModeSpeaks, value);
    }

    public static bool WelcomeDisplayed2
    {
        get => GetValue(Key.WelcomeDisplayed, false);
        set => SetValue(Key.WelcomeDisplayed, value);
    }

    public static int RecipesView2
    {
        get => GetValue(Key.RecipesView, 0);
        set => SetValue(Key.RecipesView, value);
    }

    public static int MealPlannerView2
    {
        get => GetValue(Key.MealPlannerView, 0);
        set => SetValue(Key.MealPlannerView, value);
    }

    public static int GroceryListView2
    {
        get => GetValue(Key.GroceryListView, 0);
        set => SetValue(Key.GroceryListView, value);
    }

    public static int PantryView2
    {
        get => GetValue(Key.PantryView, 0);
        set => SetValue(Key.PantryView, value);
    }

    public static string SyncUpdate2
    {
        get => GetValue(Key.SyncUpdate, ResourceStrings.Lookup(64015));
        set => SetValue(Key.SyncUpdate, value);
    }

    public static bool GroceryListShowRecipes2
    {
        get => GetValue(Key.GroceryListShowRecipes, true);
        set => SetValue(Key.GroceryListShowRecipes, value);
    }

    public static bool GroceryListConsolidation2
    {
        get => GetValue(Key.GroceryListConsolidation, true);
        set => SetValue(Key.GroceryListConsolidation, value);
    }

    public static Dictionary<string,object> PrintOptions2
    {
        // Returns null when unset. Each read parses a fresh dictionary, so changes made to it are
        // kept only by assigning it back.
        get => GetValue(Key.PrintOptions, (Dictionary<string, object>)null);
        set => SetValue(Key.PrintOptions, value);
    }

    public static bool ShowImagePlaceholder2
    {
        get => GetValue(Key.ShowImagePlaceholder, true);
        set => SetValue(Key.ShowImagePlaceholder, value);
    }

    public static string LastReviewPromptDate2
    {
        get => GetValue(Key.LastReviewPromptDate, (string)null);
        set => SetValue(Key.LastReviewPromptDate, value);
    }

    public static int LastReviewPromptResponse2
    {
        get => GetValue(Key.LastReviewPromptResponse, 0);
        set => SetValue(Key.LastReviewPromptResponse, value);
    }

    public static string InstallDate2
    {
        get => GetValue(Key.InstallDate, (string)null);
        set => SetValue(Key.InstallDate, value);
    }

    public static string InstallUid2
    {
        get
        {
            // Read-only: the identifier is created on the first read and saved, so later reads
            // return the same value. An empty stored string counts as unset and is replaced.
            string uid = GetValue(Key.InstallUid, (string)null);
            if (!string.IsNullOrEmpty(uid))
            {
                return uid;
            }
            
            string newUid = Guid.NewGuid().ToString();
            SetValue(Key.InstallUid, newUid);
            return newUid;
        }
    }

    public static int GrocerySortOrder2
    {
        get => GetValue(Key.GrocerySortOrder, 0);
        set => SetValue(Key.GrocerySortOrder, value);
    }

    public static int PantrySortOrder2
    {
        get => GetValue(Key.PantrySortOrder, 0);
        set => SetValue(Key.PantrySortOrder, value);
    }
    
    public static int MenuSortOrder2
    {
        get => GetValue(Key.MenuSortOrder, 0);
        set => SetValue(Key.MenuSortOrder, value);
    }

    public static int GroceryListSortOrder2
    {
        get => GetValue(Key.GroceryListSortOrder, 0);
        set => SetValue(Key.GroceryListSortOrder, value);
    }
    
    public static int CategorySortOrder2
    {
        // The default depends on another setting: AlphabetizeCategories2 true gives 0, false gives
        // 1. Once CategorySortOrder is stored, the alphabetize flag no longer affects it.
        get => GetValue(Key.CategorySortOrder, AlphabetizeCategories2 ? 0 : 1);
        set => SetValue(Key.CategorySortOrder, value);
    }

    public static int PantryLocationSortOrder2
    {
        get => GetValue(Key.PantryLocationSortOrder, 0);
        set => SetValue(Key.PantryLocationSortOrder, value);
    }
    
    public static int GroceryListPurchasedFilter2
    {
        get => GetValue(Key.GroceryListPurchasedFilter, 0);
        set => SetValue(Key.GroceryListPurchasedFilter, value);
    }

    public static string LastUsedGroceryList2
    {
        get => GetValue(Key.LastUsedGroceryList, (string)null);
        set => SetValue(Key.LastUsedGroceryList, value);
    }
    
    public static string LastViewedGroceryList2
    {
        get => GetValue(Key.LastViewedGroceryList, (string)null);
        set => SetValue(Key.LastViewedGroceryList, value);
    }

    public static string LastViewedPantryLocation2
    {
        get => GetValue(Key.LastViewedPantryLocation, (string)null);
        set => SetValue(Key.LastViewedPantryLocation, value);
    }

    public static string LastUsedPantryLocation2
    {
        get => GetValue(Key.LastUsedPantryLocation, (string)null);
        set => SetValue(Key.LastUsedPantryLocation, value);
    }
    
    public static int RecipeSortOrder2
    {
        get
        {
            // Migration runs before every read, but after the first run it returns at once on the
            // flag check.
            MigrateRecipeSortOrderIfNeeded();
            return GetValue(Key.RecipeSortOrder, 0);
        }
        set => SetValue(Key.RecipeSortOrder, value);
    }

    /// <summary>
    /// One-time conversion of the stored recipe sort value. A raw value above 0 that names a
    /// RecipeSortKey in AllFields and does not default to descending is re-encoded through
    /// SortOrder2 with a null second argument. Every other value, including unset (read as 0), is
    /// left as is. The flag is set in all of these cases, so stored values are examined only once.
    /// </summary>
    private static void MigrateRecipeSortOrderIfNeeded()
    {
        if (GetValue(Key.RecipeSortOrderMigrated, false)) return;

        int raw = GetValue(Key.RecipeSortOrder, 0);
        // The cast does not check that raw names a defined member; the AllFields test below does
        // that.
        RecipeSortKey basField = (RecipeSortKey)raw;
        if (raw > 0 && FieldExtensions.AllFields.Contains(basField) && !FieldExtensions.DefaultsToDescending(basField))
        {
            SetValue(Key.RecipeSortOrder, (int)new SortOrder2(basField, null).Encoded);
        }
        SetValue(Key.RecipeSortOrderMigrated, true);
    }

    /// <summary>
    /// What to show when the app first opens.
    /// </summary>
    public static SortOrder StartupScreen2
    {
        // Stored as an int and cast back. The cast accepts any integer, including ones that name
        // no member, and 0 is the default.
        get => (SortOrder)GetValue(Key.StartupScreen, 0);
        set => SetValue(Key.StartupScreen, (int)value);
    }

    /// <summary>
    /// Show the "Add N categories" affordance on recipe detail. When unset, the default is
    /// taken from the legacy AutoSuggestCategoriesMode value.
    /// </summary>
    public static bool SuggestNewCategories2
    {
        // An unset legacy value becomes 0 through GetValueOrDefault, so the default is true. A
        // legacy value of 1 gives false, and any other legacy value gives true.
        get => GetValue(Key.SuggestNewCategories, LegacyAutoSuggestCategoriesMode.GetValueOrDefault() != 1);
        set => SetValue(Key.SuggestNewCategories, value);
    }

    /// <summary>
    /// Nullable so an unset key reads as null. This class only reads the old key and never writes
    /// it.
    /// </summary>
    private static int? LegacyAutoSuggestCategoriesMode => GetValue<int?>(Key.AutoSuggestCategoriesMode, null);

    /// <summary>
    /// Which browser pane new links open in.
    /// </summary>
    public static ViewMode2 OpenLinksIn2
    {
        // Same int round-trip and default of 0 as StartupScreen2.
        get => (ViewMode2)GetValue(Key.OpenLinksIn, 0);
        set => SetValue(Key.OpenLinksIn, (int)value);
    }

    public static bool ShowFormattingBar2
    {
        get => GetValue(Key.ShowFormattingBar, true);
        set => SetValue(Key.ShowFormattingBar, value);
    }

    public static bool SearchOptionsCollapsed2
    {
        get => GetValue(Key.SearchOptionsCollapsed, false);
        set => SetValue(Key.SearchOptionsCollapsed, value);
    }

    public static int DuplicateMatchFields2
    {
        get => GetValue(Key.DuplicateMatchFields, 1);
        set => SetValue(Key.DuplicateMatchFields, value);
    }

    public static bool EnableSpellcheck2
    {
        get => GetValue(Key.EnableSpellcheck, true);
        set => SetValue(Key.EnableSpellcheck, value);
    }

    public static string DeviceToken2
    {
        get => GetValue(Key.DeviceToken, (string)null);
        set => SetValue(Key.DeviceToken, value);
    }

    public static bool DeviceTokenUploaded2
    {
        get => GetValue(Key.DeviceTokenUploaded, false);
        set => SetValue(Key.DeviceTokenUploaded, value);
    }

    /// <summary>
    /// Cookbook indexes
    /// </summary>
    public static int CookbookSortOrder2
    {
        get => GetValue(Key.CookbookSortOrder, 0);
        set => SetValue(Key.CookbookSortOrder, value);
    }

    public static int BookmarkSortOrder2
    {
        get => GetValue(Key.BookmarkSortOrder, 0);
        set => SetValue(Key.BookmarkSortOrder, value);
    }

    public static string SelectedCookbook2
    {
        get => GetValue(Key.SelectedCookbook, (string)null);
        set => SetValue(Key.SelectedCookbook, value);
    }

    /// <summary>
    /// Cookbook section titles the user has collapsed. Never null.
    /// </summary>
    public static List<string> CollapsedCookbookSections2
    {
        // The null check turns an unset key, or one saved as null, into an empty list. Each read
        // parses a new list, so Add or Remove on the result is not saved until the list is
        // assigned back.
        get => GetValue<List<string>>(Key.CollapsedCookbookSections, null) ?? new List<string>();
        set => SetValue(Key.CollapsedCookbookSections, value);
    }

    public static bool IsCookbookSectionCollapsed(string title)
    {
        // A null title is never reported as collapsed.
        return title != null && CollapsedCookbookSections2.Contains(title);
    }

    /// <summary>
    /// Read-modify-write of the whole list. Collapsing a title that is already present returns
    /// without writing, which also keeps duplicates out. Expanding always writes, even when the
    /// title was not in the list.
    /// </summary>
    public static void SetCookbookSectionCollapsed(string title, bool collapsed)
    {
        if (title == null) return;
        var sections = CollapsedCookbookSections2;
        if (collapsed && !sections.Contains(title)) sections.Add(title);
        else if (!collapsed) sections.Remove(title);
        else return; // no change — skip the write
        CollapsedCookbookSections2 = sections;
    }
    
    /// <summary>
    /// Version tracking.
    /// </summary>
    public static string LastSeenAppVersion2
    {
        get => GetValue(Key.LastSeenAppVersion, (string)null);
        set => SetValue(Key.LastSeenAppVersion, value);
    }

    public static string LastSeenWhatsNew2
    {
        get => GetValue(Key.LastSeenWhatsNew, (string)null);
        set => SetValue(Key.LastSeenWhatsNew, value);
    }

    /// <summary>
    /// Welcome-offer state.
    /// </summary>
    public static bool WelcomeOfferPending2
    {
        get => GetValue(Key.WelcomeOfferPending, false);
        set => SetValue(Key.WelcomeOfferPending, value);
    }

    public static bool WelcomeOfferChecked2
    {
        get => GetValue(Key.WelcomeOfferChecked, false);
        set => SetValue(Key.WelcomeOfferChecked, value);
    }

    /// <summary>
    /// E-mailing.
    /// </summary>
    public static string MailType2
    {
        get => GetValue(Key.MailType, ResourceStrings.Lookup(64128));
        set => SetValue(Key.MailType, value);
    }

    // SMTP settings
    public static string SmtpEmail
    {
        get => GetValue(Key.SmtpEmail, "");
        set => SetValue(Key.SmtpEmail, value);
    }

    public static string SmtpServer2
    {
        get => GetValue(Key.SmtpServer, "");
        set => SetValue(Key.SmtpServer, value);
    }

    public static int SmtpPort2
    {
        // 587 is the standard SMTP submission port.
        get => GetValue(Key.SmtpPort, 587);
        set => SetValue(Key.SmtpPort, value);
    }

    public static string SmtpUsername2
    {
        get => GetValue(Key.SmtpUsername, "");
        set => SetValue(Key.SmtpUsername, value);
    }

    public static string SmtpPassword2
    {
        get => GetValue(Key.SmtpPassword, "");
        set => SetValue(Key.SmtpPassword, value);
    }

    public static bool SmtpUseSsl2
    {
        get => GetValue(Key.SmtpUseSsl, true);
        set => SetValue(Key.SmtpUseSsl, value);
    }

    public static string SmtpConnectionType2
    {
        get => GetValue(Key.SmtpConnectionType, ResourceStrings.Lookup(63571));
        set => SetValue(Key.SmtpConnectionType, value);
    }

    // Update tracking
    public static string LastKnownVersion2
    {
        get => GetValue(Key.LastKnownVersion, (string)null);
        set => SetValue(Key.LastKnownVersion, value);
    }

    public static string UpdateReminderDate2
    {
        get => GetValue(Key.UpdateReminderDate, (string)null);
        set => SetValue(Key.UpdateReminderDate, value);
    }

    public static bool SkipCurrentVersion2
    {
        get => GetValue(Key.SkipCurrentVersion, true);
        set => SetValue(Key.SkipCurrentVersion, value);
    }

    /// <summary>
    /// Gmail account.
    /// </summary>
    public static string GmailAccount2
    {
        get => GetValue(Key.GmailAccount, "");
        set => SetValue(Key.GmailAccount, value);
    }

    public static string LastImportPath2
    {
        get => GetValue(Key.LastImportPath, (string)null);
        set => SetValue(Key.LastImportPath, value);
    }

    public static string LastExportPath2
    {
        get => GetValue(Key.LastExportPath, (string)null);
        set => SetValue(Key.LastExportPath, value);
    }

    public static string RenderMode2
    {
        get => GetValue(Key.RenderMode, ResourceStrings.Lookup(63562));
        set => SetValue(Key.RenderMode, value);
    }

    public static string RecipeRowOptions2
    {
        get => GetValue(Key.RecipeRowOptions, ResourceStrings.Lookup(64218));
        set => SetValue(Key.RecipeRowOptions, value);
    }

    public static List<string> RecipeSearchContext2
    {
        get => GetValue(Key.RecipeSearchContext, (List<string>)null);
        set => SetValue(Key.RecipeSearchContext, value);
    }

    public static bool RecipeSearchAllCategories2
    {
        get => GetValue(Key.RecipeSearchAllCategories, true);
        set => SetValue(Key.RecipeSearchAllCategories, value);
    }

    /// <summary>
    /// Alexa.
    /// </summary>

    public static int AlexaStatus2
    {
        get => GetValue(Key.AlexaStatus, 0);
        set => SetValue(Key.AlexaStatus, value);
    }

    public static string AlexaOauthState2
    {
        get => GetValue(Key.AlexaOauthState, (string)null);
        set => SetValue(Key.AlexaOauthState, value);
    }

    public static bool TransferPantryQuantity2
    {
        get => GetValue(Key.TransferPantryQuantity, true);
        set => SetValue(Key.TransferPantryQuantity, value);
    }

    /// <summary>
    /// Account.
    /// </summary>

    public static string AccountStatus2
    {
        get => GetValue(Key.AccountStatus, (string)null);
        set => SetValue(Key.AccountStatus, value);
    }



    public static ImportSource2 CalendarFeed2
    {
        get
        {
            // Fall back to the legacy CalendarFeed value when the URL key is unset.
            var url = GetValue(Key.CalendarFeedUrl, (string)null);
            // An unset URL key and one saved as null both land here. Example: after CalendarFeed2
            // = null, the URL reads back null, and the legacy key, also saved as null, returns
            // null.
            if (url is null)
            {
                return GetValue(Key.CalendarFeed, (ImportSource2)null);
            }
            // Rebuilds the object from the two split keys; a missing combine flag reads as false.
            return new ImportSource2
            {
                Url = url,
                CombineMeals = GetValue(Key.CalendarFeedCombineMeals, false),
            };
        }
        set
        {
            // Given null, both new keys are written, the URL as null and the combine flag as
            // false, rather than removed.
            SetValue(Key.CalendarFeedUrl, value?.Url);
            SetValue(Key.CalendarFeedCombineMeals, value?.CombineMeals ?? false);
            // Clear any legacy JSON residue.
            SetValue(Key.CalendarFeed, (ImportSource2)null);
        }
    }

    /// <summary>
    /// Selected UI theme.
    /// </summary>
    public static string Theme2
    {
        get => GetValue(Key.Theme, ResourceStrings.Lookup(63614));
        set => SetValue(Key.Theme, value);
    }
    #endregion
    #endregion

    #region Internal API

    /// <summary>
    /// For 12 keys, reads each property, which yields the stored value or its default, and saves it
    /// only if the key is absent. Afterwards those keys keep their current values even if the code
    /// defaults change, while unlisted keys keep following the defaults. Defaults taken from the
    /// resource table, such as the one for DefaultBrowserUrl2, are saved as they read at that
    /// moment.
    /// </summary>
    public static void PersistDefaults()
    {
        SetIfUnset(Key.AlphabetizeCategories, AlphabetizeCategories2);
        SetIfUnset(Key.DefaultBrowserUrl, DefaultBrowserUrl2);
        SetIfUnset(Key.DefaultRecipeEmail, DefaultRecipeEmail2);

        SetIfUnset(Key.WeekStartDay, WeekStartDay2);
        SetIfUnset(Key.FontSize, FontSize2);

        SetIfUnset(Key.KeepScreenOn, KeepScreenOn2);
        SetIfUnset(Key.SyncUpdate, SyncUpdate2);

        SetIfUnset(Key.GroceryListShowRecipes, GroceryListShowRecipes2);
        SetIfUnset(Key.GroceryListConsolidation, GroceryListConsolidation2);

        SetIfUnset(Key.ShowImagePlaceholder, ShowImagePlaceholder2);
        SetIfUnset(Key.RecipeRowOptions, RecipeRowOptions2);
        SetIfUnset(Key.ShowFormattingBar, ShowFormattingBar2);
    }
    #endregion
}
