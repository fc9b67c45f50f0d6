/*
 * Filters and orderings for several entity lists in a recipe and grocery program, plus the labels
 * that go with them. Each EntityFilter subclass casts the incoming object to one entity type in
 * Evaluate, rejects items whose Status equals a looked-up resource string, then applies its own
 * criteria. The same class builds a fresh composite comparer from its selected sort field each
 * time Comparer is read. The static label classes map enum values to display strings and hold
 * option lists with matching Titles arrays, and ColumnExtensions and ColumnSelection turn stored
 * column keys into ShoppingField values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Recipes
{
	public static class GroupByLabels
	{
		/// <summary>
		/// Returns null for any value outside the three handled cases, including Weekly's
		/// neighbours added later.
		/// </summary>
		public static string GetTitle(this ReminderRepeat value)
		{
			switch (value)
			{
			case ReminderRepeat.Never:
				return Strings.ImageFormatText;
			case ReminderRepeat.Daily:
				return Strings.ImageQualityText;
			case ReminderRepeat.Weekly:
				return Strings.ImageSizeText;
			default:
				return null;
			}
		}

		/// <summary>
		/// Must stay above Titles: static initializers run in textual order, so Titles would
		/// otherwise call Select on a null list and throw during type initialization.
		/// </summary>
		public static List<ReminderRepeat> GroupByOptions = new List<ReminderRepeat> { ReminderRepeat.Never, ReminderRepeat.Daily };

		/// <summary>
		/// Index-aligned with GroupByOptions, so Titles[i] labels GroupByOptions[i]; it is computed
		/// once, when the type is first used.
		/// </summary>
		public static string[] Titles = GroupByOptions.Select(GetTitle).ToArray();
	}

	public static class SortByLabels
	{
		public static string GetTitle(this RepositoryBase value)
		{
			switch (value)
			{
			case RepositoryBase.Metric:
				return Strings.ImageCountText;
			case RepositoryBase.Imperial:
				return Strings.ImageSizeText;
			default:
				return null;
			}
		}

		public static List<RepositoryBase> SortByOptions = new List<RepositoryBase> { RepositoryBase.Metric, RepositoryBase.Imperial };

		/// <summary>
		/// Built once from SortByOptions, which must be declared first; Titles[i] labels
		/// SortByOptions[i].
		/// </summary>
		public static string[] Titles = SortByOptions.Select(GetTitle).ToArray();
	}

	public class IngredientFilter : EntityFilter
	{
		private RepositoryBase sort;
		private ConflictPolicy presence;
		private ReminderRepeat groupBy;
		private string category;
		/// <summary>
		/// Each new filter asks the grocery service for its default list at construction, so
		/// Evaluate compares against that list until Unit is reassigned.
		/// </summary>
		private ItemList unit = GroceryService.Instance.GetDefaultList();
		private string search = "";
		private bool negated;

		public RepositoryBase Sort
		{
			get
			{
				return sort;
			}
			set
			{
				sort = value;
			}
		}

		public ConflictPolicy Presence
		{
			get
			{
				return presence;
			}
			set
			{
				presence = value;
			}
		}

		public ReminderRepeat GroupBy
		{
			get
			{
				return groupBy;
			}
			set
			{
				groupBy = value;
			}
		}

		public string Category
		{
			get
			{
				return category;
			}
			set
			{
				category = value;
			}
		}

		public ItemList Unit
		{
			get
			{
				return unit;
			}
			set
			{
				unit = value;
			}
		}

		public string Search
		{
			get
			{
				return search;
			}
			set
			{
				search = value;
			}
		}

		public bool Negated
		{
			get
			{
				return negated;
			}
			set
			{
				negated = value;
			}
		}

		/// <summary>
		/// Checks run in a fixed order and the first failing one rejects the item. A non-RecipeItem
		/// argument throws InvalidCastException at the cast.
		/// </summary>
		public override bool Evaluate(object item)
		{
			RecipeItem recipeItem = (RecipeItem)item;
			if (recipeItem.Status == ResourceStrings.Lookup(23910))
			{
				return false;
			}
			// KeepRemote keeps only purchased items and Merge keeps only unpurchased ones. Any
			// other Presence value skips this check.
			switch (Presence)
			{
			case ConflictPolicy.KeepRemote:
				if (!recipeItem.Purchased)
				{
					return false;
				}
				break;
			case ConflictPolicy.Merge:
				if (recipeItem.Purchased)
				{
					return false;
				}
				break;
			}
			// Daily keeps only items with no recipe name, and Weekly keeps only items whose
			// RecipeName equals Category exactly, case-sensitive. Never adds no restriction.
			switch (GroupBy)
			{
			case ReminderRepeat.Daily:
				if (!string.IsNullOrEmpty(recipeItem.RecipeName))
				{
					return false;
				}
				break;
			case ReminderRepeat.Weekly:
				if (recipeItem.RecipeName != Category)
				{
					return false;
				}
				break;
			}
			// Unit must be non-null here, or reading Uid throws.
			if (recipeItem.ListUid != Unit.Uid)
			{
				return false;
			}
			// An empty or null Search disables text matching. Otherwise the item passes if either
			// Ingredient or Instruction contains it.
			if (!string.IsNullOrEmpty(Search) && !Matches(recipeItem.Ingredient) && !Matches(recipeItem.Instruction))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Case-insensitive ordinal substring test, so Search "egg" matches "Eggplant". A null text
		/// never matches.
		/// </summary>
		private bool Matches(string text)
		{
			if (text != null)
			{
				return text.IndexOf(Search, StringComparison.OrdinalIgnoreCase) != -1;
			}
			return false;
		}

		/// <summary>
		/// Key selectors accept a RecipeItem or an IngredientGroup2 of them; a group is ranked by
		/// its first member, and Members.First() throws on an empty group. Other objects get 0 or
		/// "". Unhandled Sort values yield null.
		/// </summary>
		public override IComparer<object> Comparer
		{
			get
			{
				switch (Sort)
				{
				case RepositoryBase.Metric:
					// Keys in order: aisle order flag, then ingredient, then name, each used only
					// to break ties in the one before.
					return new CompositeSortComparer(new LongSortComparer<object>((object x) => ((x as RecipeItem != null) ? (x as RecipeItem).AisleOrderFlag : ((x as IngredientGroup2<RecipeItem> != null) ? ((IngredientGroup2<RecipeItem>)x).Members.First().AisleOrderFlag : 0)), true), new StringSortComparer<object>((object x) => ((x as RecipeItem != null) ? (x as RecipeItem).Ingredient : ((x as IngredientGroup2<RecipeItem> != null) ? ((IngredientGroup2<RecipeItem>)x).Members.First().Ingredient : "")), true), new StringSortComparer<object>((object x) => ((x as RecipeItem != null) ? (x as RecipeItem).Name : ((x as IngredientGroup2<RecipeItem> != null) ? ((IngredientGroup2<RecipeItem>)x).Members.First().Name : "")), true));
				case RepositoryBase.Imperial:
					// Keys in order: recipe name, then ingredient, then name.
					return new CompositeSortComparer(new StringSortComparer<object>((object x) => ((x as RecipeItem != null) ? (x as RecipeItem).RecipeName : ((x as IngredientGroup2<RecipeItem> != null) ? ((IngredientGroup2<RecipeItem>)x).Members.First().RecipeName : "")), true), new StringSortComparer<object>((object x) => ((x as RecipeItem != null) ? (x as RecipeItem).Ingredient : ((x as IngredientGroup2<RecipeItem> != null) ? ((IngredientGroup2<RecipeItem>)x).Members.First().Ingredient : "")), true), new StringSortComparer<object>((object x) => ((x as RecipeItem != null) ? (x as RecipeItem).Name : ((x as IngredientGroup2<RecipeItem> != null) ? ((IngredientGroup2<RecipeItem>)x).Members.First().Name : "")), true));
				default:
					return null;
				}
			}
		}
	}

	public class ItemOrderFilter : EntityFilter
	{
		public override bool Evaluate(object item)
		{
			if (((Aisle)item).Status == ResourceStrings.Lookup(28005))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Compares items as Aisle by OrderFlag alone, so items with equal flags tie.
		/// </summary>
		public override IComparer<object> Comparer => new LongSortComparer<Aisle>((Aisle x) => x.OrderFlag, true);
	}

	public static class SortFieldLabels
	{
		public static string GetTitle(this EntityRepository value)
		{
			switch (value)
			{
			case EntityRepository.Name:
				return Strings.Name;
			case EntityRepository.Id:
				return Strings.SendSuccessText;
			default:
				return null;
			}
		}
	}

	public class SortFieldFilter : EntityFilter
	{
		private EntityRepository field;

		public EntityRepository Field
		{
			get
			{
				return field;
			}
			set
			{
				field = value;
			}
		}

		public override bool Evaluate(object item)
		{
			if (((ItemList)item).Status == ResourceStrings.Lookup(26272))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Name sorts by name with OrderFlag breaking ties, and Id reverses that order. Any other
		/// Field gives null.
		/// </summary>
		public override IComparer<object> Comparer
		{
			get
			{
				switch (Field)
				{
				case EntityRepository.Name:
					return new CompositeSortComparer(new StringSortComparer<ItemList>((ItemList x) => x.Name, true), new LongSortComparer<ItemList>((ItemList x) => x.OrderFlag, true));
				case EntityRepository.Id:
					return new CompositeSortComparer(new LongSortComparer<ItemList>((ItemList x) => x.OrderFlag, true), new StringSortComparer<ItemList>((ItemList x) => x.Name, true));
				default:
					return null;
				}
			}
		}
	}

	public class DateRangeFilter : EntityFilter
	{
		private DateTime from;

		private DateTime to;

		public DateTime From
		{
			get
			{
				return from;
			}
			set
			{
				from = value;
			}
		}

		public DateTime To
		{
			get
			{
				return to;
			}
			set
			{
				to = value;
			}
		}

		/// <summary>
		/// Both bounds are inclusive and compare full date-time values. Unset From and To default
		/// to DateTime.MinValue, so an unset From admits every date, while an unset To rejects
		/// everything after MinValue. A null Date throws at .Value.
		/// </summary>
		public override bool Evaluate(object item)
		{
			MealPlanEntry entry = (MealPlanEntry)item;
			if (entry.Status == ResourceStrings.Lookup(23812))
			{
				return false;
			}
			if (entry.Date.Value < From)
			{
				return false;
			}
			if (entry.Date.Value > To)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Keys in order: date, then the order flag of the category CategoryRegistry resolves for
		/// the entry, then the entry's own OrderFlag.
		/// </summary>
		public override IComparer<object> Comparer => new CompositeSortComparer(new DateSortComparer<MealPlanEntry>((MealPlanEntry x) => x.Date, true), new LongSortComparer<MealPlanEntry>((MealPlanEntry x) => CategoryRegistry.Instance.ResolveCategory(x).OrderFlag, true), new LongSortComparer<MealPlanEntry>((MealPlanEntry x) => x.OrderFlag, true));
	}

	public class AisleOrderFilter : EntityFilter
	{
		public override bool Evaluate(object item)
		{
			if (((ApiResponse)item).Status == ResourceStrings.Lookup(24024))
			{
				return false;
			}
			return true;
		}

		public override IComparer<object> Comparer => new LongSortComparer<ApiResponse>((ApiResponse x) => x.OrderFlag, true);
	}

	public class StoreFilter : EntityFilter
	{
		private MealPlan store;

		public MealPlan Store
		{
			get
			{
				return store;
			}
			set
			{
				store = value;
			}
		}

		/// <summary>
		/// Store must be set before use, since its Uid is read for every item that passes the
		/// status check.
		/// </summary>
		public override bool Evaluate(object item)
		{
			MealPlanEntry2 entry = (MealPlanEntry2)item;
			if (entry.Status == ResourceStrings.Lookup(23848))
			{
				return false;
			}
			if (entry.MenuUid != Store.Uid)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// A category that resolves to null is ranked with order flag 0, grouping it with
		/// categories whose flag is 0.
		/// </summary>
		public override IComparer<object> Comparer => new CompositeSortComparer(new LongSortComparer<MealPlanEntry2>((MealPlanEntry2 x) => CategoryRegistry.Instance.ResolveCategory(x)?.OrderFlag ?? 0, true), new LongSortComparer<MealPlanEntry2>((MealPlanEntry2 x) => x.OrderFlag, true));
	}

	public static class ColumnLabels
	{
		public static string GetTitle(this CollectionSortKey value)
		{
			switch (value)
			{
			case CollectionSortKey.Name:
				return Strings.Name;
			case CollectionSortKey.Id:
				return Strings.SendSuccessText;
			default:
				return null;
			}
		}
	}

	public class ColumnFilter : EntityFilter
	{
		private CollectionSortKey field;

		public CollectionSortKey Field
		{
			get
			{
				return field;
			}
			set
			{
				field = value;
			}
		}

		public override bool Evaluate(object item)
		{
			if (((Aisle2)item).Status == ResourceStrings.Lookup(23840))
			{
				return false;
			}
			return true;
		}

		public override IComparer<object> Comparer
		{
			get
			{
				switch (Field)
				{
				case CollectionSortKey.Name:
					// Name first with OrderFlag for ties; the Id case below swaps the two keys.
					return new CompositeSortComparer(new StringSortComparer<Aisle2>((Aisle2 x) => x.Name, true), new LongSortComparer<Aisle2>((Aisle2 x) => x.OrderFlag, true));
				case CollectionSortKey.Id:
					return new CompositeSortComparer(new LongSortComparer<Aisle2>((Aisle2 x) => x.OrderFlag, true), new StringSortComparer<Aisle2>((Aisle2 x) => x.Name, true));
				default:
					return null;
				}
			}
		}
	}

	public class DisplayNameFilter : EntityFilter
	{
		public override bool Evaluate(object item)
		{
			// The discarded cast still enforces the item type by throwing on anything that is not
			// a TimerEntry. Every TimerEntry passes, with no status check.
			_ = (TimerEntry)item;
			return true;
		}

		public override IComparer<object> Comparer => new StringSortComparer<TimerEntry>((TimerEntry x) => x.DisplayName, true);
	}

	public static class ViewLabels
	{
		public static string GetTitle(this CookbookSortKey value)
		{
			switch (value)
			{
			case CookbookSortKey.Name:
				return Strings.Name;
			case CookbookSortKey.Id:
				return Strings.SendSuccessText;
			default:
				return null;
			}
		}
	}

	public class ViewFilter : EntityFilter
	{
		private CookbookSortKey field;

		public CookbookSortKey Field
		{
			get
			{
				return field;
			}
			set
			{
				field = value;
			}
		}

		public override bool Evaluate(object item)
		{
			if (((MealPlan)item).Status == ResourceStrings.Lookup(24012))
			{
				return false;
			}
			return true;
		}

		public override IComparer<object> Comparer
		{
			get
			{
				switch (Field)
				{
				case CookbookSortKey.Name:
					// Name first with OrderFlag for ties; the Id case swaps the keys. Unhandled
					// Field values give null.
					return new CompositeSortComparer(new StringSortComparer<MealPlan>((MealPlan x) => x.Name, true), new LongSortComparer<MealPlan>((MealPlan x) => x.OrderFlag, true));
				case CookbookSortKey.Id:
					return new CompositeSortComparer(new LongSortComparer<MealPlan>((MealPlan x) => x.OrderFlag, true), new StringSortComparer<MealPlan>((MealPlan x) => x.Name, true));
				default:
					return null;
				}
			}
		}
	}

	public static class StockFieldLabels
	{
		public static string GetTitle(this StockStatus value)
		{
			switch (value)
			{
			case StockStatus.Available:
				return Strings.ImageCountText;
			case StockStatus.Low:
				return Strings.StockFullText;
			case StockStatus.Unavailable:
				return Strings.ExpirationDate;
			case StockStatus.InStock:
				return Strings.InStock;
			default:
				return null;
			}
		}
	}

	public class StockFilter : EntityFilter
	{
		/// <summary>
		/// Starts from the pantry service's selected location when the filter is constructed.
		/// </summary>
		private Aisle2 store = PantryService.Instance.GetSelectedLocation();
		private StockStatus field;
		private string search = "";
		private bool negated;

		public Aisle2 Store
		{
			get
			{
				return store;
			}
			set
			{
				store = value;
			}
		}

		public StockStatus Field
		{
			get
			{
				return field;
			}
			set
			{
				field = value;
			}
		}

		public string Search
		{
			get
			{
				return search;
			}
			set
			{
				search = value;
			}
		}

		public bool Negated
		{
			get
			{
				return negated;
			}
			set
			{
				negated = value;
			}
		}

		public override bool Evaluate(object item)
		{
			PantryItem pantryItem = (PantryItem)item;
			if (pantryItem.Status == ResourceStrings.Lookup(24004))
			{
				return false;
			}
			// With the default location selected, items with no LocationUid also pass. With any
			// other location, only an exact Uid match passes, so unassigned items are hidden.
			if (Store.IsDefault)
			{
				if (pantryItem.LocationUid != null && pantryItem.LocationUid != Store.Uid)
				{
					return false;
				}
			}
			else if (pantryItem.LocationUid != Store.Uid)
			{
				return false;
			}
			// Like the ingredient filter's search, but over Ingredient and Notes; an empty Search
			// keeps every item.
			if (!string.IsNullOrEmpty(Search) && !Matches(pantryItem.Ingredient) && !Matches(pantryItem.Notes))
			{
				return false;
			}
			return true;
		}

		private bool Matches(string text)
		{
			if (text != null)
			{
				return text.IndexOf(Search, StringComparison.OrdinalIgnoreCase) != -1;
			}
			return false;
		}

		public override IComparer<object> Comparer
		{
			get
			{
				switch (Field)
				{
				case StockStatus.Available:
					// Aisle order flag, then ingredient name.
					return new CompositeSortComparer(new LongSortComparer<PantryItem>((PantryItem x) => x.AisleOrderFlag, true), new StringSortComparer<PantryItem>((PantryItem x) => x.Ingredient, true));
				case StockStatus.Low:
					// Purchase date with its flag set to false, then ingredient name.
					return new CompositeSortComparer(new DateSortComparer<PantryItem>((PantryItem x) => x.PurchaseDate, false), new StringSortComparer<PantryItem>((PantryItem x) => x.Ingredient, true));
				case StockStatus.Unavailable:
					// HasExpiration, then expiration date, then ingredient name, so the date key
					// only orders items that tie on HasExpiration.
					return new CompositeSortComparer(new BoolSortComparer<PantryItem>((PantryItem x) => x.HasExpiration, false), new DateSortComparer<PantryItem>((PantryItem x) => x.ExpirationDate, true), new StringSortComparer<PantryItem>((PantryItem x) => x.Ingredient, true));
				case StockStatus.InStock:
					// Out-of-stock items come first, as the pantry screens group them; ties fall back to the
					// ingredient name.
					return new CompositeSortComparer(new BoolSortComparer<PantryItem>((PantryItem x) => x.InStock, true), new StringSortComparer<PantryItem>((PantryItem x) => x.Ingredient, true));
				default:
					return null;
				}
			}
		}
	}

	public static class ColumnExtensions
	{
		/// <summary>
		/// Unhandled values fall back to the same string as Name.
		/// </summary>
		public static string GetName(this ShoppingField value)
		{
			switch (value)
			{
			case ShoppingField.Name:
				return ResourceStrings.Lookup(24060);
			case ShoppingField.Image:
				return ResourceStrings.Lookup(23944);
			case ShoppingField.Description:
				return ResourceStrings.Lookup(23999);
			case ShoppingField.Servings:
				return ResourceStrings.Lookup(23986);
			case ShoppingField.Notes:
				return ResourceStrings.Lookup(23974);
			case ShoppingField.Source:
				return ResourceStrings.Lookup(23968);
			case ShoppingField.SourceUrl:
				return ResourceStrings.Lookup(23672);
			default:
				return ResourceStrings.Lookup(24060);
			}
		}

		/// <summary>
		/// Narrows by string length, and for length 10 by first character, before the exact,
		/// case-sensitive comparison. A looked-up string only matches in the branch for its own
		/// length, so changing one means moving its case. Null, unknown or mismatched text yields
		/// Name.
		/// </summary>
		public static ShoppingField Parse(string text)
		{
			if (text != null)
			{
				switch (text.Length)
				{
				case 10:
					switch (text[0])
					{
					case 'D':
						if (text == ResourceStrings.Lookup(106299))
						{
							return ShoppingField.Description;
						}
						break;
					case 'I':
						if (text == ResourceStrings.Lookup(106253))
						{
							return ShoppingField.Image;
						}
						break;
					}
					break;
				case 4:
					if (text == ResourceStrings.Lookup(25854))
					{
						return ShoppingField.Name;
					}
					break;
				case 11:
					if (text == ResourceStrings.Lookup(109757))
					{
						return ShoppingField.Servings;
					}
					break;
				case 5:
					if (text == ResourceStrings.Lookup(109745))
					{
						return ShoppingField.Notes;
					}
					break;
				case 6:
					if (text == ResourceStrings.Lookup(109739))
					{
						return ShoppingField.Source;
					}
					break;
				case 9:
					if (text == ResourceStrings.Lookup(109730))
					{
						return ShoppingField.SourceUrl;
					}
					break;
				}
			}
			return ShoppingField.Name;
		}

		/// <summary>
		/// Unlike GetName, an unhandled value gives null here.
		/// </summary>
		public static string KeyOf(this ShoppingField value)
		{
			switch (value)
			{
			case ShoppingField.Name:
				return ResourceStrings.Lookup(107414);
			case ShoppingField.Image:
				return ResourceStrings.Lookup(107411);
			case ShoppingField.Description:
				return ResourceStrings.Lookup(107399);
			case ShoppingField.Servings:
				return ResourceStrings.Lookup(107450);
			case ShoppingField.Notes:
				return ResourceStrings.Lookup(107438);
			case ShoppingField.Source:
				return ResourceStrings.Lookup(107432);
			case ShoppingField.SourceUrl:
				return ResourceStrings.Lookup(107427);
			default:
				return null;
			}
		}

		/// <summary>
		/// Reads one property of recipe per field; recipe must be non-null for every handled value.
		/// Unhandled values return null without touching recipe.
		/// </summary>
		public static string ValueOf(this ShoppingField value, Recipe4 recipe)
		{
			switch (value)
			{
			case ShoppingField.Name:
				return recipe.Name;
			case ShoppingField.Image:
				return recipe.Ingredients;
			case ShoppingField.Description:
				return recipe.Directions;
			case ShoppingField.Servings:
				return recipe.Description;
			case ShoppingField.Notes:
				return recipe.Notes;
			case ShoppingField.Source:
				return recipe.Source;
			case ShoppingField.SourceUrl:
				return recipe.SourceUrl;
			default:
				return null;
			}
		}

		/// <summary>
		/// Display title per field; unhandled values return null.
		/// </summary>
		public static string GetTitle(this ShoppingField value)
		{
			switch (value)
			{
			case ShoppingField.Name:
				return Strings.Name;
			case ShoppingField.Image:
				return Strings.NameLabelText;
			case ShoppingField.Description:
				return Strings.NamePlaceholderText;
			case ShoppingField.Servings:
				return Strings.ReheatText;
			case ShoppingField.Notes:
				return Strings.Notes;
			case ShoppingField.Source:
				return Strings.Source;
			case ShoppingField.SourceUrl:
				return Strings.SourceUrl;
			default:
				return null;
			}
		}
	}

	public static class ColumnSelection
	{
		/// <summary>
		/// A null or empty stored list falls back to a new list holding only Name. Each stored
		/// string goes through Parse, so unrecognised entries also become Name, and two of them
		/// give Name twice.
		/// </summary>
		public static List<ShoppingField> LoadSelectedColumns()
		{
			List<string> selected = AppSettings2.RecipeSearchContext2;
			if (selected == null)
			{
				return new List<ShoppingField> { ShoppingField.Name };
			}
			List<ShoppingField> list = selected.Select(ColumnExtensions.Parse).ToList();
			if (list.Count == 0)
			{
				return new List<ShoppingField> { ShoppingField.Name };
			}
			return list;
		}

		/// <summary>
		/// Must precede Titles; Titles[i] labels AllColumns[i].
		/// </summary>
		public static List<ShoppingField> AllColumns = new List<ShoppingField> { ShoppingField.Name, ShoppingField.Image, ShoppingField.Description, ShoppingField.Servings, ShoppingField.Notes, ShoppingField.Source, ShoppingField.SourceUrl };

		public static string[] Titles = AllColumns.Select(ColumnExtensions.GetTitle).ToArray();
	}
}
