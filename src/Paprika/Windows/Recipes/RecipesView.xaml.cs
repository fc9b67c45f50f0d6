/*
 * Code-behind for the recipe browser, which shows one recipe collection in a list, an image list
 * or a grid and keeps the chosen layout in AppSettings2. ControlLoaded wires a single shared
 * context menu and drag handlers to all three controls. Each menu command reads the recipes
 * through GetSelectedRecipes or GetSelectedRecipe, which use CurrentViewMode to pick the control.
 * Search, category, sort and field changes update viewModel.QuerySettings, refresh the summary
 * labels and call Fetch. Trash moves, restores and deletions run on worker tasks and publish
 * ItemAssignment messages.
 */
using System;
using System.Linq;
using Telerik.Windows.Controls.GridView;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.DragDrop;
using Paprika.Shared.Database.Queries;
using Paprika.Shared.Models;
using Paprika.Windows.Base;
using Paprika.Windows.Billing;
using Paprika.Windows.Categories;
using Paprika.Windows.Dialogs;
using Paprika.Windows.Groceries;
using Paprika.Windows.Meals;
using Recipes;
using Strings = Paprika.Localization.Strings;

namespace Paprika.Windows.Recipes
{
	public partial class RecipesView
	{
		/// <summary>
		/// Decides which of the three controls is visible and which control the selection helpers
		/// read from.
		/// </summary>
		private RecipesViewMode CurrentViewMode;
		private RadContextMenu MenuContext;
		/// <summary>
		/// True only when the single filter value is RecipeFilter2.Favorite. In that state the
		/// context menu offers only restore, and clicking a recipe shows a message instead of
		/// opening it.
		/// </summary>
		private bool IsTrashCategory => viewModel.QuerySettings.SingleValue is RecipeFilter2 categoryFilter && categoryFilter == RecipeFilter2.Favorite;

		public RecipesView()
		{
			InitializeComponent();
		}

		protected override void ControlLoaded(object sender, RoutedEventArgs e)
		{
			// These base-class properties are filled before base.ControlLoaded is called.
			SearchBox = RecipesSearchBox;
			RecipeListBox = RecipesListBox;
			EmptyView = RecipesEmptyView;

			// One menu is shared by the grid and both list boxes and is rebuilt each time it
			// opens.
			MenuContext = new RadContextMenu();
			MenuContext.Opened += OnContextMenuOpened;

			RadContextMenu.SetContextMenu(RecipesGridView.GridView, MenuContext);
			RadContextMenu.SetContextMenu(RecipesListBox, MenuContext);
			RadContextMenu.SetContextMenu(RecipesImagesListBox, MenuContext);

			DragDropManager.AddDragInitializeHandler(RecipesImagesListBox, OnDragInitialize);
			DragDropManager.AddDragInitializeHandler(RecipesGridView.GridView, OnDragInitialize);

			base.ControlLoaded(sender, e);

			EmptyView.ButtonClicked += EmptyViewButtonClicked;

			SetEmptyViewCaptions();

			// Starting from List means ToggleViewMode only runs when the saved mode differs, so
			// the visibility set in markup is left alone for List.
			CurrentViewMode = RecipesViewMode.List;

			var savedMode = (RecipesViewMode)AppSettings2.RecipesView2;

			if (CurrentViewMode != savedMode)
			{
				CurrentViewMode = savedMode;
				ToggleViewMode();
			}

			// Assumes the radio buttons appear in the same order as the enum values, so the button
			// at index (int)CurrentViewMode is the one for that mode. Checking it can raise
			// OnViewModeChecked, which returns early because the mode already matches.
			ViewModeRadioButtons.ChildrenOfType<RadRadioButton>().ToList()[(int)CurrentViewMode].IsChecked = true;

			RecipesGridView.GridView.Deleting += OnGridViewDeleting;
		}

		/// <summary>
		/// The grid reads the trash state from the view model, so it is set with each category.
		/// </summary>
		public override void CategorySelected(object sender, object item)
		{
			base.CategorySelected(sender, item);
			viewModel.IsTrashCategory = IsTrashCategory;
		}

		protected override void OnDragInitialize(object sender, DragInitializeEventArgs e)
		{
			// The drag payload is the current multi-selection from whichever control is visible.
			var selecteds = GetSelectedRecipes();
			InitializeDrag(selecteds, e);
		}

