/*
 * Copies every dialog control into settings. Each combo's SelectedIndex is used as a position into
 * the matching extension's All or AllValues list, so each combo's items must keep the order in
 * which WindowLoaded filled them from that same list. The copy must run before the settings are
 * saved or used to render html.
 */
using System;
using System.Windows;

namespace Recipes
{
    public partial class PrintDialog : DialogWindow
    {
        /// <summary>
        /// Copies the values of the controls into the settings.
        /// </summary>
        private void ReadOptions()
        {
            // An index of -1 would fall outside the list, so each combo needs a selection before
            // this runs.
            settings.Measure = MeasureSystemExtensions.All[paperSizeCombo.SelectedIndex];
            settings.Orientation = MeasureExtensions.AllValues[paperFormatCombo.SelectedIndex];
            settings.LabelStyle = NutritionLabelExtensions.All[orientationCombo.SelectedIndex];
            settings.Portion = PortionSizeExtensions.All[pageSizeCombo.SelectedIndex];
            settings.Font = FontFamilyExtensions.All[scalingCombo.SelectedIndex];
            settings.Colors = StatusExtensions.AllValues[rangeCombo.SelectedIndex];
            settings.Display = ImageSizeExtensions.AllValues[pageLayoutCombo.SelectedIndex];
            settings.Thumbnails = ThumbnailModeExtensions.All[cardStyleCombo.SelectedIndex];
            settings.ThumbnailSize = ThumbnailSizeExtensions.All[thumbnailSizeCombo.SelectedIndex];
            settings.ThumbnailPosition = ThumbnailExtensions.AllValues[thumbnailPositionCombo.SelectedIndex];
            settings.Layout = ThumbnailLayoutExtensions.All[thumbnailLabelCombo.SelectedIndex];
            // The numeric controls hold doubles, and the settings keep decimals.
            settings.Padding = Convert.ToDecimal(scaleUpDown.Value);
            settings.Spacing = Convert.ToDecimal(marginUpDown.Value);
            // The duplex choice is copied only when its combo is enabled, so a disabled
            // single-mode combo leaves settings.Format unchanged.
            StoreDuplexSelection();
            // An indeterminate or unset check box counts as false.
            settings.ShowImages = backgroundCheck.IsChecked ?? false;
            settings.ShowNotes = showNotesCheck.IsChecked ?? false;
            settings.ShowHeader = headerFooterCheck.IsChecked ?? false;
        }
    }
}
