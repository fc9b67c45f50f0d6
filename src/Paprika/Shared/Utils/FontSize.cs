/*
 * Five font sizes with explicit values 0 to 4, smallest first.
 */
namespace Paprika.Shared.Utils
{
    /// <summary>Supported font sizes.</summary>
    public enum FontSize
    {
        Tiny = 0,

        Small = 1,

        Medium = 2,

        Large = 3,

        ExtraLarge = 4
    }
}
