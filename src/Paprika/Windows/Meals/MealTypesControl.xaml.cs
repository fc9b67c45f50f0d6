/*
 * Lists meal types in a tree with a context menu for editing and deleting them, and lets the user
 * reorder them by dragging. A completed move rebuilds the view model's order in a local list, then
 * writes each type's new position into OrderFlag and saves every type. Deleting is offered only
 * for custom types.
 */
using System.Linq;
using System.Windows;
using Recipes;
using MealType = Recipes.ApiResponse;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.TreeView;
using Telerik.Windows.DragDrop;
using Telerik.Windows.Input;

namespace Paprika.Windows.Meals
{
	/// <summary>
	/// Interaction logic for MealTypesControl.xaml
	/// </summary>
	public partial class MealTypesControl : Base.BaseControl<MealTypesViewModel>
	{
		public MealTypesControl()
		{
			InitializeComponent();
		}

		#region Events
		protected override void ControlLoaded(object sender, RoutedEventArgs e)
		{
			base.ControlLoaded(sender, e);

			// The final true registers the handler even for drag-drop events already marked
			// handled, so the reorder runs after the tree's own drop handling.
			DragDropManager.AddDragDropCompletedHandler(TreeView, TreeView_DragDropCompleted, true);

			Fetch();
		}

		private void MenuOpened(object e, RoutedEventArgs f)
		{
			// Selecting the right-clicked item first makes Edit and Delete act on that item rather
			// than on an earlier selection.
			var item = ContextMenu.GetClickedElement<RadTreeViewItem>();
			var selectedItem = item?.Item as MealType;
			if (selectedItem != null)
			{
				TreeView.SelectedItem = selectedItem;
			}

			DeleteContextMenuItem.IsEnabled = selectedItem != null && selectedItem.IsCustom;
		}

		private void EditType_Click(object e, RoutedEventArgs f)
		{
			var mealType = TreeView.SelectedItem as MealType;
			// The dialog gets the result of Clone rather than the tree's own instance; with no
			// selection Type is null.
			new EditMealTypeDialog
			{
				Owner = Window.GetWindow(this),
				Type = mealType?.Clone()
			}.ShowDialog();
		}

		private void DeleteType_Click(object e, RoutedEventArgs f)
		{
			var mealType = TreeView.SelectedItem as MealType;
			// The IsCustom check matches the menu's enabled state, so built-in types are never
			// passed to ConfirmDelete.
			if (mealType != null && mealType.IsCustom)
			{
				ConfirmDelete(mealType);
			}
		}

		private void TreeView_DragDropCompleted(object e, DragDropCompletedEventArgs f)
		{
			var dragDropOptions = DragDropPayloadManager.GetDataFromObject(f.Data, TreeViewDragDropOptions.Key)
				as TreeViewDragDropOptions;
			if (dragDropOptions != null && dragDropOptions.DropAction == DropAction.Move)
			{
				var list = ViewModel.Collection.Cast<object>().ToList();

				var sourceType = dragDropOptions.DragSourceItem.Item as MealType;
				var dragIndex = list.IndexOf(sourceType);

				var dropTargetType = dragDropOptions.DropTargetItem?.Item as MealType;
				if (dropTargetType == null)
				{
					return;
				}

				var dropIndex = list.IndexOf(dropTargetType);
				// Dropping after the target inserts one slot past it.
				if (dragDropOptions.DropPosition == DropPosition.After)
				{
					dropIndex++;
				}

				list.RemoveAt(dragIndex);
				// Removing the dragged item shifts every later index down by one. Example: in
				// [A,B,C,D], dragging A after C gives dropIndex 3; after removal [B,C,D] it
				// becomes 2, so A lands after C as [B,C,A,D].
				if (dragIndex < dropIndex)
				{
					dropIndex--;
				}
				list.Insert(dropIndex, sourceType);

				// Every type is renumbered 0 to n-1 and saved, not just the moved one, so the
				// stored order has no gaps or duplicates.
				for (var i = 0; i < list.Count; i++)
				{
					var type = list[i] as MealType;
					type.OrderFlag = i;
					Stores.Devices.Save(type, true);
				}
			}
			// The event is marked handled even when no reorder happened.
			f.Handled = true;
		}
		#endregion
	}
}
