using System;
using System.Collections.Generic;
using System.IO;
using VALSANO.Reactor;
using System.Threading;

namespace VALSANO.Unity.Editor
{
    /// <summary> A straightforward file system watcher that makes sure each file change is only reported once </summary>
    public class ksFileWatcher
    {
        [Flags] public enum Flags { NONE = 0, INCLUDE_SUBDIRECTORIES = 1, FILE_CHANGED = 2, FILE_CREATED = 4, FILE_DELETED = 8, FILE_RENAMED = 16, ALL = 255 };
        /// <summary>
        /// A change is delivered only if no newer change arrives within 30 ms. A create or delete
        /// waits 2 ms for a partner event.
        /// </summary>
        private const int CHANGE_DELAY_MS = 30;
        private const int RENAME_DELAY_MS = 2;

		private List<FileSystemWatcher> m_watchers = new List<FileSystemWatcher>();
        private FileSystemEventArgs m_delayedEvent = null, m_changeEvent = null;
        private object m_lock = new object(), m_changeLock = new object();

		/// <summary> Constructs and registers a file watcher with the given options </summary>
		public ksFileWatcher(FileSystemEventHandler handler, string fileTypeFilter, params string[] paths)
		{
            Watch(paths, handler, fileTypeFilter, Flags.ALL);
        }

        /// <summary> Constructs a file watcher with the given options </summary>
        public ksFileWatcher(FileSystemEventHandler handler, string fileTypeFilter, Flags flags, params string[] paths)
        {
            Watch(paths, handler, fileTypeFilter, flags);
        }

        /// <summary> Starts monitoring </summary>
        public void Start()
        {
            foreach (FileSystemWatcher watcher in m_watchers)
            {
                try
                {
                    watcher.EnableRaisingEvents = true;
                }
                catch (Exception e)
                {
                    ksLog.Error(this, "Error starting file system watcher", e);
                }
            }
        }

        /// <summary> Stops monitoring </summary>
        public void Stop()
        {
            foreach (FileSystemWatcher watcher in m_watchers)
            {
                try
                {
                    watcher.EnableRaisingEvents = false;
                }
                catch (Exception e)
                {
                    ksLog.Error(this, "Error stopping file system watcher", e);
                }
            }
        }

        /// <summary> Initializes the file system watchers </summary>
        private void Watch(string[] paths, FileSystemEventHandler handler, string filter, Flags flags)
        {
            if (filter == null || filter.Length == 0)
                filter = "*";
            // Filters are separated by '|'. "*.cs|*.txt" makes two watchers per path, each with
            // one filter.
            string[] subFilters = filter.Split(new char[] { '|' });
            foreach (string path in paths)
            {
                foreach (string subFilter in subFilters)
                {
                    try
                    {
                        if (!Directory.Exists(path))
                        {
                            ksLog.Info(this, "Will not watch '" + path + "' because the path does not exist.");
                            // A missing path is skipped with a log message and does not throw.
                            continue;
                        }
                        FileSystemWatcher fileWatcher = new FileSystemWatcher();
                        fileWatcher.Path = path;
                        fileWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastAccess;
                        fileWatcher.Filter = subFilter;
                        fileWatcher.IncludeSubdirectories = (flags & Flags.INCLUDE_SUBDIRECTORIES) != 0;
                        if ((flags & Flags.FILE_CHANGED) != 0)
                            fileWatcher.Changed += ChangeHandler(handler);
                        FileSystemEventHandler deleteHandler = CreateDeleteHandler(handler, path, flags);
                        // Created and Deleted always use this handler. It applies the CREATED and
                        // DELETED flags itself before delivering.
                        fileWatcher.Created += deleteHandler;
                        fileWatcher.Deleted += deleteHandler;
                        if ((flags & Flags.FILE_RENAMED) != 0)
                            fileWatcher.Renamed += (sender, args) => { handler(sender, args); };
                        m_watchers.Add(fileWatcher);
                    }
                    catch (Exception e)
                    {
                        ksLog.Error(this, "Error intializing file system watcher", e);
                    }
                }
            }
        }

