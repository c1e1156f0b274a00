/*
 * Watches one file path and raises Changed when that file is changed, created, deleted or renamed,
 * or when a folder rename moves the file. Start builds two recursive FileSystemWatchers rooted at
 * the file's grandparent folder: one filtered to the file name, one listening for renames of any
 * entry. Their handlers compare reported paths ordinally with the configured paths before calling
 * NotifyChange. Start and Stop share one lock.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        private readonly object syncRoot = new();
        private FileSystemWatcher? _folderWatcher;
        private FileSystemWatcher? _fileWatcher;

        private readonly string _fileFullPath;
        private readonly string _fileName;
        private readonly string _directoryFullPath;
        private readonly string _watcherDirectory;

        /// <summary>
        /// Starts with an empty delegate so NotifyChange can invoke it without a null check.
        /// </summary>
        public event EventHandler Changed = delegate { };

        /// <summary>
        /// For C:\a\b\t.txt the folder is C:\a\b, the watched root C:\a and the name t.txt; rooting
        /// one level up lets renames of the file's own folder be seen.
        /// </summary>
        public CustomTitleFileWatcher(string path)
        {
            _fileFullPath = path;
            _directoryFullPath = Path.GetDirectoryName(path)!;
            _watcherDirectory = Path.GetDirectoryName(_directoryFullPath)!;
            _fileName = Path.GetFileName(path);
        }

        public void Start()
        {
            lock (syncRoot)
            {
                try
                {
                    // Stopping first means a repeated Start replaces the existing watchers instead
                    // of leaving old ones raising events.
                    Stop();
                    _fileWatcher = new FileSystemWatcher(_watcherDirectory, _fileName);
                    _folderWatcher = new FileSystemWatcher(_watcherDirectory);

                    _fileWatcher.Changed += FileWatcher_Changed;
                    _fileWatcher.Created += FileWatcher_Changed;
                    _fileWatcher.Deleted += FileWatcher_Changed;
                    _fileWatcher.Renamed += FileWatcher_Changed;
                    _fileWatcher.IncludeSubdirectories = true;
                    _fileWatcher.EnableRaisingEvents = true;

                    _folderWatcher.Renamed += FolderWatcher_Changed;
                    _folderWatcher.IncludeSubdirectories = true;
                    _folderWatcher.EnableRaisingEvents = true;
                }
                catch (Exception exception)
                {
                    // Failures such as a missing root folder are logged and swallowed, so Start
                    // does not throw.
                    ApplicationLog.WriteError(exception);
                }
            }
        }

        public void Stop()
        {
            lock (syncRoot)
            {
                if (_fileWatcher != null)
                {
                    // Raising is disabled before handlers are detached and the watcher disposed;
                    // the null field makes late callbacks in FileWatcher_Changed return early.
                    _fileWatcher.EnableRaisingEvents = false;
                    _fileWatcher.Changed -= FileWatcher_Changed;
                    _fileWatcher.Created -= FileWatcher_Changed;
                    _fileWatcher.Deleted -= FileWatcher_Changed;
                    _fileWatcher.Renamed -= FileWatcher_Changed;
                    _fileWatcher.Dispose();
                    _fileWatcher = null;
                }

                if (_folderWatcher != null)
                {
                    _folderWatcher.EnableRaisingEvents = false;
                    _folderWatcher.Renamed -= FolderWatcher_Changed;
                    _folderWatcher.Dispose();
                    _folderWatcher = null;
                }
            }
        }

        private void FileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            lock (syncRoot)
            {
                if (_fileWatcher == null)
                    return;
            }

            // Raised outside the lock: a handler waiting for a lock whose holder stops this
            // watcher would otherwise deadlock. The filter matches the name in any subfolder, so
            // only the exact configured path counts; the comparison is case-sensitive.
            if (string.Compare(e.FullPath, _fileFullPath, StringComparison.Ordinal) == 0)
                NotifyChange();
        }

        /// <summary>
        /// Notifies when the file's folder is renamed and the file exists at the new location, when
        /// another folder is renamed to the file's folder path and holds the file, or when the file
        /// itself is renamed away.
        /// </summary>
        private void FolderWatcher_Changed(object sender, RenamedEventArgs e)
        {
            if ((string.Compare(e.OldFullPath, _directoryFullPath, StringComparison.Ordinal) == 0 && File.Exists(Path.Combine(e.FullPath, _fileName)))
                || (string.Compare(e.FullPath, _directoryFullPath, StringComparison.Ordinal) == 0 && File.Exists(Path.Combine(e.FullPath, _fileName)))
                || (string.Compare(e.OldFullPath, _fileFullPath, StringComparison.Ordinal) == 0))
            {
                NotifyChange();
            }
        }

        private void NotifyChange()
        {
            Changed(this, EventArgs.Empty);
        }
    }
}
