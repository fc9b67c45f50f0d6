/*
 * A virtualizing wrap panel that scrolls a fixed 80 units per mouse-wheel step: positive going
 * down, negative going up.
 */
using System;
using System.Windows;
using WpfToolkit.Controls;

namespace Paprika.Windows.Recipes
{
    public class ImagesPanel : VirtualizingWrapPanel
    {
        private const Double ImageControlMouseWheelSpeed = 80.0;

        protected override Double GetMouseWheelDownScrollAmount()
        {
            return ImageControlMouseWheelSpeed;
        }

        protected override Double GetMouseWheelUpScrollAmount()
        {
            return -ImageControlMouseWheelSpeed;
        }
    }
}
