/*
 * Turns values of six enums into strings fetched from ResourceStrings by numeric id, with one
 * switch expression per enum. OfferReporter writes these strings into the JSON of each queued
 * event, so a changed id changes the payload that is sent. Each switch ends with a discard arm
 * that throws ArgumentOutOfRangeException, whose single string argument is the parameter name,
 * also taken from ResourceStrings.
 */
using System;

namespace Recipes
{
    public static class EnumNameExtensions
    {
        /// <summary>
        /// Only Manual and Automatic are mapped; any other value, such as one cast from an unlisted
        /// integer, throws instead of returning an empty name.
        /// </summary>
        public static string GetName(this RefreshMode self) => self switch
        {
            RefreshMode.Manual => ResourceStrings.Lookup(29831),
            RefreshMode.Automatic => ResourceStrings.Lookup(29887),
            _ => throw new ArgumentOutOfRangeException(ResourceStrings.Lookup(29872))
        };
        /// <summary>
        /// Seven kinds are mapped; Source and Author are the placements that CreateForVariant picks
        /// for accept and non-accept respectively.
        /// </summary>
        public static string GetName(this FilterKind self) => self switch
        {
            FilterKind.All => ResourceStrings.Lookup(29864),
            FilterKind.Text => ResourceStrings.Lookup(29533),
            FilterKind.Tag => ResourceStrings.Lookup(29551),
            FilterKind.Date => ResourceStrings.Lookup(29468),
            FilterKind.Rating => ResourceStrings.Lookup(117415),
            FilterKind.Author => ResourceStrings.Lookup(117084),
            FilterKind.Source => ResourceStrings.Lookup(117014),
            _ => throw new ArgumentOutOfRangeException(ResourceStrings.Lookup(117003))
        };
        /// <summary>
        /// Every listed member has its own id, including Tag and Cookbooks next to Cookbook; a
        /// member added to SearchResultKind without an arm here will throw once an OfferDescriptor
        /// with that SubPlacement is reported.
        /// </summary>
        public static string GetName(this SearchResultKind self) => self switch
        {
            SearchResultKind.Recipe => ResourceStrings.Lookup(117039),
            SearchResultKind.Ingredient => ResourceStrings.Lookup(117200),
            SearchResultKind.Cookbook => ResourceStrings.Lookup(117186),
            SearchResultKind.Category => ResourceStrings.Lookup(117229),
            SearchResultKind.Tag => ResourceStrings.Lookup(117149),
            SearchResultKind.Cookbooks => ResourceStrings.Lookup(117132),
            SearchResultKind.Author => ResourceStrings.Lookup(117122),
            SearchResultKind.Source => ResourceStrings.Lookup(117166),
            SearchResultKind.Image => ResourceStrings.Lookup(116831),
            SearchResultKind.Step => ResourceStrings.Lookup(116813),
            SearchResultKind.Note => ResourceStrings.Lookup(116605),
            SearchResultKind.Time => ResourceStrings.Lookup(116582),
            SearchResultKind.Servings => ResourceStrings.Lookup(119359),
            SearchResultKind.Rating => ResourceStrings.Lookup(125501),
            SearchResultKind.Difficulty => ResourceStrings.Lookup(125481),
            SearchResultKind.Calories => ResourceStrings.Lookup(125657),
            SearchResultKind.Other => ResourceStrings.Lookup(67086),
            _ => throw new ArgumentOutOfRangeException(ResourceStrings.Lookup(67135))
        };
        /// <summary>
        /// ScanMode and ScanOption below have members with the same names but separate ids, so
        /// their strings can differ even for matching members.
        /// </summary>
        public static string GetName(this ScanMode self) => self switch
        {
            (ScanMode.Barcode) => ResourceStrings.Lookup(67127),
            (ScanMode.Photo) => ResourceStrings.Lookup(77455),

            _ => throw new ArgumentOutOfRangeException(ResourceStrings.Lookup(77121))
        };
        public static string GetName(this ScanOption self) => self
            switch
            {
                (ScanOption.Barcode) => ResourceStrings.Lookup(77178),
                (ScanOption.Photo) => ResourceStrings.Lookup(83102),

                _ => throw new ArgumentOutOfRangeException(ResourceStrings.Lookup(83093))
            };
        /// <summary>
        /// Supplies the last enum field that ReportEvent writes, taken from its response argument
        /// rather than from the descriptor.
        /// </summary>
        public static string GetName(this MealPlanView self) => self
            switch
            {
                MealPlanView.Day => ResourceStrings.Lookup(83086),
                MealPlanView.Week => ResourceStrings.Lookup(83113),
                MealPlanView.Month => ResourceStrings.Lookup(82780),
                MealPlanView.Agenda => ResourceStrings.Lookup(82774),
                MealPlanView.Grid => ResourceStrings.Lookup(82274),
                MealPlanView.Timeline => ResourceStrings.Lookup(82234),
                _ => throw new ArgumentOutOfRangeException(ResourceStrings.Lookup(82224))
            };
    }
}
