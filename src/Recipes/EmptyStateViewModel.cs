/*
 * Backs a screen that shows family members, then a header entry and invite entries, in one flat
 * collection, plus empty-state text chosen from purchase mode, IsSignedIn, layout and the last
 * load error. Load runs the base load path only when IsSignedIn returns true; otherwise it goes
 * straight to OnViewModelLoaded. PerformLoadAsync fills both lists from the login response,
 * rebuilds the collection and refreshes the empty-state text. Handlers subscribed in the
 * constructor reload or clear the lists on bus messages, and UnsubscribeMessages removes those
 * same four handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Paprika.Shared.Billing;

namespace Recipes {
  public class EmptyStateViewModel : BoolSortComparer {
    protected bool showInviteButton = true;
    protected bool showContextMenuHint;
    protected string emptyTitle;
    protected string emptyDescription;
    protected string emptyButton;
    protected bool isCompactLayout;
    private List<FamilyMember> items = new List<FamilyMember>();
    private List<IngredientGroup2> products = new List<IngredientGroup2>();
    private ObservableCollection<object> collection = new ObservableCollection<object>();
    private Exception loadError;
    private IUserNotifier alerts;
    /// <summary>
    /// Gate for premium-only actions: true only when the current purchase mode is Premium. It can
    /// be replaced through the internal IsFeatureEnabled property.
    /// </summary>
    private Func<bool> isFeatureEnabled = () => SubscriptionManager.Instance.CurrentMode == PurchaseMode.Premium;
    private Func<bool> isSignedIn = () => SessionState.AppSettings.IsDebug;

    public bool ShowInviteButton {
      get { return showInviteButton; }
      set { SetField(ref showInviteButton, value, ResourceStrings.Lookup(36342)); }
    }

    public bool ShowContextMenuHint {
      get { return showContextMenuHint; }
      set { SetField(ref showContextMenuHint, value, ResourceStrings.Lookup(33521)); }
    }

    public string EmptyTitle {
      get { return emptyTitle; }
      set { SetField(ref emptyTitle, value, ResourceStrings.Lookup(38790)); }
    }

    public string EmptyDescription {
      get { return emptyDescription; }
      set { SetField(ref emptyDescription, value, ResourceStrings.Lookup(38822)); }
    }

    public string EmptyButton {
      get { return emptyButton; }
      set { SetField(ref emptyButton, value, ResourceStrings.Lookup(38520)); }
    }

    /// <summary>
    /// ShowEmptyView is recomputed only when SetField reports that the loading flag changed.
    /// </summary>
    public override bool IsLoading {
      get { return loadingState; }
      set {
        if (SetField(ref loadingState, value, ResourceStrings.Lookup(43011))) {
          UpdateShowEmptyView();
        }
      }
    }

    /// <summary>
    /// Replacing the list rebuilds Collection, and the Collection setter then refreshes
    /// ShowEmptyView. The same holds for Products.
    /// </summary>
    public List<FamilyMember> Items {
      get { return items; }
      set {
        items = value;
        RebuildCollection();
      }
    }

    public List<IngredientGroup2> Products {
      get { return products; }
      set {
        products = value;
        RebuildCollection();
      }
    }

    public ObservableCollection<object> Collection {
      get { return collection; }
      set {
        if (SetField(ref collection, value, ResourceStrings.Lookup(41894))) {
          UpdateShowEmptyView();
        }
      }
    }

    /// <summary>
    /// Has no change notification; it reaches the view only through the texts ApplyEmptyState
    /// picks.
    /// </summary>
    public Exception LoadError {
      get { return loadError; }
      private set { loadError = value; }
    }

    public bool IsCompactLayout {
      get { return isCompactLayout; }
      set {
        if (SetField(ref isCompactLayout, value, ResourceStrings.Lookup(56847))) {
          ApplyEmptyState();
        }
      }
    }

    public IUserNotifier Alerts {
      get { return alerts; }
      set { alerts = value; }
    }

    internal Func<bool> IsFeatureEnabled {
      get { return isFeatureEnabled; }
      set { isFeatureEnabled = value; }
    }

    internal Func<bool> IsSignedIn {
      get { return isSignedIn; }
      set { isSignedIn = value; }
    }

    /// <summary>
    /// ApplyEmptyState runs first so the empty-state texts are set before any message or load
    /// arrives.
    /// </summary>
    public EmptyStateViewModel() {
      ApplyEmptyState();
      MessageBus.Instance.Subscribe<PurchaseModeHolder>(OnLibraryChanged);
      MessageBus.Instance.Subscribe<ShoppingListDraft>(OnShoppingListDraft);
      MessageBus.Instance.Subscribe<PantryDraft>(OnPantryDraft);
      MessageBus.Instance.Subscribe<PendingChangeSet>(OnPendingChanges);
    }

    public void UnsubscribeMessages() {
      MessageBus.Instance.Unsubscribe<PurchaseModeHolder>(OnLibraryChanged);
      MessageBus.Instance.Unsubscribe<ShoppingListDraft>(OnShoppingListDraft);
      MessageBus.Instance.Unsubscribe<PantryDraft>(OnPantryDraft);
      MessageBus.Instance.Unsubscribe<PendingChangeSet>(OnPendingChanges);
    }

    public override void Load() {
      if (IsSignedIn()) {
        base.Load();
        return;
      }
      OnViewModelLoaded();
    }

    /// <summary>
    /// The error is cleared first so a later successful load drops the error texts. The backing
    /// fields are assigned directly so the collection is rebuilt once, not once per property
    /// setter.
    /// </summary>
    protected override async Task PerformLoadAsync() {
      LoadError = null;
      try {
        var response = await ApiClient.Instance.Login();
        items = response.Family;
        products = response.Invites;
        RebuildCollection();
      } catch (Exception ex) {
        TraceLog.LogError(ResourceStrings.Lookup(36327), ex);
        LoadError = ex;
      }
      // Runs after both success and failure; on failure the lists keep their previous contents.
      ApplyEmptyState();
    }

    /// <summary>
    /// Example: 2 members and 3 invites give 6 entries: the 2 members, one Group3 header, then the
    /// 3 invites. With no invites, no header is added.
    /// </summary>
    public void RebuildCollection() {
      var newCollection = new ObservableCollection<object>();
      if (Items.Count > 0) {
        ObservableCollectionExtensions.AddRange(newCollection, Items.Cast<object>().ToList());
      }
      if (Products.Count > 0) {
        newCollection.Add(new Group3(Strings.CreateText));
        ObservableCollectionExtensions.AddRange(newCollection, Products.Cast<object>().ToList());
      }
      Collection = newCollection;
      // The hint needs a non-empty collection and local-only mode.
      ShowContextMenuHint = newCollection.Count > 0 && SubscriptionManager.Instance.IsLocalOnly;
    }

    /// <summary>
    /// When signed in, the lists are reloaded; otherwise both are emptied through the fields and
    /// rebuilt once.
    /// </summary>
    internal void OnLibraryChanged(PurchaseModeHolder message) {
      ApplyEmptyState();
      UpdateInviteState();
      if (IsSignedIn()) {
        Load();
        return;
      }
      items = new List<FamilyMember>();
      products = new List<IngredientGroup2>();
      RebuildCollection();
    }

    private void OnShoppingListDraft(ShoppingListDraft message) {
      ApplyEmptyState();
      UpdateInviteState();
      Load();
    }

    /// <summary>
    /// Clears the lists without a reload, and leaves the empty-state texts as they are.
    /// </summary>
    private void OnPantryDraft(PantryDraft message) {
      UpdateInviteState();
      items = new List<FamilyMember>();
      products = new List<IngredientGroup2>();
      RebuildCollection();
    }

    private void OnPendingChanges(PendingChangeSet message) {
      Load();
    }

    /// <summary>
    /// The method is async void, so every failure is handled inside it. Alerts must be assigned
    /// before this or the sibling methods run.
    /// </summary>
    public async void LoadGroupItemsAsync(FamilyMember group) {
      try {
        Items = await ApiClient.Instance.ListUsers(group.Uid);
        Alerts.ShowAlert(Strings.CookingStepsText, string.Format(Strings.CreateSectionText, group.DisplayName));
      } catch (Exception ex) {
        TraceLog.LogError(ResourceStrings.Lookup(36266), ex);
        Alerts.ShowError(ex.Message);
      }
    }

    /// <summary>
    /// Premium is checked before any request. Errors that IsSpecificError matches show the premium
    /// prompt rather than the exception message.
    /// </summary>
    public async void RestoreAccountAsync(IngredientGroup2 account) {
      if (!IsFeatureEnabled()) {
        Alerts.ShowPremiumRequired();
        return;
      }
      try {
        Products = await TaskExtensions.RunAsync(() => ApiClient.Instance.ListFolders(account.Code));
        Alerts.ShowAlert(Strings.CookingStepsText, string.Format(Strings.CreateNoteText, account.email));
      } catch (Exception ex) {
        TraceLog.LogError(ResourceStrings.Lookup(35916), ex);
        if (TaskExtensions.IsSpecificError(ex)) {
          Alerts.ShowPremiumRequired();
        } else {
          Alerts.ShowError(ex.Message);
        }
      }
    }

    public async void LoadProductsAsync(IngredientGroup2 account) {
      try {
        Products = await ApiClient.Instance.ListTags(account.Code);
        Alerts.ShowAlert(Strings.CookingStepsText, Strings.CreateListText);
      } catch (Exception ex) {
        TraceLog.LogError(ResourceStrings.Lookup(36226), ex);
        Alerts.ShowError(ex.Message);
      }
    }

    /// <summary>
    /// Checks run in priority order and the first match wins. Example: premium mode, not compact,
    /// LoadError set gives the error title and description with no button.
    /// </summary>
    internal void ApplyEmptyState() {
      if (!IsFeatureEnabled()) {
        EmptyTitle = Strings.EmailReadText;
        EmptyDescription = Strings.CreateReminderText;
        EmptyButton = Strings.EmailReadText;
        return;
      }
      // Compact layout matters only when IsSignedIn is false, and it outranks a load error.
      if (IsCompactLayout && !IsSignedIn()) {
        EmptyTitle = Strings.CreateMealPlanText;
        EmptyDescription = Strings.SearchScopeText;
        EmptyButton = Strings.ResumeText;
        return;
      }
      if (LoadError != null) {
        EmptyTitle = Strings.TermsText;
        EmptyDescription = Strings.SearchPlaceholderText;
        EmptyButton = null;
        return;
      }
      if (IsSignedIn()) {
        EmptyTitle = Strings.SearchEmptyText;
        EmptyDescription = Strings.SearchClearText;
        EmptyButton = SubscriptionManager.Instance.IsLocalOnly ? Strings.CreateImageText : null;
        return;
      }
      // Clearing all three texts makes the last branch show no empty-state content.
      EmptyTitle = null;
      EmptyDescription = null;
      EmptyButton = null;
    }

    /// <summary>
    /// Reads the two source lists, not Collection, so the Group3 header never counts as content.
    /// </summary>
    protected virtual void UpdateShowEmptyView() {
      ShowEmptyView = !IsLoading && Items.Count == 0 && Products.Count == 0;
    }

    /// <summary>
    /// The invite button follows local-only mode alone; the hint also needs a non-empty collection.
    /// </summary>
    private void UpdateInviteState() {
      ShowInviteButton = SubscriptionManager.Instance.IsLocalOnly;
      ShowContextMenuHint = Collection.Count > 0 && SubscriptionManager.Instance.IsLocalOnly;
    }
  }
}
