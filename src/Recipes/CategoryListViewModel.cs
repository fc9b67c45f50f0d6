/*
 * Loads the categories of every cookbook into one NameSortKind, publishes it as Collection and
 * wraps it with the presets in a CategoryCollection tree. AddCategory saves a new category,
 * announces it on MessageBus and makes sure it is in the tree.
 */
using System.Collections.Generic;
using System.Linq;
using Paprika.Shared.Models;

namespace Recipes
{
    public class CategoryListViewModel : CollectionScreen<RecipeCategory>
    {
        private RecipeFilter state;
        private CookbookSelection repository;
        private List<RecipeFilter2> presets;
        private CategoryItem newlyAdded;
        private CategoryCollection categories;

        public RecipeFilter State
        {
            get
            {
                return state;
            }
            set
            {
                state = value;
            }
        }

        public CookbookSelection Repository
        {
            get
            {
                return repository;
            }
            set
            {
                repository = value;
            }
        }

        public List<RecipeFilter2> Presets
        {
            get
            {
                return presets;
            }
            set
            {
                presets = value;
            }
        }

        public CategoryItem NewlyAdded
        {
            get
            {
                return newlyAdded;
            }
            set
            {
                newlyAdded = value;
            }
        }

        public CategoryCollection Categories
        {
            get
            {
                return categories;
            }
            set
            {
                this.SetField(ref categories, value, ResourceStrings.Lookup(96309));
            }
        }

        protected override void PerformLoad()
        {
            // Cleared before fetching, and State.Cookbook is then set per cookbook, so each fetch
            // runs against one cookbook.
            State.FilterByCookbook = false;
            var allCookbooks = Repository.Cookbooks();
            var choices = new List<RecipeCategory>();

            foreach (var cookbook in allCookbooks)
            {
                // A null entry is fetched as the default cookbook. With several cookbooks,
                // State.Cookbook is left at the last one after the loop.
                State.Cookbook = cookbook ?? CookbookManager.Instance.GetOrCreateDefaultCookbook();
                choices.AddRange(Stores.RecipeCategories.FetchAllCategories(State));
            }

            // Cookbooks is filled only when there are two or more, so the collection and the
            // tree show per-cookbook sections just in that case.
            State.Cookbooks = allCookbooks.Count > 1
                ? allCookbooks.Select(cookbook => cookbook ?? CookbookManager.Instance.GetOrCreateDefaultCookbook()).ToList()
                : new List<Cookbook>();

            if (allCookbooks.Count == 1)
                State.Cookbook = allCookbooks[0] ?? CookbookManager.Instance.GetOrCreateDefaultCookbook();

            var results = new NameSortKind<RecipeCategory>(State);
            results.ProcessResults(choices);
            Collection = results;
            // The tree is built from the same collection that becomes Collection, so later
            // changes to it reach the tree through CollectionChanged.
            Categories = new CategoryCollection(results, Presets, allCookbooks);
        }

        public void AddCategory(CategoryItem parent)
        {
            // A null parent, or a parent with no Model such as a preset or a header, creates a
            // top-level category; OrderFlag takes the store's next id.
            RecipeCategory p = new RecipeCategory
            {
                Name = Strings.PopularText,
                ParentUid = parent?.Model?.Uid,
                OrderFlag = Stores.RecipeCategories.NextId()
            };
            // Only a non-default State.Cookbook is recorded on the category; for the default
            // cookbook CookbookUid is left unset.
            if (!State.Cookbook.IsDefault)
                p.CookbookUid = State.Cookbook.Uid;
            Stores.RecipeCategories.Save(p, true);
            MessageBus.Instance.Publish(new ItemAssignment(p, ListKind.Shopping, false), typeof(RecipeCategory));
            // If the tree already holds the item after Save and Publish, that item is reused;
            // otherwise TryAdd places it. FindByUid runs first because TryAdd returns null for
            // known Uids.
            NewlyAdded = Categories.FindByUid(p) ?? Categories.TryAdd(p);
        }
    }
}
