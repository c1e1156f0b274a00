using System;
using System.IO;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        private readonly object syncRoot = new();
        private FileSystemWatcher? _foldedADWatcher;
        private FileSystemWatcher? _profileWatcher;

        private readonly string _fileFullPath;
        private readonly string _fileName;
        private readonly string _oldFullPath;
        private readonly string _watcherDirectory;

        /// <summary>
        /// The empty default handler lets NotifyChange invoke without a null check.
        /// </summary>
        public event EventHandler Changed = delegate { };

        public CustomTitleFileWatcher(string path)
        {
            _fileFullPath = path;
            _oldFullPath = Path.GetDirectoryName(path)!;
            // Watchers are rooted one level above the file's folder so that renames of that folder
            // are seen as well.
            _watcherDirectory = Path.GetDirectoryName(_oldFullPath)!;
            _fileName = Path.GetFileName(path);
        }

        public void Start()
        {
            lock (syncRoot)
            {
                try
                {
                    // Disposes any earlier watchers first, so calling Start twice never leaves two
                    // sets raising events.
                    Stop();
                    _profileWatcher = new FileSystemWatcher(_watcherDirectory, _fileName);
                    _foldedADWatcher = new FileSystemWatcher(_watcherDirectory);

                    _profileWatcher.Changed += ProfileWatcher_Changed;
                    _profileWatcher.Created += ProfileWatcher_Changed;
                    _profileWatcher.Deleted += ProfileWatcher_Changed;
                    _profileWatcher.Renamed += ProfileWatcher_Changed;
                    _profileWatcher.IncludeSubdirectories = true;
                    _profileWatcher.EnableRaisingEvents = true;

                    _foldedADWatcher.Renamed += FoldedADWatcher_Changed;
                    _foldedADWatcher.IncludeSubdirectories = true;
                    _foldedADWatcher.EnableRaisingEvents = true;
                }
                catch (Exception exception)
                {
                    // A missing directory or watcher failure is logged rather than thrown, leaving
                    // the instance not watching.
                    ApplicationLog.WriteError(exception);
                }
            }
        }

        public void Stop()
        {
            lock (syncRoot)
            {
                if (_profileWatcher != null)
                {
                    _profileWatcher.EnableRaisingEvents = false;
                    _profileWatcher.Changed -= ProfileWatcher_Changed;
                    _profileWatcher.Created -= ProfileWatcher_Changed;
                    _profileWatcher.Deleted -= ProfileWatcher_Changed;
                    _profileWatcher.Renamed -= ProfileWatcher_Changed;
                    _profileWatcher.Dispose();
                    _profileWatcher = null;
                }

                if (_foldedADWatcher != null)
                {
                    _foldedADWatcher.EnableRaisingEvents = false;
                    _foldedADWatcher.Renamed -= FoldedADWatcher_Changed;
                    _foldedADWatcher.Dispose();
                    _foldedADWatcher = null;
                }
            }
        }

        private void ProfileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            lock (syncRoot)
            {
                // Events queued after Stop has cleared the watcher are dropped here.
                if (_profileWatcher == null)
                    return;
            }

            // Raised outside the lock: a handler waiting for a lock whose holder stops this
            // watcher would otherwise deadlock. The filter matches the name in any subfolder, so
            // only the exact configured path counts; the comparison is case-sensitive.
            if (string.Compare(e.FullPath, _fileFullPath, StringComparison.Ordinal) == 0)
                NotifyChange();
        }

        private void FoldedADWatcher_Changed(object sender, RenamedEventArgs e)
        {
            // Raises the event when the file's parent folder is renamed away from or back to its
            // expected path and the file exists at the new location, or when the file itself is
            // renamed away.
            if ((string.Compare(e.OldFullPath, _oldFullPath, StringComparison.Ordinal) == 0 && File.Exists(Path.Combine(e.FullPath, _fileName)))
                || (string.Compare(e.FullPath, _oldFullPath, StringComparison.Ordinal) == 0 && File.Exists(Path.Combine(e.FullPath, _fileName)))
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
