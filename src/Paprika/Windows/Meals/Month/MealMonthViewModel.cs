namespace Paprika.Windows.Meals.Month
{
    /// <summary>
    /// The month grid's view model: the program's WeekPlanViewModel (42 day cells). XAML type
    /// arguments name it, so it lives in this namespace.
    /// </summary>
    public class MealMonthViewModel : global::Recipes.WeekPlanViewModel
    {
    }
}
