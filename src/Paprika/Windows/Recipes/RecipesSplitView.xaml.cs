using System.ComponentModel;
using System.Windows;
using Paprika.Windows.Base;
using Recipes;

namespace Paprika.Windows.Recipes
{
   /// <summary>
   /// Interaction logic for RecipesSplitView.xaml
   /// </summary>
   public partial class RecipesSplitView: BaseControl
   {
      /// <summary>
      /// Constructor.
      /// </summary>
      public RecipesSplitView()
      {
         InitializeComponent();
      }

      /// <summary>
      /// The window is loaded, add the category selected event handler into the view.
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      protected override void ControlLoaded(
         object sender,
         RoutedEventArgs e)
      {
         // Runs the base handling first, before this view adds its own steps.
         base.ControlLoaded(
            sender,
            e);
         // Choosing a category in the tree calls RecipesView.CategorySelected, which is how the
         // list gets filtered. This is wired in Loaded, where both named child views from the XAML
         // already exist.
         CategoriesView.CategoryTreeView.CategorySelected += RecipesView.CategorySelected;
         // Restores the SplitView layout saved by WindowClosing under this key.
         LayoutStateManager.Instance.RestoreColumnWidths(
            LayoutStateManager.Key.RecipesSplitViewState,
            SplitView);
      }

      /// <summary>
      /// The window is closing. Save the split view state.
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      protected override void WindowClosing(
         object sender,
         CancelEventArgs e)
      {
         base.WindowClosing(
            sender,
            e);
         // Saves under the same key that ControlLoaded reads, so the layout restored on the next
         // open is the one left here; the two keys must stay identical.
         LayoutStateManager.Instance.SaveColumnWidths(
            LayoutStateManager.Key.RecipesSplitViewState,
            SplitView);
      }
   }
}
