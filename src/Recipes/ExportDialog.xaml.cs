/*
 * Collects an export destination and format, then passes the recipes to export along with a
 * callback that opens a progress window. On load it builds a file explorer inside ExplorerHost,
 * fills the cookbook list, seeds the file name from ExportService according to Source, and picks a
 * starting folder. Changing the format rebuilds the explorer, so its handlers are detached from
 * the old instance and attached to the new one through the shared dependencyPropertyDescriptor.
 * Clicking export checks the name, confirms and deletes an existing target, saves the folder,
 * gathers the recipes and calls PhotoImporter.RunImport with OpenProgressWindow, which copies the
 * dialog's settings into an ExportProgressWindow, closes this dialog and shows that window.
 */
namespace Recipes;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Paprika.Shared.Models;
using Telerik.Windows.Controls.FileDialogs;

public partial class ExportDialog : DialogWindow
{
    #region Fields

    /// <summary>
    /// Kept as a field so the same descriptor can attach and detach ExplorerSelectedFileNameChanged
    /// on every explorer instance CreateExplorer creates.
    /// </summary>
    private DependencyPropertyDescriptor dependencyPropertyDescriptor = DependencyPropertyDescriptor.FromProperty(ExplorerControl.SelectedFileNameProperty
                                                                                                                , typeof(ExplorerControl));
    /// <summary>
    /// Replaced each time the target format changes, so a reference taken before TargetChanged may
    /// point to a detached explorer.
    /// </summary>
    private ExplorerControl explorer;
    private ItemFlag mode;
    private List<Recipe4> recipes;
    private Cookbook cookbook;
    /// <summary>
    /// Folder the next explorer opens in: set in WindowLoaded, overwritten with the old explorer's
    /// folder when CreateExplorer replaces it, and applied in ExplorerLoaded.
    /// </summary>
    public string InitialDirectory;
    /// <summary>
    /// True only around the programmatic selection in PopulateCookbooks, so CookbookChanged records
    /// the cookbook but keeps the current category choice.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Holds either a RecipeFilter2 value or a List&lt;RecipeCategory&gt;; UpdateCategoryTitle
    /// handles only these two shapes.
    /// </summary>
    private object categories = RecipeFilter2.All;
    /// <summary>
    /// Index-aligned with CookbookCombo items; PopulateCookbooks puts null at index 0 to mean all
    /// cookbooks.
    /// </summary>
    private List<Cookbook> cookbooks = [];
    private DensityMode target = DensityMode.Compact;
    private bool rememberChoice = true;
    #endregion Fields

    #region Constructors

    public ExportDialog()
    {
        this.InitializeComponent();
        AutomationExtensions.SetAutomationId(this.CancelButton, ResourceStrings.Lookup(90867));
        AutomationExtensions.SetAutomationId(this.CategoriesButton, ResourceStrings.Lookup(97393));
        AutomationExtensions.SetAutomationId(this.CookbookCombo, ResourceStrings.Lookup(97311));
        AutomationExtensions.SetAutomationId(this.FileNameBox, ResourceStrings.Lookup(97290));
        AutomationExtensions.SetAutomationId(this.TargetCombo, ResourceStrings.Lookup(97280));
        this.Configure(Strings.PauseText, 800, 600);
    }
    #endregion Constructors

    #region Properties

    public ItemFlag Source
    {
        get
        {
            return mode;
        }
        set
        {
            mode = value;
        }
    }

    public List<Recipe4> Recipes
    {
        get
        {
            return recipes;
        }
        set
        {
            recipes = value;
        }
    }

    public object Categories
    {
        get
        {
            return categories;
        }
        set
        {
            categories = value;
        }
    }

    public Cookbook Cookbook
    {
        get
        {
            return cookbook;
        }
        set
        {
            cookbook = value;
        }
    }

    private List<Cookbook> Cookbooks
    {
        get
        {
            return cookbooks;
        }
        set
        {
            cookbooks = value;
        }
    }

