/*
 * Drag handler whose list sections stand for categories rather than dates. Dropped recipes become
 * new entries on DropDate in the target section's category. Dropped meals keep their dates and
 * only move to that category. DropDate should be set before a drop, because unset it holds the
 * default DateTime.
 */
using System;
using System.Collections.Generic;
using Telerik.Windows.Controls;

namespace Recipes
{
	public class ScheduleDragHandler : MealDragHandler
	{
		/// <summary>
		/// Every recipe dropped through this handler gets this date.
		/// </summary>
		public DateTime DropDate
		{
			get
			{
				return this.dropDate;
			}
			set
			{
				this.dropDate = value;
			}
		}

		public ScheduleDragHandler(RadListBox listBox) : base(listBox)
		{
		}

		protected override void DropRecipes(GridPosition position, List<Recipe4> recipes)
		{
			// The section index selects a category, so the collection must be an
			// AisleSectionedList or this cast throws.
			ApiResponse category = ((AisleSectionedList)this.Collection).Aisles[position.Section];
			long order = CategoryRegistry.Instance.GetOrder(category);
			foreach (Recipe4 recipe in recipes)
			{
				MealPlanEntry entry = new MealPlanEntry();
				entry.Name = recipe.DisplayName;
				entry.Date = new DateTime?(this.DropDate);
				entry.RecipeUid = recipe.Uid;
				entry.TypeUid = category.Uid;
				entry.OriginalType = order;
				entry.OrderFlag = Stores.Sessions.NextId(this.DropDate);
				Stores.Sessions.Save(entry);
				MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(entry, ListKind.Shopping, true), typeof(MealPlanEntry));
			}
		}

		protected override void DropMeals(GridPosition position, List<MealPlanEntry> entries)
		{
			ApiResponse category = ((AisleSectionedList)this.Collection).Aisles[position.Section];
			long order = CategoryRegistry.Instance.GetOrder(category);
			// Unlike the base handler, this edits the payload entries themselves instead of
			// clones, and their dates are left unchanged.
			foreach (MealPlanEntry entry in entries)
			{
				entry.TypeUid = category.Uid;
				entry.OriginalType = order;
				Stores.Sessions.Save(entry, true);
				MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(entry, ListKind.Custom, true), typeof(MealPlanEntry));
			}
		}

		private DateTime dropDate;
	}
}
