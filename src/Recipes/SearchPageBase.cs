/*
 * A list view model that fills Collection with SharedItem records from ApiClient.ListReports,
 * pages newer and older records by date, and picks empty-state texts from the subscription mode,
 * the IsDebug setting and the last load error. The constructor subscribes four handlers on
 * MessageBus.Instance, and Unsubscribe removes the same four. ShowEmptyView is recomputed only
 * when the IsLoading or Collection setter reports a change through SetField, so the in-place
 * inserts and appends become visible when IsLoading returns to false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Paprika.Shared.Billing;

namespace Recipes;

public class EmptyStateListViewModel : BoolSortComparer
{
	protected string? TitleText;
	protected string? DescriptionText;
	protected string? ButtonText;

	public string? EmptyTitle
	{
		get => TitleText;
		set => SetField(ref TitleText, value, ResourceStrings.Lookup(35956));
	}

	public string? EmptyDescription
	{
		get => DescriptionText;
		set => SetField(ref DescriptionText, value, ResourceStrings.Lookup(33299));
	}

	public string? EmptyButton
	{
		get => ButtonText;
		set => SetField(ref ButtonText, value, ResourceStrings.Lookup(44915));
	}

	public override bool IsLoading
	{
		get => loadingState;
		set
		{
			if (SetField(ref loadingState, value, ResourceStrings.Lookup(41176))) UpdateShowEmptyView();
		}
	}
	
	/// <summary>
	/// Replacing the whole collection goes through the setter and refreshes ShowEmptyView, while
	/// InsertRange and AddRange change it in place and do not.
	/// </summary>
	ObservableCollection<object> collection = new();
	public ObservableCollection<object> Collection
	{
		get => collection;
		set
		{
			if(SetField(ref collection, value, ResourceStrings.Lookup(41160))) UpdateShowEmptyView();
		}
	}
	
	public Exception? LoadException
	{
		get; 
		private set;
	}
	
	public bool HasLoadFailed;
	public SharedItem? SelectedItem { get; set; }

	public EmptyStateListViewModel()
	{
		UpdateEmptyTexts();
		MessageBus.Instance.Subscribe<PurchaseModeHolder>(OnPurchased);
		MessageBus.Instance.Subscribe<ShoppingListDraft>(OnGoogleSignInChanged);
		MessageBus.Instance.Subscribe<PantryDraft>(OnDatabaseChanged);
		MessageBus.Instance.Subscribe<ImportSession>(OnShowMoreMessage);
	}

	public void Unsubscribe()
	{
		MessageBus.Instance.Unsubscribe<PurchaseModeHolder>(OnPurchased);
		MessageBus.Instance.Unsubscribe<ShoppingListDraft>(OnGoogleSignInChanged);
		MessageBus.Instance.Unsubscribe<PantryDraft>(OnDatabaseChanged);
		MessageBus.Instance.Unsubscribe<ImportSession>(OnShowMoreMessage);
	}

	bool UserShouldBeAbleToSeeItems => SessionState.AppSettings.IsDebug;

	static bool IsPremiumException(Exception exception) =>
		SubscriptionManager.Instance.CurrentMode != PurchaseMode.Premium && TaskExtensions.IsSpecificError(exception);

	/// <summary>
	/// When IsDebug is off, no fetch happens and only OnViewModelLoaded runs.
	/// </summary>
	public override void Load()
	{
		if (UserShouldBeAbleToSeeItems)
		{
			base.Load();
		}
		else
		{
			OnViewModelLoaded();
		}
	}

	protected override async Task PerformLoadAsync()
	{
		// The error is cleared first so that UpdateEmptyTexts at the end sees only this attempt's
		// failure.
		LoadException = null;
		try
		{
			var result = await ApiClient.Instance.ListReports(null, null);
			
			SetCollection(result);

			await TryPullBodyHtml(result);
			HasLoadFailed = false;
		}
		catch (Exception ex) when (IsPremiumException(ex))
		{
			TraceLog.LogInfo("GOLD NECESSARY");
			SetCollection(new List<SharedItem>());
			HasLoadFailed = true;
		}
		catch (Exception ex)
		{
			TraceLog.LogError("Error loading", ex);
			LoadException = ex;
		}

		// This runs after both catches so that a stored LoadException selects the error texts.
		UpdateEmptyTexts();
	}

	public async void LoadNewerItemsAsync()
	{
		if (!UserShouldBeAbleToSeeItems)
			return;

		IsLoading = true;

		try
		{
			// An empty collection or a non-SharedItem first element gives null here, so null is
			// passed as the date.
			var firstItem = Collection.FirstOrDefault() as SharedItem;
			var result = await ApiClient.Instance.ListReports(null, firstItem?.Date);

			// The newer items are placed at the front. HasLoadFailed is not changed on this path.
			ObservableCollectionExtensions.InsertRange(Collection, result.Cast<object>().ToList());
			await TryPullBodyHtml(result);
		}
		catch (Exception ex) when (IsPremiumException(ex))
		{
			TraceLog.LogInfo(ResourceStrings.Lookup(35942));
		}
		catch (Exception ex)
		{
			TraceLog.LogError(ResourceStrings.Lookup(35591), ex);
			LoadException = ex;
		}

		IsLoading = false;
	}

	public async void LoadOlderItemsAsync()
	{
		if (!UserShouldBeAbleToSeeItems)
			return;

		IsLoading = true;

		try
		{
			var lastItem = Collection.LastOrDefault() as SharedItem;
			// The last item's Date goes in the first argument, unlike LoadNewerItemsAsync, which
			// passes the first item's Date in the second.
			var result = await ApiClient.Instance.ListReports(lastItem?.Date, null);

			if (result.Count > 0)
			{
				ObservableCollectionExtensions.AddRange(Collection, result.Cast<object>().ToList());
				await TryPullBodyHtml(result);
			}
			else HasLoadFailed = true;
		}
		catch (Exception ex) when (IsPremiumException(ex))
		{
			TraceLog.LogInfo("GOLD NECESSARY");
			HasLoadFailed = true;
		}
		catch (Exception ex)
		{
			TraceLog.LogError("Error loading more", ex);
			LoadException = ex;
		}

		IsLoading = false;
	}

	/// <summary>
	/// The call receives the Date of the last item and then the Date of the first item. Errors are
	/// logged and swallowed, so a failure here never reaches the callers' catch blocks or undoes an
	/// update already made.
	/// </summary>
	async Task TryPullBodyHtml(List<SharedItem> items)
	{
		try
		{
			if (items.Count > 0)
			{
				var last = items.Last().Date;
				var first = items.First().Date;
				await ApiClient.Instance.LinkAccount(last, first);
			}
		}
		catch (Exception ex)
		{
			TraceLog.LogError(ResourceStrings.Lookup(35976), ex);
		}
	}

	void OnPurchased(PurchaseModeHolder _)
	{
		UpdateEmptyTexts();
		Load();
	}

	void OnGoogleSignInChanged(ShoppingListDraft _)
	{
		UpdateEmptyTexts();
		Load();
	}

	void OnDatabaseChanged(PantryDraft _)
	{
		// The collection is cleared without a reload. The new empty collection refreshes
		// ShowEmptyView through the setter.
		Collection = [];
		UpdateEmptyTexts();
	}

	void OnShowMoreMessage(ImportSession _) => LoadNewerItemsAsync();
	
	void SetCollection(List<SharedItem> groups) => Collection = new ObservableCollection<object>(groups);

	protected virtual void UpdateShowEmptyView()
	{
		ShowEmptyView = !IsLoading && Collection.Count == 0;
	}

	/// <summary>
	/// Branch order matters: a non-Premium mode wins over everything, then IsDebug off, then a
	/// stored error. The last two branches clear the button text to null.
	/// </summary>
	void UpdateEmptyTexts()
	{
		if (SubscriptionManager.Instance.CurrentMode != PurchaseMode.Premium)
		{
			EmptyTitle = Strings.EmailReadText;
			EmptyDescription = Strings.SearchNoMatchText;
			EmptyButton = Strings.EmailReadText;
		}
		else if (!SessionState.AppSettings.IsDebug)
		{
			EmptyTitle = Strings.CreateMealPlanText;
			EmptyDescription = Strings.SearchOptionsText;
			EmptyButton = Strings.ResumeText;
		}
		else if (LoadException is not null)
		{
			EmptyTitle = Strings.TermsText;
			EmptyDescription = Strings.SearchMatchText;
			EmptyButton = null;
		}
		else
		{
			EmptyTitle = Strings.CreateShoppingListText;
			EmptyDescription = Strings.SearchAdvancedText;
			EmptyButton = null;
		}
	}
}

public static class ModeExtensions2
{
	/// <summary>
	/// Any value other than Light, including unknown values, gets the same lookup as Dark.
	/// </summary>
	public static string GetName(this Theme theme) => theme switch
	{
		Theme.Light => ResourceStrings.Lookup(35624),
		Theme.Dark => ResourceStrings.Lookup(35783),
		_ => ResourceStrings.Lookup(35783)
	};
}
