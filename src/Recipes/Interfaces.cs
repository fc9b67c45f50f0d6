/*
 * Declares contracts between recipe features: rendering a document to HTML or text, a settable
 * order flag, grocery and aisle data, user alerts, queue state, edit outcomes, web view callbacks
 * and step descriptors. These contracts hold no code of their own; most are public, and the
 * renderer is internal to the assembly.
 */
using System.Collections.Generic;

namespace Recipes
{
  internal interface IRecipeRenderer
  {
    string RenderHtml( DocumentRenderer document, bool for_print );

    string RenderText( DocumentRenderer document );
  }

  public interface IOrderable
  {
    long OrderFlag { get; set; }
  }

  public interface IGroceryItem
  {
    string Ingredient { get; }

    string Quantity { get; }

    string AisleTitle { get; }

    string AisleName { get; }

    string AisleUid { get; }

    long AisleOrderFlag { get; }
  }

  public interface IUserNotifier
  {
    void ShowPremiumRequired();

    void ShowAlert( string title, string message );

    void ShowError( string message );
  }

  public interface IOrderingState
  {
    List<QueueItem> Queue { get; set; }

    List<string> ReportedConversions { get; set; }
  }

  public interface IEditRecipeListener
  {
    /// <summary>
    /// Saved and collapsed hand back the editor, while canceled passes nothing.
    /// </summary>
    void EditRecipeSaved( RecipeEditor info );

    void EditRecipeCanceled();

    void EditRecipeCollapsed( RecipeEditor info );
  }

  public interface IWebViewBridge
  {
    void WebViewLoaded( RecipeWebView web_view );

    void WebViewFailed( RecipeWebView web_view, string error );

    void SelectedIngredientsChanged( string ingredients );

    void SelectedDirectionChanged( int index );

    void ImageClicked( string url );

    void RecipeLinkClicked( string url );

    void LinkClicked( string url );

    /// <summary>
    /// The timer's length arrives as separate minutes and seconds, both doubles, along with its
    /// name.
    /// </summary>
    void TimerClicked( string name, double minutes, double seconds );
  }

  public interface IStepDescriptor
  {
    string TypeUid { get; }

    bool StartsRun { get; set; }
  }
}
