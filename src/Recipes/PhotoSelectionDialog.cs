/*
 * Lets the user choose photos from the RecipeEditor assigned to Album. Album must be set before
 * the window loads, because WindowLoaded builds the AlbumViewModel from it and makes that view
 * model the data context. When there are no photos, an empty-state panel replaces the list and OK
 * stays disabled.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Recipes
{
	public partial class PhotoSelectionDialog : DialogWindow
	{
		public RecipeEditor Album;

		private AlbumViewModel viewModel;

		/// <summary>
		/// Recomputed on each read from the list box's current selection and sorted by OrderFlag
		/// rather than click order. Picking the third photo and then the first, for example,
		/// returns them in their OrderFlag order.
		/// </summary>
		public List<RecipePhoto> SelectedPhotos => (from m in this.PhotoListBox.SelectedItems.Cast<PhotoViewModel>()
			select m.Info into photo
			orderby photo.OrderFlag
			select photo).ToList();

		public PhotoSelectionDialog()
		{
			this.InitializeComponent();
			AutomationExtensions.SetAutomationId(this.CancelButton, ResourceStrings.Lookup(86079));
			AutomationExtensions.SetAutomationId(this.EmptyState, ResourceStrings.Lookup(86056));
			AutomationExtensions.SetAutomationId(this.OkButton, ResourceStrings.Lookup(86239));
			AutomationExtensions.SetAutomationId(this.PhotoListBox, ResourceStrings.Lookup(86241));
			this.Configure(Strings.CookbookContentsText, 310, 400);
		}

		protected override void WindowLoaded(object sender, RoutedEventArgs e)
		{
			base.WindowLoaded(sender, e);
			this.viewModel = new AlbumViewModel(this.Album);
			base.DataContext = this.viewModel;
			this.EmptyState.Title = Strings.CookbookShareText;
			this.EmptyState.Description = Strings.CookbookExportText;
			// One flag drives three controls, so the list, the empty state and OK can never
			// disagree about whether photos exist.
			bool flag = this.viewModel.NumPhotos > 0;
			UIElementExtensions.SetVisible(this.PhotoListBox, flag);
			UIElementExtensions.SetVisible(this.EmptyState, !flag);
			this.OkButton.IsEnabled = flag;
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			base.DialogResult = true;
			base.Close();
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			base.DialogResult = false;
			base.Close();
		}
	}
}
