/*
 * Contract for a meal plan view that pages between dates and returns all or selected meal entries.
 */
using System;
using System.Collections.Generic;

namespace Recipes
{
  internal interface IMealPlanView
  {
    List<MealPlanEntry> GetAllMeals();

    List<MealPlanEntry> GetSelectedMeals();

    string Title { get; }

    bool TitleIsToday { get; }

    void ShowPrevious();

    void ShowNext();

    DateTime CurrentDate { get; }

    void ShowDate( DateTime date );
  }
}
