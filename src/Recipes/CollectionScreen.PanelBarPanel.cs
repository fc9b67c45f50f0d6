using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Size = System.Windows.Size;

namespace Recipes;

/// <summary>
/// A <see cref="PanelBarPanel"/> with custom measure and arrange that splits the remaining
/// height between star-sized items proportionally to the weight stored in each item's Tag.
/// The last star item absorbs leftover pixels.
/// </summary>
public class CollectionScreen : PanelBarPanel
{
	/// <summary>
	/// Custom measure: fixed items are measured first, then each star item is constrained
	/// to its proportional share of the remaining height, so divergent weights
	/// (for example 1 vs 3) translate to visibly divergent allocations.
	/// </summary>
	protected override System.Windows.Size MeasureOverride(System.Windows.Size availableSize)
	{
		var starItems = Children.Cast<RadPanelBarItem>().Where(item => PanelBarPanel.GetDesiredHeight(item).IsStar).ToList();
		var fixedItems = Children.Cast<RadPanelBarItem>().Where(item => !PanelBarPanel.GetDesiredHeight(item).IsStar);
		double remainingHeight = availableSize.Height;

		foreach (var fixedItem in fixedItems)
		{
			// Each fixed item gets what earlier fixed items left, never a negative height.
			fixedItem.Measure(new Size(availableSize.Width, Math.Max(remainingHeight, 0)));
			remainingHeight -= fixedItem.DesiredSize.Height;
		}

		// Every star item's Tag must convert to a number; a null Tag counts as 0, and a zero total
		// makes the non-last shares NaN.
		double totalWeight = starItems.Sum(item => Convert.ToDouble(item.Tag));
		double allocatedHeight = 0;

		foreach (var starItem in starItems)
		{
			// Measure and arrange use the same helper so each star item is measured at the height
			// it is later arranged with.
			double height = ComputeStarHeight(starItem, starItem == starItems[^1], remainingHeight, totalWeight, allocatedHeight);
			allocatedHeight += height;
			starItem.Measure(new Size(availableSize.Width, height));
		}

		return availableSize;
	}

	/// <summary>
	/// Custom arrange: stacks the items in order from the top, giving fixed items their
	/// desired height and star items their proportional share of the remaining height;
	/// the last star item receives any leftover pixels.
	/// </summary>
	protected override System.Windows.Size ArrangeOverride(System.Windows.Size arrangeSize)
	{
		var starItems = Children.Cast<RadPanelBarItem>().Where(item => PanelBarPanel.GetDesiredHeight(item).IsStar).ToList();
		// Relies on DesiredSize from the preceding measure pass; fixed items are not re-measured
		// here.
		double fixedHeight = Children.Cast<RadPanelBarItem>().Where(item => !PanelBarPanel.GetDesiredHeight(item).IsStar).Sum(item => item.DesiredSize.Height);
		double starHeight = Math.Max(arrangeSize.Height - fixedHeight, 0d);
		double totalWeight = starItems.Sum(item => Convert.ToDouble(item.Tag));

		double top = 0;
		double allocatedHeight = 0;

		foreach (RadPanelBarItem item in Children.Cast<RadPanelBarItem>())
		{
			if (!PanelBarPanel.GetDesiredHeight(item).IsStar)
			{
				item.Arrange(new Rect(0, top, arrangeSize.Width, item.DesiredSize.Height));
				top += item.DesiredSize.Height;
			}
			else
			{
				double height = ComputeStarHeight(item, item == starItems[^1], starHeight, totalWeight, allocatedHeight);
				allocatedHeight += height;
				item.Arrange(new Rect(0, top, arrangeSize.Width, height));
				top += height;
			}
		}

		return arrangeSize;
	}

	/// <summary>
	/// Allocates a single star item's height share, absorbing all remaining pixels into
	/// the last item when iteration reaches it.
	/// </summary>
	/// <param name="item">The star-weighted item being sized.</param>
	/// <param name="isLast">Whether <paramref name="item"/> is the last star item and should absorb remainder.</param>
	/// <param name="availableHeight">Available height shared across all star items.</param>
	/// <param name="totalWeight">The total sum of all star weights.</param>
	/// <param name="allocatedHeight">The height already consumed by earlier star items.</param>
	private static double ComputeStarHeight(RadPanelBarItem item, bool isLast, double availableHeight, double totalWeight, double allocatedHeight)
	{
		// Non-last items are floored and the last takes the rest; example: 101 px with weights 1
		// and 3 gives 25 and 76.
		return isLast ? Math.Max(availableHeight - allocatedHeight, 0) : Math.Floor(availableHeight * Convert.ToDouble(item.Tag) / totalWeight);
	}
}
