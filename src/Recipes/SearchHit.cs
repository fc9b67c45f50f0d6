using System;
using System.Collections.Generic;
using System.Linq;

namespace Recipes
{
    /// <summary>
    /// Scored text hit read from JSON.
    /// </summary>
    public class SearchHit
    {
        private string text; // Hit text
        private string source; // Hit source
        private int? score; // Hit score

        [Newtonsoft.Json.JsonProperty("text")]
        public string Text
        {
            get
            {
                return this.text;
            }
            set
            {
                this.text = value;
            }
        }

        [Newtonsoft.Json.JsonProperty("source")]
        public string Source
        {
            get
            {
                return this.source;
            }
            set
            {
                this.source = value;
            }
        }

        [Newtonsoft.Json.JsonProperty("score")]
        public int? Score
        {
            get
            {
                return this.score;
            }
            set
            {
                this.score = value;
            }
        }
    }

    /// <summary>
    /// Progress status read from JSON.
    /// </summary>
    public class SyncStatus
    {
        private string phase; // Current phase
        private string message;  // Status message

        [Newtonsoft.Json.JsonProperty("phase")]
        public string Phase
        {
            get
            {
                return this.phase;
            }
            set
            {
                this.phase = value;
            }
        }

        [Newtonsoft.Json.JsonProperty("message")]
        public string Message
        {
            get
            {
                return this.message;
            }
            set
            {
                this.message = value;
            }
        }
    }

    /// <summary>
    /// Saved web link with a title and creation date.
    /// </summary>
    public class WebClip
    {
        private long id; // ID of the clip
        private string title; // Title of the page
        private string url; // Link
        private DateTime? created; // Date the clip was created

		public long Id
		{
			get
			{
				return this.id;
			}
			set
			{
				this.id = value;
			}
		}

        public string Title
        {
            get
            {
                return this.title;
            }
            set
            {
                this.title = value;
            }
        }

        public string Url
        {
            get
            {
                return this.url;
            }
            set
            {
                this.url = value;
            }
        }

        public DateTime? Created
        {
            get
            {
                return this.created;
            }
            set
            {
                this.created = value;
            }
        }
    }

    /// <summary>
    /// Aisle entity for grouping shopping items in the supermarket.
    /// </summary>
    public class Aisle : SyncableEntity, IOrderable
    {
        private string name; // Display name of the aisle
        private long orderFlag; // Sort order position (lower values appear first)

        /// <summary>
        /// Display name of the aisle (e.g., "Produce", "Dairy", "Meat").
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("name")]
        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        /// <summary>
        /// Sort order position for displaying aisles in shopping lists.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("order_flag")]
        public long OrderFlag
        {
            get
            {
                return this.orderFlag;
            }
            set
            {
                this.orderFlag = value;
            }
        }

        /// <summary>
        /// Gets or sets the display name, using localized text for special aisle names.
        /// </summary>
        public string DisplayName
        {
            get
            {
                // If the lookup returns null, the result falls back to an empty string, so callers
                // never receive null.
                return Strings.LookupKeyName(Name) ?? "";
            }
            set
            {
                // Assigning the same text that is already displayed leaves Name untouched. This
                // keeps a localized built-in name from being replaced by its translated text.
                if (value != DisplayName)
                {
                    Name = value;
                }
            }
        }

        /// <summary>
        /// Gets the icon used to represent this aisle type.
        /// </summary>
        public string Icon => ResourceStrings.Lookup(5935);

        /// <summary>
        /// Converts this aisle to a dictionary for sync serialization.
        /// </summary>
        public override System.Collections.Specialized.OrderedDictionary ToDictionary()
        {
            return new System.Collections.Specialized.OrderedDictionary()
            {
                [ResourceStrings.Lookup(5920)] = Uid,
                [ResourceStrings.Lookup(6108)] = Status == ResourceStrings.Lookup(6108),
                [ResourceStrings.Lookup(6100)] = Name,
                [ResourceStrings.Lookup(6097)] = OrderFlag
            };
        }

        /// <summary>
        /// Deletes this aisle and reassigns all linked shopping items and aisle tags to the default aisle.
        /// </summary>
        public override void DeleteEntity()
        {
            // A synced aisle is only marked deleted so the deletion can reach the other side; an
            // unsynced one is removed outright. Items are moved to the default aisle in both
            // branches.
            if (IsSynced) // if sync
            {
                // Linked records are moved before the aisle is marked, so they never reference an
                // aisle already flagged as deleted.
                ReassignToDefaultAisle();
                Stores.Identities.Register(this);
                return;
            }

            DeleteEntityFromSync();
        }
        
        /// <summary>
        /// Reassigns linked entities and removes the aisle record.
        /// </summary>
        public override void DeleteEntityFromSync()
        {
            // Reassignment runs before the record is removed, while this aisle can still be used
            // to look up its linked records.
            ReassignToDefaultAisle();
            Stores.Identities.Delete(this);
        }