        /// <summary> Handles change event de-duplication </summary>
        private FileSystemEventHandler ChangeHandler(FileSystemEventHandler handler)
        {
            // Each call holds the newest change event. The previous pending one is delivered
            // straight away unless it is for the same file, and this one only if no other change
            // replaces it during the sleep.
            return (sender, args) =>
            {
                // Change events can be fired multiple times for same event.  De-dupe change events.
                FileSystemEventArgs previousEvent;
                lock (m_changeLock)
                {
                    previousEvent = m_changeEvent;
                    m_changeEvent = args;
                }
                if (previousEvent != null && previousEvent.FullPath != args.FullPath)
                    handler(sender, previousEvent);

                // There is no certainty that we'll receive this event in time, however in testing the following event
                // appears to never be passed to the handler. I believe this is because the event is fired for the
                // object as it exists at the time the event is added to the event buffer and is independent of
                // the file system changes that occur at after the event is added to the buffer.
                Thread.Sleep(CHANGE_DELAY_MS);
                lock (m_changeLock)
                {
                    // A newer change, or a delete of the same file, has replaced or cleared this
                    // event, so it is not delivered.
                    if (m_changeEvent != args)
                        return;
                    m_changeEvent = null;
                }
                handler(sender, args);
            };
        }

        /// <summary> Handles delete event de-duplication </summary>
        private FileSystemEventHandler CreateDeleteHandler(FileSystemEventHandler handler, string path, Flags flags)
        {
            return (sender, args) =>
            {
                // Check for file rename event.
                FileSystemEventArgs previousEvent = null;
                bool isRename = false;
                if ((flags & Flags.FILE_RENAMED) != 0)
                {
                    lock (m_lock)
                    {
                        previousEvent = m_delayedEvent;
                        // A pending event of the other kind (create vs delete) in the same folder,
                        // or with the same file name, is paired with this one to make a rename.
                        isRename = previousEvent != null && previousEvent.ChangeType != args.ChangeType && 
                            (ksPathUtils.GetDirectory(args.FullPath) == ksPathUtils.GetDirectory(previousEvent.FullPath) || 
                            ksPathUtils.GetName(args.FullPath, true) == ksPathUtils.GetName(previousEvent.FullPath, true));
                        m_delayedEvent = isRename ? null : args;
                    }
                }

                // De-dupe deletes vs change events
                if (args.ChangeType == WatcherChangeTypes.Deleted)
                {
                    lock (m_changeLock)
                    {
                        // Drops any pending change for a file that is being deleted, so no change
                        // is reported after the delete.
                        if (m_changeEvent != null && args.FullPath == m_changeEvent.FullPath)
                            m_changeEvent = null;
                    }
                }

                // Handle rename event
                if (isRename)
                {
                    string oldName, newName;
                    // The deleted event holds the old name and the created event holds the new
                    // one, whichever came first.
                    if (args.ChangeType == WatcherChangeTypes.Deleted)
                    {
                        oldName = args.Name;
                        newName = previousEvent.Name;
                    }
                    else
                    {
                        oldName = previousEvent.Name;
                        newName = args.Name;
                    }
                    if ((flags & Flags.FILE_RENAMED) != 0)
                        handler(sender, new RenamedEventArgs(WatcherChangeTypes.Renamed, path, newName, oldName));
                    return;
                }

                // Prior event is an unrespected rename, unpack it
                if (previousEvent != null)
                {
                    Flags flag = ((flags & Flags.FILE_DELETED) != 0 && previousEvent.ChangeType == WatcherChangeTypes.Deleted) ||
                        ((flags & Flags.FILE_CREATED) != 0 && previousEvent.ChangeType == WatcherChangeTypes.Created) ? flags : Flags.NONE;
                    if ((flags & flag) != 0)
                        handler(sender, previousEvent);
                }

                // Possible rename, delay delivery in case this is actually part of a rename event that comes later.
                if ((flags & Flags.FILE_RENAMED) != 0)
                {
                    Thread.Sleep(RENAME_DELAY_MS);
                    lock (m_lock)
                    {
                        // Another event arrived and took over this one, either as a rename or by
                        // delivering it, so it must not be delivered twice.
                        if (m_delayedEvent != args)
                            return;
                        m_delayedEvent = null;
                    }
                }

                // No rename detected, deliver delayed event.
                Flags flg = ((flags & Flags.FILE_DELETED) != 0 && args.ChangeType == WatcherChangeTypes.Deleted) ||
                    ((flags & Flags.FILE_CREATED) != 0 && args.ChangeType == WatcherChangeTypes.Created) ? flags : Flags.NONE;
                if ((flags & flg) != 0)
                    handler(sender, args);
            };
        }
    }
}
