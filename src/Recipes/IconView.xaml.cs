/*
 * A dialog that edits a value string and an optional import mode. The caller sets SavedValue and
 * SavedMode before showing it. On load the value is parsed as a Fraction and shown in mixed form,
 * and the mode becomes option index 0, 1 or 2 (none, Replace, Merge). OK writes the typed text and
 * the chosen mode back, then closes with DialogResult true. Cancel closes with false and leaves
 * both properties unchanged.
 */
using System.Numerics;
using System.Windows;

namespace Recipes
{
    /// <summary>
    /// Interaction logic for IconView.xaml
    /// </summary>
    public partial class ProfileDialog : DialogWindow
    {
        private string savedValue;
        private ImportMode? savedMode;

        public string SavedValue
        {
            get { return savedValue; }
            set { savedValue = value; }
        }
        public ImportMode? SavedMode
        {
            get { return savedMode; }
            set { savedMode = value; }
        }

        /// <summary>
        /// Preset entries for the value drop-down; the combo text can still be typed freely.
        /// </summary>
        private string[] valueChoices = { "",
            ResourceStrings.Lookup(66388), ResourceStrings.Lookup(66504), ResourceStrings.Lookup(66500),
            ResourceStrings.Lookup(66496), ResourceStrings.Lookup(66556), ResourceStrings.Lookup(79593),
            ResourceStrings.Lookup(79510), ResourceStrings.Lookup(85613), ResourceStrings.Lookup(85701),
            ResourceStrings.Lookup(85754)
        };

        public ProfileDialog()
        {
            InitializeComponent();
            AutomationExtensions.SetAutomationId(CancelButton, ResourceStrings.Lookup(85752));
            AutomationExtensions.SetAutomationId(ValueComboBox, ResourceStrings.Lookup(85738));
            Configure(Strings.SecondsText, 0, 0);
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);
            // If SavedValue can't be parsed, the dialog shows 1. The text is set before
            // ItemsSource.
            var value = Fraction.ParseWithParser(SavedValue) ?? new Fraction(BigInteger.One);
            ValueComboBox.Text = value.ToMixedString();
            ValueComboBox.ItemsSource = valueChoices;

            // Any other ImportMode value leaves the index at whatever the XAML set.
            if (SavedMode == null)
            {
                OptionComboBox.SelectedIndex = 0;
            }
            else if (SavedMode.Value == ImportMode.Replace)
            {
                OptionComboBox.SelectedIndex = 1;
            }
            else if (SavedMode.Value == ImportMode.Merge)
            {
                OptionComboBox.SelectedIndex = 2;
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // The text is stored exactly as typed; it is only parsed the next time the dialog
            // loads.
            SavedValue = ValueComboBox.Text;

            // An index outside 0–2 leaves SavedMode at its previous value.
            if (OptionComboBox.SelectedIndex == 0)
            {
                SavedMode = null;
            }
            else if (OptionComboBox.SelectedIndex == 1)
            {
                SavedMode = ImportMode.Replace;
            }
            else if (OptionComboBox.SelectedIndex == 2)
            {
                SavedMode = ImportMode.Merge;
            }

            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
