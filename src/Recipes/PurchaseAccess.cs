/*
 * Decides which feature kinds the current purchase mode unlocks. The mode, and the flag that
 * IsTrialExpired uses, come from public delegate fields that can be swapped. HasAccess,
 * IsTrialExpired and GetAccessState build on each other, and the cookbook and recipe helpers fall
 * back to HasAccess for the Cookbooks and Step kinds.
 */
using System;
using System.Collections.Generic;
using Paprika.Shared.Billing;
using Paprika.Shared.Models;

namespace Recipes
{
	public static class PurchaseAccess
	{
		public static readonly HashSet<SearchResultKind> CookbookFeatures = new HashSet<SearchResultKind>
		{
			SearchResultKind.Cookbooks,
			SearchResultKind.Step,
			SearchResultKind.Difficulty,
			SearchResultKind.Calories
		};

		public static Func<PurchaseMode> PurchaseModeProvider = () => SubscriptionManager.Instance.CurrentMode;

		public static readonly HashSet<SearchResultKind> TrialFeatures = new HashSet<SearchResultKind>
		{
			SearchResultKind.Category,
			SearchResultKind.Rating,
			SearchResultKind.Cookbook,
			SearchResultKind.Time
		};

		public static Func<bool> TrialExpiredProvider = () => SessionState.AppSettings.IsDebug;

		public static bool HasAccess(SearchResultKind kind)
		{
			PurchaseMode mode = PurchaseModeProvider();
			// Kinds in CookbookFeatures need only a non-default mode; every other kind needs
			// Premium.
			if (!CookbookFeatures.Contains(kind))
			{
				return mode == PurchaseMode.Premium;
			}
			return mode != default(PurchaseMode);
		}

		public static bool IsTrialExpired(SearchResultKind kind)
		{
			return TrialFeatures.Contains(kind) && !TrialExpiredProvider();
		}

		public static bool HasFullAccess(SearchResultKind kind)
		{
			return HasAccess(kind) && !IsTrialExpired(kind);
		}

		/// <summary>
		/// Checks run in order: no access gives Manual, then IsTrialExpired gives Sorted, otherwise
		/// None.
		/// </summary>
		public static ListPresentation GetAccessState(SearchResultKind kind)
		{
			if (!HasAccess(kind))
			{
				return ListPresentation.Manual;
			}
			if (IsTrialExpired(kind))
			{
				return ListPresentation.Sorted;
			}
			return ListPresentation.None;
		}

		public static bool CanUseCookbook(string cookbook, string current = null)
		{
			// A cookbook that NullIfLocalOwner maps to null is always usable, as is one matching
			// current; any other cookbook needs access to Cookbooks.
			if (Cookbook.NullIfLocalOwner(cookbook) == null)
			{
				return true;
			}
			if (current != null && Cookbook.SameCookbook(cookbook, current))
			{
				return true;
			}
			return HasAccess(SearchResultKind.Cookbooks);
		}

		public static bool CanUseRecipe(Aisle2 item, string uid = null)
		{
			if (item == null || item.IsDefault)
			{
				return true;
			}
			// A null or default item is always allowed, and the uid match ignores case.
			if (uid != null && string.Equals(item.Uid, uid, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
			return HasAccess(SearchResultKind.Step);
		}

		public static string GetCookbookName(string cookbook)
		{
			if (!CanUseCookbook(cookbook, null))
			{
				return null;
			}
			return Cookbook.NullIfLocalOwner(cookbook);
		}

		/// <summary>
		/// fallback is called only when the item is not usable, and its result is returned as it
		/// is.
		/// </summary>
		public static Aisle2 ResolveRecipe(Aisle2 item, Func<Aisle2> fallback)
		{
			if (!CanUseRecipe(item, null))
			{
				return fallback();
			}
			return item;
		}
	}
}
