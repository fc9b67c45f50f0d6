/*
 * A pantry item with quantity, ingredient, notes, aisle, location, dates and a stock flag, plus
 * computed labels for display. The aisle labels prefer the aisle found by AisleUid through
 * GroceryService and fall back to the stored AisleName. The expiration and purchase labels place a
 * date relative to today. The item serializes to a column-keyed dictionary; on delete it is
 * registered with Stores.ItemLists when synced and deleted from it otherwise.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel.DataAnnotations.Schema;

namespace Recipes {

    public class PantryItem : SyncableEntity, IGroceryItem {
        private string _quantity;
        [Column("quantity")]
        public string Quantity {
            get { return _quantity; }
            set { _quantity = value; }
        }

        private string _ingredient;
        [Column("ingredient")]
        public string Ingredient {
            get { return _ingredient; }
            set { _ingredient = value; }
        }

        private string _notes;
        [Column("notes")]
        public string Notes {
            get { return _notes; }
            set { _notes = value; }
        }

        private string _aisle_name;
        [Column("aisle_name")]
        public string AisleName {
            get { return _aisle_name; }
            set { _aisle_name = value; }
        }

        private string _aisle_uid;
        [Column("aisle_uid")]
        public string AisleUid {
            get { return _aisle_uid; }
            set { _aisle_uid = value; }
        }

        private string _location_uid;
        [Column("location_uid")]
        public string LocationUid {
            get { return _location_uid; }
            set { _location_uid = value; }
        }

        private DateTime? _purchase_date;
        [Column("purchase_date")]
        public DateTime? PurchaseDate {
            get { return _purchase_date; }
            set { _purchase_date = value; }
        }

        private DateTime? _expiration_date;
        [Column("expiration_date")]
        public DateTime? ExpirationDate {
            get { return _expiration_date; }
            set { _expiration_date = value; }
        }

        private bool _instock;
        [Column("in_stock")]
        public bool InStock {
            get { return _instock; }
            set { _instock = value; }
        }

        private bool _has_expiration;
        [Column("has_expiration")]
        public bool HasExpiration {
            get { return _has_expiration; }
            set { _has_expiration = value; }
        }

        #region Computed

        #region DefaultValues

        public static string DefaultName = "1811f51c-de15-4eff-bda2-0e40b336e90b";

        #endregion DefaultValues

        /// <summary>
        /// Tried in order: the found aisle's DisplayName, then AisleName passed through
        /// Strings.LookupKeyName, then Strings.UnpublishText. An AisleUid with no matching aisle
        /// falls through to AisleName.
        /// </summary>
        public string AisleTitle {
            get {
                if (AisleUid != null) {
                    Aisle aisle = GroceryService.Instance.FindAisle(AisleUid);
                    if (aisle != null)
                        return aisle.DisplayName;
                }
                if (AisleName != null)
                    return Strings.LookupKeyName(AisleName);

                return Strings.UnpublishText;
            }
        }

        /// <summary>
        /// Items whose aisle is unset or not found sort with order 0.
        /// </summary>
        public long AisleOrderFlag {
            get {
                if (AisleUid != null) {
                    Aisle aisle = GroceryService.Instance.FindAisle(AisleUid);
                    if (aisle != null)
                        return aisle.OrderFlag;
                }

                return 0;
            }
        }

        /// <summary>
        /// The first matching check wins. A date before today gives LowStockText even if it falls
        /// in the current week. Today gives StorageDateText. Later dates then go to same week, same
        /// month, and anything beyond gives BestBeforeText. Only ExpirationDate is read;
        /// HasExpiration is not consulted.
        /// </summary>
        public string ExpirationStatus {
            get {
                if (ExpirationDate.HasValue) {
                    // DateTime.Today is midnight, so an expiration later today is not counted as
                    // past and lands in the same-day case.
                    if (ExpirationDate.Value < DateTime.Today)
                        return Strings.LowStockText;
                    if (DateTimeExtensions.IsSameDay(DateTime.Today, ExpirationDate.Value))
                        return Strings.StorageDateText;
                    if (DateTimeExtensions.IsSameWeek(DateTime.Today, ExpirationDate.Value))
                        return Strings.PurchaseDateText;
                    if (DateTimeExtensions.IsSameMonth(DateTime.Today, ExpirationDate.Value))
                        return Strings.OpenedDateText;
                    return Strings.BestBeforeText;
                }
                return Strings.NoExpirationDate;
            }
        }

        /// <summary>
        /// A purchase date of today or later, including a time later today, gives ExpiredText.
        /// Earlier dates are then sorted into same week, same month or older, and no date gives
        /// PantryText.
        /// </summary>
        public string PurchaseStatus {
            get {
                if (PurchaseDate.HasValue) {
                    if (PurchaseDate.Value >= DateTime.Today)
                        return Strings.ExpiredText;
                    if (DateTimeExtensions.IsSameWeek(DateTime.Today, PurchaseDate.Value))
                        return Strings.ExpiringSoonText;
                    if (DateTimeExtensions.IsSameMonth(DateTime.Today, PurchaseDate.Value))
                        return Strings.FreshText;
                    return Strings.SpoiledText;
                }
                return Strings.PantryText;
            }
        }

        public string InStockTitle {
            get {
                if (InStock)
                    return Strings.InStock;
                return Strings.OutOfStockText;
            }
        }

        #endregion Computed

        /// <summary>
        /// Both dates go through DateHelper.FormatDate with the same flag, and a null date is
        /// passed through to it as is.
        /// </summary>
        public override OrderedDictionary ToDictionary() {
            return new OrderedDictionary {
            { "uid", Uid },
            { "deleted", Status == "deleted" },
            { "aisle_name", AisleName },
            { "expiration_date", DateHelper.FormatDate(ExpirationDate, false) },
            { "purchase_date", DateHelper.FormatDate(PurchaseDate, false) },
            { "has_expiration", HasExpiration },
            { "ingredient", Ingredient },
            { "in_stock", InStock },
            { "quantity", Quantity },
            { "notes", Notes },
            { "aisle_uid", AisleUid },
            { "location_uid", LocationUid }
        };
        }

        /// <summary>
        /// A synced item is registered with Stores.ItemLists instead of being deleted. An unsynced
        /// one is deleted through DeleteEntityFromSync.
        /// </summary>
        public override void DeleteEntity() {
            if (IsSynced) {
                Stores.ItemLists.Register(this);
                return;
            }

            DeleteEntityFromSync();
        }

        public override void DeleteEntityFromSync() {
            Stores.ItemLists.Delete(this);
        }
    }
}
