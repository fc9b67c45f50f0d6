/*
 * Manages grocery lists, aisles and list items, and works out which aisle an ingredient belongs
 * in. On construction it seeds the default aisles when the aisle store is empty, makes sure a
 * default list exists, and loads aisles into a listener-backed collection that FindAisle reads
 * first. ResolveAisle tries a fixed cascade of sources and ends with the default aisle, and
 * BuildIngredients uses it to tag parsed ingredient lines before SaveItems stores them. Each
 * method that saves or deletes a RecipeItem or Aisle publishes an ItemAssignment on MessageBus
 * right after the store call, so listeners see every change in the order it happens.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Recipes;

public class GroceryService
{
    /// <summary>
    /// Lazy delays construction until Instance is first read; by then static initializers such as
    /// DefaultAisleNames have run, and the constructor's seeding depends on that list.
    /// </summary>
    private static readonly global::System.Lazy<GroceryService> instance = new global::System.Lazy<GroceryService>(() => new GroceryService());
    /// <summary>
    /// Aisle collection filled once by LoadAisles and kept current by the listener it registers;
    /// FindAisle falls back to the store when an aisle is not in it yet.
    /// </summary>
    private NameSortKind<Aisle> aisles;

    public static GroceryService Instance
    {
        get
        {
            return instance.Value;
        }
    }

    /// <summary>
    /// Seeding runs before LoadAisles so the newly saved default aisles are part of the first
    /// fetch; existence checks are skipped because the aisle store was just seen to be empty.
    /// </summary>
    public GroceryService()
    {
        if (Stores.Identities.Count() == 0)
        {
            this.EnsureDefaultAisles(false);
        }
        this.GetOrCreateDefaultList();
        this.LoadAisles();
    }

    /// <summary>
    /// Each default name gets OrderFlag equal to its position in DefaultAisleNames, so the aisles
    /// sort in that list's order: the first gets 0, the second 1 and so on. With checkExisting
    /// true, a name whose derived uid already has a stored aisle is left alone, so repeat calls add
    /// only the missing ones.
    /// </summary>
    public void EnsureDefaultAisles(bool checkExisting = true)
    {
        for (int index = 0; index < DefaultAisleNames.Count; index++)
        {
            string name = DefaultAisleNames[index];
            // The uid is derived from the name; the same value is used both for the lookup and for
            // any new aisle.
            string uid = StringExtensions.ComputeSha256Hex(name);
            Aisle aisle = checkExisting ? Stores.Identities.FindByName(uid) : null;
            if (aisle == null)
            {
                aisle = new Aisle();
                aisle.Name = name;
                aisle.OrderFlag = index;
                aisle.Uid = uid;
                aisle.Status = ResourceStrings.Lookup(103846);
                Stores.Identities.Save(aisle);
            }
        }
    }

    /// <summary>
    /// Builds and saves the list that GetOrCreateDefaultList falls back to; its Uid is derived from
    /// its name in the same way as the default aisle uids, and IsDefault marks it.
    /// </summary>
    private ItemList CreateDefaultList()
    {
        ItemList list = new ItemList();
        list.Name = ResourceStrings.Lookup(103516);
        list.Uid = StringExtensions.ComputeSha256Hex(list.Name);
        list.OrderFlag = 0L;
        list.IsDefault = true;
        list.RemindersList = ResourceStrings.Lookup(103500);
        list.Status = ResourceStrings.Lookup(103492);
        Stores.Categories.Save(list);
        return list;
    }

    /// <summary>
    /// Returns the list whose uid SaveItems last stored in LastUsedGroceryList2, unless no such
    /// list exists or its Status equals the excluded value; in those cases it returns the default
    /// list, creating it if needed.
    /// </summary>
    public ItemList GetSelectedList()
    {
        string uid = AppSettings2.LastUsedGroceryList2;
        if (uid != null)
        {
            ItemList list = Stores.Categories.FindByName(uid);
            if (list != null && list.Status != ResourceStrings.Lookup(103548))
            {
                return list;
            }
        }
        return this.GetOrCreateDefaultList();
    }

    /// <summary>
    /// Follows the same fallback pattern as GetSelectedList, but keyed on LastViewedGroceryList2
    /// and excluding a different status value.
    /// </summary>
    public ItemList GetDefaultList()
    {
        string uid = AppSettings2.LastViewedGroceryList2;
        if (uid != null)
        {
            ItemList list = Stores.Categories.FindByName(uid);
            if (list != null && list.Status != ResourceStrings.Lookup(103540))
            {
                return list;
            }
        }
        return this.GetOrCreateDefaultList();
    }

    /// <summary>
    /// Looks up the stored default list through FindCategory and creates and saves a new one only
    /// when that returns null.
    /// </summary>
    public ItemList GetOrCreateDefaultList()
    {
        ItemList list = Stores.Categories.FindCategory();
        if (list == null)
        {
            list = this.CreateDefaultList();
        }
        return list;
    }

    /// <summary>
    /// Tries three sources in turn: an aisle from FindDefault(false) is returned as is; one found
    /// only by FindDefault(true) is saved again and announced; otherwise a new aisle with OrderFlag
    /// 0 is created, saved and announced.
    /// </summary>
    public Aisle GetOrCreateDefaultAisle()
    {
        Aisle aisle = Stores.Identities.FindDefault(false);
        if (aisle != null)
        {
            return aisle;
        }
        // An aisle found only with the true flag is re-saved through Save(aisle, true) and
        // published before it is returned, so listeners learn of it.
        aisle = Stores.Identities.FindDefault(true);
        if (aisle != null)
        {
            Stores.Identities.Save(aisle, true);
            MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(aisle, ListKind.Shopping, true), typeof(Aisle));
            return aisle;
        }
        aisle = new Aisle();
        aisle.Name = ResourceStrings.Lookup(103532);
        aisle.Uid = StringExtensions.ComputeSha256Hex(aisle.Name);
        aisle.OrderFlag = 0L;
        aisle.Status = ResourceStrings.Lookup(103449);
        Stores.Identities.Save(aisle);
        MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(aisle, ListKind.Shopping, true), typeof(Aisle));
        return aisle;
    }

    /// <summary>
    /// Fetches aisles with an ItemOrderFilter, seeds the collection with them and registers its
    /// listener; the same filter instance is given to both the fetch and the collection.
    /// </summary>
    private void LoadAisles()
    {
        ItemOrderFilter filter = new ItemOrderFilter();
        IEnumerable<Aisle> results = Stores.Identities.Fetch(filter);
        this.aisles = new NameSortKind<Aisle>(filter);
        this.aisles.ProcessResults(results);
        this.aisles.RegisterListener();
    }

    /// <summary>
    /// Checks the cached collection first, then the store by uid, so an aisle saved after the cache
    /// was filled is still found.
    /// </summary>
    public Aisle FindAisle(string uid)
    {
        Aisle aisle = this.aisles.FindByKey(uid);
        if (aisle != null)
        {
            return aisle;
        }
        return Stores.Identities.FindByName(uid);
    }

    /// <summary>
    /// Records an ingredient's aisle choice as an AisleTag keyed by the ingredient name. Nothing is
    /// written when the label already points at the aisle, or when there is no label and the entry
    /// index already maps the name to an owner whose key equals the aisle's name.
    /// </summary>
    public void AssignIngredientAisle(string ingredientName, Aisle aisle)
    {
        if (string.IsNullOrEmpty(ingredientName))
        {
            return;
        }
        Aisle defaultAisle = this.GetOrCreateDefaultAisle();
        // The name is lowercased and trimmed before the lookup, so "  Flour " and "flour" share
        // one label.
        ingredientName = ingredientName.ToLower().Trim();
        AisleTag tag = Stores.Labels.FindLabel(ingredientName);
        if (tag != null)
        {
            if (tag.AisleUid == aisle.Uid)
            {
                return;
            }
            // An existing label is changed only for a non-default aisle; choosing the default
            // aisle for an ingredient that already has a label leaves that label untouched.
            if (aisle.Uid != defaultAisle.Uid)
            {
                tag.AisleUid = aisle.Uid;
                Stores.Labels.Save(tag, true);
                return;
            }
        }
        else
        {
            SeparatedName form = EntryIndex.Instance.FindForm(ingredientName);
            if (form != null && form.Owner.Key == aisle.Name)
            {
                return;
            }
            tag = new AisleTag();
            tag.Name = ingredientName;
            // A new label for the default aisle is saved without an AisleUid; ResolveAisle skips
            // labels whose AisleUid is null and goes on with the rest of its cascade.
            if (aisle.Uid != defaultAisle.Uid)
            {
                tag.AisleUid = aisle.Uid;
            }
            Stores.Labels.Save(tag);
        }
    }

    /// <summary>
    /// Picks an aisle by trying, in order: a stored label for the full text, the sense markers, the
    /// ingredient's resolved unit name, an index form for the full text, glosses matched together
    /// with their markers, then glosses alone. The first source that yields a stored aisle wins,
    /// and if none does the default aisle is returned (created if needed).
    /// </summary>
    public Aisle ResolveAisle(IngredientEntry2 entry)
    {
        Aisle aisle = null;
        // A label from AssignIngredientAisle takes precedence over every inferred source; a label
        // whose aisle no longer exists is passed over.
        AisleTag tag = Stores.Labels.FindLabel(entry.FullText);
        if (tag != null && tag.AisleUid != null)
        {
            aisle = this.FindAisle(tag.AisleUid);
            if (aisle != null)
            {
                return aisle;
            }
        }
        // Within one sense the first marker is checked before the second; if the matching aisle
        // key has no stored aisle, the loop moves on to the next sense.
        foreach (Sense sense in entry.Lines)
        {
            HashSet<string> markers = new HashSet<string>(sense.Markers);
            if (markers.Contains(ResourceStrings.Lookup(103441)))
            {
                aisle = Stores.Identities.FindByKey(ResourceStrings.Lookup(103432));
                if (aisle == null)
                {
                    continue;
                }
                return aisle;
            }
            else if (markers.Contains(ResourceStrings.Lookup(103485)))
            {
                aisle = Stores.Identities.FindByKey(ResourceStrings.Lookup(103476));
                if (aisle != null)
                {
                    return aisle;
                }
            }
        }
        // Only the singular unit is resolved; if it maps to either of the two listed unit names,
        // the aisle used by the second marker branch is tried.
        string unit = entry.Ingredient?.EffectiveSingular;
        if (unit != null)
        {
            string unitName = ConversionCatalog.Instance.ResolveName(unit);
            if (unitName == ResourceStrings.Lookup(103457) || unitName == ResourceStrings.Lookup(103645))
            {
                aisle = Stores.Identities.FindByKey(ResourceStrings.Lookup(103476));
                if (aisle != null)
                {
                    return aisle;
                }
            }
        }
        SeparatedName form = EntryIndex.Instance.FindForm(entry.FullText);
        if (form != null)
        {
            aisle = Stores.Identities.FindByKey(form.Owner.Key);
            if (aisle != null)
            {
                return aisle;
            }
        }
        // Glosses are first looked up together with their sense markers; the looser marker-free
        // lookup follows in the next loop and runs only if every tagged lookup failed.
        foreach (Sense sense in entry.Lines)
        {
            foreach (string gloss in sense.Glosses)
            {
                form = EntryIndex.Instance.FindFormByTags(gloss, sense.Markers);
                if (form != null)
                {
                    aisle = Stores.Identities.FindByKey(form.Owner.Key);
                    if (aisle != null)
                    {
                        return aisle;
                    }
                }
            }
        }
        foreach (Sense sense in entry.Lines)
        {
            foreach (string gloss in sense.Glosses)
            {
                form = EntryIndex.Instance.FindForm(gloss);
                if (form != null)
                {
                    aisle = Stores.Identities.FindByKey(form.Owner.Key);
                    if (aisle != null)
                    {
                        return aisle;
                    }
                }
            }
        }
        return this.GetOrCreateDefaultAisle();
    }

    /// <summary>
    /// Captures the group's current quantity, instruction, ingredient, first aisle uid and first
    /// alternate category in oldValues before the group is changed; the list overload compares the
    /// new values against these.
    /// </summary>
    public void SaveIngredients(IngredientGroup2<RecipeItem> group, string ingredient, string instruction, string quantity, Aisle aisle, ItemList list)
    {
        Dictionary<string, string> oldValues = new Dictionary<string, string>();
        oldValues[ResourceStrings.Lookup(103385)] = group.Quantity;
        oldValues[ResourceStrings.Lookup(102447)] = group.Instruction;
        oldValues[ResourceStrings.Lookup(102435)] = group.IngredientName;
        oldValues[ResourceStrings.Lookup(102614)] = group.FirstAisleUid;
        oldValues[ResourceStrings.Lookup(102604)] = group.FirstAltCategory;
        this.SaveIngredients(group.Members.ToList<RecipeItem>(), ingredient, instruction, quantity, aisle, list, oldValues);
    }

    /// <summary>
    /// Applies an edit to the items behind one displayed entry. A single item is updated in place.
    /// For several items, a change limited to aisle or list is applied to each item in place; any
    /// other change deletes them all and saves one combined item instead.
    /// </summary>
    public void SaveIngredients(List<RecipeItem> items, string ingredient, string instruction, string quantity, Aisle aisle, ItemList list, Dictionary<string, string> oldValues)
    {
        if (items.Count == 1)
        {
            RecipeItem item = items.First<RecipeItem>();
            item.Ingredient = ingredient;
            item.Instruction = instruction;
            item.Quantity = quantity;
            item.AisleUid = aisle.Uid;
            item.AisleName = aisle.Name;
            item.ListUid = list.Uid;
            item.Name = RecipeItem.ComposeItemText(quantity, ingredient, instruction);
            Stores.RecipeEntries.Save(item, true);
            MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(item, ListKind.Custom, true), typeof(RecipeItem));
            return;
        }
        // Each flag compares a new value with its entry in oldValues; the dictionary must hold
        // every key read here, or the indexer throws KeyNotFoundException.
        bool aisleChanged = aisle.Uid != oldValues[ResourceStrings.Lookup(102597)];
        bool listChanged = list.Uid != oldValues[ResourceStrings.Lookup(102651)];
        bool ingredientChanged = ingredient != oldValues[ResourceStrings.Lookup(102640)];
        bool instructionChanged = instruction != oldValues[ResourceStrings.Lookup(102631)];
        bool quantityChanged = quantity != oldValues[ResourceStrings.Lookup(102555)];
        if (aisleChanged || listChanged)
        {
            // Aisle and list changes are applied in place only when ingredient, instruction and
            // quantity are all unchanged; if any of those also changed, control falls through to
            // the replace path.
            if (!ingredientChanged && !instructionChanged && !quantityChanged)
            {
                if (aisleChanged)
                {
                    foreach (RecipeItem item in items)
                    {
                        item.AisleUid = aisle.Uid;
                        item.AisleName = aisle.Name;
                    }
                }
                if (listChanged)
                {
                    foreach (RecipeItem item in items)
                    {
                        item.ListUid = list.Uid;
                    }
                }
                foreach (RecipeItem item in items)
                {
                    Stores.RecipeEntries.Save(item, true);
                    MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(item, ListKind.Custom, true), typeof(RecipeItem));
                }
                return;
            }
        }
        // Example: three items for the same ingredient, and the user edits the quantity. All three
        // are deleted and announced, then one new item with the new quantity, text, aisle and list
        // is saved and announced.
        foreach (RecipeItem item in items)
        {
            item.DeleteEntity();
            MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(item, ListKind.Pantry, true), typeof(RecipeItem));
        }
        RecipeItem newItem = new RecipeItem();
        newItem.Quantity = quantity;
        newItem.Ingredient = ingredient;
        newItem.Instruction = instruction;
        newItem.AisleUid = aisle.Uid;
        newItem.AisleName = aisle.Name;
        newItem.Name = RecipeItem.ComposeItemText(quantity, ingredient, instruction);
        newItem.ListUid = list.Uid;
        Stores.RecipeEntries.Save(newItem);
        MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(newItem, ListKind.Custom, true), typeof(RecipeItem));
    }

    /// <summary>
    /// Turns (text, instruction, recipeName) tuples into unsaved RecipeItems: each text is parsed
    /// by RewriteMethodBody and given an aisle by ResolveAisle. ListUid and OrderFlag are left for
    /// SaveItems to set.
    /// </summary>
    public List<RecipeItem> BuildIngredients(List<(string, string, string)> specs)
    {
        List<RecipeItem> result = new List<RecipeItem>();
        for (int index = 0; index < specs.Count; index++)
        {
            (string text, string instruction, string recipeName) = specs[index];
            IngredientEntry2 entry = MethodBodyRewriter.Instance.RewriteMethodBody(text, true);
            Aisle aisle = this.ResolveAisle(entry);
            RecipeItem item = new RecipeItem();
            item.Name = text;
            item.Quantity = entry.Quantity;
            item.Ingredient = entry.FullText;
            // A non-empty instruction from the caller overrides the instruction parsed from the
            // text; null or empty keeps the parsed one.
            item.Instruction = (!string.IsNullOrEmpty(instruction) ? instruction : entry.Instruction);
            item.AisleUid = aisle.Uid;
            item.AisleName = aisle.Name;
            item.RecipeName = recipeName;
            result.Add(item);
        }
        return result;
    }

    /// <summary>
    /// Assigns each item to the list and gives it a consecutive OrderFlag starting at the store's
    /// NextId for that list. For example, if NextId returns 7, three items get 7, 8 and 9.
    /// </summary>
    public void SaveItems(List<RecipeItem> items, string listUid)
    {
        long next = Stores.RecipeEntries.NextId(listUid);
        foreach (RecipeItem item in items)
        {
            item.ListUid = listUid;
            item.OrderFlag = next++;
            Stores.RecipeEntries.Save(item);
            MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(item, ListKind.Shopping, true), typeof(RecipeItem));
        }
        // The list is stored as last used, which makes GetSelectedList return it afterwards.
        AppSettings2.LastUsedGroceryList2 = listUid;
    }

    /// <summary>
    /// Each parsed ingredient line becomes a spec with no instruction override and the recipe's
    /// display name; the return value is how many items were saved.
    /// </summary>
    public int ImportRecipeIngredients(Recipe4 recipe, ItemList list)
    {
        List<(string, string, string)> specs = (from line in recipe.ParseIngredientLines(null)
                                                select (line, (string)null, recipe.DisplayName)).ToList();
        List<RecipeItem> items = this.BuildIngredients(specs);
        this.SaveItems(items, list.Uid);
        return items.Count;
    }

    /// <summary>
    /// Returns the first list whose name SameItem matches; with no match it returns null, except
    /// for names IsIgnoredName accepts, which get the selected list instead.
    /// </summary>
    public ItemList FindListByName(string name)
    {
        ItemList list = (from x in Stores.Categories.FetchCategories().ToList()
                         where ItemNames.SameItem(name, x.Name)
                         select x).FirstOrDefault<ItemList>();
        if (list != null)
        {
            return list;
        }
        if (!ItemNames.IsIgnoredName(name))
        {
            return null;
        }
        return this.GetSelectedList();
    }

    /// <summary>
    /// Suggestions pass through a SortedSet, so duplicates are dropped and the result is sorted; a
    /// null name yields an empty list.
    /// </summary>
    public List<string> GetSuggestedNames(string name)
    {
        SortedSet<string> names = new SortedSet<string>();
        if (name != null)
        {
            List<string> suggestions = EntryIndex.Instance.Suggest(name);
            names.UnionWith(suggestions);
        }
        return names.ToList<string>();
    }

    /// <summary>
    /// Builds the catalog: stored labels matching the name come first, sorted case-insensitively
    /// and linked to their label, then index suggestions with no label of their own. An empty or
    /// null name returns an empty list.
    /// </summary>
    public List<CatalogEntry> GetCatalogEntries(string name)
    {
        List<CatalogEntry> entries = new List<CatalogEntry>();
        if (string.IsNullOrEmpty(name))
        {
            return entries;
        }
        List<AisleTag> tags = Stores.Labels.SearchLabels(name)
            .OrderBy(x => x.Name, global::System.StringComparer.CurrentCultureIgnoreCase)
            .ToList<AisleTag>();
        foreach (AisleTag tag in tags)
        {
            entries.Add(new CatalogEntry
            {
                Name = tag.Name,
                Mapping = tag
            });
        }
        // Case-insensitive, so a suggestion "milk" is left out when a label "Milk" is already
        // listed.
        HashSet<string> known = new HashSet<string>
        (
            from x in tags
            select x.Name,
            global::System.StringComparer.CurrentCultureIgnoreCase
        );
        foreach (string suggestion in this.GetSuggestedNames(name))
        {
            if (!known.Contains(suggestion))
            {
                entries.Add(new CatalogEntry
                {
                    Name = suggestion
                });
            }
        }
        return entries;
    }

    /// <summary>
    /// purchased selects KeepRemote presence, otherwise Merge; each matching item is deleted and
    /// announced separately.
    /// </summary>
    public void RemoveItemsFromList(ItemList list, bool purchased)
    {
        IngredientFilter filter = new IngredientFilter();
        filter.Unit = list;
        filter.Presence = (purchased ? ConflictPolicy.KeepRemote : ConflictPolicy.Merge);
        foreach (RecipeItem item in Stores.RecipeEntries.Search(filter))
        {
            item.DeleteEntity();
            MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(item, ListKind.Pantry, true), typeof(RecipeItem));
        }
    }

    /// <summary>
    /// Moves items by changing their ListUid and re-saving them; the members are copied into a list
    /// before the loop starts.
    /// </summary>
    public void MoveItemsToList(List<IngredientGroup2<RecipeItem>> groups, ItemList list)
    {
        foreach (IngredientGroup2<RecipeItem> group in groups)
        {
            List<RecipeItem> members = group.Members.ToList<RecipeItem>();
            foreach (RecipeItem item in members)
            {
                item.ListUid = list.Uid;
                Stores.RecipeEntries.Save(item, true);
                MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(item, ListKind.Custom, true), typeof(RecipeItem));
            }
        }
    }

    /// <summary>
    /// Saves a new RecipeItem for every group member with the same fields and the target ListUid;
    /// the source items stay where they were.
    /// </summary>
    public void CopyItemsToList(List<IngredientGroup2<RecipeItem>> groups, ItemList list)
    {
        foreach (IngredientGroup2<RecipeItem> group in groups)
        {
            foreach (RecipeItem item in group.Members)
            {
                RecipeItem copy = new RecipeItem();
                copy.Name = item.Name;
                copy.Quantity = item.Quantity;
                copy.Ingredient = item.Ingredient;
                copy.Instruction = item.Instruction;
                copy.AisleUid = item.AisleUid;
                copy.AisleName = item.AisleName;
                copy.Separate = item.Separate;
                copy.RecipeName = item.RecipeName;
                copy.ListUid = list.Uid;
                // The copy keeps the source item's OrderFlag rather than taking the next id in the
                // target list as SaveItems does.
                copy.OrderFlag = item.OrderFlag;
                Stores.RecipeEntries.Save(copy);
                MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(copy, ListKind.Shopping, true), typeof(RecipeItem));
            }
        }
    }

    /// <summary>
    /// The 24 default aisle names; their order sets each seeded aisle's OrderFlag in
    /// EnsureDefaultAisles.
    /// </summary>
    public static List<string> DefaultAisleNames = [ResourceStrings.Lookup(110284), ResourceStrings.Lookup(110334), ResourceStrings.Lookup(107561),
            ResourceStrings.Lookup(107738), ResourceStrings.Lookup(107721), ResourceStrings.Lookup(107775), ResourceStrings.Lookup(107750), ResourceStrings.Lookup(110910), ResourceStrings.Lookup(110892),
            ResourceStrings.Lookup(111069), ResourceStrings.Lookup(111062), ResourceStrings.Lookup(111051), ResourceStrings.Lookup(111097), ResourceStrings.Lookup(111081), ResourceStrings.Lookup(111012),
            ResourceStrings.Lookup(111009), ResourceStrings.Lookup(110675), ResourceStrings.Lookup(110718), ResourceStrings.Lookup(110696), ResourceStrings.Lookup(110621), ResourceStrings.Lookup(110613),
            ResourceStrings.Lookup(110624), ResourceStrings.Lookup(110794), ResourceStrings.Lookup(110786)];

}
