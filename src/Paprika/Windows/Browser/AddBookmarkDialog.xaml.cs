/*
 * Lets the user enter a bookmark title and URL in two text boxes, with BookmarkTitle and
 * BookmarkUrl reading and writing those boxes so callers can prefill them. On accept it builds a
 * Bookmark, saves it through Stores.Searches, publishes an ItemAssignment for the Bookmark type,
 * and closes with a true result.
 */
using System.Windows;
using System.Windows.Controls;
using Recipes;
using Paprika.Windows.Base;

namespace Paprika.Windows.Browser
{
    /// <summary>
    /// Interaction logic for AddBookmarkDialog.xaml
    /// </summary>
    public partial class AddBookmarkDialog : BaseWindow
    {

        public string BookmarkTitle
        {
            get { return titleTextBox.Text; }
            set { titleTextBox.Text = value; }
        }

        public string BookmarkUrl
        {
            get { return urlTextBox.Text; }
            set { urlTextBox.Text = value; }
        }

        public AddBookmarkDialog()
        {
            InitializeComponent();
        }
        

        private void Accept(object sender, RoutedEventArgs e)
        {
            // With either box empty nothing is saved, and DialogResult stays unset, so the dialog
            // stays open.
            if (titleTextBox.Text.Length == 0 || urlTextBox.Text.Length == 0)
            {
                // Nothing to do if we don't know what to show
                return;
            }

            // OrderFlag is drawn from the same store's NextId before the bookmark is saved there.
            Bookmark bookmark = new Bookmark()
            {
                Title = BookmarkTitle,
                Url = BookmarkUrl,
                OrderFlag = Stores.Searches.NextId(),
            };
            
            Stores.Searches.Save(bookmark, true);
            
            // Publishing comes after Save returns, so subscribers to Bookmark messages hear of an
            // item the store has already been asked to keep.
            MessageBus.Instance.Publish(new ItemAssignment(bookmark, ListKind.Added, true), typeof(Bookmark));

            DialogResult = true;
        }
        
        private void Cancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
