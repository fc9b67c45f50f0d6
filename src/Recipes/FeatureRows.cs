/*
 * Maps feature kinds to catalog rows. GetFeatures gives the ordered list of kinds for a subscriber
 * or a non-subscriber. Row builds a row for one kind from four parallel switches that give its
 * title, description, action label and action icon. The four switches cover the same seventeen
 * kinds and throw ArgumentOutOfRangeException for any other value, so a new kind has to be added
 * to GetFeatures and to all four switches.
 */
using System;
using System.Collections.Generic;

namespace Recipes
{
	public static class FeatureRows
	{
		/// <summary>
		/// Shared kinds are always added, with subscriber-only kinds placed between them so the
		/// order stays fixed. Non-subscribers get 10 kinds: Cookbook, Category, Tag, Source, Image,
		/// Note, Time, Servings, Rating, Other. Subscribers get 17: Recipe and Ingredient first,
		/// Cookbooks and Author after Tag, Step after Image, and Difficulty and Calories before
		/// Other.
		/// </summary>
		public static List<SearchResultKind> GetFeatures(bool isSub)
		{
			var section = new List<SearchResultKind>();
			if (isSub)
			{
				// Recipe leads the subscriber list, so the ManageRow that BuildRows adds after it
				// ends up second.
				section.AddRange(new [] { SearchResultKind.Recipe, SearchResultKind.Ingredient });
			}

			section.AddRange(new[] { SearchResultKind.Cookbook, SearchResultKind.Category, SearchResultKind.Tag });

			if (isSub)
			{
				section.AddRange(new [] { SearchResultKind.Cookbooks, SearchResultKind.Author });
			}

			section.AddRange(new [] { SearchResultKind.Source, SearchResultKind.Image });

			if (isSub)
			{
				section.Add(SearchResultKind.Step);
			}

			section.AddRange(new [] { SearchResultKind.Note, SearchResultKind.Time, SearchResultKind.Servings, SearchResultKind.Rating });

			if (isSub)
			{
				section.AddRange(new [] { SearchResultKind.Difficulty, SearchResultKind.Calories });
			}

			// Other is the last kind in either list.
			section.Add(SearchResultKind.Other);

			return section;
		}

		public static RowItem Row(SearchResultKind cat)
		{
			// Rows built here are never locked, unlike several rows in FeatureCatalog's fixed
			// lists.
			return new RowItem(Title(cat), GetDescription(cat), GetActionLabel(cat), GetActionIcon(cat), false);
		}

		/// <summary>
		/// Gives the display title for a kind, which Row uses as RowItem.Title; the same strings
		/// also appear in FeatureCatalog's key lists.
		/// </summary>
		public static string Title(SearchResultKind cat)
		{
			switch (cat)
			{
				case SearchResultKind.Recipe: return Strings.ColorInfoText;
				case SearchResultKind.Ingredient: return Strings.FontSizeText;
				case SearchResultKind.Cookbook: return Strings.FontWeightText;
				case SearchResultKind.Category: return Strings.FontFamilyText;
				case SearchResultKind.Tag: return Strings.FontStyleText;
				case SearchResultKind.Cookbooks: return Strings.Cookbooks;
				case SearchResultKind.Author: return Strings.LineHeightText;
				case SearchResultKind.Source: return Strings.AboutUpdateText;
				case SearchResultKind.Image: return Strings.AboutCreditsText;
				case SearchResultKind.Step: return Strings.LetterSpacingText;
				case SearchResultKind.Note: return Strings.TextAlignText;
				case SearchResultKind.Time: return Strings.TextWrapText;
				case SearchResultKind.Servings: return Strings.TextColorText;
				case SearchResultKind.Rating: return Strings.TextSizeText;
				case SearchResultKind.Difficulty: return Strings.TextDecorationText;
				case SearchResultKind.Calories: return Strings.TextTransformText;
				case SearchResultKind.Other: return Strings.TextStyleText;
				// Reached only for a value outside the seventeen listed kinds; the message comes
				// from a resource lookup.
				default: throw new ArgumentOutOfRangeException(ResourceStrings.Lookup(99696));
			}
		}

