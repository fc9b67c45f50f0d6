namespace Paprika.Windows.Meals
{
	/// <summary>
	/// The meal types list: the program's TreeItemLoader. XAML type arguments name it, so it lives
	/// in this namespace.
	/// </summary>
	public class MealTypesViewModel : global::Recipes.TreeItemLoader
	{
	}
}
