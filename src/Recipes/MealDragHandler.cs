/*
 * Drag-and-drop behavior for a RadListBox of meal plan entries, where each list section stands for
 * one date. Starting a drag packs the selected meals into the payload. A drop finds the target
 * section and turns it into a date. Dropped recipes become new entries on that date, and dropped
 * meals are cloned and moved to it. Every saved entry is announced on the MessageBus, and
 * subclasses can override DropRecipes and DropMeals to change what a section means.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telerik.Windows.Controls;
using Telerik.Windows.DragDrop;

namespace Recipes
{
	public class MealDragHandler : DragReorderBehavior<MealPlanEntry>
	{
		public MealDragHandler(RadListBox listBox) : base(listBox, ResourceStrings.Lookup(88657))
		{
		}

		protected override void OnDragInitialize(object sender, DragInitializeEventArgs e)
		{
			// Only selected rows that are MealItemViewModel go into the payload, and it carries
			// their Meal objects under the MealPlanEntry.Separator key.
			List<MealPlanEntry> list = (from item in this.ListBox.SelectedItems.OfType<MealItemViewModel>()
			select item.Meal).ToList<MealPlanEntry>();
			base.ProcessDragInitialize(e, MealPlanEntry.Separator, list);
		}

		protected override void ProcessDrop(global::Telerik.Windows.DragDrop.DragEventArgs e)
		{
			GridPosition position = this.IndexPathForDrop(e);
			// A drop outside any section does nothing.
			if (position == null)
			{
				return;
			}
			this.UpdateSection(position, false);
			List<Recipe4> recipes = DragDropPayloadManager.GetDataFromObject(e.Data, Recipe4.LegacyKey) as List<Recipe4>;
			List<MealPlanEntry> entries = DragDropPayloadManager.GetDataFromObject(e.Data, MealPlanEntry.Separator) as List<MealPlanEntry>;
			// Recipes are checked first, so a payload holding both kinds is handled only as
			// recipes.
			if (recipes != null)
			{
				this.DropRecipes(position, recipes);
				return;
			}
			if (entries != null)
			{
				this.DropMeals(position, entries);
			}
		}

		protected virtual void DropRecipes(GridPosition position, List<Recipe4> recipes)
		{
			ApiResponse category = CategoryRegistry.Instance.GetDefaultCategory();
			long order = CategoryRegistry.Instance.GetOrder(category);
			// The section index selects a date from the collection's Dates list, so the collection
			// must be a DateSectionedList or this cast throws.
			DateTime date = ((DateSectionedList)this.Collection).Dates[position.Section];
			foreach (Recipe4 recipe in recipes)
			{
				MealPlanEntry entry = new MealPlanEntry();
				entry.Name = recipe.DisplayName;
				entry.Date = new DateTime?(date);
				entry.RecipeUid = recipe.Uid;
				entry.TypeUid = category.Uid;
				entry.OriginalType = order;
				// NextId is called once per entry, so each recipe dropped on the same date gets
				// its own order value.
				entry.OrderFlag = Stores.Sessions.NextId(date);
				Stores.Sessions.Save(entry);
				MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(entry, ListKind.Shopping, true), typeof(MealPlanEntry));
			}
		}

		protected virtual void DropMeals(GridPosition position, List<MealPlanEntry> entries)
		{
			DateTime date = ((DateSectionedList)this.Collection).Dates[position.Section];
			// Clones are saved, so the payload's own entries are left unchanged.
			foreach (MealPlanEntry entry in from item in entries
			select item.Clone())
			{
				entry.Date = new DateTime?(date);
				Stores.Sessions.Save(entry, true);
				MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(entry, ListKind.Custom, true), typeof(MealPlanEntry));
			}
		}

		protected override string FormatDragVisual(List<MealPlanEntry> entries)
		{
			// Several entries are shown as the count plus a lowercased label (for example 3
			// entries give "3 " and the text), and one entry shows its own name.
			if (entries.Count != 1)
			{
				return string.Format("{0} {1}", entries.Count, Strings.RejectText.ToLower());
			}
			return entries[0].DisplayName;
		}
	}
}
