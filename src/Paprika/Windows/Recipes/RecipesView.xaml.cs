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
using Paprika.Recipe;
using Paprika.Shared;
using Paprika.Shared.Database.Queries;
using Paprika.Shared.Extensions;
using Paprika.Shared.Models;
using Paprika.Shared.Settings;
using Paprika.Windows.Base;
using Paprika.Windows.Billing;
using Paprika.Windows.Categories;
using Paprika.Windows.Dialogs;
using Paprika.Windows.Emailing;
using Paprika.Windows.Groceries;
using Paprika.Windows.Meals;
using Strings = Paprika.Localization.Strings;

namespace Paprika.Windows.Recipes
{
	public partial class RecipesView
	{
		private RecipesViewMode CurrentViewMode;
		private RadContextMenu MenuContext;
		/// <summary>
		/// True only when the active category filter is the trash filter.
		/// </summary>
		private bool IsTrashCategory => Query.Filter.Category is CategoryFilter categoryFilter && categoryFilter == CategoryFilter.Trash;

		public RecipesView()
		{
			InitializeComponent();
		}

		protected override void ControlLoaded(object sender, RoutedEventArgs e)
		{
			SearchBox = RecipesSearchBox;
			ListBox = RecipesListBox;
			EmptyView = RecipesEmptyView;

			MenuContext = new RadContextMenu();
			MenuContext.Opened += OnContextMenuOpened;

			RadContextMenu.SetContextMenu(RecipesGridView.GridView, MenuContext);
			RadContextMenu.SetContextMenu(RecipesListBox, MenuContext);
			RadContextMenu.SetContextMenu(RecipesImagesListBox, MenuContext);

			DragDropManager.AddDragInitializeHandler(RecipesImagesListBox, OnDragInitialize);
			DragDropManager.AddDragInitializeHandler(RecipesGridView.GridView, OnDragInitialize);

			base.ControlLoaded(sender, e);

			EmptyView.BorderButtonClicked += EmptyViewButtonClicked;

			SetEmptyViewCaptions();

			// Starting from List matches the markup, where only the list box is visible at first,
			// so ToggleViewMode runs only when the saved mode differs.
			CurrentViewMode = RecipesViewMode.List;

			// The saved setting is an int cast straight to the enum; a stored value outside the
			// enum leaves every view hidden and makes the radio button index throw.
			var savedMode = (RecipesViewMode)DeviceSettings.RecipesViewMode;

			if (CurrentViewMode != savedMode)
			{
				CurrentViewMode = savedMode;
				ToggleViewMode();
			}

			// The index relies on the radio buttons being declared in the same order as the
			// RecipesViewMode values (Grid, List, Images), so reordering the buttons in the markup
			// selects the wrong one.
			ViewModeRadioButtons.ChildrenOfType<RadRadioButton>().ToList()[(int)CurrentViewMode].IsChecked = true;

			RecipesGridView.GridView.Deleting += OnGridViewDeleting;
		}

		protected override void OnDragInitialize(object sender, DragInitializeEventArgs e)
		{
			var selecteds = GetSelectedRecipes();
			AddDraggedData(selecteds, e);
		}

		private void OnViewModeChecked(object sender, RoutedEventArgs e)
		{
			var requestedMode = (RecipesViewMode)((RadRadioButton)sender).Tag;

			if (requestedMode == CurrentViewMode)
			{
				return;
			}

			CurrentViewMode = requestedMode;
			ToggleViewMode();

			DeviceSettings.RecipesViewMode = (int)CurrentViewMode;
		}

		private void ToggleViewMode()
		{
			var listBox = RecipesListBox;
			var visible = CurrentViewMode == RecipesViewMode.List;

			listBox.SetVisible(visible);
			RecipesImagesListBox.SetVisible(CurrentViewMode == RecipesViewMode.Images);
			RecipesGridView.SetVisible(CurrentViewMode == RecipesViewMode.Grid);
		}

		private void SetEmptyViewCaptions()
		{
			EmptyView.Title = Strings.NoRecipes;
			// Captions depend on search mode, so they are refreshed whenever search starts or is
			// cancelled.
			EmptyView.Description = Query.Filter.SearchMode ? Strings.NoRecipesFoundDescription : Strings.GetStartedByAddingRecipe;
			EmptyView.BorderButtonText = Query.Filter.SearchMode ? Strings.CancelSearch : Strings.AddRecipe;
		}

		private void EmptyViewButtonClicked()
		{
			if (Query.Filter.SearchMode)
			{
				CancelSearch();
				return;
			}

			global::Recipes.MessageBus.Instance.Publish(new NavigateToPane(Panes.Browser, null, false, false));
		}

