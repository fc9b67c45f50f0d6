/*
 * After each row change, marks every IStepDescriptor that begins a run of adjacent descriptors
 * sharing one TypeUid. Any other row breaks the run.
 */
using System;
using System.Collections.ObjectModel;

namespace Recipes
{
	public class RunAwareRowCollection : GroupedCollection
	{
		public RunAwareRowCollection(ObservableCollection<object> items, Func<object, ObservableModel> factory) : base(items, factory)
		{
		}

		protected override void RowsChanged()
		{
			base.RowsChanged();

			IStepDescriptor previous = null;
			foreach (var item in this)
			{
				if (item is IStepDescriptor current)
				{
					// Types A, A, B give true, false, true.
					current.StartsRun = previous == null || previous.TypeUid != current.TypeUid;
					previous = current;
				}
				else
				{
					previous = null;
				}
			}
		}
	}
}
