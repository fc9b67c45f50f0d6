/*
 * Tree control that lists menus and loads them through Fetch when it loads. It tells listeners
 * about selection changes and add requests through its events. Both the context menu and the
 * delete command go through ConfirmDelete for the selected menu.
 */
namespace Paprika.Windows.Menus
{
	using System;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using Base;
	using Menu = global::Recipes.MealPlan;
	using Telerik.Windows.Controls;

	public partial class MenusView : BaseControl<MenusState>
	{
		public event EventHandler<Menu> SelectedMenuChanged;
		public event Action AddMenuRequested;

		public MenusView()
		{
			InitializeComponent();
		}

		protected override void ControlLoaded(object sender, RoutedEventArgs e)
		{
			base.ControlLoaded(sender, e);

			this.Fetch();
		}

		#region Event Handlers

		private void AddMenuButtonClick(object sender, RoutedEventArgs e)
		{
			this.AddMenuRequested?.Invoke();
		}

		private void TreeViewSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// The as-cast yields null for any node that is not a Menu, so listeners can receive
			// null.
			var menu = TreeView.SelectedItem as Menu;
			this.SelectedMenuChanged?.Invoke(this, menu);
		}

		/// <summary>
		/// Has an event-handler signature so another component's menu-change event can drive the
		/// tree selection.
		/// </summary>
		public void SetSelectedMenu(object sender, Menu e)
		{
			this.TreeView.SelectedItem = e;
		}

		private void ContextMenuOpened(object sender, RoutedEventArgs e)
		{
			// Selects the right-clicked menu first, so a following delete acts on that menu.
			var treeViewItem = ContextMenu.GetClickedElement<RadTreeViewItem>();

			if (treeViewItem != null)
			{
				if (treeViewItem.Item is Menu itemMenu)
				{
					this.TreeView.SelectedItem = itemMenu;
				}
			}
		}

		private void DeleteContextMenuItemClick(object sender, RoutedEventArgs e)
		{
			if (this.TreeView.SelectedItem is Menu menu)
			{
				this.ConfirmDelete(menu);
			}
		}

		private void DeleteCommandExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			this.DeleteContextMenuItemClick(sender, e);
		}

		#endregion
	}
}
