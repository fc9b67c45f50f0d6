/*
 * Builds an HTML help page from localized texts: it puts together a list of action cards and a
 * list of tips, adds page-wide values, and passes them to a named template through
 * RecipeExporter.RenderTemplate. BuildLookup runs first and makes a key-to-HTML table.
 * RenderInline then uses that table to turn inline markup in headings and page fields into HTML.
 * Each description or tip text is also shown twice: as escaped markup by Source, and as rendered
 * HTML by RenderBody. A subclass supplies icon markup through Icon and the DarkMedia value, and
 * can change both the lookup table and the tips by overriding ShortcutKey and IconsInProse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Recipes
{
    /// <summary>
    /// A subclass must implement Icon and DarkMedia. Every icon on the page (card icons, tip icons,
    /// icons in prose, and the arrow substitution in RenderBody) goes through Icon, so one override
    /// sets the icon markup for the whole page.
    /// </summary>
    public abstract class DocumentRenderer2
    {

        /// <summary>
        /// These are the keys BuildLookup turns into lookup entries. Each key gets a label entry
        /// built from Name(key), plus a second entry when ShortcutKey returns a value for it.
        /// </summary>
        public static readonly string[] BaseKeys = { ResourceStrings.Lookup(12498), ResourceStrings.Lookup(12495), ResourceStrings.Lookup(12486), ResourceStrings.Lookup(12542), ResourceStrings.Lookup(12531), ResourceStrings.Lookup(12516), ResourceStrings.Lookup(12433), ResourceStrings.Lookup(12425), ResourceStrings.Lookup(12479) };
        /// <summary>
        /// BuildLookup reads only BaseKeys, so these keys get no entries in the shortcut table.
        /// </summary>
        public static readonly string[] ExtraKeys = { ResourceStrings.Lookup(12468), ResourceStrings.Lookup(12456), ResourceStrings.Lookup(20319) };

        public string BuildDocumentJson()
        {
            // The table is built once and passed to every CreateAction call and to the
            // RenderInline calls in pageData, so all of them expand the same keys. It must exist
            // before the actions are created.
            var shortcuts = this.BuildLookup();
            // Each card takes a title, icon keys, a heading, a description, the RecipeField used
            // to render that description, and an optional action text and action icon. The third
            // card passes an empty icon array, so its icons entry is string.Join of nothing, an
            // empty string. The fourth card is the only one that passes both actionText and
            // actionIcon.
            var actions = new List<Dictionary<string, object>> {
                this.CreateAction(
                    Strings.CookbookSpineText,
                    new string[] { ResourceStrings.Lookup(1768), ResourceStrings.Lookup(1676) },
                    Strings.CookbookLanguageText,
                    Strings.CookbookGenreText,
                    RecipeField.Notes,
                    shortcuts,
                    null,
                    null
                ),
                this.CreateAction(
                    Strings.CookbookSeriesText,
                    new string[] { ResourceStrings.Lookup(1671) },
                    Strings.CookbookVolumeText,
                    Strings.CookbookPriceText,
                    RecipeField.Description,
                    shortcuts,
                    Strings.CookbookSellerText,
                    null
                ),
                this.CreateAction(
                    Strings.CookbookBuyerText,
                    new string[] { },
                    Strings.CookbookOwnerText,
                    Strings.CookbookMemberText,
                    RecipeField.Title,
                    shortcuts,
                    null,
                    null
                ),
                this.CreateAction(
                    Strings.CookbookGuestText,
                    new string[] { ResourceStrings.Lookup(1727), ResourceStrings.Lookup(1712) },
                    Strings.CookbookAdminText,
                    Strings.CookbookRoleText,
                    RecipeField.Notes,
                    shortcuts,
                    Strings.CookbookPermissionText,
                    ResourceStrings.Lookup(1701)
                ),
                this.CreateAction(
                    Strings.CookbookAccessText,
                    new string[] { ResourceStrings.Lookup(1354) },
                    Strings.CookbookVisibilityText,
                    Strings.CookbookPrivacyText,
                    RecipeField.Notes,
                    shortcuts,
                    null,
                    null
                ),
                this.CreateAction(
                    Strings.CookbookSharingLinkText,
                    new string[] { ResourceStrings.Lookup(1059) },
                    Strings.CookbookInviteText,
                    Strings.CookbookJoinText,
                    RecipeField.Notes,
                    shortcuts,
                    null,
                    null
                ),
                this.CreateAction(
                    Strings.CookbookLeaveText,
                    new string[] { ResourceStrings.Lookup(1241) },
                    Strings.CookbookDeleteAllText,
                    Strings.CookbookEmptyText,
                    RecipeField.Notes,
                    shortcuts,
                    null,
                    null
                ),
            };

            // The sixth tip has no icon, so CreateTip uses the fallback icon markup and takes
            // CookbookBuyerText as its label instead of calling Name. Its text is only the part of
            // CookbookMemberText before the first '\n'; a text without a newline is used whole.
            var tips = new List<Dictionary<string, object>> {
                this.CreateTip(ResourceStrings.Lookup(1768), ResourceStrings.Lookup(1227) + Strings.CookbookSectionText + ResourceStrings.Lookup(1227), null),
                this.CreateTip(ResourceStrings.Lookup(1676), ResourceStrings.Lookup(1275) + Strings.CookbookPageText + ResourceStrings.Lookup(1275), null),
                this.CreateTip(ResourceStrings.Lookup(1671), ResourceStrings.Lookup(800) + Strings.CookbookEditionText, null),
                this.CreateTip(ResourceStrings.Lookup(1727), ResourceStrings.Lookup(721) + Strings.CookbookAuthorText, null),
                this.CreateTip(ResourceStrings.Lookup(1712), ResourceStrings.Lookup(760) + Strings.CookbookPublisherText, null),
                this.CreateTip(null, Strings.CookbookMemberText.Split('\n')[0], Strings.CookbookBuyerText),
                this.CreateTip(ResourceStrings.Lookup(1354), ResourceStrings.Lookup(736), null),
                this.CreateTip(ResourceStrings.Lookup(1059), ResourceStrings.Lookup(682) + Strings.CookbookNotesText + ResourceStrings.Lookup(675), null),
                this.CreateTip(ResourceStrings.Lookup(1241), ResourceStrings.Lookup(673), null),
            };

            // The values are a mix of plain localized strings, two strings expanded through
            // RenderInline with the same shortcuts table, the actions and tips lists, the UI
            // culture name, a resource file read through AppPaths, and a line height measured from
            // the font named by AppSettings2.FontSize2.
            var pageData = new Dictionary<string, object>{
                        { ResourceStrings.Lookup(323), CultureInfo.CurrentUICulture.Name },
                        { ResourceStrings.Lookup(380), Strings.CookbookDescriptionText },
                        { ResourceStrings.Lookup(374), RenderInline(Strings.CookbookIsbnText, shortcuts) },
                        { ResourceStrings.Lookup(368), actions },
                        { ResourceStrings.Lookup(361), Strings.CookbookFullText },
                        { ResourceStrings.Lookup(282), RenderInline(Strings.CookbookCountText, shortcuts) },
                        { ResourceStrings.Lookup(277), Strings.CookbookSizeText },
                        { ResourceStrings.Lookup(261), tips },
                        { ResourceStrings.Lookup(315), Strings.CookbookStatusText },
                        { ResourceStrings.Lookup(304), Strings.CookbookProgressText },
                        { ResourceStrings.Lookup(296), AppPaths.ReadResourceText(ResourceStrings.Lookup(472)) },
                        { ResourceStrings.Lookup(506), FontFamilyExtensions.GetLineHeight(FontFamilyExtensions.FromName(AppSettings2.FontSize2)) },
                        { ResourceStrings.Lookup(216), DarkMedia },
            };

            // The template name comes from a resource key. The dictionary keys above must match
            // the names that template expects.
            return RecipeExporter.RenderTemplate(ResourceStrings.Lookup(199), pageData, null);
        }

        /// <summary>
        /// Maps nine specific keys to localized display names. Any other key is returned unchanged,
        /// so a key with no mapping still yields text to show. A null key matches none of the
        /// comparisons and comes back as null.
        /// </summary>
        protected static string Name(string key)
        {
            if (key == ResourceStrings.Lookup(1840)) return Strings.CookbookSectionText;
            if (key == ResourceStrings.Lookup(1552)) return Strings.CookbookPageText;
            if (key == ResourceStrings.Lookup(1547)) return Strings.CookbookEditionText;
            if (key == ResourceStrings.Lookup(1595)) return Strings.CookbookAuthorText;
            if (key == ResourceStrings.Lookup(1580)) return Strings.CookbookPublisherText;
            if (key == ResourceStrings.Lookup(1569)) return Strings.CookbookYearText;
            if (key == ResourceStrings.Lookup(1539)) return Strings.CookbookIndexText;
            if (key == ResourceStrings.Lookup(1738)) return Strings.CookbookCoverText;
            if (key == ResourceStrings.Lookup(1728)) return Strings.CookbookContentsText;
            return key;
        }

        /// <summary>
        /// Returns the icon markup for a key. IconHtml wraps the result without HTML-encoding it,
        /// so an implementation must return ready markup.
        /// </summary>
        protected abstract string Icon(string x);
        /// <summary>
        /// Builds one card dictionary. The heading and action text go through RenderInline so their
        /// lookup keys expand. The description is stored twice: escaped by Source, and rendered by
        /// RenderBody with the given field. One entry is set only when field is
        /// default(RecipeField), and a boolean entry records whether actionText was given. The
        /// status and progress texts are repeated on every card.
        /// </summary>
        private Dictionary<string, object> CreateAction(string title, string[] icons, string heading, string description, RecipeField field, Dictionary<string, string> shortcuts, string actionText = null, string actionIcon = null)
        {
            return new Dictionary<string, object> {
                { ResourceStrings.Lookup(236), title },
                { ResourceStrings.Lookup(157), string.Join("", icons.Select(IconHtml)) },
                { ResourceStrings.Lookup(149), RenderInline(heading, shortcuts) },
                { ResourceStrings.Lookup(143), Source(description) },
                { ResourceStrings.Lookup(134), RenderBody(description, field) },
                { ResourceStrings.Lookup(191), field == default(RecipeField) ? ResourceStrings.Lookup(185) : "" },
                { ResourceStrings.Lookup(173), actionText != null },
                { ResourceStrings.Lookup(162), actionText != null ? RenderInline(actionText, shortcuts) : "" },
                { ResourceStrings.Lookup(8031), actionIcon != null ? IconHtml(actionIcon) : "" },
                { ResourceStrings.Lookup(8019), Strings.CookbookStatusText },
                { ResourceStrings.Lookup(8008), Strings.CookbookProgressText },
            };
        }
        /// <summary>
        /// ShortcutKey is asked only when an icon key is present. With no shortcut the key entry
        /// stays empty. The body is always rendered with RecipeField.Notes, whatever field the
        /// matching card uses.
        /// </summary>
        private Dictionary<string, object> CreateTip(string icon, string text, string label = null)
        {
            var shortcut = icon != null ? ShortcutKey(icon) : null;
            return new Dictionary<string, object> {
                { ResourceStrings.Lookup(8000), icon != null ? IconHtml(icon) : ResourceStrings.Lookup(7964) },
                { ResourceStrings.Lookup(7968), label ?? Name(icon) },
                { ResourceStrings.Lookup(8152), shortcut != null ? KeyHtml(shortcut) : "" },
                { ResourceStrings.Lookup(8076), Source(text) },
                { ResourceStrings.Lookup(8071), RenderBody(text, RecipeField.Notes) }
            };
        }
        /// <summary>
        /// Puts Icon(name) between a fixed opening and closing string taken from resources.
        /// </summary>
        private string IconHtml(string name)
        {
            return ResourceStrings.Lookup(8110) + Icon(name) + ResourceStrings.Lookup(7761);
        }

        /// <summary>
        /// The default null means there is no keyboard shortcut. An override that returns a value
        /// adds a shortcut entry in BuildLookup and a key element on the tip for that icon.
        /// </summary>
        protected virtual string ShortcutKey(string a)
        {
            return null;
        }
        /// <summary>
        /// When an override returns true, BuildLookup puts each key's icon in front of its label,
        /// so expanded keys in prose show the icon as well.
        /// </summary>
        protected virtual bool IconsInProse => false;
        /// <summary>
        /// Every value is finished HTML. Labels are HTML-encoded here, and RenderInline inserts the
        /// values without encoding. Entries are set through the indexer, so a repeated key
        /// overwrites the earlier value instead of throwing.
        /// </summary>
        public Dictionary<string, string> BuildLookup()
        {
            var result = new Dictionary<string, string>();
            foreach (var key in BaseKeys)
            {
                string label = ResourceStrings.Lookup(7753) + StringExtensions.HtmlEncode(Name(key)) + ResourceStrings.Lookup(7797);
                result[key] = IconsInProse ? ResourceStrings.Lookup(5765) + IconHtml(key) + label + ResourceStrings.Lookup(5806) : label;
                // This local variable hides the method of the same name, so the call needs this.
                // to reach the virtual method.
                var ShortcutKey = this.ShortcutKey(key);
                if (ShortcutKey != null)
                {
                    // The entry key is a fixed prefix plus the shortcut text. If two base keys
                    // return the same shortcut, they share one entry and the last one wins.
                    result[ResourceStrings.Lookup(5798) + ShortcutKey] = KeyHtml(ShortcutKey);
                }
            }

            // These three entries are written after the loop, so they overwrite any same-named
            // entry the loop produced.
            result[ResourceStrings.Lookup(5502)] = ResourceStrings.Lookup(7753) + StringExtensions.HtmlEncode(Strings.NameLabelText) + ResourceStrings.Lookup(7797);
            result[ResourceStrings.Lookup(5402)] = ResourceStrings.Lookup(7753) + StringExtensions.HtmlEncode(Strings.NamePlaceholderText) + ResourceStrings.Lookup(7797);
            result[ResourceStrings.Lookup(5427)] = ResourceStrings.Lookup(7753) + StringExtensions.HtmlEncode(Strings.Notes) + ResourceStrings.Lookup(7797);

            return result;
        }
        /// <summary>
        /// The details text is HTML-encoded, but the key is inserted as given, so it must already
        /// be safe to place in markup.
        /// </summary>
        private static string KeyHtml(string key)
        {
            return $"{ResourceStrings.Lookup(5371)}{StringExtensions.HtmlEncode(Strings.CookbookDetailsText)}{ResourceStrings.Lookup(4689)}{key}{ResourceStrings.Lookup(4674)}";
        }
        /// <summary>
        /// Copies the text between regex matches HTML-encoded. A group 1 or group 2 match becomes
        /// its encoded content inside one of two fixed tag pairs. Otherwise group 3 is looked up in
        /// the table and its HTML is inserted as is, and a key not in the table stays visible as
        /// encoded literal text. For example, a match at index 5 with length 4 encodes characters 0
        /// to 4, emits the replacement, and sets pos to 9 for the next gap.
        /// </summary>
        public static string RenderInline(string text, Dictionary<string, string> lookup)
        {
            StringBuilder result = new StringBuilder();

            int pos = 0;
            foreach (Match match in InlineMarkupRegex.Matches(text))
            {
                result.Append(StringExtensions.HtmlEncode(text.Substring(pos, match.Index - pos)));
                if (match.Groups[1].Success)
                {
                    result.Append($"{ResourceStrings.Lookup(10226)}{StringExtensions.HtmlEncode(match.Groups[1].Value)}{ResourceStrings.Lookup(10213)}");
                }
                else if (match.Groups[2].Success)
                {
                    result.Append($"{ResourceStrings.Lookup(10139)}{StringExtensions.HtmlEncode(match.Groups[2].Value)}{ResourceStrings.Lookup(10154)}");
                }
                else if (lookup.TryGetValue(match.Groups[3].Value, out var val))
                {
                    result.Append(val);
                }
                else result.Append(StringExtensions.HtmlEncode(match.Value));
                pos = match.Index + match.Length;
            }
            // The text after the last match, or the whole text when nothing matched, is still
            // appended encoded. An empty input gives an empty result.
            result.Append(StringExtensions.HtmlEncode(text.Substring(pos)));

            return result.ToString();
        }
        /// <summary>
        /// Each '\n'-separated line is converted on its own, so tokens never run across lines, and
        /// the lines are joined with a separator from resources. A '\r' before a '\n' stays at the
        /// end of its line and is encoded as plain text.
        /// </summary>
        public static string Source(string text)
        {
            return string.Join(ResourceStrings.Lookup(9850), text.Split('\n').Select(ConvertSourceLine));
        }
        /// <summary>
        /// Shows a line's markup as highlighted source. When the header pattern matches, the
        /// matched text becomes a span and token scanning starts header.Length characters in. Text
        /// between tokens is only encoded.
        /// </summary>
        private static string ConvertSourceLine(string line)
        {
            StringBuilder result = new StringBuilder();
            int start = 0;
            Match header = SourceHeaderRegex.Match(line);
            if (header.Success)
            {
                result.Append(DocumentSpan(header.Value));
                start = header.Length;
            }
            int pos = start;
            // The scan starts at start, so the header characters are not scanned again as tokens.
            foreach (Match match in SourceTokenRegex.Matches(line, start))
            {
                result.Append(StringExtensions.HtmlEncode(line.Substring(pos, match.Index - pos)));
                // The group name comes from resources and must be defined by SourceTokenRegex.
                // When that group took part in the match, the token is shown as two fixed spans
                // around its encoded value in a separate wrapper. Any other token becomes one
                // span.
                Group code = match.Groups[ResourceStrings.Lookup(58876)];
                if (code.Success)
                {
                    result.Append(DocumentSpan(ResourceStrings.Lookup(58384)))
                        .Append($"{ResourceStrings.Lookup(57591)}{StringExtensions.HtmlEncode(code.Value)}{ResourceStrings.Lookup(57502)}")
                        .Append(DocumentSpan(ResourceStrings.Lookup(57494)));
                }
                else
                {
                    result.Append(DocumentSpan(match.Value));
                }
                pos = match.Index + match.Length;
            }
            result.Append(StringExtensions.HtmlEncode(line.Substring(pos)));
            return result.ToString();
        }
        /// <summary>
        /// Encodes the text and puts it between a fixed opening and closing string taken from
        /// resources.
        /// </summary>
        private static string DocumentSpan(string text)
        {
            return ResourceStrings.Lookup(13316) + StringExtensions.HtmlEncode(text) + ResourceStrings.Lookup(13351);
        }
        /// <summary>
        /// Each call makes a new DocumentRenderer that shares the static References list. The third
        /// argument is true only for RecipeField.Description. The two regex passes then run on the
        /// finished HTML: DirectiveRegex matches are removed first, and ArrowRegex matches are
        /// replaced with icon markup.
        /// </summary>
        public string RenderBody(string text, RecipeField field)
        {
            string res = new DocumentRenderer { References = References }.ToHtml(text, field, field == RecipeField.Description);
            res = DirectiveRegex.Replace(res, "");
            return ArrowRegex.Replace(res, Icon(ResourceStrings.Lookup(13126)));
        }
        /// <summary>
        /// Supplied by the subclass and stored in the page data under its own key.
        /// </summary>
        protected abstract string DarkMedia { get; }
        /// <summary>
        /// RenderInline reads groups 1, 2 and 3 by number, so this pattern must keep that group
        /// order.
        /// </summary>
        private static readonly Regex InlineMarkupRegex = new Regex(ResourceStrings.Lookup(20313), RegexOptions.Compiled);
        private static readonly Regex SourceHeaderRegex = new Regex(ResourceStrings.Lookup(20343), RegexOptions.Compiled);
        private static readonly Regex SourceTokenRegex = new Regex(ResourceStrings.Lookup(20320), RegexOptions.Compiled);
        /// <summary>
        /// A single shared photo record that every RenderBody call hands to DocumentRenderer as its
        /// References. Uid and RecipeUid use the same looked-up value.
        /// </summary>
        private static readonly List<RecipePhoto> References = new List<RecipePhoto> {
            new RecipePhoto {
                Name = ResourceStrings.Lookup(20442),
                Uid = ResourceStrings.Lookup(20440),
                RecipeUid = ResourceStrings.Lookup(20440),
                FileName = ResourceStrings.Lookup(20432),
            },
        };
        /// <summary>
        /// Its matches are deleted from the rendered body before ArrowRegex runs.
        /// </summary>
        private static readonly Regex DirectiveRegex = new Regex(ResourceStrings.Lookup(20420), RegexOptions.Compiled);
        private static readonly Regex ArrowRegex = new Regex(ResourceStrings.Lookup(20360), RegexOptions.Compiled);
    }
}
