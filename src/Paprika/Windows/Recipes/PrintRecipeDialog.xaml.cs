/*
 * Shows a dialog for choosing print options for a list of recipes and prints them through an
 * off-screen web view. When the window loads, it reads stored settings into one shared AppSettings
 * object, fills each combo box with titles from an extension list, and selects the entry that
 * matches the stored value. Changing the page type or photo type re-runs OptionChanged, which
 * enables or disables the dependent controls. Print copies every control back into the same
 * settings object and saves it. It then renders HTML on a worker thread, optionally writes it to
 * disk, prints it and closes the dialog with a true result.
 */
using Microsoft.Web.WebView2.Core;
using Paprika.Windows.Base;
using Recipes;
using Recipe = Recipes.Recipe4;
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

        /// <summary>
        /// Must be set before the window loads, because OptionChanged reads its Count during
        /// loading and Print takes the Id of each recipe.
        /// </summary>
        public List<Recipe> Recipes { get; set; }

        /// <summary>
        /// Copied into the settings' Score property after they are loaded from storage, so the
        /// caller's value wins over the stored one.
        /// </summary>
        public ImportMode? Conversion { get; set; }

        #endregion Public Properties

        #region Private Fields

        /// <summary>
        /// When true, Print also writes the generated HTML to Print.html in the data directory
        /// before printing.
        /// </summary>
        private bool _savePrintHtml;
        /// <summary>
        /// One settings instance serves both directions: WindowLoaded reads stored values from it
        /// into the controls, and Print writes the controls back into it and saves it.
        /// </summary>
        private AppSettings _printParameters = new AppSettings();

        #endregion Private Fields

        #region Public Constructors

        public PrintRecipeDialog()
        {
            this.InitializeComponent();
        }

        #endregion Public Constructors

        #region Protected Methods

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // The base class handling runs before any control is filled.
            base.WindowLoaded(sender, e);

            // print parameters
            this._printParameters.LoadFromStore();
            // Source and Conversion are set after Load so that values restored from storage
            // cannot overwrite them.
            this._printParameters.Alignment = ShareMethod.Link;
            this._printParameters.Score = this.Conversion;

            // set collection sources
            this.PageTypeComboBox.ItemsSource = MeasureSystemExtensions.All.Select(pageType => MeasureSystemExtensions.GetTitle(pageType));
            // Each box shows titles projected from a list, so box position i stands for element i
            // of that list. Print and OptionChanged index back into the same lists, so the lists'
            // order must stay the same between filling and reading.
            this.PaperSizeComboBox.ItemsSource = MeasureExtensions.AllValues.Select(paperSize => MeasureExtensions.GetTitle(paperSize));
            this.OrientationComboBox.ItemsSource = NutritionLabelExtensions.All.Select(orientation => NutritionLabelExtensions.GetTitle(orientation));
            this.CardSizeComboBox.ItemsSource = PortionSizeExtensions.All.Select(cardSize => PortionSizeExtensions.GetTitle(cardSize));
            this.FontSizeComboBox.ItemsSource = FontFamilyExtensions.All.Select(fontSize => FontFamilyExtensions.GetTitle(fontSize));
            this.DividerTypeComboBox.ItemsSource = StatusExtensions.AllValues.Select(dividerType => StatusExtensions.GetTitle(dividerType));
            this.LayoutTypeComboBox.ItemsSource = ImageSizeExtensions.AllValues.Select(layoutType => ImageSizeExtensions.GetTitle(layoutType));
            this.PhotoTypeComboBox.ItemsSource = ThumbnailModeExtensions.All.Select(photoType => ThumbnailModeExtensions.GetTitle(photoType));
            this.ThumbnailSizeComboBox.ItemsSource = ThumbnailSizeExtensions.All.Select(imageSize => ThumbnailSizeExtensions.GetTitle(imageSize));
            this.ThumbnailPositionComboBox.ItemsSource = ThumbnailExtensions.AllValues.Select(position => ThumbnailExtensions.GetTitle(position));
            this.PhotoSizeComboBox.ItemsSource = ThumbnailLayoutExtensions.All.Select(photoSize => ThumbnailLayoutExtensions.GetTitle(photoSize));

            // initialize page settings
            this.PageTypeComboBox.SelectedIndex = MeasureSystemExtensions.All.IndexOf(this._printParameters.Measure);
            // IndexOf returns -1 when the stored value is not in the list, which leaves the box
            // with no selection.
            this.PaperSizeComboBox.SelectedIndex = MeasureExtensions.AllValues.IndexOf(this._printParameters.Orientation);
            this.OrientationComboBox.SelectedIndex = NutritionLabelExtensions.All.IndexOf(this._printParameters.LabelStyle);
            this.CardSizeComboBox.SelectedIndex = PortionSizeExtensions.All.IndexOf(this._printParameters.Portion);
            this.FontSizeComboBox.SelectedIndex = FontFamilyExtensions.All.IndexOf(this._printParameters.Font);
            this.DividerTypeComboBox.SelectedIndex = StatusExtensions.AllValues.IndexOf(this._printParameters.Colors);
            this.LayoutTypeComboBox.SelectedIndex = ImageSizeExtensions.AllValues.IndexOf(this._printParameters.Display);
            this.PhotoTypeComboBox.SelectedIndex = ThumbnailModeExtensions.All.IndexOf(this._printParameters.Thumbnails);
            this.ThumbnailSizeComboBox.SelectedIndex = ThumbnailSizeExtensions.All.IndexOf(this._printParameters.ThumbnailSize);
            this.ThumbnailPositionComboBox.SelectedIndex = ThumbnailExtensions.AllValues.IndexOf(this._printParameters.ThumbnailPosition);
            this.PhotoSizeComboBox.SelectedIndex = ThumbnailLayoutExtensions.All.IndexOf(this._printParameters.Layout);

            // set current parameters
            this.PageMarginStepper.Value = Convert.ToDouble(this._printParameters.Spacing);
            // The settings hold decimals and the steppers take doubles, so each value is converted
            // here and converted back in Print.
            this.CardMarginStepper.Value = Convert.ToDouble(this._printParameters.Padding);
            this.ShowInfoCheckbox.IsChecked = this._printParameters.ShowImages;
            this.ShowNotesCheckbox.IsChecked = this._printParameters.ShowNotes;
            this.ShowNutritionCheckbox.IsChecked = this._printParameters.ShowHeader;

            // subscribe to change events
            this.PageTypeComboBox.SelectionChanged += this.OptionChanged;
            // Only these two boxes are watched, because OptionChanged depends only on their
            // selections and on the fixed recipe count.
            this.PhotoTypeComboBox.SelectionChanged += this.OptionChanged;

            // enable/disable controls
            this.OptionChanged();
        }

        #endregion Protected Methods

        #region Private Event Handlers

        /// <summary>
        /// Copies the controls into the settings, saves them, renders HTML, prints it and then
        /// closes the dialog. The rendering and printing are awaited, so the dialog stays open
        /// until printing finishes.
        /// </summary>
        private async void Print(object sender, RoutedEventArgs e)
        {
            // print parameters
            this._printParameters.Measure = MeasureSystemExtensions.All[this.PageTypeComboBox.SelectedIndex];
            // Each selected index is looked up in the same list that filled its box in
            // WindowLoaded.
            this._printParameters.Thumbnails = ThumbnailModeExtensions.All[this.PhotoTypeComboBox.SelectedIndex];
            this._printParameters.Orientation = MeasureExtensions.AllValues[this.PaperSizeComboBox.SelectedIndex];
            this._printParameters.LabelStyle = NutritionLabelExtensions.All[this.OrientationComboBox.SelectedIndex];
            this._printParameters.Portion = PortionSizeExtensions.All[this.CardSizeComboBox.SelectedIndex];
            this._printParameters.Font = FontFamilyExtensions.All[this.FontSizeComboBox.SelectedIndex];
            this._printParameters.Colors = StatusExtensions.AllValues[this.DividerTypeComboBox.SelectedIndex];
            this._printParameters.Display = ImageSizeExtensions.AllValues[this.LayoutTypeComboBox.SelectedIndex];
            this._printParameters.ThumbnailSize = ThumbnailSizeExtensions.All[this.ThumbnailSizeComboBox.SelectedIndex];
            this._printParameters.ThumbnailPosition = ThumbnailExtensions.AllValues[this.ThumbnailPositionComboBox.SelectedIndex];
            this._printParameters.Layout = ThumbnailLayoutExtensions.All[this.PhotoSizeComboBox.SelectedIndex];
            // Converts the stepper doubles back to the decimals the settings store.
            this._printParameters.Padding = Convert.ToDecimal(this.CardMarginStepper.Value);
            this._printParameters.Spacing = Convert.ToDecimal(this.PageMarginStepper.Value);
            // IsChecked is a nullable bool, so comparing with true turns an indeterminate or null
            // state into false.
            this._printParameters.ShowImages = this.ShowInfoCheckbox.IsChecked == true;
            this._printParameters.ShowNotes = this.ShowNotesCheckbox.IsChecked == true;
            this._printParameters.ShowHeader = this.ShowNutritionCheckbox.IsChecked == true;

            // save parameters
            this._printParameters.SaveToStore();

            // recipe ids
            long[] recipeIds = this.Recipes.Select(recipe => recipe.Id).ToArray();

            // generate html
            string printHtml = await Task.Run(() => this._printParameters.Measure == ImportSource.File
                ? RecipeExporter.RenderRecipeList(recipeIds, this._printParameters)
                : RecipeExporter.RenderPrintableRecipes(recipeIds, this._printParameters));

            // write to file
            if (this._savePrintHtml)
                File.WriteAllText(Path.Combine(AppPaths.DataDirectory, "Print.html"), printHtml, System.Text.Encoding.UTF8);

            // print: the page is rendered off screen and sent to the default printer
            using (var host = new WebViewHost())
            {
                // The bool argument is true exactly when the HTML came from RenderPrintableRecipes
                // rather than RenderRecipeList. Navigation is given up to 20 seconds.
                await host.NavigateAndAwait(printHtml, ResourceStrings.Lookup(96043), this._printParameters.Measure != ImportSource.File, TimeSpan.FromSeconds(20));
                // The print settings are created from the environment of the web view that holds
                // the rendered page.
                var printSettings = host.CoreWebView.Environment.CreatePrintSettings();
                // LabelStyle was set from OrientationComboBox. The page prints in landscape only
                // when it equals SearchScope.Favorites, and in portrait otherwise.
                printSettings.Orientation = this._printParameters.LabelStyle == SearchScope.Favorites ? CoreWebView2PrintOrientation.Landscape : CoreWebView2PrintOrientation.Portrait;
                // Set so that backgrounds in the page are printed.
                printSettings.ShouldPrintBackgrounds = true;
                var status = await host.CoreWebView.PrintAsync(printSettings);
                // A failed print status is only logged. The dialog still closes with a true result
                // afterwards.
                if (status != CoreWebView2PrintStatus.Succeeded)
                    TraceLog.LogError(ResourceStrings.Lookup(72641) + status);
            }

            // close
            this.DialogResult = true;
        }

        /// <summary>
        /// Closes the dialog with a false result without saving any of the changed options.
        /// </summary>
        private void Cancel(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// Adapts the SelectionChanged event signature to the parameterless method below.
        /// </summary>
        private void OptionChanged(object sender, SelectionChangedEventArgs e) => this.OptionChanged();

        /// <summary>
        /// Enables controls to match the chosen page type and photo type. While either box has no
        /// selection (a stored value not in its list), the controls are left as they are.
        /// </summary>
        private void OptionChanged()
        {
            if (this.PageTypeComboBox.SelectedIndex < 0 || this.PhotoTypeComboBox.SelectedIndex < 0)
            {
                return;
            }

            // Both indexes are known to be non-negative here, so these lookups match the entries
            // shown in the boxes.
            ImportSource pageType = MeasureSystemExtensions.All[this.PageTypeComboBox.SelectedIndex];
            ImageSize photoType = ThumbnailModeExtensions.All[this.PhotoTypeComboBox.SelectedIndex];

            // page settings - disabled for index cards
            bool pageEnabled = pageType != ImportSource.Url;
            // The paper size, orientation and page margin controls are disabled only when the page
            // type is ImportSource.Url.
            this.PaperSizeComboBox.IsEnabled = pageEnabled;
            this.OrientationComboBox.IsEnabled = pageEnabled;
            this.PageMarginStepper.IsEnabled = pageEnabled;

            // index card settings
            this.CardSizeComboBox.IsEnabled = pageType != ImportSource.File;
            // The card size and card margin controls are disabled only when the page type is
            // ImportSource.File.
            this.CardMarginStepper.IsEnabled = pageType != ImportSource.File;
            // DividerTypeComboBox is enabled only when more than one recipe is printed, for
            // example two recipes or more.
            this.DividerTypeComboBox.IsEnabled = this.Recipes.Count > 1;

            // image settings
            bool photoEnabled = pageType == ImportSource.File && photoType != ImageSize.None;
            // The photo type box is disabled outside ImportSource.File, but its current selection
            // still feeds photoEnabled. Example: with File and a photo type of ImageSize.None, the
            // layout and photo type boxes stay enabled while the three thumbnail and photo size
            // controls are disabled.
            this.LayoutTypeComboBox.IsEnabled = pageType == ImportSource.File;
            this.PhotoTypeComboBox.IsEnabled = pageType == ImportSource.File;
            this.ThumbnailSizeComboBox.IsEnabled = photoEnabled;
            this.PhotoSizeComboBox.IsEnabled = photoEnabled;
            this.ThumbnailPositionComboBox.IsEnabled = photoEnabled;

            // instructions
            UIElementExtensions.SetVisible(this.IndexCardInstructions, pageType == ImportSource.Url);
        }

        #endregion Private Event Handlers
    }
}