		private void OnViewModeChecked(object sender, RoutedEventArgs e)
		{
			// Each radio button's Tag holds the mode it stands for.
			var requestedMode = (RecipesViewMode)((RadRadioButton)sender).Tag;

			// Skips the toggle and the settings write when the mode is unchanged, such as when
			// ControlLoaded checks the button itself.
			if (requestedMode == CurrentViewMode)
			{
				return;
			}

			CurrentViewMode = requestedMode;
			ToggleViewMode();

			// Stored as an int and cast back to RecipesViewMode in ControlLoaded on the next load.
			AppSettings2.RecipesView2 = (int)CurrentViewMode;
		}

		private void ToggleViewMode()
		{
			var listBox = RecipesListBox;
			// Exactly one of the three controls is made visible, matching CurrentViewMode.
			var visible = CurrentViewMode == RecipesViewMode.List;

			listBox.SetVisible(visible);
			RecipesImagesListBox.SetVisible(CurrentViewMode == RecipesViewMode.Images);
			RecipesGridView.SetVisible(CurrentViewMode == RecipesViewMode.Grid);
		}

		private void SetEmptyViewCaptions()
		{
			EmptyView.Title = Strings.NoRecipes;
			// With search active, the empty view explains that nothing matched and its button
			// cancels the search. Otherwise it invites the user to add a recipe.
			EmptyView.Description = viewModel.QuerySettings.UseSearchCookbooks ? Strings.NoRecipesFoundDescription : Strings.GetStartedByAddingRecipe;
			EmptyView.ButtonTitle = viewModel.QuerySettings.UseSearchCookbooks ? Strings.CancelSearch : Strings.AddRecipe;
		}

		private void EmptyViewButtonClicked()
		{
			// Matches the caption logic in SetEmptyViewCaptions, so the button does what its title
			// says.
			if (viewModel.QuerySettings.UseSearchCookbooks)
			{
				CancelSearch();
				return;
			}

			MessageBus.Instance.Publish(new DownloadItem(ImageQuality.Medium, null, false, false, false, null));
		}

		private void OnRecipeClicked(object sender, RoutedEventArgs e)
		{
			var isTrash = IsTrashCategory;

			if (isTrash)
			{
				this.ShowMessage(Strings.RecipesInTrashCannotBeOpened);
				return;
			}

			var mode = CurrentViewMode;
			// Images mode reads the image list box; every other mode reads RecipesListBox.
			var selectedItem = mode == RecipesViewMode.Images ? RecipesImagesListBox.SelectedItem : RecipesListBox.SelectedItem;
			var recipe = selectedItem as Recipe4;

			// Nothing happens when no Recipe4 is selected.
			if (recipe == null)
			{
				return;
			}

			ParentHost.ApplyRecipeAsync(recipe);
		}

		private void OnAddClicked(object sender, RoutedEventArgs e)
		{
			// When the subscription check fails, a modeless purchase dialog opens and no edit
			// panel is shown.
			if (!SubscriptionManager.Instance.CanAct())
			{
				var dialog = new PurchaseDialog(false, true) { Owner = Window.GetWindow(this) };

				dialog.Show();

				return;
			}

			// A null recipe opens the edit panel with nothing loaded.
			ParentHost.ShowRecipeEditPanel(null, false);
		}

		protected override void StartSearch()
		{
			base.StartSearch();

			SearchView.SetVisible(true);
			AddRemoveSearchContext();

			// Captions are refreshed after the base call, so they reflect the new search state.
			// CancelSearch does the same.
			SetEmptyViewCaptions();
		}

		protected override void CancelSearch()
		{
			base.CancelSearch();

			SearchView.SetVisible(false);

			SetEmptyViewCaptions();
		}

		private void OnSearchCategoryClicked(object sender, RoutedEventArgs e)
		{
			var dialog = new EditCategoriesDialog(Priority.Medium) { SelectedCategories = viewModel.QuerySettings.MultiValue, Owner = Window.GetWindow(this) };
			// ShowDialog returns bool?, so a closed or cancelled dialog (false or null) leaves the
			// categories unchanged.
			var ok = dialog.ShowDialog();

			if (ok != true)
			{
				return;
			}

			viewModel.QuerySettings.MultiValue = dialog.SelectedCategories;

			AddRemoveSearchContext();
			Fetch();
		}

		private void OnCategoryMenuOpened(object sender, RoutedEventArgs e)
		{
			(SearchCategoryMenu.Items[0] as RadMenuItem).IsChecked = viewModel.QuerySettings.MatchAllCategories;
			(SearchCategoryMenu.Items[1] as RadMenuItem).IsChecked = !viewModel.QuerySettings.MatchAllCategories;
		}

