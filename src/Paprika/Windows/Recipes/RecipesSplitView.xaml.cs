using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using Paprika.Recipe;
using Paprika.Windows.Browse;
using Paprika.Windows.Base;
using Paprika.Windows.Categories;
using Paprika.Windows.Options;
using Telerik.Windows.Controls;
using Paprika.Mail;
using Paprika.Repository;
using Paprika.Windows.Mail;
using Paprika.Entity;
using Telerik.Windows;
using Paprika.Windows.MealPlanning;
using Paprika.Print;
using Paprika.Microsoft.OneDrive;
using Paprika.RecipeEntity;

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
         CategoriesView.CategoryTreeView.CategorySelectedEvent += RecipesView.CategorySelected;
         // Restores the SplitView layout saved by WindowClosing under this key.
         Config.PaprikaWindowState.WindowState(
            Config.Key.RecipesSplitViewState,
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
         Config.PaprikaWindowState.WindowSize(
            Config.Key.RecipesSplitViewState,
            SplitView);
      }
   }
}
