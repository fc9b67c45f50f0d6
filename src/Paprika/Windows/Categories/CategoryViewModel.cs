/*
 * Wraps one node of the category tree, built either from a RecipeCategory, which gets its own
 * child collection, or from a RecipeFilter2, which gets none. BelongsToRealCategory tells the two
 * apart by whether the RecipeCategory is null. Icon and Name branch on it: category nodes show
 * "folder" and the category's display name, and filter nodes ask the filter for icon and title.
 * Only category nodes accept a rename through Name, and change notices go through the base model's
 * SetField and RaisePropertyChanged.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Recipes;

namespace Paprika.Windows.Categories
{
    public class CategoryViewModel:global::Recipes.ObservableModel
    {
        private RecipeFilter2 _category;

        /// <summary>
        /// Unlike the checked, expanded and child properties, this setter raises no change notice.
        /// </summary>
        public RecipeFilter2 CategoryFilter
        {
            get => _category;
            set => _category = value;
        }
        
        private RecipeCategory _recipeCategory;

        public RecipeCategory RecipeCategory
        {
            get => _recipeCategory;
            set
            {
                // The setter reads value.Uid, so value must not be null, and it keeps CategoryUid
                // in step with the category before refreshing Name.
                _recipeCategory = value;
                CategoryUid = value.Uid;
                RaisePropertyChanged(nameof(Name));
            }
        }

        private ObservableCollection<CategoryViewModel> _subCategories;

        public ObservableCollection<CategoryViewModel> Subcategories
        {
            get => _subCategories;
            set => SetField(ref _subCategories, value);
        }

        // Category unrelated to an actual Paprika category, but a filter used by the application to filter recipes in
        public bool BelongsToRealCategory => _recipeCategory == null;

        public string Icon
        {
            get
            {
                // This branch is taken for category nodes, because the flag is false whenever a
                // RecipeCategory is held.
                if (!BelongsToRealCategory)
                {
                    return "folder";
                }

                return _category.GetIcon();
            }
        }

        public string Name
        {
            get
            {
                if (!BelongsToRealCategory)
                {
                    return _recipeCategory.DisplayName;
                }

                return _category.GetTitle();
            }
            set
            {
                // Filter nodes ignore renames, since their title comes from the filter.
                if (BelongsToRealCategory)
                {
                    return;
                }
                
                // Setting the current name again changes nothing and raises no notice.
                if (_recipeCategory.Name != value)
                {
                    _recipeCategory.Name = value;
                    RaisePropertyChanged(nameof(Name));
                }
            }
        }

        private string _categoryUid;

        public string CategoryUid
        {
            get => _categoryUid;
            // CategoryUid changes only through the RecipeCategory setter.
            private set => _categoryUid = value;
        }
        
        
        private bool _isChecked;

        public bool IsChecked
        {
            get => _isChecked;
            set => SetField(ref _isChecked, value);
        }


        private bool _isExpanded;

        public bool IsExpanded
        {
            get => _isExpanded;
            set => SetField(ref _isExpanded, value);
        }

        public CategoryViewModel(RecipeCategory category)
        {
            RecipeCategory = category;
            Subcategories = new ObservableCollection<CategoryViewModel>();
        }

        /// <summary>
        /// Subcategories is left null here; only the category constructor creates the collection.
        /// </summary>
        public CategoryViewModel(RecipeFilter2 category)
        {
            CategoryFilter = category;
        }
    }
}