		private void OnCategoryMenuItemClick(object sender, RadRoutedEventArgs e)
		{
			var menuItem = (RadMenuItem)e.OriginalSource;

			// Any item other than item 0 switches to matching any category.
			viewModel.QuerySettings.MatchAllCategories = ReferenceEquals(menuItem, SearchCategoryMenu.Items[0] as RadMenuItem);

			AddRemoveSearchContext();
			Fetch();
		}

		private void OnSearchContextMenuOpened(object sender, RoutedEventArgs e)
		{
			for (var i = 0; i < SearchContextMenu.Items.Count; i++)
			{
				var menuItem = (RadMenuItem)SearchContextMenu.Items[i];
				// The Tag holds a RecipeSearchContext, which is cast to the ShoppingField type
				// stored in SearchFields.
				var searchContext = (ShoppingField)(RecipeSearchContext)menuItem.Tag;
				var isChecked = viewModel.QuerySettings.SearchFields.Contains(searchContext);

				menuItem.IsChecked = isChecked;
			}
		}

		private void OnSearchContextMenuItemClick(object sender, RadRoutedEventArgs e)
		{
			var item = (RadMenuItem)e.OriginalSource;
			var searchContext = (ShoppingField)(RecipeSearchContext)item.Tag;
			// A click toggles the field: a field in the set is removed, and a field not in it is
			// added.
			var hasContext = viewModel.QuerySettings.SearchFields.Contains(searchContext);

			if (hasContext)
			{
				viewModel.QuerySettings.SearchFields.Remove(searchContext);
			}
			else
			{
				viewModel.QuerySettings.SearchFields.Add(searchContext);
			}

			AddRemoveSearchContext();
			Fetch();

			// Fields are saved by name, in the order they appear in SearchFields.
			AppSettings2.RecipeSearchContext2 = viewModel.QuerySettings.SearchFields.Select(context => context.GetName()).ToList();
		}

		private void AddRemoveSearchContext()
		{
			var texts = new List<string>();

			// The loop follows ColumnSelection.AllColumns, not SearchFields, so the label order is
			// fixed. For example, if A was chosen after B and AllColumns lists A before B, the
			// label reads "A, B".
			foreach (var context in ColumnSelection.AllColumns)
			{
				if (!viewModel.QuerySettings.SearchFields.Contains(context))
				{
					continue;
				}

				texts.Add(context.GetTitle());
			}

			SearchContextsText.Text = string.Join(", ", texts);
			SearchCategoryText.Text = RecipeCategory.GetTitle(viewModel.QuerySettings.MultiValue);
			SearchCategoryMatchButton.Content = viewModel.QuerySettings.MatchAllCategories ? Strings.AllCategories : Strings.AnyCategory;
		}

		private async void OnEmptyTrashClicked(object sender, RoutedEventArgs e)
		{
			var delete = await this.ConfirmAsync(Strings.EmptyTrashMessage, Strings.EmptyTrash);

			if (!delete)
			{
				return;
			}

			// The collection is flattened on the UI thread before the work moves to a worker task.
			var recipes = viewModel.Collection.Flatten();

			await Task.Run(() =>
						   {
								foreach (Recipe4 recipe in recipes)
								{
									// Only recipes already flagged InTrash are deleted; the rest
									// of the collection is left alone.
									if (!recipe.InTrash)
									{
										continue;
									}

									// Unlike DeleteObjects, which only sets InTrash, this removes
									// the entity. A message is then published for each removed
									// recipe.
									recipe.DeleteEntity();

									MessageBus.Instance.Publish(new ItemAssignment(recipe, ListKind.Pantry, true), typeof(Recipe4));
								}
						   });
		}

		private void OnSortMenuOpened(object sender, RoutedEventArgs e)
		{
			for (var i = 0; i < SortMenu.Items.Count; i++)
			{
				var menuItem = (RadMenuItem)SortMenu.Items[i];
				var sortOrder = (RecipeSortOrder)menuItem.Tag;
				// The Tag holds a RecipeSortOrder, cast to RecipeSortKey to compare with the
				// current SortField.
				var isChecked = viewModel.QuerySettings.SortField == (RecipeSortKey)sortOrder;

				menuItem.IsChecked = isChecked;
			}
		}

