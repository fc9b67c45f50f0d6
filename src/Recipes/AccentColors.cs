/*
 * Holds accent color constants, each a '#' followed by six hex digits; as public const strings
 * their values are compiled into every caller, so a change needs those callers rebuilt.
 */
namespace Recipes
{
  public static class AccentColors
  {
    public const string Blue = "#4990E2";
    public const string Red = "#E3051A";
    public const string Purple = "#8F5CD9";
    public const string Orange = "#F08A24";
    public const string Green = "#33A854";
    public const string Olive = "#7DB342";
    public const string Teal = "#1FA399";
    public const string Cyan = "#1AA3D9";
    public const string Brown = "#C77D3B";
    public const string Pink = "#D9529E";
    public const string Indigo = "#5C6BE0";
    public const string Slate = "#858C99";
    public const string Azure = "#338CF2";
    public const string Gray = "#8C8C8C";
  }
}