    public DensityMode Target
    {
        get
        {
            return target;
        }
        set
        {
            target = value;
        }
    }

    public bool RememberChoice
    {
        get { return rememberChoice; }
        set { rememberChoice = value; }
    }

    public string TargetPath
    {
        get
        {
            string text = this.FileNameBox.Text;
            // In Compact mode a resource suffix is appended when the typed name's lower-cased
            // extension differs from the expected one, so a bare name like menu gets an extension;
            // in Comfortable mode the text is used unchanged as a folder name. The result is
            // rooted in the explorer's current folder, so the explorer must already exist.
            if (this.Target == DensityMode.Compact && Path.GetExtension(this.FileNameBox.Text).ToLower() != ResourceStrings.Lookup(93769))
            {
                text = text + ResourceStrings.Lookup(90819);
            }
            return Path.Combine(this.explorer.CurrentDirectoryPath, text);
        }
    }
    #endregion Properties

    #region Methods

    protected override void WindowLoaded(object sender, RoutedEventArgs e)
    {
        base.WindowLoaded(sender, e);

        // Must run before anything reads TargetPath, which depends on the explorer.
        this.CreateExplorer();

        this.PopulateCookbooks();

        this.UpdateCategoryTitle();

        // Index 0 maps to Compact and any other index to Comfortable, as in TargetChanged, so this
        // selection leaves Target unchanged and does not rebuild the explorer.
        this.TargetCombo.SelectedIndex = this.Target != DensityMode.Compact ? 1 : 0;

        this.RememberCheck.IsChecked = this.RememberChoice;

        ExportService exportService = new ExportService();

        switch (this.Source)
        {
            // Off exports a query built later from Categories and Cookbook, so the name is a
            // timestamped folder name.
            case ItemFlag.Off:
                this.FileNameBox.Text = exportService.BuildTimestampFolder(this.Target);
                break;
            // On exports the Recipes list as given, so the category and cookbook pickers are
            // hidden because they would have no effect.
            case ItemFlag.On:
                this.FileNameBox.Text = exportService.RenderIndex(this.Recipes, this.Target);
                UIElementExtensions.SetVisible(this.CategoriesLabel, false);
                UIElementExtensions.SetVisible(this.CategoriesButton, false);
                UIElementExtensions.SetVisible(this.CookbookLabel, false);
                UIElementExtensions.SetVisible(this.CookbookCombo, false);
                break;
        }

        // The folder is assigned after CreateExplorer; ExplorerLoaded reads InitialDirectory when
        // the explorer raises Loaded. The last export folder is used only if it still exists,
        // otherwise the desktop.
        string currentDirectory = AppSettings2.LastExportPath2;
        if (!string.IsNullOrEmpty(currentDirectory) && Directory.Exists(currentDirectory))
        {
            this.InitialDirectory = currentDirectory;
            return;
        }

        this.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
    }

    protected override void WindowUnloaded(object sender, RoutedEventArgs e)
    {
        base.WindowUnloaded(sender, e);

        if (this.explorer != null)
        {
            // Detaching here drops the descriptor's reference to this dialog through the handler.
            this.dependencyPropertyDescriptor.RemoveValueChanged(this.explorer, this.ExplorerSelectedFileNameChanged);
        }
    }

