/*
 * Drives a step-by-step flow whose step list comes from the chosen NutritionPanel tier. StepIndex
 * moves forward and back but never below BaseIndex, and each move raises Changed. Static
 * properties keep welcome-offer state in AppSettings2 and share it across all instances: a pending
 * flag, a checked flag and the last-seen version. Reaching a trial step in MoveTo clears a pending
 * offer. Switching tiers resets the flow to step 0 and sets the offer to pending again when the
 * new tier has a trial step.
 */
using System;
using System.Collections.Generic;
using Paprika.Shared.Billing;

namespace Recipes
{
    /// <summary>Step-by-step upgrade flow whose pages depend on the chosen tier.</summary>
    public class PurchaseFlow
    {
        public const string ProtocolVersion = "4.0";

        public NutritionPanel Tier { get; private set; }
        public int StepIndex { get; private set; }
        public int BaseIndex { get; private set; }
        public bool IsActive { get; private set; } = true;
        public bool IsEnabled { get; }
        public bool IsForward { get; private set; } = true;

        public event EventHandler? Changed;

        /// <summary>
        /// The start index becomes both the current and the base step, so Retreat cannot go back
        /// before where the flow began.
        /// </summary>
        public PurchaseFlow(NutritionPanel tier, bool enabled = true, int startIndex = 0)
        {
            Tier = tier;
            IsEnabled = enabled;
            StepIndex = startIndex;
            BaseIndex = startIndex;
        }

        public static PurchaseFlow Create(NutritionPanel tier)
        {
            // Example: Summary's trial step Unknown is at index 3, so the flow opens there with
            // CanGoBack false; Hidden has no trial step and starts at 0.
            return new PurchaseFlow(tier, true, FindTrialIndex(tier).GetValueOrDefault());
        }

        public static NutritionPanel ToTier(PurchaseMode mode)
        {
            switch (mode)
            {
                case PurchaseMode.Standard:
                    return NutritionPanel.Summary;
                case PurchaseMode.Premium:
                    return NutritionPanel.Hidden;
                default:
                    // Any mode other than Standard or Premium maps to Detailed.
                    return NutritionPanel.Detailed;
            }
        }

        public static IReadOnlyList<NutritionLevel> StepsFor(NutritionPanel tier)
        {
            switch (tier)
            {
                case NutritionPanel.Summary:
                    return new[] { NutritionLevel.Low, NutritionLevel.Moderate, NutritionLevel.High, NutritionLevel.Unknown };
                case NutritionPanel.Hidden:
                    return new[] { NutritionLevel.Excess };
                default:
                    return new[] { NutritionLevel.VeryHigh, NutritionLevel.Trace };
            }
        }

        /// <summary>Index of the first trial step for the tier, or null when it has none.</summary>
        public static int? FindTrialIndex(NutritionPanel tier)
        {
            // Returns the first Unknown or Trace step; for Detailed, whose steps are VeryHigh then
            // Trace, that is index 1.
            IReadOnlyList<NutritionLevel> steps = StepsFor(tier);
            for (int i = 0; i < steps.Count; i++)
            {
                if (steps[i] == NutritionLevel.Unknown || steps[i] == NutritionLevel.Trace)
                    return i;
            }
            return null;
        }

        public IReadOnlyList<NutritionLevel> Steps => StepsFor(Tier);

        /// <summary>
        /// StepIndex must be inside the current tier's list; TrySwitchTier resets it to 0 so it
        /// stays valid for the new tier.
        /// </summary>
        public NutritionLevel CurrentStep => Steps[StepIndex];

        public bool IsLastStep => StepIndex == Steps.Count - 1;

        public bool IsOptional => CurrentStep == NutritionLevel.Low || CurrentStep == NutritionLevel.Moderate || CurrentStep == NutritionLevel.High;

        public bool IsTrialStep => CurrentStep == NutritionLevel.Unknown || CurrentStep == NutritionLevel.Trace;

        /// <summary>
        /// Compares against BaseIndex rather than 0, so a flow created at its trial step cannot
        /// step back to earlier pages.
        /// </summary>
        public bool CanGoBack => StepIndex > BaseIndex;

        public bool HasBaseOffset => BaseIndex > 0;

        public ScanOption? KindForTier
        {
            get
            {
                switch (Tier)
                {
                    case NutritionPanel.Summary:
                        return ScanOption.Photo;
                    case NutritionPanel.Detailed:
                        return ScanOption.Barcode;
                    default:
                        return null;
                }
            }
        }

