/*
 * Dialog that edits a photo's name. It shows the current name selected for overtyping, and on OK
 * or Return it writes the trimmed text back to the photo and closes with a true result. Cancel
 * closes with false and leaves the name unchanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Paprika.Shared.Models;

namespace Paprika.Windows.Photos
{
    public partial class EditPhotoNameDialog : Base.BaseWindow
    {
        public global::Recipes.PhotoViewModel Photo = null;

        public EditPhotoNameDialog(global::Recipes.PhotoViewModel photo)
        {
            InitializeComponent();
            Photo = photo;
            NameTextBox.Text = photo.Name;
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);
            NameTextBox.SelectAll();
            NameTextBox.Focus();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            OnOKButtonClicked();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void NameTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            // Return in the text box takes the same path as the OK button, including the blank
            // check.
            if (e.Key == Key.Return)
            {
                OnOKButtonClicked();
            }
        }

        private void OnOKButtonClicked()
        {
            // Blank or whitespace-only input is ignored, which leaves the dialog open and the
            // photo name unchanged.
            if (string.IsNullOrWhiteSpace(NameTextBox.Text))
            {
                return;
            }
            Photo.Name = NameTextBox.Text.Trim();
            DialogResult = true;
        }
    }
}
