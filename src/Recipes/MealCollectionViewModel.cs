/*
 * Builds row view models for a meal collection. Group3 items become FlaggedEntryRow headers whose
 * text comes from GetHeaderText, and all other items go to the base factory.
 */
namespace Recipes {
    public class MealCollectionViewModel : RunAwareRowCollection {
        public MealCollectionViewModel(System.Collections.ObjectModel.ObservableCollection<object> items, System.Func<object, ObservableModel> createItem)
            : base(items, createItem) {
        }

        protected override object CreateViewModel(object item) {
            Group3 group = item as Group3;
            if (group != null)
                return new FlaggedEntryRow(group) { NameSelector = this.GetHeaderText };
            else
                return base.CreateViewModel(item);
        }

        /// <summary>
        /// Formats the date at the group's index in Groups, so Groups and Dates must stay
        /// index-aligned; the cast requires Collection to be a DateSectionedList.
        /// </summary>
        public string GetHeaderText(Group3 group) {
            DateSectionedList list = (DateSectionedList) Collection;
            int index = list.Groups.IndexOf(group);
            return DateTimeExtensions.FormatLongTime(list.Dates[index]);
        }
    }
}
