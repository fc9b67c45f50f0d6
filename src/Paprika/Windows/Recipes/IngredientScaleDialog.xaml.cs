/*
 * Dialog for editing an ingredient scale as text together with an optional ImportMode choice. The
 * caller sets Text and Unit before showing it; WindowLoaded copies them into two combo boxes, and
 * OK writes the edited values back and sets DialogResult to true.
 */
using Mustache;
using Paprika.Properties;
using Paprika.Twain;
using Paprika.Windows.Base;
using Paprika.Windows.Commands;
using Paprika.Windows.Views;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using Fraction = Recipes.Fraction;
using Unit = Recipes.ImportMode;

namespace Paprika.Windows.Recipes
{
    public partial class IngredientScaleDialog : BaseWindow
    {
        public string Text { get; set; }
        /// <summary>
        /// Null maps to combo index 0, Replace to 1 and Merge to 2, both on load and on OK.
        /// </summary>
        public Unit? Unit { get; set; }

        /// <summary>
        /// Becomes the scale combo's item list in WindowLoaded.
        /// </summary>
        string[] scaleList = new string[]
        {
            "",
            Localization.Strings.HalfInDecimal,
            Localization.Strings.OneInDecimal,
            Localization.Strings.TwoInDecimal,
            Localization.Strings.ThreeInDecimal,
            Localization.Strings.FourInDecimal,
            Localization.Strings.FiveInDecimal,
            Localization.Strings.PinchInDecimal,
            Localization.Strings.SmidgeInDecimal
        };

        public IngredientScaleDialog()
        {
            InitializeComponent();
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);

            // When the parser returns null, the scale defaults to 1, which is shown in
            // mixed-number form.
            Fraction fraction = Fraction.ParseWithParser(Text);
            if (fraction is null)
            {
                fraction = new Fraction(1);
            }

            ScaleComboBox.Text = fraction.ToMixedString();
            ScaleComboBox.ItemsSource = scaleList;

            // Any other ImportMode value leaves the combo's selection unchanged.
            if (Unit is null)
            {
                ConvertComboBox.SelectedIndex = 0;
            }
            else if (Unit == global::Recipes.ImportMode.Replace)
            {
                ConvertComboBox.SelectedIndex = 1;
            }
            else if (Unit == global::Recipes.ImportMode.Merge)
            {
                ConvertComboBox.SelectedIndex = 2;
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // The text is taken exactly as it appears in the combo and is not parsed or checked
            // here.
            string temp = ScaleComboBox.Text;

            Text = temp;

            // An index outside 0 to 2, such as -1 when nothing is selected, leaves Unit as it was.
            if (ConvertComboBox.SelectedIndex == 0)
            {
                Unit = null;
            }
            else if (ConvertComboBox.SelectedIndex == 1)
            {
                Unit = global::Recipes.ImportMode.Replace;
            }
            else if (ConvertComboBox.SelectedIndex == 2)
            {
                Unit = global::Recipes.ImportMode.Merge;
            }

            // Setting DialogResult closes the dialog, and ShowDialog then returns true to the
            // caller.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
