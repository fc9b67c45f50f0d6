/*
 * Base for exporters that carries progress reporting and cancellation. Setting Processed or Total
 * immediately passes the current (processed, total) pair to the attached IExportProgress, if there
 * is one. Subclasses set Total once, raise Processed per item and call ThrowIfCancelled between
 * items.
 */
using System;
using System.Threading;

namespace Recipes
{
    // "Exports" the data to some place.
    public class ExportTaskBase
    {
        /// <summary>
        /// The callback receives the running processed count and the total every time either value
        /// is set.
        /// </summary>
        public interface IExportProgress
        {
            void ExportProgress(int progress, int total);
        }

        private int processed;
        private int total;
        private ExportTaskBase.IExportProgress progress;
        private CancellationToken cancellationToken;
        public int Processed
        {
            get
            {
                return this.processed;
            }
            // Subclasses write "Processed += 1", which reads and then sets the value, so each
            // increment fires one report. With Total set to 3 on a fresh instance, the reports are
            // (0,3), (1,3), (2,3) and (3,3).
            set
            {
                this.processed = value;
                if (this.Progress != null)
                {
                    this.Progress.ExportProgress(this.processed, this.total);
                }
            }
        }
        public int Total
        {
            get
            {
                return this.total;
            }
            set
            {
                this.total = value;
                if (this.Progress != null)
                {
                    this.Progress.ExportProgress(this.processed, this.total);
                }
            }
        }
        public ExportTaskBase.IExportProgress Progress
        {
            get
            {
                return this.progress;
            }
            set
            {
                this.progress = value;
            }
        }
        public System.Threading.CancellationToken CancellationToken
        {
            get
            {
                return this.cancellationToken;
            }
            set
            {
                this.cancellationToken = value;
            }
        }
        /// <summary>
        /// ThrowIfCancellationRequested throws OperationCanceledException once the token is
        /// cancelled. An unset, default token can never be cancelled.
        /// </summary>
        protected void ThrowIfCancelled()
        {
            this.CancellationToken.ThrowIfCancellationRequested();
        }
    }
}
