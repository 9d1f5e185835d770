/*
 * Watches one file path and raises Changed when that file is created, changed, deleted or renamed,
 * or when its folder is renamed. Start builds two watchers rooted one level above the file's
 * folder. The first, filtered by file name, reports events on the exact path. The second,
 * unfiltered, catches renames of the folder or the file. Stop disables, detaches and disposes
 * both. _syncLock serializes Start, Stop and the filtered handler.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle;

public class CustomTitleFileWatcher
{
    private readonly object _syncLock = new object();

    public event EventHandler Changed;
    private FileSystemWatcher _fileSystemWatcher;
    private FileSystemWatcher _fileSystemExtraWatcher;
    private readonly string _fileName;
    private readonly string _directoryName;
    private readonly string _parentDirectory;
    private readonly string _path;

    public CustomTitleFileWatcher(string path)
    {
        _path = path;
        // For C:\a\b\t.txt the folder is C:\a\b and the parent is C:\a. Watching from C:\a lets a
        // rename of b itself be seen.
        _directoryName = Path.GetDirectoryName(path);
        _parentDirectory = Path.GetDirectoryName(_directoryName);
        _fileName = Path.GetFileName(path);
        // The empty handler keeps Changed non-null, so OnChanged can invoke it without a null
        // check.
        Changed += (sender, args) => { };
    }

    public void Start()
    {
        lock (_syncLock)
        {
            // Calling Stop first makes a repeated Start replace the watchers rather than leave old
            // ones raising events.
            Stop();
            try 
            { 
                // With IncludeSubdirectories the name filter matches t.txt in any subfolder, so
                // OnFileSystemEvent compares full paths to keep only the target.
                _fileSystemWatcher = new FileSystemWatcher(_parentDirectory, _fileName);
                _fileSystemWatcher.Created += OnFileSystemEvent;
                _fileSystemWatcher.Changed += OnFileSystemEvent;
                _fileSystemWatcher.Deleted += OnFileSystemEvent;
                _fileSystemWatcher.Renamed += OnFileSystemEvent;
                _fileSystemWatcher.IncludeSubdirectories = true;
                _fileSystemWatcher.EnableRaisingEvents = true;

                // Has no filter, so folder renames reach OnFileSystemRenamed even though the file
                // name does not match them.
                _fileSystemExtraWatcher = new FileSystemWatcher(_parentDirectory);
                _fileSystemExtraWatcher.Renamed += OnFileSystemRenamed;
                _fileSystemExtraWatcher.IncludeSubdirectories = true;
                _fileSystemExtraWatcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                // Errors are only logged and never reach the caller, so watching may end up partly
                // or wholly off.
                ApplicationLog.WriteError(e);
            }
        }
    }

    public void Stop()
    {
        lock (_syncLock)
        {
            if (_fileSystemWatcher != null)
            {
                _fileSystemWatcher.EnableRaisingEvents = false;

                _fileSystemWatcher.Renamed -= OnFileSystemEvent;
                _fileSystemWatcher.Deleted -= OnFileSystemEvent;
                _fileSystemWatcher.Changed -= OnFileSystemEvent;
                _fileSystemWatcher.Created -= OnFileSystemEvent;
                _fileSystemWatcher.Dispose();
                _fileSystemWatcher = null;
            }

            if (_fileSystemExtraWatcher != null)
            {
                _fileSystemExtraWatcher.EnableRaisingEvents = false;
                _fileSystemExtraWatcher.Renamed -= OnFileSystemRenamed;
                _fileSystemExtraWatcher.Dispose();
                _fileSystemExtraWatcher = null;
            }
        }
    }

    private void OnFileSystemEvent(object sender, FileSystemEventArgs e)
    {
        lock (_syncLock)
        {
            // An event that waited on the lock while Stop ran finds the field null and is dropped.
            if (_fileSystemWatcher != null)
            {
                if (string.Compare(e.FullPath, _path, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    OnChanged();
                }
            }
        }
    }

    private void OnFileSystemRenamed(object sender, RenamedEventArgs e)
    {
        // Fires when the folder is renamed away and the file is inside it, when a folder
        // containing the file is renamed to the watched folder name, or when the file itself is
        // renamed away.
        if (((string.Compare(e.OldFullPath, _directoryName, StringComparison.OrdinalIgnoreCase) == 0) && (File.Exists(Path.Combine(e.FullPath, _fileName)))) ||
            ((string.Compare(e.FullPath, _directoryName, StringComparison.OrdinalIgnoreCase) == 0) && (File.Exists(Path.Combine(e.FullPath, _fileName)))) ||
            (string.Compare(e.OldFullPath, _path, StringComparison.OrdinalIgnoreCase) == 0))
        {
            OnChanged();
        }
    }

    private void OnChanged()
    {
        // Raised on the watcher's event thread, not the thread that called Start.
        Changed(this, EventArgs.Empty);
    }
}
