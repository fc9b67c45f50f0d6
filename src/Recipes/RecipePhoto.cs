using System.Collections.Specialized;
using System.ComponentModel.DataAnnotations.Schema;

namespace Recipes
{
    /// <summary>
    /// Photo attached to a recipe. Deletion depends on whether the photo has been synced.
    /// </summary>
    public class RecipePhoto : SyncableEntity
    {
        private string name;

        private long orderFlag;

        private string fileName;

        private string photoHash;

        private string recipeUid;

        private string downloadError;

        private bool isDownloaded;

        private bool isDownloadErrored;

        private bool isUploaded;

        private bool isPendingDeletion;

        private int pixelWidth;

        private int pixelHeight;

        /// <summary>
        /// The user-friendly name for the photo. This is a legacy field which is duplicated from the <see cref="FileName" /> property.
        /// </summary>
        [Column("name")]
        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        /// <summary>
        /// Used to sort the list of photos in the UI and in exports.
        /// </summary>
        [Column("order_flag")]
        public long OrderFlag
        {
            get
            {
                return orderFlag;
            }
            set
            {
                orderFlag = value;
            }
        }

        /// <summary>
        /// Server-side filename.  This is the same value as the <see cref="SyncableEntity.Uid" /> with an image extension appended.
        /// </summary>
        [Column("filename")]
        public string FileName
        {
            get
            {
                return fileName;
            }
            set
            {
                fileName = value;
            }
        }

        /// <summary>
        /// A hash value representing the unique contents of the image file.  For example, if a photo was rotated or resized this value would change.
        /// </summary>
        [Column("photo_hash")]
        public string PhotoHash
        {
            get
            {
                return photoHash;
            }
            set
            {
                photoHash = value;
            }
        }

        /// <summary>
        /// Foreign key for parent recipe.
        /// </summary>
        [Column("recipe_uid")]
        public string RecipeUid
        {
            get
            {
                return recipeUid;
            }
            set
            {
                recipeUid = value;
            }
        }

        /// <summary>
        /// Download error message.
        /// </summary>
        [Column("download_error_message")]
        public string DownloadError
        {
            get
            {
                return downloadError;
            }
            set
            {
                downloadError = value;
            }
        }

        /// <summary>
        /// A photo cannot be marked as downloaded in the app until its thumbnail and full-size are saved to the respective user folders.
        /// </summary>
        [Column("is_downloaded")]
        public bool IsDownloaded
        {
            get
            {
                return isDownloaded;
            }
            set
            {
                isDownloaded = value;
            }
        }

        [Column("is_download_errored")]
        public bool IsDownloadErrored
        {
            get
            {
                return isDownloadErrored;
            }
            set
            {
                isDownloadErrored = value;
            }
        }

        /// <summary>
        /// A photo is flagged as uploaded after it and all its properties are successfully uploaded to the server.  If it fails then the entire transaction is rolledback.
        /// </summary>
        [Column("is_uploaded")]
        public bool IsUploaded
        {
            get
            {
                return isUploaded;
            }
            set
            {
                isUploaded = value;
            }
        }

        [Column("is_pending_deletion")]
        public bool IsPendingDeletion
        {
            get
            {
                return isPendingDeletion;
            }
            set
            {
                isPendingDeletion = value;
            }
        }

        /// <summary>
        /// The file name is derived from Uid at construction. If Uid is assigned later, FileName is
        /// not updated.
        /// </summary>
        public RecipePhoto()
        {
            FileName = Uid + ".jpg";
        }

        /// <summary>
        /// Key names here are the sync dictionary format. "local_folder" carries the Uid and
        /// "key_name" the file name.
        /// </summary>
        public override OrderedDictionary ToDictionary()
        {
            return new OrderedDictionary
            {
                ["local_folder"] = Uid,
                ["key_name"] = FileName,
                ["name"] = Name,
                ["is_default"] = (Status == "default"),
                ["order_flag"] = OrderFlag,
                ["recipe_uid"] = RecipeUid,
                ["photo_hash"] = PhotoHash
            };
        }

        /// <summary>
        /// Any pending image work is cancelled before the row or file is touched, so no transfer
        /// runs against a deleted photo.
        /// </summary>
        public override void DeleteEntity()
        {
            if (ImageService.Instance.IsPending(this))
            {
                ImageService.Instance.CancelOrRemovePending(this);
            }
            // A synced photo is only flagged, so the deletion can still be sent. An unsynced one
            // is removed locally straight away.
            if (IsSynced)
            {
                Stores.PhotoMapper.Register(this);
            }
            else
            {
                // An Id of 0 means the photo was never inserted, so there is no row to delete, but
                // its file is still removed.
                if (this.Id != 0L)
                {
                    Stores.PhotoMapper.Delete(this);
                }
                ImageService.Instance.DeleteItemFile(this);
            }
        }

        /// <summary>
        /// Deletes a photo without marking it pending deletion, regardless of the state of <see cref="SyncableEntity.IsSynced" />.
        /// </summary>
        public override void DeleteEntityFromSync()
        {
            if (ImageService.Instance.IsPending(this))
            {
                ImageService.Instance.CancelOrRemovePending(this);
            }
            Stores.PhotoMapper.Delete(this);
            ImageService.Instance.DeleteItemFile(this);
        }

        /// <summary>
        /// Pixel size is fetched lazily from the image cache, and only once the photo is
        /// downloaded. A size of (0, 0) means not yet known.
        /// </summary>
        public (int, int) Dimensions
        {
            get
            {
                if (pixelWidth == 0 && pixelHeight == 0 && IsDownloaded)
                {
                    var (width, height) = ImageService.Instance.GetCachedPixelSize(this);
                    pixelWidth = width;
                    pixelHeight = height;
                }
                return (pixelWidth, pixelHeight);
            }
        }
    }
}
