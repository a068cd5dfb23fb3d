/*
 * Raises Changed when one watched file path is created, changed, deleted or renamed, or when its
 * folder is renamed while holding the file. Both FileSystemWatcher instances are rooted one folder
 * above the file's folder and include subdirectories, and the handlers narrow events down to the
 * exact path. Start calls Stop first, so calling Start again replaces the watchers, and _syncRoot
 * guards creating, tearing down and checking them.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        private readonly object _syncRoot = new object();

        public event EventHandler Changed = delegate { };

        private FileSystemWatcher _fileWatcher;
        private FileSystemWatcher _directoryWatcher;
        private readonly string _fullPath;
        private readonly string _directoryWatcherSubPath;
        private readonly string _directoryWatcherSubSubPath;
        private readonly string _directoryWatcherFilter;

        public CustomTitleFileWatcher(string path)
        {
            this._fullPath = path;
            // For a path such as C:\a\b\title.txt this gives C:\a\b here, C:\a on the next line
            // and title.txt as the filter.
            _directoryWatcherSubPath = Path.GetDirectoryName(path);
            _directoryWatcherSubSubPath = Path.GetDirectoryName(_directoryWatcherSubPath);
            _directoryWatcherFilter = Path.GetFileName(path);
        }

        public void Start()
        {
            lock (_syncRoot)
            {
                Stop();

                try
                {
                    // If the root folder does not exist, the FileSystemWatcher constructor throws;
                    // the catch logs it, and no events are raised until a later Start succeeds.
                    _fileWatcher = new FileSystemWatcher(_directoryWatcherSubSubPath, _directoryWatcherFilter);
                    _fileWatcher.EnableRaisingEvents = true;
                    _fileWatcher.IncludeSubdirectories = true;
                    _fileWatcher.Created += FsWatcherOnChanged;
                    _fileWatcher.Changed += FsWatcherOnChanged;
                    _fileWatcher.Deleted += FsWatcherOnChanged;
                    _fileWatcher.Renamed += FsWatcherOnChanged;

                    // There is no filter here, so renames of any entry under the root, including
                    // the file's own folder, reach DirectoryWatcherOnRenamed.
                    _directoryWatcher = new FileSystemWatcher(_directoryWatcherSubSubPath);
                    _directoryWatcher.EnableRaisingEvents = true;
                    _directoryWatcher.IncludeSubdirectories = true;
                    _directoryWatcher.Renamed += DirectoryWatcherOnRenamed;
                    
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
            }
        }

        public void Stop()
        {
            lock (_syncRoot)
            {
                if (_fileWatcher != null)
                {
                    // Events are switched off before the handlers are detached and the watcher is
                    // disposed; clearing the field makes FsWatcherOnChanged drop any event still
                    // arriving.
                    _fileWatcher.EnableRaisingEvents = false;
                    _fileWatcher.Deleted -= FsWatcherOnChanged;
                    _fileWatcher.Created -= FsWatcherOnChanged;
                    _fileWatcher.Changed -= FsWatcherOnChanged;
                    _fileWatcher.Renamed -= FsWatcherOnChanged;
                    _fileWatcher.Dispose();
                    _fileWatcher = null;
                }

                if (_directoryWatcher != null)
                {
                    _directoryWatcher.EnableRaisingEvents = false;
                    _directoryWatcher.Renamed -= DirectoryWatcherOnRenamed;
                    _directoryWatcher.Dispose();
                    _directoryWatcher = null;
                }
            }
        }

        private void FsWatcherOnChanged(object sender, FileSystemEventArgs e)
        {
            lock (_syncRoot)
            {
                if (_fileWatcher != null)
                {
                    // The name filter matches that file name in any subfolder of the root, so only
                    // an exact path match, ignoring case, fires.
                    if (String.Compare(e.FullPath, _fullPath, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        FireFileUpdated();
                    }
                }
            }
        }

        // posalje update ak je rename na fajl, ili sa parent directorija, a postoji fajl
        // ili je rename na parent direktorij, a postoji fajl
        private void DirectoryWatcherOnRenamed(object sender, RenamedEventArgs e)
        {
            // Renaming C:\a\b to C:\a\c passes the first test when C:\a\c\title.txt exists, and
            // renaming title.txt itself to any name passes the last.
            if ((String.Compare(e.OldFullPath, _directoryWatcherSubPath, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _directoryWatcherFilter))) 
                || (String.Compare(e.FullPath, _directoryWatcherSubPath, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _directoryWatcherFilter))) 
                || String.Compare(e.OldFullPath, _fullPath, StringComparison.OrdinalIgnoreCase) == 0)
            {
                FireFileUpdated();
            }
        }
        
        private void FireFileUpdated()
        {
            // Changed starts with an empty handler, so it can be invoked without a null check.
            Changed(this, EventArgs.Empty);
        }
    }
}
