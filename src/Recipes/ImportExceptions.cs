/*
 * Defines two exceptions used by importers. CheckLimit fills ImportCanceledException with the
 * imported and failed counts when an import is stopped. ImportFailedException keeps a separate
 * Reason string, while its Message always comes from Strings.TimeoutErrorText.
 */
namespace Recipes {
    public class ImportCanceledException : System.Exception {
        private int importedCount;
        private int failedCount;
        
        public ImportCanceledException() {
        }
        
        public ImportCanceledException(string message) : base(message) {
        }
        
        public ImportCanceledException(string message, System.Exception innerException) : base(message, innerException) {
        }
        
        public int ImportedCount {
            get {
                return this.importedCount;
            }
            set {
                this.importedCount = value;
            }
        }
        
        public int FailedCount {
            get {
                return this.failedCount;
            }
            set {
                this.failedCount = value;
            }
        }
    }
    
    public class ImportFailedException : System.Exception {
        private readonly string reason;
        
        /// <summary>
        /// Every instance gets the same base message. The caller's text is available only through
        /// Reason.
        /// </summary>
        public ImportFailedException(string reason) : base(Strings.TimeoutErrorText) {
            this.reason = reason;
        }
        
        public string Reason {
            get {
                return this.reason;
            }
        }
    }
}
