/*
 * Makes the virtualizing wrap panel scroll a fixed 80 on each mouse wheel movement, in either
 * direction.
 */
using WpfToolkit.Controls;

namespace Recipes
{
    public class MouseWheelWrapPanel : VirtualizingWrapPanel
    {
        const double ScrollAmount = 80D;

        protected override double GetMouseWheelDownScrollAmount()
        {
            return ScrollAmount;
        }

        protected override double GetMouseWheelUpScrollAmount()
        {
            // Same distance as wheel-down, negated so the panel moves the opposite way.
            return -ScrollAmount;
        }
    }
}
