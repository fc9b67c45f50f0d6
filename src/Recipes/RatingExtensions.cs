/*
 * Lets clicking the star that matches the current rating clear the rating to zero.
 */
using System.Windows.Input;
using Telerik.Windows.Controls;

namespace Recipes
{
    public static class RatingExtensions
    {
        public static void ClearRatingOnClick(this RadRating rating, MouseButtonEventArgs e)
        {
            var ratingItem = e.Source as RadRatingItem;
            if (ratingItem == null)
            {
                return;
            }

            int index = rating.Items.IndexOf(ratingItem);
            int current = (int)rating.Value.GetValueOrDefault();
            // Items are zero-based and Value is one-based, so a rating of 3 matches the item at
            // index 2; marking the event handled stops further routing of the click.
            if (index == current - 1)
            {
                rating.Value = 0d;
                e.Handled = true;
            }
        }
    }
}
