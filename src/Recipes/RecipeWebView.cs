/*
 * Hosts a WebView2 browser inside an outer ScrollViewer, showing one HTML page whose height comes
 * from its own script, so the outer viewer does the scrolling. Rather than making the browser as
 * tall as the page, it sizes the browser to the visible slice of this control and shifts it down
 * by a top margin, then sends that offset to the page so the right part is drawn. The page posts
 * web messages back: height reports set this control's Height, and other messages drive scrolling,
 * selection changes and clicks forwarded to Listener. LoadPage can be called before the browser is
 * ready; the HTML is kept and shown once initialization finishes. Browser creation retries with a
 * delay up to a fixed attempt count, which also limits recreation after a browser process crash.
 */
namespace Recipes
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.IO;
  using System.Linq;
  using System.Threading.Tasks;
  using Microsoft.Web.WebView2.Core;
  using Microsoft.Web.WebView2.Wpf;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Interop;
  using System.Windows.Media;
  using System.Text.Json.Nodes;
  using System.Text.Json;

  public class RecipeWebView : ContentControl, IDisposable
  {
    /// <summary>
    /// Total creation attempts allowed over the control's lifetime, because creationAttempts is
    /// never reset.
    /// </summary>
    private const int maxRecreationAttempts = 3;
    /// <summary>
    /// Distance in DIPs within which an offset from the page counts as an echo of one this control
    /// sent.
    /// </summary>
    private const double offsetTolerance = 2;
    private static readonly TimeSpan recreationDelay = TimeSpan.FromSeconds(1);

    public enum ContentKind
    {
      Ingredients,
      Directions
    }

    public ContentKind Kind { get; set; }
    public string SelectedIngredients { get; set; }
    public string SelectedDirection { get; set; }
    public List<RecipePhoto> FormFields { get; set; }
    public IWebViewBridge Listener { get; set; }
    public bool IsLoading { get; private set; }

    private WebView2 browser;
    private readonly Grid grid;
    private WebResourceServer server;
    private bool isReady;
    private bool isDisposed;
    /// <summary>
    /// Counts every creation attempt, including those made after a browser process exit.
    /// </summary>
    private int creationAttempts;
    private string pageHtml;
    private string pagePath;
    private ScrollViewer scrollViewer;
    /// <summary>
    /// Top margin and height of the browser in DIPs, i.e. the last applied visible slice; new
    /// browsers copy them so a recreated one lands in the same place.
    /// </summary>
    private double browserOffset;
    private double browserHeight;
    /// <summary>
    /// Profiler timestamp of the pending load; 0 means no load timing is open.
    /// </summary>
    private long loadStart;
    private bool awaitingFirstHeight;
    /// <summary>
    /// Incremented on each height message so UpdateHeightAsync can tell whether a newer report
    /// arrived while it was measuring.
    /// </summary>
    private int heightReports;

    /// <summary>
    /// Rounded DIP offsets last sent to the page, capped at 8 entries, used to ignore the page
    /// echoing them back.
    /// </summary>
    private readonly Queue<double> sentOffsets = new Queue<double>();
    private readonly string logName;

    public RecipeWebView(ContentKind kind, ScrollViewer owner)
    {
      Kind = kind;
      logName = kind == ContentKind.Ingredients ? ResourceStrings.Lookup(77444) : ResourceStrings.Lookup(77376);
      scrollViewer = owner;
      Focusable = false;
      // Placeholder height until the page reports its real height.
      Height = 500;
      browserHeight = 500;
      browser = CreateBrowser();
      grid = new Grid();
      grid.Children.Add(browser);
      Content = grid;
      Loaded += OnLoaded;
      // Marking bring-into-view requests handled keeps them from reaching the outer ScrollViewer,
      // so focus inside the page does not make it jump.
      RequestBringIntoView += OnRequestBringIntoView;
      SizeChanged += OnSizeChanged;
    }

    public void Dispose()
    {
      // Repeat calls return here, so Dispose can run more than once.
      if (isDisposed)
        return;

      isDisposed = true;
      Listener = null;

      if (scrollViewer != null)
        scrollViewer.ScrollChanged -= OnScrollChanged;

      scrollViewer = null;

      Loaded -= OnLoaded;
      RequestBringIntoView -= OnRequestBringIntoView;
      SizeChanged -= OnSizeChanged;

      // Events are detached before the browser is disposed, so no handler runs against a disposed
      // browser.
      DetachBrowserEvents();
      Content = null;
      DisposeBrowser();
    }

    private WebView2 CreateBrowser()
    {
      WebView2 view = new WebView2
      {
        DefaultBackgroundColor = System.Drawing.Color.Transparent,
        VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(0, browserOffset, 0, 0),
        Height = browserHeight
      };

      view.IsVisibleChanged += OnBrowserVisibleChanged;
      return view;
    }

    private void OnBrowserVisibleChanged(object sender, DependencyPropertyChangedEventArgs args)
    {
      // Asks the hosted browser window to update its position each time the view becomes visible.
      if (sender is WebView2 view && view.IsVisible)
        view.UpdateWindowPos();
    }

    private void DetachBrowserEvents()
    {
      // Any exception from reading CoreWebView2 or unsubscribing is ignored, so Dispose and
      // recreation always go on.
      try
      {
        CoreWebView2 core = browser.CoreWebView2;

        if (core == null)
          return;

        core.NavigationStarting -= OnNavigationStarting;
        core.NavigationCompleted -= OnNavigationCompleted;
        core.NewWindowRequested -= OnNewWindowRequested;
        core.WebMessageReceived -= OnWebMessageReceived;
        core.ProcessFailed -= OnProcessFailed;
      }
      catch (Exception)
      {
      }
    }

    private void DisposeBrowser()
    {
      browser.IsVisibleChanged -= OnBrowserVisibleChanged;

      try
      {
        browser.Dispose();
      }
      catch (Exception)
      {
      }
    }

    private async void OnLoaded(object sender, RoutedEventArgs args)
    {
      // Unsubscribes at once because Loaded fires again when the control is re-added to a tree,
      // which would start a second initialization.
      Loaded -= OnLoaded;

      if (scrollViewer != null)
        scrollViewer.ScrollChanged += OnScrollChanged;

      UpdateBrowserViewport();
      await InitializeBrowserAsync();
    }

    private async Task InitializeBrowserAsync()
    {
      // Each pass tries to create the browser; on failure it waits recreationDelay, replaces the
      // WebView2 and tries again. Example: failures at attempts 1 and 2 each retry after a second;
      // a failure at attempt 3 logs, reports failure and stops.
      while (true)
      {
        creationAttempts++;

        try
        {
          using (Profiler.Begin2(ResourceStrings.Lookup(77418), logName))
          {
            server = await WebViewHelper.CreateBrowserAsync(browser);
          }

          // Dispose may have run during the await, so nothing is attached to a discarded browser.
          if (isDisposed)
            return;

          CoreWebView2 core = browser.CoreWebView2;
          core.NavigationStarting += OnNavigationStarting;
          core.NavigationCompleted += OnNavigationCompleted;
          core.NewWindowRequested += OnNewWindowRequested;
          core.WebMessageReceived += OnWebMessageReceived;
          core.ProcessFailed += OnProcessFailed;
          isReady = true;

          // A page passed to LoadPage before the browser was ready is shown now.
          if (pageHtml != null)
            ShowPage();

          return;
        }
        catch (Exception ex)
        {
          if (isDisposed)
            return;

          if (creationAttempts >= maxRecreationAttempts)
          {
            TraceLog.LogError($"{ResourceStrings.Lookup(79506)}{logName}{ResourceStrings.Lookup(79490)}{creationAttempts}{ResourceStrings.Lookup(79191)}", ex);
            ReportFailure(ResourceStrings.Lookup(79178));
            return;
          }

          TraceLog.LogError($"{ResourceStrings.Lookup(79506)}{logName}{ResourceStrings.Lookup(79220)}{creationAttempts}{ResourceStrings.Lookup(79119)}", ex);
        }

        await Task.Delay(recreationDelay);

        if (isDisposed)
          return;

        RecreateBrowser();
      }
    }

    private void RecreateBrowser()
    {
      DetachBrowserEvents();
      grid.Children.Remove(browser);
      DisposeBrowser();
      // Clearing server and isReady makes a LoadPage during recreation only store the page until
      // initialization sets them again.
      server = null;
      isReady = false;
      browser = CreateBrowser();
      grid.Children.Add(browser);
    }

    private void ReportFailure(string message)
    {
      IsLoading = false;
      Listener?.WebViewFailed(this, message);
    }

    private async void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs args)
    {
      if (isDisposed)
        return;

      TraceLog.LogError($"{ResourceStrings.Lookup(77260)}{logName}{ResourceStrings.Lookup(76832)}{args.ProcessFailedKind}{ResourceStrings.Lookup(77044)}{args.Reason}{ResourceStrings.Lookup(76950)}{args.ExitCode}{ResourceStrings.Lookup(76929)}");

      switch (args.ProcessFailedKind)
      {
        case CoreWebView2ProcessFailedKind.RenderProcessExited:
          // A crashed renderer leaves the browser usable, so the current page is simply loaded
          // again.
          if (pageHtml != null)
            LoadPage(pageHtml, pagePath);
          break;

        case CoreWebView2ProcessFailedKind.BrowserProcessExited:
          // A browser process exit needs a new WebView2, limited by the same attempt count as
          // initial creation.
          if (creationAttempts >= maxRecreationAttempts)
          {
            ReportFailure(ResourceStrings.Lookup(76617));
            break;
          }

          RecreateBrowser();
          await InitializeBrowserAsync();
          break;
      }
    }

    private void OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs args)
    {
      args.Handled = true;
    }

    private void OnScrollChanged(object sender, ScrollChangedEventArgs args)
    {
      UpdateBrowserViewport();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs args)
    {
      UpdateBrowserViewport();
    }

    private void UpdateBrowserViewport()
    {
      // Bails out before layout exists, since TransformToAncestor needs this control under
      // scrollViewer in the visual tree.
      if (isDisposed || scrollViewer == null || !IsLoaded)
        return;

      double viewHeight = ActualHeight;

      if (viewHeight <= 0)
        return;

      double top;

      try
      {
        GeneralTransform transform = TransformToAncestor(scrollViewer);
        Point origin = default;
        origin = transform.Transform(origin);
        top = origin.Y;
      }
      catch (InvalidOperationException)
      {
        return;
      }

      // top is this control's Y inside the viewer. Example: ActualHeight 2000, ViewportHeight 600,
      // top −500 gives visibleTop 500, visibleBottom 1100 and height 600. A control wholly below
      // the viewport gets visibleTop 0 and the minimum height of 1.
      double visibleTop = Math.Clamp(-top, 0, viewHeight);
      double visibleBottom = Math.Clamp(scrollViewer.ViewportHeight - top, 0, viewHeight);
      double visibleHeight = Math.Max(1, visibleBottom - visibleTop);

      // Skipping unchanged values avoids resending the same offset on every scroll event.
      if (visibleTop == browserOffset && visibleHeight == browserHeight)
        return;

      browserOffset = visibleTop;
      browserHeight = visibleHeight;

      browser.Margin = new Thickness(0, visibleTop, 0, 0);
      browser.Height = visibleHeight;
      // The sent offset is capped so the slice never runs past the content's end: with
      // ActualHeight 2000 and height 600 it is at most 1400.
      SendViewportOffset(Math.Min(visibleTop, Math.Max(0, viewHeight - visibleHeight)));
    }

    private bool IsEchoedOffset(double offset)
    {
      foreach (double sent in sentOffsets)
      {
        if (Math.Abs(sent - offset) <= offsetTolerance)
          return true;
      }

      return false;
    }

    /// <summary>
    /// Ratio of device pixels to DIPs; the page works in device pixels, this control in DIPs, e.g.
    /// 1.5 at 150% scaling.
    /// </summary>
    private double DpiScale => VisualTreeHelper.GetDpi(this).DpiScaleY;

    private void SendViewportOffset(double offset)
    {
      CoreWebView2 core = browser.CoreWebView2;

      if (core == null)
        return;

      // The rounded DIP value is remembered so the page's reply, divided back by DpiScale, matches
      // within offsetTolerance.
      sentOffsets.Enqueue(Math.Round(offset));

      while (sentOffsets.Count > 8)
        sentOffsets.Dequeue();

      try
      {
        // Invariant culture keeps a '.' decimal separator in the script whatever the user's
        // locale.
        _ = core.ExecuteScriptAsync(ResourceStrings.Lookup(77150) + (offset * DpiScale).ToString(CultureInfo.InvariantCulture) + ResourceStrings.Lookup(78290));
      }
      catch (Exception)
      {
      }
    }

    private void ScrollToContentOffset(double offset)
    {
      // Offsets from the page that match a recently sent one are echoes and are dropped, so
      // viewport updates and page scrolls don't feed each other.
      offset = Math.Round(offset);

      if (isDisposed || scrollViewer == null || IsEchoedOffset(offset))
        return;

      double top;

      try
      {
        GeneralTransform transform = TransformToAncestor(scrollViewer);
        Point origin = default;
        origin = transform.Transform(origin);
        top = origin.Y;
      }
      catch (InvalidOperationException)
      {
        return;
      }

      browserOffset = offset;
      browser.Margin = new Thickness(0, offset, 0, 0);
      // Scrolls the outer viewer so the requested content offset sits at the viewport top.
      // Example: top −500 and offset 800 scroll down by 300 more, putting the control's top at
      // −800.
      scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + top + offset);
    }

    private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args)
    {
      string uri = args.Uri ?? "";

      // The first prefix is allowed to navigate; the next two are cancelled and passed to Listener
      // instead.
      if (uri.StartsWith(ResourceStrings.Lookup(90036), StringComparison.OrdinalIgnoreCase))
        return;

      if (uri.StartsWith(ResourceStrings.Lookup(89707), StringComparison.OrdinalIgnoreCase))
      {
        args.Cancel = true;
        Listener?.RecipeLinkClicked(uri);
        return;
      }

      if (uri.StartsWith(ResourceStrings.Lookup(89625), StringComparison.OrdinalIgnoreCase))
      {
        args.Cancel = true;
        Listener?.LinkClicked(uri);
        return;
      }
    }

    private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
      // New windows are never opened; only URIs with the matching prefix are forwarded as link
      // clicks.
      args.Handled = true;
      string uri = args.Uri;

      if (uri != null && uri.StartsWith(ResourceStrings.Lookup(86813), StringComparison.OrdinalIgnoreCase))
        Listener?.LinkClicked(uri);
    }

    private async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs args)
    {
      if (isDisposed || !IsLoaded)
        return;

      if (!args.IsSuccess)
      {
        // Cancelled navigations are skipped silently; any other failure ends loading and still
        // notifies WebViewLoaded rather than WebViewFailed.
        if (args.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
        {
          TraceLog.LogError($"{ResourceStrings.Lookup(78956)}{args.WebErrorStatus}");
          IsLoading = false;
          Listener?.WebViewLoaded(this);
        }

        return;
      }

      try
      {
        await UpdateHeightAsync();

        if (isDisposed)
          return;

        // Timing is finished once per LoadPage, since loadStart is zeroed here.
        if (loadStart != 0)
        {
          Profiler.Finish(ResourceStrings.Lookup(78867), logName, loadStart);
          loadStart = 0;
        }

        // A freshly loaded page needs the current offset again to draw the right slice.
        SendViewportOffset(browserOffset);

        CoreWebView2 core = browser.CoreWebView2;

        switch (Kind)
        {
          case ContentKind.Ingredients:
            // Restores the stored selection in the new page by formatting it into a script.
            if (!string.IsNullOrEmpty(SelectedIngredients))
            {
              string script = string.Format(ResourceStrings.Lookup(79045), SelectedIngredients);
              _ = core.ExecuteScriptAsync(script);
            }

            break;

          case ContentKind.Directions:
            if (!string.IsNullOrEmpty(SelectedDirection))
            {
              string script = string.Format(ResourceStrings.Lookup(78288), SelectedDirection);
              _ = core.ExecuteScriptAsync(script);
            }

            break;
        }

        // IsLoading must be cleared before ApplyFormFields, which returns early while loading.
        IsLoading = false;
        ApplyFormFields();
        Listener?.WebViewLoaded(this);
      }
      catch (Exception ex)
      {
        TraceLog.LogError($"{ResourceStrings.Lookup(78321)}{ex}");
      }
    }

    public async void Refresh()
    {
      // Height is remeasured only for a shown, settled page; during a load OnNavigationCompleted
      // measures it.
      if (!isReady || IsLoading || !IsLoaded)
        return;

      await UpdateHeightAsync();
    }

    private async Task UpdateHeightAsync()
    {
      // Snapshot taken before the await: if a height message arrives meanwhile, heightReports
      // changes and the newer reported value is kept over this measurement.
      int reports = heightReports;
      double height = await MeasureHeightAsync();

      // A failed measurement returns 0 and is not applied. A measured value is applied as Height
      // only when no report arrived during the wait.
      if (!isDisposed && reports == heightReports && height > 0)
        Height = height;
    }

    public void LoadPage(string html, string path)
    {
      pageHtml = html;
      pagePath = path;
      IsLoading = true;
      // Starts load timing and re-arms the first-height mark, both closed by later callbacks.
      loadStart = Profiler.GetTimestamp();
      awaitingFirstHeight = true;

      if (isReady)
        ShowPage();
    }

    private void ShowPage()
    {
      if (isDisposed)
        return;

      server.ShowHtml(pageHtml, BuildDocumentName(pagePath));
    }

    private static string BuildDocumentName(string path)
    {
      if (string.IsNullOrEmpty(path))
        return ResourceStrings.Lookup(86800);

      // Trailing separators are trimmed so a folder path still yields its last segment. Example:
      // "recipes/My Cake/" gives "My Cake", escaped to "My%20Cake" before the suffix; an empty
      // result falls back to the default name.
      string name = Path.GetFileName(path.TrimEnd(new char[] { '\\', '/' }));

      return string.IsNullOrEmpty(name) ? ResourceStrings.Lookup(86800) : Uri.EscapeDataString(name) + ResourceStrings.Lookup(86791);
    }

    public void ApplyFormFields()
    {
      if (!isReady || !IsLoaded || IsLoading || isDisposed)
        return;

      CoreWebView2 core = browser.CoreWebView2;

      if (core == null || FormFields == null)
        return;

      // Sends one script per entry; a blank name is replaced by the thumbnail source text.
      foreach (RecipePhoto photo in FormFields)
      {
        string name = StringExtensions.IsBlank(photo.Name) ? Strings.ThumbnailSourceText : photo.Name;
        string script = RecipeExporter.BuildIngredientData(photo, name, ImageService.Instance.IsPending(photo), photo.IsDownloaded, photo.IsDownloadErrored);
        _ = core.ExecuteScriptAsync(script);
      }
    }

    private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
      // Unparsable messages are ignored; the method name picks the handler.
      ClientScript.ScriptMessage message = ClientScript.ParseMessage(args.WebMessageAsJson);

      if (message == null || isDisposed)
        return;

      string method = message.Method;

      if (method == ResourceStrings.Lookup(86843))
      {
        // Page heights are device pixels, converted to DIPs and rounded up, e.g. 3000 at scale 1.5
        // gives 2000. heightReports counts even unchanged or zero reports.
        double height = Math.Ceiling(message.GetNumber(0) / DpiScale);
        heightReports++;

        if (height > 0 && height != Height)
          Height = height;

        if (awaitingFirstHeight)
        {
          awaitingFirstHeight = false;
          Profiler.Mark(ResourceStrings.Lookup(92388), logName);
        }
      }
      else if (method == ResourceStrings.Lookup(86469))
      {
        Listener?.TimerClicked(message.GetString(0), message.GetNumber(1), message.GetNumber(2));
      }
      else if (method == ResourceStrings.Lookup(86518))
      {
        Listener?.ImageClicked(message.GetString(0));
      }
      else if (method == ResourceStrings.Lookup(86818))
      {
        SelectedIngredients = message.GetString(0);
        Listener?.SelectedIngredientsChanged(SelectedIngredients);
      }
      else if (method == ResourceStrings.Lookup(86370))
      {
        int direction = message.GetInt(0);
        // Stored as text because the selection script in OnNavigationCompleted formats it into a
        // string.
        SelectedDirection = direction.ToString();
        Listener?.SelectedDirectionChanged(direction);
      }
      else if (method == ResourceStrings.Lookup(86507))
      {
        ScrollBy(message.GetNumber(0), message.GetInt(1));
      }
      else if (method == ResourceStrings.Lookup(92409))
      {
        HandleScrollCommand(message.GetString(0));
      }
      else if (method == ResourceStrings.Lookup(92399))
      {
        // The page sends device pixels; they are turned into DIPs before the echo check.
        ScrollToContentOffset(message.GetNumber(0) / DpiScale);
      }
    }

    private void ScrollBy(double amount, int unit)
    {
      if (scrollViewer == null)
        return;

      // Unit 2 scrolls by viewport heights, 1 by 16-DIP lines, anything else by raw DIPs; e.g.
      // amount 3 with unit 1 scrolls 48.
      double delta = unit switch
      {
        2 => amount * scrollViewer.ViewportHeight,
        1 => amount * 16,
        _ => amount
      };

      scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + delta);
    }

    private void HandleScrollCommand(string command)
    {
      if (scrollViewer == null)
        return;

      // Unrecognized commands do nothing.
      if (command == ResourceStrings.Lookup(92131))
        scrollViewer.LineDown();
      else if (command == ResourceStrings.Lookup(165888))
        scrollViewer.LineUp();
      else if (command == ResourceStrings.Lookup(165927))
        scrollViewer.PageDown();
      else if (command == ResourceStrings.Lookup(179767))
        scrollViewer.PageUp();
      else if (command == ResourceStrings.Lookup(179501))
        scrollViewer.ScrollToTop();
      else if (command == ResourceStrings.Lookup(179494))
        scrollViewer.ScrollToBottom();
    }

    private async Task<double> MeasureHeightAsync()
    {
      try
      {
        CoreWebView2 core = browser.CoreWebView2;

        if (core == null)
          return 0;

        string result = await WebViewHelper.ExecuteScriptWithTimeoutAsync(core, ResourceStrings.Lookup(77625), null);

        // Any failure, missing core or unparsable result yields 0, which UpdateHeightAsync treats
        // as no measurement.
        if (double.TryParse(result, NumberStyles.Float, CultureInfo.InvariantCulture, out double height))
          return Math.Ceiling(height / DpiScale);
      }
      catch (Exception)
      {
      }

      return 0;
    }
  }
}
