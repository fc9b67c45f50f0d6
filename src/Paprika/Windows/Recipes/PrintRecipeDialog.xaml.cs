using Paprika.Shared.Models;
using Paprika.Shared.Utils;
using Paprika.Utils;
using Paprika.Windows.Base;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Paprika.Windows.Recipes
{
    /// <summary>
    /// Interaction logic for PrintRecipeDialog.xaml
    /// </summary>
    public partial class PrintRecipeDialog : BaseWindow
    {
        #region Public Properties

        public List<Recipe> Recipes { get; set; }

        public CookbookItem? CookbookItem { get; set; }

        #endregion Public Properties

        #region Private Fields

        private bool _savePrintHtml;
        private PrintParameters _printParameters = new PrintParameters();

        #endregion Private Fields

        #region Public Constructors

        public PrintRecipeDialog()
        {
            this.InitializeComponent();
        }

        #endregion Public Constructors

        #region Protected Methods

        /// <summary>
        /// Order matters here. Saved parameters are loaded first, then items are bound, then
        /// selections are set, and only then are the handlers attached. Attaching them earlier
        /// would fire OptionChanged before the photo type box has a selection.
        /// </summary>
        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);

            // print parameters
            this._printParameters.Load();
            // Source and CookbookItem are set after Load so that values restored from storage
            // cannot overwrite them.
            this._printParameters.Source = PrintSource.Recipes;
            this._printParameters.CookbookItem = this.CookbookItem;

            // set collection sources
            this.PageTypeComboBox.ItemsSource = PageTypeUtils.All.Select(pageType => PageTypeUtils.GetTitle(pageType));
            this.PaperSizeComboBox.ItemsSource = PaperSizeUtils.All.Select(paperSize => PaperSizeUtils.GetTitle(paperSize));
            this.OrientationComboBox.ItemsSource = OrientationUtils.All.Select(orientation => OrientationUtils.GetTitle(orientation));
            this.CardSizeComboBox.ItemsSource = CardSizeUtils.All.Select(cardSize => CardSizeUtils.GetTitle(cardSize));
            this.FontSizeComboBox.ItemsSource = FontSizeUtils.All.Select(fontSize => FontSizeUtils.GetTitle(fontSize));
            this.DividerTypeComboBox.ItemsSource = DividerTypeUtils.All.Select(dividerType => DividerTypeUtils.GetTitle(dividerType));
            this.LayoutTypeComboBox.ItemsSource = LayoutTypeUtils.All.Select(layoutType => LayoutTypeUtils.GetTitle(layoutType));
            this.PhotoTypeComboBox.ItemsSource = PhotoTypeUtils.All.Select(photoType => PhotoTypeUtils.GetTitle(photoType));
            this.ThumbnailSizeComboBox.ItemsSource = ImageSizeUtils.All.Select(imageSize => ImageSizeUtils.GetTitle(imageSize));
            this.ThumbnailPositionComboBox.ItemsSource = ThumbnailPositionUtils.All.Select(position => ThumbnailPositionUtils.GetTitle(position));
            this.PhotoSizeComboBox.ItemsSource = PhotoSizeUtils.All.Select(photoSize => PhotoSizeUtils.GetTitle(photoSize));

            // initialize page settings
            this.PageTypeComboBox.SelectedIndex = PageTypeUtils.All.IndexOf(this._printParameters.PageType);
            this.PaperSizeComboBox.SelectedIndex = PaperSizeUtils.All.IndexOf(this._printParameters.PaperSize);
            this.OrientationComboBox.SelectedIndex = OrientationUtils.All.IndexOf(this._printParameters.Orientation);
            this.CardSizeComboBox.SelectedIndex = CardSizeUtils.All.IndexOf(this._printParameters.CardSize);
            this.FontSizeComboBox.SelectedIndex = FontSizeUtils.All.IndexOf(this._printParameters.FontSize);
            this.DividerTypeComboBox.SelectedIndex = DividerTypeUtils.All.IndexOf(this._printParameters.DividerType);
            this.LayoutTypeComboBox.SelectedIndex = LayoutTypeUtils.All.IndexOf(this._printParameters.LayoutType);
            this.PhotoTypeComboBox.SelectedIndex = PhotoTypeUtils.All.IndexOf(this._printParameters.PhotoType);
            this.ThumbnailSizeComboBox.SelectedIndex = ImageSizeUtils.All.IndexOf(this._printParameters.ThumbnailSize);
            this.ThumbnailPositionComboBox.SelectedIndex = ThumbnailPositionUtils.All.IndexOf(this._printParameters.ThumbnailPosition);
            this.PhotoSizeComboBox.SelectedIndex = PhotoSizeUtils.All.IndexOf(this._printParameters.PhotoSize);

            // set current parameters
            this.PageMarginStepper.Value = Convert.ToDouble(this._printParameters.PageMargins);
            this.CardMarginStepper.Value = Convert.ToDouble(this._printParameters.CardMargins);
            this.ShowInfoCheckbox.IsChecked = this._printParameters.ShowInfo;
            this.ShowNotesCheckbox.IsChecked = this._printParameters.ShowNotes;
            this.ShowNutritionCheckbox.IsChecked = this._printParameters.ShowNutrition;

            // subscribe to change events
            this.PageTypeComboBox.SelectionChanged += this.OptionChanged;
            this.PhotoTypeComboBox.SelectionChanged += this.OptionChanged;

            // enable/disable controls
            this.OptionChanged();
        }

        #endregion Protected Methods

        #region Private Event Handlers

        /// <summary>
        /// Runs as async void from the Print button, so an exception here is not returned to a
        /// caller. Every combo box must have a selection, because SelectedIndex of -1 makes the
        /// All[...] lookups throw before anything is saved.
        /// </summary>
        private async void Print(object sender, RoutedEventArgs e)
        {
            // print parameters
            this._printParameters.PageType = PageTypeUtils.All[this.PageTypeComboBox.SelectedIndex];
            this._printParameters.PhotoType = PhotoTypeUtils.All[this.PhotoTypeComboBox.SelectedIndex];
            this._printParameters.PaperSize = PaperSizeUtils.All[this.PaperSizeComboBox.SelectedIndex];
            this._printParameters.Orientation = OrientationUtils.All[this.OrientationComboBox.SelectedIndex];
            this._printParameters.CardSize = CardSizeUtils.All[this.CardSizeComboBox.SelectedIndex];
            this._printParameters.FontSize = FontSizeUtils.All[this.FontSizeComboBox.SelectedIndex];
            this._printParameters.DividerType = DividerTypeUtils.All[this.DividerTypeComboBox.SelectedIndex];
            this._printParameters.LayoutType = LayoutTypeUtils.All[this.LayoutTypeComboBox.SelectedIndex];
            this._printParameters.ThumbnailSize = ImageSizeUtils.All[this.ThumbnailSizeComboBox.SelectedIndex];
            this._printParameters.ThumbnailPosition = ThumbnailPositionUtils.All[this.ThumbnailPositionComboBox.SelectedIndex];
            this._printParameters.PhotoSize = PhotoSizeUtils.All[this.PhotoSizeComboBox.SelectedIndex];
            // The stepper's Value is double?. Convert.ToDecimal gives 0 for null, which matches
            // the stepper's Minimum.
            this._printParameters.CardMargins = Convert.ToDecimal(this.CardMarginStepper.Value);
            this._printParameters.PageMargins = Convert.ToDecimal(this.PageMarginStepper.Value);
            // IsChecked is bool?. An indeterminate or null state is treated as false.
            this._printParameters.ShowInfo = this.ShowInfoCheckbox.IsChecked == true;
            this._printParameters.ShowNotes = this.ShowNotesCheckbox.IsChecked == true;
            this._printParameters.ShowNutrition = this.ShowNutritionCheckbox.IsChecked == true;

            // save parameters
            this._printParameters.Save();

            // recipe ids
            long[] recipeIds = this.Recipes.Select(recipe => recipe.Id).ToArray();

            // generate html
            string printHtml = await Task.Run(() => this._printParameters.PageType == PageType.Normal
                ? PrintHtml.GetRecipesHtml(recipeIds, this._printParameters)
                : PrintHtml.GetIndexCardsHtml(recipeIds, this._printParameters));

            // write to file
            if (this._savePrintHtml)
                File.WriteAllText(Path.Combine(AppPaths.APP_CHROMIUM_HOME, "Print.html"), printHtml, System.Text.Encoding.UTF8);

            // print
            App.ChromiumManager.Print(printHtml, this._printParameters);

            // close
            this.DialogResult = true;
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// Adapter so SelectionChanged can reuse the parameterless refresh. Only the page type and
        /// photo type boxes are wired to it, since they are the only inputs that change which
        /// controls are enabled.
        /// </summary>
        private void OptionChanged(object sender, SelectionChangedEventArgs e) => this.OptionChanged();

        /// <summary>
        /// Enables controls to match the chosen page type and photo type. It reads SelectedIndex
        /// directly, so it must run only after both combo boxes have been given a selection, as
        /// WindowLoaded does.
        /// </summary>
        private void OptionChanged()
        {
            PageType pageType = PageTypeUtils.All[this.PageTypeComboBox.SelectedIndex];
            PhotoType photoType = PhotoTypeUtils.All[this.PhotoTypeComboBox.SelectedIndex];

            // page settings - disabled for index cards
            bool pageEnabled = pageType != PageType.IndexCard;
            this.PaperSizeComboBox.IsEnabled = pageEnabled;
            this.OrientationComboBox.IsEnabled = pageEnabled;
            this.PageMarginStepper.IsEnabled = pageEnabled;

            // index card settings
            this.CardSizeComboBox.IsEnabled = pageType != PageType.Normal;
            this.CardMarginStepper.IsEnabled = pageType != PageType.Normal;
            // A divider only separates recipes, so at least two recipes are needed. Recipes must
            // be non-null before the window loads.
            this.DividerTypeComboBox.IsEnabled = this.Recipes.Count > 1;

            // image settings
            bool photoEnabled = pageType == PageType.Normal && photoType != PhotoType.None;
            this.LayoutTypeComboBox.IsEnabled = pageType == PageType.Normal;
            this.PhotoTypeComboBox.IsEnabled = pageType == PageType.Normal;
            this.ThumbnailSizeComboBox.IsEnabled = photoEnabled;
            this.PhotoSizeComboBox.IsEnabled = photoEnabled;
            this.ThumbnailPositionComboBox.IsEnabled = photoEnabled;

            // instructions
            UIElementExtensions.SetVisible(this.IndexCardInstructions, pageType == PageType.IndexCard);
        }

        #endregion Private Event Handlers
    }
}
