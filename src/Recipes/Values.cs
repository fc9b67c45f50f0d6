/*
 * Maps the RecipeSortKey and RecipeFilter2 enums to titles, key strings, icons and default sort
 * directions, and uses them to filter and order recipes, saved searches and bookmarks. SortOrder2
 * pairs a sort key with a direction and packs both into one signed number, and FromEncoded turns
 * that number back into a SortOrder2. RecipeFilter3 holds the recipe view settings, decides in
 * Evaluate whether a given recipe passes, and builds its Comparer either from Sort or from the
 * selected filter value. OrderedItemFilter and TextFilter fill the same EntityFilter roles for
 * SavedSearch and Bookmark items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Paprika.Shared.Models;

namespace Recipes;

//------------------------------------------------------------------------
public static class FieldExtensions
{ public static string GetTitle( this RecipeSortKey state )
  { switch( state )
    { case RecipeSortKey.      Name: return Strings.Name;
      case RecipeSortKey.    Rating: return Strings.Rating;
      case RecipeSortKey.Difficulty: return Strings.CombineText;
      case RecipeSortKey.CookTime    : return Strings.FreezeText;
      case RecipeSortKey.PrepTime: return Strings.ThawText;
      case RecipeSortKey.TotalTime   : return Strings.TotalTime;
      case RecipeSortKey.  Servings  : return Strings.Servings;
      // Keys outside the seven listed get a null title; such a key added to AllFields would put a
      // null into Titles.
      default: return null;
    }
  }

  /// <summary>
  /// Returns a fixed key string for each sort key. An unknown value falls back to the same string
  /// as Name, so this method does not return null for unlisted keys.
  /// </summary>
  public static string GetSortKey( this RecipeSortKey state )
  { switch( state )
    { case RecipeSortKey.      Name: return ResourceStrings.Lookup( 23762 );
      case RecipeSortKey.    Rating: return ResourceStrings.Lookup( 106460 );
      case RecipeSortKey.Difficulty: return ResourceStrings.Lookup( 106455 );
      case RecipeSortKey.CookTime    : return ResourceStrings.Lookup( 106447 );
      case RecipeSortKey.PrepTime: return ResourceStrings.Lookup( 106432 );
      case RecipeSortKey.TotalTime   : return ResourceStrings.Lookup( 106485 );
      case RecipeSortKey.  Servings  : return ResourceStrings.Lookup( 106471 );
      default: return ResourceStrings.Lookup( 23762 );
    }
  }

  /// <summary>
  /// Only Difficulty and Rating start ascending. Every other listed key, and any unlisted value,
  /// starts descending when SortOrder2 is built without an explicit direction.
  /// </summary>
  public static bool DefaultsToDescending( this RecipeSortKey state )
  { switch( state )
    { case RecipeSortKey.Difficulty: return false;
      case RecipeSortKey.    Rating: return false;
      default: return true;
    }
  }

  /// <summary>
  /// True only for CookTime, PrepTime, TotalTime and Servings.
  /// </summary>
  public static bool IsNumericField( this RecipeSortKey state )
  { switch( state )
    { case RecipeSortKey.CookTime: return true;
      case RecipeSortKey.PrepTime: return true;
      case RecipeSortKey.TotalTime: return true;
      case RecipeSortKey.Servings: return true;
      default: return false;
    }
  }

  /// <summary>
  /// This list is public and mutable. Its order drives Titles, and FromEncoded checks decoded keys
  /// against it, so a key absent from this list can never be decoded.
  /// </summary>
  public static List<RecipeSortKey> AllFields = new List<RecipeSortKey>
  { RecipeSortKey.Name, RecipeSortKey.Rating, RecipeSortKey.Difficulty, RecipeSortKey.CookTime, RecipeSortKey.PrepTime, RecipeSortKey.TotalTime, RecipeSortKey.Servings
  };

  /// <summary>
  /// Static initializers run in textual order, so AllFields must stay declared above this line or
  /// Select would run on null during type initialization. Titles is computed once and does not
  /// follow later changes to AllFields.
  /// </summary>
  public static string[] Titles = AllFields.Select( field => field.GetTitle()).ToArray();
}
//------------------------------------------------------------------------
public struct SortOrder2 : IEquatable<SortOrder2>
{ private readonly RecipeSortKey state;
  private readonly bool desc;

  public RecipeSortKey Field => state;
  public bool Descending => desc;

  /// <summary>
  /// When desc is omitted the direction comes from DefaultsToDescending, so new
  /// SortOrder2(RecipeSortKey.Rating) is ascending and new SortOrder2(RecipeSortKey.Name) is
  /// descending. By contrast, default(SortOrder2) holds the key whose value is 0 with Descending
  /// false.
  /// </summary>
  public SortOrder2( RecipeSortKey state, bool? desc = null )
  { this.state = state;
    this.desc = desc.HasValue ? desc.Value : state.DefaultsToDescending();
  }

  /// <summary>
  /// A descending order keeps the key's numeric value and an ascending order stores its bitwise
  /// complement, so the sign carries the direction. A key with value 3 encodes as 3 when descending
  /// and -4 when ascending; the value-0 key encodes as 0 and -1.
  /// </summary>
  public long Encoded => desc ? (int)Field : ~(int)Field;

  /// <summary>
  /// Null in gives null out. A number whose recovered key is not in AllFields also yields null
  /// rather than an undefined enum value.
  /// </summary>
  public static SortOrder2? FromEncoded( long? encoded )
  { if( ! encoded.HasValue ) return null;
    var v = encoded.Value;
    // Negative numbers are complemented back: -4 gives key 3 with Descending false, while 3 stays
    // key 3 with Descending true.
    var val = v >= 0 ? v : ~v;
    if( ! FieldExtensions.AllFields.Contains((RecipeSortKey)val) ) return null;
    return new SortOrder2( (RecipeSortKey)val, v >= 0 );
  }

  /// <summary>
  /// The key whose value is 0 gets its own prefix followed by the direction text. Any other key
  /// gets its GetSortKey string, then a fixed separator, the direction text and a fixed suffix.
  /// </summary>
  public string Describe()
  { var dir = Descending ? ResourceStrings.Lookup( 23511 ) : ResourceStrings.Lookup( 23352 );
    return Field == 0 ?
      ResourceStrings.Lookup( 23507 ) + dir :
      Field.GetSortKey() + ResourceStrings.Lookup( 23548 ) + dir + ResourceStrings.Lookup( 23546 );
  }

  public bool Equals( SortOrder2 other ) => Field == other.Field && Descending == other.Descending;
  public override bool Equals( object? obj ) => obj is SortOrder2 other && Equals( other );
  /// <summary>
  /// Hashing the encoded number agrees with Equals, because each key and direction pair maps to a
  /// distinct code.
  /// </summary>
  public override int GetHashCode() => Encoded.GetHashCode();
}
//------------------------------------------------------------------------
public static class SortKindExtensions
{ public static string GetName( this RecipeFilter2 state )
  { switch( state )
    { case RecipeFilter2.All : return ResourceStrings.Lookup( 23520 );
      case RecipeFilter2.Easy: return ResourceStrings.Lookup( 23447 );
      case RecipeFilter2.Medium: return ResourceStrings.Lookup( 23434 );
      case RecipeFilter2.Hard : return ResourceStrings.Lookup( 23427 );
      case RecipeFilter2.Quick: return ResourceStrings.Lookup( 23481 );
      case RecipeFilter2.Favorite : return ResourceStrings.Lookup( 23467 );
      case RecipeFilter2.None: return ResourceStrings.Lookup( 23461 );
      // Unknown values share the name used for None.
      default: return ResourceStrings.Lookup( 23461 );
    }
  }

  /// <summary>
  /// Compares the text exactly, case-sensitively, against seven fixed strings. Null or any
  /// unmatched text sets state to None and returns false, so callers must check the return value to
  /// tell a parsed None from a failure.
  /// </summary>
  public static bool TryParse( string val, out RecipeFilter2 state )
  { if( val != null )
    { if( val == ResourceStrings.Lookup( 23134 )) { state = RecipeFilter2.All; return true; }
      if( val == ResourceStrings.Lookup( 23125 )) { state = RecipeFilter2.Easy; return true; }
      if( val == ResourceStrings.Lookup( 23151 )) { state = RecipeFilter2.Medium; return true; }
      if( val == ResourceStrings.Lookup( 23278 )) { state = RecipeFilter2.Hard; return true; }
      if( val == ResourceStrings.Lookup( 23268 )) { state = RecipeFilter2.Quick; return true; }
      if( val == ResourceStrings.Lookup( 23190 )) { state = RecipeFilter2.Favorite; return true; }
      if( val == ResourceStrings.Lookup( 23184 )) { state = RecipeFilter2.None; return true; }
    }
    state = RecipeFilter2.None;
    return false;
  }

  public static string GetTitle( this RecipeFilter2 state )
  { switch( state )
    { case RecipeFilter2.All : return Strings.ColumnHeaderText;
      case RecipeFilter2.Easy: return Strings.CombineText;
      case RecipeFilter2.Medium: return Strings.DivideText;
      case RecipeFilter2.Hard: return Strings.MultiplyText;
      case RecipeFilter2.Quick: return Strings.SubtractText;
      case RecipeFilter2.Favorite: return Strings.SortAscText;
      case RecipeFilter2.None: return Strings.None;
      // Values outside the seven cases return null, unlike GetName and GetIcon, which fall back to
      // the None entry.
      default: return null;
    }
  }

  public static string GetIcon( this RecipeFilter2 state )
  { switch( state )
    { case RecipeFilter2.All   : return ResourceStrings.Lookup( 23211 );
      case RecipeFilter2.Easy : return ResourceStrings.Lookup( 22871 );
      case RecipeFilter2.Medium : return ResourceStrings.Lookup( 22863 );
      case RecipeFilter2.Hard  : return ResourceStrings.Lookup( 22856 );
      case RecipeFilter2.Quick : return ResourceStrings.Lookup( 22850 );
      case RecipeFilter2.Favorite : return ResourceStrings.Lookup( 22905 );
      case RecipeFilter2.None  : return ResourceStrings.Lookup( 22896 );
      default: return ResourceStrings.Lookup( 22896 );
    }
  }
}
//------------------------------------------------------------------------
public class RecipeFilter3 : EntityFilter
{ public string SearchText
  { get => searchText;
    set => searchText = value;
  }

  public List<ShoppingField> SearchFields
  { get => searchFields;
    set => searchFields = value;
  }

  public bool UseSearchCookbooks
  { get => useSearchCookbooks;
    set => useSearchCookbooks = value;
  }

  /// <summary>
  /// Evaluate acts on a RecipeFilter2, a RecipeCategory or a List&lt;RecipeCategory&gt; held here
  /// and applies no value test for other types. It reads this in place of SingleValue whenever
  /// UseSearchCookbooks is set.
  /// </summary>
  public object MultiValue
  { get => multiValue;
    set => multiValue = value;
  }

  /// <summary>
  /// Besides serving as the value filter when UseSearchCookbooks is off, this is also read by the
  /// trash check in Evaluate and by Comparer whichever way that flag is set.
  /// </summary>
  public object SingleValue
  { get => singleValue;
    set => singleValue = value;
  }

  /// <summary>
  /// When set, Evaluate tests group membership instead of the trash rule and skips both the value
  /// filter and the cookbook restriction.
  /// </summary>
  public Group2 Criteria
  { get => criteria;
    set => criteria = value;
  }

  public SortOrder2 Sort
  { get => sort;
    set => sort = value;
  }

  /// <summary>
  /// Setting the key builds a fresh SortOrder2, so the direction resets to that key's default. For
  /// example, with Sort at Rating descending, assigning Rating again leaves it ascending.
  /// </summary>
  public RecipeSortKey SortField
  { get => Sort.Field;
    set => Sort = new SortOrder2( value );
  }

  public bool IsStrict
  { get => isStrict;
    set => isStrict = value;
  }

  /// <summary>
  /// Only consulted when the active value is a List&lt;RecipeCategory&gt;. True, the default,
  /// requires every listed category; false requires any one of them.
  /// </summary>
  public bool MatchAllCategories
  { get => matchAllCategories;
    set => matchAllCategories = value;
  }

  public Cookbook? Cookbook
  { get => cookbook;
    set => cookbook = value;
  }

  private string searchText = "";
  private List<ShoppingField> searchFields;
  private bool useSearchCookbooks;
  /// <summary>
  /// Both values start at All, which no case in Evaluate tests, so a new filter has no type or
  /// category restriction.
  /// </summary>
  private object multiValue = RecipeFilter2.All;
  private object singleValue = RecipeFilter2.All;
  private Group2 criteria;
  private SortOrder2 sort = new SortOrder2( RecipeSortKey.Name );
  private bool isStrict;
  private bool matchAllCategories = true;
  private Cookbook? cookbook;

  /// <summary>
  /// Missing arguments are filled from CookbookManager's current cookbook and from
  /// ColumnSelection.LoadSelectedColumns, read once at construction.
  /// </summary>
  public RecipeFilter3( Cookbook? cookbook = null, List<ShoppingField> categories = null )
  { Cookbook = cookbook ?? CookbookManager.Instance.GetCurrentCookbook();
    SearchFields = categories ?? ColumnSelection.LoadSelectedColumns();
  }

  public List<Cookbook> SearchCookbooks { get => searchCookbooks; set => searchCookbooks = value; }
    private List<Cookbook> searchCookbooks = new();

  /// <summary>
  /// The list applies only when the flag is on and the list has entries; an empty list counts as no
  /// selection.
  /// </summary>
  public bool HasSearchCookbooks => UseSearchCookbooks && SearchCookbooks != null && SearchCookbooks.Count > 0;

  /// <summary>
  /// Null or empty gives the all-cookbooks label, a single book gives its DisplayName, and two or
  /// more give a count label such as NumCookbooks(3).
  /// </summary>
  public static string GetCookbookLabel( List<Cookbook> books )
  { if( books == null || books.Count == 0 ) return Strings.AllCookbooks;
    if( books.Count == 1 ) return books[0].DisplayName;
    return Strings.NumCookbooks( books.Count );
  }

  /// <summary>
  /// When true, Evaluate skips the cookbook check entirely.
  /// </summary>
  public bool AllCookbooks { get => allCookbooks; set => allCookbooks = value; }
    private bool allCookbooks;

  /// <summary>
  /// A null or empty list imposes no restriction. A default cookbook matches a null uid and any
  /// other book matches by Uid, so the list [default, B] accepts only uids null and B.
  /// </summary>
  public static bool MatchesCookbook( List<Cookbook> cookbooks, string uid )
  { if( cookbooks == null || cookbooks.Count == 0 ) return true;
    return cookbooks.Any( book => book.IsDefault ? uid == null : book.Uid == uid );
  }

  /// <summary>
  /// Returns null when there are no cookbooks. Otherwise it returns text built from lookup strings
  /// and adds one entry to parameters per non-default book, overwriting any existing entry with the
  /// same key.
  /// </summary>
  public static string BuildCookbookQuery( List<Cookbook> cookbooks, Dictionary<string, object> parameters, string param )
  {
    if( cookbooks == null || cookbooks.Count == 0 ) return null;

    var parts = new List<string>();
    var specific = cookbooks.Where( book => !book.IsDefault ).ToList();
    if( specific.Count > 0 )
    { var placeholders = new List<string>();
      // Names are param plus the index: with param "p" and two specific books, keys p0 and p1
      // receive their Uids and the placeholders reference the same names.
      for( var i = 0; i < specific.Count; i++ )
      { placeholders.Add( ResourceStrings.Lookup( 22812 ) + param + i.ToString() );
        parameters[param + i.ToString()] = specific[i].Uid;
      }

      parts.Add( ResourceStrings.Lookup( 22991 ) + string.Join( ResourceStrings.Lookup( 23029 ), placeholders ) + ResourceStrings.Lookup( 23024 ) );
    }

    // If any default book is present, one fixed part with no parameter is added.
    if( cookbooks.Any( book => book.IsDefault ) ) parts.Add( ResourceStrings.Lookup( 23022 ) );

    // Each part is wrapped in the same fixed prefix and suffix, and the parts are joined by one
    // separator. With only default books the result is that single wrapped part.
    return string.Join( ResourceStrings.Lookup( 22458 ), parts.Select( part => ResourceStrings.Lookup( 21165 ) + part + ResourceStrings.Lookup( 21154 ) ) );
  }

  /// <summary>
  /// True when strict mode is on, or when there is search text, or when Criteria is unset and the
  /// active value (MultiValue with UseSearchCookbooks, else SingleValue) equals Hard. The static
  /// object.Equals compares the boxed enum by value.
  /// </summary>
  public bool HasSearchCriteria => IsStrict || ( Criteria == null && Equals( UseSearchCookbooks ? MultiValue : SingleValue, RecipeFilter2.Hard ) ) || !string.IsNullOrEmpty( SearchText );

  /// <summary>
  /// Applies the tests in a fixed order and rejects on the first failure: status, then group or
  /// trash state, pinning, the type or category value, search text and finally cookbook.
  /// </summary>
  public override bool Evaluate( object o )
  {
    // An argument that is not a Recipe4 throws InvalidCastException here.
    var recipe = (Recipe4)o;
    if( recipe.Status == ResourceStrings.Lookup( 22438 ) ) return false;

    if( Criteria != null )
    { if( ! Stores.MealGroupService.IsRecipeInGroup( recipe, Criteria ) ) return false;
    }
    else
    { var val = SingleValue;
      if( val is RecipeFilter2 typ && typ == RecipeFilter2.Favorite )
      { if( ! recipe.InTrash ) return false;
      }
      else
      { if( recipe.InTrash ) return false;
      }
    }

    // Strict mode keeps only pinned recipes.
    if( IsStrict && ! recipe.IsPinned ) return false;

    var x = UseSearchCookbooks ? MultiValue : SingleValue;
    // Criteria has already decided membership, so the value filter is neutralised by forcing All,
    // which no case in the switch tests.
    if( Criteria != null ) x = RecipeFilter2.All;
    if( x is RecipeFilter2 tx )
    {
      switch( tx )
      {
        case RecipeFilter2.Hard:
          if( ! recipe.OnFavorites ) return false;
          break;
        case RecipeFilter2.Quick:
          // Quick keeps only recipes with no categories; All and values not listed in the switch
          // pass without a test.
          if( Stores.MealGroupService.GetRecipeCategories( recipe ).ToList().Count > 0 ) return false;
          break;
      }
    }
    else if( x is RecipeCategory category )
    { if( ! Stores.MealGroupService.GetRecipeCategories( recipe ).ToList().Contains( category.Uid ) ) return false; }
    else if( x is List<RecipeCategory> list )
    {
      var cat = Stores.MealGroupService.GetRecipeCategories( recipe ).ToList();
      // Intersect yields distinct ids. With list [A, B] and recipe categories [A, C] the overlap
      // is 1, so match-all rejects (1 ≠ 2) while match-any keeps the recipe. An empty list passes
      // match-all and fails match-any.
      if( MatchAllCategories )
      { if( list.Select( v => v.Uid ).Intersect( cat ).Count() != list.Count ) return false; }
      else
      { if( list.Select( v => v.Uid ).Intersect( cat ).Count() == 0 ) return false; }
    }

    if( !string.IsNullOrEmpty( SearchText ) )
    {
      // If the tokenizer yields no terms, no text test is made.
      var searches = SearchTokenizer.SplitSearchTerms( SearchText );
      if( searches.Count > 0 )
      {
        // With no configured fields, the search falls back to the recipe name.
        var categories = SearchFields.Count > 0 ? SearchFields : new List<ShoppingField>
        { ShoppingField.Name
        };

        // Each field value is normalised once per recipe. Every term must then appear as a
        // sequence in at least one field, so terms combine with AND and fields with OR.
        var parentCats = categories.Select( rec => SearchTokenizer.NormalizeWords( ColumnExtensions.ValueOf( rec, recipe ) ) ).ToList();
        foreach( var ss in searches )
        { var search = SearchTokenizer.NormalizeWords( ss );
          if( ! parentCats.Any( cats => SearchTokenizer.ContainsSequence( cats, search ) ) ) return false;
        }
      }
    }

    // Search cookbooks are checked with MatchesCookbook. Otherwise a default cookbook admits only
    // recipes with a null CookbookUid, and any other cookbook requires an exact uid match.
    if( Criteria == null && !AllCookbooks )
    {
      if( UseSearchCookbooks )
      { if( ! MatchesCookbook( SearchCookbooks, recipe.CookbookUid ) ) return false; }
      else if( Cookbook.IsDefault )
      { if( recipe.CookbookUid != null ) return false; }
      else if( Cookbook.Uid != recipe.CookbookUid ) return false;
    }

    return true;
  }

  /// <summary>
  /// The Easy and Medium values in SingleValue take precedence over Sort, ordering by Created or by
  /// Rating with the flag false and no tie-breaker.
  /// </summary>
  public override IComparer<object> Comparer
  {
    get
    {
      var val = SingleValue;
      if( val is RecipeFilter2 typ )
      { if( typ == RecipeFilter2.Easy ) return new DateSortComparer<Recipe4>( recipe => recipe.Created, false );
        if( typ == RecipeFilter2.Medium ) return new LongSortComparer<Recipe4>( recipe => recipe.Rating, false );
      }

      // Every key except Name adds a Name comparer as tie-breaker, always built with true whatever
      // desc is.
      var desc = Sort.Descending;
      switch( Sort.Field )
      {
        case RecipeSortKey.Name:
          return new StringSortComparer<Recipe4>( recipe => recipe.Name, desc );
        case RecipeSortKey.Difficulty:
          return new CompositeSortComparer( new IComparer<object>[] { new DateSortComparer<Recipe4>( recipe => recipe.Created, desc ), new StringSortComparer<Recipe4>( recipe => recipe.Name, true ) } );
        case RecipeSortKey.Rating:
          return new CompositeSortComparer( new IComparer<object>[] { new LongSortComparer<Recipe4>( recipe => recipe.Rating, desc ), new StringSortComparer<Recipe4>( recipe => recipe.Name, true ) } );
        case RecipeSortKey.CookTime:
          // Missing numbers are replaced by MinValue, so recipes without a value are grouped
          // together at one end of the order.
          return new CompositeSortComparer( new IComparer<object>[] { new LongSortComparer<Recipe4>( recipe => recipe.PrepMinutes.GetValueOrDefault( long.MinValue ), desc ), new StringSortComparer<Recipe4>( recipe => recipe.Name, true ) } );
        case RecipeSortKey.PrepTime:
          return new CompositeSortComparer( new IComparer<object>[] { new LongSortComparer<Recipe4>( recipe => recipe.CookMinutes.GetValueOrDefault( long.MinValue ), desc ), new StringSortComparer<Recipe4>( recipe => recipe.Name, true ) } );
        case RecipeSortKey.TotalTime:
          return new CompositeSortComparer( new IComparer<object>[] { new LongSortComparer<Recipe4>( recipe => recipe.TotalMinutes.GetValueOrDefault( long.MinValue ), desc ), new StringSortComparer<Recipe4>( recipe => recipe.Name, true ) } );
        case RecipeSortKey.Servings:
          return new CompositeSortComparer( new IComparer<object>[] { new DoubleSortComparer<Recipe4>( recipe => recipe.ServingsMin.GetValueOrDefault( double.MinValue ), desc ), new StringSortComparer<Recipe4>( recipe => recipe.Name, true ) } );
      } 

      // Keys not handled by the switch return null here.
      return null!;
    }
  }
}
//------------------------------------------------------------------------
public class OrderedItemFilter : EntityFilter
{ public override bool Evaluate( object o ) => ((SavedSearch)o).Status != ResourceStrings.Lookup( 21769 );

  /// <summary>
  /// Orders by OrderFlag and then by Name, with both comparers built with true. Evaluate hides
  /// items whose Status equals one fixed string.
  /// </summary>
  public override IComparer<object> Comparer =>
    new CompositeSortComparer
    ( new IComparer<object>[]
      { new LongSortComparer<SavedSearch>( search => search.OrderFlag, true )
      , new StringSortComparer<SavedSearch>( search => search.Name, true )
      }
    );
}
//------------------------------------------------------------------------
public static class SearchFieldExtensions
{ public static string GetTitle( this LinkKind state )
  { switch( state )
    { case LinkKind.       Id: return Strings.SendSuccessText;
      case LinkKind.    Title: return Strings.Title;
      case LinkKind.      Url: return Strings.SubtitleLabelText;
      // Any LinkKind other than Id, Title and Url returns null.
      default: return null;
    }
  }
}
//------------------------------------------------------------------------
public class TextFilter : EntityFilter
{
  public string SearchText
  { get => searchText;
    set => searchText = value;
  }

  /// <summary>
  /// Field only chooses the sort order in Comparer; Evaluate always searches both Title and Url.
  /// </summary>
  public LinkKind Field
  { get => field;
    set => field = value;
  }

  /// <summary>
  /// Null or whitespace-only SearchText keeps every bookmark that passes the status check.
  /// Otherwise the trimmed text must occur in Title or, failing that, in Url.
  /// </summary>
  public override bool Evaluate( object o )
  {
    var bookmark = (Bookmark)o;
    if( bookmark.Status == ResourceStrings.Lookup( 21801 ) ) return false;

    if( ! String.IsNullOrWhiteSpace( SearchText ) )
    { var search = SearchText.Trim();
      if( ! ContainsText( bookmark.Title, search ) )
      { if( ! ContainsText( bookmark.Url, search ) )
        { return false;
        }
      }
    }

    return true;
  }

  /// <summary>
  /// The match ignores case under the current culture, and a null value never matches.
  /// </summary>
  private static bool ContainsText( string value, string search )
    => value != null && value.IndexOf( search, StringComparison.CurrentCultureIgnoreCase ) >= 0;

  private string searchText;
  private LinkKind field;

  /// <summary>
  /// Each read creates a new comparer that captures Field as it is at that moment.
  /// </summary>
  public override IComparer<object> Comparer => new FieldComparer( Field );

  /// <summary>
  /// Orders bookmarks by the chosen key, then by Title, then by Id, so two bookmarks compare equal
  /// only when their Ids also compare equal.
  /// </summary>
  public class FieldComparer : IComparer<object>
  { private readonly LinkKind type;
    /// <summary>
    /// Defaults to Id, which, like any key other than Title and Url, sorts by OrderFlag.
    /// </summary>
    public FieldComparer( LinkKind type = LinkKind.Id ) { this.type = type;}

    public int Compare( object x, object y )
    { var a = x as Bookmark;
      var b = y as Bookmark;

      int result;
      switch( type )
      {
        case LinkKind.Title: result = Compare( a.Title, b.Title ); break;
        case LinkKind.Url: result = Compare( a.Url, b.Url ); break;
        default: result = a.OrderFlag.CompareTo( b.OrderFlag ); break;
      }
      // Ties fall back to Title: two bookmarks with OrderFlag 2 titled "apple" and "Banana" sort
      // "apple" first because case is ignored. For the Title key this repeats the same comparison
      // before Id decides.
      if( result == 0 ) result = Compare( a.Title, b.Title );
      if( result != 0 ) return result;

      return a.Id.CompareTo( b.Id );
    }

    /// <summary>
    /// Null strings compare as empty, so a bookmark without a title sorts together with those whose
    /// title is empty.
    /// </summary>
    private static int Compare( string a, string b ) =>
      string.Compare( a ?? "", b ?? "", StringComparison.CurrentCultureIgnoreCase );
  }
}
//------------------------------------------------------------------------
