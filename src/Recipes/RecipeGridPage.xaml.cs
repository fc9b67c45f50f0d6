/*
 * Code-behind for a recipe grid page. It restores and saves the grid's column layout and writes
 * committed inline edits and rating changes back to the stored recipe, publishing an
 * ItemAssignment after each save. It opens a recipe when a row is activated. It also replaces the
 * grid's built-in sorting with a three-state cycle that uses one descriptor per column. Those
 * descriptors order values through SortKey, which puts empty values first, then text, then
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

namespace Recipes;

/// <summary>
/// Interaction logic for RecipeGridPage.xaml
/// </summary>
public partial class RecipeGridPage : ViewBase {
	// Sort descriptors by column unique name
	internal static Dictionary<string, SortDescriptorBase> BuildSortDescriptors() {
		// Keys must match the columns' UniqueName, since GridView_Sorting looks each column up
		// here; a column missing from the map keeps the grid's default sorting.
		var lookup = new Dictionary<string, SortDescriptorBase>();

		lookup["Name"] = new SortDescriptor<Recipe4, string>() { SortingExpression = x => x.Name };
		// The Lists column orders by the prep time key and the Categories column by the cook time
		// key.
		lookup["Lists"] = new SortDescriptor<Recipe4, SortKey>() { SortingExpression = x => MakeSortKey(x.PrepTime) };
		lookup["Categories"] = new SortDescriptor<Recipe4, SortKey>() { SortingExpression = x => MakeSortKey(x.CookTime) };
		lookup["TotalTime"] = new SortDescriptor<Recipe4, SortKey>() { SortingExpression = x => MakeSortKey(x.TotalTime) };
		lookup["Servings"] = new SortDescriptor<Recipe4, SortKey>() { SortingExpression = x => MakeServingsSortKey(x) };
		// Difficulty sorts by rank, so easy < medium < hard, with blank or unrecognised values
		// ranked 0 ahead of them.
		lookup["Difficulty"] = new SortDescriptor<Recipe4, uint>() { SortingExpression = x => GetDifficultyUint(x) };
		lookup["Rating"] = new SortDescriptor<Recipe4, long>() { SortingExpression = x => x.Rating };
		lookup["Source"] = new SortDescriptor<Recipe4, string>() { SortingExpression = x => x.Source };
		lookup["Ingredients"] = new SortDescriptor<Recipe4, string>() { SortingExpression = x => x.Ingredients };
		lookup["CookbookName"] = new SortDescriptor<Recipe4, string>() { SortingExpression = x => x.CookbookName };
		lookup["Created"] = new SortDescriptor<Recipe4, DateTime?>() { SortingExpression = x => x.Created };

		return lookup;
	}

	/// <summary>
	/// Matches whole numbers, fractions and decimals such as 4, 1/2 or 2.5, as well as underscores;
	/// ParseServings deletes every match before parsing what is left.
	/// </summary>
	static readonly Regex servingsPattern = new(@"\d+(((/|\.)\d+)?)?|_", RegexOptions.IgnoreCase);
	/// <summary>
	/// Item list for the Rating column's combo box, assigned in ControlLoaded.
	/// </summary>
	List<string> CategoryRatingOptions = ["",
										  Strings.NoneValueText,
										  Strings.FirstValueText,
										  Strings.SecondValueText];

	/// <summary>
	/// One descriptor instance per column for this page; GridView_Sorting sets its SortDirection in
	/// place before adding it to the grid.
	/// </summary>
	private readonly Dictionary<string, SortDescriptorBase> gridSortByColumn = BuildSortDescriptors();

	public RecipeGridPage() {
		InitializeComponent();
		AutomationExtensions.SetAutomationId(RecipeGrid, ResourceStrings.Lookup(89175));
		GridViewExtensions.RefreshAutomationOnVisible(RecipeGrid);
	}

	protected override void ControlLoaded(object sender, RoutedEventArgs e) {
		base.ControlLoaded(sender, e);
		((GridViewComboBoxColumn)RecipeGrid.Columns["Rating"]).ItemsSource = CategoryRatingOptions;
		// Columns are restored on load, and widths are saved in WindowClosing under the same key.
		LayoutStateManager.Instance.RestoreGridColumns(LayoutStateManager.Key.RecipesGridViewState, RecipeGrid);
		RecipeGrid.KeyboardCommandProvider = new CustomKeyboardCommandProvider(RecipeGrid);

		// Copy and paste cells
		RecipeGrid.ClipboardCopyMode = GridViewClipboardCopyMode.Cells;
		RecipeGrid.ClipboardPasteMode = GridViewClipboardPasteMode.Cells;
	}

	protected override void WindowClosing(object sender, CancelEventArgs e) {
		base.WindowClosing(sender, e);
		LayoutStateManager.Instance.SaveColumnWidths(LayoutStateManager.Key.RecipesGridViewState, RecipeGrid);
	}


	// Save inline cell edits to the database
	void GridView_RowEditEnded(object sender, GridViewRowEditEndedEventArgs e) {
		// Skip saving while the collection is updating
		if(this.DataContext is RecipeListViewModel rv && rv.Collection.IsUpdatingSections) {
			return;
		}

		// Only handle Edit operations (not Insert for new rows)
		if(e.EditOperationType != GridViewEditOperationType.Edit) {
			return;
		}

		// Only process if the user committed the change (not cancelled with Escape)
		if(e.EditAction != GridViewEditAction.Commit) {
			return;
		}

		if(e.EditedItem is Recipe4 edited) {
			SaveRecipe(edited);
		}
	}

	// Save a recipe change to the database and notify listeners
	internal static void SaveRecipe(Recipe4 edited) {
		// Starts from the stored copy fetched by Id and copies over only the grid-editable fields,
		// so other stored fields such as Rating keep their stored values.
		Recipe4 recipeToSave = Stores.MealGroupService.GetById(edited.Id);

		recipeToSave.Name = edited.Name;
		recipeToSave.PrepTime = edited.PrepTime;
		recipeToSave.CookTime = edited.CookTime;
		recipeToSave.TotalTime = edited.TotalTime;
		recipeToSave.Servings = edited.Servings;
		recipeToSave.Difficulty = edited.Difficulty;
		recipeToSave.Source = edited.Source;

		recipeToSave.NormalizeTimes();

		Stores.MealGroupService.Save(recipeToSave, true);

		// Listeners receive the saved stored copy, not the grid's edited item.
		MessageBus.Instance.Publish(new ItemAssignment(recipeToSave, ListKind.Custom, true), typeof(Recipe4));
	}

	void GridView_RowActivated(object sender, RowEventArgs e) {
		if(DataContext is RecipeListViewModel rv && rv.IsTrashCategory) {
			UIElementExtensions.ShowMessage(this, Strings.ReleaseText, null);
			return;
		}

		if(e.Row.DataContext is Recipe4 recipe) {
			// We don't want cells to remain grayed out
			RecipeGrid.SelectedItems.Clear();
			if(RecipeGrid.CurrentCell != null)
				RecipeGrid.CurrentCell.IsCurrent = false;

			// When ParentHost is null nothing further happens; the returned task is not awaited.
			ParentHost?.ApplyRecipeAsync(recipe);
		}
	}

	void Rating_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
		// Disable changing the rating inside the trash view
		if(DataContext is RecipeListViewModel rv && rv.IsTrashCategory) {
			return;
		}

		// Only a change to a different value is saved, and the new value is cast to long, so 3.7
		// becomes 3.
		if(sender is DragReorderBehavior rating)
			if(rating.DataContext is Recipe4 recipe)
				if(e.OldValue != e.NewValue) {
					Recipe4 recipeToSave = Stores.MealGroupService.GetById(recipe.Id);
					recipeToSave.Rating = (long)e.NewValue;
					Stores.MealGroupService.Save(recipeToSave, true);

					MessageBus.Instance.Publish(new ItemAssignment(recipeToSave, ListKind.Custom, true), typeof(Recipe4));
				}
	}

	// Click in an empty area of a list commits cell editing and saves
	void GridView_PreviewMouseDown(object sender, RoutedEventArgs e) {
		// Only clicks whose target has no GridViewRowItem data context commit the edit; clicks on
		// rows keep the normal editing behaviour.
		if(RoutedEventArgsExtensions.GetDataContextOfType<GridViewRowItem>(e) == null) {
			// Commit any active cell edit and save changes
			if(RecipeGrid.CurrentCell != null && RecipeGrid.CurrentCell.IsInEditMode) {
				RecipeGrid.CurrentCell.CommitEdit();
			}
		}
	}

	// Cycles a list's sorting state: No sorting > Ascending > Descending > No sorting
	void GridView_Sorting(object sender, GridViewSortingEventArgs e) {
		// Sorting is permitted only for the recipe list
		if(e.DataControl.ItemsSource is not RecipeListModel)
			e.Cancel = true;
		else {
			// A column with no UniqueName or no entry in gridSortByColumn returns without
			// cancelling, so the grid's own sorting still runs.
			var key = e.Column.UniqueName;
			if(key == null || !gridSortByColumn.TryGetValue(key, out var descriptor))
				return;

			// Cancelling stops the built-in sort, so only the descriptor from the map is applied
			// below.
			e.Cancel = true;

			if(e.OldSortingState == SortingState.None)
				e.NewSortingState = SortingState.Ascending;
			else if(e.OldSortingState == SortingState.Ascending)
				e.NewSortingState = SortingState.Descending;
			else
				e.NewSortingState = SortingState.None; // Descending > No sorting

			// Clearing first means at most one column is sorted at a time; DeferRefresh batches
			// the clear and add into a single refresh.
			using(RecipeGrid.DeferRefresh()) {
				RecipeGrid.SortDescriptors.Clear();
				if(e.NewSortingState != SortingState.None) {
					descriptor.SortDirection = (e.NewSortingState == SortingState.Ascending) ? System.ComponentModel.ListSortDirection.Ascending : System.ComponentModel.ListSortDirection.Descending;
					RecipeGrid.SortDescriptors.Add(descriptor);
				}
			}
		}
	}

	public void ClearSorting() {
		RecipeGrid.SortDescriptors.Clear();
	}

	// Called from sort expressions. This method is without side effects.
	internal static uint GetDifficultyUint(Recipe4 recipe) {
		// Trimming and lower-casing first means " Medium " maps to 2; anything other than easy,
		// medium or hard maps to 0.
		var difficulty = recipe.Difficulty?.Trim().ToLower();
		if(string.IsNullOrWhiteSpace(difficulty) || !difficulty.HasContent())
			return 0;

		return difficulty switch {
			"easy" => 1,
			"medium" => 2,
			"hard" => 3,
			_ => 0,
		};
	}

	// Null when the servings can't be parsed
	// Called from sort expressions. This method is without side effects.
	static double? ParseServings(Recipe4 recipe) {
		// For "4 people" the pattern removal leaves "people", which is passed to
		// RewriteMethodBody; the result is the parsed ingredient quantity as a double, or null
		// when the ingredient or its quantity is null.
		var servings = recipe.Servings?.Trim();

		if(!servings.HasContent())
			return null;

		servings = servingsPattern.Replace(servings, "").Trim();

		var result = MethodBodyRewriter.Instance.RewriteMethodBody(servings, true);

		return result.Ingredient?.Quantity?.ToDouble();
	}

	internal static SortKey MakeSortKey(string text) {
		double value = StringExtensions.ParseDoubleOrDefault(text);
		// A negative parsed value counts as no number, so the key falls back to comparing the
		// trimmed text.
		double? number = value >= 0d ? value : null;
		return SortKey.Create(text, number);
	}

	internal static SortKey MakeServingsSortKey(Recipe4 recipe) {
		return SortKey.Create(recipe.Servings, ParseServings(recipe));
	}

	/// <summary>
	/// Ordering key that keeps mixed cell content sortable: kind is compared first, so empty &lt;
	/// text &lt; number; two text keys then compare by current culture ignoring case, and two
	/// number keys by value.
	/// </summary>
	internal readonly struct SortKey : IComparable<SortKey>, IComparable {
		const int KindEmpty = 0;
		const int KindText = 1;
		const int KindNumber = 2;

		readonly int kind;
		readonly string text;
		readonly double number;

		private SortKey(int kind, string text, double number) {
			this.kind = kind;
			this.text = text;
			this.number = number;
		}

		public static SortKey Create(string text, double? number) {
			// Text without content gives an empty key even when a number is passed; otherwise
			// Create("30", 30) gives a number key and Create(" abc ", null) gives the text key
			// "abc".
			if(!text.HasContent()) {
				return new(KindEmpty, null, 0);
			}

			if(number != null) {
				var value = number.GetValueOrDefault();
				return new(KindNumber, null, value);
			}

			return new(KindText, text.Trim(), 0);
		}

		public int CompareTo(SortKey other) {
			if(kind != other.kind)
				return kind.CompareTo(other.kind);

			if(kind == KindText)
				return StringComparer.CurrentCultureIgnoreCase.Compare(this.text, other.text);

			return number.CompareTo(other.number);
		}

		public int CompareTo(object other)
			=> CompareTo((SortKey)other);
	}
}
