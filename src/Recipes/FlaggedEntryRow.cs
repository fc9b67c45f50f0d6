/*
 * Row view model flagged only when its node is a DateSection for today.
 */
namespace Recipes
{
	public class FlaggedEntryRow : NodeViewModel
	{
		public FlaggedEntryRow(Group3 group) : base(group)
		{
		}

		public bool IsFlagged
		{
			get
			{
				return (base.Node as DateSection)?.IsToday ?? false;
			}
		}
	}
}
