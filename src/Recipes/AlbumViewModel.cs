/*
 * Keeps the photos of one album as PhotoViewModel wrappers and tracks the selected photo, the
 * album thumbnail and the count of photos not pending deletion. One constructor loads photos from
 * Stores.PhotoMapper by the album's Uid and picks a starting selection. The other builds them from
 * a RecipeEditor working copy and stores it as Source, which every add, remove, delete and save
 * method calls through. After changing the working copy, those methods call RefreshThumbnail
 * and/or UpdatePhotoCount so the bound thumbnail and count stay in step. OnDownloadChanged,
 * registered through Subscribe on MessageBus under the album's Uid, copies download progress onto
 * the matching photo.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using Telerik.Windows.Media.Imaging;

namespace Recipes
{
	public class AlbumViewModel : ObservableModel
	{
		/// <summary>
		/// Holds every photo, including those marked pending deletion; VisiblePhotos and
		/// FilteredPhotos hide those.
		/// </summary>
		private ObservableCollection<PhotoViewModel> photos;

		/// <summary>
		///     The photo album this context object represents.
		/// </summary>
		private Recipe4 album;

		/// <summary>
		/// Only the RecipeEditor constructor or the public setter assigns this, and the methods
		/// that commit changes dereference it.
		/// </summary>
		private RecipeEditor source;

		private PhotoViewModel selectedPhoto;

		public ObservableCollection<PhotoViewModel> Photos
		{
			get
			{
				return photos;
			}
			set
			{
				if (photos != value)
				{
					photos = value;
					RaisePropertyChanged(ResourceStrings.Lookup(95125));
				}
			}
		}

		public Recipe4 Album
		{
			get
			{
				return album;
			}
			set
			{
				album = value;
			}
		}

		/// <summary>
		///     Reference to the working copy, used to commit changes.
		/// </summary>
		public RecipeEditor Source
		{
			get
			{
				return source;
			}
			set
			{
				source = value;
			}
		}

		public PhotoViewModel SelectedPhoto
		{
			get
			{
				return selectedPhoto;
			}
			set
			{
				if (selectedPhoto != value)
				{
					selectedPhoto = value;
					RaisePropertyChanged(ResourceStrings.Lookup(167521));
				}
			}
		}

		/// <summary>
		/// The getter returns 0 when nothing is selected, and -1 if the selected photo is not in
		/// Photos.
		/// </summary>
		public int SelectedPhotoIndex
		{
			get
			{
				if (selectedPhoto == null)
				{
					return 0;
				}
				return Photos.IndexOf(selectedPhoto);
			}
			set
			{
				// Out-of-range input falls back to 0: with 3 photos, 5 or -1 selects the first
				// photo.
				var num = (value < Photos.Count && value >= 0) ? value : 0;
				int selectedPhotoIndex = SelectedPhotoIndex;
				// The null check matters because the getter reports 0 when nothing is selected, so
				// setting 0 would otherwise be skipped.
				if (num != selectedPhotoIndex || SelectedPhoto == null)
				{
					SelectedPhoto = Photos[num];
					RaisePropertyChanged(ResourceStrings.Lookup(167457));
				}
			}
		}

		private System.Windows.Media.Imaging.BitmapSource thumbnailBitmapSource;

		public BitmapSource ThumbnailBitmapSource
		{
			get
			{
				return thumbnailBitmapSource;
			}
			set
			{
				if (thumbnailBitmapSource != value)
				{
					thumbnailBitmapSource = value;
					RaisePropertyChanged(ResourceStrings.Lookup(170991));
				}
			}
		}

		/// <summary>
		/// Returns an absolute URI only when its scheme starts with the looked-up prefix; blank,
		/// relative or other-scheme text gives null.
		/// </summary>
		public static Uri ParseUri(string incomingText)
		{
			if (!string.IsNullOrWhiteSpace(incomingText))
			{
				Uri.TryCreate(incomingText, UriKind.Absolute, out Uri uri);
				if (uri != null && uri.Scheme.StartsWith(ResourceStrings.Lookup(170881)))
				{
					return uri;
				}
			}
			return null;
		}

		public Uri ImageUri
		{
			get
			{
				string imageUrl = Album.ImageUrl;
				if (imageUrl != null && (ParseUri(imageUrl) is Uri result))
				{
					return result;
				}
				return null;
			}
		}

		/// <summary>
		/// The default view belongs to the current Photos instance; the filter is set on every read
		/// and hides photos pending deletion.
		/// </summary>
		public ICollectionView FilteredPhotos
		{
			get
			{
				ICollectionView defaultView = CollectionViewSource.GetDefaultView(Photos);
				defaultView.Filter = (object item) => !(item as PhotoViewModel).IsPendingDeletion;
				return defaultView;
			}
		}

		public IEnumerable<PhotoViewModel> VisiblePhotos
		{
			get
			{
				// Lazily evaluated, so each enumeration reflects the current deletion flags.
				return Photos.Where((PhotoViewModel photo) => !photo.IsPendingDeletion);
			}
		}

		private int numPhotos;

		private string numPhotosFmt;

		public int NumPhotos
		{
			get
			{
				return numPhotos;
			}
			set
			{
				if (numPhotos != value)
				{
					numPhotos = value;
					RaisePropertyChanged(ResourceStrings.Lookup(170568));
				}
			}
		}

		public string NumPhotosFmt
		{
			get
			{
				return numPhotosFmt;
			}
			set
			{
				if (numPhotosFmt != value)
				{
					numPhotosFmt = value;
					RaisePropertyChanged(ResourceStrings.Lookup(170614));
				}
			}
		}

		/// <summary>
		/// Must run after each add or deletion mark so NumPhotos and its formatted text match the
		/// visible photos.
		/// </summary>
		private void UpdatePhotoCount()
		{
			NumPhotos = VisiblePhotos.Count();
			NumPhotosFmt = Strings.FormatDateCount(NumPhotos);
		}

		public AlbumViewModel(Recipe4 album, RecipePhoto selected)
		{
			// Photos is filled before Album is set and SelectInitialPhoto runs, because selection
			// reads both; this path sets no Source and loads no thumbnail.
			Photos = new ObservableCollection<PhotoViewModel>(from photo in (IEnumerable<RecipePhoto>)Stores.PhotoMapper.GetItemsByName(album.Uid)
												  select CreatePhoto(photo));
			Album = album;
			SelectInitialPhoto(selected);
			UpdatePhotoCount();
		}

		/// <summary>
		///     Initialize the photos from the working copy.
		/// </summary>
		/// <param name="info"></param>
		public AlbumViewModel(RecipeEditor info)
		{
			// Source must be set before RefreshThumbnail, which reads Source.Data and
			// Source.ThumbnailPending.
			Source = info;
			Album = info.Data;
			Photos = new ObservableCollection<PhotoViewModel>(from photo in info.SortedEntries
												  select WrapPhoto(photo));
			RefreshThumbnail();
			UpdatePhotoCount();
		}

		~AlbumViewModel()
		{
			thumbnailBitmapSource = null;
			selectedPhoto = null;
			photos = null;
			Source = null;
		}

		public void ReleaseBitmaps()
		{
			// Queues each photo's Info with ImageService, passing false, including photos pending
			// deletion.
			Photos.ToList().ForEach(delegate (PhotoViewModel photo)
			{
				ImageService.Instance.QueueForDownload(photo.Info, false);
			});
		}

		public void Subscribe()
		{
			// Keyed by Album.Uid, so Unsubscribe only removes this handler if Album has not been
			// replaced in between.
			MessageBus.Instance.Subscribe<ScheduleEntry>(OnDownloadChanged, Album.Uid);
		}

		public void Unsubscribe()
		{
			MessageBus.Instance.Unsubscribe<ScheduleEntry>(OnDownloadChanged, Album.Uid);
		}

		/// <summary>
		/// Clears the photo's thumbnail in the working copy; the photo stays in Photos and the
		/// count is unchanged.
		/// </summary>
		public async Task RemovePhotoAsync(PhotoViewModel photo)
		{
			await Source.ClearThumbnailAsync(photo.Info);
			RefreshThumbnail();
		}

		public void DeleteThumbnail()
		{
			Source.DeleteThumbnail();
			RefreshThumbnail();
		}

		private void RefreshThumbnail()
		{
			ThumbnailBitmapSource = ImageService.Instance.LoadSourceBitmap(Source.Data, Source.ThumbnailPending);
		}

		/// <summary>
		/// Opens the file and decodes only the first frame's header (DelayCreation); any exception
		/// is logged and reported as false.
		/// </summary>
		public bool IsValidImageFile(string path)
		{
			if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
			{
				return false;
			}
			try
			{
				using (ProfileScope scope = Profiler.Begin2(ResourceStrings.Lookup(170603), path))
				{
					using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
					{
						BitmapFrame bitmapFrame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
						return bitmapFrame.PixelWidth > 0 && bitmapFrame.PixelHeight > 0;
					}
				}
			}
			catch (Exception ex)
			{
				TraceLog.LogError(ResourceStrings.Lookup(170519) + path + ResourceStrings.Lookup(169983) + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// The new photo is appended to the end of Photos, not placed by the working copy's sort
		/// order.
		/// </summary>
		public async Task AddBitmapAsync(BitmapSource bitmap)
		{
			using (ProfileScope scope = Profiler.Begin2(ResourceStrings.Lookup(79363), null))
			{
				RecipePhoto info = await Source.AddPhotoAsync(bitmap, ImageService.ExifOrientation.Normal, true);
				Photos.Add(new PhotoViewModel(info, this));
				RefreshThumbnail();
				UpdatePhotoCount();
			}
		}

		/// <summary>
		/// The stream is disposed once AddStreamAsync completes; exceptions from opening or reading
		/// propagate to the caller.
		/// </summary>
		public async Task AddFileAsync(string path)
		{
			using (ProfileScope scope = Profiler.Begin2(ResourceStrings.Lookup(79575), path))
			{
				using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
				{
					RecipePhoto info = await Source.AddStreamAsync(stream, true);
					Photos.Add(new PhotoViewModel(info, this));
				}
				RefreshThumbnail();
				UpdatePhotoCount();
			}
		}

		/// <summary>
		/// The photo stays in Photos; the flag hides it from the filtered views and lowers the
		/// count.
		/// </summary>
		public void MarkPendingDeletion(PhotoViewModel photo)
		{
			photo.IsPendingDeletion = true;
			Source.MarkEntryDeleted(photo.Info);
			UpdatePhotoCount();
		}

		private int? FindIndexByFileName(string fileName)
		{
			// Takes the first photo whose file name matches; null when none does.
			PhotoViewModel match = Photos.Where((PhotoViewModel photo) => fileName == photo.Info.FileName).FirstOrDefault();
			if (match != null)
			{
				int num = Photos.IndexOf(match);
				if (num >= 0)
				{
					return num;
				}
			}
			return null;
		}

		private int? FindIndexById(string id)
		{
			PhotoViewModel match = Photos.Where((PhotoViewModel photo) => id == photo.PhotoId).FirstOrDefault();
			if (match != null)
			{
				int num = Photos.IndexOf(match);
				if (num >= 0)
				{
					return num;
				}
			}
			return null;
		}

		/// <summary>
		/// Matches only by Uid; a null photo or an unknown Uid gives null.
		/// </summary>
		public int? FindIndex(RecipePhoto photo)
		{
			if (photo != null)
			{
				RecipePhoto entry = photo;
				int? num = FindIndexById(entry.Uid);
				if (num.HasValue)
				{
					int value = num.GetValueOrDefault();
					return value;
				}
			}
			return null;
		}

		public void OnDownloadChanged(ScheduleEntry entry)
		{
			// Entries for photos not in this album are ignored.
			int? num = FindIndex(entry.Item);
			if (!num.HasValue)
			{
				return;
			}
			switch (entry.Category)
			{
				default:
					return;
				case AisleCategory.Produce:
					Photos[num.Value].IsDownloading = true;
					return;
				// Success clears any earlier error and copies IsDownloaded from the item; if that
				// flag changes, the photo drops its cached bitmaps.
				case AisleCategory.Dairy:
					{
						PhotoViewModel photo = Photos[num.Value];
						photo.IsDownloading = false;
						photo.DownloadErrorMessage = null;
						photo.IsDownloadErrored = false;
						photo.IsDownloaded = entry.Item.IsDownloaded;
						return;
					}
				// Both categories record a failure, carrying the item's DownloadError message.
				case AisleCategory.Meat:
				case AisleCategory.Bakery:
					{
						PhotoViewModel photo2 = Photos[num.Value];
						photo2.IsDownloading = false;
						photo2.IsDownloadErrored = true;
						photo2.DownloadErrorMessage = entry.Item.DownloadError;
						break;
					}
			}
		}

		/// <summary>
		/// The explicit photo is found by Uid, falling back to index 0. Only when none was passed
		/// is Album.PhotoLarge matched by file name: if it names the third photo, index 2 is
		/// selected. An explicit photo that is not found gives index 0 without trying the file
		/// name.
		/// </summary>
		private void SelectInitialPhoto(RecipePhoto selected)
		{
			if (Photos.Count == 0)
			{
				SelectedPhoto = null;
				return;
			}
			int num = FindIndex(selected) ?? 0;
			if (selected == null && !string.IsNullOrEmpty(Album.PhotoLarge))
			{
				num = FindIndexByFileName(Album.PhotoLarge) ?? 0;
			}
			SelectedPhoto = Photos[num];
		}

		public async Task SaveBitmapAsync(PhotoViewModel photo)
		{
			// Returns early unless the photo is non-null, dirty and has an editable bitmap.
			if (!(((photo?.IsBitmapDirty == true) ? photo.RadBitmap : null) is RadBitmap radBitmap))
			{
				return;
			}
			byte[] array = await ImageService.Instance.EncodeJpegBytesAsync(radBitmap.Bitmap, 10485760, 90, true);
			await Source.SetEntryPhotoAsync(photo.Info, array);
			// Clears the dirty flag only if the bitmap is still the one saved, so an edit assigned
			// during the awaits stays dirty.
			if ((object)photo.RadBitmap == radBitmap)
			{
				photo.IsBitmapDirty = false;
			}
		}

		private PhotoViewModel CreatePhoto(RecipePhoto photo)
		{
			return new PhotoViewModel(photo, this);
		}

		private PhotoViewModel WrapPhoto(RecipePhoto photo)
		{
			return new PhotoViewModel(photo, this);
		}
	}
}
