/*
 * Picks one of three configured templates by the item's runtime type. A null item or any other
 * type gets DefaultTemplate, and a template property that was never set yields null.
 */
using System.Windows;
using System.Windows.Controls;

namespace Recipes
{
    public class ItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate PrimaryTemplate { get; set; }

        public DataTemplate DefaultTemplate { get; set; }

        public DataTemplate SecondaryTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is Group3 || item is NodeViewModel)
                return PrimaryTemplate;

            if (item is EmptyPlaceholder)
                return SecondaryTemplate;

            return DefaultTemplate;
        }
    }
}
