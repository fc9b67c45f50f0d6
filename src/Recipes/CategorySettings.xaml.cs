/*
 * Shows MealPlan items from a Settings2 view model in a tree and lets the user select, edit,
 * delete and reorder them, either by drag-and-drop or from a context menu. The user also picks a
 * sort field, which is stored in AppSettings2.MenuSortOrder2. Selection changes go out through
 * CategorySelectionChanged, and Cancel raises Rollback. Reordering is allowed only when the filter
 * field is not the default sort key. Each reorder rewrites OrderFlag on the items and saves them
 * through Stores.Reminders.Save.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Recipes
{
	public partial class PageCache : ViewBase<Settings2>
	{
		public event EventHandler<MealPlan> CategorySelectionChanged;

		public event Action Rollback;

		public PageCache()
		{
			InitializeComponent();
			AutomationExtensions.SetAutomationId(Tree, ResourceStrings.Lookup(93578));
			AutomationExtensions.SetAutomationId(groupTypePulldown, ResourceStrings.Lookup(93293));
			AutomationExtensions.SetAutomationId(deleteMenuItem, ResourceStrings.Lookup(93211));
			AutomationExtensions.SetAutomationId(editMenuItem, ResourceStrings.Lookup(93184));
			// The context-menu reorder reads the live collection through GetCollection, saves each
			// moved item through Stores.Reminders.Save, and is allowed only when CanReorder
			// returns true.
			ReorderMenu.AttachContextMenu<MealPlan>(Tree, TreeContextMenu, GetCollection, (category) => Stores.Reminders.Save(category, true), CanReorder);
		}

		protected override void ControlLoaded(object sender, RoutedEventArgs e)
		{
			base.ControlLoaded(sender, e);
			// The handlers are registered with handledEventsToo set to true, so they still run
			// after the tree itself marks a drag event as handled.
			Telerik.Windows.DragDrop.DragDropManager.AddDragInitializeHandler(Tree, NodeDragInitiailize, true);
			Telerik.Windows.DragDrop.DragDropManager.AddDragDropCompletedHandler(Tree, NodeDragDropCompleted, true);
			// The stored sort field is restored before the first Fetch, so that first load already
			// uses it.
			viewModel.Filter.Field = (CookbookSortKey) AppSettings2.MenuSortOrder2;
			Fetch();
		}

		private void CancelClick(object sender, RoutedEventArgs e)
		{
			Rollback?.Invoke();
		}

		private void NodeSelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			MealPlan selectedCategory = Tree.SelectedItem as MealPlan;
			CategorySelectionChanged?.Invoke(this, selectedCategory);
		}

		public void MenuCreated(object sender, MealPlan menu)
		{
			Tree.SelectedItem = menu;
		}

		private void RightClickContextMenu(object sender, RoutedEventArgs e)
		{
			// A right-click selects the item under the pointer, because the Delete and Edit
			// handlers act on Tree.SelectedItem rather than on the clicked item.
			MealPlan clickedCategory = TreeContextMenu.GetClickedElement<RadTreeViewItem>()?.Item as MealPlan;
			if (clickedCategory != null)
			{
				Tree.SelectedItem = clickedCategory;
			}
		}

		private void HandleDeleteClick(object sender, RoutedEventArgs e)
		{
			MealPlan selectedCategory = Tree.SelectedItem as MealPlan;
			if (selectedCategory != null)
			{
				ConfirmDelete(selectedCategory);
			}
		}

		private async void EditSelectedClick(object sender, RoutedEventArgs e)
		{
			MealPlan category = Tree.SelectedItem as MealPlan;
			if (category != null)
			{
				ItemEditorWindow dialog = new ItemEditorWindow(category) { Owner = Window.GetWindow(this) };
				bool? result = await dialog.ShowDialogAsync();
				// Only a true result changes the selection; a false or null result leaves the tree
				// as it was.
				if (result == true)
				{
					Tree.SelectedItem = dialog.EditedItem;
				}
			}
		}

		private void NodeDragInitiailize(object sender, Telerik.Windows.DragDrop.DragInitializeEventArgs e)
		{
			// A drag is refused under the default sort key, the same rule CanReorder applies to
			// the context menu.
			if (viewModel.Filter.Field == default(CookbookSortKey))
			{
				e.Cancel = true;
				return;
			}

			if (Telerik.Windows.DragDrop.DragDropPayloadManager.GetDataFromObject(e.Data, Telerik.Windows.Controls.TreeView.TreeViewDragDropOptions.Key) is Telerik.Windows.Controls.TreeView.TreeViewDragDropOptions dragData)
			{
				if (dragData.DragSourceItem?.Item is MealPlan category)
				{
					TreeDragHelper.ApplyDragVisual(e, category.Name);
				}
			}
		}

		private void NodeDragDropCompleted(object sender, Telerik.Windows.DragDrop.DragDropCompletedEventArgs e)
		{
			var oodobjs = TreeDragHelper.ReorderTreeItems(e, System.Linq.Enumerable.ToList<object>(viewModel.Collection));
			// A null result leaves the event unhandled and saves nothing.
			if (oodobjs != null)
			{
				// Each item's new position becomes its OrderFlag, and every item is saved, not
				// just the one that moved. For example, dropping the third of three items first
				// gives them OrderFlag 0, 1 and 2 in the new order.
				for (int categoryIndex = 0; categoryIndex < oodobjs.Count; ++categoryIndex)
				{
					MealPlan category = oodobjs[categoryIndex] as MealPlan;
					category.OrderFlag = categoryIndex;
					Stores.Reminders.Save(category, true);
				}
				e.Handled = true;
			}
		}

		private void CategoryExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
		{
			// The command reuses the delete-click path, so it does nothing unless a MealPlan is
			// selected.
			HandleDeleteClick(sender, e);
		}

		private void ModeItemChecked(object sender, RoutedEventArgs e)
		{
			// Only the item whose Tag equals the current field stays checked, which makes the
			// group behave like radio buttons. Every Tag must be a CookbookSortKey, or the cast
			// fails.
			for (int menuIndex = 0; menuIndex < modeGroup.Items.Count; ++menuIndex)
			{
				RadMenuItem menuItem = (RadMenuItem) modeGroup.Items[menuIndex];
				CookbookSortKey modeAtPos = (CookbookSortKey) menuItem.Tag;
				menuItem.IsChecked = viewModel.Filter.Field == modeAtPos;
			}
		}

		private void ModeItemClicked(object sender, RoutedEventArgs e)
		{
			RadMenuItem menuItem = (RadMenuItem) sender;
			viewModel.Filter.Field = (CookbookSortKey) menuItem.Tag;
			// The field is saved as an int so that ControlLoaded can restore it next time.
			AppSettings2.MenuSortOrder2 = (int) viewModel.Filter.Field;
			Fetch();
		}

		private NameSortKind<MealPlan> GetCollection()
		{
			return viewModel?.Collection;
		}

		private bool CanReorder()
		{
			Settings2 settings = viewModel;
			if (settings == null)
			{
				// With no view model, reordering is reported as allowed.
				return true;
			}
			return settings.Filter.Field != default(CookbookSortKey);
		}
	}
}
