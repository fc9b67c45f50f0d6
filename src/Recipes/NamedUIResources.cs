namespace Recipes
{
  /// <summary>
  /// Automation ids of the category tree's menu items and tree.
  /// </summary>
  internal static class NamedUIResources
  {
    public const string DeleteCategoryTooltip = nameof(DeleteCategoryTooltip);
    public const string RenameCategoryTooltip = nameof(RenameCategoryTooltip);
    public const string AddCategoryTooltip = nameof(AddCategoryTooltip);
    public const string MoveCategoryUpTooltip = nameof(MoveCategoryUpTooltip);
    public const string MoveCategoryDownTooltip = nameof(MoveCategoryDownTooltip);
    public const string TreeCategoriesTooltip = nameof(TreeCategoriesTooltip);
  }

  /// <summary>
  /// Automation ids of the cookbook menu's buttons and drop-down.
  /// </summary>
  internal static class DesignStrings
  {
    public const string StyleCookbooksButton = nameof(StyleCookbooksButton);
    public const string StyleNextUnratedButton = nameof(StyleNextUnratedButton);
    public const string StyleActiveCookbookDropDown = nameof(StyleActiveCookbookDropDown);
  }
}
