/*
 * Wraps one recipe photo for a gallery, exposing its fields as change-notifying properties that
 * mostly write through to the underlying photo object. The bitmap is loaded from the image service
 * cache at construction when the photo is already downloaded. It is loaded again whenever
 * IsDownloaded changes, so a finished download updates the shown image. Each setter raises
 * PropertyChanged only when the value actually differs.
 */
using System.Windows.Media.Imaging;
using Photo = Recipes.RecipePhoto;
using PhotoGalleryViewModel = Recipes.AlbumViewModel;

namespace Paprika.Windows.Photos
{
    public class PhotoViewModel : global::Recipes.ObservableModel
    {
        private Photo _photo = null;
        private PhotoGalleryViewModel _gallery = null;
        private BitmapSource _bitmapSource = null;
        private bool _isDownloading = false;

        /// <summary>
        /// Photo DB entry
        /// </summary>
        public Photo Photo
        {
            get { return _photo; }
            set { _photo = value; }
        }

        /// <summary>
        /// Gallery this photo belongs to
        /// </summary>
        public PhotoGalleryViewModel Gallery
        {
            get { return _gallery; }
            set { _gallery = value; }
        }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="photo"></param>
        /// <param name="gallery"></param>
        public PhotoViewModel(Photo photo, PhotoGalleryViewModel gallery)
        {
            Photo = photo;
            Gallery = gallery;

            // Photos not yet downloaded start with a null bitmap, which stays null until
            // IsDownloaded is changed.
            if (photo.IsDownloaded)
            {
                _bitmapSource = global::Recipes.ImageService.Instance.LoadCachedBitmap(photo, 0);
            }
        }

        /// <summary>
        /// Dtor
        /// </summary>
        ~PhotoViewModel()
        {
            _bitmapSource = null;
            _gallery = null;
        }

        public string UniqueId
        {
            get
            {
                return Photo.Uid;
            }
        }

        /// <summary>
        /// Grab the photo name
        /// </summary>
        public string Name
        {
            get { return Photo.Name; }
            set
            {
                // The name is stored straight on the photo object, so an edit changes that shared
                // photo instance as well as this view.
                if (Photo.Name != value)
                {
                    Photo.Name = value;
                    RaisePropertyChanged(nameof(Name));
                }
            }
        }

        /// <summary>
        /// The bitmap of this photo, blank if is downloading or not downloaded
        /// </summary>
        public BitmapSource BitmapSource
        {
            get { return _bitmapSource; }
            set
            {
                // This is a reference comparison, so assigning a different bitmap object always
                // notifies, even if it holds the same pixels.
                if (_bitmapSource != value)
                {
                    _bitmapSource = value;
                    RaisePropertyChanged(nameof(BitmapSource));
                }
            }
        }

        /// <summary>
        /// IsDownloading is kept only in this view model and is not written to the photo.
        /// </summary>
        public bool IsDownloading
        {
            get { return _isDownloading; }
            set
            {
                if (_isDownloading != value)
                {
                    _isDownloading = value;
                    RaisePropertyChanged(nameof(IsDownloading));
                }
            }
        }

        public bool IsDownloaded
        {
            get { return Photo.IsDownloaded; }
            set
            {
                if (Photo.IsDownloaded != value)
                {
                    Photo.IsDownloaded = value;
                    RaisePropertyChanged(nameof(IsDownloaded));
                    // The bitmap is reloaded on a change in either direction. Because this runs
                    // after the IsDownloaded notification, listeners see the new flag before the
                    // new image.
                    BitmapSource = global::Recipes.ImageService.Instance.LoadCachedBitmap(Photo, 0);
                }
            }
        }

        /// <summary>
        /// IsLinked and LinkedUrl read and write the photo's download-error flag and download-error
        /// text.
        /// </summary>
        public bool IsLinked
        {
            get { return Photo.IsDownloadErrored; }
            set
            {
                if (Photo.IsDownloadErrored != value)
                {
                    Photo.IsDownloadErrored = value;
                    RaisePropertyChanged(nameof(IsLinked));
                }
            }
        }

        public string LinkedUrl
        {
            get { return Photo.DownloadError; }
            set
            {
                if (Photo.DownloadError != value)
                {
                    Photo.DownloadError = value;
                    RaisePropertyChanged(nameof(LinkedUrl));
                }
            }
        }

        public bool IsPrimary
        {
            get { return Photo.IsPendingDeletion; }
            set
            {
                if (Photo.IsPendingDeletion != value)
                {
                    Photo.IsPendingDeletion = value;
                    RaisePropertyChanged(nameof(IsPrimary));
                }
            }
        }

        /// <summary>
        /// Id writes through to the photo, so setting it changes the photo's own id too.
        /// </summary>
        public long Id
        {
            get { return Photo.Id; }
            set
            {
                if (Photo.Id != value)
                {
                    Photo.Id = value;
                    RaisePropertyChanged(nameof(Id));
                }
            }
        }
    }
}
