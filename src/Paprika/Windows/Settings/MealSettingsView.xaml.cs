/*
 * Lets the user pick the week's start day and open a meal-type editor. A changed pick is stored in
 * app settings and announced on the message bus at once, so its save method has nothing left to
 * do.
 */
#region

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Paprika.Windows.Base;
using Paprika.Windows.Meals;
using Telerik.Windows.Controls;

#endregion

namespace Paprika.Windows.Settings
{
    public partial class MealSettingsView : BaseControl, global::Recipes.ISettingsStore
    {

        #region Constructors and Destructors

        public MealSettingsView()
        {
            this.InitializeComponent();
        }

        #endregion

        #region Methods

        protected override void ControlLoaded ( object sender, RoutedEventArgs e )
        {
            base.ControlLoaded ( sender, e );
            this.WeekStartDayComboBox.ItemsSource = global::Recipes.DateHelper.DayNames.ToList ();
            // The numeric DayOfWeek value is used as the list position, so Monday (1) selects the
            // second entry.
            this.WeekStartDayComboBox.SelectedIndex = ( int )global::Recipes.DateHelper.FirstDayOfWeek;
        }

        #endregion

        #region Public Methods and Operators

        public void SaveSettings ()
        {
        }

        #endregion

        #region Methods

        private void EditMealTypesClick ( object sender, RoutedEventArgs e )
        {
            new MealTypesDialog
                {
                    Owner = Window.GetWindow ( this )
                }.ShowDialog ();
        }
        private void WeekStartDayComboBoxSelectionChanged ( object sender, SelectionChangedEventArgs e )
        {
            var selectedIndex = WeekStartDayComboBox.SelectedIndex;
            // This reverses the mapping: index 0 becomes Sunday, and that day's name, such as
            // "Sunday", is what gets stored.
            var dayOfWeek = ( DayOfWeek )selectedIndex;
            var value = dayOfWeek.ToString ();
            // Writing and publishing only on a real change means reselecting the stored day sends
            // no message.
            if (value != global::Recipes.AppSettings2.WeekStartDay2)
            {
                global::Recipes.AppSettings2.WeekStartDay2 = value;
                global::Recipes.MessageBus.Instance.Publish ( new global::Recipes.KeyHolder ( global::Recipes.AppSettings2.Key.WeekStartDay ), ( object )global::Recipes.AppSettings2.Key.WeekStartDay );
            }
        }

        #endregion
    }
}
