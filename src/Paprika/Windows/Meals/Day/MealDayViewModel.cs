namespace Paprika.Windows.Meals.Day
{
    /// <summary>
    /// One day's meals grouped by meal type: the program's DayMealsViewModel. XAML type arguments
    /// name it, so it lives in this namespace.
    /// </summary>
    public class MealDayViewModel : global::Recipes.DayMealsViewModel
    {
    }
}
