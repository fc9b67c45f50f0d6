/*
 * Resets the grid's grouping and sorting to the defaults for the current sort mode. The default
 * mode groups rows by first aisle title and orders the groups by that aisle's order flag. The
 * Imperial mode groups by category and orders by group, and any other mode adds no grouping.
 * Inside the groups, rows sort by ingredient name and then by name, and GroceryGridView_Sorting
 * calls this method to undo a column sort.
 */
using System.ComponentModel;
using System.Linq;
using Telerik.Windows.Data;

namespace Recipes
{
    public partial class GroceryListPage
    {
        public void ApplySortAndGrouping()
        {
            groceryGridView.GroupDescriptors.Clear();
            if (viewModel.ListContext.Sort == default)
            {
                // Each group's position comes from the value on its first element, via
                // ElementAt(0).
                var group = new GroupDescriptor<IngredientRow, string, long>()
                {
                    GroupingExpression = x => x.Entry.FirstAisleTitle,
                    GroupSortingExpression = g => g.ElementAt(0).Entry.FirstAisleOrderFlag,
                    SortDirection = ListSortDirection.Ascending
                };
                groceryGridView.GroupDescriptors.Add(group);
            }
            else if (viewModel.ListContext.Sort == RepositoryBase.Imperial)
            {
                var group = new GroupDescriptor<IngredientRow, string, string>()
                {
                    GroupingExpression = x => x.Entry.Category,
                    GroupSortingExpression = g => g.ElementAt(0).Entry.Group,
                    SortDirection = ListSortDirection.Ascending
                };
                groceryGridView.GroupDescriptors.Add(group);
            }

            var uiSorting = new SortDescriptor<IngredientRow, string>() { SortingExpression = x => x.IngredientName, SortDirection = ListSortDirection.Ascending };
            var uiSortingInstructions = new SortDescriptor<IngredientRow, string>() { SortingExpression = x => x.Name, SortDirection = ListSortDirection.Ascending };
            // Cleared before adding, so repeated calls don't stack up descriptors.
            groceryGridView.SortDescriptors.Clear();
            groceryGridView.SortDescriptors.Add(uiSorting);
            groceryGridView.SortDescriptors.Add(uiSortingInstructions);
        }
    }
}
