/*
 * Tree node for one cookbook that groups its top-level categories. It is never a preset, never
 * checked and never matched by name search, and its read-only name comes from the cookbook. Its
 * expansion is stored per cookbook Uid in AppSettings2 as a collapsed flag. CategoryCollection
 * calls Refresh after changing its Subcategories.
 */
using System.Linq;
using Paprika.Shared.Models;

namespace Recipes
{
    public class CookbookHeader : CategoryItem
    {
        private Cookbook cookbook;

        public Cookbook Cookbook
        {
            get
            {
                return cookbook;
            }
            private set
            {
                cookbook = value;
            }
        }

        public CookbookHeader(Cookbook cookbook)
        {
            Cookbook = cookbook;
        }

        public override bool IsPreset
        {
            get
            {
                return false;
            }
        }

        public override string Icon
        {
            get
            {
                return ResourceStrings.Lookup(96172);
            }
        }

        public override string Name
        {
            get
            {
                return Cookbook.DisplayName;
            }
            // ReSharper disable once ValueParameterNotUsed
            set
            {
            }
        }

        public override bool IsChecked
        {
            get
            {
                return false;
            }
            // ReSharper disable once ValueParameterNotUsed
            set
            {
            }
        }

        protected override bool ExpandedState
        {
            get
            {
                // Stored inverted, so a cookbook with no collapsed flag shows expanded.
                return !AppSettings2.IsCookbookSectionCollapsed(Cookbook.Uid);
            }
            set
            {
                AppSettings2.SetCookbookSectionCollapsed(Cookbook.Uid, !value);
            }
        }

        public override bool IsExpanded
        {
            get
            {
                return ForceExpanded || ExpandedState;
            }
            set
            {
                // Unlike the base class, a toggle is accepted while forced and clears
                // ForceExpanded.
                ExpandedState = value;
                ForceExpanded = false;
            }
        }

        public override bool NameMatches(string text)
        {
            return false;
        }

        public string CountText
        {
            get
            {
                // Counts only direct subcategories that are visible, not nested ones.
                return Subcategories.Count(item => item.IsVisible).ToString();
            }
        }

        public void Refresh()
        {
            RaisePropertyChanged(ResourceStrings.Lookup(94946));
        }
    }
}
