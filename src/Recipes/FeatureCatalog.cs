/*
 * Holds the fixed row sets for a feature catalog, each row built from display strings, lookup
 * strings and a locked flag. Every list property builds a fresh list on each read, so a caller may
 * change the result without affecting later reads. AllRows filters three of the groups. BuildRows
 * turns FeatureRows' ordered feature kinds into rows and adds ManageRow for subscribers.
 */
using System.Collections.Generic;

namespace Recipes
{
	public static class FeatureCatalog
	{
		public const int FirstGroupSize = 2;
		public const int SecondGroupSize = 4;
		public const int ThirdGroupSize = 4;

		/// <summary>
		/// Built once and shared by every reader, unlike the list properties below.
		/// </summary>
		public static readonly RowItem EmptyRow = new RowItem(null, null, ResourceStrings.Lookup(175235), ResourceStrings.Lookup(175289), false);

		/// <summary>
		/// Only the last three basic rows are locked.
		/// </summary>
		public static List<RowItem> BasicRows
		{
			get
			{
				return new List<RowItem>
				{
					new RowItem(Strings.IconNameText, Strings.IconSetText, ResourceStrings.Lookup(170897), ResourceStrings.Lookup(170938), false),
					new RowItem(Strings.IconPathText, Strings.MarginText, ResourceStrings.Lookup(170930), ResourceStrings.Lookup(170914), false),
					new RowItem(Strings.FontWeightText, Strings.HeightText, ResourceStrings.Lookup(170586), ResourceStrings.Lookup(170622), true),
					new RowItem(Strings.FontFamilyText, Strings.MinWidthText, ResourceStrings.Lookup(168396), ResourceStrings.Lookup(168387), true),
					new RowItem(Strings.TextAlignText, Strings.ZIndexText, ResourceStrings.Lookup(168443), ResourceStrings.Lookup(168426), true)
				};
			}
		}

		/// <summary>
		/// Only the last two subscription rows are locked.
		/// </summary>
		public static List<RowItem> SubscriptionRows
		{
			get
			{
				return new List<RowItem>
				{
					new RowItem(Strings.Cookbooks, Strings.CookbooksText, ResourceStrings.Lookup(175569), ResourceStrings.Lookup(175559), false),
					new RowItem(Strings.LetterSpacingText, Strings.VisibilityText, ResourceStrings.Lookup(175615), ResourceStrings.Lookup(175600), false),
					new RowItem(Strings.TextDecorationText, Strings.TextShadowText, ResourceStrings.Lookup(175592), ResourceStrings.Lookup(175512), false),
					new RowItem(Strings.TextTransformText, Strings.ButtonStyleText, ResourceStrings.Lookup(175504), ResourceStrings.Lookup(175488), false),
					new RowItem(Strings.TextWrapText, Strings.CursorText, ResourceStrings.Lookup(175544), ResourceStrings.Lookup(175537), true),
					new RowItem(Strings.AboutUpdateText, Strings.MaxHeightText, ResourceStrings.Lookup(175529), ResourceStrings.Lookup(175188), true)
				};
			}
		}

		/// <summary>
		/// Every service row is locked, so none of them reach AllRows.
		/// </summary>
		public static List<RowItem> ServiceRows
		{
			get
			{
				return new List<RowItem>
				{
					new RowItem(Strings.FontStyleText, Strings.MaxWidthText, ResourceStrings.Lookup(175180), ResourceStrings.Lookup(175230), true),
					new RowItem(Strings.TextColorText, Strings.TooltipText, ResourceStrings.Lookup(175222), ResourceStrings.Lookup(175215), true),
					new RowItem(Strings.AboutCreditsText, Strings.OpacityText, ResourceStrings.Lookup(175207), ResourceStrings.Lookup(175132), true)
				};
			}
		}

		public static List<RowItem> AdvancedRows
		{
			get
			{
				return new List<RowItem>
				{
					new RowItem(Strings.DropdownText, Strings.CheckBoxText, ResourceStrings.Lookup(175124), ResourceStrings.Lookup(175112), false),
					new RowItem(Strings.RadioText, Strings.ToggleText, ResourceStrings.Lookup(175104), ResourceStrings.Lookup(175159), true),
					new RowItem(Strings.SliderText, Strings.SpinnerText, ResourceStrings.Lookup(175151), ResourceStrings.Lookup(175325), true),
					new RowItem(Strings.ButtonShapeText, Strings.AvatarText, ResourceStrings.Lookup(175317), ResourceStrings.Lookup(175305), false),
					new RowItem(Strings.ButtonIconText, Strings.BadgeText, ResourceStrings.Lookup(175297), ResourceStrings.Lookup(175112), false),
					new RowItem(Strings.ProgressBarText, Strings.StatusIconText, ResourceStrings.Lookup(175350), ResourceStrings.Lookup(175341), true)
				};
			}
		}

		public static List<string> SectionKeys
		{
			get
			{
				return new List<string> { Strings.IconPathText, Strings.TextDecorationText, Strings.Cookbooks, Strings.LetterSpacingText };
			}
		}

		public static List<RowItem> AllRows
		{
			get
			{
				List<RowItem> rows = new List<RowItem>();
				// Joins Basic, Subscription and Service rows in that order; Advanced rows are not
				// included. Locked rows and the row titled IconNameText are skipped: Basic keeps
				// only its second row, Subscription its first four and Service none, giving five
				// rows.
				foreach (List<RowItem> group in new[] { BasicRows, SubscriptionRows, ServiceRows })
				{
					foreach (RowItem row in group)
					{
						if (!row.IsLocked && row.Title != Strings.IconNameText)
						{
							rows.Add(row);
						}
					}
				}
				return rows;
			}
		}

		public static List<string> HighlightKeys
		{
			get
			{
				return new List<string> { Strings.FontWeightText, Strings.FontFamilyText, Strings.TextAlignText, Strings.AboutUpdateText, Strings.FontStyleText };
			}
		}

		public static List<string> VisibleKeys
		{
			get
			{
				return new List<string> { Strings.ColorInfoText, Strings.ShortcutText, Strings.FontSizeText, Strings.FontWeightText, Strings.FontFamilyText, Strings.TextAlignText, Strings.Cookbooks };
			}
		}

		public static List<string> ReminderTexts
		{
			get
			{
				// The first reminder has the free daily limit formatted into PillText; the other
				// two are used as they are.
				return new List<string> { string.Format(Strings.PillText, SubscriptionStatus.FreeDailyLimit), Strings.HyperlinkText, Strings.TooltipHintText };
			}
		}

		public static RowItem ManageRow
		{
			get
			{
				// A new instance on each read, so each ManageRow that BuildRows adds is a separate
				// object.
				return new RowItem(Strings.ShortcutText, Strings.StatusIconText, ResourceStrings.Lookup(175333), ResourceStrings.Lookup(175243), false);
			}
		}

		/// <summary>
		/// Rows follow GetFeatures order, one row per kind. For subscribers Recipe comes first, so
		/// ManageRow lands second, giving 17 feature rows plus ManageRow, 18 in all;
		/// non-subscribers get 10 rows and no ManageRow.
		/// </summary>
		public static List<RowItem> BuildRows(bool isSub)
		{
			List<RowItem> rows = new List<RowItem>();
			foreach (SearchResultKind kind in FeatureRows.GetFeatures(isSub))
			{
				rows.Add(FeatureRows.Row(kind));
				if (isSub && kind == SearchResultKind.Recipe)
				{
					rows.Add(ManageRow);
				}
			}
			return rows;
		}
	}
}
