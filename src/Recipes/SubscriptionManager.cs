/*
 * Manages the app's subscription state: it picks purchase receipts from the MealPlans store,
 * checks them locally, and rechecks them against the server. A receipt is accepted only when
 * Validate returns Phase.None. That requires a subscription SKU, an instance id matching this
 * install, and an RSA-PSS signature that verifies against a public key decrypted from resources.
 * EvaluatePurchases sets CurrentMode from the stored receipts. RefreshAsync first applies the
 * local result, then awaits server revalidation, which evaluates again at its end. RemovePurchase
 * pairs each deletion with a fresh local evaluation, so the mode tracks the store.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Paprika.Shared.Billing;

namespace Recipes
{
    public class SubscriptionManager : SubscriptionStatus
    {
        public static string PrimarySkuId = ResourceStrings.Lookup(182971);
        public static string SecondarySkuId = ResourceStrings.Lookup(182612);
    
        // Cached RSA key for signature verification
        private RSA cachedRsa = null;

        /// <summary>
        /// A single shared instance, created on first access; Lazy's default mode makes that
        /// creation thread-safe, and the private constructor blocks other instances.
        /// </summary>
        public static SubscriptionManager Instance => lazyInstance.Value;
        private static readonly Lazy<SubscriptionManager> lazyInstance = new Lazy<SubscriptionManager>(() => new SubscriptionManager());

        public static bool IsSubscriptionSku(string sku)
        {
            return sku == PrimarySkuId || sku == SecondarySkuId;
        }

        private Task pendingRefresh = Task.CompletedTask;
        
        private SubscriptionManager()
        {
        }
        
        public async Task VerifyActivePurchase()
        {
            // Only the first stored subscription-SKU receipt is handled; with none, nothing is
            // sent or removed.
            var purchase = FindActivePurchase();
            if (purchase == null) return;

            var instanceId = SystemHelper.GetOrCreateInstanceId();
            try
            {
                await ApiClient.Instance.ResetPassword(purchase.UserProfile.AccountUid, instanceId);
            }
            catch (ApiErrorException error) when (error.ErrorCode == ApiErrorException.GeneralFailureCode)
            {
                // This failure code is logged and the receipt is still removed below; any other
                // exception is rethrown and leaves the receipt stored.
                TraceLog.LogInfo(ResourceStrings.Lookup(168261));
            }
            catch (Exception e)
            {
                TraceLog.LogError(ResourceStrings.Lookup(168249), e);
                throw;
            }

            RemovePurchase(purchase);
        }

        /// <summary>
        /// Activates a licence key for this install; the reply carries the signed receipt.
        /// </summary>
        public Task<JObject> SendRequestAsync(string key, string instanceId, string machineName, string osVersion)
        {
            return ApiClient.Instance.PostFieldsAsync("/license/activate", new Dictionary<string, string> { ["key"] = key, ["instance_id"] = instanceId, ["machine_name"] = machineName, ["os_version"] = osVersion });
        }

        public Task PendingRefresh
        {
            // Callers can await this to learn when the latest StartRefresh has finished; it starts
            // as an already completed task.
            get => pendingRefresh;
            private set => pendingRefresh = value;
        }

        public void StartRefresh()
        {
            // Each call replaces the task with a new refresh, so only the most recent one can be
            // awaited here.
            PendingRefresh = RefreshAsync();
        }

        private async Task RefreshAsync()
        {
            // Every exception is caught below, so the PendingRefresh task completes without
            // faulting.
            try
            {
                var purchases = Stores.MealPlans.ListPlans();
                
                // Local evaluation runs before any network call, so the mode is set even if the
                // server is unreachable.
                EvaluatePurchases(purchases);

                await RevalidatePurchasesAsync(purchases);

                if (SessionState.AppSettings.IsDebug)
                {
                    await RefreshStatusAsync();
                }
            }
            catch (Exception e)
            {
              // unable to query, will try again next time
              TraceLog.LogError(ResourceStrings.Lookup(168418), e);
            }
        }
        
        private void EvaluatePurchases(List<PurchaseReceipt> purchases)
        {
            // CurrentMode is set directly, without SetMode, as a starting value; one of the exits
            // below replaces it.
            CurrentMode = PurchaseMode.Free;
            
            if (SessionState.AppSettings.IsDebug)
            {
              var accountToken = AppSettings2.AccountStatus2;
              if (!string.IsNullOrEmpty(accountToken))
              {
                ApplyToken(accountToken);
                // In debug builds, a stored account token that yields Premium skips receipt checks
                // entirely.
                if (CurrentMode == PurchaseMode.Premium) return;
              }
            }

            foreach (var purchase in purchases)
            {
                if (IsSubscriptionSku(purchase.ProductId))
                {
                    var result = Validate(purchase);
                    
                    // The first accepted subscription receipt wins: the mode becomes Standard and
                    // the remaining receipts are not examined.
                    if (result == Phase.None)
                    {
                        SetMode(PurchaseMode.Standard);
                        return;
                    }
                    
                    // Store-backed rejections delete the receipt, so the purchase must be supplied
                    // again; other rejections keep it.
                    if (PurchaseExtensions.IsStoreBacked(result))
                    {
                        TraceLog.LogInfo(ResourceStrings.Lookup(179948) + PurchaseExtensions.GetDisplayName(result) + ResourceStrings.Lookup(179852));

                        // delete so we ask again
                        Stores.MealPlans.Delete(purchase);
                    }
                    else
                    {
                        TraceLog.LogWarning(ResourceStrings.Lookup(179850) + PurchaseExtensions.GetDisplayName(result) + ResourceStrings.Lookup(179852));
                        // reject the purchase, but do not delete it because
                        // of potential future success
                    }
                }
            }

            // Standard may already be set here, for example by ApplyToken in debug, and is kept;
            // otherwise the default mode applies.
            if (CurrentMode == PurchaseMode.Standard) return;
            SetMode(DefaultMode);
        }
        
        protected override void RecheckLocalSubscriptionStatus()
        {
            EvaluatePurchases(Stores.MealPlans.ListPlans());
        }

        protected override PurchaseMode LocallyProvenMode
        {
            get
            {
                var purchase = FindActivePurchase();
                if (purchase == null) return PurchaseMode.Free;
                // Only the first subscription receipt decides this; a later valid one is not
                // considered.
                return IsValid(purchase) ? PurchaseMode.Standard : PurchaseMode.Free;
            }
        }
        
        public bool HasStandardAccess => LocallyProvenMode == PurchaseMode.Standard;
        
        private async Task RevalidatePurchasesAsync(List<PurchaseReceipt> purchases)
        {
            // we try to re-validate stored purchases
            foreach (var purchase in purchases)
            {
                if (!IsSubscriptionSku(purchase.ProductId)) continue;
                await RevalidatePurchaseAsync(purchase);
            }
            // Revalidation may have saved or deleted receipts, so the store is read again.
            EvaluatePurchases(Stores.MealPlans.ListPlans());
        }

        private async Task RevalidatePurchaseAsync(PurchaseReceipt PRT)
        {
            // Receipts that already fail local validation are not sent to the server.
            if (!IsValid(PRT)) return;

            // was validated recently
            if (PRT.LastValidated.HasValue)
            {
                var elapsed = DateTime.Now - PRT.LastValidated.Value;
                // Skips the server call within 24 hours of the last success, e.g. 3 hours ago. A
                // negative elapsed time, meaning a future timestamp, does not skip.
                if (elapsed.TotalSeconds > 0 && elapsed.TotalHours < 24.0) return;
            }

            JObject response = null;
            try
            {
                var instanceId = SystemHelper.GetOrCreateInstanceId();

                response = await ApiClient.Instance.UpdateAccount(PRT.UserProfile.AccountUid, instanceId);
            }
            catch (ApiErrorException error)
            {
                // This purchase is not supported for this app, delete it
                if (error.ErrorCode == ApiErrorException.GeneralFailureCode)
                {
                    // Other API error codes return without change, so the receipt stays and is
                    // tried on a later refresh.
                    RemovePurchase(PRT);
                }
                return;
            }
            catch (Exception e)
            {
                TraceLog.LogError(ResourceStrings.Lookup(168367), e);
                return;
            }
            
            // Validate with the latest returned value
            string data = (string)response[ResourceStrings.Lookup(174109)];
            string signature = (string)response[ResourceStrings.Lookup(174004)];
            // The server's fresh data and signature are checked as a new receipt; on success the
            // stored receipt only gets its LastValidated time updated.
            PurchaseReceipt latest = new PurchaseReceipt(data, signature);
            var result = Validate(latest);
            
            if (result == Phase.None)
            { 
                PRT.LastValidated = DateTime.Now;
                Stores.MealPlans.Save(PRT);
            }
            else if (PurchaseExtensions.IsStoreBacked(result))
            { 
                TraceLog.LogInfo(ResourceStrings.Lookup(173994) + PurchaseExtensions.GetDisplayName(result) + ResourceStrings.Lookup(173684));
                RemovePurchase(PRT);
            }
            else
            { 
                TraceLog.LogWarning(ResourceStrings.Lookup(173682) + PurchaseExtensions.GetDisplayName(result) + ResourceStrings.Lookup(173684));
            }
        }

        private void RemovePurchase(PurchaseReceipt PRT)
        {
            Stores.MealPlans.Delete(PRT);
            // Re-evaluating after the delete keeps CurrentMode in line with what remains stored.
            RecheckLocalSubscriptionStatus();
        }
        
        internal static Exception PickRelevantException(Exception fallback, Exception candidate)
        {
            var apiError = candidate.GetBaseException() as ApiErrorException;
            // Prefers candidate only when its innermost exception is an ApiErrorException with the
            // invalid-argument code; anything else, including a non-API exception, gives fallback.
            // candidate must not be null.
            return apiError?.ErrorCode == ApiErrorException.InvalidArgumentCode ? candidate : fallback;
        }
        
        public PurchaseReceipt FindActivePurchase()
        {
            var purchases = Stores.MealPlans.ListPlans();
            foreach (var purchase in purchases)
            {
                if (IsSubscriptionSku(purchase.ProductId)) return purchase;
            }
            return null;
        }
        
        public bool TryActivateSubscription(PurchaseReceipt PRT)
        {
            var result = Validate(PRT);
            // A rejected receipt is neither saved nor published, and the mode is left as it was.
            if (result == Phase.None)
            {
                // Accepted, save it
                Stores.MealPlans.Save(PRT);
                SetMode(PurchaseMode.Standard);
                // Subscribers are told of the newly accepted receipt after it is stored and the
                // mode is set.
                MessageBus.Instance.Publish<ClientHolder>(new ClientHolder(PRT));
                return true;
            }
            else
            {
                TraceLog.LogWarning(ResourceStrings.Lookup(179537) + PurchaseExtensions.GetDisplayName(result) + ResourceStrings.Lookup(184074));
                return false;
            }
        }

        private bool IsValid(PurchaseReceipt PRT)
        {
            return Validate(PRT) == Phase.None;
        }

        private Phase Validate(PurchaseReceipt PRT)
        {
            // Checks run in this order and the first failing one picks the returned Phase, so the
            // signature is verified only after all profile checks pass.
            if (PRT.UserProfile.IsPremium) return Phase.Start;
            if (PRT.UserProfile.IsVerified) return Phase.Middle;
            if (!IsSubscriptionSku(PRT.UserProfile.ProductId)) return Phase.Finish;
            var instanceId = SystemHelper.GetOrCreateInstanceId();
            // The receipt's Locale must equal this install's instance id, tying the receipt to one
            // install.
            if (PRT.UserProfile.Locale != instanceId) return Phase.Paused;
            if (!VerifySignature(PRT.DecodedData, PRT.DecodedSignature)) return Phase.Cancelled;
            return Phase.None;
        }
        
        public bool VerifySignature(string data, string signature)
        {
            // Uses the lazily cached key for the default server endpoint.
            return VerifySignature(data, signature, GetDefaultRsa);
        }

        internal bool VerifySignature(string data, string signature, Alignment alignment)
        {
            // A fresh key is built for the requested alignment and disposed when this method
            // returns. The lambda below runs synchronously before that.
            using var rsa = RSA.Create();

            rsa.ImportFromPem(GetPublicKeyPem(alignment).AsSpan());

            return VerifySignature(data, signature, () => rsa);
        }
        
        private bool VerifySignature(string data, string signature, Func<RSA> rsaProvider)
        {
            try
            {
                var rsa = rsaProvider();

                // Convert the input data and signature from base64 strings to byte arrays
                var dataBytes = Encoding.UTF8.GetBytes(data);
                // Invalid base64, null input or a verification error all land in the catch and
                // give false, never an exception.
                var signatureBytes = Convert.FromBase64String(signature);

                // Verify the signature with RSA-PSS and SHA-256
                return rsa.VerifyData(dataBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
            }
            catch (Exception e)
            {
                TraceLog.LogError(ResourceStrings.Lookup(184072), e);
                // Error occurred
                return false;
            }
        }
        
        private RSA GetDefaultRsa()
        {
            // The key is imported once and reused for the life of the instance.
            if (cachedRsa == null)
            {
                var pem = GetPublicKeyPem(ServerEndpoint.Default.Kind);

                cachedRsa = RSA.Create();
                cachedRsa.ImportFromPem(pem.AsSpan());
            }
            return cachedRsa;
        }

        private string GetPublicKeyPem(Alignment alignment)
        {
            var centerKey = ResourceStrings.Lookup(184104);
            var otherKey = ResourceStrings.Lookup(183415);
            // Center alignment selects one encrypted key and any other value selects the second;
            // both are decrypted with the same resource string.
            return StringCipher.Decrypt(alignment == Alignment.Center ? centerKey : otherKey, ResourceStrings.Lookup(182932));
        }
    }
}
