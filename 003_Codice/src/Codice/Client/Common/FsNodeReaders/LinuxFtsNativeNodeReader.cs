/*
 * Lists a directory's immediate children, or every directory under a path, through the libc fts
 * API, and turns native fts entries and their stat data into FsNode objects or path strings. Both
 * public methods hold a shared mode lock while they open an fts stream, walk it and close it in a
 * finally block; single-directory reads also take a process-wide monitor. When fts reports an
 * error, each method logs the errno and returns false so the caller can fall back to another
 * reader. Both walks skip unwanted entry types and workspace metadata directories.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Codice.LogWrapper;
using Codice.Utils.Unix;

namespace Codice.Client.Common.FsNodeReaders
{
    internal static class LinuxFtsNativeNodeReader
    {
        /// <summary>
        /// Unlike TryFindAllDirectoriesUnderPath, this method does not wait for the mode lock: it
        /// gives up at once when the lock cannot be taken.
        /// </summary>
        internal static bool TryGetDirectoryChildren(
            string directory,
            out List<FsNode> children)
        {
            children = null;

            if (!mModeLock.TryAcquireReadChildrenLock())
            {
                mLog.DebugFormat(
                    "Unable to acquire lock to use fts_children on '{0}', falling back to default",
                    directory);

                return false;
            }

            try
            {
                // mFtsLock lets only one thread at a time run a children read, on top of the mode
                // lock.
                lock (mFtsLock)
                {
                    IntPtr ftsPtr = OpenFtsStream(directory);

                    try
                    {
                        // The first fts_read returns the root entry itself; fts_children, called
                        // afterwards, lists the entries directly beneath it.
                        if (Fts.Read(ftsPtr) == IntPtr.Zero)
                        {
                            int error = Marshal.GetLastWin32Error();

                            // A null root entry with errno 0 counts as success and leaves children
                            // null.
                            if (error == 0)
                                return true;

                            LogError("fts_read", error);
                            return false;
                        }

                        return TryGetChildren(ftsPtr, out children);
                    }
                    finally
                    {
                        // The handle is closed on every exit path, including early returns and
                        // exceptions; a failed close is only logged and does not change the
                        // result.
                        if (ftsPtr != IntPtr.Zero &&
                            Fts.Close(ftsPtr) != 0)
                        {
                            LogLastError("fts_close");
                        }
                    }
                }
            }
            finally
            {
                mModeLock.ReleaseReadChildrenLock();
            }
        }

        /// <summary>
        /// Waits until the tree lock is acquired, then walks the whole tree under path; the lock is
        /// released even if the walk throws.
        /// </summary>
        internal static bool TryFindAllDirectoriesUnderPath(
            string path,
            out List<string> directories)
        {
            mModeLock.AcquireReadTreeLock();

            try
            {
                IntPtr ftsPtr = OpenFtsStream(path);

                try
                {
                    return TrySelectFtsDirectoryEntries(ftsPtr, out directories);
                }
                finally
                {
                    if (ftsPtr != IntPtr.Zero &&
                        Fts.Close(ftsPtr) != 0)
                    {
                        LogLastError("fts_close");
                    }
                }
            }
            finally
            {
                mModeLock.ReleaseReadTreeLock();
            }
        }

        /// <summary>
        /// fts_open takes a null-terminated array of paths, hence the trailing null. With
        /// FTS_PHYSICAL, symbolic links are reported as links instead of being followed, and the
        /// null comparison function leaves entries in directory order.
        /// </summary>
        static IntPtr OpenFtsStream(string path)
        {
            return Fts.Open(
                new string[] { path, null },
                FtsOptions.FTS_PHYSICAL,
                IntPtr.Zero);
        }

        /// <summary>
        /// Walks the linked list returned by fts_children by following each entry's fts_link
        /// pointer, which is advanced before any check so that skipped entries do not stop the
        /// walk. An empty directory yields true with an empty list because the loop never runs. Any
        /// entry flagged as an error aborts the whole listing with false.
        /// </summary>
        static bool TryGetChildren(IntPtr ftsPtr, out List<FsNode> children)
        {
            children = null;

            if (!TryReadFirstChild(ftsPtr, out IntPtr childPtr))
                return false;

            children = new List<FsNode>();

            while (childPtr != IntPtr.Zero)
            {
                FtsEnt ftsEnt = (FtsEnt)Marshal.PtrToStructure(childPtr, typeof(FtsEnt));
                childPtr = ftsEnt.Link;

                if (HasErrorResult(ftsEnt.Info))
                {
                    LogFtsEntryError(ref ftsEnt);
                    return false;
                }

                if (!ShouldProcessEntry(ref ftsEnt))
                    continue;

                // fts filled statp because FTS_NOSTAT was not passed; because of FTS_PHYSICAL, for
                // a symbolic link it describes the link itself.
                Stat statObj = (Stat)Marshal.PtrToStructure(ftsEnt.Statp, typeof(Stat));
                string name = GetName(ref ftsEnt);

                if (IsMetadataDir(name, ref statObj))
                    continue;

                children.Add(BuildFsNode(name, ref statObj));
            }

            return true;
        }

        /// <summary>
        /// fts_children returns null both for an empty directory and on failure, so errno tells the
        /// two apart: 0 means no children and still counts as success.
        /// </summary>
        static bool TryReadFirstChild(IntPtr ftsPtr, out IntPtr childPtr)
        {
            childPtr = Fts.Children(ftsPtr, FtsOptions.FTS_NONE);

            if (childPtr != IntPtr.Zero)
                return true;

            int error = Marshal.GetLastWin32Error();

            if (error == 0)
                return true;

            LogError("fts_children", error);
            return false;
        }

        /// <summary>
        /// Reads every entry with fts_read until it returns null and keeps only directories. The
        /// root comes first as an FTS_D entry, so it is included unless it is a metadata directory.
        /// Symbolic links to directories are not collected, since their stat data, taken with
        /// FTS_PHYSICAL, is not a directory's.
        /// </summary>
        static bool TrySelectFtsDirectoryEntries(
            IntPtr ftsPtr,
            out List<string> entries)
        {
            entries = new List<string>();

            IntPtr entryPtr;
            while ((entryPtr = Fts.Read(ftsPtr)) != IntPtr.Zero)
            {
                FtsEnt ftsEnt = (FtsEnt)Marshal.PtrToStructure(entryPtr, typeof(FtsEnt));

                if (HasErrorResult(ftsEnt.Info))
                {
                    LogFtsEntryError(ref ftsEnt);
                    return false;
                }

                if (!ShouldProcessEntry(ref ftsEnt))
                    continue;

                Stat statObj = (Stat)Marshal.PtrToStructure(ftsEnt.Statp, typeof(Stat));

                if (!statObj.IsDir() || IsMetadataDir(GetName(ref ftsEnt), ref statObj))
                    continue;

                entries.Add(GetPath(ref ftsEnt));
            }

            // fts_read returns null both at the end of the walk and on failure; errno 0 means the
            // walk ended normally.
            int error = Marshal.GetLastWin32Error();
            if (error == 0)
                return true;

            LogError("fts_read", error);
            return false;
        }

        /// <summary>
        /// FTS_NS means stat failed for the entry; as with FTS_ERR, the errno is in fts_errno.
        /// </summary>
        static bool HasErrorResult(FtsInfo info)
        {
            return info == FtsInfo.FTS_ERR ||
                info == FtsInfo.FTS_NS;
        }

        /// <summary>
        /// Accepts preorder directories, files, symbolic links whether dangling or not, and
        /// FTS_DEFAULT entries such as devices or sockets. Everything else is dropped, including
        /// FTS_DC directory cycles and FTS_DP, the postorder second visit of each directory, so a
        /// tree walk lists each directory once.
        /// </summary>
        static bool ShouldProcessEntry(ref FtsEnt ftsEnt)
        {
            switch (ftsEnt.Info)
            {
                case FtsInfo.FTS_D:
                case FtsInfo.FTS_SL:
                case FtsInfo.FTS_SLNONE:
                case FtsInfo.FTS_F:
                    return true;
                case FtsInfo.FTS_DNR:
                    mLog.WarnFormat(
                        "Unreadable directory: '{0}'",
                        GetPath(ref ftsEnt));
                    return false;
                case FtsInfo.FTS_DEFAULT:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Only directories can be metadata directories; a file with the same name is kept.
        /// </summary>
        static bool IsMetadataDir(string name, ref Stat stat)
        {
            return stat.IsDir() && WkChecker.IsWkConfigDir(name);
        }

        static FsNode BuildFsNode(string name, ref Stat stat)
        {
            // Read-only when the owner-write (UW) mode bit is clear.
            bool bIsVisible = !stat.HasFlagEnabled(Mode.UW);

            return new FsNode(
                bIsVisible,
                stat.IsDir(),
                stat.MTimeUtc,
                name,
                stat.Size,
                (int)stat.Mode,
                stat.IsSymLink());
        }

        /// <summary>
        /// fts_namelen bounds the string instead of a terminator scan; fts_name holds only the last
        /// path component, while fts_path, used by GetPath, holds the full path starting with the
        /// path given to fts_open.
        /// </summary>
        static string GetName(ref FtsEnt ftsEnt)
        {
            return Marshal.PtrToStringAuto(ftsEnt.Name, (int)ftsEnt.NameLen);
        }

        static string GetPath(ref FtsEnt ftsEnt)
        {
            return Marshal.PtrToStringAuto(ftsEnt.Path, (int)ftsEnt.PathLen);
        }

        static void LogLastError(string methodName)
        {
            int error = Marshal.GetLastWin32Error();

            LogError(methodName, error);
        }

        static void LogFtsEntryError(ref FtsEnt ftsEnt)
        {
            LogError(
                $"Item '{GetPath(ref ftsEnt)}' with info {ftsEnt.Info}",
                ftsEnt.Errno);
        }

        /// <summary>
        /// Logs the errno number together with its description from UnixErrno.
        /// </summary>
        static void LogError(string methodName, int errorCode)
        {
            mLog.ErrorFormat(
                "{0} error {1}: {2}",
                methodName, errorCode, UnixErrno.GetDescription(errorCode));
        }

        /// <summary>
        /// Shared by every caller in the process: children reads try it without waiting, and tree
        /// walks wait for it.
        /// </summary>
        static readonly FtsModeLock mModeLock = new FtsModeLock();
        static readonly object mFtsLock = new object();
        static readonly ILog mLog = LogManager.GetLogger("LinuxFtsNativeNodeReader");

        /// <summary>
        /// P/Invoke bindings to libc's fts functions. SetLastError = true makes the runtime save
        /// errno after each call, and Marshal.GetLastWin32Error then returns that value.
        /// </summary>
        static class Fts
        {
            const string LIBC = "libc";

            [DllImport(LIBC, SetLastError = true, EntryPoint = "fts_open")]
            internal static extern IntPtr Open(string[] paths,
                FtsOptions options, IntPtr comparationFunction);

            [DllImport(LIBC, SetLastError = true, EntryPoint = "fts_read")]
            internal static extern IntPtr Read(IntPtr ftsp);

            [DllImport(LIBC, SetLastError = true, EntryPoint = "fts_children")]
            internal static extern IntPtr Children(IntPtr ftsp, FtsOptions options);

            [DllImport(LIBC, SetLastError = true, EntryPoint = "fts_close")]
            internal static extern int Close(IntPtr ftsp);
        }
    }
}
