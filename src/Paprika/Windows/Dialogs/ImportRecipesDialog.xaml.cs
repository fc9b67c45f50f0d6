using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Paprika.Importer;
using Paprika.Localization;
using Paprika.Repository;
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

        private readonly DependencyPropertyDescriptor _selectedFileDescriptor =
        DependencyPropertyDescriptor.FromProperty(
            ExplorerControl.SelectedFileNameProperty,
            typeof(ExplorerControl)
        );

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

            this.Explorer.Filter = FileImporter.Filter;
            this.Explorer.FilterIndex = FileImporter.Formats.Count;

            this._selectedFileDescriptor.AddValueChanged(this.Explorer, this.OnSelectedFileChanged);

            var folderPath = AppSetting.ImportFolderPath;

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
            FileImporter.Formats.Select(format => FileImporter.FormatToString(format));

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

            var extension =
            Path.GetExtension(selectedFile).ToLower().TrimStart(new[] { '.' });

            if (string.IsNullOrEmpty(extension))
            {
                return;
            }

            var detectedFormats = FileImporter.FormatsForExtension(extension);

            if (detectedFormats.Count == 1)
            {
                this._doneInitializing = false;
                this.FormatComboBox.SelectedIndex =
                FileImporter.Formats.IndexOf(detectedFormats[0]);
                this._doneInitializing = true;
            }
            else if (this.Format != null)
            {
                if (!FileImporter.ExtensionsForFormat(this.Format.Value).Contains(extension))
                {
                    this.FormatComboBox.SelectedIndex = -1;
                }
            }
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool isValidFormat =
            this.FormatComboBox.SelectedIndex >= 0
            && this.FormatComboBox.SelectedIndex
               < FileImporter.Formats.Count;

            if (!isValidFormat)
            {
                this.Format = null;
                this.Explorer.FilterIndex = FileImporter.Formats.Count;
            }
            else
            {
                this.Format = FileImporter.Formats[this.FormatComboBox.SelectedIndex];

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
                this.ShowError(HelpersLoc.NoFileSelected);
                return;
            }

            if (this.Format == null)
            {
                // guess format...
                var potentialFormats = FileImporter.FormatsForExtension(
                    Path.GetExtension(selectedFileName).ToLower().TrimStart(new[] { '.' })
                );

                if (potentialFormats.Count == 0)
                {
                    this.ShowError(HelpersLoc.CouldntDetectFormat);
                }
                else
                {
                    this.ShowError(HelpersLoc.ToImportSelectFormat);
                }

                return;
            }

            AppSetting.ImportFolderPath = Path.GetDirectoryName(selectedFileName);
            this.DialogResult = true;
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        #endregion
    }
}
