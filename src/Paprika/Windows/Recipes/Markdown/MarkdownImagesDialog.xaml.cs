/*
 * Lets the user pick photos of a recipe to insert into Markdown. The caller sets Recipe before
 * showing the dialog. Window load builds the album view model on it and shows either the photo
 * list or an empty view. After Insert, the caller reads SelectedPhotos.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Paprika.Shared.Models;
using Paprika.Windows.Base;
using Paprika.Windows.Photos;
using Paprika.Windows.Views;
using Telerik.Windows.Controls;
using LocalizationStrings = Paprika.Localization.Strings;
using ImagesViewModel = Recipes.AlbumViewModel;
using Photo = Recipes.RecipePhoto;

namespace Paprika.Windows.Recipes.Markdown
{
    public partial class MarkdownImagesDialog : BaseWindow
    {
        /// <summary>
        /// Must be set before the window loads, because WindowLoaded builds the view model from it.
        /// </summary>
        public global::Recipes.RecipeEditor Recipe;
        private ImagesViewModel ViewModel;
        public List<Photo> SelectedPhotos
        {
            // The order of clicks is dropped and photos are sorted by OrderFlag, e.g. picking
            // flags 3 then 1 gives 1, 3.
            get { return ListBox.SelectedItems.Cast<global::Recipes.PhotoViewModel>().Select(photoVm => photoVm.Info).OrderBy(photo => photo.OrderFlag).ToList(); }
        }

        public MarkdownImagesDialog()
        {
            InitializeComponent();
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);
            ViewModel = new ImagesViewModel(Recipe);
            DataContext = ViewModel;
            var hasItems = ViewModel.NumPhotos > 0;
            global::Recipes.UIElementExtensions.SetVisible(ListBox, hasItems);
            global::Recipes.UIElementExtensions.SetVisible(EmptyView, !hasItems);
            EmptyView.Title = LocalizationStrings.MarkdownNoImagesTitle;
            EmptyView.Description = LocalizationStrings.MarkdownNoImagesDescription;
            // With no photos, Insert stays disabled, so only Cancel can close the dialog.
            InsertButton.IsEnabled = hasItems;
        }

        private void InsertClick(Object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelClick(Object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
