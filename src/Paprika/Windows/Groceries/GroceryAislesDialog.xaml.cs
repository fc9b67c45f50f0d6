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
            // The control closes this window, which unloads it and releases its view model.
            GroceryAislesControl.Close();
        }
    }
}
