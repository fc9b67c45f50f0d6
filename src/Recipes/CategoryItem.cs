/*
 * Wraps either a preset filter or a RecipeCategory as a bindable tree node. IsPreset is simply
 * Model being null, and most members branch on it. Setting Model also copies ParentUid, which
 * CategoryCollection uses to find the list an item sits in. Expansion writes go to the category
 * model and are persisted through Stores.RecipeCategories, while ForceExpanded overrides the
 * stored state without changing it.
 */
using System.Collections.ObjectModel;
using Paprika.Shared.Models;

namespace Recipes
{
    public class CategoryItem : ObservableModel
    {
        private RecipeFilter2 preset;
        private RecipeCategory model;
        private ObservableCollection<CategoryItem> subcategories;
        private string parentUid;
        private bool isChecked;
        private string tagLabel;
        private bool isVisible = true;
        private string highlightText = "";
        private bool forceExpanded;

        public RecipeFilter2 Preset
        {
            get
            {
                return preset;
            }
            set
            {
                preset = value;
            }
        }

        public RecipeCategory Model
        {
            get
            {
                return model;
            }
            set
            {
                // The value must be non-null. ParentUid is copied here and changes only when Model
                // is reassigned, so until then it still names the parent the item was placed
                // under.
                model = value;
                ParentUid = value.ParentUid;
                RaisePropertyChanged(ResourceStrings.Lookup(166268));
            }
        }

        public ObservableCollection<CategoryItem> Subcategories
        {
            get
            {
                return subcategories;
            }
            set
            {
                this.SetField(ref subcategories, value, ResourceStrings.Lookup(166257));
            }
        }

        public virtual bool IsPreset
        {
            get
            {
                return Model == null;
            }
        }

        public virtual string Icon
        {
            get
            {
                return IsPreset ? SortKindExtensions.GetIcon(Preset) : ResourceStrings.Lookup(166168);
            }
        }

        public virtual string Name
        {
            get
            {
                return IsPreset ? SortKindExtensions.GetTitle(Preset) : Model.DisplayName;
            }
            set
            {
                // Presets can't be renamed, and an unchanged name raises no notification.
                if (IsPreset || !(Model.Name != value))
                    return;
                Model.Name = value;
                RaisePropertyChanged(ResourceStrings.Lookup(174592));
            }
        }

        public string ParentUid
        {
            get
            {
                return parentUid;
            }
            private set
            {
                parentUid = value;
            }
        }

        public virtual bool IsChecked
        {
            get
            {
                return isChecked;
            }
            set
            {
                this.SetField(ref isChecked, value, ResourceStrings.Lookup(180019));
            }
        }

        public string TagLabel
        {
            get
            {
                // Falls back to Name while no label has been set.
                return tagLabel ?? Name;
            }
            set
            {
                this.SetField(ref tagLabel, value, ResourceStrings.Lookup(179839));
            }
        }

        public bool IsVisible
        {
            get
            {
                return isVisible;
            }
            set
            {
                this.SetField(ref isVisible, value, ResourceStrings.Lookup(179735));
            }
        }

        public string HighlightText
        {
            get
            {
                return highlightText;
            }
            set
            {
                this.SetField(ref highlightText, value, ResourceStrings.Lookup(179725));
                // A second notification follows the field update; IsHighlighting is derived from
                // HighlightText.
                RaisePropertyChanged(ResourceStrings.Lookup(179744));
            }
        }

        public bool IsHighlighting
        {
            get
            {
                return !string.IsNullOrEmpty(HighlightText);
            }
        }

        public bool ForceExpanded
        {
            get
            {
                return forceExpanded;
            }
            set
            {
                forceExpanded = value;
                RaisePropertyChanged(ResourceStrings.Lookup(179923));
            }
        }

        public virtual bool IsExpanded
        {
            get
            {
                // Forced expansion wins; otherwise presets are never expanded and categories use
                // ExpandedState.
                return !ForceExpanded ? (!IsPreset && ExpandedState) : true;
            }
            set
            {
                // Writes are dropped for presets and while forced, so a forced expansion never
                // overwrites the stored state.
                if (IsPreset || ForceExpanded)
                    return;
                ExpandedState = value;
            }
        }

        protected virtual bool ExpandedState
        {
            get
            {
                return Model.IsExpanded;
            }
            set
            {
                Model.IsExpanded = value;
                // Each write saves the model through the store.
                Stores.RecipeCategories.Update(Model);
            }
        }

        public CategoryItem(RecipeCategory model)
        {
            Model = model;
            Subcategories = new ObservableCollection<CategoryItem>();
        }

        /// <summary>
        /// Presets get no Subcategories collection, so theirs stays null.
        /// </summary>
        public CategoryItem(RecipeFilter2 preset)
        {
            Preset = preset;
        }

        public virtual bool NameMatches(string text)
        {
            // Case-insensitive substring match in the current culture; presets never match, and
            // text must not be null.
            return !IsPreset && Name.IndexOf(text, System.StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Leaves Model null, so IsPreset would be true unless a subclass overrides it, as
        /// CookbookHeader does.
        /// </summary>
        protected CategoryItem()
        {
            Subcategories = new ObservableCollection<CategoryItem>();
        }
    }
}
