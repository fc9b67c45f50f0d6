using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;

namespace Recipes;

/// <summary>
/// Global in-memory thumbnail cache. Decodes downsampled BitmapSources on a
/// bounded background worker pool, keeps the most recently used decodes
/// resident (capped at <see cref="maximumEntries"/>) and deduplicates
/// concurrent requests for the same file/size.
/// </summary>
static class ImageCache
{
	/// <summary>
	/// One resident decode. Key pairs the file path with the decode size, so the same file at two
	/// sizes is cached twice.
	/// </summary>
	class CacheEntry
	{
		public (string path, int max) Key;
		/// <summary>
		/// Write time of the file read just before decoding; a different stamp on lookup means the
		/// image is out of date.
		/// </summary>
		public DateTime lastWriteUtc;
		public BitmapSource Image;
	}

	/// <summary>
	/// One decode in flight per key. Every caller for that key gets the same task, and the decode
	/// runs if at least one of their callbacks still returns true.
	/// </summary>
	class PendingRequest
	{
		public (string path, int max) Key;
		/// <summary>
		/// Null once a worker has taken the request off the queue; RequestImage relies on that to
		/// avoid re-queuing work already being decoded.
		/// </summary>
		public LinkedListNode<PendingRequest> queueNode;
		public readonly List<Func<bool>> callbacks = new List<Func<bool>>();
		/// <summary>
		/// Continuations run asynchronously, so workers never run awaiting UI code inline while
		/// finishing a request.
		/// </summary>
		public readonly TaskCompletionSource<BitmapSource> completion = new TaskCompletionSource<BitmapSource>(TaskCreationOptions.RunContinuationsAsynchronously);
	}

	/// <summary>
	/// Once more than 256 decodes are resident, the least recently used are evicted from the tail
	/// of mruOrder.
	/// </summary>
	const int maximumEntries = 256;
	static readonly object mutex = new object();
	/// <summary>
	/// Maps each key to its node in mruOrder so a touch or removal needs no list scan; both
	/// structures change only under mutex.
	/// </summary>
	static readonly Dictionary<(string, int), LinkedListNode<CacheEntry>> cache = new Dictionary<(string, int), LinkedListNode<CacheEntry>>();
	static readonly LinkedList<CacheEntry> mruOrder = new LinkedList<CacheEntry>();
	static readonly Dictionary<(string, int), PendingRequest> pendingByKey = new Dictionary<(string, int), PendingRequest>();
	// most recently requested decodes first; workers take from the front
	static readonly LinkedList<PendingRequest> queue = new LinkedList<PendingRequest>();
	/// <summary>
	/// Read and written only under mutex, so the workers start once per process.
	/// </summary>
	static bool started;

	/// <summary>Synchronous fast path: returns true only when a valid decode is already resident.</summary>
	public static bool TryGetCached(string path, int maxDimension, out BitmapSource img)
	{
		img = null;

		lock (mutex)
		{
			if (!cache.TryGetValue((path, maxDimension), out LinkedListNode<CacheEntry> node))
			{
				return false;
			}

			// Reads the file system while holding the lock. A missing file gives a different
			// stamp, so the stale entry is dropped.
			if (node.Value.lastWriteUtc != File.GetLastWriteTimeUtc(path))
			{
				// decode belongs to a previous version of the file
				mruOrder.Remove(node);
				cache.Remove(node.Value.Key);
				return false;
			}

			// touch the entry so it becomes the most recently used
			mruOrder.Remove(node);
			mruOrder.AddFirst(node);
			img = node.Value.Image;
			return true;
		}
	}

	/// <summary>
	/// Gets the (possibly shared) downsampled BitmapSource for the file. Concurrent
	/// requests for the same file/size coalesce onto a single decode. The request
	/// joins <paramref name="isCurrent"/> so queued work for callers that scrolled
	/// away or rebound is skipped. May return null for damaged files.
	/// </summary>
	public static Task<BitmapSource> RequestImage(string path, int maxDimension, Func<bool> isCurrent)
	{
		(string path, int max) key = (path, maxDimension);

		lock (mutex)
		{
			if (!pendingByKey.TryGetValue(key, out PendingRequest pending))
			{
				pending = new PendingRequest { Key = key };
				pendingByKey[key] = pending;
				// jump the line for any decodes that queued up earlier
				pending.queueNode = queue.AddFirst(pending);
				// The first request of the process starts the workers; later calls return at once.
				StartWorkers();
			}
			else if (pending.queueNode != null)
			{
				// hoist an existing request so it is processed before older ones
				queue.Remove(pending.queueNode);
				pending.queueNode = queue.AddFirst(pending);
			}

			// Callbacks pile up for the life of the request, so a request stays alive while any
			// one caller still wants it.
			pending.callbacks.Add(isCurrent);
			// Wakes one waiting worker for the work just queued or moved forward.
			Monitor.Pulse(mutex);
			return pending.completion.Task;
		}
	}

