/*
 * Collects the settings for an export (the target file or folder, the format, the categories and
 * the Unicode flag) and hands them to ExportProgressDialog. WindowLoaded fills in the defaults and
 * picks a start folder, and RefreshExplorer builds a new explorer control whenever the format
 * changes. OK_Click checks the name, asks before overwriting, saves the folder for next time and
 * then opens the progress dialog. FileName joins the explorer's current folder with the typed name
 * and is read again at each use.
 */
using Paprika.Shared.Database;
using Paprika.Shared.Database.Queries;
using Paprika.Shared.Models;
using Paprika.Windows.Base;
using Paprika.Windows.Categories;
using Recipes;
using Recipe = Recipes.Recipe4;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.FileDialogs;
using Strings = Paprika.Localization.Strings;

namespace Paprika.Windows.Dialogs
{
  /// <summary>
  /// Interaction logic for ExportRecipesDialog.xaml
  /// </summary>
  public partial class ExportRecipesDialog : BaseWindow
  {
    private ExplorerControl _explorerControl;

    /// <summary>
    /// Off gives a timestamp-based default name. On builds the name from Recipes and hides the
    /// category controls.
    /// </summary>
    public ItemFlag ExportType { get; set; }

    public List<Recipe> Recipes { get; set; }

    public string MyDocuments;

    public object Categories
    {
      get => _Categories;
      set => _Categories = value;
    }

    public DensityMode Format
    {
      get => _Format;
      set => _Format = value;
    }

    public bool Unicode
    {
      get => _Unicode;
      set => _Unicode = value;
    }
    
    public string FileName
    {
      get
      {
        var fileName = FileText.Text;
        // For example, "Dinner" in Compact becomes "Dinner.paprikarecipes".
        // "Dinner.PAPRIKARECIPES" stays as it is because the check lowercases the extension. In
        // Comfortable the text is used unchanged as a folder name.
        switch (Format)
        {
          case DensityMode.Compact:
          {
            if (Path.GetExtension(FileText.Text).ToLower() != ".paprikarecipes")
              fileName += ".paprikarecipes";

            break;
          }

          case DensityMode.Comfortable:
          {
            break;
          }
        }

        return Path.Combine(_explorerControl.CurrentDirectoryPath, fileName);
      }
    }

    /// <summary>
    /// Used to subscribe to and unsubscribe from SelectedFileName changes on each new explorer
    /// instance.
    /// </summary>
    private DependencyPropertyDescriptor _SelectedFileNameChangeHandler = DependencyPropertyDescriptor.FromProperty(ExplorerControl.SelectedFileNameProperty, typeof(ExplorerControl));
    /// <summary>
    /// The defaults are the all-recipes filter, the Compact format and Unicode on.
    /// </summary>
    private object _Categories = RecipeFilter2.All;
    private DensityMode _Format = DensityMode.Compact;
    private bool _Unicode = true;

    public ExportRecipesDialog()
    {
      InitializeComponent();
    }

    protected override void WindowLoaded(object sender, RoutedEventArgs e)
    {
      base.WindowLoaded(sender, e);

      RefreshExplorer();
      RefreshCategories();

      // Index 0 is Compact and every other index is Comfortable, the same mapping
      // FormatComboBox_SelectionChanged uses. Because Format already matches, this assignment does
      // not rebuild the explorer.
      FormatComboBox.SelectedIndex = Format == DensityMode.Compact ? 0 : 1;
      UnicodeCheckBox.IsChecked = Unicode;

      var fileNameGenerator = new ExportService();
      switch (ExportType)
      {
        case ItemFlag.Off:
        {
          FileText.Text = fileNameGenerator.BuildTimestampFolder(Format);
          break;
        }
        case ItemFlag.On:
        {
          // Each recipe is fetched again by Uid from MealGroupService before the name is built.
          FileText.Text = fileNameGenerator.RenderIndex(Recipes.Select(recipe => Stores.MealGroupService.GetRecipeByUid(recipe.Uid)).ToList(), Format);
          CategoryLabel.SetVisible(false);
          CategoryButton.SetVisible(false);
          break;
        }
      }

      // Starts in the last export folder if it still exists, otherwise on the Desktop.
      // ExplorerLoaded later applies this value.
      var CurrentDirectory = AppSettings2.LastExportPath2;
      if (!string.IsNullOrEmpty(CurrentDirectory) &&
          Directory.Exists(CurrentDirectory))
      {
        MyDocuments = CurrentDirectory;
      }
      else
      {
        MyDocuments = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
      }
    }