		private void OnSortItemChecked(object sender, RoutedEventArgs e)
		{
			var item = (RadMenuItem)sender;

			viewModel.QuerySettings.Sort = new SortOrder2((RecipeSortKey)(RecipeSortOrder)item.Tag);
			// The sort order is saved encoded and read back in RestoreQuerySettings.
			AppSettings2.RecipeSortOrder2 = (int)viewModel.QuerySettings.Sort.Encoded;

			Fetch();
		}

		private void OnContextMenuOpened(object sender, RoutedEventArgs e)
		{
			var grid = RecipesGridView.GridView;
			// A right-click in the grid first selects the clicked row, so the selection read below
			// includes it.
			grid.SelectClickedRow();

			// The menu is cleared on every open; with nothing clicked or selected it stays empty.
			MenuContext.ClearItems();

			var recipe = GetSelectedRecipe();
			var items = GetSelectedRecipes();
			if (recipe == null && items.Count == 0)
			{
				return;
			}

			if (IsTrashCategory)
			{
				// Recipes in this category get only a restore command.
				MenuContext.AddMenuItem(Strings.RestoreSelected, MenuContext_RestoreArchived);

				return;
			}

			//Open
			if (items.Count == 1)
			{
				// Open, Edit, Duplicate and Plan apply to a single recipe, so they appear only
				// when one item is selected.
				MenuContext.AddMenuItem(Strings.OpenRecipe, MenuContext_Open);

				MenuContext.AddSeparator();
			}

			//Edit
			if (items.Count == 1)
			{
				MenuContext.AddMenuItem(Strings.Edit, MenuContext_Edit);
			}

			//Print
			MenuContext.AddMenuItem(Strings.Print, MenuContext_Print);

			//Email
			MenuContext.AddMenuItem(Strings.Email, MenuContext_Email);

			if (items.Count == 1)
			{
				//Duplicate
				MenuContext.AddMenuItem(Strings.Duplicate, MenuContext_Duplicate);
			}

			MenuContext.AddSeparator();

			//Add to grocery list
			MenuContext.AddMenuItem(Strings.AddToGroceryList, MenuContext_AddToGroceryList);

			if (items.Count == 1)
			{
				//Plan as main meal
				MenuContext.AddMenuItem(Strings.PlanAsMainMeal, MenuContext_AddToMealPlan);
			}

			// Read state and pin act on the clicked row's recipe, so they need one.
			if (items.Count == 1 && recipe != null)
			{
				//Mark as read/unread

				var isRead = Stores.MealGroupService.IsRecipeDeleted(recipe);

				// The flag computed above picks the caption and is passed along, and
				// MenuContext_MarkRead reads a bool from the item's Tag.
				MenuContext.AddMenuItem(isRead ? Strings.MarkUnread : Strings.MarkRead, MenuContext_MarkRead, isRead);

				//Pin
				var isPinned = PinManager.Instance.GetPinState(recipe) != null;

				// The menu item reads Unpin when the recipe already has a pin state, and Pin
				// otherwise.
				MenuContext.AddMenuItem(isPinned ? Strings.Unpin : Strings.PinRecipe, MenuContext_Pin, isPinned);
			}

			MenuContext.AddSeparator();

			//Export

			MenuContext.AddMenuItem($"{Strings.Export}...", MenuContext_ExportRecipe);

			MenuContext.AddSeparator();

			//Delete
			MenuContext.AddMenuItem(Strings.Delete, MenuContext_Delete);
		}

		private void MenuContext_Edit(object sender, RoutedEventArgs e)
		{
			// GetSelectedRecipe returns the recipe under the click, which can differ from the
			// selection.
			if (GetSelectedRecipe() is not { } selectedRecipe)
			{
				return;
			}

			ParentHost.ShowRecipeEditPanel(new RecipeEditor(selectedRecipe), false);

			ClearSelection();
		}

		private void MenuContext_Duplicate(object sender, RoutedEventArgs e)
		{
			var recipe = GetSelectedRecipe();

			if (recipe == null)
			{
				return;
			}

			// The copy and the edit panel are created in the callback that RunImport is given, not
			// straight after the call.
			PhotoImporter.RunImport(new List<Recipe4> { recipe }, () =>
			{
				var duplicated = RecipeEditor.CreateCopy(recipe);

				ParentHost.ShowRecipeEditPanel(duplicated, false);

				ClearSelection();
			}, Window.GetWindow(this));
		}

		private void MenuContext_Open(object sender, RoutedEventArgs e)
		{
			if (GetSelectedRecipe() is { } selectedRecipe)
			{
				ParentHost.ApplyRecipeAsync(selectedRecipe);
			}

			ClearSelection();
		}

