/*
 * Observable item with only a highlight flag, usable wherever an IHighlightable is expected.
 */
using Paprika.Shared.Utils;

namespace Paprika.Windows.Base
{
    public class Spacer : global::Recipes.ObservableModel, global::Recipes.IHighlightable
    {
        private bool _isHighlighted;

        public Spacer()
        {
        }

        public bool IsHighlighted
        {
            get => _isHighlighted;
            // Raises change notification through SetField, as SectionViewModel.IsHighlighted does.
            set => SetField(ref _isHighlighted, value, global::Recipes.ResourceStrings.Lookup(34443));
        }
    }
}
