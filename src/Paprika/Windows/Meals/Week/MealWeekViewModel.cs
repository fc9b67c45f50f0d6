namespace Paprika.Windows.Meals.Week
{
	/// <summary>
	/// One week's meals grouped by day: the program's WeekViewModel. XAML type arguments name it, so
	/// it lives in this namespace.
	/// </summary>
	public class MealWeekViewModel : global::Recipes.WeekViewModel
	{
	}
}
