using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Remembers the document found for the current window (same process and title) and counts how often
    /// its jump-list lookup found nothing; another window clears both.
    /// </summary>
    public class RecentFileCache
    {
        private const int MaxJumpListFileRetries = 5;

        private ApplicationInfo? _application;
        private DocumentInfo? _document;
        private int _jumpListFileRetries;

        public DocumentInfo? GetOrClearFromCache(ApplicationInfo application)
        {
            if (_application != null && _application.ProcessId == application.ProcessId
                && _application.ProcessName == application.ProcessName && _application.WindowTitle == application.WindowTitle)
                return _document;

            _application = application;
            _document = null;
            _jumpListFileRetries = 0;
            return null;
        }

        public void Cache(ApplicationInfo application, DocumentInfo document)
        {
            _application = application;
            _document = document;
        }

        /// <summary>Counts one more lookup when asked to, and tells whether the retries are used up.</summary>
        public bool CheckJumpListFileRetryExceeded(bool countRetry)
        {
            if (countRetry)
                _jumpListFileRetries++;
            return _jumpListFileRetries > MaxJumpListFileRetries;
        }
    }
}
