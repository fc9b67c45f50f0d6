/*
 * Holds the settings of one pending download in mutable properties. The constructor fills six of
 * them, each optional except the source. Handler and IsComplete are never set there, so they start
 * as null and false until callers assign them.
 */
namespace Recipes
{
    /// <summary>Describes a pending download.</summary>
    internal class DownloadItem
    {
        /// <summary>
        /// Backing field for Source, which the constructor requires and stores as given.
        /// </summary>
        private ImageQuality source;
        /// <summary>
        /// Backing field for Url, which stays null when the constructor gets no url.
        /// </summary>
        private string url;
        private bool isForced;
        private bool isRequired;
        private bool isBackground;
        private AlbumViewModel progress;
        /// <summary>
        /// Handler is not a constructor parameter, so callers must assign it afterwards.
        /// </summary>
        private Recipe4 handler;
        /// <summary>
        /// Starts false and is changed only through the IsComplete setter.
        /// </summary>
        private bool isComplete;

        public ImageQuality Source
        {
            get { return source; }
            set { source = value; }
        }

        public string Url
        {
            get { return url; }
            set { url = value; }
        }

        public bool IsForced
        {
            get { return isForced; }
            set { isForced = value; }
        }

        public bool IsRequired
        {
            get { return isRequired; }
            set { isRequired = value; }
        }

        public bool IsBackground
        {
            get { return isBackground; }
            set { isBackground = value; }
        }

        public AlbumViewModel Progress
        {
            get { return progress; }
            set { progress = value; }
        }

        public Recipe4 Handler
        {
            get { return handler; }
            set { handler = value; }
        }

        public bool IsComplete
        {
            get { return isComplete; }
            set { isComplete = value; }
        }

        /// <summary>
        /// All flags default to false and progress to null, so new DownloadItem(q) gives a plain
        /// item with only Source set.
        /// </summary>
        public DownloadItem(ImageQuality source, string url = null, bool isForced = false, bool isRequired = false,
            bool isBackground = false, AlbumViewModel progress = null)
        {
            Source = source;
            Url = url;
            IsForced = isForced;
            IsRequired = isRequired;
            IsBackground = isBackground;
            Progress = progress;
        }
    }
}
