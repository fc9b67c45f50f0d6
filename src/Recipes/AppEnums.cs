/*
 * Declares the option sets used across the recipe app as plain enums, most public and a few
 * internal to the assembly. Only ListKind sets explicit values, and those are aliases, so every
 * other member's number is its position counted from zero. A field left unset holds the first
 * member, since every enum here starts at zero. Inserting a member mid-list shifts the number of
 * every member after it.
 */
namespace Recipes
{
  /// <summary>
  /// Off = 0 and On = 1, so an unset SyncMode reads as Off.
  /// </summary>
  public enum SyncMode
  {
    Off,
    On,
  }

  /// <summary>
  /// Ascending and Descending come first, so ByName = 2 and ByServings = 6.
  /// </summary>
  public enum SortOrder
  {
    Ascending,
    Descending,
    ByName,
    ByDate,
    ByRating,
    ByTime,
    ByServings,
  }

  public enum ViewMode2
  {
    List,
    Grid,
  }

  public enum ExportFormat
  {
    Text,
    Pdf,
    Markdown,
  }

  public enum ItemState
  {
    Active,
    Archived,
  }

  /// <summary>
  /// Internal, so only code in this assembly can use it; Pending = 0 is the default and Unknown = 4
  /// comes last.
  /// </summary>
  internal enum ParseStatus2
  {
    Pending,
    Parsed,
    Failed,
    Skipped,
    Unknown,
  }

  internal enum LogLevel
  {
    Debug,
    Info,
    Error,
  }

  public enum ShareTarget
  {
    Clipboard,
    Messages,
    Other,
  }

  public enum RecipeField
  {
    Title,
    Description,
    Notes,
    Servings,
    Source,
  }

  public enum PrintLayout
  {
    Compact,
    Full,
    Cards,
    Booklet,
  }

  public enum ShareMethod
  {
    Link,
    Email,
    Airdrop,
  }

  public enum ToggleOption
  {
    Off,
    On,
  }

  public enum ReminderMode
  {
    None,
    Daily,
    Weekly,
  }

  /// <summary>
  /// Idle = 0 is the default state; Finished = 3 and Cancelled = 4 follow Running and Paused.
  /// </summary>
  public enum TimerState
  {
    Idle,
    Running,
    Paused,
    Finished,
    Cancelled,
  }

  public enum TimerAction
  {
    Start,
    Pause,
    Stop,
  }

  public enum NutritionPanel
  {
    Summary,
    Detailed,
    Hidden,
  }

  /// <summary>
  /// Numbers follow declaration order, not amount: Low 0, Moderate 1, High 2, VeryHigh 3, Unknown
  /// 4, Trace 5, Excess 6, so ordering by value puts Trace and Excess after Unknown.
  /// </summary>
  public enum NutritionLevel
  {
    Low,
    Moderate,
    High,
    VeryHigh,
    Unknown,
    Trace,
    Excess,
  }

  public enum ExportColumn
  {
    Name,
    Source,
    SourceUrl,
    Title,
    Description,
  }

  /// <summary>
  /// Servings2 = 4 and Servings = 11 are separate members with different values; Tags is last at
  /// 20.
  /// </summary>
  public enum RecipeColumn
  {
    Name,
    Title,
    Description,
    Notes,
    Servings2,
    Source,
    SourceUrl,
    Author,
    PrepTime,
    CookTime,
    TotalTime,
    Servings,
    Difficulty,
    Rating,
    Calories,
    Protein,
    Carbs,
    Categories,
    Cookbooks,
    Thumbnail,
    Tags,
  }

  public enum RecipeSubset
  {
    Minimal,
    Basic,
    Standard,
    Categories,
    Cookbooks,
    Thumbnail,
    Tags,
  }

  /// <summary>
  /// Members take sequential values from Vegetarian = 0 to Fruit = 26, so a value of this type
  /// stands for one member.
  /// </summary>
  public enum RecipeFilterFlags
  {
    Vegetarian,
    Vegan,
    GlutenFree,
    DairyFree,
    Quick,
    Spicy,
    Baked,
    Grilled,
    Soup,
    Salad,
    Dessert,
    Breakfast,
    Drink,
    Snack,
    Sauce,
    Present,
    Pasta,
    HasNone,
    HasAny,
    Fish,
    Poultry,
    Beef,
    Pork,
    Eggs,
    Cheese,
    Nuts,
    Fruit,
  }

  public enum AuthState
  {
    SignedOut,
    SignedIn,
  }

  public enum PhotoSource
  {
    Camera,
    Library,
    Web,
    Clipboard,
  }

  public enum NutritionField
  {
    Calories,
    TotalFat,
    SaturatedFat,
    TransFat,
    Cholesterol,
    Sodium,
    Carbohydrates,
    Fiber,
    Sugar,
    Protein,
    VitaminA,
    VitaminC,
    Calcium,
    Iron,
    Potassium,
    Magnesium,
    Zinc,
    Water,
  }

  public enum ListKind
  {
    Shopping,
    Pantry,
    Custom,
    // Callers also name an added entity Default or Added, and a changed one Updated.
    Default = Shopping,
    Added = Shopping,
    Updated = Custom,
  }

  public enum AisleCategory
  {
    Produce,
    Dairy,
    Meat,
    Bakery,
  }

  public enum AisleSortKey
  {
    Produce,
    Dairy,
    Meat,
    Frozen,
  }

  internal enum InputKind
  {
    Text,
    Number,
  }

  public enum ImportMode
  {
    Merge,
    Replace,
  }

  public enum ConnectionState2
  {
    Offline,
    Online,
  }

  public enum ErrorKind
  {
    Network,
    Validation,
    Server,
    Unknown,
  }