        /// <summary>
        /// Reassigns all shopping items and pantry items linked to this aisle to the default aisle, and unlinks aisle tags.
        /// </summary>
        private void ReassignToDefaultAisle()
        {
            // The default aisle is fetched or created first, so there is always a target for the
            // moved items even if it did not exist yet.
            Aisle default_aisle = GroceryService.Instance.GetOrCreateDefaultAisle();

            foreach (RecipeItem menug in Stores.RecipeEntries.ListForUser(this))
            {
                // Both the name and the UID are overwritten. The name is a copy used as a fallback
                // when the UID does not resolve, so leaving the old name would show a deleted
                // aisle.
                menug.AisleName = default_aisle.Name;
                menug.AisleUid = default_aisle.Uid;
                Stores.RecipeEntries.Save(menug, true);
                MessageBus.Instance.Publish(new ItemAssignment(menug, ListKind.Custom, true), typeof(RecipeItem));
            }

            foreach (PantryItem menug in Stores.ItemLists.GetItem(this))
            {
                menug.AisleName = default_aisle.Name;
                menug.AisleUid = default_aisle.Uid;
                Stores.ItemLists.Save(menug, true);
                MessageBus.Instance.Publish(new ItemAssignment(menug, ListKind.Custom, true), typeof(PantryItem));
            }

            // Aisle tags are unlinked by setting their UID to null instead of being moved to the
            // default aisle, unlike grocery and pantry items.
            foreach (AisleTag menug in Stores.Labels.ListForUser(this))
            {
                menug.AisleUid = null;
                Stores.Labels.Save(menug, true);
                MessageBus.Instance.Publish(new ItemAssignment(menug, ListKind.Custom, true), typeof(AisleTag));
            }
        }
    }

    public class AisleTag : SyncableEntity
    {
        private string name;
        private string aisleUid;

        [System.ComponentModel.DataAnnotations.Schema.Column("name")]
        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        [System.ComponentModel.DataAnnotations.Schema.Column("aisle_uid")]
        public string AisleUid
        {
            get
            {
                return this.aisleUid;
            }
            set
            {
                this.aisleUid = value;
            }
        }

        public override System.Collections.Specialized.OrderedDictionary ToDictionary()
        {
            return new System.Collections.Specialized.OrderedDictionary()
            {
                [ResourceStrings.Lookup(2692)] = Uid,
                [ResourceStrings.Lookup(2738)] = Status == ResourceStrings.Lookup(2738),
                [ResourceStrings.Lookup(1937)] = Name,
                [ResourceStrings.Lookup(1973)] = AisleUid
            };
        }

        public override void DeleteEntity()
        {
            // Synced tags are only marked deleted; unsynced ones are removed directly.
            if (IsSynced) // if sync
            {
                Stores.Labels.Register(this);
                return;
            }

            DeleteEntityFromSync();
        }

        public override void DeleteEntityFromSync()
        {
            Stores.Labels.Delete(this);
        }
    }

    /// <summary>
    /// Shopping list item entity representing a single grocery item to purchase.
    /// </summary>
    public class RecipeItem : SyncableEntity, IGroceryItem
    {
        private string name; // Item name
        private string quantity; // Quantity
        private string ingredient; // Ingredient
        private string instruction; // Instruction
        private string recipeName; // Recipe name
        private string aisleName; // Aisle name
        private string aisleUid; // Aisle UID
        private string listUid; // Shopping list UID
        private long orderFlag; // Sort order position (lower values appear first)
        private bool purchased; // Has this been purchased?
        private bool separate; // Separated in the list

        /// <summary>
        /// Name of the shopping item.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("name")]
        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        /// <summary>
        /// Quantity of the item to purchase.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("quantity")]
        public string Quantity
        {
            get
            {
                return this.quantity;
            }
            set
            {
                this.quantity = value;
            }
        }

        /// <summary>
        /// Ingredient name from the recipe.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("ingredient")]
        public string Ingredient
        {
            get
            {
                return this.ingredient;
            }
            set
            {
                this.ingredient = value;
            }
        }

        /// <summary>
        /// Additional preparation or purchasing instructions.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("instruction")]
        public string Instruction
        {
            get
            {
                return this.instruction;
            }
            set
            {
                this.instruction = value;
            }
        }

        /// <summary>
        /// Name of the recipe this item was added from.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("recipe_name")]
        public string RecipeName
        {
            get
            {
                return this.recipeName;
            }
            set
            {
                this.recipeName = value;
            }
        }

        /// <summary>
        /// Name of the aisle where this item can be found (denormalized).
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("aisle_name")]
        public string AisleName
        {
            get
            {
                return this.aisleName;
            }
            set
            {
                this.aisleName = value;
            }
        }

        /// <summary>
        /// UID of the aisle where this item can be found.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("aisle_uid")]
        public string AisleUid
        {
            get
            {
                return this.aisleUid;
            }
            set
            {
                this.aisleUid = value;
            }
        }

        /// <summary>
        /// UID of the shopping list this item belongs to.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("list_uid")]
        public string ListUid
        {
            get
            {
                return this.listUid;
            }
            set
            {
                this.listUid = value;
            }
        }

        /// <summary>
        /// Sort order position for displaying items within the list.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("order_flag")]
        public long OrderFlag
        {
            get
            {
                return this.orderFlag;
            }
            set
            {
                this.orderFlag = value;
            }
        }

        /// <summary>
        /// Whether this item has been purchased.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("purchased")]
        public bool Purchased
        {
            get
            {
                return this.purchased;
            }
            set
            {
                this.purchased = value;
            }
        }

        /// <summary>
        /// Whether this item has been marked to be shown in a separate section of the list.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("separate")]
        public bool Separate
        {
            get
            {
                return this.separate;
            }
            set
            {
                this.separate = value;
            }
        }

        /// <summary>
        /// Gets the aisle title by looking up the aisle UID.
        /// Falls back to the denormalized AisleName, then to a default text if neither is available.
        /// </summary>
        public string AisleTitle
        {
            get
            {
                // The live aisle wins over the stored name. The stored name is used only when the
                // UID is null or no longer resolves, and the default text only when both are
                // missing.
                if (AisleUid != null)
                {
                    Aisle aisle = GroceryService.Instance.FindAisle(AisleUid);
                    if (aisle != null)
                    {
                        return aisle.DisplayName;
                    }
                }

                if (!string.IsNullOrEmpty(AisleName))
                {
                    // The stored name is passed through the key lookup, so built-in aisle names
                    // still localize.
                    return Strings.LookupKeyName(AisleName);
                }

                return Strings.UnpublishText;
            }
        }

        /// <summary>
        /// Gets the aisle's sort order flag for ordering purposes.
        /// Returns the aisle's OrderFlag when AisleUid points to an existing aisle, otherwise 0.
        /// </summary>
        public long AisleOrderFlag
        {
            get
            {
                // A missing or unresolved aisle sorts as 0, so such items come before any aisle
                // with a positive order flag.
                if (AisleUid != null)
                {
                    Aisle aisle = GroceryService.Instance.FindAisle(AisleUid);
                    if (aisle != null)
                    {
                        return aisle.OrderFlag;
                    }
                }
                return 0;
            }
        }

        /// <summary>
        /// Title shown for the recipe group, using a default text when <see cref="RecipeName"/> is null or empty.
        /// </summary>
        public string RecipeDisplayName
        {
            get
            {
                // An empty recipe name is treated like null and replaced by the default group
                // title.
                if (!string.IsNullOrEmpty(RecipeName))
                {
                    return RecipeName;
                }
                return Strings.ImageQualityText;
            }
        }

        /// <summary>
        /// Converts this shopping item to a dictionary for sync serialization.
        /// </summary>
        public override System.Collections.Specialized.OrderedDictionary ToDictionary()
        {
            return new System.Collections.Specialized.OrderedDictionary()
            {
                [ResourceStrings.Lookup(1619)] = Uid,
                [ResourceStrings.Lookup(1602)] = Status == ResourceStrings.Lookup(1602),
                [ResourceStrings.Lookup(1658)] = Name,
                [ResourceStrings.Lookup(1644)] = OrderFlag,
                [ResourceStrings.Lookup(1635)] = Purchased,
                [ResourceStrings.Lookup(1561)] = RecipeName,
                [ResourceStrings.Lookup(1774)] = AisleName,
                [ResourceStrings.Lookup(1765)] = Ingredient,
                [ResourceStrings.Lookup(1688)] = Instruction,
                [ResourceStrings.Lookup(1289)] = Quantity,
                [ResourceStrings.Lookup(1342)] = Separate,
                [ResourceStrings.Lookup(1335)] = AisleUid,
                [ResourceStrings.Lookup(1325)] = ListUid
            };
        }

        /// <summary>
        /// Marks this shopping item for deletion, with special handling for sync operations.
        /// </summary>
        public override void DeleteEntity()
        {
            // Synced items are only marked deleted so sync can send the removal; unsynced items
            // never reached the server and are removed directly.
            if (IsSynced)
            {
                Stores.RecipeEntries.Register(this);
                return;
            }

            DeleteEntityFromSync();
        }

        /// <summary>
        /// Removes the shopping item record.
        /// </summary>
        public override void DeleteEntityFromSync()
        {
            Stores.RecipeEntries.Delete(this);
        }

        /// <summary>
        /// Concatenates the three strings in order. A separator follows a non-empty first part; the last part is
        /// preceded by a separator unless the text so far is empty or the last part starts with whitespace or punctuation.
        /// </summary>
        /// <param name="first">First part of the composed string.</param>
        /// <param name="middle">Middle part that will be appended in sequence.</param>
        /// <param name="last">Final part appended after the second string.</param>
        /// <returns>The composed text.</returns>
        public static string ComposeItemText(string first, string middle, string last)
        {
            // The first argument must be non-null; the Length checks on it and on the last
            // argument throw on null. The middle argument may be null.
            string retval = first;
            // The separator is placed only after a non-empty first part. For example, ("", "salt",
            // "") gives just "salt".
            if(retval.Length > 0)
            {
                retval += ResourceStrings.Lookup(1463);
            }
            retval += middle;        // The middle string is always needed anyway

            if (last.Length > 0)
            {
                char first_char = last[0];
                // The separator is skipped when the last part begins with whitespace or
                // punctuation. For example, a last part starting with ',' attaches directly, while
                // one starting with a letter gets a separator.
                if(retval.Length > 0 && !CharExtensions.IsWhitespace(first_char) && !CharExtensions.IsPunctuationOrSymbol(first_char))  
                {
                    retval = retval + ResourceStrings.Lookup(1463) + last;
                } else
                {
                    retval += last;
                }
            }

            return retval;
        }

        /// <summary>
        /// Title used for a grouping of items.
        /// </summary>
        public static string Separator = ResourceStrings.Lookup(1104);
    }

    /// <summary>
    /// Shopping list entity, optionally linked to a reminders list.
    /// </summary>
    public class ItemList : SyncableEntity, IOrderable
    {
        private string name; // Display name of the list
        private string remindersList; // Name of the reminders list this list syncs to
        private long orderFlag; // Sort order position (lower values appear first)
        private bool isDefault; // Whether this is the default list

        /// <summary>
        /// Display name of the shopping list.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("name")]
        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        /// <summary>
        /// Name of the reminders list that this list syncs to.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("reminders_list")]
        public string RemindersList
        {
            get
            {
                return this.remindersList;
            }
            set
            {
                this.remindersList = value;
            }
        }

        /// <summary>
        /// Sort order position for displaying lists.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("order_flag")]
        public long OrderFlag
        {
            get
            {
                return this.orderFlag;
            }
            set
            {
                this.orderFlag = value;
            }
        }

        /// <summary>
        /// Whether this is the default list.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("is_default")]
        public bool IsDefault
        {
            get
            {
                return this.isDefault;
            }
            set
            {
                this.isDefault = value;
            }
        }

        /// <summary>
        /// Gets or sets the display name, using localized text for the built-in list name.
        /// </summary>
        public string DisplayName
        {
            get
            {
                // Only this one stored name is swapped for localized text; any other name is shown
                // as stored, and null becomes an empty string.
                if (Name == ResourceStrings.Lookup(2520))
                {
                    return Strings.SendEmailText;
                }
                return Name ?? "";
            }
            set
            {
                // Writing back the localized default name does not overwrite the stored built-in
                // name, so it stays recognizable for localization.
                if (value != DisplayName)
                {
                    Name = value;
                }
            }
        }

        /// <summary>
        /// Gets the icon used to represent this list.
        /// </summary>
        public string Icon => ResourceStrings.Lookup(2441);

        /// <summary>
        /// Converts this shopping list to a dictionary for sync serialization.
        /// </summary>
        public override System.Collections.Specialized.OrderedDictionary ToDictionary()
        {
            return new System.Collections.Specialized.OrderedDictionary()
            {
                [ResourceStrings.Lookup(220)] = Uid,
                [ResourceStrings.Lookup(207)] = Status == ResourceStrings.Lookup(207),
                [ResourceStrings.Lookup(243)] = Name,
                [ResourceStrings.Lookup(230)] = OrderFlag,
                [ResourceStrings.Lookup(8059)] = IsDefault,
                [ResourceStrings.Lookup(8046)] = RemindersList
            };
        }

        /// <summary>
        /// Deletes this shopping list and all associated shopping items, with special handling for sync operations.
        /// </summary>
        public override void DeleteEntity()
        {
            // Items are deleted before the list in both branches, so no item is left with a list
            // UID that points at a removed list.
            if (IsSynced)
            {
                DeleteItems();
                Stores.Categories.Register(this);
                return;
            }

            DeleteEntityFromSync();
        }

        /// <summary>
        /// Removes the shopping list record and all associated items.
        /// </summary>
        public override void DeleteEntityFromSync()
        {
            DeleteItems();
            Stores.Categories.Delete(this);
        }

        /// <summary>
        /// Deletes all shopping items associated with this list.
        /// </summary>
        private void DeleteItems()
        {
            // The filter selects the grocery items belonging to this list; it is passed the list
            // itself rather than its UID.
            IngredientFilter conds = new IngredientFilter();
            conds.Unit = this;

            foreach (RecipeItem menug in Stores.RecipeEntries.Search(conds))
            {
                // Each item runs its own delete, so a synced item is marked deleted and an
                // unsynced one is removed, independent of how the list itself is deleted.
                menug.DeleteEntity();

                // The notice is published after the delete call, so listeners see the item in its
                // deleted state.
                MessageBus.Instance.Publish(new ItemAssignment(menug, ListKind.Pantry, true), typeof(RecipeItem));
            }
        }
    }

    /// <summary>
    /// Meal plan entity representing a planned entry on a date.
    /// </summary>
    public class MealPlanEntry : SyncableEntity
    {
        private string name; // Display name for the entry
        private long orderFlag; // Sort order position (lower values appear first)
        private long originalType; // Original type of the entry
        private string recipeUid; // UID of the recipe (for recipe-based entries)
        private string typeUid; // UID of the meal type
        private DateTime? date; // Date of the entry
        private bool isIngredient; // Whether this entry is an ingredient
        private string scale; // Scale multiplier for recipes (e.g. "1.5" = 50% more ingredients)

        /// <summary>
        /// Scale multiplier displayed as a badge suffix, or null when no scaling applies.
        /// </summary>
        public string ScaleLabel
        {
            get
            {
                // A null, empty or unparsable scale, or a scale equal to exactly 1, shows no
                // badge.
                if (string.IsNullOrEmpty(Scale))
                    return null;
                Fraction s = Fraction.ParseWithParser(Scale);
                // The check is against the parsed value, so any string form of one counts as
                // unscaled and produces no badge.
                if (s == null || s.ToDouble() == 1.0)
                    return null;
                // The label uses the raw Scale text rather than the parsed value, so it shows
                // exactly what was stored.
                return ResourceStrings.Lookup(8033) + Scale;
            }
        }

        /// <summary>
        /// Display name of the entry.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("name")]
        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        /// <summary>
        /// Sort order position for displaying entries in lists.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("order_flag")]
        public long OrderFlag
        {
            get
            {
                return this.orderFlag;
            }
            set
            {
                this.orderFlag = value;
            }
        }

        /// <summary>
        /// Original type of the entry.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("original_type")]
        public long OriginalType
        {
            get
            {
                return this.originalType;
            }
            set
            {
                this.originalType = value;
            }
        }

        /// <summary>
        /// UID of the recipe associated with this entry (for recipe-based entries).
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("recipe_uid")]
        public string RecipeUid
        {
            get
            {
                return this.recipeUid;
            }
            set
            {
                this.recipeUid = value;
            }
        }

        /// <summary>
        /// UID of the type (linked to meal type entity).
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("type_uid")]
        public string TypeUid
        {
            get
            {
                return this.typeUid;
            }
            set
            {
                this.typeUid = value;
            }
        }

        /// <summary>
        /// Date of the meal entry.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("date")]
        public DateTime? Date
        {
            get
            {
                return this.date;
            }
            set
            {
                this.date = value;
            }
        }

        /// <summary>
        /// Whether this entry is an ingredient.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("is_ingredient")]
        public bool IsIngredient
        {
            get
            {
                return this.isIngredient;
            }
            set
            {
                this.isIngredient = value;
            }
        }

        /// <summary>
        /// Scale multiplier for recipes (e.g. "1.5" = 50% more ingredients). Null when not applicable.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("scale")]
        public string Scale
        {
            get
            {
                return this.scale;
            }
            set
            {
                this.scale = value;
            }
        }

        /// <summary>
        /// Gets the display name of the entry, using the recipe name for recipe-based entries.
        /// </summary>
        public string DisplayName
        {
            get
            {
                // The recipe's name replaces Name only when RecipeUid resolves to a recipe with a
                // non-null display name; otherwise Name is used, or an empty string.
                string retval = Name ?? "";

                if (RecipeUid != null)
                {
                    string recipeName = Stores.MealGroupService.GetRecipeByUid(RecipeUid)?.DisplayName;
                    if (recipeName != null)
                    {
                        retval = recipeName;
                    }
                }

                return retval;
            }
        }

        /// <summary>
        /// Gets the formatted date title for the entry.
        /// </summary>
        public string DateTitle
        {
            get
            {
                // Date is read without a null check, so an entry with no date throws here.
                return Date.Value.ToShortDateString();
            }
        }

        /// <summary>
        /// Gets the meal type name by looking up the type UID.
        /// </summary>
        public string TypeTitle
        {
            get
            {
                // The display name comes from whatever category the registry resolves for this
                // entry, not directly from TypeUid.
                return CategoryRegistry.Instance.ResolveCategory(this).DisplayName;
            }
        }

        /// <summary>
        /// Converts this meal plan entry to a dictionary for sync serialization.
        /// </summary>
        public override System.Collections.Specialized.OrderedDictionary ToDictionary()
        {
            return new System.Collections.Specialized.OrderedDictionary()
            {
                [ResourceStrings.Lookup(5067)] = Uid,
                [ResourceStrings.Lookup(5061)] = Status == ResourceStrings.Lookup(5061),
                [ResourceStrings.Lookup(4750)] = OrderFlag,
                [ResourceStrings.Lookup(4741)] = Name,
                [ResourceStrings.Lookup(4798)] = DateHelper.FormatDate(Date, false),
                [ResourceStrings.Lookup(4795)] = OriginalType,
                [ResourceStrings.Lookup(4788)] = RecipeUid,
                [ResourceStrings.Lookup(4779)] = TypeUid,
                [ResourceStrings.Lookup(4436)] = IsIngredient,
                [ResourceStrings.Lookup(4465)] = Scale
            };
        }

        /// <summary>
        /// Creates a clone of this meal plan entry.
        /// </summary>
        public MealPlanEntry Clone()
        {
            // The copy includes the identity and sync state, so saving it affects the same record
            // rather than creating a new one.
            return new MealPlanEntry()
            {
                Id = Id,
                Uid = Uid,
                Status = Status,
                IsSynced = IsSynced,
                SyncHash = SyncHash,
                Name = Name,
                OrderFlag = OrderFlag,
                OriginalType = OriginalType,
                RecipeUid = RecipeUid,
                TypeUid = TypeUid,
                Date = Date,
                IsIngredient = IsIngredient,
                Scale = Scale
            };
        }

        /// <summary>
        /// Marks this meal plan entry for deletion, with special handling for sync operations.
        /// </summary>
        public override void DeleteEntity()
        {
            // The same sync rule as the other entities: mark synced entries deleted, and remove
            // unsynced ones from the store.
            if (IsSynced)
            {
                Stores.Sessions.Register(this);
                return;
            }

            DeleteEntityFromSync();
        }

        /// <summary>
        /// Removes the meal plan entry record.
        /// </summary>
        public override void DeleteEntityFromSync()
        {
            Stores.Sessions.Delete(this);
        }

        /// <summary>
        /// Generates a formatted date range string from a list of meal plan entries.
        /// </summary>
        /// <param name="entries">List of meal plan entries to generate the date range from.</param>
        /// <returns>A formatted string representing the date range, or empty string if list is empty.</returns>
        public static string FormatDateRange(List<MealPlanEntry> entries)
        {
            // An empty list returns early, before First and Last would throw on an empty sequence.
            if (entries.Count == 0)
            {
                return "";
            }

            // Entries are sorted by date so that the first and last give the range, whatever order
            // they arrive in. Every entry is expected to have a date, since the values are read
            // below without a null check.
            List<MealPlanEntry> orderer = entries.OrderBy(x => x.Date).ToList();

            MealPlanEntry start = orderer.First();
            MealPlanEntry end = orderer.Last();

            // Just one day
            if (DateTimeExtensions.IsSameDay(start.Date.Value, end.Date.Value))
            {
                return start.Date.Value.ToShortDateString();
            }

            return start.Date.Value.ToShortDateString() + ResourceStrings.Lookup(4459) + end.Date.Value.ToShortDateString();
        }

        /// <summary>
        /// Generates a separated string of display names from a collection of meal plan entries.
        /// </summary>
        /// <param name="entries">Collection of meal plan entries.</param>
        /// <returns>A separated string of display names.</returns>
        public static string JoinDisplayNames(IEnumerable<MealPlanEntry> entries)
        {
            // The display names are joined in the order the entries are enumerated; no sorting is
            // applied here.
            return string.Join(ResourceStrings.Lookup(4455), entries.Select(x => x.DisplayName));
        }
        
        /// <summary>
        /// Kind of meal plan entry.
        /// </summary>
        public enum EntryKind
        {
            /// <summary>
            /// These numbers are the enum's stored values, so renumbering changes the meaning of
            /// every value already stored.
            /// </summary>
            Recipe = 0,
            Note = 1,
            Alternate = 2,
            Extra = 3
        }

        /// <summary>
        /// Name of the grouping of meal planner entries.
        /// </summary>
        public static string Separator = ResourceStrings.Lookup(4449);
    }

    /// <summary>
    /// Type entity for categorizing meal plan entries.
    /// </summary>
    public class ApiResponse : SyncableEntity, IOrderable
    {
        private string name; // Name of the type
        private long orderFlag; // Sort order position (lower values appear first)
        private long? originalType; // Original built-in type (NULL for user-created types)
        /// <summary>
        /// Seconds after midnight; for example, 64800 is 18:00.
        /// </summary>
        private long exportTime; // Time the entry occurs (in seconds from midnight)
        private string color; // Color used in the calendar
        private DateTime? lastUsed; // Last time this type was used
        private bool exportAllDay; // Export the entry as an all-day calendar event

        /// <summary>
        /// Name of the meal type.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("name")]
        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        /// <summary>
        /// Sort order position for displaying types in lists.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("order_flag")]
        public long OrderFlag
        {
            get
            {
                return this.orderFlag;
            }
            set
            {
                this.orderFlag = value;
            }
        }

        /// <summary>
        /// Original built-in type. NULL for user-created types.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("original_type")]
        public long? OriginalType
        {
            get
            {
                return this.originalType;
            }
            set
            {
                this.originalType = value;
            }
        }

        /// <summary>
        /// Time the entry occurs (in seconds from midnight).
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("export_time")]
        public long ExportTime
        {
            get
            {
                return this.exportTime;
            }
            set
            {
                this.exportTime = value;
            }
        }

        /// <summary>
        /// Color used in the calendar.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("color")]
        public string Color
        {
            get
            {
                return this.color;
            }
            set
            {
                this.color = value;
            }
        }

        /// <summary>
        /// Last time this meal type was used.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("last_used")]
        public DateTime? LastUsed
        {
            get
            {
                return this.lastUsed;
            }
            set
            {
                this.lastUsed = value;
            }
        }

        /// <summary>
        /// Export the entry as an all-day calendar event.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("export_all_day")]
        public bool ExportAllDay
        {
            get
            {
                return this.exportAllDay;
            }
            set
            {
                this.exportAllDay = value;
            }
        }

        /// <summary>
        /// Whether this type was user-created (not a built-in type).
        /// </summary>
        public bool IsCustom
        {
            get
            {
                // A type with a non-null original type counts as custom only when that value is 0
                // and the UID is not the reserved one; a null original type always counts as
                // custom.
                if (OriginalType != null)
                {
                    return OriginalType.Value == 0 && Uid != ResourceStrings.Lookup(2504);
                }
                return true;
            }
        }

        /// <summary>
        /// Gets or sets the display name, using localized text for built-in type names.
        /// </summary>
        public string DisplayName
        {
            get
            {
                // Four built-in stored names map to localized text; any other name is returned
                // unchanged, and null becomes an empty string.
                string name = Name;

                if (name == ResourceStrings.Lookup(2479))
                {
                    return Strings.QuickExportText;
                }
                if (name == ResourceStrings.Lookup(2469))
                {
                    return Strings.QuickImportText;
                }
                if (name == ResourceStrings.Lookup(2143))
                {
                    return Strings.ShoppingAddText;
                }
                if (name == ResourceStrings.Lookup(2134))
                {
                    return Strings.ShoppingRemoveText;
                }

                return Name ?? "";
            }
            set
            {
                // Setting the value to the current display text is ignored, so built-in names keep
                // their stored form and still localize.
                if (value != DisplayName)
                {
                    Name = value;
                }
            }
        }

        /// <summary>
        /// Gets the icon used to represent this meal type.
        /// </summary>
        public string Icon => ResourceStrings.Lookup(2129);

        /// <summary>
        /// Converts this meal type to a dictionary for sync serialization.
        /// </summary>
        public override System.Collections.Specialized.OrderedDictionary ToDictionary()
        {
            return new System.Collections.Specialized.OrderedDictionary()
            {
                [ResourceStrings.Lookup(2122)] = Uid,
                [ResourceStrings.Lookup(2118)] = Status == ResourceStrings.Lookup(2118),
                [ResourceStrings.Lookup(2174)] = OrderFlag,
                [ResourceStrings.Lookup(2165)] = Name,
                [ResourceStrings.Lookup(2158)] = Color,
                [ResourceStrings.Lookup(2152)] = ExportAllDay,
                [ResourceStrings.Lookup(2075)] = ExportTime,
                [ResourceStrings.Lookup(2063)] = OriginalType
            };
        }

        /// <summary>
        /// Creates a clone of this meal type.
        /// </summary>
        public ApiResponse Clone()
        {
            // Identity, sync state and LastUsed are all copied, so the clone stands for the same
            // stored record.
            return new ApiResponse()
            {
                Id = Id,
                Uid = Uid,
                Status = Status,
                IsSynced = IsSynced,
                SyncHash = SyncHash,
                Name = Name,
                OrderFlag = OrderFlag,
                OriginalType = OriginalType,
                ExportTime = ExportTime,
                Color = Color,
                LastUsed = LastUsed,
                ExportAllDay = ExportAllDay
            };
        }

        /// <summary>
        /// Unlinks all associated entries and deletes this meal type, with special handling for sync operations.
        /// </summary>
        public override void DeleteEntity()
        {
            // Types that are synced keep a deleted marker for sync, while entries are unlinked in
            // both branches.
            if (IsSynced)
            {
                ClearTypeLinks();
                Stores.Devices.Register(this);
                return;
            }

            DeleteEntityFromSync();
        }

        /// <summary>
        /// Unlinks all associated entries and removes the meal type record.
        /// </summary>
        public override void DeleteEntityFromSync()
        {
            ClearTypeLinks();
            Stores.Devices.Delete(this);
        }

        /// <summary>
        /// Clears the type link of all meal plan entries associated with this meal type.
        /// </summary>
        private void ClearTypeLinks()
        {
            // Every entry of this type is detached before the type itself is deleted or marked
            // deleted, so no entry is left pointing at a removed type UID.
            foreach (MealPlanEntry misehi in Stores.Sessions.ListForDevice(this))
            {
                // Null, not an empty string, marks an entry with no type; the same rule applies to
                // the second store below.
                misehi.TypeUid = null;        // Meal plans need to have null, not empty strings
                // Each entry is saved with the second argument true; the same call form is used
                // for every cascaded update in this file.
                Stores.Sessions.Save(misehi, true);
                MessageBus.Instance.Publish(new ItemAssignment(misehi, ListKind.Custom, true));
            }

            // The type is linked from a second store of entries as well, and both stores must be
            // cleared or one of them keeps the stale UID.
            foreach (MealPlanEntry2 mimenueh in Stores.Images.ListForDevice(this))
            {
                mimenueh.TypeUid = null;        // Meal plans need to have null, not empty strings
                Stores.Images.Save(mimenueh, true);
                MessageBus.Instance.Publish(new ItemAssignment(mimenueh, ListKind.Custom, true));
            }
        }

        /// <summary>
        /// List of choices with their localized names and keys.
        /// </summary>
        public static List<BoundedCache> SlotChoices = new List<BoundedCache>()
        {
            new BoundedCache(Strings.ShoppingClearText, ResourceStrings.Lookup(2049)),
            new BoundedCache(Strings.ShoppingCheckText, ResourceStrings.Lookup(2105)),
            new BoundedCache(Strings.ShoppingUncheckText, ResourceStrings.Lookup(2097)),
            new BoundedCache(Strings.ShoppingEmailText, ResourceStrings.Lookup(2089)),
            new BoundedCache(Strings.ShoppingPrintText, ResourceStrings.Lookup(2081)),
            new BoundedCache(Strings.ShoppingShareText, ResourceStrings.Lookup(2265)),
            new BoundedCache(Strings.MealPlanText, ResourceStrings.Lookup(2257)),
            new BoundedCache(Strings.MealPlanAddText, ResourceStrings.Lookup(2249)),
            new BoundedCache(Strings.MealPlanRemoveText, ResourceStrings.Lookup(2241)),
            new BoundedCache(Strings.MealPlanWeekText, ResourceStrings.Lookup(2297))
        };

        /// <summary>
        /// Built-in meal slots.
        /// </summary>
        public enum SlotTime : long
        {
            Morning = 0,
            Midday = 1,
            /// <summary>
            /// These numbers are the enum's stored values, so changing them changes the meaning of
            /// every value already stored.
            /// </summary>
            Evening = 2,
            Anytime = 3
        }
    }

    /// <summary>
    /// Pair of a name and a key.
    /// </summary>
    public class BoundedCache
    {
        private string name;
        private string key;

        /// <summary>
        /// Name of the entry.
        /// </summary>
        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        /// <summary>
        /// Key of the entry.
        /// </summary>
        public string Key
        {
            get
            {
                return this.key;
            }
            set
            {
                this.key = value;
            }
        }

        /// <summary>
        /// Creates a new entry with the specified name and key.
        /// </summary>
        /// <param name="name">Name of the entry.</param>
        /// <param name="key">Key of the entry.</param>
        public BoundedCache(string name, string key)
        {
            Name = name;
            Key = key;
        }
    }

    /// <summary>
    /// Extension methods for meal slot enumerations.
    /// </summary>
    public static class MealSlotExtensions
    {
        /// <summary>
        /// Gets the name of the built-in meal slot.
        /// </summary>
        /// <param name="slot">Built-in meal slot enum value.</param>
        /// <returns>Name of the meal slot, or null if not a built-in slot.</returns>
        public static string GetName(this ApiResponse.SlotTime slot) => slot switch
        {
            ApiResponse.SlotTime.Morning => ResourceStrings.Lookup(2289),
            ApiResponse.SlotTime.Midday => ResourceStrings.Lookup(2279),
            ApiResponse.SlotTime.Evening => ResourceStrings.Lookup(5726),
            ApiResponse.SlotTime.Anytime => ResourceStrings.Lookup(5686),
            _ => null
        };

        /// <summary>
        /// Gets the key of the built-in meal slot.
        /// </summary>
        /// <param name="slot">Built-in meal slot enum value.</param>
        /// <returns>Key, or null if not a built-in slot.</returns>
        public static string GetKey(this ApiResponse.SlotTime slot) => slot switch
        {
            ApiResponse.SlotTime.Morning => ResourceStrings.Lookup(5681),
            ApiResponse.SlotTime.Midday => ResourceStrings.Lookup(5673),
            ApiResponse.SlotTime.Evening => ResourceStrings.Lookup(5665),
            ApiResponse.SlotTime.Anytime => ResourceStrings.Lookup(5849),
            _ => null
        };

        /// <summary>
        /// Gets the default start time for the built-in meal slot.
        /// </summary>
        /// <param name="slot">Built-in meal slot enum value.</param>
        /// <returns>Start time in seconds from midnight.</returns>
        public static long GetStartTimeSeconds(this ApiResponse.SlotTime slot) => slot switch
        {
            ApiResponse.SlotTime.Morning => 28800,  // 8:00
            ApiResponse.SlotTime.Midday => 43200,  // 12:00
            ApiResponse.SlotTime.Evening => 64800,  // 18:00
            ApiResponse.SlotTime.Anytime => 0,      // midnight
            _ => 0
        };

        /// <summary>
        /// Determines whether this is an all-day slot.
        /// </summary>
        /// <param name="slot">Built-in meal slot enum value.</param>
        /// <returns>True for the anytime slot, otherwise false.</returns>
        public static bool IsAnytime(this ApiResponse.SlotTime slot) => slot == ApiResponse.SlotTime.Anytime;
    }
}
