/*
 * Wraps a MenuItem for display and adds a highlight flag that raises a change notification.
 */
namespace Paprika.Windows.Menus
{
	using Base;
	using Shared.Models;

	public class MenuItemViewModel : global::Recipes.ObservableModel
	{
		private MenuItem menuItem;
		private bool isHighlighted;

		public MenuItem Item
		{
			get
			{
				return this.menuItem;
			}
			// Assigned directly, unlike IsHighlighted, which goes through SetField.
			set
			{
				menuItem = value;
			}
		}

		public bool IsHighlighted
		{
			get
			{
				return this.isHighlighted;
			}
			set
			{
				this.SetField(ref this.isHighlighted, value);
			}
		}

		public MenuItemViewModel(MenuItem menuItem)
		{
			this.Item = menuItem;
		}
	}
}
