/*
 * Loads the MealPlan items that match Filter from Stores.Reminders and wraps them in a
 * NameSortKind built from that same filter, which then replaces Collection.
 */
using System.Collections.Generic;

namespace Recipes
{
	public class Settings2 : CollectionScreen<MealPlan>
	{
		public ViewFilter Filter { get; set; } = new ViewFilter();

		protected override void PerformLoad()
		{
			IEnumerable<MealPlan> source = Stores.Reminders.Search(Filter);
			NameSortKind<MealPlan> collection = new NameSortKind<MealPlan>(Filter);
			collection.ProcessResults(source);
			Collection = collection;
		}
	}
}
