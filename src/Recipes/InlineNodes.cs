using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Recipes {
    /// <summary>
    /// Run of plain text between inline markup; line breaks become &lt;br&gt; in HTML.
    /// </summary>
    class TextBlock2 : IRecipeRenderer {
        public static readonly Regex LineBreakPattern = new Regex(@"^(\[NEWPARA\])+");
        public static readonly Regex InlinePattern = new Regex(@"(\[NEWPARA\]\s*)+");

        public readonly string Text;
        public readonly bool IsEmphasis;
        public readonly bool IsStrong;
        public bool KeepTrailingNewline;

        public TextBlock2(string text, bool isEmphasis, bool isStrong) {
            Text = text;
            IsEmphasis = isEmphasis;
            IsStrong = isStrong;
        }

        private string Content => KeepTrailingNewline || !Text.EndsWith("\n") ? Text : Text.Substring(0, Text.Length - 1);

        public string RenderHtml(DocumentRenderer renderer, bool isTight) {
            return Content.Replace("\n", "<br>");
        }

        public string RenderText(DocumentRenderer renderer) {
            return Content;
        }
    }

    /// <summary>
    /// Opening or closing tag of an emphasis pair; plain text drops it.
    /// </summary>
    class EmphasisTag : IRecipeRenderer {
        private readonly string tag;

        public EmphasisTag(string tag) {
            this.tag = tag;
        }

        public string RenderHtml(DocumentRenderer renderer, bool isTight) {
            return tag;
        }

        public string RenderText(DocumentRenderer renderer) {
            return "";
        }
    }

    /// <summary>
    /// Web address found in the text; a link only while the renderer's AutoLinks is on.
    /// </summary>
    class LinkNode : IRecipeRenderer {
        private readonly string text;
        private readonly string url;

        public LinkNode(string text, string url) {
            this.text = text;
            this.url = url;
        }

        public string RenderHtml(DocumentRenderer renderer, bool isTight) {
            return renderer.AutoLinks ? $"<a href='{url}'>{text}</a>" : text;
        }

        public string RenderText(DocumentRenderer renderer) {
            return text;
        }
    }

    /// <summary>
    /// Named link resolved through the renderer's Attributes; an unknown name stays text.
    /// </summary>
    class SymbolNode : IRecipeRenderer {
        private readonly string name;

        public SymbolNode(string name) {
            this.name = name;
        }

        public string RenderHtml(DocumentRenderer renderer, bool isTight) {
            string url = renderer.FindAttribute(name);
            return url != null ? $"<a href='{url}'>{name}</a>" : name;
        }

        public string RenderText(DocumentRenderer renderer) {
            return name;
        }
    }

    /// <summary>
    /// Recipe photo shown by name, looked up in the renderer's References.
    /// </summary>
    class ReferenceNode : IRecipeRenderer {
        private readonly string name;

        public ReferenceNode(string name) {
            this.name = name;
        }

        public string RenderHtml(DocumentRenderer renderer, bool isTight) {
            RecipePhoto photo = renderer.FindReference(name);

            if (photo == null) {
                return name;
            }

            // A click reports the photo's uid to the host, as RecipeWebView reads imageClicked.
            return $"<img class='photo' src='{renderer.Prefix}{photo.RecipeUid}/{photo.FileName}' alt='{name}' onclick='Paprika.imageClicked(\"{photo.Uid}\")' />";
        }

        public string RenderText(DocumentRenderer renderer) {
            return "";
        }
    }

    /// <summary>
    /// [text](url): the parsed nodes between the brackets wrapped in one link.
    /// </summary>
    class CompositeNode : IRecipeRenderer {
        private readonly List<IRecipeRenderer> children;
        private readonly string url;

        public CompositeNode(List<IRecipeRenderer> children, string url) {
            this.children = children;
            this.url = url;
        }

        public string RenderHtml(DocumentRenderer renderer, bool isTight) {
            string content = string.Join("", children.Select(child => child.RenderHtml(renderer, isTight)));
            return $"<a href='{url}'>{content}</a>";
        }

        public string RenderText(DocumentRenderer renderer) {
            return string.Join("", children.Select(child => child.RenderText(renderer)));
        }
    }
}
