// Stand-in for Mustache.Template (a Mustache template library not served here), written from the project's
// callers (RecipeExporter.RenderTemplate): Template.Compile(text) once, then Render(model, partials) per use.
// The rendering itself is handed to Stubble.Core.
using System.Collections.Generic;
using Stubble.Core;
using Stubble.Core.Builders;

namespace Mustache
{
    public class Template
    {
        private static readonly StubbleVisitorRenderer Renderer = new StubbleBuilder().Build();
        private readonly string text;

        private Template(string text)
        {
            this.text = text;
        }

        public static Template Compile(string text)
        {
            return new Template(text ?? "");
        }

        public string Render(object model, IDictionary<string, string> partials)
        {
            return partials == null ? Renderer.Render(text, model) : Renderer.Render(text, model, partials);
        }
    }
}
