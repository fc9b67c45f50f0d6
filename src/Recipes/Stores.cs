/*
 * Holds one application-wide instance of each repository and store in public static fields, all
 * created when the Stores type is first initialized. Other code reaches data through these fields;
 * for example, RecipeStore's BuildCategoryList calls Stores.RecipeCategories. A constructor that
 * throws here surfaces as a TypeInitializationException on any later use of Stores. The fields are
 * not readonly, so reassigning one replaces it for every caller.
 */
namespace Recipes;

public static class Stores
{
    public static SearchRepository Searches = new SearchRepository();
    public static IdentityRepository Identities = new IdentityRepository();
    public static LabelRepository Labels = new LabelRepository();
    public static RecipeRepository RecipeEntries = new RecipeRepository();
    public static CategoryRepository Categories = new CategoryRepository();
    public static SessionRepository Sessions = new SessionRepository();
    public static DeviceRepository Devices = new DeviceRepository();
    public static ImageRepository Images = new ImageRepository();
    public static ReminderRepository Reminders = new ReminderRepository();
    public static ItemListRepository ItemLists = new ItemListRepository();
    public static MealPlanRepository MealPlans = new MealPlanRepository();
    /// <summary>
    /// The CategoryRepository2 instance that RecipeStore uses to turn categories into names.
    /// </summary>
    public static CategoryRepository2 RecipeCategories = new CategoryRepository2();
    public static SettingRepository Settings = new SettingRepository();
    public static ShoppingRepository PhotoMapper = new ShoppingRepository();
    public static LogRepository Logs = new LogRepository();
    /// <summary>
    /// Holds the shared RecipeStore instance.
    /// </summary>
    public static RecipeStore MealGroupService = new RecipeStore();
    public static SettingStore SettingsStore = new SettingStore();
    public static GroupStore Groups = new GroupStore();
    public static SubscriptionRepository Subscriptions = new SubscriptionRepository();
    public static CookbookRepository Cookbooks = new CookbookRepository();
    public static ItemStore Items = new ItemStore();
}
