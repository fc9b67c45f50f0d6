/*
 * Wraps a Meal with highlight and selection flags, each setter going through SetField on the base
 * model.
 */
namespace Paprika.Windows.Meals
{
	public class MealViewModel : global::Recipes.ObservableModel, global::Recipes.IHighlightable
	{
		private bool _isHighlighted;
		private bool _isSelected;

		public Paprika.Shared.Models.Meal Meal { get; set; }

		public bool IsHighlighted
		{
			get { return _isHighlighted; }
			set { SetField(ref _isHighlighted, value, ""); }
		}

		public bool IsSelected
		{
			get { return _isSelected; }
			set { SetField(ref _isSelected, value, ""); }
		}

		public MealViewModel(Paprika.Shared.Models.Meal meal)
		{
			Meal = meal;
		}
	}
}