	static void StartWorkers()
	{
		if (started)
		{
			return;
		}

		started = true;

		// Decodes run on one thread, or two when there are more than four processors, so thumbnail
		// work leaves cores for the UI.
		int count = Environment.ProcessorCount > 4 ? 2 : 1;

		for (int n = 0; n < count; n++)
		{
			// Background threads never block process exit; they loop for the whole process
			// lifetime.
			new Thread(WorkerLoop) { Name = "File Manager Thumbnails " + n, IsBackground = true, Priority = ThreadPriority.BelowNormal }.Start();
		}
	}

	static void WorkerLoop()
	{
		for (; ; )
		{
			PendingRequest pending;

			lock (mutex)
			{
				// A loop rather than an if, because another worker may already have taken the item
				// a pulse announced.
				while (queue.Count == 0)
				{
					Monitor.Wait(mutex);
				}

				pending = queue.First.Value;
				queue.RemoveFirst();
				pending.queueNode = null;

				// drop the request entirely if no caller still wants it
				if (!pending.callbacks.Exists(v => v()))
				{
					pendingByKey.Remove(pending.Key);
					// Callers whose request was dropped get null, the same result as a failed
					// decode.
					pending.completion.SetResult(null);
					continue;
				}
			}

			BitmapSource img = Decode(pending.Key);

			lock (mutex)
			{
				// Removed only after Decode has stored the image. A request arriving in between
				// finds it through TryGetCached or starts a new decode; it does not join a
				// finished request.
				pendingByKey.Remove(pending.Key);
			}

			pending.completion.SetResult(img);
		}
	}

	static BitmapSource Decode((string path, int max) key)
	{
		try
		{
			using (ProfileScope scope = Profiler.Begin2("File Manager", Path.GetFileName(Path.GetDirectoryName(key.path))))
			{
				// The stamp is read before the bytes, so a file that changes during the decode is
				// stored as stale and decoded again on the next lookup.
				DateTime stamp = File.GetLastWriteTimeUtc(key.path);
				BitmapSource img = ImageService.Instance.DecodeBitmap(File.ReadAllBytes(key.path), key.max);

				if (img != null)
				{
					// Only successful decodes are cached; a failed or null decode is retried on
					// the next request.
					Add(key, stamp, img);
				}

				return img;
			}
		}
		catch (Exception ex)
		{
			// Any read or decode failure is logged and becomes null; it never faults the returned
			// task.
			TraceLog.LogError("Unable to decode thumbnail for '" + key.path + "'", ex);
			return null;
		}
	}

	static void Add((string path, int max) key, DateTime stamp, BitmapSource img)
	{
		lock (mutex)
		{
			// A newer decode of the same key replaces the old node and does not add a second one.
			if (cache.TryGetValue(key, out LinkedListNode<CacheEntry> existing))
			{
				mruOrder.Remove(existing);
			}

			LinkedListNode<CacheEntry> node = mruOrder.AddFirst(new CacheEntry { Key = key, lastWriteUtc = stamp, Image = img });
			cache[key] = node;

			while (mruOrder.Count > maximumEntries)
			{
				cache.Remove(mruOrder.Last.Value.Key);
				mruOrder.RemoveLast();
			}
		}
	}
}

/// <summary>
/// Displays the thumbnail for a <see cref="Recipe4"/>, or a placeholder icon when none is available.
/// </summary>
public partial class RecipeThumbnail : ViewBase
{
	const double clipRadius = 6;

	// the missing-thumbnail icon is identical for every recipe, so its rendered
	// form is kept for the app's lifetime
	static ImageSource missingThumbnailImage;

	public static readonly DependencyProperty RecipeProperty = DependencyProperty.Register(ResourceStrings.Lookup(85326), typeof(Recipe4), typeof(RecipeThumbnail), new PropertyMetadata(null, OnRecipePropertyChanged));

	Recipe4 recipe;

