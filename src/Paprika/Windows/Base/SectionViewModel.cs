/*
 * Observable wrapper around a SectionInfo that adds a display name and two change-notifying flags.
 * HasItems starts from whether the section has children, and IsHighlighted starts false.
 */
using System;
using Paprika.Shared.Database;
using Paprika.Shared.Utils;

namespace Paprika.Windows.Base
{
    public class SectionViewModel : global::Recipes.ObservableModel
    {
        private SectionInfo _section;

        private bool _hasItems;

        private bool _isHighlighted;

        /// <summary>
        /// Replaceable selector behind Name; it is called on every read, so a new selector takes
        /// effect on the next read but raises no change notification.
        /// </summary>
        public Func<SectionInfo, string> NameKeySelector = info => info.Name;

        public SectionViewModel(SectionInfo section)
        {
            Section = section;
            // Computed once here, so later changes to Children do not update HasItems; a null
            // section throws.
            HasItems = section.Children.Count > 0;
        }

        public SectionInfo Section
        {
            get => _section;
            set => _section = value;
        }

        public string Name => NameKeySelector(Section);

        public bool HasItems
        {
            get => _hasItems;
            set => SetField(ref _hasItems, value, global::Recipes.ResourceStrings.Lookup(63981));
        }

        public bool IsHighlighted
        {
            get => _isHighlighted;
            set => SetField(ref _isHighlighted, value, global::Recipes.ResourceStrings.Lookup(34443));
        }
    }
}
