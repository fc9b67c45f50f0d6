/*
 * Plain data holder with four mutable properties. The names of two properties differ from their
 * fields: View reads and writes quality, and IsHome reads and writes isSelected.
 */
namespace Recipes
{
    /// <summary>Describes an item with its name, image quality and icon.</summary>
    public class ItemInfo
    {
        private string name;

        private ImageQuality quality;

        private bool isSelected;

        private string icon;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// View is backed by the quality field.
        /// </summary>
        public ImageQuality View
        {
            get { return quality; }
            set { quality = value; }
        }

        /// <summary>
        /// IsHome is backed by the isSelected field.
        /// </summary>
        public bool IsHome
        {
            get { return isSelected; }
            set { isSelected = value; }
        }

        public string Icon
        {
            get { return icon; }
            set { icon = value; }
        }
    }
}
