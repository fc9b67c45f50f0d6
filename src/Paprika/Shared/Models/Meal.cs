/*
 * Models one planned meal: a date, a slot number cast to SlotTime for its label, and either its
 * own Name or a RecipeId used to look up a recipe title. ToDictionary flattens it into an ordered
 * record, Copy clones it under the same identity, and DeleteEntity chooses between
 * Store.Meals.Register and Store.Meals.Delete based on IsSynced. The two static DatesString
 * overloads summarise a set of meals, one as a date range and one as a list of names.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Linq.Expressions;
using System.Collections;
using System.Data.Common;
using System.Runtime.CompilerServices;
using Recipes;

namespace Paprika.Shared.Models {
    public class Meal : CMS {
        public static string EntityName = "Meal";

        public string Name { get; set; }

        public long RecipeId { get; set; }

        public long MealType { get; set; }

        public string Scale { get; set; }

        public string Description { get; set; }

        public DateTime? Date { get; set; }

        /// <summary>
        /// Name wins over the recipe lookup, so an empty Name still counts as a name. The lookup is
        /// keyed by RecipeId.
        /// </summary>
        public string DisplayName {
            get {
                if (this.Name != null) {
                    return this.Name;
                }
                else if (Stores.MealGroupService.GetById(this.RecipeId) is Recipe4 tRecipe) {
                    return tRecipe.DisplayName;
                }
                return "";
            }
        }

        /// <summary>
        /// Date must be set, because Value on a null Date throws InvalidOperationException. The
        /// text follows the current culture's short date format.
        /// </summary>
        public String DateString => this.Date.Value.ToShortDateString();

        /// <summary>
        /// The stored long is cast to SlotTime with no range check before the registry lookup.
        /// </summary>
        public string MealTypeName => CategoryRegistry.Instance.GetOrCreateCategory((ApiResponse.SlotTime)MealType).DisplayName;

        #region Overriden Methods

        /// <summary>
        /// The key order here is the order of the record's entries. The date goes out as "meal_day"
        /// through DateHelper.FormatDate.
        /// </summary>
        public override OrderedDictionary ToDictionary() {
            return new OrderedDictionary {
                { "uid", Uid }
                , { "isLocal", IsSynced }
                , { "name", Name }
                , { "recipe_uid", RecipeId }
                , { "meal_day", DateHelper.FormatDate(Date, false) }
                , { "meal_type", MealType }
                , { "scale", Scale }
                , { "description", Description }
            };
        }

        /// <summary>
        /// The copy shares Uid, Status, IsSynced and Created with the source, along with all six
        /// meal fields, so both stand for the same record.
        /// </summary>
        public Meal Copy() {
            Meal nCopy = new Meal();
            nCopy.Status = Status;
            nCopy.Uid = Uid;
            nCopy.IsSynced = IsSynced;
            nCopy.Created = Created;
            nCopy.Name = Name;
            nCopy.RecipeId = RecipeId;
            nCopy.Date = Date;
            nCopy.MealType = MealType;
            nCopy.Scale = Scale;
            nCopy.Description = Description;

            return nCopy;
        }

        /// <summary>
        /// Synced entries are marked deleted, so the deletion syncs. Other entries are removed from
        /// the store right away.
        /// </summary>
        public override void DeleteEntity() {
            if (this.IsSynced) {
                Store.Meals.Register(this);
            }
            else {
                this.DeleteEntityFromSync();
            }
        }

        public override void DeleteEntityFromSync() {
            Store.Meals.Delete(this);
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Meals on a Monday and the following Thursday give the two short dates joined by " - ".
        /// If the earliest and latest meals share a day, only that date is returned. An empty list
        /// returns "" before First could throw.
        /// </summary>
        public static string DatesString(List<Meal> iList) {
            int iCount = iList.Count;

            if (iCount == 0) {
                return "";
            }

            // A null Date sorts before any value, so every meal needs a Date or the Value reads
            // below throw.
            List<Meal> lst = iList.OrderBy(x => x.Date).ToList();
            Meal iBeginMeal = lst.First();
            Meal iEndMeal = lst.Last();

            DateTime? iBeginDate = iBeginMeal.Date;
            DateTime? iEndDate = iEndMeal.Date;
            string iEndDateStr = iEndDate.Value.ToShortDateString();
            string iBeginDateStr = iBeginDate.Value.ToShortDateString();

            if (!DateTimeExtensions.IsSameDay(iBeginDate.Value, iEndDate.Value)) {
                string iString = String.Format("{0} - {1}", iBeginDateStr, iEndDateStr);
                return iString;
            }

            return iBeginDateStr;
        }

        /// <summary>
        /// Despite the shared name, this joins DisplayName values with ", ". A variable typed
        /// List&lt;Meal&gt; binds to the overload above, so this one runs only for other sequences.
        /// </summary>
        public static string DatesString(IEnumerable<Meal> iList) {
            return String.Join(", ", iList.Select(x => x.DisplayName));
        }

        #endregion

        public enum MType {
            Recipe,
            Menu,
            Note
        }
    }
}
