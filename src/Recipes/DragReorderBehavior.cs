/*
 * Draws a row of five star glyphs, previews a rating while the pointer moves over them, and sets
 * Value on left-button release. ValueChanged is raised only when the value actually changes.
 * OnRender picks each star's image from hoverValue while hovering and from Value otherwise. The
 * mouse handlers update hoverValue and call InvalidateVisual, and clicks go through SetRating. The
 * glyph images are static, so the resources found by the first instance to render are shared by
 * every instance. A nested automation peer exposes the rating through the UI Automation Value
 * pattern, and its writes use the same SetRating path as clicks.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls;

namespace Recipes
{
    // Star rating control: displays 5 star images and handles hover/click
    // to set a Value. The star images are loaded once and cached.
    public class DragReorderBehavior : FrameworkElement
    {
        /// <summary>
        /// Number of stars, and also the upper clamp for hover, clicks and automation writes.
        /// </summary>
        public const int MaxRating = 5;

        private const double GlyphSize = 16;
        private const double Padding = 1;
        /// <summary>
        /// One star cell is the 16-unit glyph plus 1 unit of padding on each side, so star i
        /// occupies X from i*18 to i*18+18.
        /// </summary>
        private const double StarWidth = 18;

        // Dependency property for the rating value (0..5)
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double), typeof(DragReorderBehavior),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Setting Value directly redraws through AffectsRender but does not raise ValueChanged;
        /// only SetRating raises it.
        /// </summary>
        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        // Dependency property for read-only state
        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(DragReorderBehavior),
                new FrameworkPropertyMetadata(true, OnIsReadOnlyChanged));

        /// <summary>
        /// Defaults to true, so mouse input is ignored and automation writes are rejected until a
        /// consumer sets it to false.
        /// </summary>
        public bool IsReadOnly
        {
            get => (bool)GetValue(IsReadOnlyProperty);
            set => SetValue(IsReadOnlyProperty, value);
        }

        // Routed event for rating changes
        public static readonly RoutedEvent ValueChangedEvent =
            EventManager.RegisterRoutedEvent(nameof(ValueChanged), RoutingStrategy.Bubble,
                typeof(RoutedPropertyChangedEventHandler<double>), typeof(DragReorderBehavior));

        public event RoutedPropertyChangedEventHandler<double> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        /// <summary>
        /// Shows a hand cursor only when editable, and clears any hover preview so a stale preview
        /// is not drawn once input stops being tracked.
        /// </summary>
        private static void OnIsReadOnlyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            DragReorderBehavior control = (DragReorderBehavior)obj;
            control.Cursor = (bool)e.NewValue ? null : Cursors.Hand;
            control.hoverValue = 0;
            control.InvalidateVisual();
        }

        public DragReorderBehavior()
        {
            AutomationExtensions.SetAutomationId(this, "Rating control");
        }

        /// <summary>
        /// Always asks for 90 by 18 units (five 18-unit cells), whatever size is available.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            return new Size(MaxRating * StarWidth, StarWidth);
        }

        protected override void OnRender(DrawingContext dc)
        {
            LoadImages();
            // A transparent rather than null fill makes the whole area hit-testable, so moves and
            // clicks in the gaps between glyphs still reach the control.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            // hoverValue is 0 when nothing is hovered, so any positive value means a preview
            // overrides the stored rating.
            double rating = hoverValue > 0 ? hoverValue : Value;
            for (int i = 0; i < MaxRating; i++)
            {
                // Fractional ratings round up on screen: with Value 2.5, stars 0, 1 and 2 pass i <
                // 2.5, so three stars are filled.
                var star = i < rating ? filledImage : emptyImage;
                // Place the image in the middle of its cell
                double x = (i * StarWidth) + Padding + ((GlyphSize - star.Width) / 2);
                // For a 16-unit image both centring offsets are zero, which places star i at (i*18
                // + 1, 1).
                double y = Padding + ((GlyphSize - star.Height) / 2);
                dc.DrawImage(star, new Rect(x, y, star.Width, star.Height));
            }
        }

        private void LoadImages()
        {
            // filledImage doubles as the loaded flag, because both images are assigned together
            // below.
            if (filledImage != null)
                return;

            // Both images use the same geometry key; only the brush differs between filled and
            // empty.
            string geometryKey = TryFindResource("RatingGlyphCivicKey") as string;
            filledImage = RadGlyph.GetImageSource(
                geometryKey, GlyphSize, TryFindResource("RatingGlyphFillKey") as Brush, "Paprika");
            emptyImage = RadGlyph.GetImageSource(
                geometryKey, GlyphSize, TryFindResource("RatingGlyphEmptyKey") as Brush, "Paprika");
        }

        /// <summary>
        /// Star number (1..5) under the pointer, or 0 when no preview is active.
        /// </summary>
        private int hoverValue;
        /// <summary>
        /// Static, so the cached images are shared by all instances for the life of the process.
        /// </summary>
        private static ImageSource? filledImage;
        private static ImageSource? emptyImage;

        /// <summary>
        /// Maps X to a 1-based star: X = 40 gives (int)(40/18)+1 = 3, and positions left of 0 or
        /// past 90 clamp to 1 or 5.
        /// </summary>
        private int GetStarFromPoint(Point p)
        {
            int star = (int)(p.X / StarWidth) + 1;
            return Math.Max(1, Math.Min(MaxRating, star));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (IsReadOnly)
                return;
            int newHover = GetStarFromPoint(e.GetPosition(this));
            // Redraws only when the pointer crosses into a different cell, not on every move.
            if (newHover != hoverValue)
            {
                hoverValue = newHover;
                InvalidateVisual();
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // Runs even when read-only, so a leftover preview is cleared on leave.
            if (hoverValue != 0)
            {
                hoverValue = 0;
                InvalidateVisual();
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (IsReadOnly)
                return;
            // Clicking the star equal to the truncated rating clears it: with Value 3, clicking
            // star 3 sets 0, and with Value 2.5, clicking star 2 sets 0.
            int newRating = GetStarFromPoint(e.GetPosition(this));
            // Click same star to unrate
            SetRating(newRating == (int)Value ? 0 : newRating);
            // Marks the click handled so it stops bubbling once it has been applied.
            e.Handled = true;
        }

        private void SetRating(double value)
        {
            double oldValue = Value;
            // An equal value returns early, so a no-op raises no ValueChanged.
            if (value == oldValue)
                return;
            Value = value;
            // Raised after Value is stored, so handlers that read Value see the new rating.
            RaiseEvent(new RoutedPropertyChangedEventArgs<double>(oldValue, value, ValueChangedEvent));
        }

        // Expose the star rating to Windows UI Automation
        // through the Value pattern
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new RatingAutomationPeer(this);
        }

        /// <summary>
        /// UI Automation peer for the star rating.
        /// Still just a rating widget so does not surface the more complex
        /// Range pattern but does surface the simpler Value pattern with the current rating.
        /// </summary>
        private class RatingAutomationPeer : FrameworkElementAutomationPeer, IValueProvider
        {
            public RatingAutomationPeer(DragReorderBehavior e) : base(e)
            {
            }

            private DragReorderBehavior Rating => (DragReorderBehavior)this.Owner;

            public override object GetPattern(PatternInterface patternInterface)
            {
                // Answers only the Value pattern itself and passes every other pattern to the base
                // peer.
                if (patternInterface == PatternInterface.Value)
                    return this;

                return base.GetPattern(patternInterface);
            }

            #region IValuePattern

            bool IValueProvider.IsReadOnly
            {
                get { return Rating.IsReadOnly; }
            }

            string IValueProvider.Value
            {
                // Value is formatted with a format string fetched from ResourceStrings.
                get { return Rating.Value.ToString(ResourceStrings.Lookup(120608)); }
            }

            void IValueProvider.SetValue(string value)
            {
                // Automation writes on a read-only control throw ElementNotEnabledException,
                // whereas mouse clicks in that state are silently ignored.
                if (Rating.IsReadOnly)
                {
                    throw new ElementNotEnabledException();
                }
                // int.Parse throws FormatException on text such as "2.5" or an empty string.
                // Parsed values are clamped, so "9" becomes 5 and "-1" becomes 0. Unlike a click,
                // writing the current value does not clear it.
                Rating.SetRating(Math.Max(0, Math.Min(MaxRating, int.Parse(value))));
            }
            #endregion

            protected override AutomationControlType GetAutomationControlTypeCore()
            {
                return AutomationControlType.Text;
            }

            protected override string GetClassNameCore()
            {
                return "RatingControl";
            }

            protected override string GetNameCore()
            {
                // A name set explicitly on the element wins. Otherwise a name is built from the
                // rating label, the current Value and MaxRating, joined by looked-up separators.
                string name = base.GetNameCore();

                if (!string.IsNullOrEmpty(name))
                    return name;

                return $"{Strings.Rating}{ResourceStrings.Lookup(119499)}{Rating.Value.ToString(ResourceStrings.Lookup(119494))}{ResourceStrings.Lookup(119492)}{MaxRating}";
            }
        }
    }
}
