/*
 * Collects offer-screen and conversion events as compact JSON strings, queues them in an
 * IOrderingState store, and sends them one at a time in the background. ReportEvent and
 * ReportConversion build the JSON and call Enqueue under syncRoot; Enqueue appends a QueueItem
 * with a new GUID, writes the list back to the store and, when AutoFlush is set, starts
 * FlushQueueAsync on the thread pool. The flush loop sends the head item, removes it by Uid only
 * after the send succeeds and stops at the first failure, leaving the rest for a later flush.
 * Device id, version, subscription checks and senders are delegate fields read at call time.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Recipes
{
    /// <summary>
    /// One queued event; Kind selects which sender FlushQueueAsync uses, and Uid lets the flush
    /// remove exactly the item it sent.
    /// </summary>
    public class QueueItem
    {
        public const string ShownKind = "shown";
        public const string ResultKind = "result";

        [JsonProperty("uid")]
        public string Uid { get; set; }

        [JsonProperty("kind")]
        public string Kind { get; set; }

        [JsonProperty("body")]
        public string Body { get; set; }
    }

    public class PersistentOfferStore : IOrderingState
    {
        /// <summary>
        /// Every get reads AppSettings2 and falls back to a new empty list when nothing is stored;
        /// callers assign the list back through the setter to save a change, as Enqueue and
        /// FlushQueueAsync do.
        /// </summary>
        public List<QueueItem> Queue
        {
            get => AppSettings2.GetValue<List<QueueItem>>(AppSettings2.Key.OfferQueue, null) ?? [];
            set => AppSettings2.SetValue(AppSettings2.Key.OfferQueue, value);
        }
    
        public List<string> ReportedConversions
        {
            get => AppSettings2.GetValue<List<string>>(AppSettings2.Key.OfferConversions, null) ?? [];
            set => AppSettings2.SetValue(AppSettings2.Key.OfferConversions, value);
        }
    }

    public class MemoryOfferStore : IOrderingState
    {
        public List<QueueItem> Queue { get; set; } = [];
        public List<string> ReportedConversions { get; set; } = [];
    }

    /// <summary>
    /// Reporter for the offer screens.
    ///
    /// Queues offer and conversion events and sends them in the background.
    /// </summary>
    public class OfferReporter
    {
        /// <summary>
        /// Public and replaceable; all queue and dedupe reads and writes go through it under
        /// syncRoot.
        /// </summary>
        public IOrderingState Store;

        public static readonly OfferReporter Instance = new(new PersistentOfferStore());

        public const string VariantBaseline = "baseline";
        public const string VariantControl = "control";
        public const string PlatformWindows = "windows";
        public const string PlatformGoogle = "google";

        /// <summary>
        /// App version, read from the entry assembly.
        /// </summary>
        public static string AppVersion
        {
            get
            {
                try
                {
                    var stark = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
                    var version = stark == null ? ResourceStrings.Lookup(29874) : stark.ToString(3);
                    return version.Length > 32 ? version[..32].Trim() : version;
                }
                catch (Exception)
                {
                    return ResourceStrings.Lookup(29874);
                }
            }
        }

        /// <summary>
        /// The ID of the install of the app.
        /// </summary>
        public Func<string> DeviceIdProvider = static () => AppSettings2.InstallUid2;
        /// <summary>
        /// App version recorded on every offer event.
        /// </summary>
        public Func<string> AppVersionProvider = static () => AppVersion;

        public Func<bool> IsPremiumProvider = static () => SubscriptionManager.Instance.CurrentMode == Paprika.Shared.Billing.PurchaseMode.Premium;

        public Func<bool> IsEnabledProvider = static () => SubscriptionManager.Instance.IsLocalOnly;

        public Func<bool> IsSuppressedProvider = static () => SubscriptionStatus.IsTestMode;

        /// <summary>
        /// Send the queued data.
        /// </summary>
        public Func<string, Task> SendPrimary = static (response) 
            => ApiClient.Instance.NotifyUser(response);

        public Func<string, Task> SendSecondary = static (response)
            => ApiClient.Instance.NotifyStatus(response);

        public Func<string, Task<bool>> ConnectivityCheck = static (response)
            => ApiClient.Instance.CheckExists(response);

        /// <summary>
        /// When false, Enqueue only stores items, and sending waits for an explicit StartFlush or
        /// FlushQueueAsync call.
        /// </summary>
        public bool AutoFlush = true;

        private readonly object syncRoot = new object();

        /// <summary>
        /// Set while a flush runs, so that overlapping StartFlush calls return at once instead of
        /// sending the same head item twice.
        /// </summary>
        private bool isFlushing;

        public OfferReporter(IOrderingState offer) => Store = offer;
        /// <summary>
        /// Requires that test mode is off, the user is not Premium and the subscription is
        /// local-only; all three are checked on each call.
        /// </summary>
        private bool CanReport => !IsSuppressedProvider() && !IsPremiumProvider() && IsEnabledProvider();

        /// <summary>
        /// Without reporting rights, or on 429, 5xx, network errors or cancellation, it returns
        /// Copy; otherwise an existing device id gives the default ShareChannel value, and a
        /// missing one or any other exception gives Message.
        /// </summary>
        public async Task<ShareChannel> ProbeConnectivityAsync()
        {
            if (!CanReport)
                return ShareChannel.Copy;

            try
            {
                var exists = await ConnectivityCheck(DeviceIdProvider());
                return exists ? default : ShareChannel.Message;
            }
            catch (HttpStatusException ex) when (ex.StatusCode == 429 || ex.StatusCode >= 500)
            {
                return ShareChannel.Copy;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                return ShareChannel.Copy;
            }
            catch (Exception)
            {
                return ShareChannel.Message;
            }
        }
        /// <summary>
        /// This method queues offer events to be sent.
        /// </summary>
        public void ReportEvent(OfferDescriptor? reason, MealPlanView response)
        {
            // A null descriptor, as returned by the OfferDescriptor factories for unmapped
            // purchase modes, is dropped silently.
            if (reason == null || !CanReport)
                return;

            var jObject = new JObject
            {
                [ResourceStrings.Lookup(29513)] = ResourceStrings.Lookup(29558),
                [ResourceStrings.Lookup(29456)] = ResourceStrings.Lookup(29448),
                [ResourceStrings.Lookup(29266)] = DeviceIdProvider(),
                [ResourceStrings.Lookup(29420)] = (JToken)EnumNameExtensions.GetName(reason.Kind),
                [ResourceStrings.Lookup(29412)] = (JToken)EnumNameExtensions.GetName(reason.Placement),

            };
            // Optional fields are only added when present, so the JSON never carries null for
            // them.
            if (reason.SubPlacement.HasValue)
            {
                jObject[ResourceStrings.Lookup(29336)] = (JToken)EnumNameExtensions.GetName(reason.SubPlacement.Value);
            }

            if (reason.Variant.HasValue)
            {
                jObject[ResourceStrings.Lookup(29328)] = (JToken)EnumNameExtensions.GetName(reason.Variant.Value);
            }
            jObject[ResourceStrings.Lookup(29325)] = (JToken)EnumNameExtensions.GetName(reason.Mode);
            jObject[ResourceStrings.Lookup(29318)] = (JToken)EnumNameExtensions.GetName(response);

            jObject[ResourceStrings.Lookup(29312)] = ResourceStrings.Lookup(29369);

            jObject[ResourceStrings.Lookup(117263)] = (JToken)AppVersionProvider();
            // Enqueue expects the caller to hold syncRoot, since it reads, changes and writes back
            // the whole queue.
            lock (syncRoot)
            {
                Enqueue(ResourceStrings.Lookup(120144), jObject.ToString(Formatting.None));
            }
        }

        /// <summary>
        /// Track conversion events.
        /// Fire-once: only one event per (stage, uuid) pair is enqueued across the install's lifetime.
        /// Pass `reason` when the conversion should be attributed to a specific offer surface.
        /// </summary>
        public void ReportConversion(string stage, string uuid, OfferDescriptor? reason)
        {
            // Unlike ReportEvent, this skips only test mode and empty uuids; Premium and
            // non-local-only installs still report conversions.
            if (IsSuppressedProvider() == true || string.IsNullOrEmpty(uuid))
                return;

            var jObject = new JObject
            {
                [ResourceStrings.Lookup(125379)] = ResourceStrings.Lookup(125425),
                [ResourceStrings.Lookup(125339)] = ResourceStrings.Lookup(125329),
                [ResourceStrings.Lookup(125312)] = DeviceIdProvider(),
                [ResourceStrings.Lookup(123889)] = (JToken)stage,
                [ResourceStrings.Lookup(123883)] = (JToken)uuid,
                [ResourceStrings.Lookup(123802)] = (JToken)ResourceStrings.Lookup(123795),
                [ResourceStrings.Lookup(123787)] = (JToken)AppVersionProvider(),
            };
            if (reason != null)
            {
                jObject[ResourceStrings.Lookup(123781)] = (JToken)EnumNameExtensions.GetName(reason.Kind);
                jObject[ResourceStrings.Lookup(123837)] = (JToken)EnumNameExtensions.GetName(reason.Placement);
                if (reason.SubPlacement.HasValue)
                {
                    jObject[ResourceStrings.Lookup(123825)] = (JToken)EnumNameExtensions.GetName(reason.SubPlacement.Value);
                }
            }

            lock (syncRoot)
            {
                // The key joins stage and uuid with a looked-up separator, so a repeated pair is
                // skipped for as long as the store keeps its ReportedConversions list.
                var dedupeKey = stage + ResourceStrings.Lookup(123817) + (uuid);

                var reported = Store.ReportedConversions;
                if (reported.Contains(dedupeKey))
                {
                    return;
                }
                // The key is stored before the event is queued, so a conversion whose send later
                // fails is still never queued again.
                reported.Add(dedupeKey);
                Store.ReportedConversions = reported;

                Enqueue(ResourceStrings.Lookup(123809), jObject.ToString(Formatting.None));
            }
        }

        /// <summary>
        /// Add an offer into the queue.
        /// </summary>
        private void Enqueue(string kind, string data)
        {
            var message = Store.Queue;
            message.Add(new QueueItem
            {
                Uid = Guid.NewGuid().ToString(),
                Kind = kind,
                Body = data
            });

            Store.Queue = message;
            // Only trigger the background task when not in manual mode
            if (AutoFlush)
            {
                // Task.Run puts the flush on another thread, so Enqueue returns while the caller
                // still holds the lock.
                StartFlush();
            }
        }

        /// <summary>
        /// Start the background task for sending offer data
        /// </summary>
        public void StartFlush() => Task.Run(FlushQueueAsync);

        /// <summary>
        /// Send the queued offer events.
        /// </summary>
        public async Task FlushQueueAsync()
        {
            // Only one flush at a time gets past this point; the flag is cleared in finally even
            // when a send throws.
            lock (syncRoot)
            {
                if (isFlushing)
                {
                    return;
                }
                isFlushing = true;
            }

            try
            {
                while (true)
                {
                    QueueItem? next;
                    // The head is read under the lock but sent outside it, so events can be
                    // enqueued while a send is awaited.
                    lock (syncRoot)
                    {
                        next = Store.Queue.FirstOrDefault();
                    }
                    if (next == null) break;

                    try
                    {
                        // Items whose Kind equals this looked-up string go to SendSecondary; every
                        // other kind, including unknown ones, goes to SendPrimary.
                        if (next.Kind == ResourceStrings.Lookup(68827))
                        {
                            await SendSecondary(next.Body);
                        }
                        else
                        {
                            await SendPrimary(next.Body);
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure ends the loop and keeps the item at the head, so order is
                        // preserved and the next flush retries it first.
                        break;
                    }

                    lock (syncRoot)
                    {
                        var message = Store.Queue;
                        // Removal is by Uid rather than position, because other threads may have
                        // appended items during the send.
                        message.RemoveAll(m => m.Uid == next.Uid);
                        Store.Queue = message;
                    }
                }
            }
            finally
            {
                lock (syncRoot)
                {
                    isFlushing = false;
                }
            }
        }
    }
}