    private async void ExportClicked(object sender, RoutedEventArgs e)
    {
        // A failed check shows a message and leaves the dialog open.
        if (string.IsNullOrEmpty(this.FileNameBox.Text) || !StringExtensions.IsValidFileName(this.FileNameBox.Text))
        {
            UIElementExtensions.ShowMessage(this, Strings.ServerErrorText, null);
            return;
        }

        // In Compact mode the target is a file. Declining aborts the export; a failed delete shows
        // the error, but the export still continues.
        if (this.Target == DensityMode.Compact && File.Exists(this.TargetPath))
        {
            bool overwrite = await UIElementExtensions.ConfirmAsync(this, Strings.NotFoundText, Strings.TermsText, null, null);
            if (overwrite)
            {
                try
                {
                    File.Delete(this.TargetPath);
                }
                catch (Exception ex)
                {
                    UIElementExtensions.ShowMessage(this, ex.Message, null);
                }
            }
            else
            {
                return;
            }
        }

        // In Comfortable mode the target is a folder and is deleted recursively after
        // confirmation, with the same decline and failure handling as the file case.
        if (this.Target == DensityMode.Comfortable && Directory.Exists(this.TargetPath))
        {
            bool overwrite = await UIElementExtensions.ConfirmAsync(this, Strings.PermissionDeniedText, Strings.TermsText, null, null);
            if (overwrite)
            {
                try
                {
                    Directory.Delete(this.TargetPath, true);
                }
                catch (Exception ex)
                {
                    UIElementExtensions.ShowMessage(this, ex.Message, null);
                }
            }
            else
            {
                return;
            }
        }

        // The check box value is stored before OpenProgressWindow passes it on as IncludeImages.
        this.RememberChoice = this.RememberCheck.IsChecked == true;
        // Saved so the next WindowLoaded can start in this folder.
        AppSettings2.LastExportPath2 = Path.GetDirectoryName(this.TargetPath);

        List<Recipe4> recipes = this.Recipes;
        // For Off the recipes come from a store search filtered by Categories and Cookbook, where
        // a null Cookbook stands for all cookbooks.
        if (this.Source == ItemFlag.Off)
        {
            recipes = Stores.MealGroupService.SearchRecipes(ExportService.CreateQuery(this.Categories, this.Cookbook)).ToList();
        }

        PhotoImporter.RunImport(recipes, this.OpenProgressWindow, Window.GetWindow(this));
    }

    private void CancelClicked(object sender, RoutedEventArgs e)
    {
        this.DialogResult = false;
        this.Close();
    }

    private void PopulateCookbooks()
    {
        // The null placeholder is shown as the all-cookbooks entry and keeps combo indexes equal
        // to Cookbooks indexes.
        this.Cookbooks = [null!];
        this.Cookbooks.AddRange(Stores.Cookbooks.FetchCookbooks());
        this.CookbookCombo.ItemsSource = this.Cookbooks.Select(c => c?.DisplayName ?? Strings.AllCookbooks).ToList();
        Cookbook currentCookbook = CookbookManager.Instance.GetCurrentCookbook();

        Int32 selectIndex = this.Cookbooks.FindIndex(c => c != null && c.Uid == currentCookbook.Uid);
        // If the current cookbook is not in the list, selection falls back to index 0, all
        // cookbooks.
        if (selectIndex < 0) selectIndex = 0;

        // Raised only around this assignment so CookbookChanged does not reset Categories during
        // setup.
        this._loaded = true;
        this.CookbookCombo.SelectedIndex = selectIndex;
        this._loaded = false;

        // Also assigned directly so Cookbook matches the selection even when setting SelectedIndex
        // raises no change event.
        this.Cookbook = this.Cookbooks[selectIndex];
    }

    private void CookbookChanged(object sender, SelectionChangedEventArgs e)
    {
        var selectedIndex = this.CookbookCombo.SelectedIndex;
        if (selectedIndex < 0)
        {
            return;
        }

        // Index 0 yields null, meaning all cookbooks.
        this.Cookbook = this.Cookbooks[selectedIndex];

        if (_loaded)
        {
            return;
        }

        // A cookbook chosen by the user clears the category choice, because categories are picked
        // within a cookbook scope.
        this.Categories = RecipeFilter2.All;

        this.UpdateCategoryTitle();
    }

