/*
 * Models a pantry entry: an ingredient with a quantity, an aisle, a stock flag, and purchase and
 * expiration dates. Its read-only properties turn the aisle into a title and a sort value through
 * GroceryService, and turn the dates into localized labels relative to today. ToDictionary writes
 * the stored fields as an ordered record, and deletion goes through Store.Pantry according to
 * IsSynced.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using AppStrings = Paprika.Localization.Strings;
using Recipes;

namespace Paprika.Shared.Models {
    public class PantryItem : CMS, IGroceryItem {
        public string Quantity { get; set; }

        public string Ingredient { get; set; }

        public string AisleName { get; set; }

        public string AisleUid { get; set; }

        public DateTime? PurchaseDate { get; set; }

        public DateTime? ExpirationDate { get; set; }

        public bool InStock { get; set; }

        public bool IsExpanded { get; set; }

        /// <summary>
        /// Lookup order is the aisle found by AisleUid, then AisleName passed through Capitalize,
        /// then the uncategorized label. A uid that matches no aisle falls through to AisleName
        /// instead of failing.
        /// </summary>
        public string AisleTitle {
            get {
                if (AisleUid != null) {
                    Aisle iAisle = GroceryService.Instance.FindAisle(AisleUid);

                    if (iAisle != null) return iAisle.DisplayName;
                }

                if (AisleName != null) return global::Recipes.StringExtensions.Capitalize(AisleName);

                return AppStrings.UncategorizedAisle;
            }
        }

        /// <summary>
        /// Items whose aisle is not resolved by uid all get 0, whatever their AisleName says.
        /// </summary>
        public long AisleOrderFlag {
            get {
                if (AisleUid != null) {
                    Aisle iAisle = GroceryService.Instance.FindAisle(AisleUid);

                    if (iAisle != null) return iAisle.OrderFlag;
                }

                return 0;
            }
        }

        /// <summary>
        /// Checks run from the past to the far future, so the first match wins. Today is midnight,
        /// so an expiration at 08:00 today is not past and reads as today, while one at 23:00
        /// yesterday is expired. A date later this week, other than today or tomorrow, reads as
        /// this week; anything beyond IsSameWeek reads as later.
        /// </summary>
        public string ExpirationString {
            get {
                if (this.ExpirationDate.HasValue) {
                    if (DateTime.Today > this.ExpirationDate.Value) {
                        return AppStrings.Expired;
                    }

                    if (DateTimeExtensions.IsSameDay(DateTime.Today, this.ExpirationDate.Value)) {
                        return AppStrings.ExpiresToday;
                    }

                    if (DateTimeExtensions.IsSameDay(DateTime.Today.NextDay(), this.ExpirationDate.Value)) {
                        return AppStrings.ExpiresTomorrow;
                    }

                    if (DateTimeExtensions.IsSameWeek(DateTime.Today, this.ExpirationDate.Value)) {
                        return AppStrings.ExpiresThisWeek;
                    }

                    return AppStrings.ExpiresLater;
                }

                return AppStrings.NoExpiration;
            }
        }

        public string PurchaseString {

            get {
                if (this.PurchaseDate.HasValue) {

                    // Any purchase date from today's midnight onward, future dates included, reads
                    // as purchased today.
                    if (DateTime.Today <= this.PurchaseDate.Value) {
                        return AppStrings.PurchasedToday;
                    }

                    if (DateTimeExtensions.IsSameDay(DateTime.Today.PreviousDay(), this.PurchaseDate.Value)) {
                        return AppStrings.PurchasedYesterday;
                    }

                    // Yesterday is tested first, so only older dates in the same week reach this
                    // label.
                    if (DateTimeExtensions.IsSameWeek(DateTime.Today, this.PurchaseDate.Value)) {
                        return AppStrings.PurchasedThisWeek;
                    }

                    return AppStrings.PurchasedEarlier;
                }

                return AppStrings.NoPurchaseDate;
            }
        }

        public string InStockString {
            get {
                if (this.InStock) {
                    return AppStrings.InStock;
                }

                return AppStrings.OutOfStock;
            }
        }

        #region Overriden Methods

        /// <summary>
        /// Dates go out through DateHelper.FormatDate. The aisle is sent both as free text and as a
        /// uid.
        /// </summary>
        public override OrderedDictionary ToDictionary() {
            // The derived labels and AisleOrderFlag are not written; they are recomputed from
            // these fields when read.
            return new OrderedDictionary {
                { "uid", this.Uid }
                , { "isLocal", this.IsSynced }
                , { "aisle", this.AisleName }
                , { "expiration", DateHelper.FormatDate(this.ExpirationDate, false) }
                , { "purchase_date", DateHelper.FormatDate(this.PurchaseDate, false) }
                , { "is_expanded", this.IsExpanded }
                , { "ingredient", this.Ingredient }
                , { "in_stock", this.InStock }
                , { "quantity", this.Quantity }
                , { "aisle_uid", this.AisleUid }
            };
        }


        /// <summary>
        /// Synced entries are marked deleted, so the deletion syncs. Other entries are deleted from
        /// the pantry store at once.
        /// </summary>
        public override void DeleteEntity() {
            if (this.IsSynced) {
                Store.Pantry.Register(this);
            }
            else {
                this.DeleteEntityFromSync();
            }
        }

        public override void DeleteEntityFromSync() {
            Store.Pantry.Delete(this);
        }
        #endregion
    }
}