	static void OnRecipePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		RecipeThumbnail p = d as RecipeThumbnail;
		Recipe4 r = e.NewValue as Recipe4;
		// Recipe is a plain field with no change notification; only this callback redraws the
		// control.
		p.Recipe = r;

		// Before the control is loaded, ControlLoaded does the first refresh.
		if (p.IsLoaded)
		{
			p.RefreshThumbnail();
		}
	}

	public Recipe4 Recipe
	{
		get { return recipe; }
		set { recipe = value; }
	}

	int bindVersion;

	public RecipeThumbnail()
	{
		InitializeComponent();
		Image.SizeChanged += Image_SizeChanged;
	}

	protected override void ControlLoaded(object sender, RoutedEventArgs e)
	{
		base.ControlLoaded(sender, e);
		RefreshThumbnail();
	}

	async void RefreshThumbnail()
	{
		// Every refresh invalidates the earlier ones. Pending decodes see through the version
		// check that they are no longer wanted, and late results are ignored.
		int version = ++bindVersion;

		string path = Recipe != null ? ImageService.Instance.FindSourceFilePath(Recipe, false) : null;

		if (path == null)
		{
			ShowMissingImage();
			return;
		}

		int decodeSize = GetDecodeMaximumDimension();

		if (ImageCache.TryGetCached(path, decodeSize, out BitmapSource img))
		{
			ShowThumbnail(img);
			return;
		}
		else
		{
			// clear the image until the thumbnail is decoded (without blocking the UI)
			Image.Source = null;

			// The closure reads bindVersion on a worker thread under the cache lock; a stale read
			// only decides whether a decode is skipped.
			img = await ImageCache.RequestImage(path, decodeSize, () => version == bindVersion);

			// the control may have been rebound while this decode was in flight
			if (version != bindVersion)
			{
				return;
			}
		}

		if (img != null)
		{
			ShowThumbnail(img);
		}
		else
		{
			ShowMissingImage();
		}
	}

	int GetDecodeMaximumDimension()
	{
		// Width and Height are unset (NaN) lengths when the control is stretched
		double dimension = Math.Max(Width, Height);
		// 0 means no downsampling was asked for.
		if (double.IsNaN(dimension) || dimension <= 0)
		{
			// unknown size, let the decoder read its natural dimensions
			return 0;
		}

		// convert device independent width into device pixels (monitor will have scaling)
		return (int)Math.Ceiling(dimension * VisualTreeHelper.GetDpi(this).PixelsPerDip);
	}

	void ShowThumbnail(ImageSource img)
	{
		// Undoes the fixed size set by ShowMissingImage.
		Image.Width = double.NaN;
		Image.Height = double.NaN;
		Image.Stretch = Stretch.UniformToFill;
		Image.StretchDirection = StretchDirection.Both;
		Image.Source = img;
		Image.Opacity = 1;
		UpdateThumbnailClip();
	}

	void ShowMissingImage()
	{
		string key = ResourceStrings.Lookup(77917);

		// cache the rendered icon once and reuse it
		if (missingThumbnailImage == null)
		{
			ImageResourceConverter convert = new ImageResourceConverter();
			// Rendered with the theme text brush at first use; later theme changes do not rebuild
			// it.
			missingThumbnailImage = (ImageSource)convert.Convert(key, null, ThemeBrushes.TextBrush, null);
		}

		Image.Source = missingThumbnailImage;
		// The icon is a quarter of the control width, never less than 14; for example, 200 wide
		// gives 50.
		double imageSize = Math.Round(ActualWidth * 0.25);
		imageSize = Math.Max(imageSize, 14);

		Image.Width = imageSize;
		Image.Height = imageSize;
		Image.Stretch = Stretch.Uniform;
		Image.StretchDirection = StretchDirection.Both;
		Image.Opacity = 0.6;
		UpdateThumbnailClip();
	}

	void Image_SizeChanged(object sender, SizeChangedEventArgs e)
	{
		UpdateThumbnailClip();
	}

	void UpdateThumbnailClip()
	{
		// clip the image to rounded corners
		double w = Image.ActualWidth;
		double h = Image.ActualHeight;
		if (w > 0 && h > 0)
		{
			// Runs again on SizeChanged, because ActualWidth/Height are often 0 right after a new
			// Source is assigned.
			Image.Clip = new RectangleGeometry(new Rect(0, 0, w, h), clipRadius, clipRadius);
		}
		else
		{
			Image.Clip = null;
		}
	}
}