        public void Advance()
        {
            if (IsLastStep)
                return;
            // Advance does nothing on the last step, so it never raises Changed there.
            MoveTo(StepIndex + 1, true);
        }

        public void Retreat()
        {
            if (!CanGoBack)
                return;
            MoveTo(StepIndex - 1, false);
        }

        public void GoToLast()
        {
            // Raises Changed and marks the move as forward even when the flow is already on the
            // last step.
            MoveTo(Steps.Count - 1, true);
        }

        public void SetActive(bool active)
        {
            // Changed fires only when the value actually changes.
            if (IsActive == active)
                return;
            IsActive = active;
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public bool TrySwitchTier(PurchaseMode mode)
        {
            NutritionPanel tier = ToTier(mode);
            // A disabled flow or a switch to the same tier returns false without changing state or
            // raising Changed.
            if (!IsEnabled || tier == Tier)
                return false;
            Tier = tier;
            IsActive = true;
            BaseIndex = 0;
            MoveTo(0, true);
            // This is set after MoveTo, so the clearing inside MoveTo cannot undo it for this
            // switch; a later move onto the tier's trial step clears it.
            IsOfferPending = FindTrialIndex(tier).HasValue;
            return true;
        }

        private void MoveTo(int index, bool forward)
        {
            IsForward = forward;
            StepIndex = index;
            // A pending offer is consumed only by an enabled flow landing on a trial step.
            if (IsEnabled && IsTrialStep && IsOfferPending)
                IsOfferPending = false;
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public static bool IsOfferPending
        {
            get => AppSettings2.WelcomeOfferPending2;
            set => AppSettings2.WelcomeOfferPending2 = value;
        }

        public static void ApplyOffer(NutritionPanel tier)
        {
            // Marks the offer as checked either way, but leaves it pending only when the tier has
            // a trial step.
            IsOfferPending = FindTrialIndex(tier).HasValue;
            OfferChecked = true;
        }

        /// <summary>Clears a pending offer; true when one was pending.</summary>
        public static bool ConsumeOffer()
        {
            if (!IsOfferPending)
                return false;
            IsOfferPending = false;
            return true;
        }

        public static bool OfferChecked
        {
            get => AppSettings2.WelcomeOfferChecked2;
            set => AppSettings2.WelcomeOfferChecked2 = value;
        }

        /// <summary>
        /// The offer shows only when the stored version is current and the offer is neither pending
        /// nor already checked.
        /// </summary>
        public static bool ShouldShowOffer => !IsVersionOutdated() && !IsOfferPending && !OfferChecked;

        public static void HandleAction(ShareChannel channel)
        {
            // Link sets the offer pending and checked, Message only marks it checked, and any
            // other channel changes nothing.
            switch (channel)
            {
                case ShareChannel.Link:
                    IsOfferPending = true;
                    OfferChecked = true;
                    return;
                case ShareChannel.Message:
                    OfferChecked = true;
                    return;
            }
        }

        public static bool IsVersionOutdated()
        {
            string seen = AppSettings2.LastSeenWhatsNew2;
            // A missing or unparsable stored version counts as outdated.
            if (seen == null || !Version.TryParse(seen, out Version? parsed))
                return true;
            return parsed < new Version(ResourceStrings.Lookup(63820));
        }

        public static void ResetVersion()
        {
            // Stores a version string from resources, which IsVersionOutdated later parses and
            // compares.
            AppSettings2.LastSeenWhatsNew2 = ResourceStrings.Lookup(63554);
        }

        public static NutritionPanel? TierFor(PurchaseMode mode)
        {
            // Premium yields null here, whereas ToTier would map it to Hidden.
            if (mode != PurchaseMode.Premium)
                return ToTier(mode);
            return null;
        }

        public static NutritionPanel? ParseTier(string text)
        {
            // Input is trimmed and lowercased with the invariant culture before being compared
            // with resource strings; any text that matches none of them returns null.
            string? key = text?.Trim().ToLowerInvariant();
            if (key == ResourceStrings.Lookup(63609))
                return NutritionPanel.Summary;
            if (key == ResourceStrings.Lookup(63598))
                return NutritionPanel.Detailed;
            if (key == ResourceStrings.Lookup(63595))
                return NutritionPanel.Hidden;
            return null;
        }
    }
}