		/// <summary>
		/// Gives the description for a kind, used as RowItem.Description; each kind maps to a
		/// different string.
		/// </summary>
		public static string GetDescription(SearchResultKind cat)
		{
			switch (cat)
			{
				case SearchResultKind.Recipe: return Strings.RadiusText;
				case SearchResultKind.Ingredient: return Strings.WidthText;
				case SearchResultKind.Cookbook: return Strings.HeightText;
				case SearchResultKind.Category: return Strings.MinWidthText;
				case SearchResultKind.Tag: return Strings.MaxWidthText;
				case SearchResultKind.Cookbooks: return Strings.CookbooksText;
				case SearchResultKind.Author: return Strings.MinHeightText;
				case SearchResultKind.Source: return Strings.MaxHeightText;
				case SearchResultKind.Image: return Strings.OpacityText;
				case SearchResultKind.Step: return Strings.VisibilityText;
				case SearchResultKind.Note: return Strings.ZIndexText;
				case SearchResultKind.Time: return Strings.CursorText;
				case SearchResultKind.Servings: return Strings.TooltipText;
				case SearchResultKind.Rating: return Strings.PlaceholderLabelText;
				case SearchResultKind.Difficulty: return Strings.TextShadowText;
				case SearchResultKind.Calories: return Strings.ButtonStyleText;
				case SearchResultKind.Other: return Strings.WatermarkText;
				default: throw new ArgumentOutOfRangeException(ResourceStrings.Lookup(99797));
			}
		}

		/// <summary>
		/// Gives the action label for a kind from a resource lookup, one distinct id per kind, used
		/// as RowItem.ActionLabel.
		/// </summary>
		public static string GetActionLabel(SearchResultKind cat)
		{
			switch (cat)
			{
				case SearchResultKind.Recipe: return ResourceStrings.Lookup(99822);
				case SearchResultKind.Ingredient: return ResourceStrings.Lookup(117255);
				case SearchResultKind.Cookbook: return ResourceStrings.Lookup(115841);
				case SearchResultKind.Category: return ResourceStrings.Lookup(115878);
				case SearchResultKind.Tag: return ResourceStrings.Lookup(115549);
				case SearchResultKind.Cookbooks: return ResourceStrings.Lookup(115535);
				case SearchResultKind.Author: return ResourceStrings.Lookup(125437);
				case SearchResultKind.Source: return ResourceStrings.Lookup(123726);
				case SearchResultKind.Image: return ResourceStrings.Lookup(123747);
				case SearchResultKind.Step: return ResourceStrings.Lookup(123672);
				case SearchResultKind.Note: return ResourceStrings.Lookup(69085);
				case SearchResultKind.Time: return ResourceStrings.Lookup(69068);
				case SearchResultKind.Servings: return ResourceStrings.Lookup(69061);
				case SearchResultKind.Rating: return ResourceStrings.Lookup(69093);
				case SearchResultKind.Difficulty: return ResourceStrings.Lookup(65843);
				case SearchResultKind.Calories: return ResourceStrings.Lookup(90932);
				case SearchResultKind.Other: return ResourceStrings.Lookup(91039);
				default: throw new ArgumentOutOfRangeException(ResourceStrings.Lookup(94437));
			}
		}

		/// <summary>
		/// Gives the action icon for a kind from a resource lookup, used as RowItem.ActionIcon. The
		/// ids are not unique: Source and Step share one, and Image, Note and Difficulty share
		/// another, so those kinds get the same string.
		/// </summary>
		public static string GetActionIcon(SearchResultKind cat)
		{
			switch (cat)
			{
				case SearchResultKind.Recipe: return ResourceStrings.Lookup(94385);
				case SearchResultKind.Ingredient: return ResourceStrings.Lookup(167778);
				case SearchResultKind.Cookbook: return ResourceStrings.Lookup(167706);
				case SearchResultKind.Category: return ResourceStrings.Lookup(167698);
				case SearchResultKind.Tag: return ResourceStrings.Lookup(167725);
				case SearchResultKind.Cookbooks: return ResourceStrings.Lookup(167717);
				case SearchResultKind.Author: return ResourceStrings.Lookup(167894);
				case SearchResultKind.Source: return ResourceStrings.Lookup(167876);
				case SearchResultKind.Image: return ResourceStrings.Lookup(167812);
				case SearchResultKind.Step: return ResourceStrings.Lookup(167876);
				case SearchResultKind.Note: return ResourceStrings.Lookup(167812);
				case SearchResultKind.Time: return ResourceStrings.Lookup(167868);
				case SearchResultKind.Servings: return ResourceStrings.Lookup(167860);
				case SearchResultKind.Rating: return ResourceStrings.Lookup(170761);
				case SearchResultKind.Difficulty: return ResourceStrings.Lookup(167812);
				case SearchResultKind.Calories: return ResourceStrings.Lookup(170815);
				case SearchResultKind.Other: return ResourceStrings.Lookup(170999);
				default: throw new ArgumentOutOfRangeException(ResourceStrings.Lookup(170905));
			}
		}
	}
}
