namespace Paprika.Windows.Meals
{
    /// <summary>
    /// Time span shown by the meal planner.
    /// </summary>
    public enum MealViewType
    {
        Day,
        Week,
        Month
    }
}
