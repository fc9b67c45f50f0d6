/*
 * Holds the app's purchase mode, derived from a signed token and reconciled with any locally
 * proven subscription. When SessionState.AppSettings.IsDebug is set, RefreshStatusAsync fetches
 * the token, stores it and passes it to ApplyToken. ApplyToken calls ParseAndValidate, which
 * checks the signature, issuer, lifetime, category and account UID, stores Token, picks the "mode"
 * or "trq" claim depending on whether "exp" has passed, and arms a one-shot expiry timer.
 * ApplyToken then publishes the reconciled mode through SetMode. When the timer fires,
 * handleSubscriptionExpiry runs on the UI thread and either re-arms it or revalidates. Subclasses
 * plug in through the virtual members for local subscriptions, the expected UID and status
 * notifications.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using Paprika.Shared.Billing;
using Sentry;

namespace Recipes;

/// <summary>
/// Subscription state backed by a signed token.
/// </summary>
public class SubscriptionStatus
{
    protected const string IssuerDomain = "recipes.example";

    /// <summary>
    /// Guards subscriptionExpiryTimer and subscriptionExpiry, which updateSubscriptionExpiry and
    /// the UI-thread expiry handler both read and replace.
    /// </summary>
    private readonly object subscriptionExpiryLock = new();

    /// <summary>
    /// Filled lazily by GetSigningKey and reused for every later validation.
    /// </summary>
    protected ECDsaSecurityKey signingKey;

    /// <summary>One-off timer for revalidating the active period when it lapses between signed tokens.</summary>
    private System.Threading.Timer? subscriptionExpiryTimer;

    /// <summary>The current active period's expiry.</summary>
    private DateTime? subscriptionExpiry;

    /// <summary>
    /// Daily item quota that HasQuotaFor enforces only while CurrentMode is Free.
    /// </summary>
    protected static int freeDailyLimit = 50;

    protected static PurchaseMode DefaultMode = PurchaseMode.Free;

    public static readonly bool IsTestMode = false;

    /// <summary>
    /// Passed as ValidAlgorithms, so validation rejects a token whose header names any other
    /// algorithm.
    /// </summary>
    protected static readonly string[] AllowedAlgorithms = new[] { "RS256" };

    /// <summary>
    /// Caps the timer delay. For an expiry three days away, the timer fires after one day, finds
    /// the expiry still ahead and re-arms, until the real expiry is reached.
    /// </summary>
    private static readonly TimeSpan MaxSubscriptionExpiryTimerPeriod = TimeSpan.FromDays(1);

    /// <summary>
    /// Added to the timer delay so the callback runs just after the expiry, when the check in
    /// handleSubscriptionExpiry sees it has passed.
    /// </summary>
    protected static readonly TimeSpan ExpiryGrace = TimeSpan.FromSeconds(10L);

    public PurchaseMode CurrentMode
    {
        get;
        protected set;
    }

    /// <summary>
    /// The validated subscription token.
    /// </summary>
    public JwtSecurityToken Token
    {
        get;
        protected set;
    }

    public bool IsActive
    {
        get;
        protected set;
    }

    /// <summary>
    /// Account holding the subscription.
    /// </summary>
    public string AccountUid
    {
        get;
        protected set;
    }

    /// <summary>
    /// Daily limit for free users.
    /// </summary>
    public static int FreeDailyLimit => freeDailyLimit;

    /// <summary>
    /// True if the token has no purchase claim.
    /// </summary>
    public bool IsLocalOnly
    {
        get
        {
            var token = Token;
            // With no token, purchase stays null and the property reports true.
            var purchase = token is null ? null : JwtExtensions.GetClaimValue(token, "purchase");

            if (!String.IsNullOrEmpty(purchase))
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Purchase mode according to the token's claims.
    /// </summary>
    public PurchaseMode? TokenPurchaseMode
    {
        get
        {
            var paywall = Token;

            if (paywall is null)
            {
                return null;
            }

            var temporalExpiration = JwtExtensions.GetClaimValue(paywall, "exp");

            // A missing or non-numeric "exp" falls through to the "mode" claim, as a token with no
            // expiry does.
            if (temporalExpiration != null && long.TryParse(temporalExpiration, out long result))
            {
                if (DateTimeOffset.FromUnixTimeSeconds(result).UtcDateTime < DateTime.UtcNow)
                {
                    // Once "exp" has passed, the "trq" claim decides; parseMode turns a missing
                    // claim into Free.
                    return parseMode(JwtExtensions.GetClaimValue(paywall, "trq"));
                }
            }

            return parseMode(JwtExtensions.GetClaimValue(paywall, "mode"));
        }
    }

    public bool CanAct()
    {
        return HasQuotaFor(1);
    }

    public static bool PassesPremiumGate(bool isWaitingForAccount, PurchaseMode purchaseMode)
    {
        // True when not waiting for an account, or regardless of waiting when the mode is Premium.
        return !isWaitingForAccount || purchaseMode == PurchaseMode.Premium;
    }

    /// <summary>
    /// Checks if the user may add the given count today.
    /// </summary>
    public bool HasQuotaFor(int count)
    {
        // Non-free modes skip the count. Example with a limit of 50 and 48 items today: count 2
        // gives 50, which is not above 50, so true; count 3 gives 51, so false.
        return CurrentMode != PurchaseMode.Free || !(Stores.MealGroupService.GetTodayCount() + count > freeDailyLimit);
    }

    /// <summary>
    /// Fetches the current user's token from the server and applies it.
    /// </summary>
    public async Task RefreshStatusAsync()
    {
        try
        {
            var user = await ApiClient.Instance.GetCurrentUser();
            var token = (string)user[ResourceStrings.Lookup(114078)];

            // With the debug setting off, the fetched token is neither stored nor applied, and the
            // method returns before AccountStatusUpdated.
            if (!SessionState.AppSettings.IsDebug)
            {
                TraceLog.LogInfo(ResourceStrings.Lookup(114054));
                return;
            }

            AppSettings2.AccountStatus2 = token;
            ApplyToken(token);
        }
        catch (Exception exception) when (HttpStatusException.IsUnauthorized(exception))
        {
            // On an unauthorized response with the debug setting on, the stored and current tokens
            // are dropped and the local status is rechecked; AccountStatusUpdated is not called on
            // this path.
            if (!SessionState.AppSettings.IsDebug)
            {
                return;
            }

            TraceLog.LogWarning(ResourceStrings.Lookup(115018));
            AppSettings2.AccountStatus2 = null;
            Token = null;
            RecheckLocalSubscriptionStatus();
            return;
        }
        catch (Exception exception)
        {
            // Any other failure, including one thrown while applying the token, is logged and
            // swallowed, so callers never see it.
            TraceLog.LogError(ResourceStrings.Lookup(115160), exception);
            return;
        }

        // Reached only after a fetched token has been passed to ApplyToken.
        await AccountStatusUpdated();
    }

    protected virtual void RecheckLocalSubscriptionStatus()
    {
    }

    /// <summary>
    /// True if the refreshed token grants the premium mode.
    /// </summary>
    public async Task<bool> IsPremiumAsync()
    {
        // Refreshes only when already Premium; otherwise returns false without contacting the
        // server.
        if (CurrentMode != PurchaseMode.Premium || !SessionState.AppSettings.IsDebug)
        {
            return false;
        }

        TraceLog.LogInfo("CheckIfUserIsEntitled: prolongating paywall session");

        await RefreshStatusAsync();

        // Reads the token's claims rather than CurrentMode, which local reconciliation may have
        // raised above the server's value.
        return TokenPurchaseMode == PurchaseMode.Premium;
    }

    protected virtual Task AccountStatusUpdated()
    {
        return Task.CompletedTask;
    }

    protected virtual bool HasLocalSubscription => false;

    protected virtual PurchaseMode LocallyProvenMode
    {
        get
        {
            if (!HasLocalSubscription)
            {
                return PurchaseMode.Free;
            }

            return PurchaseMode.Premium;
        }
    }

    private PurchaseMode reconcilePurchaseMode(PurchaseMode fromServer)
    {
        // Prefers the locally proven mode when it is at least as high as the server's.
        var local = LocallyProvenMode;
        // Picks whichever is higher in the enum's numeric order, so a local subscription can raise
        // the server's mode but never lower it.
        return fromServer <= local ? local : fromServer;
    }

    /// <summary>
    /// The UID the token's subject must match for the token to be trusted.
    /// </summary>
    protected virtual string? ExpectedAccountUid => SessionState.AppSettings.Uid;

    public void ApplyToken(string token)
    {
        // Null means the token failed a check; CurrentMode then keeps its old value and nothing is
        // published.
        var newMode = ParseAndValidate(token);
        if (newMode == null)
        {
            return;
        }
        SetMode(reconcilePurchaseMode(newMode.Value));
    }

    /// <summary>
    /// Validates the signed token and returns the purchase mode it grants.
    /// </summary>
    protected PurchaseMode? ParseAndValidate(String payload)
    {
        var handler = new JwtSecurityTokenHandler();

        // Keeps claim names exactly as they appear in the token, so the raw-name lookups such as
        // "uid" and "exp" below find them.
        handler.MapInboundClaims = false;

        ECDsaSecurityKey key;

        try
        {
            // A key that cannot be imported is logged and reported, and the token is treated as
            // invalid.
            key = GetSigningKey();
        }
        catch (CryptographicException exception)
        {
            TraceLog.LogError("leOadPaywallClaims: could not load signing key as assembled from source code", exception);
            SentrySdk.CaptureException(exception);
            return null;
        }

        // Lifetime is validated but an expiration time is not required, so a token without "exp"
        // passes and later arms no timer; the audience is not checked.
        var validationParameters = new TokenValidationParameters
        {
            ValidateIssuerSigningKey = true,
            IssuerSigningKey = key,
            ValidAlgorithms = AllowedAlgorithms,

            ValidateIssuer = true,
            ValidIssuer = "recipes.example",

            ValidateAudience = false,

            ValidateLifetime = true,

            RequireExpirationTime = false
        };

        try
        {
            SecurityToken validated;

            // Throws on any failed check; the catch below turns that into null.
            handler.ValidateToken(payload, validationParameters, out validated);

            var token = (JwtSecurityToken)validated;

            var category = JwtExtensions.GetClaimValue(token, ResourceStrings.Lookup(99106));

            // An absent category claim passes; a present one must equal the looked-up value.
            if (category != null && category != ResourceStrings.Lookup(110470))
            {
                TraceLog.LogWarning("loadPayWallClaims: token isn't for device");
                return null;
            }

            var accountUid = JwtExtensions.GetClaimValue(token, "uid");

            var expectedUid = ExpectedAccountUid;

            // The UID must match case-insensitively; a null expected UID skips this check.
            if (expectedUid is not null && !string.Equals(accountUid, expectedUid, StringComparison.OrdinalIgnoreCase))
            {
                TraceLog.LogWarning("loadPayWallClaims: token isn't for required account holder");
                return null;
            }

            // Token is replaced only after the category and UID checks pass.
            Token = token;

            // determine the active period according to the signed token

            var temporalExpiration = JwtExtensions.GetClaimValue(token, "exp");

            DateTime? selectedExpiration = null;

            if (temporalExpiration is not null)
            {
                // Convert.ToInt64 throws on a non-numeric "exp", which the catch turns into null
                // after Token has already been replaced.
                selectedExpiration = DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(temporalExpiration)).UtcDateTime;
            }

            PurchaseMode activeMode;

            if (selectedExpiration is null || selectedExpiration >= DateTime.UtcNow)
            {
                activeMode = parseMode(JwtExtensions.GetClaimValue(token, "mode"));
            }
            else
            {
                activeMode = parseMode(JwtExtensions.GetClaimValue(token, "trq"));
            }

            // Re-arms the timer on every successful validation and replaces any pending one.
            updateSubscriptionExpiry(selectedExpiration);

            return activeMode;
        }
        catch (Exception exception)
        {
            TraceLog.LogError("loadAgentReceipt: could not validate paywall token", exception);
            return null;
        }
    }

    /// <summary>
    /// Maps a numeric purchase mode claim onto a purchase mode; defaults to free for anything
    /// unrecognized.
    /// </summary>
    private static PurchaseMode parseMode(string? mode)
    {
        // A numeric string naming a defined enum value maps to it; null, non-numeric text or an
        // undefined number all give Free.
        if (mode is not null && int.TryParse(mode, out var value) && System.Enum.IsDefined(typeof(PurchaseMode), value))
        {
            return (PurchaseMode)value;
        }

        return PurchaseMode.Free;
    }

    protected void SetMode(PurchaseMode mode)
    {
        CurrentMode = mode;

        // Publishes on every call, even when the mode did not change.
        MessageBus.Instance.Publish(new PurchaseModeHolder(mode));
    }

    /// <summary>
    /// Sets a timer that revalidates the active mode as the token expires in between token rotations.
    /// </summary>
    private void updateSubscriptionExpiry(DateTime? expiry)
    {
        lock (subscriptionExpiryLock)
        {
            // Disposing first keeps at most one timer pending.
            subscriptionExpiryTimer?.Dispose();
            subscriptionExpiryTimer = null;

            subscriptionExpiry = expiry;

            // A null or past expiry is still recorded, but no timer is armed.
            if (expiry is null || expiry.Value <= DateTime.UtcNow)
            {
                return;
            }

            // Example: an expiry 30 seconds ahead gives a 40-second delay.
            var remaining = expiry.Value - DateTime.UtcNow + ExpiryGrace;
            if (remaining > MaxSubscriptionExpiryTimerPeriod)
            {
                remaining = MaxSubscriptionExpiryTimerPeriod;
            }

            // An infinite period makes the timer fire once.
            subscriptionExpiryTimer = new System.Threading.Timer(handleSubscriptionExpiryTimer, null, remaining, System.Threading.Timeout.InfiniteTimeSpan);
        }
    }

    private void handleSubscriptionExpiryTimer(object? state)
    {
        try
        {
            // The timer calls back on a thread-pool thread, so the work is posted to the UI
            // thread.
            DispatcherHelper.BeginInvokeOnUi(handleSubscriptionExpiry);
        }
        catch (Exception exception)
        {
            TraceLog.LogError("handleSubscriptionExpiryTimer: couldn't activate timer", exception);
        }
    }

    private async void handleSubscriptionExpiry()
    {
        lock (subscriptionExpiryLock)
        {
            if (subscriptionExpiry is null)
            {
                // the subscription was cleared or has no expiry
                return;
            }

            // A capped timer fires before the real expiry, so the timer is re-armed; the lock is
            // re-entrant for the same thread, so the nested lock in updateSubscriptionExpiry does
            // not block.
            if (subscriptionExpiry.Value > DateTime.UtcNow)
            {
                // rescheduled; the expiry was pushed forward
                updateSubscriptionExpiry(subscriptionExpiry);
                return;
            }
        }

        TraceLog.LogInfo("handleSubscriptionExpiry: subscription expired, revalidating");

        try
        {
            // The server refresh runs only with the debug setting on, but the local recheck always
            // runs.
            if (SessionState.AppSettings.IsDebug)
            {
                await RefreshStatusAsync();
            }
            RecheckLocalSubscriptionStatus();
        }
        catch (Exception exception)
        {
            TraceLog.LogError("handleSubscriptionExpiry: couldn't revalidate the paywall", exception);
        }
    }

    /// <summary>
    /// Clears the subscription upon logging out.
    /// </summary>
    public void ClearSubscription()
    {
        Token = null;
        IsActive = false;
        AccountUid = null;

        // Clearing the expiry disposes the timer and makes a callback that still runs return
        // early; CurrentMode is left for RecheckLocalSubscriptionStatus to settle.
        updateSubscriptionExpiry(null);
        RecheckLocalSubscriptionStatus();
    }

    protected ECDsaSecurityKey GetSigningKey()
    {
        // Built once on first use. If the import throws, signingKey stays null and the next call
        // tries again.
        if (signingKey is null)
        {
            var pem = LoadPublicKeyPem();
            var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(pem);
            signingKey = new ECDsaSecurityKey(ecdsa);
        }

        return signingKey;
    }

    protected string LoadPublicKeyPem()
    {
        var primaryPem = ResourceStrings.Lookup(110066);
        var secondaryPem = ResourceStrings.Lookup(109339);
        // Chooses one of two stored keys by the endpoint's kind and decrypts it with a third
        // stored string.
        return StringCipher.Decrypt(ServerEndpoint.Default.Kind == Alignment.Center ? primaryPem : secondaryPem, ResourceStrings.Lookup(109101));
    }
}
