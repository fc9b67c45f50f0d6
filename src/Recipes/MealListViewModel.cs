/*
 * View model for MealListPage; it adds nothing to its base class.
 */
namespace Recipes;

public class MealListViewModel : Settings2
{
}
