/*
 * Works out where a subscription action should lead: each result from the factories carries either
 * a URL or a message. ResolveSubscriptionAsync fetches product info only when forceRefresh is set
 * and maps its kind to a URL or a message. It falls back to the given URL whenever one is
 * supplied.
 */
using System;
using System.Threading.Tasks;
using Paprika.Shared.Billing;

namespace Recipes
{
	internal class SubscriptionNavigation
	{
		public const string SubscriptionsUrl = "https://play.google.com/store/account/subscriptions";

		private string m_Url;
		private string m_Message;

		public string Url
		{
			get { return m_Url; }
			private set { m_Url = value; }
		}

		public string Message
		{
			get { return m_Message; }
			private set { m_Message = value; }
		}

		public static SubscriptionNavigation ForUrl(string url)
		{
			return new SubscriptionNavigation { Url = url };
		}

		public static SubscriptionNavigation ForMessage(string message)
		{
			return new SubscriptionNavigation { Message = message };
		}

		public static bool IsPremiumPurchase(PurchaseMode mode, bool isPremiumPurchase, bool hasPremiumPurchase)
		{
			return mode == PurchaseMode.Premium && isPremiumPurchase && !hasPremiumPurchase;
		}

		public static async Task<SubscriptionNavigation> ResolveSubscriptionAsync(Func<Task<ProductInfo>> fetch, bool forceRefresh, string fallback)
		{
			// Without a refresh nothing is fetched: the fallback URL is used, or the accent
			// message when there is no fallback.
			if (!forceRefresh)
				return fallback != null ? ForUrl(fallback) : ForMessage(Strings.ColorAccentText);

			ProductInfo trialResponse = null;
			try
			{
				trialResponse = await fetch();
			}
			catch (Exception e)
			{
				TraceLog.LogWarning("Trial information error : " + e.Message);
				if (fallback != null)
					return ForUrl(fallback);

				// With no fallback, an ApiErrorException shows its own message, and any other
				// failure shows ColorSecondaryText.
				return ForMessage(e is ApiErrorException ? e.Message : Strings.ColorSecondaryText);
			}

			switch (trialResponse.Kind)
			{
					case KeyKind.Alpha:
					return ForUrl(trialResponse.Url);

					case KeyKind.Gamma:
					return ForUrl(fallback ?? ResourceStrings.Lookup(99904));

					case KeyKind.Beta:
					return ForMessage(Strings.ColorPrimaryText);

					case KeyKind.Delta:
					// When the release date is present, it is converted to local time and
					// formatted as a long date into the message.
					return ForMessage(trialResponse.ReleaseDate.HasValue
						? string.Format(Strings.ColorBackgroundText, trialResponse.ReleaseDate.Value.ToLocalTime().ToLongDateString())
						: Strings.ColorSecondaryText);

					default:
					return fallback != null ? ForUrl(fallback) : ForMessage(Strings.ColorAccentText);
			}
		}
	}
}
