/*
 * Supplies the overrides that DocumentRenderer2 requests: a shortcut key for three known names, a
 * dark-media string, and icon markup for nine known names. Each icon is loaded as an XML
 * application resource and flattened into a single string built from its elements' attributes.
 * Unknown names yield null for shortcuts and an empty string for icons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Recipes
{
	public class ResourceIconProvider : DocumentRenderer2
	{
		private static readonly XNamespace VmlNamespace = ResourceStrings.Lookup(78681);

		/// <summary>
		/// Names are compared with ordinal string equality, and anything not matched, null
		/// included, yields null.
		/// </summary>
		protected override string ShortcutKey(string name)
		{
			if (name == ResourceStrings.Lookup(79479))
			{
				return ResourceStrings.Lookup(79387);
			}
			if (name == ResourceStrings.Lookup(79464))
			{
				return ResourceStrings.Lookup(79385);
			}
			if (name == ResourceStrings.Lookup(79459))
			{
				return ResourceStrings.Lookup(79383);
			}
			return null;
		}

		protected override string DarkMedia => ResourceStrings.Lookup(79417);

		protected override string Icon(string name)
		{
			// A null name skips every comparison and falls through to the empty string.
			if (name != null)
			{
				if (name == ResourceStrings.Lookup(79578))
				{
					return ResourceIconProvider.LoadIcon(ResourceStrings.Lookup(79301));
				}
				if (name == ResourceStrings.Lookup(79565))
				{
					return ResourceIconProvider.LoadIcon(ResourceStrings.Lookup(79355));
				}
				if (name == ResourceStrings.Lookup(79556))
				{
					return ResourceIconProvider.LoadIcon(ResourceStrings.Lookup(79343));
				}
				if (name == ResourceStrings.Lookup(79604))
				{
					return ResourceIconProvider.LoadIcon(ResourceStrings.Lookup(79259));
				}
				if (name == ResourceStrings.Lookup(79589))
				{
					return ResourceIconProvider.LoadIcon(ResourceStrings.Lookup(79279));
				}
				if (name == ResourceStrings.Lookup(79149))
				{
					return ResourceIconProvider.LoadIcon(ResourceStrings.Lookup(78936));
				}
				if (name == ResourceStrings.Lookup(79612))
				{
					return ResourceIconProvider.LoadIcon(ResourceStrings.Lookup(78913));
				}
				if (name == ResourceStrings.Lookup(79318))
				{
					return ResourceIconProvider.LoadIcon(ResourceStrings.Lookup(78970));
				}
				if (name == ResourceStrings.Lookup(79308))
				{
					return ResourceIconProvider.LoadIcon(ResourceStrings.Lookup(78962));
				}
			}
			return "";
		}

		private static string LoadIcon(string name)
		{
			// The resource URI is a looked-up prefix, the name and a looked-up suffix joined
			// together. A null stream yields an empty string instead of an exception.
			System.Windows.Resources.StreamResourceInfo resourceStream = System.Windows.Application.GetResourceStream(new Uri(ResourceStrings.Lookup(78911) + name + ResourceStrings.Lookup(79075)));
			if (resourceStream == null)
			{
				return "";
			}
			XDocument xDocument;
			// The stream is disposed as soon as parsing ends, and the query below works only on
			// the in-memory XDocument.
			using (Stream stream = resourceStream.Stream)
			{
				xDocument = XDocument.Load(stream);
			}
			// For each descendant of the looked-up element name in VmlNamespace whose filter
			// attribute differs from a looked-up value, every matching inner element that carries
			// the required attribute becomes one fragment. That fragment is its data attribute
			// with regex matches removed, plus the fill value when one is present. Fragments keep
			// document order, and an excluded outer element drops all of its inner ones.
			IEnumerable<string> enumerable = from g in xDocument.Descendants(ResourceIconProvider.VmlNamespace + ResourceStrings.Lookup(79005))
				where (string)g.Attribute(ResourceStrings.Lookup(78623)) != ResourceStrings.Lookup(78617)
				from p in g.Descendants(ResourceIconProvider.VmlNamespace + ResourceStrings.Lookup(78605))
				where p.Attribute(ResourceStrings.Lookup(78654)) != null
				let d = Regex.Replace(p.Attribute(ResourceStrings.Lookup(78646)).Value, ResourceStrings.Lookup(78638), "")
				let fill = (string)p.Attribute(ResourceStrings.Lookup(78532))
				select (fill == null)
					? (ResourceStrings.Lookup(90104) + d + ResourceStrings.Lookup(90094))
					: (ResourceStrings.Lookup(90104) + d + ResourceStrings.Lookup(90090) + fill + ResourceStrings.Lookup(90007));
			// Fragments are joined with no separator and wrapped in a fixed prefix and suffix, so
			// an icon with no matches still returns just the wrapper.
			return ResourceStrings.Lookup(78989) + string.Join("", enumerable) + ResourceStrings.Lookup(78686);
		}
	}
}
