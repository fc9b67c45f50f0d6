using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Border = System.Windows.Controls.Border;

namespace Recipes;

/// <summary>
/// Custom border that automatically clips its child to match its rounded corners.
/// Fixes WPF's known limitation where child content doesn't respect CornerRadius.
/// </summary>
public class ClippedBorder : Border
{
	protected override System.Windows.Size ArrangeOverride(System.Windows.Size arrangeSize)
	{
		var size = base.ArrangeOverride(arrangeSize);

		if (Child != null)
		{
			// Half the border width is subtracted because the child sits inside the stroke;
			// example: radius 8 with a 4 px left border gives a clip radius of 6.
			var radius = Math.Max(0, CornerRadius.TopLeft - BorderThickness.Left / 2);
			// Only the top-left radius is used for all four corners, so unequal corner radii are
			// clipped uniformly.
			Child.Clip = radius > 0
				? new RectangleGeometry(new Rect(Child.RenderSize), radius, radius)
				: null;
		}

		return size;
	}
}