		private void OnRecipeClicked(object sender, RoutedEventArgs e)
		{
			// Recipes in the trash cannot be opened; the user is told why instead.
			var isTrash = IsTrashCategory;

			if (isTrash)
			{
				Alert(Strings.RecipesInTrashCannotBeOpened);
				return;
			}

			var mode = CurrentViewMode;
			// The Grid view is not checked here; in Grid mode the list box's selection is read.
			var selectedItem = mode == RecipesViewMode.Images ? RecipesImagesListBox.SelectedItem : RecipesListBox.SelectedItem;
			var recipe = selectedItem as Shared.Models.Recipe;

			if (recipe == null)
			{
				return;
			}

			Navigator.ShowRecipe(recipe);
		}

		private void OnAddClicked(object sender, RoutedEventArgs e)
		{
			// Adding recipes requires a license; otherwise the purchase dialog is shown without
			// blocking.
			if (!PurchaseManager.Instance.IsLicensed())
			{
				var dialog = new PurchaseDialog(false, true) { Owner = Window.GetWindow(this) };

				dialog.Show();

				return;
			}

			Navigator.ShowRecipe((RecipeDraft)null, false);
		}

		protected override void StartSearch()
		{
			base.StartSearch();

			SearchView.SetVisible(true);
			AddRemoveSearchContext();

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
			var dialog = new EditCategoriesDialog(CategoryKind.Recipes) { Categories = Query.Filter.Categories, Owner = Window.GetWindow(this) };
			var ok = dialog.ShowDialog();

			if (ok != true)
			{
				return;
			}

			Query.Filter.Categories = dialog.Categories;

			AddRemoveSearchContext();
			Fetch();
		}

		private void OnCategoryMenuOpened(object sender, RoutedEventArgs e)
		{
			(SearchCategoryMenu.Items[0] as RadMenuItem).IsChecked = Query.Filter.CategoryAnd;
			(SearchCategoryMenu.Items[1] as RadMenuItem).IsChecked = !Query.Filter.CategoryAnd;
		}

		private void OnCategoryMenuItemClick(object sender, RadRoutedEventArgs e)
		{
			var menuItem = (RadMenuItem)e.OriginalSource;

			// The first menu item means "all categories" (AND); any other item selects "any
			// category".
			Query.Filter.CategoryAnd = ReferenceEquals(menuItem, SearchCategoryMenu.Items[0] as RadMenuItem);

			AddRemoveSearchContext();
			Fetch();
		}

		private void OnSearchContextMenuOpened(object sender, RoutedEventArgs e)
		{
			for (var i = 0; i < SearchContextMenu.Items.Count; i++)
			{
				var menuItem = (RadMenuItem)SearchContextMenu.Items[i];
				var searchContext = (RecipeSearchContext)menuItem.Tag;
				var isChecked = Query.Filter.SearchContext.Contains(searchContext);

				menuItem.IsChecked = isChecked;
			}
		}

		private void OnSearchContextMenuItemClick(object sender, RadRoutedEventArgs e)
		{
			var item = (RadMenuItem)e.OriginalSource;
			var searchContext = (RecipeSearchContext)item.Tag;
			var hasContext = Query.Filter.SearchContext.Contains(searchContext);

			if (hasContext)
			{
				Query.Filter.SearchContext.Remove(searchContext);
			}
			else
			{
				Query.Filter.SearchContext.Add(searchContext);
			}

			AddRemoveSearchContext();
			Fetch();

			// The chosen search fields are saved as enum names so they persist across sessions.
			DeviceSettings.RecipesSearchContext = Query.Filter.SearchContext.Select(context => context.ToString()).ToList();
		}

		private void AddRemoveSearchContext()
		{
			var texts = new List<string>();

			foreach (var context in RecipeSearchContexts.All)
			{
				if (!Query.Filter.SearchContext.Contains(context))
				{
					continue;
				}

				texts.Add(context.AsString());
			}

			SearchContextsText.Text = string.Join(", ", texts);
			SearchCategoryText.Text = Query.Filter.Categories.AsString();
			SearchCategoryMatchButton.Content = Query.Filter.CategoryAnd ? Strings.AllCategories : Strings.AnyCategory;
		}

