namespace Paprika.Windows
{
    /// <summary>
    /// Text helpers of the other version's screens.
    /// </summary>
    public static class StringUtility
    {
        /// <summary>
        /// A field label: the text followed by a colon; null stays null.
        /// </summary>
        public static string ToLabel(string text) => text == null ? null : text + ":";
    }
}
