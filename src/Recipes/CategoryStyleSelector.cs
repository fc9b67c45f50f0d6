/*
 * Picks a tree item style: cookbook headers get one resource key and all other items another. It
 * returns null when the container is not a FrameworkElement or no style is found.
 */
using System.Windows;
using System.Windows.Controls;
using Paprika.Shared.Models;

namespace Recipes
{
    public class CategoryStyleSelector : StyleSelector
    {
        public override Style SelectStyle(object item, DependencyObject container)
        {
            var element = container as FrameworkElement;
            if (element == null)
                return null;
            var key = item is CookbookHeader ? ResourceStrings.Lookup(96231) : ResourceStrings.Lookup(96246);
            return element.TryFindResource(key) as Style;
        }
    }
}
