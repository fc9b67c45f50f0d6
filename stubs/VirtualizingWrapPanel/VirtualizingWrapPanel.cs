// Stand-in for WpfToolkit.Controls.VirtualizingWrapPanel (the VirtualizingWrapPanel package), written from
// the project's callers: a scrolling wrap panel whose mouse-wheel step subclasses choose. It lays out every
// child (no virtualization).
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace WpfToolkit.Controls
{
    public class VirtualizingWrapPanel : WrapPanel, IScrollInfo
    {
        private Size extent;
        private Size viewport;
        private Point offset;

        protected virtual double GetMouseWheelDownScrollAmount() => SystemParameters.WheelScrollLines * 16;

        protected virtual double GetMouseWheelUpScrollAmount() => -SystemParameters.WheelScrollLines * 16;

        protected override Size MeasureOverride(Size availableSize)
        {
            Size desired = base.MeasureOverride(new Size(availableSize.Width, double.PositiveInfinity));
            UpdateScrollInfo(desired, availableSize);
            return new Size(double.IsInfinity(availableSize.Width) ? desired.Width : availableSize.Width,
                            double.IsInfinity(availableSize.Height) ? desired.Height : availableSize.Height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Size arranged = base.ArrangeOverride(new Size(finalSize.Width, Math.Max(finalSize.Height, extent.Height)));
            RenderTransform = new TranslateTransform(-offset.X, -offset.Y);
            UpdateScrollInfo(extent, finalSize);
            return finalSize;
        }

        private void UpdateScrollInfo(Size newExtent, Size newViewport)
        {
            extent = newExtent;
            viewport = newViewport;
            offset.Y = Math.Max(0, Math.Min(offset.Y, extent.Height - viewport.Height));
            offset.X = Math.Max(0, Math.Min(offset.X, extent.Width - viewport.Width));
            ScrollOwner?.InvalidateScrollInfo();
        }

        public bool CanHorizontallyScroll { get; set; }
        public bool CanVerticallyScroll { get; set; }
        public double ExtentWidth => extent.Width;
        public double ExtentHeight => extent.Height;
        public double ViewportWidth => viewport.Width;
        public double ViewportHeight => viewport.Height;
        public double HorizontalOffset => offset.X;
        public double VerticalOffset => offset.Y;
        public ScrollViewer ScrollOwner { get; set; }

        public void LineUp() => SetVerticalOffset(VerticalOffset - 16);
        public void LineDown() => SetVerticalOffset(VerticalOffset + 16);
        public void LineLeft() => SetHorizontalOffset(HorizontalOffset - 16);
        public void LineRight() => SetHorizontalOffset(HorizontalOffset + 16);
        public void PageUp() => SetVerticalOffset(VerticalOffset - ViewportHeight);
        public void PageDown() => SetVerticalOffset(VerticalOffset + ViewportHeight);
        public void PageLeft() => SetHorizontalOffset(HorizontalOffset - ViewportWidth);
        public void PageRight() => SetHorizontalOffset(HorizontalOffset + ViewportWidth);
        public void MouseWheelUp() => SetVerticalOffset(VerticalOffset + GetMouseWheelUpScrollAmount());
        public void MouseWheelDown() => SetVerticalOffset(VerticalOffset + GetMouseWheelDownScrollAmount());
        public void MouseWheelLeft() => LineLeft();
        public void MouseWheelRight() => LineRight();

        public void SetHorizontalOffset(double value)
        {
            offset.X = value;
            InvalidateArrange();
        }

        public void SetVerticalOffset(double value)
        {
            offset.Y = value;
            InvalidateArrange();
        }

        public Rect MakeVisible(Visual visual, Rect rectangle)
        {
            if (visual is UIElement element && IsAncestorOf(element))
            {
                Rect bounds = element.TransformToAncestor(this).TransformBounds(rectangle);
                double top = bounds.Top;
                if (top < offset.Y) SetVerticalOffset(top);
                else if (top + bounds.Height > offset.Y + viewport.Height) SetVerticalOffset(top + bounds.Height - viewport.Height);
            }
            return rectangle;
        }
    }
}
