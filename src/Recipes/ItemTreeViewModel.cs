/*
 * Holds the sort options and the entry that was just created. PerformLoad searches
 * Stores.Subscriptions with Options, wraps the results in a NameSortKind built from the same
 * Options, and publishes it as Collection. AddNewItem saves a new entry and marks it as
 * SelectedItem for the page to edit.
 */
using System.Collections.Generic;
using System.Linq;

namespace Recipes;

public class ItemTreeViewModel : CollectionScreen<Aisle2>
{
	private ColumnFilter options = new ColumnFilter();

	public ColumnFilter Options
	{
		get
		{
			return this.options;
		}
		set
		{
			this.options = value;
		}
	}

	/// <summary>
	/// Set by AddNewItem; the page opens an editor for this entry and clears the field after the
	/// edit.
	/// </summary>
	private Aisle2 selectedItem;

	public Aisle2? SelectedItem
	{
		get
		{
			return this.selectedItem;
		}
		set
		{
			selectedItem = value;
		}
	}

	protected override void PerformLoad()
	{
		IEnumerable<Aisle2> ings = Stores.Subscriptions.Search(Options);
		NameSortKind<Aisle2> collection = new NameSortKind<Aisle2>(Options);
		collection.ProcessResults(ings.Cast<Aisle2>());
		base.Collection = (collection);
	}

	public void AddNewItem()
	{
		Aisle2 aisle = new Aisle2();
		aisle.Name = ResourceStrings.Lookup(85914);
		// The order value is seeded from Stores.Subscriptions.NextId().
		aisle.OrderFlag = Stores.Subscriptions.NextId();
		Stores.Subscriptions.Save(aisle, true);
		MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(aisle, ListKind.Shopping, false), typeof(Aisle2));
		SelectedItem = aisle;
	}
}