		private async void OnEmptyTrashClicked(object sender, RoutedEventArgs e)
		{
			var delete = await Confirm(Strings.EmptyTrashMessage, Strings.EmptyTrash);

			if (!delete)
			{
				return;
			}

			// All recipes of the current query are read on the UI thread; the loop then skips
			// those not marked deleted.
			var recipes = Query.Collection.GetAll();

			await Task.Run(() =>
						   {
								foreach (Shared.Models.Recipe recipe in recipes)
								{
									if (!recipe.IsDeleted)
									{
										continue;
									}

									// Each permanent delete is announced with Operation.Delete so
									// lists drop the recipe.
									recipe.DeleteEntity();

									global::Recipes.MessageBus.Instance.Publish(new DatabaseChange(recipe, Operation.Delete, true), typeof(Shared.Models.Recipe));
								}
						   });
		}

		private void OnSortMenuOpened(object sender, RoutedEventArgs e)
		{
			for (var i = 0; i < SortMenu.Items.Count; i++)
			{
				var menuItem = (RadMenuItem)SortMenu.Items[i];
				var sortOrder = (RecipeSortOrder)menuItem.Tag;
				var isChecked = Query.Filter.SortOrder == sortOrder;

				menuItem.IsChecked = isChecked;
			}
		}

		private void OnSortItemChecked(object sender, RoutedEventArgs e)
		{
			var item = (RadMenuItem)sender;

			Query.Filter.SortOrder = (RecipeSortOrder)item.Tag;
			// The sort order is saved as its int value and read back in RestoreQuerySettings.
			DeviceSettings.RecipesSortOrder = (int)Query.Filter.SortOrder;

			Fetch();
		}

		private void OnContextMenuOpened(object sender, RoutedEventArgs e)
		{
			var grid = RecipesGridView.GridView;
			grid.PrepareForContextMenu();

			MenuContext.ClearItems();

			// The menu opens empty when neither a clicked row nor a selection exists, so every
			// handler below can assume at least one recipe.
			var recipe = GetSelectedRecipe();
			var items = GetSelectedRecipes();
			if (recipe == null && items.Count == 0)
			{
				return;
			}

			// In the trash only restoring is offered, so recipes there cannot be opened, edited or
			// exported from this menu.
			if (IsTrashCategory)
			{
				MenuContext.AddItem(Strings.RestoreSelected, MenuContext_RestoreArchived);

				return;
			}

			//Open
			if (items.Count == 1)
			{
				MenuContext.AddItem(Strings.OpenRecipe, MenuContext_Open);

				MenuContext.AddSeparator();
			}

			//Edit
			if (items.Count == 1)
			{
				MenuContext.AddItem(Strings.Edit, MenuContext_Edit);
			}

			//Print
			MenuContext.AddItem(Strings.Print, MenuContext_Print);

			//Email
			MenuContext.AddItem(Strings.Email, MenuContext_Email);

			if (items.Count == 1)
			{
				//Duplicate
				MenuContext.AddItem(Strings.Duplicate, MenuContext_Duplicate);
			}

			MenuContext.AddSeparator();

			//Add to grocery list
			MenuContext.AddItem(Strings.AddToGroceryList, MenuContext_AddToGroceryList);

			if (items.Count == 1)
			{
				//Plan as main meal
				MenuContext.AddItem(Strings.PlanAsMainMeal, MenuContext_AddToMealPlan);

				//Mark as read/unread

				var isRead = Database.Recipes.IsRead(recipe);

				// The current read state travels in the item's tag; MenuContext_MarkRead stores
				// its negation, so the item toggles.
				MenuContext.AddItem(isRead ? Strings.MarkUnread : Strings.MarkRead, MenuContext_MarkRead, isRead);

				//Pin
				var isPinned = PinManager.Instance.GetPin(recipe) != null;

				// The tag is true when a pin already exists, which MenuContext_Pin reads as a
				// request to unpin.
				MenuContext.AddItem(isPinned ? Strings.Unpin : Strings.PinRecipe, MenuContext_Pin, isPinned);
			}

			MenuContext.AddSeparator();

			//Export

			MenuContext.AddItem($"{Strings.Export}...", MenuContext_ExportRecipe);

			MenuContext.AddSeparator();

			//Delete
			MenuContext.AddItem(Strings.Delete, MenuContext_Delete);
		}

		private void MenuContext_Edit(object sender, RoutedEventArgs e)
		{
			if (GetSelectedRecipe() is not { } selectedRecipe)
			{
				return;
			}

			Navigator.ShowRecipe(new RecipeDraft(selectedRecipe), false);

			ClearSelection();
		}

		private void MenuContext_Duplicate(object sender, RoutedEventArgs e)
		{
			var recipe = GetSelectedRecipe();

			if (recipe == null)
			{
				return;
			}

			ActionGuard.Run(new List<Shared.Models.Recipe> { recipe }, () =>
			{
				var duplicated = RecipeDraft.Duplicate(recipe);

				Navigator.ShowRecipe(duplicated, false);

				ClearSelection();
			}, Window.GetWindow(this));
		}