    private async void OK_Click(object sender, RoutedEventArgs e)
    {
      if (string.IsNullOrEmpty(FileText.Text) == true ||
          !StringExtensions.IsValidFileName(FileText.Text))
      {
        this.ShowMessage(Strings.AlertIllegalPath, null);
        return;
      }

      // In Compact the target is a file. In Comfortable it is a folder, which is deleted
      // recursively once the user confirms.
      if (Format == DensityMode.Compact &&
          File.Exists(FileName) == true)
      {
        if ((await this.ConfirmAsync(Strings.QuestionOverwriteRecipe, Strings.Overwrite)) == true)
        {
          try
          {
            File.Delete(FileName);
          }
          catch (Exception ex)
          {
            this.ShowMessage(ex.Message, null);
          }
        }
        else
        {
          return;
        }
      }

      if (Format == DensityMode.Comfortable &&
          Directory.Exists(FileName) == true)
      {
        if ((await this.ConfirmAsync(Strings.QuestionOverwriteFolder, Strings.Overwrite)) == true)
        {
          try
          {
            Directory.Delete(FileName, true);
          }
          catch (Exception ex)
          {
            this.ShowMessage(ex.Message, null);
          }
        }
        else
        {
          return;
        }
      }

      Unicode = UnicodeCheckBox.IsChecked == true;
      // Only the parent folder of the full target path is stored.
      AppSettings2.LastExportPath2 = Path.GetDirectoryName(FileName);

      // Owner is passed on because this dialog closes when DialogResult is set.
      var window = new ExportProgressDialog()
      {
        Owner = Owner,
        Categories = Categories,
        Format = Format,
        ExportImages = Unicode,
        ExportFilePath = FileName,
        Recipes = Recipes,
        CookWare = ExportType
      };
      this.DialogResult = true;
      window.ShowDialog();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
      DialogResult = false;
    }

    private void CategoryButton_Click(object sender, RoutedEventArgs e)
    {
      var editCategories = new EditCategoriesDialog(Priority.High);
      editCategories.SelectedCategories = Categories;
      editCategories.Owner = this;
      if (editCategories.ShowDialog() == true)
      {
        Categories = editCategories.SelectedCategories;
        RefreshCategories();
      }
    }

    /// <summary>
    /// The extension is removed so FileName can add it back for Compact. An empty selection leaves
    /// the typed name as it is.
    /// </summary>
    private void ExplorerSelectedFileNameChanged(object sender, EventArgs e)
    {
      if (string.IsNullOrEmpty(_explorerControl.SelectedFileName) == false)
      {
        FileText.Text = Path.GetFileNameWithoutExtension(_explorerControl.SelectedFileName);
      }
    }

    private void ExplorerLoaded(object sender, RoutedEventArgs e)
    {
      _explorerControl.CurrentDirectoryPath = MyDocuments;
    }

    private void FormatComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      var IndexedFormat = FormatComboBox.SelectedIndex == 0 ? DensityMode.Compact : DensityMode.Comfortable;
      // The explorer is rebuilt only when the format actually changes.
      if (this.Format != IndexedFormat)
      {
        this.Format = IndexedFormat;
        RefreshExplorer();
      }
    }

    /// <summary>
    /// Shows the chosen categories on the category button: a preset filter or a list of categories.
    /// </summary>
    private void RefreshCategories()
    {
      // A value of any other type leaves the text unchanged.
      if (Categories is RecipeFilter2 filter)
        CategoryText.Text = SortKindExtensions.GetTitle(filter);
      else if (Categories is List<RecipeCategory> categories)
        CategoryText.Text = RecipeCategory.GetTitle(categories);
    }

    private void RefreshExplorer()
    {
      // Detaches the old control's handlers so it no longer writes to FileText. Its current folder
      // is kept so the new control opens in the same place.
      if (_explorerControl != null)
      {
        _explorerControl.Loaded -= ExplorerLoaded;
        _SelectedFileNameChangeHandler.RemoveValueChanged(_explorerControl, ExplorerSelectedFileNameChanged);
        MyDocuments = _explorerControl.CurrentDirectoryPath;
      }

      _explorerControl = new ExplorerControl();
      // Comfortable browses folders with no filter. Compact browses files shown only as
      // .paprikarecipes.
      _explorerControl.IsFolderBrowser = Format == DensityMode.Comfortable;
      _explorerControl.ExpandToCurrentDirectory = true;

      if (Format == DensityMode.Compact)
      {
        _explorerControl.Filter = "Paprika Recipes|*.paprikarecipes";
      }

      _explorerControl.Loaded += ExplorerLoaded;
      _SelectedFileNameChangeHandler.AddValueChanged(_explorerControl, ExplorerSelectedFileNameChanged);

      Container.Child = _explorerControl;
    }
  }
}
