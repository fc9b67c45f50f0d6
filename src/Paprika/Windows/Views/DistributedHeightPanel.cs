/*
 * Stacks panel bar items vertically. Items whose GetDesiredHeight is not star keep their desired
 * height, and star items split what is left in proportion to the number in their Tag. Measure
 * sizes the fixed items first, in child order, against a shrinking remaining height, then gives
 * each star item its share. Arrange recomputes the shares from finalSize and places all items top
 * to bottom in Children order. Both passes cast every child to RadPanelBarItem and convert each
 * star child's Tag to a double.
 */
using Telerik.Windows.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Paprika.Windows.Views
{
    public class DistributedHeightPanel : PanelBarPanel
    {
        public DistributedHeightPanel()
        {

        }

        protected override Size MeasureOverride(Size availableSize)
        {
            List<RadPanelBarItem> children = Children.Cast<RadPanelBarItem>().Where(e => GetDesiredHeight(e).IsStar).ToList();

            IEnumerable<RadPanelBarItem> childrenRequiredMorethanItCanGet = Children.Cast<RadPanelBarItem>().Where(e => !GetDesiredHeight(e).IsStar);
            double remainingHeight = availableSize.Height;
            foreach (RadPanelBarItem child in childrenRequiredMorethanItCanGet)
            {
                // The height passed is clamped at zero, but remainingHeight itself keeps
                // decreasing by each desired height.
                child.Measure(new Size(availableSize.Width, Math.Max(remainingHeight, 0)));
                remainingHeight -= child.DesiredSize.Height;
            }
            double totalStarRatio = children.Select(e => Convert.ToDouble(e.Tag)).Sum();
            foreach (RadPanelBarItem child in children)
            {
                double ratio = Convert.ToDouble(child.Tag) / totalStarRatio;
                // Example: height 500 with fixed items desiring 100 and 50 leaves 350; star Tags 1
                // and 2 give floor(116.67)=116 and floor(233.33)=233, so flooring can leave a
                // pixel unused.
                double height = Math.Floor(remainingHeight * ratio);
                child.Measure(new Size(availableSize.Width, height));
            }

            // Allow the panelbar to get the full height
            return availableSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            IEnumerable<RadPanelBarItem> children = Children.Cast<RadPanelBarItem>().Where(e => GetDesiredHeight(e).IsStar);
            double staticSpace = Children.Cast<RadPanelBarItem>().Where(e => !GetDesiredHeight(e).IsStar).Sum(e => e.DesiredSize.Height);
            // Clamped at zero so that star shares stay non-negative when the fixed items together
            // exceed finalSize.
            double starSpace = Math.Max(finalSize.Height - staticSpace, 0);
            double totalStarRatio = children.Select(e => Convert.ToDouble(e.Tag)).Sum();
            double y = 0;
            // Fixed and star items stay interleaved in Children order, with y advancing by each
            // item's arranged height.
            foreach (RadPanelBarItem child in Children.Cast<RadPanelBarItem>())
            {
                if (GetDesiredHeight(child).IsStar)
                {
                    double ratio = Convert.ToDouble(child.Tag) / totalStarRatio;
                    double height = Math.Floor(starSpace * ratio);
                    child.Arrange(new Rect(0, y, finalSize.Width, height));
                    y += height;
                }
                else
                {
                    child.Arrange(new Rect(0, y, finalSize.Width, child.DesiredSize.Height));
                    y += child.DesiredSize.Height;
                }
            }
            return finalSize;
        }
    }
}