		private void MenuContext_Delete(object sender, RoutedEventArgs e)
		{
			var items = GetSelectedRecipes();

			if (items.Count <= 0)
			{
				return;
			}

			// An empty selection ends here without asking the user.
			ConfirmDelete(items);
		}

		private void MenuContext_MarkRead(object sender, RoutedEventArgs e)
		{
			var markRead = (bool)((RadMenuItem)sender).Tag;

			var recipe = GetSelectedRecipe();

			// OnFavorites is set to the opposite of the Tag's bool, and the recipe is then saved
			// through SetRecipeMadeIt.
			recipe.OnFavorites = !markRead;
			Stores.MealGroupService.SetRecipeMadeIt(recipe);

			if (recipe.IsDerived)
			{
				// A derived recipe is reloaded by Id, so the published message carries the stored
				// instance.
				recipe = Stores.MealGroupService.GetById(recipe.Id);
			}

			MessageBus.Instance.Publish(new ItemAssignment(recipe, ListKind.Custom, true), typeof(Recipe4));
		}

		private void MenuContext_RestoreArchived(object sender, RoutedEventArgs e)
		{
			var recipes = GetSelectedRecipes();

			// Runs on a worker task that is not awaited, so ClearSelection runs before the
			// restores finish. The recipe list was already captured above.
			Task.Run(() =>
			{
				foreach (var recipe in recipes)
				{
					recipe.InTrash = false;
					Stores.MealGroupService.SetRecipeRead(recipe);

					var updated = recipe.IsDerived ? Stores.MealGroupService.GetById(recipe.Id) : recipe;

					MessageBus.Instance.Publish(new ItemAssignment(updated, ListKind.Custom, true), typeof(Recipe4));
				}
			});

			ClearSelection();
		}

		protected override void DeleteObjects<T>(List<T> objects)
		{
			// Removal here only sets InTrash and saves. Permanent removal happens in
			// OnEmptyTrashClicked.
			Task.Run(() =>
			{
				foreach (var item in objects.Cast<Recipe4>())
				{
					var local = item;

					local.InTrash = true;
					Stores.MealGroupService.SetRecipeRead(local);

					var updated = local.IsDerived ? Stores.MealGroupService.GetById(local.Id) : local;

					MessageBus.Instance.Publish(new ItemAssignment(updated, ListKind.Custom, true), typeof(Recipe4));
				}
			});

			ClearSelection();
		}

		private void MenuContext_Pin(object sender, RoutedEventArgs e)
		{
			var pin = (bool)((RadMenuItem)sender).Tag;
			var recipe = GetSelectedRecipe();

			// Pinning acts on the stored instance of a derived recipe, found by its Id.
			if (recipe.IsDerived)
			{
				recipe = Stores.MealGroupService.GetById(recipe.Id);
			}

			// A true Tag unpins the recipe, and a false Tag pins it with a new PinInfo.
			if (pin)
			{
				PinManager.Instance.Unpin(recipe);
			}
			else
			{
				PinManager.Instance.Pin(recipe, new PinInfo());
			}
		}

		private void MenuContext_AddToGroceryList(object sender, RoutedEventArgs e)
		{
			// Derived recipes are swapped for their stored instances before the dialog receives
			// them.
			var recipes = GetSelectedRecipes().Select(i => i.IsDerived ? Stores.MealGroupService.GetById(i.Id) : i);

			new ChooseIngredientsDialog { Recipes = recipes.ToList(), Owner = Window.GetWindow(this) }.ShowDialog();

			ClearSelection();
		}

		private void MenuContext_AddToMealPlan(object sender, RoutedEventArgs e)
		{
			var selectedRecipe = GetSelectedRecipe();

			new EditMealDialog(global::Paprika.Shared.Models.Meal.MType.Recipe) { Recipe = selectedRecipe, Owner = Window.GetWindow(this) }.ShowDialog();

			ClearSelection();
		}

		private void MenuContext_Print(object sender, RoutedEventArgs e)
		{
			var recipes = GetSelectedRecipes();

			// The dialog is opened through the dispatcher, after the menu click has finished. The
			// recipe list is captured before that.
			Dispatcher.BeginInvoke(new Action(() =>
			{
				new PrintRecipeDialog { Recipes = recipes, Owner = Window.GetWindow(this) }.ShowDialog();
			}));
		}

