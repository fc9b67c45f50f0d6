/*
 * Screen model for a grocery ingredient list. PerformLoad searches the store with ListContext,
 * wraps the results in an EntityListModel and exposes them through two row views, while selection
 * changes refresh the purchased footer and the hide-everything flag. Lines of typed text become
 * saved RecipeItems, and the next matching collection Add raises IngredientAdded once through the
 * LastAddedIngredient handshake.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;

namespace Recipes
{
    public class IngredientListView : CollectionScreen<RecipeItem>
    {
        #region Properties

        /// <summary>
        /// Backed by _grocerylistKind, which starts as a new IngredientFilter, so it stays non-null
        /// unless null is assigned.
        /// </summary>
        public IngredientFilter ListContext
        {
            get { return _grocerylistKind; }
            set { _grocerylistKind = value; }
        }

        public AppCommands<IngredientRow> _gridCollection;
        public AppCommands<IngredientRow> GridCollection
        {
            get
            {
                return _gridCollection;
            }
            set
            {
                SetField<AppCommands<IngredientRow>>(ref _gridCollection, value, "GridCollection");
            }
        }

        public ViewModelCollection ItemsView;
        public ViewModelCollection Items
        {
            get
            {
                return ItemsView;
            }
            set
            {
                SetField<ViewModelCollection>(ref ItemsView, value, "Items");
            }
        }

        /// <summary>
        /// True only when AppSettings2.GroceryListShowRecipes2 is set and the list's Sort differs
        /// from RepositoryBase.Imperial.
        /// </summary>
        public bool IsPurchaseAllowed
        {
            get { return AppSettings2.GroceryListShowRecipes2 && ListContext.Sort != RepositoryBase.Imperial; }
        }

        /// <summary>
        /// Event fired each time an ingredient has been added.
        /// </summary>
        public event EventHandler IngredientAdded;

        /// <summary>
        /// Set by AddIngredient and cleared in CollectionChanged after IngredientAdded fires;
        /// non-null means an add is still waiting for its collection notification.
        /// </summary>
        private RecipeItem _addedItem;

        public RecipeItem LastAddedIngredient
        {
            get { return _addedItem; }
            set { _addedItem = value; }
        }

        private bool _showPurchasedFooter;
        public bool ShowPurchasedFooter
        {
            get { return _showPurchasedFooter; }
            set
            {
                SetField(ref _showPurchasedFooter, value, "ShowPurchasedFooter");
            }
        }

        private string _purchasedFooterText;
        public string PurchasedFooterText
        {
            get { return _purchasedFooterText; }
            set
            {
                SetField(ref _purchasedFooterText, value, "PurchasedFooterText");
            }
        }

        public int ItemCount
        {
            // Selected count of the EntityListModel; 0 when Collection is null or is another model
            // type.
            get { return (Collection as EntityListModel)?.SelectedCount ?? 0; }
        }

        private bool _isHidingEverything;
        public bool IsHidingEverything
        {
            get { return _isHidingEverything; }
            set
            {
                SetField(ref _isHidingEverything, value, nameof(IsHidingEverything));
            }
        }

        #endregion

        #region Overrides

        protected override void PerformLoad()
        {
            var items = Stores.RecipeEntries.Search(ListContext);

            EntityListModel result = new EntityListModel(ListContext);
            result.ProcessResults(items);

            result.LoadSelection();
            // The final UpdatePurchasedCountAndFooter call needs Collection assigned first,
            // because ItemCount and the footer rules read it.
            result.SelectionChanged += UpdatePurchasedCountAndFooter;
            Collection = result;

            Items = new ViewModelCollection(result,
                x => new IngredientRow(x));

            // Counts unflagged ingredient groups, formatted in the current culture: five groups
            // with two flagged shows 3.
            Items.DetailFormatter = s => s.Items.OfType<IngredientGroup2<RecipeItem>>().Count(y => !y.IsFlagged).ToString(CultureInfo.CurrentCulture);

            GridCollection = new AppCommands<IngredientRow>(
                result,
                x => x,
                x => new IngredientRow(x));

            UpdatePurchasedCountAndFooter();
        }

        private void UpdatePurchasedCountAndFooter()
        {
            // Footer text is set before ShowPurchasedFooter so the footer never appears without
            // its label; with no Collection both flags are false and the text is null.
            var showFooter = Collection != null && ListDisplayRules.HasAisleRows(ListContext, ItemCount, Collection.Count);
            PurchasedFooterText = showFooter ? ListDisplayRules.GetAisleLabel(ListContext, ItemCount) : null;
            ShowPurchasedFooter = showFooter;
            IsHidingEverything = Collection != null && ListDisplayRules.IsEmptyRow(ListContext, ItemCount, Collection.Count);
        }

        protected override void UpdateShowEmptyView()
        {
            // Extends the base refresh so the footer and the hide-everything flag are recomputed
            // whenever the empty view is.
            base.UpdateShowEmptyView();
            UpdatePurchasedCountAndFooter();
        }

        public void AddIngredientsFromText(string newText)
        {
            // Each non-empty line is parsed, saved and published on its own, so three lines create
            // three items.
            foreach (var ingredient in StringExtensions.ToNonEmptyLines(newText))
            {
                AddIngredient(ingredient);
            }
        }

        private void AddIngredient(string ingredient)
        {
            // The line is parsed into quantity, full ingredient text and instruction; the resolved
            // aisle supplies both uid and name.
            var model = MethodBodyRewriter.Instance.RewriteMethodBody(ingredient, true);

            var aisle = GroceryService.Instance.ResolveAisle(model);

            var item = new RecipeItem
            {
                Name = ingredient,
                Quantity = model.Quantity,
                Ingredient = model.FullText,
                Instruction = model.Instruction,
                AisleUid = aisle.Uid,
                AisleName = aisle.Name,

                ListUid = ListContext.Unit.Uid,
                OrderFlag = Stores.RecipeEntries.NextId(ListContext.Unit.Uid),
            };

            // Set before saving and publishing so it is already in place for any collection change
            // those trigger.
            LastAddedIngredient = item;
            Stores.RecipeEntries.Save(item);
            MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(item, ListKind.Shopping, true), typeof(RecipeItem));

            // Records the chosen aisle against the parsed ingredient text after the item is
            // stored.
            GroceryService.Instance.AssignIngredientAisle(item.Ingredient, aisle);
        }

        protected override void CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            base.CollectionChanged(sender, e);
            if (e.Action == NotifyCollectionChangedAction.Add ||
                e.Action == NotifyCollectionChangedAction.Replace ||
                e.Action == NotifyCollectionChangedAction.Move)
            {
                // Only the first new item is checked; a non-group item or no pending add leaves
                // the event unraised.
                if (e.NewItems[0] is IngredientGroup2<RecipeItem> && LastAddedIngredient != null)
                {
                    IngredientAdded?.Invoke(this, EventArgs.Empty);
                    // reset to null for the next add.
                    LastAddedIngredient = null;
                }
            }
        }

        #endregion

        private IngredientFilter _grocerylistKind = new IngredientFilter();
    }
}
