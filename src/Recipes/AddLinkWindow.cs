/*
 * Dialog that collects a title and a URL, stores them as a new Bookmark in Stores.Searches and
 * publishes it on the message bus, then closes with a true dialog result; Cancel closes with false
 * and stores nothing.
 */
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Recipes {
    /// <summary>
    /// Interaction logic for AddLinkWindow.xaml
    /// </summary>
    public partial class AddLinkWindow {

        public string Title {
            get => TitleBox.Text;
            set => TitleBox.Text = value;
        }

        public string Url {
            get => UrlBox.Text;
            set => UrlBox.Text = value;
        }

        public AddLinkWindow() {
            InitializeComponent();
            AutomationExtensions.SetAutomationId(CancelButton, ResourceStrings.Lookup(167594));
            AutomationExtensions.SetAutomationId(TitleBox, ResourceStrings.Lookup(167260));
            AutomationExtensions.SetAutomationId(UrlBox, ResourceStrings.Lookup(167269));
            Configure(Strings.CookbookLabelText, 480, 0);
        }

        void BtnOk_Click(object sender, RoutedEventArgs e) {
            // Both fields are required; if either is empty the click does nothing and the dialog
            // stays open.
            if (TitleBox.Text.Length == 0 || UrlBox.Text.Length == 0) return;

            var url = new Bookmark {
                Title = Title,
                Url = Url,
                OrderFlag = Stores.Searches.NextId(),
            };
            Stores.Searches.Save(url, true);

            // Publishing comes after Save, so subscribers receive a bookmark that is already
            // stored.
            MessageBus.Instance.Publish(new ItemAssignment(url, ListKind.Shopping, true), typeof(Bookmark));

            // A true DialogResult lets the code that opened the dialog tell a saved link from a
            // cancel.
            DialogResult = true;
            Close();
        }

        void CancelButton_Click(object sender, RoutedEventArgs e) {
            DialogResult = false;
            Close();
        }
    }
}