    private async void CategoriesClicked(object sender, RoutedEventArgs e)
    {
        // With all cookbooks selected, the category picker is scoped to the default cookbook.
        ChooseCategoriesWindow window = new ChooseCategoriesWindow(Priority.High)
        {
            Selection = this.Categories,
            ScopeCookbook = this.Cookbook ?? CookbookManager.Instance.GetOrCreateDefaultCookbook(),
            Owner = this
        };

        bool? dialogResult = await window.ShowDialogAsync();

        // Any other result leaves the previous selection and title unchanged.
        if (dialogResult == true)
        {
            this.Categories = window.Selection;
            this.UpdateCategoryTitle();
        }
    }

    private void ExplorerSelectedFileNameChanged(object? sender, EventArgs e)
    {
        if (!string.IsNullOrEmpty(this.explorer.SelectedFileName))
        {
            // The extension is stripped because TargetPath adds the Compact suffix back.
            this.FileNameBox.Text = Path.GetFileNameWithoutExtension(this.explorer.SelectedFileName);
        }
    }

    private void ExplorerLoaded(object sender, RoutedEventArgs e)
    {
        this.explorer.CurrentDirectoryPath = this.InitialDirectory;
    }

    private void TargetChanged(object? sender, SelectionChangedEventArgs e)
    {
        DensityMode format;

        // Index 0 is Compact and any other index is Comfortable.
        if (this.TargetCombo.SelectedIndex != 0)
        {
            format = DensityMode.Comfortable;
        }
        else
        {
            format = DensityMode.Compact;
        }

        // The explorer is rebuilt only on a real format change, and the rebuild carries over the
        // current folder.
        if (this.Target != format)
        {
            this.Target = format;

            this.CreateExplorer();
        }
    }

    private void UpdateCategoryTitle()
    {
        var result = this.Categories;

        if (result is RecipeFilter2 r)
        {
            this.CategoryTitle.Text = SortKindExtensions.GetTitle(r);
            return;
        }

        // Any other Categories type leaves the title unchanged.
        if (this.Categories is List<RecipeCategory> r2)
        {
            this.CategoryTitle.Text = RecipeCategory.GetTitle(r2);
        }
    }

    private void CreateExplorer()
    {
        // The old explorer's handlers are removed before it is replaced, so it stops updating
        // FileNameBox.
        if (this.explorer != null)
        {
            this.explorer.Loaded -= this.ExplorerLoaded;

            this.dependencyPropertyDescriptor.RemoveValueChanged(this.explorer, this.ExplorerSelectedFileNameChanged);

            // Carries the browsed folder into the new explorer through ExplorerLoaded.
            this.InitialDirectory = this.explorer.CurrentDirectoryPath;
        }

        this.explorer = new ExplorerControl();

        // Comfortable exports to a folder, so the explorer browses folders; Compact browses files
        // and gets a file filter.
        this.explorer.IsFolderBrowser = this.Target == DensityMode.Comfortable;
        this.explorer.ExpandToCurrentDirectory = true;

        this.explorer.Loaded += this.ExplorerLoaded;

        this.dependencyPropertyDescriptor.AddValueChanged(this.explorer, this.ExplorerSelectedFileNameChanged);

        if (this.Target == DensityMode.Compact)
        {
            this.explorer.Filter = ResourceStrings.Lookup(168941);
        }

        this.ExplorerHost.Child = this.explorer;
    }

    private async void OpenProgressWindow()
    {
        ExportProgressWindow progressWindow = new ExportProgressWindow();
        // Parented to this dialog's owner because this dialog closes before the progress window is
        // shown.
        progressWindow.Owner = this.Owner;
        progressWindow.Categories = this.Categories;
        progressWindow.Cookbook = this.Cookbook;
        progressWindow.Settings = this.Target;
        progressWindow.IncludeImages = this.RememberChoice;
        progressWindow.OutputPath = this.TargetPath;
        progressWindow.CategoryItems = this.Recipes;
        progressWindow.Mode = this.Source;

        // The dialog is closed before awaiting the progress window, so the await outlives the
        // dialog.
        this.DialogResult = true;
        this.Close();

        await progressWindow.ShowDialogAsync();
    }

    #endregion Methods
}
