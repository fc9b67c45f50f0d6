/*
 * Row view model holding a label that is fixed at construction and exposed read-only.
 */
namespace Recipes
{
	public class LabeledEntryRow : NodeViewModel
	{
		private readonly string label;

		public string Label
		{
			get
			{
				return this.label;
			}
		}

		public LabeledEntryRow(Group3 group, string label) : base(group)
		{
			this.label = label;
		}
	}
}