		private void MenuContext_Open(object sender, RoutedEventArgs e)
		{
			if (GetSelectedRecipe() is { } selectedRecipe)
			{
				Navigator.ShowRecipe(selectedRecipe);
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

			ConfirmDelete(items);
		}

		private void MenuContext_MarkRead(object sender, RoutedEventArgs e)
		{
			var markRead = (bool)((RadMenuItem)sender).Tag;

			var recipe = GetSelectedRecipe();

			// Tag true means the recipe was read, so this writes false; for example a read recipe
			// becomes unread.
			recipe.IsRead = !markRead;
			Database.Recipes.SaveRecipe(recipe);

			// Partial recipes are reloaded in full before the change is broadcast, so listeners
			// receive complete data.
			if (recipe.IsPartial)
			{
				recipe = Database.Recipes.GetRecipe(recipe.Id, null);
			}

			global::Recipes.MessageBus.Instance.Publish(new DatabaseChange(recipe, Operation.Update, true), typeof(Shared.Models.Recipe));
		}

		private void MenuContext_RestoreArchived(object sender, RoutedEventArgs e)
		{
			var recipes = GetSelectedRecipes();

			// Restoring runs in the background, so ClearSelection below can run before the updates
			// finish.
			Task.Run(() =>
			{
				foreach (var recipe in recipes)
				{
					recipe.IsDeleted = false;
					Database.Recipes.UpdateRecipe(recipe);

					var updated = recipe.IsPartial ? Database.Recipes.GetRecipe(recipe.Id, null) : recipe;

					global::Recipes.MessageBus.Instance.Publish(new DatabaseChange(updated, Operation.Update, true), typeof(Shared.Models.Recipe));
				}
			});

			ClearSelection();
		}

		protected override void DeleteObjects<T>(List<T> objects)
		{
			// Deleting only sets IsDeleted and saves, moving recipes to the trash;
			// OnEmptyTrashClicked removes them for good.
			Task.Run(() =>
			{
				foreach (var item in objects.Cast<Shared.Models.Recipe>())
				{
					var local = item;

					local.IsDeleted = true;
					Database.Recipes.UpdateRecipe(local);

					// Listeners get the full recipe, so partial items are reloaded after the
					// update.
					var updated = local.IsPartial ? Database.Recipes.GetRecipe(local.Id, null) : local;

					global::Recipes.MessageBus.Instance.Publish(new DatabaseChange(updated, Operation.Update, true), typeof(Shared.Models.Recipe));
				}
			});

			ClearSelection();
		}

		private void MenuContext_Pin(object sender, RoutedEventArgs e)
		{
			var pin = (bool)((RadMenuItem)sender).Tag;
			var recipe = GetSelectedRecipe();

			// Pinning needs the full recipe, so a partially loaded one is fetched by id first.
			if (recipe.IsPartial)
			{
				recipe = Database.Recipes.GetRecipe(recipe.Id, null);
			}

			if (pin)
			{
				PinManager.Instance.Unpin(recipe);
			}
			else
			{
				PinManager.Instance.Pin(recipe, new PinOptions());
			}
		}

		private void MenuContext_AddToGroceryList(object sender, RoutedEventArgs e)
		{
			// The dialog receives fully loaded recipes; partial ones are reloaded by id because
			// ingredients may be missing.
			var recipes = GetSelectedRecipes().Select(i => i.IsPartial ? Database.Recipes.GetRecipe(i.Id, null) : i);

			new ChooseIngredientsDialog { Recipes = recipes.ToList(), Owner = Window.GetWindow(this) }.ShowDialog();

			ClearSelection();
		}

		private void MenuContext_AddToMealPlan(object sender, RoutedEventArgs e)
		{
			var selectedRecipe = GetSelectedRecipe();

			new EditMealDialog(Meal.MealKind.Recipe) { Recipe = selectedRecipe, Owner = Window.GetWindow(this) }.ShowDialog();

			ClearSelection();
		}

		private void MenuContext_Print(object sender, RoutedEventArgs e)
		{
			var recipes = GetSelectedRecipes();

			// The print dialog is deferred until after the context menu's click has finished
			// processing.
			Dispatcher.BeginInvoke(new Action(() =>
			{
				new PrintRecipeDialog { Recipes = recipes, Owner = Window.GetWindow(this) }.ShowDialog();
			}));
		}

		private void MenuContext_Email(object sender, RoutedEventArgs e)
		{
			var recipes = GetSelectedRecipes().Select(r => r.IsPartial ? Database.Recipes.GetRecipe(r.Id, null) : r).ToList();

			if (recipes.Count == 0)
			{
				return;
			}

			// The email is built on a worker thread; SendEmail marshals the composer and any error
			// alert back through the Dispatcher.
			ActionGuard.Run(recipes, () => Task.Run(() => SendEmail(recipes)), Window.GetWindow(this));

			ClearSelection();
		}

		private void SendEmail(List<Shared.Models.Recipe> recipes)
		{
			try
			{
				string html = null;
				// This combined attachment is replaced in the single-recipe branch below.
				var attachment = new RecipeAttachment(recipes);
				string subject = null;

				var options = new PrintOptions
				{
					Layout = PrintLayout.Full,
					FontSize = Shared.Utils.FontSize.Medium,
					PageMargins = 0.10m
				};

				// A single recipe gets its name as subject, rendered HTML as body and its own
				// attachment; several recipes get a count-based subject and body with one combined
				// attachment.
				if (recipes.Count == 1)
				{
					var recipe = recipes[0];

					subject = recipe.DisplayName;
					html = RecipeHtml.Render(new[] { recipe.Id }, options);
					attachment = new RecipeAttachment(recipe);
				}
				else
				{
					subject = string.Format(Strings.EmailRecipesSubject, recipes.Count);
					html = string.Format(Strings.EmailRecipesBody, recipes.Count);
				}

				// EmailComposer is invoked on the UI thread because this method runs inside
				// Task.Run.
				Dispatcher.BeginInvoke(new Action(() => EmailComposer.Send(subject, html, attachment)));
			}
			catch (Exception ex)
			{
				// Any failure while rendering is logged and shown to the user instead of escaping
				// the background task.
				global::Recipes.TraceLog.LogError(ex.Message);

				Dispatcher.BeginInvoke(new Action(() => Alert(ex.Message)));
			}
		}

		private void MenuContext_ExportRecipe(object sender, RoutedEventArgs e)
		{
			var recipes = GetSelectedRecipes().Select(r => r.IsPartial ? Database.Recipes.GetRecipe(r.Id, null) : r).ToList();

			if (recipes.Count == 0)
			{
				return;
			}

			ActionGuard.Run(recipes, () =>
			{
				new ExportRecipesDialog
				{
					Owner = Window.GetWindow(this),
					Context = ExportContext.Recipes,
					Recipes = recipes
				}.ShowDialog();
			}, Window.GetWindow(this));

			ClearSelection();
		}

		private void OnGridViewDeleting(object sender, GridViewDeletingEventArgs e)
		{
			// The grid's own delete is always cancelled so that deletion goes through
			// ConfirmDelete and marks recipes as deleted instead of removing rows directly.
			e.Cancel = true;

			var items = GetSelectedRecipes();
			if (items.Count > 0)
			{
				ConfirmDelete(items);
			}
		}

		/// <summary>
		/// Returns null for a view mode outside the three known ones, so callers that read Count
		/// would throw in that case.
		/// </summary>
		private List<Shared.Models.Recipe> GetSelectedRecipes()
		{
			return CurrentViewMode switch
			{
				RecipesViewMode.Grid => RecipesGridView.GridView.SelectedItems.OfType<Shared.Models.Recipe>().ToList(),
				RecipesViewMode.List => RecipesListBox.SelectedItems.OfType<Shared.Models.Recipe>().ToList(),
				RecipesViewMode.Images => RecipesImagesListBox.SelectedItems.OfType<Shared.Models.Recipe>().ToList(),
				_ => null
			};
		}

		/// <summary>
		/// Returns the recipe under the row the context menu was opened on, which can differ from
		/// the selection; null when the menu was not opened over a recipe row.
		/// </summary>
		private Shared.Models.Recipe GetSelectedRecipe()
		{
			return CurrentViewMode switch
			{
				RecipesViewMode.Grid => MenuContext.GetContextMenuElement<GridViewRowItem>() as Shared.Models.Recipe,
				RecipesViewMode.List => MenuContext.GetContextMenuElement<RadListBoxItem>() as Shared.Models.Recipe,
				RecipesViewMode.Images => MenuContext.GetContextMenuElement<ListBoxItem>() as Shared.Models.Recipe,
				_ => null
			};
		}

		private void ClearSelection()
		{
			// Only the grid view has its selection cleared; list selections are left as they are.
			if (CurrentViewMode == RecipesViewMode.Grid)
			{
				RecipesGridView.GridView.UnselectAll();
			}
		}

		protected override void RestoreQuerySettings()
		{
			Query.Filter.SortOrder = (RecipeSortOrder)DeviceSettings.RecipesSortOrder;
		}
	}
}
