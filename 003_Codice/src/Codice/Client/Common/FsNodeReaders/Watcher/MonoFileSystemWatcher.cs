/*
 * Watches one directory for changes on Windows, in the style of FileSystemWatcher. Enabling opens
 * the directory with CreateFile and starts a background thread running Monitor, which calls
 * ReadDirectoryChangesW in a loop. Each filled buffer goes to CompletionStatusChanged, which walks
 * the change records under lock(this) and raises Created, Deleted, Changed, Renamed or Error
 * through the On* methods, optionally marshalled through SynchronizingObject. Disabling sets
 * stopListening, closes the handle and touches a temporary file in the folder so that a read in
 * progress returns. The static IsEnabled flag gates every instance: while it is false the monitor
 * thread only sleeps. Initialization and design mode defer starting until EndInit.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Threading;

using Microsoft.Win32.SafeHandles;

namespace Codice.Client.Common.FsNodeReaders.Watcher
{
    /// <summary>
    /// Removed IO Permission check as the method required is internal...
    /// </summary>
    public partial class MonoFileSystemWatcher : Component, ISupportInitialize
    {
        /// <summary>
        /// Release lock on FSW
        /// This flag is with the required default(false) value.
        /// When the main Program of the application is available,
        /// it sets values into MonoFileSystemWatcher.IsEnabled.
        /// </summary>
        public static volatile bool IsEnabled;

        /// <summary>
        /// The directory passed to the constructor; it is opened by CreateFile, used as the base
        /// path of every event args and used as the folder for the temporary file in
        /// FinishMonitorThread.
        /// </summary>
        string directory;
        string filter;
        /// <summary>
        /// Null or invalid means not running, and IsHandleInvalid tests both; StopRaisingEvents
        /// closes it and sets it back to null.
        /// </summary>
        SafeFileHandle directoryHandle;
        NotifyFilters notifyFilters = NotifyFiltersDefaults;
        bool includeSubdirectories = false;
        bool enabled = false;
        bool initializing = false;
        /// <summary>
        /// Monitor allocates its buffer with this size once, when its thread starts.
        /// </summary>
        int internalBufferSize = 8192;
        bool isChanged = false;

        const NotifyFilters NotifyFiltersDefaults = NotifyFilters.FileName |
                NotifyFilters.DirectoryName | NotifyFilters.LastWrite;

        FileSystemEventHandler onChangedHandler = null;
        FileSystemEventHandler onCreatedHandler = null;
        FileSystemEventHandler onDeletedHandler = null;
        RenamedEventHandler onRenamedHandler = null;
        ErrorEventHandler onErrorHandler = null;
        WaitForChangedResult changedResult;
        ISynchronizeInvoke synchronizingObject;
        /// <summary>
        /// Written from other threads to end the Monitor loop and to silence every On* method;
        /// volatile so the monitor thread sees the change without a lock.
        /// </summary>
        volatile Boolean stopListening = false;
        bool readGranted;
        bool disposed;
        int currentSession;
        Boolean runOnce = false;

        static readonly char[] wildcards = new char[] { '?', '*' };

        /// <summary>
        /// The OR of all NotifyFilters values, built in the static constructor; the NotifyFilter
        /// setter rejects any bit outside it.
        /// </summary>
        static int notifyFiltersValidMask;
        /// <summary>
        /// Set once by StartRaisingEvents and never cleared, so only one monitor thread is ever
        /// created per instance and a later start that gets past the handle check throws
        /// NotSupportedException.
        /// </summary>
        Thread mMonitorThread;

        public static readonly HandleRef NullHandleRef = new HandleRef(null, IntPtr.Zero);
        /// <summary>
        /// Access, share, creation and flag values for CreateFile; FILE_FLAG_BACKUP_SEMANTICS is
        /// what lets CreateFile open a directory rather than a file, and sharing all three modes
        /// leaves the folder usable by others.
        /// </summary>
        public const int FILE_LIST_DIRECTORY = 0x0001;
        public const int FILE_SHARE_READ = 0x00000001;
        public const int FILE_SHARE_DELETE = 0x00000004;
        public const int FILE_SHARE_WRITE = 0x00000002;
        public const int OPEN_EXISTING = 3;
        public const int FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
        public const int FILE_FLAG_OVERLAPPED = 0x40000000;

        static MonoFileSystemWatcher()
        {
            IsEnabled = false;

            // The mask is built by OR-ing every member, e.g. FileName 1 | DirectoryName 2 | ... |
            // Security 256 gives 0x17F.
            notifyFiltersValidMask = 0;
            foreach (int value in Enum.GetValues(typeof(NotifyFilters)))
                notifyFiltersValidMask |= value;
        }

        /// <summary>
        /// Monitor calls this with no OVERLAPPED structure and no completion routine and waits for
        /// it to return; SetLastError lets CompletionStatusChanged read the failure code
        /// afterwards.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool ReadDirectoryChangesW(
            SafeFileHandle hDirectory,
            HandleRef lpBuffer,
            int nBufferLength,

            int bWatchSubtree,
            int dwNotifyFilter,
            out int lpBytesReturned,
            IntPtr overlappedPointer,
            HandleRef lpCompletionRoutine);

        /// <summary>
        /// StartRaisingEvents treats an invalid returned handle as a missing directory.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, BestFitMapping = false)]
        public static extern SafeFileHandle CreateFile(
            string lpFileName,
            int dwDesiredAccess,
            int dwShareMode,
            IntPtr intptr,
            int dwCreationDisposition,
            int dwFlagsAndAttributes,
            SafeFileHandle hTemplateFile);

        public MonoFileSystemWatcher(string path) : this(path, "*.*")
        { }

        /// <summary>
        /// Fails fast on a null argument or on a path that is empty or not an existing directory;
        /// nothing is opened until events are enabled.
        /// </summary>
        private MonoFileSystemWatcher(string path, string filter)
        {
            if (path == null)
                throw new ArgumentNullException("path");
            if (filter == null)
                throw new ArgumentNullException("filter");
            if (path.Length == 0 || !Directory.Exists(path))
                throw new DirectoryNotFoundException(path);
            directory = path;
            this.filter = filter;
        }

        public NotifyFilters NotifyFilter
        {
            get
            {
                return notifyFilters;
            }
            set
            {
                // Bits outside the mask throw, e.g. 128: 0x80 & ~0x17F is nonzero, so
                // InvalidEnumArgumentException is raised.
                if (((int)value & ~notifyFiltersValidMask) != 0)
                    throw new InvalidEnumArgumentException("value", (int)value, typeof(NotifyFilters));
                if (notifyFilters != value)
                {
                    notifyFilters = value;
                    // Restart acts only while enabled and not suspended; otherwise the new filter
                    // takes effect on the next start.
                    Restart();
                }
            }
        }

        public bool EnableRaisingEvents
        {
            get
            {
                return enabled;
            }
            set
            {
                if (enabled == value)
                    return;

                // While suspended only the flag changes, and EndInit starts the watch later if it
                // is still true.
                enabled = value;
                if (!IsSuspended())
                {
                    if (enabled)
                        StartRaisingEvents();
                    else
                        StopRaisingEvents();
                }
            }
        }

        public bool IncludeSubdirectories
        {
            get
            {
                return includeSubdirectories;
            }
            set
            {
                if (includeSubdirectories != value)
                {
                    includeSubdirectories = value;
                    Restart();
                }
            }
        }

        [DefaultValue(8192)]
        [Browsable(false)]
        public int InternalBufferSize
        {
            get
            {
                return internalBufferSize;
            }
            set
            {
                if (internalBufferSize != value)
                {
                    // Values below 4096 are raised to 4096, so setting 1000 stores 4096.
                    if (value < 4096)
                        value = 4096;
                    internalBufferSize = value;
                    Restart();
                }
            }
        }

        bool IsHandleInvalid
        {
            get
            {
                return (directoryHandle == null || directoryHandle.IsInvalid);
            }
        }

        [Browsable(false)]
        public override ISite Site
        {
            get
            {
                return base.Site;
            }
            set
            {
                base.Site = value;
                // Putting the component on a design surface turns events on, but because
                // IsSuspended is true in design mode this only records the flag.
                if (Site != null && Site.DesignMode)
                    EnableRaisingEvents = true;
            }
        }

        [Browsable(false)]
        [DefaultValue(null)]
        public ISynchronizeInvoke SynchronizingObject
        {
            get
            {
                // In design mode with no object set, borrows the designer's root component if it
                // implements ISynchronizeInvoke and caches it for later calls.
                if (synchronizingObject == null && base.DesignMode)
                {
                    IDesignerHost service = (IDesignerHost)GetService(typeof(IDesignerHost));
                    if (service != null)
                    {
                        object rootComponent = service.RootComponent;
                        if (rootComponent != null && rootComponent is ISynchronizeInvoke)
                            synchronizingObject = (ISynchronizeInvoke)rootComponent;
                    }
                }
                return synchronizingObject;
            }
            set
            {
                synchronizingObject = value;
            }
        }

        public event FileSystemEventHandler Changed
        {
            add
            {
                onChangedHandler += value;
            }
            remove
            {
                onChangedHandler -= value;
            }
        }

        public event FileSystemEventHandler Created
        {
            add
            {
                onCreatedHandler += value;
            }
            remove
            {
                onCreatedHandler -= value;
            }
        }

        public event FileSystemEventHandler Deleted
        {
            add
            {
                onDeletedHandler += value;
            }
            remove
            {
                onDeletedHandler -= value;
            }
        }

        [Browsable(false)]
        public event ErrorEventHandler Error
        {
            add
            {
                onErrorHandler += value;
            }
            remove
            {
                onErrorHandler -= value;
            }
        }

        public event RenamedEventHandler Renamed
        {
            add
            {
                onRenamedHandler += value;
            }
            remove
            {
                onRenamedHandler -= value;
            }
        }

        #region ISupportInitialize Members

        public void BeginInit()
        {
            // StopRaisingEvents may clear enabled, so it is saved and restored; initializing is
            // set only afterwards so that the stop really runs instead of being treated as
            // suspended.
            bool shouldEnable = enabled;
            StopRaisingEvents();
            enabled = shouldEnable;
            initializing = true;
        }

        /// <summary>
        /// Runs on the monitor thread after each read. It reports failures, turns a zero byte count
        /// into an overflow error, and otherwise walks the buffer, pairing rename records before
        /// dispatching. The lock keeps one buffer's events together.
        /// </summary>
        private unsafe void CompletionStatusChanged(bool error, Int32 numBytes, byte[] buffer)
        {
            if (stopListening)
                return;

            lock (this)
            {
                if (error)
                {
                    // Valid here because ReadDirectoryChangesW is declared with SetLastError and
                    // no other platform call runs in between.
                    int errorCode = Marshal.GetLastWin32Error();
                    // Closing the handle during a read yields this code, so a stop does not
                    // surface as an error.
                    if (errorCode == 995) //ERROR_OPERATION_ABORTED
                    {
                        // Sync calls to Dispose might cause the pending notifications to be sent
                        return;
                    }

                    OnError(new ErrorEventArgs(new Win32Exception(errorCode)));
                    // Any other failure turns the watcher off, which sets stopListening, closes
                    // the handle and ends the Monitor loop.
                    EnableRaisingEvents = false;
                    return;
                }

                // A successful read with zero bytes means the changes did not fit in the buffer
                // and were lost, so only an overflow error is raised.
                if (numBytes == 0)
                {
                    NotifyInternalBufferOverflowEvent();
                }
                else
                {
                    // Each record is a FILE_NOTIFY_INFORMATION: a 4-byte offset to the next
                    // record, a 4-byte action, a 4-byte name length in bytes, then the UTF-16 name
                    // at byte 12, relative to the watched directory.
                    int pos = 0;
                    string oldName = null;

                    do
                    {
                        int nextEntryOffset, actionMarshal, nameLength;
                        string name;

                        fixed (byte* curr = buffer)
                        {
                            nextEntryOffset = *(int*)(curr + pos);
                            actionMarshal = *(int*)(curr + pos + 4);
                            nameLength = *(int*)(curr + pos + 8);
                            // The length is in bytes and the name is UTF-16, so a nameLength of 10
                            // gives a 5-character name.
                            name = new string((char*)(curr + pos + 12), 0, nameLength / 2);
                        }

                        // A rename arrives as an old-name record followed by a new-name record, so
                        // the old name is held in oldName until its partner appears.
                        if (actionMarshal == Direct.FILE_ACTION_RENAMED_OLD_NAME)
                        {
                            // store and wait for the new name
                            oldName = name;
                        } else if (actionMarshal == Direct.FILE_ACTION_RENAMED_NEW_NAME)
                        {
                            // got the new name, notify
                            if (oldName != null)
                            {
                                NotifyRenameEventArgs(WatcherChangeTypes.Renamed, name, oldName);
                                oldName = null;
                            }
                            else
                            {
                                // could not have the old name
                                NotifyRenameEventArgs(WatcherChangeTypes.Renamed, name, oldName);
                                oldName = null;
                            }
                        } else
                        {
                            // An old name followed by some other action is first flushed as a
                            // rename with a null new name, then the action is handled.
                            if (oldName != null)
                            {
                                // hmmm... old name not followed by new name?
                                NotifyRenameEventArgs(WatcherChangeTypes.Renamed, null, oldName);
                                oldName = null;
                            }

                            NotifyFileSystemEventArgs(actionMarshal, name);
                        }

                        // An offset of 0 marks the last record; stopListening also cuts the walk
                        // short so no events follow a stop.
                        pos += nextEntryOffset;
                        if (nextEntryOffset == 0 || stopListening)
                            break;
                    } while (true);

                    if (oldName != null)
                    {
                        // we have a standing old name, generate the event
                        NotifyRenameEventArgs(WatcherChangeTypes.Renamed, null, oldName);
                        oldName = null;
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // A call with disposing true stops through StopRaisingEvents and drops every
                // handler. A finalizer call only flags the loop to stop and closes the handle.
                // disposed is set in finally so a later start throws ObjectDisposedException.
                if (disposing)
                {
                    this.StopRaisingEvents();
                    onChangedHandler = null;
                    onCreatedHandler = null;
                    onDeletedHandler = null;
                    onRenamedHandler = null;
                    onErrorHandler = null;
                    readGranted = false;
                }
                else
                {
                    stopListening = true;

                    if (!IsHandleInvalid)
                    {
                        directoryHandle.Close();
                    }
                }
            }
            finally
            {
                disposed = true;
                base.Dispose(disposing);
            }
        }

        public void EndInit()
        {
            initializing = false;
            // directory is never empty after the constructor, so this starts whenever enabled was
            // set before or during initialization.
            if (directory.Length != 0 && enabled)
                StartRaisingEvents();
        }

        bool IsSuspended()
        {
            // While suspended, start and stop only record the enabled flag.
            return initializing || DesignMode;
        }

        /// <summary>
        /// Path.GetFileName returns null only for null input, so this accepts every name except
        /// null; a rename with one null side still passes because NotifyRenameEventArgs also checks
        /// the other name.
        /// </summary>
        bool MatchPattern(string relativePath)
        {
            string name = Path.GetFileName(relativePath);
            return name != null;
        }

        private unsafe void Monitor()
        {
            // Returns without looping if the watch was stopped or the handle closed before the
            // thread got to run.
            if (!enabled || IsHandleInvalid)
                return;

            // One buffer serves the whole thread's life, so its size is fixed when the thread
            // starts.
            byte[] buffer = new byte[internalBufferSize];
            Int32 bytesReturned = 0;

            while (!stopListening)
            {
                // Polls the global gate every 50 ms without reading, so changes made while
                // IsEnabled is false are not queued by this loop.
                if(IsEnabled == false)
                {
                    Thread.Sleep(50);
                    continue;
                }

                // success stays false when the handle is already invalid or the call throws, which
                // sends the pass to the error branch in finally.
                bool success = false;
                try
                {
                    if (!IsHandleInvalid)
                    {
                        // The buffer is pinned only for the call that writes into it;
                        // CompletionStatusChanged pins it again to parse it.
                        fixed (byte* buff = buffer)
                        {
                            success = ReadDirectoryChangesW(
                                          directoryHandle,
                                          new HandleRef(this, new IntPtr(buff)),
                                          internalBufferSize,
                                          includeSubdirectories ? 1 : 0,
                                          (int)notifyFilters,
                                          out bytesReturned,
                                          IntPtr.Zero,
                                          NullHandleRef);
                        }

                        // The error flag is the negation of success, and the Win32 error code is
                        // read inside CompletionStatusChanged.
                        CompletionStatusChanged(!success, bytesReturned, buffer);
                    }
                }
                catch (ObjectDisposedException)
                {
                }
                catch (ArgumentNullException)
                {
                }
                finally
                {
                    // A failed pass whose handle is still valid raises an Error from the last
                    // Win32 error; OnError drops it once stopListening is set, so a stop does not
                    // report one.
                    if (!success)
                    {
                        // we should notify the error then try hooking up again...
                        if (!IsHandleInvalid)
                        {
                            OnError(new ErrorEventArgs(new Win32Exception()));
                        }
                    }
                }
            }
        }

        void NotifyFileSystemEventArgs(int action, string name)
        {
            // Only actions 1 to 3 reach the switch; rename codes are handled by the caller and any
            // other value raises nothing.
            if (!MatchPattern(name))
                return;

            switch (action)
            {
                case Direct.FILE_ACTION_ADDED:
                    OnCreated(new FileSystemEventArgs(WatcherChangeTypes.Created, directory, name));
                    break;

                case Direct.FILE_ACTION_REMOVED:
                    OnDeleted(new FileSystemEventArgs(WatcherChangeTypes.Deleted, directory, name));
                    break;

                case Direct.FILE_ACTION_MODIFIED:
                    OnChanged(new FileSystemEventArgs(WatcherChangeTypes.Changed, directory, name));
                    break;
            }
        }

        void NotifyInternalBufferOverflowEvent()
        {
            // The exception message is the watched directory path.
            InternalBufferOverflowException ex =
                new InternalBufferOverflowException("" + directory);
            ErrorEventArgs e = new ErrorEventArgs(ex);
            OnError(e);
        }

        void NotifyRenameEventArgs(WatcherChangeTypes action, string name, string oldName)
        {
            // filter if either name or oldName begin with the filter
            if (!MatchPattern(name) && !MatchPattern(oldName))
                return;

            RenamedEventArgs e = new RenamedEventArgs(action, directory, name, oldName);
            OnRenamed(e);
        }

        protected void OnChanged(FileSystemEventArgs e)
        {
            if (stopListening)
                return;

            // Copying the delegate to a local keeps a concurrent unsubscribe from nulling it
            // between the test and the call. With a SynchronizingObject that needs marshalling the
            // handler is posted with BeginInvoke, otherwise it runs on the monitor thread. The
            // other On* methods follow the same pattern.
            FileSystemEventHandler handler = onChangedHandler;

            if (handler != null)
            {
                if (SynchronizingObject != null && SynchronizingObject.InvokeRequired)
                    SynchronizingObject.BeginInvoke(handler, new object[] { this, e });
                else
                    handler(this, e);
            }
        }

        protected void OnCreated(FileSystemEventArgs e)
        {
            if (stopListening)
                return;

            FileSystemEventHandler handler = onCreatedHandler;

            if (handler != null)
            {
                if (SynchronizingObject != null && SynchronizingObject.InvokeRequired)
                    SynchronizingObject.BeginInvoke(handler, new object[] { this, e });
                else
                    handler(this, e);
            }
        }

        protected void OnDeleted(FileSystemEventArgs e)
        {
            if (stopListening)
                return;

            FileSystemEventHandler handler = onDeletedHandler;

            if (handler != null)
            {
                if (SynchronizingObject != null && SynchronizingObject.InvokeRequired)
                    SynchronizingObject.BeginInvoke(handler, new object[] { this, e });
                else
                    handler(this, e);
            }
        }

        protected void OnError(ErrorEventArgs e)
        {
            if (stopListening)
                return;

            ErrorEventHandler handler = onErrorHandler;

            if (handler != null)
            {
                if (SynchronizingObject != null && SynchronizingObject.InvokeRequired)
                    SynchronizingObject.BeginInvoke(handler, new object[] { this, e });
                else
                    handler(this, e);
            }
        }

        void OnInternalFileSystemEventArgs(object sender, FileSystemEventArgs e)
        {
            // Keeps only the first change until isChanged is reset, then wakes one thread waiting
            // on this object; System.Threading.Monitor is spelled out because the instance method
            // Monitor hides the class name here.
            lock (this)
            {
                if (!isChanged)
                {
                    changedResult = new WaitForChangedResult(e.ChangeType, e.Name, false);
                    isChanged = true;
                    System.Threading.Monitor.Pulse(this);
                }
            }
        }

        void OnInternalRenameEventArgs(object sender, RenamedEventArgs e)
        {
            lock (this)
            {
                // The rename variant also records the old name.
                if (!isChanged)
                {
                    changedResult = new WaitForChangedResult(e.ChangeType, e.Name, e.OldName, false);
                    isChanged = true;
                    System.Threading.Monitor.Pulse(this);
                }
            }
        }

        protected void OnRenamed(RenamedEventArgs e)
        {
            if (stopListening)
                return;

            RenamedEventHandler handler = onRenamedHandler;

            if (handler != null)
            {
                if (SynchronizingObject != null && SynchronizingObject.InvokeRequired)
                    SynchronizingObject.BeginInvoke(handler, new object[] { this, e });
                else
                    handler(this, e);
            }
        }

        void Restart()
        {
            // Only a running watch is restarted: it is stopped, then started again.
            if (!IsSuspended() && enabled)
            {
                StopRaisingEvents();
                StartRaisingEvents();
            }
        }

        void StartRaisingEvents()
        {
            // The checks run in order: disposed, platform, suspended, read access, then an already
            // open handle.
            if (disposed)
                throw new ObjectDisposedException(GetType().Name);

            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                throw new PlatformNotSupportedException();
            }

            if (IsSuspended())
            {
                // A start while suspended only records the wish, so EndInit can start for real
                // later.
                enabled = true;
                // Don't allow the FSW to start if it's not initialized.            
                return;
            }

            // If we don't have read permission then we can't set the directory
            if (!readGranted)
            {
                // DemandReadAccess runs once per instance; readGranted caches its success for
                // later starts.
                string fullName = Path.GetFullPath(directory);
                DemandReadAccess(fullName);
                readGranted = true;
            }

            // An open handle means the watch is already running, so a second start does nothing.
            if (!IsHandleInvalid)
            {
                return;
            }

            directoryHandle = CreateFile(
                directory,
                FILE_LIST_DIRECTORY,
                FILE_SHARE_WRITE | FILE_SHARE_DELETE | FILE_SHARE_READ,
                IntPtr.Zero,
                OPEN_EXISTING,
                FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OVERLAPPED,
                new SafeFileHandle(IntPtr.Zero, false));

            if (IsHandleInvalid)
            {
                // this is for compatibility with windows error handling
                throw new FileNotFoundException(directory);
            }

            // stopListening is cleared before the thread starts, otherwise a new loop would exit
            // at once after an earlier stop.
            stopListening = false;
            Interlocked.Increment(ref currentSession);

            // Binds the directory handle, opened as overlapped, to the thread pool's I/O
            // completion port.
            ThreadPool.BindHandle(directoryHandle);

            enabled = true;
            if(this.mMonitorThread != null)
                throw new NotSupportedException("Can't restart a monitor");

            mMonitorThread = new Thread(Monitor);
            // As a background thread it does not keep the process alive at exit.
            mMonitorThread.IsBackground = true;
            mMonitorThread.Name = "Plastic SCM Mono File System Watcher thread";
            mMonitorThread.Start();
        }

        void StopRaisingEvents()
        {
            if (IsSuspended())
            {
                // While suspended only the flag is cleared, so EndInit will not start.
                enabled = false;
                return;
            }

            // With no open handle nothing is running, and enabled is left as it was.
            if (IsHandleInvalid)
            {
                return;
            }

            // stopListening is set first so the loop and every On* method go quiet, then the
            // handle is closed so further reads fail, and only then does the temporary file
            // release a read that is still waiting.
            stopListening = true;
            directoryHandle.Close();
            directoryHandle = null;

            FinishMonitorThread();

            Interlocked.Increment(ref currentSession);
            enabled = false;
        }

        /// <summary>
        /// Creates and deletes a uniquely named file in the watched folder to produce a change
        /// notification that releases a monitor thread blocked in ReadDirectoryChangesW. This needs
        /// write access to the folder; if the folder is gone or unwritable the step is skipped.
        /// </summary>
        private void FinishMonitorThread()
        {
            // we need to pass the file path to a temp file where
            // the mono runtime changes so we can safely kill the monitor thread
            string tempFilePath = Path.Combine(directory, Guid.NewGuid().ToString());

            // Failures to create or delete the file are swallowed so a missing or read-only folder
            // does not make stopping throw.
            try
            {
                File.Create(tempFilePath).Dispose();
                File.Delete(tempFilePath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Tests readability by listing the directory's files: a missing folder raises
        /// DirectoryNotFoundException, and UnauthorizedAccessException is turned into
        /// SecurityException.
        /// </summary>
        static void DemandReadAccess(string directoryPath)
        {
            try
            {
                if (!Directory.Exists(directoryPath))
                    throw new DirectoryNotFoundException("Directory not found: " + directoryPath);

                Directory.GetFiles(directoryPath);
            }
            catch (UnauthorizedAccessException)
            {
                throw new SecurityException("Read access denied for directory " + directoryPath);
            }
        }

        /// <summary>
        /// Snapshot of one change, written by the OnInternal* handlers; TimedOut marks a wait that
        /// ended with no change.
        /// </summary>
        public struct WaitForChangedResult
        {
            WatcherChangeTypes changeType;
            string name;
            string oldName;
            bool timedOut;

            internal WaitForChangedResult(WatcherChangeTypes changeType, string name, bool timedOut)
                : this(changeType, name, null, timedOut)
            { }

            internal WaitForChangedResult(WatcherChangeTypes changeType, string name, string oldName, bool timedOut)
            {
                this.changeType = changeType;
                this.name = name;
                this.oldName = oldName;
                this.timedOut = timedOut;
            }

            public WatcherChangeTypes ChangeType
            {
                get
                {
                    return changeType;
                }
                set
                {
                    changeType = value;
                }
            }

            public string Name
            {
                get
                {
                    return name;
                }
                set
                {
                    name = value;
                }
            }

            public string OldName
            {
                get
                {
                    return oldName;
                }
                set
                {
                    oldName = value;
                }
            }

            public bool TimedOut
            {
                get
                {
                    return timedOut;
                }
                set
                {
                    timedOut = value;
                }
            }

            /// <summary>
            /// Change type 0 with no names, flagged as timed out.
            /// </summary>
            internal static readonly WaitForChangedResult TimedOutResult = new WaitForChangedResult(0, null, true);
        }

        #endregion
    }
}
