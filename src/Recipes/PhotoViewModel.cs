/*
 * Wraps one RecipePhoto for data binding, passing most properties through to it and raising change
 * notifications. It lazily loads images from the ImageService cache: a full-size BitmapSource, a
 * 400-size tile, and a RadBitmap for editing built from the full image. AssignEditedBitmap marks
 * the photo dirty until the owning AlbumViewModel's SaveBitmapAsync saves it, and
 * ReleaseEditedBitmap frees only clean bitmaps. A change to IsDownloaded drops all cached bitmaps
 * so the next read reloads them.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;
using Telerik.Windows.Media.Imaging;

namespace Recipes
{
	public class PhotoViewModel : ObservableModel
	{
		/// <summary>
		///     PhotoInfo object 
		/// </summary>
		private RecipePhoto info;

		/// <summary>
		/// Set by the constructor to the album that created this photo.
		/// </summary>
		private AlbumViewModel owner;

		/// <summary>
		/// Set by AssignEditedBitmap and cleared by AlbumViewModel.SaveBitmapAsync; while true,
		/// ReleaseEditedBitmap keeps the bitmaps.
		/// </summary>
		private bool isBitmapDirty;

		public RecipePhoto Info
		{
			get
			{
				return info;
			}
			set
			{
				info = value;
			}
		}

		public AlbumViewModel Owner
		{
			get
			{
				return owner;
			}
			set
			{
				owner = value;
			}
		}

		public bool IsBitmapDirty
		{
			get
			{
				return isBitmapDirty;
			}
			set
			{
				isBitmapDirty = value;
			}
		}

		public PhotoViewModel(RecipePhoto photo, AlbumViewModel album)
		{
			Info = photo;
			Owner = album;
		}

		~PhotoViewModel()
		{
			bitmapSource = null;
			tileBitmapSource = null;
			radBitmap = null;
			Owner = null;
		}

		public string PhotoId => Info.Uid;

		/// <summary>
		/// Null unless downloaded and the cached file exists; IO and unsupported-format errors also
		/// give null, while other exceptions propagate.
		/// </summary>
		public string DetailText
		{
			get
			{
				if (!Info.IsDownloaded)
				{
					return null;
				}
				string text = ImageService.Instance.FindCachedFilePath(Info);
				if (text == null || !File.Exists(text))
				{
					return null;
				}
				try
				{
					long length = new FileInfo(text).Length;
					// Below 1048576 bytes the size is shown in KiB: 512000 bytes gives "500.0
					// KiB", and 1572864 bytes gives "1.5 MiB".
					string text2 = ((length < 1048576) ? $"{(double)length / 1024.0:0.0} KiB" : $"{(double)length / 1048576.0:0.0} MiB");
					using FileStream fileStream = new FileStream(text, FileMode.Open, FileAccess.Read);
					BitmapFrame bitmapFrame = BitmapDecoder.Create(fileStream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
					return $"{text2}, {bitmapFrame.PixelWidth}×{bitmapFrame.PixelHeight}";
				}
				catch (Exception ex) when (ex is IOException || ex is NotSupportedException)
				{
					return null;
				}
			}
		}

		public string Name
		{
			get
			{
				return Info.Name;
			}
			set
			{
				if (Info.Name != value)
				{
					Info.Name = value;
					RaisePropertyChanged(ResourceStrings.Lookup(94082));
				}
			}
		}

		private System.Windows.Media.Imaging.BitmapSource bitmapSource;

		public BitmapSource BitmapSource
		{
			get
			{
				if (bitmapSource == null && Info.IsDownloaded)
				{
					// Passing 0 loads the cached image at full size, once, on first read after
					// download.
					bitmapSource = ImageService.Instance.LoadCachedBitmap(Info, 0);
				}
				return bitmapSource;
			}
			set
			{
				if (bitmapSource != value)
				{
					bitmapSource = value;
					RaisePropertyChanged(ResourceStrings.Lookup(94129));
					RaisePropertyChanged(ResourceStrings.Lookup(91406));
					// Building a RadBitmap through its setter raises that property's notification
					// as well.
					if (bitmapSource != null)
					{
						RadBitmap = new RadBitmap(bitmapSource);
					}
				}
			}
		}

		private const int TileSize = 400;

		private System.Windows.Media.Imaging.BitmapSource tileBitmapSource;

		public BitmapSource TileBitmapSource
		{
			get
			{
				// Returns the full image once loaded, for example after an edit; otherwise it
				// lazily loads a TileSize version. There is no setter, so notifications come from
				// AssignEditedBitmap and ResetBitmaps.
				if (bitmapSource != null)
				{
					return bitmapSource;
				}
				if (tileBitmapSource == null && Info.IsDownloaded)
				{
					tileBitmapSource = ImageService.Instance.LoadCachedBitmap(Info, TileSize);
				}
				return tileBitmapSource;
			}
		}

		private Telerik.Windows.Media.Imaging.RadBitmap radBitmap;

		public void AssignEditedBitmap(RadBitmap bitmap)
		{
			// Fields are written directly, bypassing the setters; clearing the tile makes
			// TileBitmapSource return the edited image.
			radBitmap = bitmap;
			bitmapSource = bitmap.Bitmap;
			tileBitmapSource = null;
			IsBitmapDirty = true;
			RaisePropertyChanged(ResourceStrings.Lookup(91455));
			RaisePropertyChanged(ResourceStrings.Lookup(91426));
		}

		public void ReleaseEditedBitmap()
		{
			// Acts only when the photo is clean and holds at least one of the two bitmaps.
			if (!IsBitmapDirty && (!(bitmapSource == null) || !(radBitmap == null)))
			{
				bitmapSource = null;
				radBitmap = null;
				RaisePropertyChanged(ResourceStrings.Lookup(91603));
			}
		}

		/// <summary>
		/// Called from the IsDownloaded setter so that all three bitmap properties reload on their
		/// next read.
		/// </summary>
		private void ResetBitmaps()
		{
			bitmapSource = null;
			tileBitmapSource = null;
			radBitmap = null;
			RaisePropertyChanged(ResourceStrings.Lookup(91646));
			RaisePropertyChanged(ResourceStrings.Lookup(91635));
			RaisePropertyChanged(ResourceStrings.Lookup(91616));
		}

		public RadBitmap RadBitmap
		{
			get
			{
				if (radBitmap == null)
				{
					// Reading BitmapSource may load the cached image; bitmapSource is then
					// replaced with the RadBitmap's own bitmap so both refer to the same image,
					// without raising notifications.
					BitmapSource source = BitmapSource;
					if (source != null)
					{
						radBitmap = new RadBitmap(source);
						bitmapSource = radBitmap.Bitmap;
					}
				}
				return radBitmap;
			}
			set
			{
				if (radBitmap != value)
				{
					radBitmap = value;
					RaisePropertyChanged(ResourceStrings.Lookup(91541));
				}
			}
		}

		private bool isDownloading;

		public bool IsDownloading
		{
			get
			{
				return isDownloading;
			}
			set
			{
				if (isDownloading != value)
				{
					isDownloading = value;
					RaisePropertyChanged(ResourceStrings.Lookup(91529));
				}
			}
		}

		public bool IsDownloaded
		{
			get
			{
				return Info.IsDownloaded;
			}
			set
			{
				if (Info.IsDownloaded != value)
				{
					Info.IsDownloaded = value;
					RaisePropertyChanged(ResourceStrings.Lookup(91560));
					RaisePropertyChanged(ResourceStrings.Lookup(91181));
					// Bitmaps cached before the flag changed no longer match, so they are dropped.
					ResetBitmaps();
				}
			}
		}

		public bool IsDownloadErrored
		{
			get
			{
				return Info.IsDownloadErrored;
			}
			set
			{
				if (Info.IsDownloadErrored != value)
				{
					Info.IsDownloadErrored = value;
					RaisePropertyChanged(ResourceStrings.Lookup(91168));
				}
			}
		}

		public string DownloadErrorMessage
		{
			get
			{
				return Info.DownloadError;
			}
			set
			{
				if (Info.DownloadError != value)
				{
					Info.DownloadError = value;
					RaisePropertyChanged(ResourceStrings.Lookup(91305));
				}
			}
		}

		public bool IsPendingDeletion
		{
			get
			{
				return Info.IsPendingDeletion;
			}
			set
			{
				// AlbumViewModel filters and counts photos by this flag.
				if (Info.IsPendingDeletion != value)
				{
					Info.IsPendingDeletion = value;
					RaisePropertyChanged(ResourceStrings.Lookup(90910));
				}
			}
		}

		public long OrderFlag
		{
			get
			{
				return Info.OrderFlag;
			}
			set
			{
				if (Info.OrderFlag != value)
				{
					Info.OrderFlag = value;
					RaisePropertyChanged(ResourceStrings.Lookup(90942));
				}
			}
		}
	}
}
