/*
 * A Grid that stacks a root control and up to four overlay panels as children: a recipe detail
 * view, a recipe edit page, a photo detail view and a photo editor. Only one is visible at a time,
 * chosen by a fixed priority. Each Show/Hide pair adds or removes its panel, attaches or detaches
 * its event handlers, and then recomputes the visible child. _currentRecipe records which recipe
 * the open panels are about, so repeat requests are skipped and bus messages can close the view. A
 * detail view is built ahead of time when the application is idle and is parked again on close, so
 * it can be reused rather than rebuilt.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Recipes
{
    public class RecipeEditHost : System.Windows.Controls.Grid, IPrintable
    {
        /// <summary>
        /// Told when an edit is saved, cancelled or collapsed, before the panel that raised the
        /// event is closed.
        /// </summary>
        public IEditRecipeListener Listener;
        private RecipeEditPage _recipeEditPage;
        private RecipeDetailView _detailView;
        private PhotoDetailView _photoDetailView;
        private PhotoEditorView _photoEditor;
        public System.Windows.Controls.Control RootContent;
        private Recipe4 _currentRecipe;
        /// <summary>
        /// Set only by the detail view's WebViewReady event; until then the root content stays
        /// visible even though _detailView exists.
        /// </summary>
        private bool _detailViewReady;
        /// <summary>
        /// A detail view that is in Children but not in use, either built on idle or parked by
        /// HideDetailView(true).
        /// </summary>
        private RecipeDetailView _preloadedDetailView;

        public RecipeEditHost(System.Windows.Controls.Control content)
        {
            RootContent = content;
            Children.Add(RootContent);
            SubscribeToAssignments();
            Loaded += new RoutedEventHandler(OnLoaded);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Detached at once, so the preload is queued only on the first load.
            Loaded -= new RoutedEventHandler(OnLoaded);
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(PreloadDetailView));
        }

        private void PreloadDetailView()
        {
            // Skipped when a detail view is already in use or parked.
            if (_detailView != null || _preloadedDetailView != null)
                return;
            using (ProfileScope scope = Profiler.Begin2(ResourceStrings.Lookup(70820), null))
            {
                _preloadedDetailView = new RecipeDetailView();
                Children.Add(_preloadedDetailView);
                UpdateVisibleControl();
            }
        }

        private void UpdateVisibleControl()
        {
            UIElement visibleControl;
            // Priority, highest first: photo editor, photo detail view, edit page, ready detail
            // view, root content. For example, with the edit page open over a ready detail view,
            // the edit page is shown and the detail view is hidden.
            if (_photoEditor != null)
                visibleControl = _photoEditor;
            else if (_photoDetailView != null)
                visibleControl = _photoDetailView;
            else if (_recipeEditPage != null)
                visibleControl = _recipeEditPage;
            else if (_detailView != null && _detailViewReady)
                visibleControl = _detailView;
            else
                visibleControl = RootContent;

            // Every other child, including a parked detail view, stays in the tree but is marked
            // Hidden.
            foreach (UIElement child in Children)
            {
                child.Visibility = child == visibleControl
                    ? Visibility.Visible
                    : Visibility.Hidden;
            }
        }

        public async void ApplyRecipeAsync(Recipe4 recipe)
        {
            // Returns when the recipe is already shown or is in the trash; a null current recipe
            // never matches by Id.
            if (recipe.Id == _currentRecipe?.Id || recipe.InTrash)
                return;
            HideLoadingPanel();
            // Either open editor can stop the switch. If the user declines to confirm or save, the
            // current recipe stays shown.
            if (_photoEditor != null && !await _photoEditor.EditController.ConfirmAndSaveAsync())
                return;
            if (_recipeEditPage != null && !await _recipeEditPage.ConfirmAndSaveAsync())
                return;
            if (_detailView == null)
            {
                // A parked view whose web view has failed is thrown away rather than reused.
                if (_preloadedDetailView?.HasWebViewFailed ?? false)
                {
                    Children.Remove(_preloadedDetailView);
                    _preloadedDetailView = null;
                }
                if (_preloadedDetailView != null)
                {
                    _detailView = _preloadedDetailView;
                    _preloadedDetailView = null;
                }
                else
                {
                    _detailView = new RecipeDetailView();
                    Children.Add(_detailView);
                }
                // The reused or new view stays hidden behind the root content until it raises
                // WebViewReady.
                _detailViewReady = false;
                _detailView.WebViewReady += new Action(OnDetailViewReady);
                _detailView.WebViewError += new Action<string>(OnDetailViewError);
                UpdateVisibleControl();
            }
            _detailView.Recipe = recipe;
            // Read back from the view rather than taken from the argument.
            _currentRecipe = _detailView.Recipe;
        }

        private void SubscribeToAssignments()
        {
            // Only assignments of Recipe4 items are delivered here.
            MessageBus.Instance.Subscribe<ItemAssignment>(new Action<ItemAssignment>(OnItemAssigned), typeof(Recipe4));
        }

        private void OnItemAssigned(ItemAssignment assignment)
        {
            if (_currentRecipe == null)
                return;
            Recipe4 recipe = assignment.Target as Recipe4;
            // Recipes are matched by Uid. Nothing happens when no recipe is shown or the target is
            // a different one.
            if (recipe == null || recipe.Uid != _currentRecipe.Uid)
                return;
            bool close = false;
            // A Pantry assignment always closes the view. A Custom one closes it only when the
            // recipe is in the trash. Any other kind leaves it open.
            switch (assignment.Kind)
            {
                case ListKind.Pantry:
                    close = true;
                    break;
                case ListKind.Custom:
                    close = recipe.InTrash;
                    break;
            }
            if (close)
            {
                ResetView();
            }
        }

        /// <summary>
        /// Closes every panel over the root content, as when the shown recipe goes away.
        /// </summary>
        public void ResetView()
        {
            HideLoadingPanel();
            // Both documents are marked dirty before their panels are hidden, because hiding sets
            // the fields to null.
            _photoEditor?.EditController.Document?.MarkCookbookDirty();
            HideEditorPanel();
            _recipeEditPage?.Document?.MarkCookbookDirty();
            HideRecipeEditPanel();
            // The detail view is parked for reuse, not removed.
            HideDetailView();
        }

        public void HideDetailView()
        {
            HideDetailView(true);
        }

        private void HideDetailView(bool keepForReuse)
        {
            if (_detailView == null)
                return;
            // Handlers are detached before the view is parked, so a parked view cannot change
            // _detailViewReady or trigger another hide.
            _currentRecipe = null;
            _detailView.WebViewReady -= new Action(OnDetailViewReady);
            _detailView.WebViewError -= new Action<string>(OnDetailViewError);
            if (keepForReuse)
            {
                // A parked view stays in Children as the preloaded view, and UpdateVisibleControl
                // hides it.
                _detailView.Deactivate();
                _preloadedDetailView = _detailView;
            }
            else
            {
                Children.Remove(_detailView);
            }
            _detailView = null;
            _detailViewReady = false;
            UpdateVisibleControl();
        }

        public void ShowRecipeEditPanel(RecipeEditor document = null, bool isEditable = false)
        {
            // Only one edit page can be open. A second call is ignored, even with a different
            // document.
            if (_recipeEditPage != null)
                return;
            // A null document leaves no current recipe.
            _currentRecipe = document != null ? document.Data : null;
            _recipeEditPage = new RecipeEditPage(document);
            _recipeEditPage.IsEditable = isEditable;
            Children.Add(_recipeEditPage);
            ((RecipeEditor2)_recipeEditPage).RecipeChanged += new EventHandler<RecipeEditor>(OnEditSaved);
            // Handlers attached here are removed in HideRecipeEditPanel. Removal works with new
            // delegate instances because delegates with the same method and target compare equal.
            _recipeEditPage.ChangesReverted += new EventHandler(OnEditCanceled);
            _recipeEditPage.RecipeChanged += new EventHandler<RecipeEditor>(OnEditCollapsed);
            UpdateVisibleControl();
        }

        public void HideRecipeEditPanel()
        {
            if (_recipeEditPage == null)
                return;
            ((RecipeEditor2)_recipeEditPage).RecipeChanged -= new EventHandler<RecipeEditor>(OnEditSaved);
            _recipeEditPage.ChangesReverted -= new EventHandler(OnEditCanceled);
            _recipeEditPage.RecipeChanged -= new EventHandler<RecipeEditor>(OnEditCollapsed);
            Children.Remove(_recipeEditPage);
            _recipeEditPage = null;
            // When a detail view is still open, it keeps its recipe as the current one.
            if (_detailView == null)
                _currentRecipe = null;
            UpdateVisibleControl();
        }

        public void ShowEditorPanel(AlbumViewModel album = null, bool isNew = false)
        {
            if (_photoEditor != null) return;
            // A null album does nothing, so the default parameter value never opens an editor.
            if (album == null) return;
            _currentRecipe = album?.Source?.Data;
            _photoEditor = new PhotoEditorView(album, isNew);
            Children.Add(_photoEditor);
            _photoEditor.EditController.RecipeChanged += new System.EventHandler<RecipeEditor>(OnEditSaved);
            _photoEditor.EditController.ChangesReverted += new System.EventHandler(OnEditCanceled);
            UpdateVisibleControl();
        }

        public void EditRecipe(Recipe4 recipe, RecipePhoto photo)
        {
            if (recipe == null || _photoEditor != null)
                return;
            HideLoadingPanel();
            AlbumViewModel album = new AlbumViewModel(new RecipeEditor(recipe));
            // Picks the photo whose Uid matches. When none matches, it falls back to the first
            // photo, or to null when the album has none.
            album.SelectedPhoto = album.Photos.FirstOrDefault(m => m.Info.Uid == photo?.Uid) ??
                                  album.Photos.FirstOrDefault();
            this.ShowEditorPanel(album, true);
        }

        public void HideEditorPanel()
        {
            if (_photoEditor == null)
                return;
            _photoEditor.EditController.RecipeChanged -= new System.EventHandler<RecipeEditor>(OnEditSaved);
            _photoEditor.EditController.ChangesReverted -= new System.EventHandler(OnEditCanceled);
            this.Children.Remove(_photoEditor);
            _photoEditor = null;
            // Falls back to the edit page's recipe, then to the detail view's, then to null.
            _currentRecipe = _recipeEditPage?.Document?.Data ?? _detailView?.Recipe;
            UpdateVisibleControl();
        }

        public void ShowLoadingPanel(RecipePhoto photo = null)
        {
            if (_photoDetailView != null)
                return;
            // Built from whatever recipe is current at this moment, which may be null.
            _photoDetailView = new PhotoDetailView(_currentRecipe, photo);
            Children.Add(_photoDetailView);
            _photoDetailView.ActionRequested += new EventHandler(OnPhotoDetailActionRequested);
            UpdateVisibleControl();
        }

        public void HideLoadingPanel()
        {
            if (_photoDetailView == null)
                return;
            _photoDetailView.ActionRequested -= new EventHandler(OnPhotoDetailActionRequested);
            Children.Remove(_photoDetailView);
            _photoDetailView = null;
            UpdateVisibleControl();
        }

        /// <summary>
        /// Any action requested by the photo detail view simply closes it.
        /// </summary>
        private void OnPhotoDetailActionRequested(object sender, EventArgs e)
        {
            HideLoadingPanel();
        }

        private void OnDetailViewReady()
        {
            _detailViewReady = true;
            UpdateVisibleControl();
        }

        private void OnDetailViewError(string message)
        {
            // On a web view error the view is removed outright instead of being parked, so the
            // next ApplyRecipeAsync builds a fresh one.
            HideDetailView(false);
            UIElementExtensions.ShowMessage(this, Strings.BetaText, Strings.TermsText);
        }

        private void OnEditCanceled(object sender, EventArgs e)
        {
            // The listener is told first. Then only the topmost editor is closed: the photo editor
            // if it is open, otherwise the edit page.
            Listener?.EditRecipeCanceled();
            if (_photoEditor != null)
            {
                HideEditorPanel();
                return;
            }
            HideRecipeEditPanel();
        }

        private void OnEditSaved(object sender, RecipeEditor info)
        {
            Listener?.EditRecipeSaved(info);
            if (_photoEditor != null)
            {
                HideEditorPanel();
                return;
            }
            HideRecipeEditPanel();
        }

        private void OnEditCollapsed(object sender, RecipeEditor info)
        {
            // Raised only by the edit page, so the photo editor is never closed here.
            Listener?.EditRecipeCollapsed(info);
            HideRecipeEditPanel();
        }

        private bool IsDetailViewActive
        {
            get
            {
                // True when a detail view exists and no panel covers it, whether or not its web
                // view is ready yet.
                return _detailView != null && _recipeEditPage == null && _photoDetailView == null && _photoEditor == null;
            }
        }

        public bool CanPrint
        {
            get
            {
                // Printing uses the detail view when it is in front; otherwise the decision is
                // passed to the root content, if it is printable.
                if (IsDetailViewActive)
                    return true;
                IPrintable printable = RootContent as IPrintable;
                return printable != null && printable.CanPrint;
            }
        }

        public void Print()
        {
            if (IsDetailViewActive)
            {
                // Only starts the detail view's category picker and returns without waiting for
                // it.
                _detailView.ShowCategoryPickerAsync();
                return;
            }
            // When neither applies, nothing is printed.
            if (RootContent is IPrintable somePrinter)
                somePrinter.Print();
        }
    }
}
