/*
 * Shows one recipe as a WPF detail view: a header of text fields, a rounded main image with a
 * photo badge, and two RecipeWebView pages that render HTML for the ingredients and directions
 * sections. Assigning Recipe while the control is loaded, or loading the control after a recipe
 * was assigned, runs the same sequence: subscribe to messages, LoadRecipe, queue photo downloads,
 * restore selections. The web views exist only between ControlLoaded and ControlUnloaded, so every
 * render path needs the control to be loaded. MessageBus messages about recipes, photos, schedule
 * entries and font size re-render only the affected parts. The web views call back through the
 * IWebViewBridge methods for load state, selections, image, link and timer clicks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Paprika.Shared.Models;
using Paprika.Windows.Views;
using Telerik.Windows.Controls;

namespace Recipes;

public partial class RecipeDetailView : ViewBase, IWebViewBridge
{
    /// <summary>
    /// Corner radius that UpdateImageClips applies to the clip of both MainImage and
    /// PlaceholderImage.
    /// </summary>
    private const double ImageCornerRadius = 6;

    public static RoutedCommand ZoomResetCommand = new();
    public static RoutedCommand ConfirmCommand = new();

    /// <summary>
    /// The static field initializers create both commands before this body runs, so the gestures
    /// are added once per command: Ctrl+E for ZoomResetCommand and Escape for ConfirmCommand.
    /// </summary>
    static RecipeDetailView()
    {
        ZoomResetCommand.InputGestures.Add(new KeyGesture(Key.E, ModifierKeys.Control));
        ConfirmCommand.InputGestures.Add(new KeyGesture(Key.Escape));
    }

    /// <summary>
    /// Raised by WebViewLoaded only after both web views have stopped loading.
    /// </summary>
    public event Action WebViewReady;

    /// <summary>
    /// Raised by WebViewFailed with the message that the failing view reported.
    /// </summary>
    public event Action<string> WebViewError;

    private bool hasWebViewFailed = false;
    /// <summary>
    /// Becomes true on the first WebViewFailed call, and nothing in this class sets it back to
    /// false.
    /// </summary>
    public bool HasWebViewFailed { get => hasWebViewFailed; private set => hasWebViewFailed = value; }

    private Recipe4 recipe;
    public Recipe4 Recipe
    {
        get => recipe;
        set
        {
            // A derived recipe is swapped for the instance that MealGroupService returns for its
            // Id. Because value.IsDerived is read first, the assigned value must not be null.
            if (value.IsDerived) recipe = Stores.MealGroupService.GetById(value.Id);
            else recipe = value;

            // Before load, only the field is stored and ControlLoaded does the work later.
            // SubscribeEvents returns early when already subscribed, so repeated assignments do
            // not add duplicate handlers.
            if (IsLoaded && recipe is not null)
            {
                SubscribeEvents();

                RecipeScrollViewer.ScrollToTop();
                LoadRecipe();
                // Runs after LoadRecipe because it enumerates photos, which UpdateImage inside
                // LoadRecipe has just filled for the new recipe.
                QueuePhotoDownloads();
                UpdateSelections();
            }
        }
    }

    /// <summary>
    /// Joined category names computed by UpdateHeader and shown in CategoriesText.
    /// </summary>
    private string categoryText;

    /// <summary>
    /// Photos of the current recipe. UpdateImage and OnPhotoChanged fill it, the web views receive
    /// it as FormFields, and RenderDirections passes it to a thread-pool build, so it is replaced
    /// rather than edited in place.
    /// </summary>
    private List<RecipePhoto> photos;

    /// <summary>
    /// Pin state for the current recipe. LoadRecipe falls back to a new PinInfo, so Kind can be
    /// read without a null check.
    /// </summary>
    private PinInfo pinInfo;

    /// <summary>
    /// Created in ControlLoaded, disposed and set to null in ControlUnloaded.
    /// </summary>
    private RecipeWebView ingredientsView;
    private RecipeWebView directionsView;

    public RecipeDetailView()
    {
        // The automation ids are assigned after InitializeComponent, because the named elements
        // exist only from that point.
        InitializeComponent();
        AutomationExtensions.SetAutomationId(MoreMenuButton, ResourceStrings.Lookup(77715));
        AutomationExtensions.SetAutomationId(EditDetailsButton, ResourceStrings.Lookup(77750));
        AutomationExtensions.SetAutomationId(CloseButton, ResourceStrings.Lookup(77729));
        AutomationExtensions.SetAutomationId(EditButton, ResourceStrings.Lookup(77388));
        AutomationExtensions.SetAutomationId(FavoriteButton, ResourceStrings.Lookup(77334));
        AutomationExtensions.SetAutomationId(ShoppingListButton, ResourceStrings.Lookup(77175));
        AutomationExtensions.SetAutomationId(CategoriesText, ResourceStrings.Lookup(77064));
        AutomationExtensions.SetAutomationId(MainImage, ResourceStrings.Lookup(76903));
        AutomationExtensions.SetAutomationId(PlaceholderImage, ResourceStrings.Lookup(77007));
        AutomationExtensions.SetAutomationId(DateBlock, ResourceStrings.Lookup(77034));
        AutomationExtensions.SetAutomationId(TitleText, ResourceStrings.Lookup(76939));
        AutomationExtensions.SetAutomationId(RecipeScrollViewer, ResourceStrings.Lookup(76991));
        AutomationExtensions.SetAutomationId(CategoryInfoText, ResourceStrings.Lookup(76968));
        AutomationExtensions.SetAutomationId(SourceLink, ResourceStrings.Lookup(76639));

        // Binds RenameButton's accessible name to a property of CategoryInfoText, whose path comes
        // from the string table, so the name follows that text.
        RenameButton.SetBinding(AutomationProperties.NameProperty, new Binding(ResourceStrings.Lookup(76620)) { Source = CategoryInfoText });
        SectionHeaderText.Text = Strings.NameLabelText.ToUpper(CultureInfo.CurrentUICulture);
    }

    protected override void ControlLoaded(object sender, RoutedEventArgs e)
    {
        base.ControlLoaded(sender, e);

        // The profiler span covers the rest of the method, including the initial recipe load.
        using var tspan = Profiler.Begin2(ResourceStrings.Lookup(76656), null);

        // Both views get the shared scroll viewer, and their Listener is set to this view, so the
        // bridge callbacks below receive their events.
        ingredientsView = new RecipeWebView(RecipeWebView.ContentKind.Ingredients, RecipeScrollViewer);
        IngredientsPanel.Children.Add(ingredientsView);
        ingredientsView.Listener = this;
        directionsView = new RecipeWebView(RecipeWebView.ContentKind.Directions, RecipeScrollViewer);
        DirectionsPanel.Children.Add(directionsView);
        directionsView.Listener = this;

        MainImage.SizeChanged += OnImageSizeChanged;
        PlaceholderImage.SizeChanged += OnImageSizeChanged;
        // Called once here so the clips match the current size before any SizeChanged event
        // arrives.
        UpdateImageClips();

        // Covers a recipe that was assigned before the control loaded, when the setter only stored
        // it.
        if (recipe is not null)
        {
            SubscribeEvents();
            LoadRecipe();
            QueuePhotoDownloads();
            UpdateSelections();
        }
    }

    protected override void ControlUnloaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribes first so that no message handler reaches the web views after they are
        // disposed. A later reload creates fresh views in ControlLoaded.
        UnsubscribeEvents();

        IngredientsPanel.Children.Remove(ingredientsView);
        DirectionsPanel.Children.Remove(directionsView);
        ingredientsView.Dispose();
        directionsView.Dispose();
        ingredientsView = null;
        directionsView = null;

        base.ControlUnloaded(sender, e);
    }

    /// <summary>
    /// Guards both directions, so each handler is registered at most once and an unsubscribe
    /// without a prior subscribe does nothing.
    /// </summary>
    private bool isSubscribed = false;
    private void SubscribeEvents()
    {
        if (isSubscribed == true) return;
        isSubscribed = true;

        // Both handlers take ItemAssignment and are told apart by the type key passed with them.
        // The font size handler is keyed on the FontSize setting.
        MessageBus.Instance.Subscribe<ItemAssignment>(OnRecipeChanged, typeof(Recipe4));
        MessageBus.Instance.Subscribe<ItemAssignment>(OnPhotoChanged, typeof(RecipePhoto));
        MessageBus.Instance.Subscribe<ScheduleEntry>(OnScheduleEntryChanged);
        MessageBus.Instance.Subscribe<KeyHolder>(OnFontSizeChanged, AppSettings2.Key.FontSize);

        ImageBorder.PreviewMouseLeftButtonUp += OnImageClick;

        // OnSizeChanged is hooked only outside design mode because it dereferences the web views.
        if (DesignerProperties.GetIsInDesignMode(this) == false)
            SizeChanged += OnSizeChanged;
    }

    private void UnsubscribeEvents()
    {
        if (isSubscribed == false) return;
        isSubscribed = false;

        MessageBus.Instance.Unsubscribe<ItemAssignment>(OnRecipeChanged, typeof(Recipe4));
        MessageBus.Instance.Unsubscribe<ItemAssignment>(OnPhotoChanged, typeof(RecipePhoto));
        MessageBus.Instance.Unsubscribe<ScheduleEntry>(OnScheduleEntryChanged);
        MessageBus.Instance.Unsubscribe<KeyHolder>(OnFontSizeChanged, AppSettings2.Key.FontSize);

        ImageBorder.PreviewMouseLeftButtonUp -= OnImageClick;

        if (DesignerProperties.GetIsInDesignMode(this) == false)
            SizeChanged -= OnSizeChanged;
    }

    /// <summary>
    /// Lets a host stop message handling without unloading the control. The next Recipe assignment
    /// while loaded subscribes again.
    /// </summary>
    public void Deactivate() { UnsubscribeEvents(); }

    /// <summary>
    /// Each size change of this control asks both pages to refresh their layout.
    /// </summary>
    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ingredientsView.Refresh();
        directionsView.Refresh();
    }

    private void OnImageSizeChanged(object sender, SizeChangedEventArgs e) => UpdateImageClips();

    /// <summary>
    /// Clips each image to a rounded rectangle of its actual size. For example, 320×180 gives
    /// Rect(0,0,320,180) with 6-unit corners. A zero width or height, as before layout or when
    /// collapsed, clears the clip. Any exception is swallowed so that a size handler cannot throw.
    /// </summary>
    private void UpdateImageClips()
    {
        try
        {
            if (MainImage is not null)
            {
                var w = MainImage.ActualWidth;
                var h = MainImage.ActualHeight;
                MainImage.Clip = (w > 0 && h > 0) ? new RectangleGeometry(new Rect(0, 0, w, h), ImageCornerRadius, ImageCornerRadius) : null;
            }
            if (PlaceholderImage is not null)
            {
                var w = PlaceholderImage.ActualWidth;
                var h = PlaceholderImage.ActualHeight;
                PlaceholderImage.Clip = (w > 0 && h > 0) ? new RectangleGeometry(new Rect(0, 0, w, h), ImageCornerRadius, ImageCornerRadius) : null;
            }
        }
        catch { }
    }

    /// <summary>
    /// Does nothing when no photo has the entry's Uid. Otherwise UpdateImage(true) reloads photos
    /// from the store and makes both views apply them at once.
    /// </summary>
    private void OnScheduleEntryChanged(ScheduleEntry entry)
    {
        var index = photos.FindIndex(item => item.Uid == entry.Item.Uid);
        if (index > -1)
        {
            // The entry is replaced in a copy, because RenderDirections' worker thread may still be
            // enumerating the current list.
            photos = photos.ToList();
            photos[index] = entry.Item;

            UpdateImage(true);
        }
    }

    private void OnPhotoChanged(ItemAssignment assignment)
    {
        // Reacts only to photos of the displayed recipe. It reloads the list, hands it to both
        // views, re-renders both sections, updates the badge and queues downloads for the new
        // list.
        if (assignment.Target is RecipePhoto photo && photo.RecipeUid == recipe.Uid)
        {
            photos = Stores.PhotoMapper.GetItemsByName(recipe.Uid).ToList();
            ingredientsView.FormFields = photos;
            directionsView.FormFields = photos;

            RenderIngredients();
            RenderDirections();
            UpdatePhotoBadge();
            QueuePhotoDownloads();
        }
    }

    private void QueuePhotoDownloads()
    {
        // Enumerates a copy of the list, so a reassignment or change of photos during the loop
        // does not affect it.
        foreach (var photo in photos.ToList())
        {
            ImageService.Instance.QueueForDownload(photo, false);
        }
    }

    private void OnRecipeChanged(ItemAssignment assignment)
    {
        // Accepts only Custom-kind assignments for the displayed Uid. This view's own favorite and
        // scale changes publish exactly such messages, so it also receives its own updates.
        if (assignment.Target is Recipe4 updated && updated.Uid == recipe.Uid && assignment.Kind == ListKind.Custom)
        {
            ApplyRecipeUpdate(recipe, updated);
        }
    }

    private void LoadRecipe()
    {
        using var tspan = Profiler.Begin2(ResourceStrings.Lookup(74629), recipe.Uid);
        // The pin state is read first because RenderIngredients and UpdateCategoryInfo both read
        // pinInfo.Kind.
        this.pinInfo = PinManager.Instance.GetPinState(recipe) ?? new PinInfo();
        using (var tspan2 = Profiler.Begin2(ResourceStrings.Lookup(74330), recipe.Uid))
        {
            UpdateHeader();
        }
        using (var tspan2 = Profiler.Begin2(ResourceStrings.Lookup(74311), recipe.Uid))
        {
            // UpdateImage runs before the render calls because it reloads photos, which both
            // renderers pass to the exporter.
            UpdateImage();
        }

        RenderIngredients();
        RenderDirections();
        UpdateFavoriteIcons();
        UpdateCategoryInfo();
        ApplyFontSize();
    }

    private void UpdateHeader()
    {
        TitleText.Text = Recipe.DisplayName;
        Rating.Value = Recipe.Rating;
        NotesText.Text = Recipe.PrepTime;
        AuthorText.Text = Recipe.CookTime;
        TotalText.Text = Recipe.TotalTime;
        // Each optional row below is collapsed when its value is null or has no content according
        // to HasContent.
        DifficultyText.Text = Strings.MapSpecialValueToKey(Recipe.Difficulty);

        var servings = Recipe.ScaledServings(false);
        ServingsText.Text = servings;

        // The date is formatted in the current culture. When no date is found, DateText keeps its
        // old text, but DateBlock is collapsed so that text stays hidden.
        var created = Stores.Sessions.FindLastUsed(recipe);
        if (created.HasValue)
            DateText.Text = created.Value.ToShortDateString();

        NotesLabel.Visibility = Recipe.PrepTime != null && StringExtensions.HasContent(Recipe.PrepTime) ? Visibility.Visible : Visibility.Collapsed;
        AuthorLabel.Visibility = Recipe.CookTime != null && StringExtensions.HasContent(Recipe.CookTime) ? Visibility.Visible : Visibility.Collapsed;
        TotalTimeLabel.Visibility = Recipe.TotalTime != null && StringExtensions.HasContent(Recipe.TotalTime) ? Visibility.Visible : Visibility.Collapsed;
        DifficultyBlock.Visibility = Recipe.Difficulty != null && StringExtensions.HasContent(Recipe.Difficulty) ? Visibility.Visible : Visibility.Collapsed;
        ServingsBlock.Visibility = !string.IsNullOrEmpty(servings) ? Visibility.Visible : Visibility.Collapsed;
        DateBlock.Visibility = created.HasValue ? Visibility.Visible : Visibility.Collapsed;

        // Uses Recipe.Source when it has content, and otherwise the host extracted from SourceUrl.
        // The link is enabled and underlined only when NormalizeUrl accepts SourceUrl, so a source
        // with an unusable URL shows as plain text.
        var source = Recipe.Source != null && StringExtensions.HasContent(Recipe.Source) ? Recipe.Source : StringExtensions.SafeExtractHost(Recipe.SourceUrl);
        if (string.IsNullOrWhiteSpace(source))
        {
            SourceLabel.Visibility = Visibility.Collapsed;
        }
        else
        {
            SourceLabel.Visibility = Visibility.Visible;
            SourceText.Text = source;
            SourceLink.IsEnabled = StringExtensions.NormalizeUrl(Recipe.SourceUrl) is not null;
            SourceLink.TextDecorations = SourceLink.IsEnabled ? TextDecorations.Underline : null;
        }

        var recipeCategories = Stores.RecipeCategories.GetCategoriesForIngredient(recipe);
        categoryText = RecipeCategory.JoinDisplayNames(recipeCategories);

        CategoriesText.Text = categoryText;

        // Falls back to the default cookbook when CookbookUid is null or FindByName finds nothing.
        var cookbook = recipe.CookbookUid != null ? Stores.Cookbooks.FindByName(recipe.CookbookUid) : null;
        CookbookText.Text = (cookbook ?? CookbookManager.Instance.GetOrCreateDefaultCookbook()).DisplayName;
    }

    /// <summary>
    /// Shows the main image when a bitmap loads and the placeholder otherwise. The border stays
    /// visible if there is a bitmap or at least one photo. LoadRecipe passes refresh=false because
    /// full renders follow anyway, while schedule updates pass true so the views apply the new
    /// FormFields at once.
    /// </summary>
    private void UpdateImage(bool refresh = false)
    {
        photos = Stores.PhotoMapper.GetItemsByName(recipe.Uid).ToList();

        var source = ImageService.Instance.LoadSourceBitmap(recipe, false);
        ingredientsView.FormFields = photos;
        directionsView.FormFields = photos;
        MainImage.Source = source;
        MainImage.Visibility = source is not null ? Visibility.Visible : Visibility.Collapsed;
        PlaceholderImage.Visibility = source is null ? Visibility.Visible : Visibility.Collapsed;
        ImageBorder.Visibility = source is not null || photos.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        UpdateImageClips();
        UpdatePhotoBadge();

        if (refresh)
        {
            ingredientsView.ApplyFormFields();
            directionsView.ApplyFormFields();
        }
    }

    /// <summary>
    /// There are three cases. With photos, the count is shown, for example "3". Without photos but
    /// with a parseable ImageUrl, a different icon is shown without a count. Otherwise the badge is
    /// hidden.
    /// </summary>
    private void UpdatePhotoBadge()
    {
        if (photos.Count > 0)
        {
            PhotoIcon.Source = ResourceStrings.Lookup(74349);
            PhotoCountText.Text = $"{photos.Count}";
            PhotoCountText.Visibility = Visibility.Visible;
            PhotoBadgeGrid.Visibility = Visibility.Visible;
        }
        else if (AlbumViewModel.ParseUri(recipe.ImageUrl) is not null)
        {
            PhotoIcon.Source = ResourceStrings.Lookup(74338);
            PhotoCountText.Visibility = Visibility.Collapsed;
            PhotoBadgeGrid.Visibility = Visibility.Visible;
        }
        else PhotoBadgeGrid.Visibility = Visibility.Collapsed;
    }

    private void UpdateSelections()
    {
        // Stored selections are restored only for pinned recipes. Otherwise both views are
        // cleared, so the previous recipe's selection does not carry over.
        if (recipe.IsPinned)
        {
            ingredientsView.SelectedIngredients = recipe.SelectedIngredients;
            directionsView.SelectedDirection = recipe.SelectedDirection;
        }
        else
        {
            ingredientsView.SelectedIngredients = null;
            directionsView.SelectedDirection = null;
        }
    }

    /// <summary>
    /// Nutrient values used by the last ingredient render. ApplyRecipeUpdate compares them with the
    /// store to detect changes.
    /// </summary>
    private NutrientSet nutrients;

    private void RenderIngredients()
    {
        string html;
        using (var tspan2 = Profiler.Begin2(ResourceStrings.Lookup(74271), recipe.Uid))
        {
            nutrients = Stores.Settings.GetSettingValue(recipe.Uid);
            // The ingredients HTML depends on pinInfo.Kind, photos and nutrients, so a change to
            // any of these needs this method to run again.
            html = RecipeExporter.BuildRecipeBody(recipe, true, pinInfo.Kind, photos, nutrients);
        }
        ingredientsView.LoadPage(html, PhotoBasePath);
    }

    /// <summary>
    /// Renders in two phases. A version built with the third argument false is loaded at once, and
    /// the same section is then rebuilt with it true on the thread pool. The second page is loaded
    /// only when its HTML differs, the view has not been unloaded, and the same recipe instance is
    /// still displayed. As async void, an exception from that build reaches no caller.
    /// </summary>
    private async void RenderDirections()
    {
        string html;
        using (var tspan2 = Profiler.Begin2(ResourceStrings.Lookup(77589), recipe.Uid))
        {
            html = RecipeExporter.BuildDetailsSection(recipe, true, false, photos, null);
        }
        directionsView.LoadPage(html, PhotoBasePath);
        var current = recipe;
        var fullHtml = await Task.Run(() => { using var tspan3 = Profiler.Begin2(ResourceStrings.Lookup(77683), current.Uid); return RecipeExporter.BuildDetailsSection(recipe, true, true, photos, null); });
        if (html != fullHtml && directionsView is not null && current == recipe) directionsView.LoadPage(fullHtml, PhotoBasePath);
    }

    private string PhotoBasePath
    {
        get
        {
            // Returns null when there is no recipe. Otherwise it is the base path passed to both
            // LoadPage calls.
            if (recipe is null) return null;
            return ImageService.Instance.BuildSourcePath(recipe);
        }
    }

    private void UpdateFavoriteIcons()
    {
        UIElementExtensions.SetVisible(NotFavoritedIcon, !recipe.OnFavorites);
        UIElementExtensions.SetVisible(FavoritedIcon, recipe.OnFavorites);
    }

    /// <summary>
    /// The dialog is seeded with the current scale and pin kind. On a true result, only the values
    /// that changed are applied. HostRadWindow points at the dialog while it is open.
    /// </summary>
    private async void OnRenameClick(object sender, RoutedEventArgs e)
    {
        var window = new ProfileDialog();
        window.Owner = Window.GetWindow(this);
        window.SavedValue = recipe.Scale;
        window.SavedMode = pinInfo.Kind;
        HostRadWindow = window;

        var result = await window.ShowDialogAsync();
        if (result == true)
        {
            if (recipe.Scale != window.SavedValue) ApplyScale(window.SavedValue);
            if (pinInfo.Kind != window.SavedMode) ApplyCategoryChange(window.SavedMode);
        }
        HostRadWindow = null;
    }

    private void UpdateCategoryInfo()
    {
        // A null ScaleAmount counts as 1. For example, 3/2 adds a scale entry using its mixed
        // string, and a set pin kind adds its title. The entries are joined with a separator, and
        // DownloadsText is shown when neither applies.
        var scale = recipe.ScaleAmount ?? new Fraction(1);
        var activeSettings = new List<string>();
        if (scale != new Fraction(1)) { var text = scale.ToMixedString(); activeSettings.Add(Strings.LikesText + ResourceStrings.Lookup(74489) + text + ResourceStrings.Lookup(73994)); }
        if (pinInfo.Kind is { } kind) activeSettings.Add(Strings.ViewsText + ResourceStrings.Lookup(74489) + GroupKindExtensions.GetTitle(kind));
        CategoryInfoText.Text = activeSettings.Count > 0 ? string.Join(ResourceStrings.Lookup(73992), activeSettings) : Strings.DownloadsText;
    }

    private void ApplyRecipeUpdate(Recipe4 previous, Recipe4 updated)
    {
        // Updates with the looked-up status, or that are in the trash, are ignored, and the
        // current recipe stays displayed.
        if (updated.IsDerived) updated = Stores.MealGroupService.GetById(updated.Id);
        if (updated.Status == ResourceStrings.Lookup(73991) || updated.InTrash) return;

        recipe = updated;

        if (previous.OnFavorites != updated.OnFavorites) UpdateFavoriteIcons();
        // For a non-derived recipe published as the same instance, the field comparisons find no
        // difference. In that case only the nutrient check, and the UpdateHeader call that always
        // runs, cause work.
        if (previous.Ingredients != updated.Ingredients || previous.Scale != updated.Scale || previous.NutritionalInfo != updated.NutritionalInfo || !NutrientSet.AreEqual(nutrients, Stores.Settings.GetSettingValue(updated.Uid)))
        {
            UpdateCategoryInfo();
            RenderIngredients();
        }

        if (previous.Directions != updated.Directions || previous.Notes != updated.Notes || previous.Description != updated.Description) { RenderDirections(); }

        UpdateHeader();

        // The image is reloaded only when the photo hash or the image URL changed.
        if (previous.PhotoHash != updated.PhotoHash || previous.ImageUrl != updated.ImageUrl)
            UpdateImage();
    }

    private void ApplyFontSize()
    {
        // The sizes derive from the line height of the configured font. For a value of 16, the
        // title gets 19, the secondary texts get 14, and the section header gets Math.Round(13.6)
        // = 14.
        var fontSize = (float)FontFamilyExtensions.GetLineHeight(FontFamilyExtensions.FromName(AppSettings2.FontSize2));
        TitleText.FontSize = fontSize + 3;
        CategoriesText.FontSize = fontSize - 2;
        SourceText.FontSize = fontSize - 2;
        NotesLabel.FontSize = fontSize - 2;
        AuthorLabel.FontSize = fontSize - 2;
        TotalTimeLabel.FontSize = fontSize - 2;
        ServingsBlock.FontSize = fontSize - 2;
        DifficultyBlock.FontSize = fontSize - 2;
        DateBlock.FontSize = fontSize - 2;
        SectionHeaderText.FontSize = Math.Round(fontSize * 0.85);
    }

    private void OnSourceLinkClick(object sender, RoutedEventArgs e) => UrlLauncher.OpenLink(Recipe.SourceUrl);

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        // Unsubscribes before hiding so the hidden view stops reacting to messages.
        UnsubscribeEvents();
        ParentHost.HideDetailView();
    }

    private void OnEditClick(object sender, RoutedEventArgs e)
    {
        ParentHost.ShowRecipeEditPanel(new RecipeEditor(recipe), false);
    }

    private void OnImageClick(object sender, MouseButtonEventArgs e)
    {
        // With photos, the photo whose FileName equals PhotoLarge is opened. When nothing matches,
        // or PhotoLarge is null, ShowLoadingPanel receives null.
        if (photos.Count > 0)
        {
            var fileName = recipe.PhotoLarge;
            var photo = fileName != null ? photos.Find(item => item.FileName == fileName) : null;
            ParentHost.ShowLoadingPanel(photo);
        }
        else if (SessionState.AppSettings.ShowThumbnailHint && ImageService.Instance.IsNotDuplicate(recipe, photos))
        {
            ToastPopup.ShowToast(Strings.ThumbnailSaveText, this, null, null);
        }
        else
        {
            var source = AlbumViewModel.ParseUri(recipe.ImageUrl);
            if (source is not null)
            {
                new ImagePreviewWindow() { ImageUri = source, Owner = Window.GetWindow(this) }.Show();
            }
        }
    }

    private async void OnShareClick(object sender, RoutedEventArgs e)
    {
        // Any mode other than Premium opens the purchase window instead of the share dialog and
        // returns.
        if (SubscriptionManager.Instance.CurrentMode != Paprika.Shared.Billing.PurchaseMode.Premium)
        {
            new PurchaseWindow(Stage.Second, false, SearchResultKind.Other, default(Paprika.Shared.Billing.PurchaseMode?), false) { Owner = Window.GetWindow(this) }.Show();
            return;
        }

        await new ShareRecipesDialog(recipe) { Owner = Window.GetWindow(this) }.ShowDialogAsync();
    }

    private async void OnShoppingListClick(object sender, RoutedEventArgs e)
    {
        var picker = new IngredientPickerWindow();
        picker.Ingredients = [recipe];
        picker.ShowRecipeNames = false;
        picker.Owner = Window.GetWindow(this);
        HostRadWindow = picker;

        await picker.ShowDialogAsync();
        HostRadWindow = null;
    }

    private async void OnEditDetailsClick(object sender, RoutedEventArgs e)
    {
        var window = new MealEntryDialog(MealPlanEntry.EntryKind.Recipe);
        window.SelectedRecipe = recipe;
        window.Owner = Window.GetWindow(this);
        HostRadWindow = window;

        await window.ShowDialogAsync();
        HostRadWindow = null;
    }

    private void OnFavoriteClick(object sender, RoutedEventArgs e)
    {
        // Toggles and persists the flag, then publishes a Custom assignment so that other
        // listeners, and this view's OnRecipeChanged, see the change.
        recipe.OnFavorites = !recipe.OnFavorites;
        Stores.MealGroupService.SetRecipeMadeIt(recipe);
        UpdateFavoriteIcons();

        MessageBus.Instance.Publish(new ItemAssignment(recipe, ListKind.Custom, true), typeof(Recipe4));
    }

    public async void ShowCategoryPickerAsync()
    {
        var window = new PrintDialog();
        window.SelectedKind = pinInfo.Kind;
        window.Documents = [recipe];
        window.Owner = Window.GetWindow(this);
        HostRadWindow = window;

        await window.ShowDialogAsync();
        HostRadWindow = null;
    }

    private void OnPrintClick(object sender, RoutedEventArgs e) => ShowCategoryPickerAsync();

    private void OnEmailClick(object sender, RoutedEventArgs e)
    {
        // The owner is read here on the UI thread because SendByEmail runs inside Task.Run.
        var owner = Window.GetWindow(this);
        PhotoImporter.RunImport([recipe], () => Task.Run(() => SendByEmail(owner)), owner);
    }

    private void SendByEmail(Window owner)
    {
        try
        {
            var name = recipe.DisplayName;
            var settings = new AppSettings { Alignment = ShareMethod.Email, Font = MealSlot.Dinner, Spacing = 0.10m };
            // The HTML is built on the worker thread, and MailSender.Send is queued back onto this
            // control's dispatcher. Errors are logged and shown with the captured owner.
            var html = RecipeExporter.RenderRecipeList([recipe.Id], settings);

            var export = new RecipeExport(recipe);

            Dispatcher.BeginInvoke(() => MailSender.Send(name, html, export));
        }
        catch (Exception ex)
        {
            TraceLog.LogError(ex.Message);
            MessageDialogs.ShowSimpleAlert(ex.Message, null, owner);
        }
    }

    private void OnTrashClick(object sender, RoutedEventArgs e)
    {
        // Publishes with the Pantry kind, which OnRecipeChanged ignores because it accepts only
        // Custom.
        recipe.InTrash = true;
        Stores.MealGroupService.SetRecipeRead(recipe);
        MessageBus.Instance.Publish(new ItemAssignment(recipe, ListKind.Pantry, true), typeof(Recipe4));
    }

    private void OnExportClick(object sender, RoutedEventArgs e)
    {
        // Export, email and duplicate all run their action as the callback of
        // PhotoImporter.RunImport for this recipe.
        PhotoImporter.RunImport([recipe], ShowExportDialog, Window.GetWindow(this));
    }

    private async void ShowExportDialog()
    {
        var dialog = new ExportDialog();
        dialog.Owner = Window.GetWindow(this);
        dialog.Source = ItemFlag.On;
        dialog.Recipes = [recipe];
        HostRadWindow = dialog;

        await dialog.ShowDialogAsync();
        HostRadWindow = null;
    }

    private void DuplicateRecipe()
    {
        var editor = RecipeEditor.CreateCopy(recipe);
        ParentHost.ShowRecipeEditPanel(editor, false);
    }

    private void OnPinClick(object sender, RoutedEventArgs e)
    {
        // Pinning uses a fresh PinInfo. This view's pinInfo field is not refreshed here.
        if (recipe.IsPinned) PinManager.Instance.Unpin(recipe);
        else PinManager.Instance.Pin(recipe, new PinInfo());
    }

    private void OnDuplicateClick(object sender, RoutedEventArgs e)
    {
        PhotoImporter.RunImport([recipe], DuplicateRecipe, Window.GetWindow(this));
    }

    private void OnCopySourceClick(object sender, RoutedEventArgs e)
    {
        // The toast appears only when SetText reports success.
        if (ClipboardHelper.SetText(recipe.SourceUrl, out string url))
        {
            ToastPopup.ShowToast(Strings.CookbookVersionText, this, null, null);
        }
    }

    public void WebViewLoaded(RecipeWebView view)
    {
        // Whichever view finishes second raises WebViewReady. The view argument is not needed for
        // that check.
        if (ingredientsView.IsLoading == false && directionsView.IsLoading == false)
        {
            WebViewReady?.Invoke();
        }
    }

    public void WebViewFailed(RecipeWebView view, string message)
    {
        HasWebViewFailed = true;
        WebViewError?.Invoke(message);
    }

    public void SelectedIngredientsChanged(string selection)
    {
        // The selection string from the web view is stored on the recipe and persisted through
        // SetRecipeRating.
        recipe.SelectedIngredients = selection;
        Stores.MealGroupService.SetRecipeRating(recipe);
    }

    public void SelectedDirectionChanged(int index)
    {
        // A negative index clears the stored direction. For example, 2 is stored as "2".
        recipe.SelectedDirection = index >= 0 ? index.ToString() : null;
        Stores.MealGroupService.SetRecipeNotes(recipe);
    }

    public async void ImageClicked(string uid)
    {
        var photo = photos.Find(item => item.Uid == uid);
        // `photo` is null when the uid is not in the list, since Find returns the default; such a
        // click is ignored.
        if (photo is null) return;
        // A downloaded photo opens directly. Outside debug mode, a missing one only shows an
        // alert.
        if (photo.IsDownloaded) ParentHost.ShowLoadingPanel(photo);
        else
        {
            if (!SessionState.AppSettings.IsDebug)
            {
                MessageDialogs.ShowSimpleAlert(Strings.CookbookCloseText, Strings.CookbookRenameText, null);
            }
            else
            {
                // In debug mode, a confirmation is asked only when the last download errored. The
                // forced download then passes true, where QueuePhotoDownloads passes false.
                var confirmed = photo.IsDownloadErrored
                        ? await UIElementExtensions.ConfirmAsync(this, photo.DownloadError ?? Strings.AboutPrivacyText, Strings.CookbookRenameText, Strings.DebugText, Strings.PrivacyText)
                        : true;
                if (confirmed)
                    ImageService.Instance.QueueForDownload(photo, true);
            }
        }
    }

    public void RecipeLinkClicked(string link)
    {
        // Strips the looked-up prefix, URL-decodes the rest, and resolves the recipe first by uid
        // and then by Id. An empty result does nothing.
        var uid = StringExtensions.UrlDecode(link.Replace(ResourceStrings.Lookup(74116), ""));
        if (!string.IsNullOrEmpty(uid))
        {
            var id = Stores.MealGroupService.GetRecipeByUid(uid)?.Id;
            var linkedRecipe = id.HasValue ? Stores.MealGroupService.GetById(id.Value) : null;
            if (linkedRecipe is not null && !linkedRecipe.InTrash)
            {
                ParentHost.ApplyRecipeAsync(linkedRecipe);
            }
            else
            {
                // A missing or trashed recipe gets an alert whose text depends on whether it was
                // trashed.
                MessageDialogs.ShowAlert(linkedRecipe?.InTrash ?? false ? Strings.ReleaseText : Strings.PendingText, Strings.TermsText, Strings.PostalCodeText, Window.GetWindow(this));
            }
        }
    }

    public async void TimerClicked(string value, double x, double y)
    {
        var window = new StoreDialog();
        window.RecipeName = recipe.DisplayName;
        window.Duration = Convert.ToDouble(value);

        window.Owner = Window.GetWindow(this);
        HostRadWindow = window;

        await window.ShowDialogAsync();
        HostRadWindow = null;
    }

    public void LinkClicked(string url)
    {
        UrlLauncher.OpenLink(url);
    }

    private void ApplyScale(string quantity)
    {
        // An unparseable quantity becomes 1, and so does a zero factor. Any factor above 1,000,000
        // returns with nothing changed. For example, "3/2" stores numerator 3 and denominator 2
        // joined by the looked-up separator.
        var fraction = Fraction.ParseWithParser(quantity);
        if (fraction == null) fraction = new Fraction(1);

        var factor = fraction.ToDouble();
        if (factor == 0) fraction = new Fraction(1);
        if (factor > 1000000) return;

        recipe.Scale = $"{fraction.Numerator}{ResourceStrings.Lookup(73849)}{fraction.Denominator}";
        Stores.MealGroupService.SetRecipeHash(recipe);

        // After persisting the scale, the dependent parts are refreshed and a Custom assignment is
        // published for other listeners.
        UpdateCategoryInfo();
        RenderIngredients();
        UpdateHeader();

        MessageBus.Instance.Publish(new ItemAssignment(recipe, ListKind.Custom, true), typeof(Recipe4));
    }

    public void ApplyCategoryChange(ImportMode? mode)
    {
        var currentMode = pinInfo.Kind;
        // Only a real change updates pinInfo.Kind in place and re-renders the category text and
        // the ingredients.
        if (currentMode != mode)
        {
            pinInfo.Kind = mode;
            UpdateCategoryInfo();
            RenderIngredients();
        }
    }

    private void OnMenuOpened(object sender, RoutedEventArgs e)
    {
        // With no recipe, the menu keeps its previous header and icon.
        if (recipe is null) return;
        PinMenuItem.Header = recipe.IsPinned ? Strings.DuplicateEntryText : Strings.InvalidInputText;
        PinMenuItem.Icon = new Icon() { Source = recipe.IsPinned ? ResourceStrings.Lookup(81737) : ResourceStrings.Lookup(81755) };
    }

    /// <summary>
    /// Font size changes re-render both pages and then apply the header sizes.
    /// </summary>
    private void OnFontSizeChanged(KeyHolder key)
    {
        RenderIngredients();
        RenderDirections();
        ApplyFontSize();
    }

    private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Takes keyboard focus whenever the view becomes visible.
        if (Visibility == Visibility.Visible) Focus();
    }
}
