/*
 * Shows a recipe's thumbnail. When the image service returns a source bitmap, the bitmap fills the
 * frame; otherwise a dimmed fork-and-spoon icon stands in, sized to a quarter of the control's
 * width. The Recipe dependency property copies its value into a plain field and redraws only once
 * the control is loaded. ControlLoaded handles the first draw.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Recipe = Recipes.Recipe4;
using Paprika.Windows.Converters;

namespace Paprika.Windows.Photos
{
    public partial class ThumbnailView : Paprika.Windows.Base.BaseControl
    {
        private Recipe _recipe = null;

        public static readonly DependencyProperty RecipeProperty = DependencyProperty.Register(nameof(Recipe), typeof(Recipe), typeof(ThumbnailView),
            new PropertyMetadata(null, OnRecipeChanged));
        /// <summary>
        /// Static, so the icon is converted once and shared by every thumbnail.
        /// </summary>
        private static ImageSource _iconImage = null;
        private SolidColorBrush AccentBrush
        {
            get { return (SolidColorBrush)Application.Current.FindResource("PaprikaBeige"); }
        }

        private static void OnRecipeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ThumbnailView control = d as ThumbnailView;
            control.Recipe = e.NewValue as Recipe;
            // Before loading, ActualWidth has not been measured and the icon size would fall to
            // its minimum, so the first draw waits for ControlLoaded.
            if (control.IsLoaded)
            {
                control.UpdateImage();
            }
        }

        public Recipe Recipe
        {
            get { return _recipe; }
            set { _recipe = value; }
        }

        public ThumbnailView()
        {
            InitializeComponent();
        }

        protected override void ControlLoaded(object sender, RoutedEventArgs e)
        {
            base.ControlLoaded(sender, e);
            UpdateImage();
        }

        private void UpdateImage()
        {
            var image = global::Recipes.ImageService.Instance.LoadSourceBitmap(Recipe, false);
            if (image != null)
            {
                var source = image;
                // NaN clears any fixed size left over from the icon branch, so the photo sizes to
                // the layout again.
                Image.Width = double.NaN;
                Image.Height = double.NaN;
                Image.Stretch = Stretch.UniformToFill;
                Image.StretchDirection = StretchDirection.DownOnly;
                Image.Source = source;
                Image.Opacity = 1;
            }
            else
            {
                string icon = "images/Icons/dark-fork-spoon.svg";
                var accentColor = (SolidColorBrush)Application.Current.FindResource("PaprikaBeige");
                IconConverter ic = new IconConverter();
                if (_iconImage == null)
                {
                    // The accent brush is passed as the converter parameter. Because the result is
                    // cached statically, the brush in effect at the first conversion is the one
                    // every thumbnail keeps.
                    _iconImage = (ImageSource)ic.Convert(icon, null, accentColor, null);
                }
                Image.Source = _iconImage;
                // For example, a 200-wide control gives a 50 by 50 icon. Any control up to 56 wide
                // gets the 14 minimum.
                double width = Math.Round(ActualWidth * 0.25);
                width = Math.Max(width, 14);
                Image.Width = width;
                Image.Height = width;
                Image.Stretch = Stretch.Uniform;
                Image.StretchDirection = StretchDirection.Both;
                Image.Opacity = 0.6;
            }
        }
    }
}