		private void MenuContext_Email(object sender, RoutedEventArgs e)
		{
			var recipes = GetSelectedRecipes().Select(r => r.IsDerived ? Stores.MealGroupService.GetById(r.Id) : r).ToList();

			if (recipes.Count == 0)
			{
				return;
			}

			// SendEmail runs on a worker task after the RunImport callback fires, so
			// ClearSelection runs before the mail is built.
			PhotoImporter.RunImport(recipes, () => Task.Run(() => SendEmail(recipes)), Window.GetWindow(this));

			ClearSelection();
		}

		private void SendEmail(List<Recipe4> recipes)
		{
			try
			{
				string html = null;
				var attachment = new RecipeExport(recipes);
				string subject = null;

				var options = new AppSettings
				{
					Alignment = ShareMethod.Email,
					Font = MealSlot.Dinner,
					Spacing = 0.10m
				};

				// One recipe gives its name as the subject, a rendered HTML body and a
				// single-recipe attachment. More than one gives subject and body text with the
				// count and attaches the whole list.
				if (recipes.Count == 1)
				{
					var recipe = recipes[0];

					subject = recipe.DisplayName;
					html = RecipeExporter.RenderRecipeList(new[] { recipe.Id }, options);
					attachment = new RecipeExport(recipe);
				}
				else
				{
					subject = string.Format(Strings.EmailRecipesSubject, recipes.Count);
					html = string.Format(Strings.EmailRecipesBody, recipes.Count);
				}

				// MailSender.Send is called on the UI thread because this method runs on a worker
				// task.
				Dispatcher.BeginInvoke(new Action(() => MailSender.Send(subject, html, attachment)));
			}
			catch (Exception ex)
			{
				// Any failure is logged, then shown to the user through the dispatcher.
				TraceLog.LogError(ex.Message);

				Dispatcher.BeginInvoke(new Action(() => this.ShowMessage(ex.Message)));
			}
		}

		private void MenuContext_ExportRecipe(object sender, RoutedEventArgs e)
		{
			var recipes = GetSelectedRecipes().Select(r => r.IsDerived ? Stores.MealGroupService.GetById(r.Id) : r).ToList();

			if (recipes.Count == 0)
			{
				return;
			}

			// The export dialog opens only in the callback that RunImport is given.
			PhotoImporter.RunImport(recipes, () =>
			{
				new ExportRecipesDialog
				{
					Owner = Window.GetWindow(this),
					ExportType = global::Recipes.ItemFlag.On,
					Recipes = recipes
				}.ShowDialog();
			}, Window.GetWindow(this));

			ClearSelection();
		}

		private void OnGridViewDeleting(object sender, GridViewDeletingEventArgs e)
		{
			// The grid's own deletion is cancelled, so deleting goes through ConfirmDelete like
			// the menu command does.
			e.Cancel = true;

			var items = GetSelectedRecipes();
			if (items.Count > 0)
			{
				ConfirmDelete(items);
			}
		}

		private List<Recipe4> GetSelectedRecipes()
		{
			// Returns a new list of the visible control's selected items, with anything that is
			// not a Recipe4 filtered out.
			return CurrentViewMode switch
			{
				RecipesViewMode.Grid => RecipesGridView.GridView.SelectedItems.OfType<Recipe4>().ToList(),
				RecipesViewMode.List => RecipesListBox.SelectedItems.OfType<Recipe4>().ToList(),
				RecipesViewMode.Images => RecipesImagesListBox.SelectedItems.OfType<Recipe4>().ToList(),
				_ => null
			};
		}

		private Recipe4 GetSelectedRecipe()
		{
			// Uses the container type each control produces to find the item that was
			// right-clicked.
			return CurrentViewMode switch
			{
				RecipesViewMode.Grid => MenuContext.GetClickedDataContext<GridViewRowItem>() as Recipe4,
				RecipesViewMode.List => MenuContext.GetClickedDataContext<RadListBoxItem>() as Recipe4,
				RecipesViewMode.Images => MenuContext.GetClickedDataContext<ListBoxItem>() as Recipe4,
				_ => null
			};
		}

		private void ClearSelection()
		{
			// Only the grid's selection is cleared; the list boxes keep theirs.
			if (CurrentViewMode == RecipesViewMode.Grid)
			{
				RecipesGridView.GridView.UnselectAll();
			}
		}

		protected override void RestoreQuerySettings()
		{
			// Falls back to sorting by name when the saved setting does not decode.
			viewModel.QuerySettings.Sort = SortOrder2.FromEncoded(AppSettings2.RecipeSortOrder2) ?? new SortOrder2(RecipeSortKey.Name);
		}
	}
}
