namespace Recipes;

internal class AppConstants
{
    /// <summary>
    /// Application name, fixed at compile time.
    /// </summary>
    public const string ApplicationName = "Paprika";
}
