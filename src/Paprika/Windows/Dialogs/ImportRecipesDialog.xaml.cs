/*
 * Lets the user pick a recipe file in an explorer control and choose its import format, which can
 * be filled in from the file extension. Loading sets the filter list, subscribes to changes of the
 * explorer's selected file, restores the last import folder and fills the format list. A file
 * change may select a format; a format selection sets Format and, unless it came from detection,
 * the explorer filter. Browse accepts only when both a file and a format are set, storing the
 * folder for next time, and the caller then reads SelectedFile and Format.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Paprika.Localization;
using Recipes;
using Format = Recipes.RecipeReader.RecipeSource;
using Paprika.Windows.Base;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.FileDialogs;
using HelpersLoc = Paprika.Localization.Strings;
using FormatsLoc = Paprika.Localization.Strings;

namespace Paprika.Windows.Dialogs
{
    public partial class ImportRecipesDialog : BaseWindow
    {
        #region Fields

        /// <summary>
        /// Watches the explorer's SelectedFileName dependency property so OnSelectedFileChanged
        /// runs whenever the selected file changes.
        /// </summary>
        private readonly DependencyPropertyDescriptor _selectedFileDescriptor =
        DependencyPropertyDescriptor.FromProperty(
            ExplorerControl.SelectedFileNameProperty,
            typeof(ExplorerControl)
        );

        /// <summary>
        /// False only while a detected format is being pushed into the combo box, so
        /// OnSelectionChanged leaves the explorer filter as it is during that change.
        /// </summary>
        private bool _doneInitializing = true;
        private Format? _format;

        #endregion



        #region Properties

        /// <summary>
        /// The selected file.
        /// </summary>
        public string SelectedFile => this.Explorer.SelectedFileName;

        /// <summary>
        /// The currently selected import format.
        /// </summary>
        public Format? Format
        {
            get => this._format;
            set => this._format = value;
        }

        #endregion



        #region Constructors

        public ImportRecipesDialog()
        {
            this.InitializeComponent();
        }

        #endregion



        #region Public Methods

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);

            this.Explorer.Filter = SourceExtensions.Summary;
            // Format indices line up with filter indices, and the index just past the last format
            // is the one used whenever no format is chosen; with three formats, indices 0 to 2 are
            // formats and 3 is that fallback.
            this.Explorer.FilterIndex = SourceExtensions.AllSources.Count;

            this._selectedFileDescriptor.AddValueChanged(this.Explorer, this.OnSelectedFileChanged);

            var folderPath = AppSettings2.LastImportPath2;

            // A missing or deleted saved folder falls back to the desktop.
            if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
            {
                // map to desktop.
                this.Explorer.CurrentDirectoryPath =
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }
            else
            {
                this.Explorer.CurrentDirectoryPath = folderPath;
            }

            this.FormatComboBox.ItemsSource =
            SourceExtensions.AllSources.Select(format => SourceExtensions.GetTitle(format));

            this.FormatComboBox.EmptyText =
            $@"{HelpersLoc.NoneSelectedPlaceholder}{Environment.NewLine}({FormatsLoc.AutomaticallyDetect})";
        }

        #endregion



        #region Event Handlers

        private void OnSelectedFileChanged(object sender, EventArgs e)
        {
            var selectedFile = this.SelectedFile;

            if (string.IsNullOrEmpty(selectedFile))
            {
                return;
            }

            // Lower-cased and stripped of its dot, so a name ending in .TXT yields txt for the
            // lookup.
            var extension =
            Path.GetExtension(selectedFile).ToLower().TrimStart(new[] { '.' });

            if (string.IsNullOrEmpty(extension))
            {
                return;
            }

            var detectedFormats = SourceExtensions.GetSourcesWithName(extension);

            // Only an unambiguous match is auto-selected; with several matches or none, a chosen
            // format is kept if it accepts this extension and cleared otherwise.
            if (detectedFormats.Count == 1)
            {
                this._doneInitializing = false;
                this.FormatComboBox.SelectedIndex =
                SourceExtensions.AllSources.IndexOf(detectedFormats[0]);
                this._doneInitializing = true;
            }
            else if (this.Format != null)
            {
                if (!SourceExtensions.GetDomains(this.Format.Value).Contains(extension))
                {
                    this.FormatComboBox.SelectedIndex = -1;
                }
            }
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An index of -1, meaning nothing chosen, or one past the list counts as no format.
            bool isValidFormat =
            this.FormatComboBox.SelectedIndex >= 0
            && this.FormatComboBox.SelectedIndex
               < SourceExtensions.AllSources.Count;

            if (!isValidFormat)
            {
                this.Format = null;
                this.Explorer.FilterIndex = SourceExtensions.AllSources.Count;
            }
            else
            {
                this.Format = SourceExtensions.AllSources[this.FormatComboBox.SelectedIndex];

                if (this._doneInitializing)
                {
                    this.Explorer.FilterIndex = this.FormatComboBox.SelectedIndex;
                }
            }
        }

        private void Browse(object sender, RoutedEventArgs e)
        {
            var selectedFileName = this.SelectedFile;

            if (string.IsNullOrEmpty(selectedFileName))
            {
                this.ShowError(HelpersLoc.NoFileSelected, null);
                return;
            }

            // Without a format the extension lookup only decides which message to show: one when
            // no format matches, or a request to pick a format when any do.
            if (this.Format == null)
            {
                // guess format...
                var potentialFormats = SourceExtensions.GetSourcesWithName(
                    Path.GetExtension(selectedFileName).ToLower().TrimStart(new[] { '.' })
                );

                if (potentialFormats.Count == 0)
                {
                    this.ShowError(HelpersLoc.CouldntDetectFormat, null);
                }
                else
                {
                    this.ShowError(HelpersLoc.ToImportSelectFormat, null);
                }

                return;
            }

            // Saved only on success, so the next dialog opens in this file's folder.
            AppSettings2.LastImportPath2 = Path.GetDirectoryName(selectedFileName);
            this.DialogResult = true;
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        #endregion
    }
}
