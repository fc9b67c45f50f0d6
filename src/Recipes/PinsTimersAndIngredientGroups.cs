/*
 * Keeps two app-wide singletons and the types that merge ingredient lines into groups. PinManager
 * loads a strict, all-cookbooks recipe list on first use and publishes an ImportJob whenever that
 * list changes. TimerManager loads logged timers and runs a half-second background ticker whenever
 * some timer has a completion date; the ticker raises Ticked on the UI thread and removes finished
 * timers with an alarm. IngredientMerger parses each item's quantity and ingredient text, with
 * parses cached in LookupCache, and finds candidate groups by parsed key through IngredientIndex.
 * It merges the item into the first compatible group, or else starts a new IngredientGroup2.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
namespace Recipes {
    internal class PinInfo {
        /// <summary>
        /// Defaults to true, so a new PinInfo describes a pinned state until told otherwise.
        /// </summary>
        private bool isPinned = true;
        public bool IsPinned {
            get { return isPinned; }
            set { isPinned = value; }
        }
        private int sortIndex;
        public int SortIndex {
            get { return sortIndex; }
            set { sortIndex = value; }
        }
        private int slot;
        public int Slot {
            get { return slot; }
            set { slot = value; }
        }
        private int column;
        public int Column {
            get { return column; }
            set { column = value; }
        }
        private ImportMode? kind;
        public ImportMode? Kind {
            get { return kind; }
            set { kind = value; }
        }
    }
    internal class PinManager {
        /// <summary>
        /// Lazy construction runs the recipe search once, on the first read of Instance, and its
        /// default mode lets only one thread build it.
        /// </summary>
        private static readonly Lazy<PinManager> instance = new Lazy<PinManager>(() => new PinManager());
        public static PinManager Instance => instance.Value;
        private RecipeListModel cookbooks;
        public RecipeListModel Cookbooks           {
            get { return cookbooks; }
            private set { cookbooks = value; }
        }
        /// <summary>
        /// Key equality follows the supplied comparer, so lookups for a recipe depend on that
        /// comparer and not on the Recipe4 reference.
        /// </summary>
        private Dictionary<Recipe4, PinInfo> pins = new Dictionary<Recipe4, PinInfo>(new FamilyMember<Recipe4>());
        /// <summary>
        /// The list is filled and its listener registered before CollectionChanged is subscribed,
        /// so events raised during the initial fill don't reach the handler.
        /// </summary>
        public PinManager() {
            var filter = new RecipeFilter3();
            filter.IsStrict = true;
            filter.AllCookbooks = true;
            var recipes = Stores.MealGroupService.SearchRecipes(filter);
            Cookbooks = new RecipeListModel(filter);
            Cookbooks.ProcessResults(recipes);
            Cookbooks.RegisterListener();
            Cookbooks.CollectionChanged += CollectionChanged;
        }
        /// <summary>
        /// Persists the favorite flag before storing the pin info; pinning a recipe that is already
        /// pinned overwrites its PinInfo.
        /// </summary>
        public void Pin(Recipe4 a, PinInfo b) {
            a.IsPinned = true;
            Stores.MealGroupService.SetRecipeFavorite(a);
            pins[a] = b;
            MessageBus.Instance.Publish(new ItemAssignment(a, ListKind.Custom, true), typeof(Recipe4));
        }
        /// <summary>
        /// Clears the selections and persists favorite, rating and notes. Removing a recipe that
        /// has no pin entry leaves the dictionary unchanged, but the save and publish still happen.
        /// </summary>
        public void Unpin(Recipe4 a) {
            a.IsPinned = false;
            a.SelectedIngredients = null;
            a.SelectedDirection = null;
            Stores.MealGroupService.SetRecipeFavorite(a);
            Stores.MealGroupService.SetRecipeRating(a);
            Stores.MealGroupService.SetRecipeNotes(a);
            pins.Remove(a);
            MessageBus.Instance.Publish(new ItemAssignment(a, ListKind.Custom, true), typeof(Recipe4));
        }
        /// <summary>
        /// Replaces the stored pin info only; nothing is persisted or published.
        /// </summary>
        public void SetPinState(Recipe4 a, PinInfo b) {
            pins[a] = b;
        }
        public PinInfo GetPinState(Recipe4 a) {
            return pins.GetValueOrNull(a);
        }
        /// <summary>
        /// Checks the loaded cookbook list by id rather than the pins dictionary, so the answer
        /// follows what the search returned.
        /// </summary>
        public bool HasPin(long a) {
            return Cookbooks.EntitiesById.ContainsKey(a);
        }
        /// <summary>
        /// Every change to the list publishes a fresh ImportJob; the sender and change details are
        /// ignored.
        /// </summary>
        void CollectionChanged (object a, System.Collections.Specialized.NotifyCollectionChangedEventArgs b) {
            MessageBus.Instance.Publish(new ImportJob());
        }
    }
    internal class TimerManager {
        private static readonly Lazy<TimerManager> instance = new Lazy<TimerManager>(() => new TimerManager());
        public static TimerManager Instance => instance.Value;
        public event EventHandler Ticked;
        private NameSortKind<TimerEntry> timers;
        public NameSortKind<TimerEntry> Timers           {
            get { return timers; }
            private set { timers = value; }
        }
        /// <summary>
        /// Null whenever no timer is running; only UpdateTicker creates or disposes it.
        /// </summary>
        private System.Threading.Timer ticker;
        /// <summary>
        /// LoadTimers must run first, because UpdateTicker enumerates Timers.
        /// </summary>
        private TimerManager () {
            LoadTimers();
            UpdateTicker();
        }
        /// <summary>
        /// RecordTime is called on the log store before its entries are read, and the change
        /// handler is attached only after the initial results are processed.
        /// </summary>
        private void LoadTimers()
        {
            Stores.Logs.RecordTime();
            var filter = new DisplayNameFilter();
            var entries = Stores.Logs.Entries(filter);
            Timers = new NameSortKind<TimerEntry>(filter);
            Timers.ProcessResults(entries);
            Timers.RegisterListener();
            Timers.CollectionChanged += OnTimersChanged;
        }
        public TimerEntry GetNextTimer()
        {
            // Only running timers (those with a completion date) qualify, and the one with the
            // fewest remaining seconds wins; the result is null when none run or Timers is null.
            return Timers?.Cast<TimerEntry>().Where(t => t.HasCompletionDate).OrderBy(t => t.RemainingSeconds).FirstOrDefault();
        }
        void OnTimersChanged (object a, System.Collections.Specialized.NotifyCollectionChangedEventArgs b) {
            UpdateTicker();
        }
        /// <summary>
        /// Runs on a thread-pool thread, so Ticked is marshalled to the UI while finished timers
        /// are removed right here on the timer thread.
        /// </summary>
        void OnTick (object a) {
            DispatcherHelper.BeginInvokeOnUi(RaiseTicked);
            RemoveFinishedTimers();
        }
        /// <summary>
        /// An invalid duration returns null without saving anything. CompletionDate is computed
        /// from RemainingSeconds only after TotalTime is set.
        /// </summary>
        public TimerEntry AddTimer(string a, double b)
        {
            if (!IsValidDuration(b))
            {
                return null;
            }
            TimerEntry t = new TimerEntry();
            t.Name = a;
            t.TotalTime = b;
            t.CompletionDate = DateTime.Now.AddSeconds(t.RemainingSeconds);
            Stores.Logs.Save(t);
            MessageBus.Instance.Publish(new ItemAssignment(t, ListKind.Shopping, true), typeof (TimerEntry));
            NotifyAdded(t);
            return t;
        }
        public static bool IsValidDuration(double a)
        {
            // For example 0.5 passes, while 0, -3, NaN and either infinity fail.
            return !double.IsNaN(a) && !double.IsInfinity(a) && a > 0;
        }
        /// <summary>
        /// Works on a snapshot list because RemoveTimer deletes entries while the loop runs. A
        /// timer that finished 90 s ago gives -90, which is at most -60, so it is removed. One that
        /// finished 30 s ago gives -30 and is paused. One still in the future is left alone.
        /// </summary>
        public void CheckTimers()
        {
            var entries = Timers?.Cast<TimerEntry>().ToList();
            if (entries == null)
            {
                return;
            }
            foreach (var t in entries)
            {
                if (!t.HasCompletionDate)
                {
                    continue;
                }
                if (!t.CompletionDate.HasValue)
                {
                    continue;
                }
                double seconds = (t.CompletionDate.Value - DateTime.Now).TotalSeconds;
                if (seconds <= -60)
                {
                    RemoveTimer(t, true);
                } else
                if (seconds <= 0)
                {
                    PauseTimer(t);
                }
            }
        }
        public void PauseTimer(TimerEntry timer)
        {
            // Remaining seconds are read into CurrentTime before CompletionDate is cleared,
            // turning a running timer into a stopped one that keeps its progress.
            timer.CurrentTime = timer.RemainingSeconds;
            timer.CompletionDate = null;
            Stores.Logs.Save(timer);
            MessageBus.Instance.Publish(new ItemAssignment(timer, ListKind.Custom, true), typeof (TimerEntry));
            NotifyStopped(timer);
        }
        public void ResumeTimer(TimerEntry timer)
        {
            // The reverse of pausing: the completion date is computed from RemainingSeconds while
            // CurrentTime still holds the paused value, and only then is CurrentTime cleared.
            timer.CompletionDate = DateTime.Now.AddSeconds(timer.RemainingSeconds);
            timer.CurrentTime = null;
            Stores.Logs.Save(timer);
            MessageBus.Instance.Publish(new ItemAssignment(timer, ListKind.Custom, true), typeof (TimerEntry));
            NotifyAdded(timer);
        }
        public void ResetTimer(TimerEntry timer)
        {
            // Stops the timer at its full duration rather than at its current progress.
            timer.CurrentTime = timer.TotalTime;
            timer.CompletionDate = null;
            Stores.Logs.Save(timer);
            MessageBus.Instance.Publish(new ItemAssignment(timer, ListKind.Custom, true), typeof (TimerEntry));
            NotifyStopped(timer);
        }
        public void EditTimer(TimerEntry timer, string a, double b)
        {
            // An invalid duration is ignored silently and nothing is saved.
            if (!IsValidDuration(b))
            {
                return;
            }
            var changeRunTime = timer.Restart(a, b);
            Stores.Logs.Save(timer);
            MessageBus.Instance.Publish(new ItemAssignment(timer, ListKind.Custom, true), typeof (TimerEntry));
            // Restart's result chooses the notification. True is treated as the timer now running;
            // false is treated as it being stopped.
            if (changeRunTime)
            {
                NotifyAdded(timer);
            } else
            {
                NotifyStopped(timer);
            }
        }
        /// <summary>
        /// Deletes from the log store and publishes with the Pantry list kind; the flag decides
        /// whether NotifyStopped is also called.
        /// </summary>
        public void RemoveTimer(TimerEntry timer, bool a)
        {
            Stores.Logs.Delete(timer);
            MessageBus.Instance.Publish(new ItemAssignment(timer, ListKind.Pantry, true), typeof (TimerEntry));
            if (a)
            {
                NotifyStopped(timer);
            }
        }
        public void NotifyAdded(TimerEntry timer)
        {
        }
        public void NotifyStopped(TimerEntry timer)
        {
        }
        /// <summary>
        /// The alarm loops until the alert dialog, awaited on the UI thread, is dismissed; only
        /// then is the player stopped.
        /// </summary>
        void PlayAlarm (TimerEntry timer) {
            var resource = System.Windows.Application.GetResourceStream(new Uri("Resources/Alarm.wav", UriKind.Relative));
            var soundPlayer = new System.Media.SoundPlayer(resource.Stream);
            soundPlayer.PlayLooping();
            DispatcherHelper.BeginInvokeOnUi(async () =>
            {
                await MessageDialogs.ShowAlertAsync(timer.DisplayName, Strings.StockEmptyText);
                soundPlayer.Stop();
            });
        }
        void RemoveFinishedTimers () {
            // Uses a snapshot because each removal deletes from the store backing Timers. Each
            // finished timer is removed before its alarm starts.
            foreach (var t in Timers.OfType<TimerEntry>().ToList()) {
                if (t.IsFinished) {
                    RemoveTimer(t, true);
                    PlayAlarm(t);
                }
            }
        }
        void UpdateTicker () {
            // The cast assumes every entry is a TimerEntry. A new ticker fires immediately (due
            // time 0) and then every 500 ms; disposing it when nothing runs stops the callbacks.
            var shouldRun = Timers.Any(t => ((TimerEntry) t).HasCompletionDate);
            if (shouldRun && ticker == null) {
                ticker = new System.Threading.Timer(OnTick, null, 0, 500);
            } else if (!shouldRun && ticker != null) {
                ticker.Dispose();
                ticker = null;
            }
        }
        private void RaiseTicked () {
            // A null check keeps a tick with no subscribers harmless.
            Ticked?.Invoke(this, new EventArgs());
        }
    }
    /// <summary>
    /// One displayed line standing for several equivalent items, with the shared quantity, name,
    /// instruction and parsed form.
    /// </summary>
    public class IngredientGroup2<T> where T : IGroceryItem {
        public string Quantity { get; set; } = "";
        private bool isMarked = false;
        public bool IsMarked
        {
            get { return isMarked; }
            set { isMarked = value; }
        }
        /// <summary>
        /// The First-based properties below call Members.First(), which throws on an empty set, so
        /// they require at least one member.
        /// </summary>
        private HashSet<T> members = new HashSet<T>();
        public HashSet<T> Members
        {
            get { return members; }
            set { members = value; }
        }
        public string IngredientName { get; set; } = "";
        public string Instruction { get; set; } = "";
        public bool IsFlagged
        {
            // True as soon as any RecipeItem member is purchased; members of other types never
            // count.
            get {
                foreach (T x in Members)
                {
                    if (x is RecipeItem y && y.Purchased)
                    {
                        return true;
                    }
                }
                return false;
            }
            set {
                // Flags are set at once on the calling thread, but saving is queued. The list is
                // built before the lambda, so the saves cover exactly the items that were flagged.
                var items = Members.OfType<RecipeItem>().ToList();
                foreach (var t in items)
                {
                    t.Purchased = value;
                }
                lock (syncLock)
                {
                    // Chaining onto the shared pendingSave under the lock runs saves one after
                    // another, in the order requested, on the thread pool. A failing save is
                    // logged and skips only that item's publish.
                    pendingSave = pendingSave.ContinueWith(_ =>
                    {
                        foreach (var t in items)
                        {
                            try
                            {
                                Stores.RecipeEntries.Save(t, true);
                            }
                            catch (Exception error)
                            {
                                TraceLog.LogError("Unhandled exception in NotifyNote", error);
                                continue;
                            }
                            MessageBus.Instance.Publish(new ItemAssignment(t, ListKind.Custom, true), typeof(RecipeItem));
                        }
                    }, TaskScheduler.Default);
                }
            }
        }
        /// <summary>
        /// Static fields of a generic class exist once per closed type, so every group with the
        /// same T shares this lock and save chain.
        /// </summary>
        static readonly object syncLock = new();
        static Task pendingSave = Task.CompletedTask;
        public string FirstAisleTitle => Members.First()?.AisleTitle;
        public string FirstAisleName => Members.First()?.AisleName;
        /// <summary>
        /// Falls back to 0 when the first member is null.
        /// </summary>
        public long FirstAisleOrderFlag => Members.First()?.AisleOrderFlag ?? 0;
        public string Category => (Members.First() as RecipeItem)?.RecipeDisplayName;
        public string Group => (Members.First() as RecipeItem)?.RecipeName;
        public string RecipeNames
        {
            get
            {
                // Throws if any member is not a RecipeItem. Names are de-duplicated and blanks
                // dropped; for example, members from Soup, Soup and Stew give two names joined by
                // ", ".
                var names = new HashSet<string>(Members.Cast<RecipeItem>().Select(n => n.RecipeName).Where(n => !string.IsNullOrEmpty(n)));
                return string.Join(", ", names);
            }
        }
        public string FirstAisleUid => Members.First()?.AisleUid;
        public string FirstAltCategory => (Members.First() as RecipeItem)?.ListUid;
        public string Name => RecipeItem.ComposeItemText(Quantity, IngredientName, Instruction);
        private Unit2 unit;
        public Unit2 Unit {
            get { return this.unit; }
            set { this.unit = value; }
        }
        private IngredientEntry2 parsed;
        public IngredientEntry2 Parsed {
            get { return parsed; }
            set { parsed = value; }
        }
        public IngredientGroup2 (T a, IngredientEntry2 b) {
            this.Assign(a, b);
        }
        /// <summary>
        /// Resets Members to just this item. Instruction is copied only from a RecipeItem;
        /// otherwise it keeps its previous value, which is "" for a new group. Unit comes from
        /// Clone() rather than the parsed entry's own Ingredient, since MergeInto later combines
        /// amounts into Unit and parsed entries are shared through LookupCache.
        /// </summary>
        public void Assign (T a, IngredientEntry2 b) {
            Members = new HashSet<T>();
            Members.Add(a);
            Quantity = a.Quantity;
            IngredientName = a.Ingredient;
            if (a is RecipeItem x) {
                Instruction = x.Instruction;
            }
            Unit = b.Ingredient?.Clone();
            Parsed = b;
        }
        public void CopyFrom (IngredientGroup2<T> a) {
            // Assigns a's member set itself, so adding or removing members on either group
            // afterwards affects both.
            this.Members = a.Members;
            Quantity = a.Quantity;
            IngredientName = a.IngredientName;
            Instruction = a.Instruction;
            Unit = a.Unit;
            Parsed = a.Parsed;
        }
        /// <summary>
        /// When b is true, both units must be absent, or both present and loosely matching; one
        /// missing unit fails. Both parsed forms must then exist and be equivalent whatever b is.
        /// </summary>
        public bool IsCompatibleWith<TOther>(IngredientGroup2<TOther> a, bool b) where TOther : IGroceryItem {
            if (b) {
                if (this.Unit != null && a.Unit == null) {
                    return false;
                }
                if (this.Unit == null && a.Unit != null) {
                    return false;
                }
                if (this.Unit != null || a.Unit != null) {
                    if (!this.Unit.MatchesLoosely(a.Unit)) {
                        return false;
                    }
                }
            }
            if (Parsed == null || a.Parsed == null) {
                return false;
            }
            if (!Parsed.IsEquivalentTo(a.Parsed)) {
                return false;
            }
            return true;
        }
    }
    /// <summary>
    /// A process-wide parse cache keyed by item text. The factory runs outside the lock, so two
    /// threads may parse the same key, and the later write wins.
    /// </summary>
    static class LookupCache {
        private static readonly object syncRoot = new object ();
        private static readonly Dictionary<string, IngredientEntry2> cache = new Dictionary<string, IngredientEntry2>();
        private const int MaxEntries = 4096;
        public static IngredientEntry2 GetOrCreate (string a, Func<string, IngredientEntry2> b) {
            lock (syncRoot) {
                if (cache.TryGetValue(a, out var z)) {
                    return z;
                }
            }
            var c = b(a);
            lock (syncRoot) {
                // Evicts everything at once rather than per entry. With 4096 entries, a new key
                // clears the cache and leaves one entry.
                if (cache.Count >= MaxEntries) {
                    cache.Clear();
                }
                cache[a] = c;
            }
            return c;
        }
    }
    public class IngredientIndex<T> where T : IGroceryItem {
        readonly Dictionary<string, List<IngredientGroup2<T>>> byKey = new Dictionary<string, List<IngredientGroup2<T>>>();
        /// <summary>
        /// Shared empty result for misses, so callers must not add to what Find returns; hits
        /// return the live bucket.
        /// </summary>
        static readonly List<IngredientGroup2<T>> None = new List<IngredientGroup2<T>>();
        public void Add (IngredientGroup2<T> a) {
            // Groups whose parse has no Key are never indexed, so Find can never return them.
            string key = a.Parsed?.Key;
            if (key == null) {
                return;
            }
            if (!byKey.TryGetValue(key, out var l)) {
                byKey[key] = l = new List<IngredientGroup2<T>>();
            }
            l.Add(a);
        }
        public List<IngredientGroup2<T>> Find (IngredientEntry2 a) {
            string key = a?.Key;
            if (key != null && byKey.TryGetValue(key, out var l)) {
                return l;
            }
            return None;
        }
        public static IngredientIndex<T> FromItems (IEnumerable<object> a) {
            var b = new IngredientIndex<T>();
            foreach (var x in a) {
                // Anything that is not a group of this T is skipped.
                if (x is IngredientGroup2<T> y) {
                    b.Add(y);
                }
            }
            return b;
        }
    }
    public class IngredientMerger<T> where T : SyncableEntity, IGroceryItem {
        private MethodBodyRewriter parser = new MethodBodyRewriter();
        public List<RecipeItem> CreateItems (List<string> a) {
            GroceryService b = GroceryService.Instance;
            List<RecipeItem> c = new List<RecipeItem>();
            // Ids are positions in the input, so three lines get ids 0, 1 and 2.
            for (int i = 0; i < a.Count; i++) {
                string line = a[i];
                IngredientEntry2 x = parser.RewriteMethodBody(line, true);
                Aisle e = b.ResolveAisle(x);
                RecipeItem y = new RecipeItem();
                y.Id = i;
                y.Quantity = x.Quantity;
                y.Ingredient = x.FullText;
                y.Instruction = x.Instruction;
                y.AisleUid = e.Uid;
                y.AisleName = e.Name;
                c.Add(y);
            }
            return c;
        }
        /// <summary>
        /// Joins quantity and ingredient with one space, skipping empty parts. "2 cups" and "flour"
        /// give "2 cups flour"; a quantity alone gives "2 cups"; both empty give "".
        /// </summary>
        static string BuildKey (T a) {
            string b = "";
            if (!string.IsNullOrEmpty(a.Quantity)) {
                b += a.Quantity;
            }
            if (!string.IsNullOrEmpty(a.Ingredient)) {
                if (b.Length > 0) {
                    b += " ";
                }
                b += a.Ingredient;
            }
            return b;
        }
        /// <summary>
        /// Groups keep the order in which their first item appears; only new groups are added to
        /// the result and the index.
        /// </summary>
        public List<IngredientGroup2<T>> MergeAll (List<T> a) {
            List<IngredientGroup2<T>> b = new List<IngredientGroup2<T>>();
            var map = new IngredientIndex<T>();
            foreach (var item in a) {
                var (found, i) = FindOrCreateGroup(item, map, true);
                if (!found) {
                    b.Add(i);
                    map.Add(i);
                }
            }
            return b;
        }
        public (bool, IngredientGroup2<T>) FindOrCreateGroup (T a, List<IngredientGroup2<T>> b, bool c, HashSet<IngredientGroup2<T>> d = null) {
            // Builds a fresh index from the list on every call.
            return FindOrCreateGroup(a, IngredientIndex<T>.FromItems(b), c, d);
        }
        /// <summary>
        /// c turns grouping on; groups in d are skipped. A purchased item only joins a group whose
        /// flag matches. The first candidate that MergeInto accepts gets the item and the result is
        /// (true, that group). Otherwise the result is (false, new group), and the caller must
        /// store the new group.
        /// </summary>
        public (bool, IngredientGroup2<T>) FindOrCreateGroup (T a, IngredientIndex<T> b, bool c, HashSet<IngredientGroup2<T>> d = null) {
            IngredientGroup2<T> e = null;
            bool success = false;
            RecipeItem x = a as RecipeItem;
            if (c) {
                if (x?.Separate == true) {
                    // Not allowed to group the note with any other ingredients.
                } else {
                    IngredientEntry2 l = GetParsed(a);
                    var candidates = b.Find(l);
                    foreach (var n in candidates) {
                        if (d != null && d.Contains(n)) {
                            // Let's not re-group in this case.
                        } else if (x != null && x.Purchased != n.IsFlagged) {
                            // Not allowed to group the note with regular ingredients.
                        } else if (MergeInto(a, n)) {
                            n.Members.Add(a);
                            e = n;
                            success = true;
                            break;
                        }
                    }
                }
            }
            if (!success) {
                IngredientEntry2 l = GetParsed(a);
                e = new IngredientGroup2<T>(a, l);
            }
            return (success, e);
        }
        public IngredientGroup2<T> CreateGroup (T a) {
            IngredientEntry2 b = GetParsed(a);
            return new IngredientGroup2<T>(a, b);
        }
        /// <summary>
        /// Removes by Id, then rebuilds the group from what is left. Assign on the first remaining
        /// member replaces a.Members with a new set, so adding later members doesn't modify the set
        /// being enumerated. HashSet order decides which member leads. Later members are added even
        /// when MergeInto returns false. If nothing remains, the old text stays with an empty set.
        /// </summary>
        public void RemoveFromGroup (IngredientGroup2<T> a, T b) {
            HashSet<T> c = a.Members;
            c.RemoveWhere(d => {
                return d.Id == b.Id;
            });
            int i = 0;
            foreach (T e in c) {
                if (i == 0) {
                    IngredientEntry2 f = GetParsed(e);
                    a.Assign(e, f);
                } else {
                    MergeInto(e, a);
                    a.Members.Add(e);
                }
                i++;
            }
        }
        private IngredientEntry2 GetParsed (T a) {
            // Items with the same quantity and ingredient text share one cached parse object.
            return LookupCache.GetOrCreate(BuildKey(a), ParseKey);
        }
        IngredientEntry2 ParseKey (string a) {
            return parser.RewriteMethodBody(a, true);
        }
        /// <summary>
        /// Unit presence must agree and the units must match loosely, then the parses must be
        /// equivalent. Only then is the item's amount combined into the group's Unit, and a failed
        /// Combine rejects the item.
        /// </summary>
        bool MergeInto (T a, IngredientGroup2<T> b) {
            IngredientEntry2 c = GetParsed(a);
            if (b.Unit != null && c.Ingredient == null) {
                return false;
            } else if (b.Unit == null && c.Ingredient != null) {
                return false;
            } else if (b.Unit != null || c.Ingredient != null) {
                if (!c.Ingredient.MatchesLoosely(b.Unit)) {
                    return false;
                }
            }
            if (!c.IsEquivalentTo(b.Parsed)) {
                return false;
            }
            if (b.Unit != null && c.Ingredient != null) {
                if (!b.Unit.Combine(c.Ingredient)) {
                    return false;
                }
                // Nested parts are combined only when both sides have one, both have Singular set,
                // the group still includes optional parts and the nested parts match loosely.
                // Otherwise IncludeOptional is turned off when Singular is set on both sides or
                // the nested parts differ exactly, and it is always turned off when either side
                // has no nested part.
                if (b.Unit.Nested != null && c.Ingredient.Nested != null) {
                    bool byRecipe = b.Unit.Singular != null && c.Ingredient.Singular != null;
                    if (byRecipe && b.Unit.IncludeOptional && b.Unit.Nested.MatchesLoosely(c.Ingredient.Nested)) {
                        b.Unit.Nested.Combine(c.Ingredient.Nested);
                    } else if (byRecipe || !b.Unit.Nested.MatchesExactly(c.Ingredient.Nested)) {
                        b.Unit.IncludeOptional = false;
                    }
                } else {
                    b.Unit.IncludeOptional = false;
                }
            }
            // A different ingredient text switches the name to the parsed main text; a differing
            // instruction is cleared to "", since no single instruction fits all members.
            if (b.IngredientName != a.Ingredient) {
                b.IngredientName = c.MainText;
            }
            if (a is RecipeItem x && b.Instruction != x.Instruction) {
                b.Instruction = "";
            }
            // After combining, the group's quantity text is regenerated from the merged Unit.
            if (b.Unit != null) {
                b.Quantity = b.Unit.Text;
            }
            return true;
        }
    }
    public static class GroupKindExtensions {
        public static string GetTitle(this ImportMode a) {
            // Only Merge and Replace have titles; any other value gives null.
            switch (a) {
                case ImportMode.Merge:
                    return Strings.AttachmentsText;
                case ImportMode.Replace:
                    return Strings.LinksText;
                default:
                    return null;
            }
        }
    }
    /// <summary>
    /// Plain property bag with no validation; Unit holds an ImportMode rather than a measurement
    /// unit.
    /// </summary>
    internal class MeasureInfo {
        private string label;
        public string Label {
            get { return label; }
            set { label = value; }
        }
        private InputKind source;
        public InputKind Source {
            get { return this.source; }
            set { this.source = value; }
        }
        private ImportMode unit;
        public ImportMode Unit {
            get { return unit; }
            set { unit = value; }
        }
        private double amount;
        public double Amount {
            get { return amount; }
            set { amount = value; }
        }
    }
    /// <summary>
    /// Plain property bag with no validation or defaults beyond the language's.
    /// </summary>
    internal class Measurement2 {
        private string name;
        public string Name {
            get { return name; }
            set { name = value; }
        }
        private double quantity;
        public double Quantity {
            get { return this.quantity; }
            set { this.quantity = value; }
        }
        private string notes;
        public string Notes {
            get { return notes; }
            set { notes = value; }
        }
    }
}
