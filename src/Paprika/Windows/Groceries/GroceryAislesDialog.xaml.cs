using System.Windows;

namespace Paprika.Windows.Groceries
{
    public partial class GroceryAislesDialog
    {
        public GroceryAislesDialog()
        {
            InitializeComponent();
        }

        private void Close_OnClick( object sender, RoutedEventArgs e )
        {
            // The dialog's close button only closes the view model; the window itself is not
            // closed here.
            GroceryAislesControl.Close();
        }
    }
}