  public enum ReminderKind
  {
    Once,
    Recurring,
  }

  public enum ErrorSeverity
  {
    Warning,
    Critical,
  }

  public enum SyncStatus2
  {
    Idle,
    Syncing,
    Conflict,
  }

  /// <summary>
  /// Heat is 2 here and in InstructionKind, but Duration is 9 here and 5 there, so a cast between
  /// the two enums keeps the name only for some members.
  /// </summary>
  public enum InstructionField
  {
    Plain,
    Basic,
    Heat,
    Time,
    Temperature,
    Length,
    Weight,
    Instruction,
    Image,
    Duration,
    Note,
  }

  public enum InstructionKind
  {
    None,
    Prep,
    Heat,
    Idle,
    Bake,
    Duration,
  }

  public enum SourceKind
  {
    Website,
    Cookbook,
  }

  /// <summary>
  /// RecipeSortField, ExportFieldSet, ExportFilter and SearchField all begin with None = 0,
  /// Description = 1, Title = 2.
  /// </summary>
  internal enum RecipeSortField
  {
    None,
    Description,
    Title,
    Categories,
    Notes,
    Name,
  }

  internal enum ExportFieldSet
  {
    None,
    Description,
    Title,
  }

  /// <summary>
  /// Source2 = 4 is declared before Source = 5; they are distinct values.
  /// </summary>
  internal enum ExportFilter
  {
    None,
    Description,
    Title,
    Servings,
    Source2,
    Source,
  }

  internal enum SearchField
  {
    None,
    Description,
    Title,
    Notes,
  }

  public enum DisplayMode
  {
    Light,
    Dark,
  }

  public enum DensityMode
  {
    Comfortable,
    Compact,
  }

  public enum NameSortKind
  {
    Name,
    Id,
  }

  public enum ImportStatus
  {
    Pending,
    Custom,
    Done,
  }

  public enum ItemGrouping
  {
    Name,
    Id,
  }

  public enum RepositoryBase
  {
    Metric,
    Imperial,
  }

  public enum EntityRepository
  {
    Name,
    Id,
  }

  public enum ConflictPolicy
  {
    KeepLocal,
    KeepRemote,
    Merge,
  }

  public enum ReminderRepeat
  {
    Never,
    Daily,
    Weekly,
  }

  public enum CollectionSortKey
  {
    Name,
    Id,
  }

  public enum CookbookSortKey
  {
    Name,
    Id,
  }

  /// <summary>
  /// InStock = 3 is declared after Unavailable and is a separate value from Available = 0.
  /// </summary>
  public enum StockStatus
  {
    Available,
    Low,
    Unavailable,
    InStock,
  }

  public enum ShoppingField
  {
    Name,
    Image,
    Description,
    Servings,
    Notes,
    Source,
    SourceUrl,
  }

  public enum RecipeSortKey
  {
    Name,
    Rating,
    Difficulty,
    CookTime,
    PrepTime,
    TotalTime,
    Servings,
  }

  /// <summary>
  /// None = 6 is last, so an unset RecipeFilter2 is All = 0, not None.
  /// </summary>
  public enum RecipeFilter2
  {
    All,
    Easy,
    Medium,
    Hard,
    Quick,
    Favorite,
    None,
  }

  public enum LinkKind
  {
    Id,
    Title,
    Url,
  }

  public enum NutritionLabel
  {
    Calories,
    TotalFat,
    SaturatedFat,
    TransFat,
    Cholesterol,
    Sodium,
    Carbohydrates,
    Fiber,
    Sugars,
    Protein,
    VitaminD,
    Calcium,
    Iron,
    Potassium,
    Servings,
    Portion,
  }

  public enum RefreshMode
  {
    Manual,
    Automatic,
  }

  public enum FilterKind
  {
    All,
    Text,
    Tag,
    Date,
    Rating,
    Author,
    Source,
  }

  /// <summary>
  /// Cookbook = 2 and Cookbooks = 5 are distinct values; Other = 16 is the last member.
  /// </summary>
  public enum SearchResultKind
  {
    Recipe,
    Ingredient,
    Cookbook,
    Category,
    Tag,
    Cookbooks,
    Author,
    Source,
    Image,
    Step,
    Note,
    Time,
    Servings,
    Rating,
    Difficulty,
    Calories,
    Other,
  }

  public enum ScanMode
  {
    Barcode,
    Photo,
  }

  public enum ScanOption
  {
    Barcode,
    Photo,
  }

  public enum MealPlanView
  {
    Day,
    Week,
    Month,
    Agenda,
    Grid,
    Timeline,
  }

  public enum ShareChannel
  {
    Link,
    Message,
    Copy,
  }

  public enum Theme
  {
    Light,
    Dark,
  }

  /// <summary>
  /// None = 0, so a ListPresentation left unset reads as None.
  /// </summary>
  public enum ListPresentation
  {
    None,
    Manual,
    Sorted,
  }

  public enum ImageQuality
  {
    Low,
    Medium,
    High,
    Original,
    Thumbnail,
    Preview,
    Full,
  }

  public enum ProfileField
  {
    Name,
    Email,
    Phone,
    Avatar,
    Bio,
    Location,
    Website,
  }

  /// <summary>
  /// Image = 0 and Images = 2 are separate members.
  /// </summary>
  public enum MediaKind
  {
    Image,
    Video,
    Images,
  }

  public enum ThumbnailState
  {
    Ready,
    Missing,
  }

  /// <summary>
  /// All = 0 is the default; Selected and Excluded are 1 and 2.
  /// </summary>
  public enum FilterMode
  {
    All,
    Selected,
    Excluded,
  }
}
