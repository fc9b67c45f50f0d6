/*
 * Declares the callbacks a recipe web view makes to its host: page loaded, recipe-link, image,
 * timer and browser-link clicks, and changed ingredient or direction selections.
 */
using Paprika.Shared.Models;
using Paprika.Windows.Recipes;

namespace Paprika.Chrome
{
    public interface IRecipeWebView
    {
        void WebViewLoaded(global::Recipes.RecipeWebView webView);
        void RecipeLinkClicked(string recipeLink);
        void ImageClicked(string uid);
        void TimerClicked(string time, double x, double y);
        void LinkClicked(string browserUrl);
        void SelectedIngredientsChanged(string newIngredients);
        void SelectedDirectionChanged(int newDirection);
    }
}
