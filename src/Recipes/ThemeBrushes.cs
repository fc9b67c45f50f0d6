/*
 * Turns color strings into brushes and looks up brushes in application resources. It falls back to
 * black on empty input, parse errors or missing resources. The six named brushes are resolved
 * once, when the class is first used, so later changes to the resources do not reach them.
 */
using System.Windows;
using System.Windows.Media;

namespace Recipes
{
    /// <summary>
    /// WPFで使うブラシや色の定義　ユーティリティ
    /// </summary>
    public class ThemeBrushes
    {
        public static BrushConverter brushConverter = new BrushConverter();

        /// <summary>
        /// 色を取得する
        /// </summary>
        public static SolidColorBrush ParseBrush(string color)
        {
            if (string.IsNullOrEmpty(color))
                return Brushes.Black;

            // The prefix is added only when it is missing, so inputs with and without it parse the
            // same way.
            if (!color.StartsWith(ResourceStrings.Lookup(118383)))
                color = ResourceStrings.Lookup(118383) + color;

            try
            {
                return brushConverter.ConvertFrom(color) as SolidColorBrush;
            }
            catch
            {
                // Any conversion error gives black instead of an exception.
                return Brushes.Black;
            }
        }

        public static bool AreColorsEqual(string first, string second)
        {
            if (first == null || second == null)
                return false;

            // #が付いてなければつける
            if (!first.StartsWith(ResourceStrings.Lookup(118278)))
                first = ResourceStrings.Lookup(118278) + first;

            if (!second.StartsWith(ResourceStrings.Lookup(118278)))
                second = ResourceStrings.Lookup(118278) + second;

            // 小文字で統一して比較
            first = first.ToLower();
            second = second.ToLower();

            return first == second;
        }

        /// <summary>
        /// app.xaml内のリソース色を取得
        /// </summary>
        public static SolidColorBrush FindBrush(string key)
        {
            // Black is returned when there is no current application, or when the key is missing
            // or names something other than a SolidColorBrush.
            return Application.Current?.TryFindResource(key) is SolidColorBrush result ? result : Brushes.Black;
        }

        /// <summary>
        /// Static initializers run in declaration order after brushConverter. Each one calls
        /// FindBrush against whatever resources exist at that moment.
        /// </summary>
        public static SolidColorBrush PrimaryBrush = FindBrush(ResourceStrings.Lookup(118313));

        public static SolidColorBrush SecondaryBrush = FindBrush(ResourceStrings.Lookup(117620));

        public static SolidColorBrush TertiaryBrush = FindBrush(ResourceStrings.Lookup(117600));

        public static SolidColorBrush BorderBrush = FindBrush(ResourceStrings.Lookup(117522));

        public static SolidColorBrush TextBrush = FindBrush(ResourceStrings.Lookup(117509));

        public static SolidColorBrush BackgroundBrush = FindBrush(ResourceStrings.Lookup(117554));
    }
}
