/*
 * Maps a DensityMode to a display string: Comfortable and Compact each get their own Strings
 * entry, and any other value returns null.
 */
namespace Recipes
{
    public static class ExportFormatExtensions2
    {
        public static string GetTitle(this DensityMode mode)
        {
            switch (mode)
            {
                case DensityMode.Comfortable: return Strings.MissingFieldText;
                case DensityMode.Compact: return Strings.UnknownErrorText;
            }

            return null;
        }
    }
}
