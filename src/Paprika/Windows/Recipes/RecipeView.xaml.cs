/*
 * Shows one recipe as native header fields, a main photo and two embedded web views for
 * ingredients and directions, and handles its toolbar and menu actions. ControlLoaded creates both
 * web views, makes this view their listener, subscribes to message-bus events and loads all data;
 * ControlUnloaded unsubscribes and disposes the views. Setting Recipe while loaded reloads
 * everything, while a bus update for the same recipe reloads only the parts whose fields differ.
 * _recipe, _photos and _viewState are read by all loaders, and _viewState's Kind feeds both the
 * scale text and the ingredients HTML. Scaling, favoriting and trashing save through
 * MealGroupService and publish an ItemAssignment on the Recipe channel, which this view also
 * receives.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Paprika.Shared.Models;
using Paprika.Windows.Base;
using Paprika.Windows.Dialogs;
using Paprika.Windows.Groceries;
using Paprika.Windows.Meals;
using Paprika.Windows.Timers;
using Recipes;
using Telerik.Windows.Controls;
using Photo = Recipes.RecipePhoto;
using Recipe = Recipes.Recipe4;
using Strings = Paprika.Localization.Strings;

namespace Paprika.Windows.Recipes
{
    public partial class RecipeView : BaseControl, IWebViewBridge
    {
        public static RoutedCommand EditCommand;
        public static RoutedCommand BackCommand;
        /// <summary>
        /// Raised from WebViewLoaded only when neither web view is still loading, so it marks
        /// whichever page finished last.
        /// </summary>
        public event Action LastWebViewLoaded;

        /// <summary>
        /// Gestures are attached once per type, so every RecipeView shares Ctrl+E for edit and
        /// Escape for back.
        /// </summary>
        static RecipeView()
        {
            EditCommand = new RoutedCommand();
            BackCommand = new RoutedCommand();

            EditCommand.InputGestures.Add(new KeyGesture(Key.E, ModifierKeys.Control));
            BackCommand.InputGestures.Add(new KeyGesture(Key.Escape));
        }

        public RecipeView()
        {
            InitializeComponent();
        }

        private Recipe _recipe;

        public Recipe Recipe
        {
            get => _recipe;
            set
            {
                // A derived recipe is swapped for the record fetched by its Id, so later reads of
                // Recipe return that record, not the assigned object.
                if (value.IsDerived)
                {
                    _recipe = Stores.MealGroupService.GetById(value.Id);
                }
                else
                {
                    _recipe = value;
                }

                // The web views only exist after ControlLoaded, so refreshing before then would
                // hit null views. A null from GetById also skips the refresh.
                if (!IsLoaded || _recipe == null)
                {
                    return;
                }

                RecipeScrollViewer.ScrollToTop();
                // LoadDataFromDatabase must run before DownloadPhotos, because it rebuilds _photos
                // from the store for the new recipe.
                LoadDataFromDatabase();
                DownloadPhotos();
                UpdateSelections();
            }
        }

        /// <summary>
        /// Joined category display names from the last LoadRecipeText.
        /// </summary>
        private string _categories;
        /// <summary>
        /// Photos of the current recipe, also handed to both web views as FormFields; it is
        /// replaced by a new list rather than edited in place, because a worker-thread directions
        /// build reads it.
        /// </summary>
        private List<Photo> _photos;
        /// <summary>
        /// Pin state for the recipe, or a fresh PinInfo when none is stored; its Kind is the unit
        /// conversion applied to ingredients, and the field is non-null once LoadDataFromDatabase
        /// has run.
        /// </summary>
        private PinInfo _viewState;
        /// <summary>
        /// Created in ControlLoaded, then disposed and set to null in ControlUnloaded;
        /// LoadDirectionsWebView checks for null after its await for that reason.
        /// </summary>
        private RecipeWebView _ingredientsWebView;
        private RecipeWebView _directionsWebView;

        protected override void ControlLoaded(object sender, RoutedEventArgs e)
        {
            base.ControlLoaded(sender, e);

            // Each web view is told which content it renders and gets the outer
            // RecipeScrollViewer.
            _ingredientsWebView = new RecipeWebView(RecipeWebView.ContentKind.Ingredients, RecipeScrollViewer);
            IngredientsWebViewContainer.Children.Add(_ingredientsWebView);
            _ingredientsWebView.Listener = this;

            _directionsWebView = new RecipeWebView(RecipeWebView.ContentKind.Directions, RecipeScrollViewer);
            DirectionsWebViewContainer.Children.Add(_directionsWebView);
            _directionsWebView.Listener = this;

            // Order matters: the web views and their Listener must be in place before
            // LoadDataFromDatabase pushes HTML and FormFields into them.
            InitializeMessaging();
            LoadDataFromDatabase();
            DownloadPhotos();
            UpdateSelections();
        }

        protected override void ControlUnloaded(object sender, RoutedEventArgs e)
        {
            CleanUpMessaging();

            // Views are detached, disposed and nulled, so a pending LoadDirectionsWebView
            // continuation sees null and skips loading into a disposed view.
            IngredientsWebViewContainer.Children.Remove(_ingredientsWebView);
            DirectionsWebViewContainer.Children.Remove(_directionsWebView);

            _ingredientsWebView.Dispose();
            _directionsWebView.Dispose();

            _ingredientsWebView = null;
            _directionsWebView = null;

            base.ControlUnloaded(sender, e);
        }

        private void InitializeMessaging()
        {
            // Subscriptions are keyed by channel, recipe and photo assignments by type and font
            // size by settings key; each needs the identical Unsubscribe call in CleanUpMessaging.
            MessageBus.Instance.Subscribe<ItemAssignment>(Action_Message_Recipe, typeof(Recipe));
            MessageBus.Instance.Subscribe<ItemAssignment>(Action_Message_Photo, typeof(Photo));
            MessageBus.Instance.Subscribe<ScheduleEntry>(Action_Message_PhotoDownloaded);
            MessageBus.Instance.Subscribe<KeyHolder>(Action_Message_FontSizeChanged, AppSettings2.Key.FontSize);

            ImageBorder.PreviewMouseLeftButtonUp += Action_Image_Click;

            // The same design-mode check guards removal in CleanUpMessaging, so attach and detach
            // stay paired.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                SizeChanged += Action_SizeChanged;
            }
        }

        private void CleanUpMessaging()
        {
            MessageBus.Instance.Unsubscribe<ItemAssignment>(Action_Message_Recipe, typeof(Recipe));
            MessageBus.Instance.Unsubscribe<ItemAssignment>(Action_Message_Photo, typeof(Photo));
            MessageBus.Instance.Unsubscribe<ScheduleEntry>(Action_Message_PhotoDownloaded);
            MessageBus.Instance.Unsubscribe<KeyHolder>(Action_Message_FontSizeChanged, AppSettings2.Key.FontSize);

            ImageBorder.PreviewMouseLeftButtonUp -= Action_Image_Click;

            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                SizeChanged -= Action_SizeChanged;
            }
        }

        private void Action_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Both pages are refreshed on every size change of this control.
            _ingredientsWebView.Refresh();
            _directionsWebView.Refresh();
        }

        private void Action_Message_PhotoDownloaded(ScheduleEntry message)
        {
            // The downloaded item is matched by Uid; a Uid not in the list gives index -1 and is
            // ignored.
            var index = _photos.FindIndex(p => p.Uid == message.Item.Uid);

            if (index > -1)
            {
                // The entry is replaced in a copy, because a directions build on a worker thread may
                // still be enumerating the current list.
                _photos = _photos.ToList();
                _photos[index] = message.Item;
                // LoadPhotosFromList then re-reads the list from the store and, with updated true,
                // calls ApplyFormFields on both pages already shown.
                LoadPhotosFromList(updated: true);
            }
        }

        private void Action_Message_Photo(ItemAssignment message)
        {
            var photo = message.Target as Photo;

            // Only photo assignments for the displayed recipe count; other targets and other
            // recipes' photos are ignored.
            if (photo == null || photo.RecipeUid != Recipe.Uid)
            {
                return;
            }

            global::Recipes.TraceLog.LogInfo($"Photo {photo.Name} changed");

            // Both pages are rebuilt because the photo list is an input to both the ingredients
            // and the directions HTML.
            _photos = Stores.PhotoMapper.GetItemsByName(Recipe.Uid).ToList();
            _ingredientsWebView.FormFields = _photos;
            _directionsWebView.FormFields = _photos;

            LoadIngredientsWebView();
            LoadDirectionsWebView();
            LoadImageCount();
            DownloadPhotos();
        }

        private void DownloadPhotos()
        {
            // Iterates a copy of the list; background queueing passes false, whereas an image
            // click in ImageClicked passes true.
            foreach (var photo in _photos.ToList())
            {
                ImageService.Instance.QueueForDownload(photo, false);
            }
        }

        private void Action_Message_Recipe(ItemAssignment message)
        {
            var recipe = message.Target as Recipe;

            // Only Custom-kind assignments for the same Uid are treated as edits. When this view
            // publishes its own change, old and updated are the same object, so no compared field
            // differs and, unless the recipe is derived, only LoadRecipeText runs again.
            if (recipe != null && recipe.Uid == Recipe.Uid && message.Kind == ListKind.Custom)
            {
                Action_Recipe_Updated(Recipe, recipe);
            }
        }

        private void LoadDataFromDatabase()
        {
            // _viewState must be set first, since LoadScaleText and LoadIngredientsWebView read
            // its Kind.
            _viewState = PinManager.Instance.GetPinState(Recipe) ?? new PinInfo();

            LoadRecipeText();
            // Photos load before the two pages so both HTML builds use this recipe's photo list.
            LoadPhotosFromList(false);
            LoadIngredientsWebView();
            LoadDirectionsWebView();
            LoadFavoritesState();
            LoadScaleText();
            UpdateFontSizes();
        }

        private void LoadRecipeText()
        {
            NameText.Text = Recipe.DisplayName;
            Rating.Value = Recipe.Rating;
            PrepText.Text = Recipe.PrepTime;
            CookText.Text = Recipe.CookTime;
            TotalText.Text = Recipe.TotalTime;
            DifficultyText.Text = Strings.Localize(Recipe.Difficulty);

            var servings = Recipe.ScaledServings(false);
            var scale = Recipe.ScaleAmount;

            // No scale or a scale of exactly 1 leaves servings unmarked; a scale such as 1/2
            // appends the localized Scaled note in parentheses.
            if (scale != null && scale.ToDouble() != 1)
            {
                servings = servings + " (" + Strings.Scaled + ")";
            }

            ServingsText.Text = servings;

            var lastPrepared = Stores.Sessions.FindLastUsed(Recipe);
            
            if (lastPrepared != null)
            {
                // Without a last-used date the text keeps its previous value, but the block is
                // collapsed below.
                LastPreparedText.Text = lastPrepared.Value.ToShortDateString();
            }

            PrepBlock.Visibility = Recipe.PrepTime != null && Recipe.PrepTime.HasContent() ? Visibility.Visible : Visibility.Collapsed;
            CookBlock.Visibility = Recipe.CookTime != null && Recipe.CookTime.HasContent() ? Visibility.Visible : Visibility.Collapsed;
            TotalBlock.Visibility = Recipe.TotalTime != null && Recipe.TotalTime.HasContent() ? Visibility.Visible : Visibility.Collapsed;
            DifficultyBlock.Visibility = Recipe.Difficulty != null && Recipe.Difficulty.HasContent() ? Visibility.Visible : Visibility.Collapsed;
            ServingsBlock.Visibility = !String.IsNullOrEmpty(servings) ? Visibility.Visible : Visibility.Collapsed;
            LastPreparedBlock.Visibility = lastPrepared != null ? Visibility.Visible : Visibility.Collapsed;
            
            // Falls back to the host taken from SourceUrl when Source is null or empty.
            var textSource = Recipe.Source != null && Recipe.Source.HasContent() ? Recipe.Source : StringExtensions.SafeExtractHost(Recipe.SourceUrl);
            
            if (String.IsNullOrWhiteSpace(textSource))
            {
                SourceTextBlock.Visibility = Visibility.Collapsed;
            }
            else
            {
                SourceTextBlock.Visibility = Visibility.Visible;
                SourceText.Text = textSource;

                // A source name without a non-blank SourceUrl is shown as plain body-coloured text
                // with no underline and a disabled link.
                SourceHyperlink.IsEnabled = !String.IsNullOrWhiteSpace(Recipe.SourceUrl);

                if (SourceHyperlink.IsEnabled)
                {
                    SourceText.Foreground = SourceHyperlink.Foreground;
                    SourceHyperlink.TextDecorations = TextDecorations.Underline;
                }
                else
                {
                    var brush = (SolidColorBrush)Application.Current.FindResource("BodyForegroundBrush");
                    SourceText.Foreground = brush;

                    SourceHyperlink.TextDecorations = null;
                }
            }

            var categories = Stores.RecipeCategories.GetCategoriesForIngredient(Recipe);
            _categories = RecipeCategory.JoinDisplayNames(categories);
            CategoriesText.Text = _categories;
        }

        private void LoadFavoritesState()
        {
            // Exactly one icon is visible: FavoritesBorderIcon when not a favorite, FavoritesIcon
            // when it is.
            FavoritesBorderIcon.SetVisible(!Recipe.OnFavorites);
            FavoritesIcon.SetVisible(Recipe.OnFavorites);
        }

        private void LoadScaleText()
        {
            // A missing scale counts as 1/1, which adds no scale line.
            var scale = Recipe.ScaleAmount ?? new Fraction(BigInteger.One);

            var texts = new List<string>();

            if (scale != new Fraction(BigInteger.One))
            {
                texts.Add($"{Strings.Scale} {scale.ToMixedString()}");
            }

            if (_viewState.Kind.HasValue)
            {
                texts.Add($"{Strings.Converted} {GroupKindExtensions.GetTitle(_viewState.Kind.Value)}");
            }

            // Lines are stacked: a 3/2 scale plus a conversion gives two lines, Scale with the
            // mixed form of 3/2 and Converted with the unit title; neither gives NotScaled.
            ScaleText.Text = texts.Count > 0 ? String.Join(Environment.NewLine, texts) : Strings.NotScaled;
        }

        private void LoadIngredientsWebView()
        {
            // Ingredients HTML depends on the recipe, the conversion kind, the photo list and a
            // setting value looked up by the recipe's Uid, so a change in any of these needs this
            // reload.
            var ingredientsHtml = RecipeExporter.BuildRecipeBody(Recipe, true, _viewState.Kind, _photos, Stores.Settings.GetSettingValue(Recipe.Uid));
            _ingredientsWebView.LoadPage(ingredientsHtml, PhotoPath);
        }

        private async void LoadDirectionsWebView()
        {
            // The directions built with the third argument false are shown at once; the build with
            // it true runs afterwards on a worker thread.
            var directionsHtml = RecipeExporter.BuildDetailsSection(Recipe, true, false, _photos);
            _directionsWebView.LoadPage(directionsHtml, PhotoPath);

            // The current recipe is captured so that, after the await, a switch to another recipe
            // can be detected.
            var recipe = Recipe;
            var fullDirectionsHtml = await Task.Run(() => BuildFullDirectionsHtml());

            // The second page loads only if its HTML differs, the view was not unloaded meanwhile,
            // and the same recipe object is still shown; otherwise the result is dropped.
            if (fullDirectionsHtml != directionsHtml && _directionsWebView != null && ReferenceEquals(recipe, Recipe))
            {
                _directionsWebView.LoadPage(fullDirectionsHtml, PhotoPath);
            }
        }

        private string BuildFullDirectionsHtml()
        {
            // Runs off the UI thread and reads Recipe and _photos from there.
            return RecipeExporter.BuildDetailsSection(Recipe, true, true, _photos);
        }

        private void LoadPhotosFromList(bool updated = false)
        {
            // The main recipe image is loaded independently of the photo list.
            _photos = Stores.PhotoMapper.GetItemsByName(Recipe.Uid).ToList();
            var image = ImageService.Instance.LoadSourceBitmap(Recipe, false);

            _ingredientsWebView.FormFields = _photos;
            _directionsWebView.FormFields = _photos;

            RecipeImage.Source = image;
            RecipeImage.Visibility = image != null ? Visibility.Visible : Visibility.Collapsed;
            PlaceholderImage.Visibility = image == null ? Visibility.Visible : Visibility.Collapsed;
            // The border stays visible with the placeholder when photos exist but no main image
            // does; it collapses only when there is neither.
            ImageBorder.Visibility = image != null || _photos.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            LoadImageCount();

            // With updated true, both pages already shown get the new list through
            // ApplyFormFields.
            if (updated)
            {
                _ingredientsWebView.ApplyFormFields();
                _directionsWebView.ApplyFormFields();
            }
        }

        private void LoadImageCount()
        {
            // For example, 3 photos give "3 Images" and show the count grid; zero hides it.
            NumPhotosTextBlock.Text = String.Format("{0} Images", _photos.Count);
            RecipePhotoCountGrid.Visibility = _photos.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Looked up from this control's ancestors on every access; the click handlers that use it
        /// assume a RecipeEditHost above this view.
        /// </summary>
        private RecipeEditHost ParentHost => this.ParentOfType<RecipeEditHost>();

        /// <summary>
        /// Null when no recipe is set; otherwise the path passed with each LoadPage call.
        /// </summary>
        private string PhotoPath => Recipe == null ? null : ImageService.Instance.BuildSourcePath(Recipe);

        private void UpdateSelections()
        {
            // Only a pinned recipe restores its saved ingredient and direction selections; an
            // unpinned one clears both.
            if (Recipe.IsPinned)
            {
                _ingredientsWebView.SelectedIngredients = Recipe.SelectedIngredients;
                _directionsWebView.SelectedDirection = Recipe.SelectedDirection;
            }
            else
            {
                _ingredientsWebView.SelectedIngredients = null;
                _directionsWebView.SelectedDirection = null;
            }
        }

        private void Action_Ingredients_Button_Click(object sender, RoutedEventArgs routedEventArgs)
        {
            var dialog = new IngredientScaleDialog();
            dialog.Owner = Window.GetWindow(this);
            dialog.Text = Recipe.Scale;
            dialog.Unit = _viewState.Kind;
            ModalWindow = dialog;
            // ModalWindow holds the open dialog while ShowDialog blocks and is cleared afterwards,
            // the same pattern as the other dialogs here.
            bool? result = dialog.ShowDialog();

            // Only an OK result applies, and scale and unit are each applied only when changed,
            // scale first.
            if (result == true)
            {
                if (Recipe.Scale != dialog.Text)
                {
                    ScaleIngredientsRecipe(dialog.Text);
                }

                if (_viewState.Kind != dialog.Unit)
                {
                    ConvertIngredients(dialog.Unit);
                }
            }

            ModalWindow = null;
        }

        public void WebViewLoaded(RecipeWebView webView)
        {
            // Can fire more than once per recipe, for example when the full directions page
            // replaces the first one.
            if (!_ingredientsWebView.IsLoading && !_directionsWebView.IsLoading)
            {
                LastWebViewLoaded?.Invoke();
            }
        }

        public void WebViewFailed(RecipeWebView webView, string message)
        {
            global::Recipes.TraceLog.LogError(message);
        }

        public void SelectedIngredientsChanged(string newIngredients)
        {
            // The selection from the page is stored on the recipe and persisted at once.
            Recipe.SelectedIngredients = newIngredients;
            Stores.MealGroupService.SetRecipeRating(Recipe);
        }

        public void SelectedDirectionChanged(int newDirection)
        {
            // A negative index means no selection and is stored as null; index 2 is stored as "2".
            Recipe.SelectedDirection = newDirection >= 0 ? newDirection.ToString() : null;
            Stores.MealGroupService.SetRecipeNotes(Recipe);
        }

        public async void ImageClicked(string uid)
        {
            var photo = _photos.Find(p => p.Uid == uid);

            // A uid no longer in the list, e.g. after the list was reloaded, is ignored.
            if (photo == null)
            {
                return;
            }

            // A downloaded photo opens in the host's panel; otherwise what happens depends on the
            // settings and any earlier download error.
            if (photo.IsDownloaded)
            {
                ParentHost.ShowLoadingPanel(photo);
                return;
            }

            // When AppSettings.IsDebug is false the user only sees a sign-in alert and nothing is
            // queued.
            if (!SessionState.AppSettings.IsDebug)
            {
                MessageDialogs.ShowSimpleAlert(Strings.SignInToDownloadPhotos, Strings.DownloadPhoto, null);
                return;
            }

            if (photo.IsDownloadErrored)
            {
                // A photo whose earlier download failed is queued again only after the user
                // confirms, with the stored error text as the prompt when there is one.
                var confirmed = await this.ConfirmAsync(photo.DownloadError ?? "Download this photo?", Strings.DownloadPhoto, Strings.Download, Strings.Cancel);

                if (confirmed)
                {
                    ImageService.Instance.QueueForDownload(photo, true);
                }

                return;
            }

            ImageService.Instance.QueueForDownload(photo, true);
        }

        private void Action_BrowserLink_Clicked(object sender, RoutedEventArgs e)
        {
            UrlLauncher.OpenLink(Recipe.SourceUrl);
        }

        public void TimerClicked(string time, double x, double y)
        {
            var dialog = new TimerDialog();

            dialog.TimerName = Recipe.DisplayName;
            dialog.Time = Convert.ToDouble(time);
            dialog.Owner = Window.GetWindow(this);
            ModalWindow = dialog;
            dialog.ShowDialog();
            ModalWindow = null;
        }

        public void LinkClicked(string browserUrl)
        {
            UrlLauncher.OpenLink(browserUrl);
        }

        public void RecipeLinkClicked(string recipeLink)
        {
            // The uid is what remains after removing every '#' and a looked-up resource string,
            // then URL-decoding.
            var recipeUid = StringExtensions.UrlDecode(recipeLink.Replace("#", "").Replace(ResourceStrings.Lookup(74116), ""));

            if (String.IsNullOrEmpty(recipeUid))
            {
                return;
            }

            // The uid is mapped to an Id and the recipe fetched again by Id; an unknown uid leaves
            // recipe null.
            var recipeLinkRecipeId = Stores.MealGroupService.GetRecipeByUid(recipeUid)?.Id;
            var recipe = recipeLinkRecipeId.HasValue ? Stores.MealGroupService.GetById(recipeLinkRecipeId.Value) : null;

            // A recipe not in the trash replaces this view's content through the host; otherwise
            // an alert tells whether the target is trashed or missing.
            if (recipe != null && !recipe.InTrash)
            {
                ParentHost.ApplyRecipeAsync(recipe);
                return;
            }

            var inTrash = recipe != null && recipe.InTrash;
            var content = inTrash ? Strings.RecipeLinkInTrash : Strings.RecipeLinkNotFound;

            RadWindow.Alert(new DialogParameters
            {
                Owner = Window.GetWindow(this),
                Content = content,
                Header = Strings.RecipeLinkHeader,
                OkButtonContent = Strings.Close,
                DialogStartupLocation = WindowStartupLocation.CenterOwner
            });
        }

        private void Action_Recipe_Updated(Recipe old, Recipe updated)
        {
            if (updated.IsDerived)
            {
                updated = Stores.MealGroupService.GetById(updated.Id);
            }

            // Updates whose Status equals a looked-up resource string, or that are in the trash,
            // leave the view unchanged.
            if (updated.Status == ResourceStrings.Lookup(73991))
            {
                return;
            }

            if (updated.InTrash)
            {
                return;
            }

            // _recipe is set directly, bypassing the Recipe setter, so the view does not scroll to
            // the top and only the changed parts below are reloaded.
            _recipe = updated;

            if (old.OnFavorites != updated.OnFavorites)
            {
                LoadFavoritesState();
            }

            // Ingredients text depends on scale and servings too, so a change in any of the three
            // rebuilds the scale text and the ingredients page.
            if (old.Ingredients != updated.Ingredients || old.Scale != updated.Scale || old.Servings != updated.Servings)
            {
                LoadScaleText();
                LoadIngredientsWebView();
            }

            if (old.Directions != updated.Directions || old.Notes != updated.Notes || old.Description != updated.Description)
            {
                LoadDirectionsWebView();
            }

            // Header text is always refreshed, since fields like name, rating or times are not
            // compared.
            LoadRecipeText();

            if (old.PhotoHash != updated.PhotoHash)
            {
                LoadPhotosFromList(false);
            }
        }

        private void ScaleIngredientsRecipe(string newScale)
        {
            var scale = Fraction.ParseWithParser(newScale);

            // Unparsable or zero input falls back to 1; for example "0" stores "1/1".
            if (scale == null || scale.ToDouble() == 0)
            {
                scale = new Fraction(BigInteger.One);
            }

            // Stored as numerator/denominator text, then persisted and broadcast; the broadcast
            // also reaches this view's Action_Message_Recipe.
            Recipe.Scale = $"{scale.Numerator}/{scale.Denominator}";
            Stores.MealGroupService.SetRecipeHash(Recipe);
            LoadScaleText();
            LoadIngredientsWebView();
            LoadRecipeText();
            MessageBus.Instance.Publish(new ItemAssignment(Recipe, ListKind.Custom, true), typeof(Recipe));
        }

        public void ConvertIngredients(ImportMode? conversion)
        {
            // The conversion lives only in _viewState, not on the recipe, and an unchanged value
            // returns early without reloading.
            if (_viewState.Kind == conversion)
            {
                return;
            }

            _viewState.Kind = conversion;
            LoadScaleText();
            LoadIngredientsWebView();
        }

        private void UpdateFontSizes()
        {
            // Sizes are offsets from the configured font's line height: a height of 16 gives 19
            // for the name, 17 for the ingredients header and 14 for the rest.
            var size = (float)FontFamilyExtensions.GetLineHeight(FontFamilyExtensions.FromName(AppSettings2.FontSize2));

            NameText.FontSize = size + 3f;
            CategoriesText.FontSize = size - 2f;
            SourceText.FontSize = size - 2f;
            PrepBlock.FontSize = size - 2f;
            CookBlock.FontSize = size - 2f;
            TotalBlock.FontSize = size - 2f;
            ServingsBlock.FontSize = size - 2f;
            DifficultyBlock.FontSize = size - 2f;
            LastPreparedBlock.FontSize = size - 2f;
            IngredientsHeader.FontSize = size + 1f;
        }

        private void Action_Back_Button_Click(object sender, RoutedEventArgs e)
        {
            // Unsubscribes before the host hides the detail view.
            CleanUpMessaging();
            ParentHost.HideDetailView();
        }

        private void Action_Edit_Button_Click(object sender, RoutedEventArgs e)
        {
            ParentHost.ShowRecipeEditPanel(new RecipeEditor(Recipe), false);
        }

        private void Action_Image_Click(object sender, MouseButtonEventArgs e)
        {
            // With photos, the host panel opens on the photo whose FileName equals PhotoLarge, or
            // with null when none matches; without photos, a parseable ImageUrl opens in a
            // separate non-modal window.
            if (_photos.Count > 0)
            {
                Photo photo = null;
                var photoName = Recipe.PhotoLarge;

                if (photoName != null)
                {
                    photo = _photos.Find(p => p.FileName == photoName);
                }

                ParentHost.ShowLoadingPanel(photo);
                return;
            }

            var imageUri = AlbumViewModel.ParseUri(Recipe.ImageUrl);

            if (imageUri != null)
            {
                new LinkedImageWindow { ImageUri = imageUri, Owner = Window.GetWindow(this) }.Show();
            }
        }

        private void Action_Grocers_Button_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ChooseIngredientsDialog
            {
                Recipes = new List<Recipe> { Recipe },
                Owner = Window.GetWindow(this)
            };
            ModalWindow = dialog;

            dialog.ShowDialog();
            ModalWindow = null;
        }

        private void Action_Meal_Button_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new EditMealDialog(global::Paprika.Shared.Models.Meal.MType.Recipe);
            dialog.Recipe = Recipe;
            dialog.Owner = Window.GetWindow(this);
            ModalWindow = dialog;
            dialog.ShowDialog();
            ModalWindow = null;
        }

        private void Action_Favorite_Button_Click(object sender, RoutedEventArgs e)
        {
            // Toggles, persists and then broadcasts, so the icons are updated here before any
            // listener runs.
            Recipe.OnFavorites = !Recipe.OnFavorites;

            Stores.MealGroupService.SetRecipeMadeIt(Recipe);

            LoadFavoritesState();

            MessageBus.Instance.Publish(new ItemAssignment(Recipe, ListKind.Custom, true), typeof(Recipe));
        }

        private void Action_PrintMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Print();
        }

        private void Action_ShareMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Share, export and duplicate each go through PhotoImporter.RunImport with this recipe
            // and the callback for that action.
            PhotoImporter.RunImport(new List<Recipe> { Recipe }, ShareByEmail, Window.GetWindow(this));
        }

        private void Action_TrashMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Recipe.InTrash = true;
            Stores.MealGroupService.SetRecipeRead(Recipe);
            // Published as Pantry kind, which Action_Message_Recipe in this view does not treat as
            // an edit.
            MessageBus.Instance.Publish(new ItemAssignment(Recipe, ListKind.Pantry, true), typeof(Recipe));
        }

        private void Action_ExportMenuItem_Click(object sender, RoutedEventArgs e)
        {
            PhotoImporter.RunImport(new List<Recipe> { Recipe }, ShowExportDialog, Window.GetWindow(this));
        }

        private void Action_PinMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (Recipe.IsPinned)
            {
                PinManager.Instance.Unpin(Recipe);
                return;
            }

            // Pinning starts from a new, empty PinInfo.
            PinManager.Instance.Pin(Recipe, new PinInfo());
        }

        private void Action_DuplicateMenuItem_Click(object sender, RoutedEventArgs e)
        {
            PhotoImporter.RunImport(new List<Recipe> { Recipe }, DuplicateRecipe, Window.GetWindow(this));
        }

        private void Action_ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // The label is set each time the menu opens, so it follows the current pin state.
            PinContextMenuItem.Header = Recipe.IsPinned ? Strings.UnpinRecipe : Strings.PinRecipe;
        }

        private void Action_Message_FontSizeChanged(KeyHolder message)
        {
            // After a FontSize settings change, both pages are rebuilt, then the native header
            // sizes.
            LoadIngredientsWebView();
            LoadDirectionsWebView();
            UpdateFontSizes();
        }

        private void RecipeIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (Visibility == Visibility.Visible)
            {
                Focus();
            }
        }

        public void Print()
        {
            // Opening is deferred through the dispatcher, so Print returns before the dialog
            // appears; the dialog gets the current conversion kind.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var dialog = new PrintRecipeDialog();
                dialog.Conversion = _viewState.Kind;
                dialog.Recipes = new List<Recipe> { Recipe };
                dialog.Owner = Window.GetWindow(this);
                ModalWindow = dialog;
                dialog.ShowDialog();
                ModalWindow = null;
            }));
        }

        private void ShareByEmail()
        {
            // Rendering runs on a worker thread; sending the mail and any error message are posted
            // back to the dispatcher.
            Task.Run(() => SendShareEmail());
        }

        private void SendShareEmail()
        {
            try
            {
                var subject = Recipe.DisplayName;
                // The render options are fixed values: email alignment, a fixed font choice and
                // 0.10 spacing.
                var options = new AppSettings();
                options.Alignment = ShareMethod.Email;
                options.Font = MealSlot.Dinner;
                options.Spacing = 0.10m;
                var html = RecipeExporter.RenderRecipeList(new long[] { Recipe.Id }, options);
                var attachment = new RecipeExport(Recipe);
                Dispatcher.BeginInvoke(new Action(() => MailSender.Send(subject, html, attachment)));
            }
            catch (Exception ex)
            {
                // Any failure is logged and shown through the dispatcher instead of escaping the
                // worker task.
                global::Recipes.TraceLog.LogError(ex.Message);
                Dispatcher.BeginInvoke(new Action(() => this.ShowMessage(ex.Message, null)));
            }
        }

        private void ShowExportDialog()
        {
            var dialog = new ExportRecipesDialog();
            dialog.Owner = Window.GetWindow(this);
            dialog.ExportType = global::Recipes.ItemFlag.On;
            dialog.Recipes = new List<Recipe> { Recipe };
            ModalWindow = dialog;
            dialog.ShowDialog();
            ModalWindow = null;
        }

        private void DuplicateRecipe()
        {
            // The copy opens in the same edit panel the Edit button uses, built with
            // RecipeEditor.CreateCopy instead of a plain editor.
            ParentHost.ShowRecipeEditPanel(RecipeEditor.CreateCopy(Recipe), false);
        }
    }
}
