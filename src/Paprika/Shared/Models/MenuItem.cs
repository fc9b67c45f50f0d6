/*
 * Models one menu entry placed on a numbered day, with a name, a recipe reference, a scale and a
 * description. It serializes to an ordered record and deletes itself through Store.Menus,
 * registering or deleting depending on IsSynced.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using AppStrings = Paprika.Localization.Strings;
using Recipes;

namespace Paprika.Shared.Models
{
    public class MenuItem : CMS
    {
        public static string EntityName = "MenuItem";

        public string Name { get; set; }

        public long RecipeUid { get; set; }

        public long Day { get; set; }

        /// <summary>
        /// Only the numeric RecipeUid goes into ToDictionary; this string is not part of the
        /// record.
        /// </summary>
        public string RecipeUidString { get; set; }

        public string Description { get; set; }

        public string Scale { get; set; }

        /// <summary>
        /// Day is the only format argument, so the localized MenuDayFormat supplies all the wording
        /// around the number.
        /// </summary>
        public string DayString => String.Format(AppStrings.MenuDayFormat, this.Day);

        /// <summary>
        /// Unlike Meal there is no recipe lookup here; a null Name shows as an empty string.
        /// </summary>
        public string DisplayName => this.Name == null ? "" : this.Name;

        #region Overriden Methods

        /// <summary>
        /// "scale" is filled from Scale.
        /// </summary>
        public override OrderedDictionary ToDictionary() {
            return new OrderedDictionary {
                { "uid", this.Uid }
                , { "isLocal", this.IsSynced }
                , {"name", this.Name}
                , {"recipe_uid", this.RecipeUid}
                , { "menu_day", this.Day }
                , { "scale", this.Scale }
                , {"description", this.Description}

            };
        }


        /// <summary>
        /// Synced entries are marked deleted, so the deletion syncs. Other entries are deleted from
        /// the menu store at once.
        /// </summary>
        public override void DeleteEntity() {
            if (this.IsSynced) {
                Store.Menus.Register(this);
            }
            else {
                this.DeleteEntityFromSync();
            }
        }

        public override void DeleteEntityFromSync() {
            Store.Menus.Delete(this);
        }

        #endregion

        public enum MType
        {
            Recipe,
            Note
        }
    }
}
