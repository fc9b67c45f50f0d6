/*
 * Shows the HTML document built by ResourceIconProvider in a WebView2 control that is created on
 * load and disposed on unload. Errors while creating the browser or showing the document are
 * logged and not rethrown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;

namespace Recipes
{
	public partial class WebViewDialog : DialogWindow
	{
		private WebView2 webView;

		public WebViewDialog()
		{
			this.InitializeComponent();
			// Height is capped at 760 and keeps 80 units of the work area free. A 700-high work
			// area, for example, gives 620.
			int num = (int)Math.Min(760.0, SystemParameters.WorkArea.Height - 80.0);
			this.Configure(Strings.CookbookDescriptionText, 680, num);
			base.ResizeMode = ResizeMode.CanResize;
			base.MinWidth = 420.0;
			base.MinHeight = 320.0;
		}

		protected override async void WindowLoaded(object sender, RoutedEventArgs e)
		{
			base.WindowLoaded(sender, e);
			// Created on load, so WindowUnloaded must remove and dispose this same instance.
			this.webView = new WebView2();
			((Panel)this.HostGrid).Children.Add(this.webView);
			try
			{
				(await WebViewHelper.CreateBrowserAsync(this.webView)).ShowHtml(new ResourceIconProvider().BuildDocumentJson(), ResourceStrings.Lookup(86083));
			}
			catch (Exception problem)
			{
				TraceLog.LogError(ResourceStrings.Lookup(86131), problem);
			}
		}

		protected override void WindowUnloaded(object sender, RoutedEventArgs e)
		{
			base.WindowUnloaded(sender, e);
			((Panel)this.HostGrid).Children.Remove(this.webView);
			this.webView.Dispose();
		}
	}
}
