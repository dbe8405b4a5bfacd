/*
 * Gathers the client's static file-system helpers: writing and temp files, read-only flags and
 * Unix protection bits, sizes and hashes, marker renames, moves, deletions, and symlink handling
 * in the nested Symlink class. Many calls branch on the platform, sending Unix-specific work to
 * UnixBaseServices and Windows symlink work to WindowsPlatform, and several time themselves
 * through StatTimer. When the caller says the workspace is virtual, hashing first asks the VFS and
 * otherwise reads the file, while symlinks are hashed by their target text. The
 * controlled-directory deletion walks a WorkspaceTreeNode tree depth first, matches each file
 * against one FsReader listing per directory, and then removes directories left empty.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public class BaseServices
    {
        public static readonly long MAX_FRAGMET_SIZE = 4194304;

        internal const string REMOVED_EXTENSION = ".unloaded.";
        public const string PRIVATE_EXTENSION = ".private.";

        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// FileMode.Create creates or truncates the file, so null data leaves an empty file.
        /// FileShare.Read lets other readers open it meanwhile, and the finally closes the handle
        /// even if Write throws.
        /// </summary>
        public static void WriteFile(string filename, byte[] data)
        {
            FileStream myFile = new FileStream(filename, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read);

            try
            {
                if (data != null)
                    myFile.Write(data, 0, data.Length);
            }
            finally
            {
                myFile.Close();
            }
        }

        /// <summary>
        /// A StreamWriter built from a path overwrites any existing file as UTF-8. As with the byte
        /// overload, null data still leaves an empty file behind.
        /// </summary>
        public static void WriteFile(string filename, string data)
        {
            StreamWriter fileWiter = new StreamWriter(filename);

            try
            {
                if (data != null)
                {
                    fileWiter.Write(data);
                }
            }
            finally
            {
                fileWiter.Close();
            }
        }

        /// <summary>
        /// Only builds a unique path from a new GUID under the temp root; the directory itself is
        /// not created here.
        /// </summary>
        public static string GetTmpDirectoryPath() 
        {
            return System.IO.Path.Combine(TempPath.GetTempPath(), System.Guid.NewGuid().ToString());
        }

        public static string GetTmpFilePath()
        {
            return GetTmpFilePathWithExtension(null);
        }

        /// <summary>
        /// A null or empty extension falls back to ".txt", which is why GetTmpFilePath always
        /// yields a .txt path.
        /// </summary>
        public static string GetTmpFilePathWithExtension(string extension)
        {
            if (string.IsNullOrEmpty(extension))
            {
                extension = ".txt";
            }

            return TempPath.GetTempFilePathWithExtension(extension);
        }

        /// <summary>
        /// The foreach casts each element of the non-generic list to string, so a non-string
        /// element throws InvalidCastException before DeleteTmpFile runs.
        /// </summary>
        public static void DeleteTmpFiles(IList paths)
        {
            foreach (string path in paths)
            {
                DeleteTmpFile(path);
            }
        }

        /// <summary>
        /// Best effort: any exception from DeleteFile is swallowed, so one undeletable temp file
        /// does not stop DeleteTmpFiles from handling the rest.
        /// </summary>
        public static void DeleteTmpFile(string path)
        {
            try
            {
                DeleteFile(path);
            }
            catch
            {
            }
        }


        //if you set readonly all filestream operations will fail with NoAccess exception
        public static bool IsReadOnly(string itemFullPath)
        {
            bool bIsReadOnly = (File.GetAttributes(itemFullPath) &
                FileAttributes.ReadOnly) == FileAttributes.ReadOnly;

            return bIsReadOnly;
        }

        /// <summary>
        /// Creation and last-write times both receive the same date. Any failure is rethrown as a
        /// CmException carrying the path and a localized message.
        /// </summary>
        public static void SetFileTime(string itemFullPath, System.DateTime date)
        {
            try
            {
                File.SetCreationTime(itemFullPath, date);
                File.SetLastWriteTime(itemFullPath, date);
            }
            catch (System.Exception ex)
            {
                throw new CmException("ERROR_SETTING_ITEM_ATTRIBUTES",
                    itemFullPath,
                    Codice.CM.Common.Localization.GetCorrectExceptionMessage(ex.Message));
            }
        }

        /// <summary>
        /// Timing wrapper that measures the private overload under the read-only timer.
        /// SetNonReadOnlyAttributes does the same under its own timer.
        /// </summary>
        public static void SetReadOnlyAttributes(string itemFullPath)
        {
            int startTime = StatTimer.GetTime();
            SetReadOnlyAttributes(itemFullPath, true);
            StatTimer.UpdateTimer(
                StatTimer.KnownTimers.timerSetReadOnly, startTime);
        }

        public static void SetNonReadOnlyAttributes(string itemFullPath)
        {
            int startTime = StatTimer.GetTime();
            SetReadOnlyAttributes(itemFullPath, false);
            StatTimer.UpdateTimer(
                StatTimer.KnownTimers.timerSetNonReadOnly, startTime);
        }

        /// <summary>
        /// Unix symlinks are skipped entirely and nothing is thrown for them.
        /// </summary>
        static void SetReadOnlyAttributes(string itemFullPath, bool readOnly)
        {
            if (Platform.IsUnixAndSymlink(itemFullPath))
                return;

            try
            {
                FileAttributes currentAttributes = File.GetAttributes(itemFullPath);

                // Only the ReadOnly bit changes and every other attribute is kept; e.g.
                // Archive|ReadOnly with readOnly false becomes Archive.
                FileAttributes newAttributes = readOnly ?
                    currentAttributes | FileAttributes.ReadOnly :
                    currentAttributes & ~FileAttributes.ReadOnly;

                // The attributes are written only when the bit actually differs. Errors from
                // either the read or the write become a CmException.
                if (currentAttributes != newAttributes)
                    File.SetAttributes(itemFullPath, newAttributes);
            }
            catch (System.Exception ex)
            {
                throw new CmException("ERROR_SETTING_ITEM_ATTRIBUTES",
                    itemFullPath,
                    Codice.CM.Common.Localization.GetCorrectExceptionMessage(ex.Message));
            }
        }

        public static void CopyFile(string srcpath, string dstpath, bool bOverwrite)
        {
            File.Copy(srcpath, dstpath, bOverwrite);
        }

        /// <summary>
        /// -1 means no protection info, on Windows or when the config ignores file-system
        /// protection. NeedSetItemFsProtection treats that value as nothing to apply, so passing it
        /// back to SetItemFSProtection is a no-op.
        /// </summary>
        public static int GetItemFSProtection(string path, bool bDir)
        {
            if (PlatformIdentifier.IsWindows())
                return -1;

            if (ClientConfig.Get().IgnoreFsProt())
                return -1;

            return Unix.UnixBaseServices.GetItemFSProtection(path, bDir);
        }

        /// <summary>
        /// Follows the same rules as the path overload but reads the mode stored on the FsNode
        /// instead of querying the disk.
        /// </summary>
        public static int GetItemFSProtection(FsNode node)
        {
            if (PlatformIdentifier.IsWindows())
                return -1;

            if (ClientConfig.Get().IgnoreFsProt())
                return -1;

            return Unix.UnixBaseServices.GetItemFSProtection(node.Protection);
        }

        /// <summary>
        /// Zero or negative values, Windows and the ignore setting all mean no change; e.g. -1 from
        /// GetItemFSProtection returns false at the first check.
        /// </summary>
        public static bool NeedSetItemFsProtection(long fsProtection)
        {
            if (fsProtection <= 0)
                return false;

            if (PlatformIdentifier.IsWindows())
                return false;

            if (ClientConfig.Get().IgnoreFsProt())
                return false;

            return true;
        }

        public static void SetItemFSProtection(
            string path,
            bool bDir,
            int protection,
            bool bForceKeepWritable)
        {
            // The timer starts before the check but is updated only when protection is actually
            // applied, so skipped calls are not recorded.
            int iTime = StatTimer.GetTime();

            if (!NeedSetItemFsProtection(protection))
                return;

            Unix.UnixBaseServices.SetItemFSProtection(
                path, bDir, protection, bForceKeepWritable);

            StatTimer.UpdateTimer(
                StatTimer.KnownTimers.timerSetItemFSProtection, iTime);
        }

        public static System.Text.Encoding CalcFileEncoding(
            string fileName,
            System.Text.Encoding fallbackEncoding)
        {
            return EncodingManager.CalcFileEncoding(
                fileName,
                fallbackEncoding,
                PlatformIdentifier.IsWindows() && Platform.IsSymlink(fileName));
        }

        /// <summary>
        /// With VFS and a hash from it, only the size is read from file metadata. Otherwise one
        /// read stream supplies both size and hash, so the file is opened once; FileShare.ReadWrite
        /// lets the read proceed while other handles hold the file open for writing.
        /// </summary>
        public static void CalcFileInfo(
            string fileName,
            bool bIsVfs,
            HashAlgorithmType hashAlgorithmType,
            out long size,
            out HashInfo hash)
        {
            if (bIsVfs && Codice.Client.Common.VfsCommunication.GetHashFromVfs.TryGetHashInfo(
                fileName, hashAlgorithmType, out hash))
            {
                size = new FileInfo(fileName).Length;
                return;
            }

            using (var fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                size = fileStream.Length;
                hash = BaseServices.CalculateHashInfoFromStream(fileStream, hashAlgorithmType);
            }
        }

        /// <summary>
        /// A symlink's size is its target string length times two, matching the UTF-16 bytes that
        /// CalcHashInfoForString hashes; e.g. target "../a" gives 8. With bCheckExists a missing
        /// file returns 0, while without it FileInfo.Length throws.
        /// </summary>
        public static long CalcFileSize(string filename, bool bCheckExists)
        {
            if (Platform.IsSymlink(filename))
            {
                string target = Platform.GetSymlinkTarget(filename);
                return target.Length * 2;
            }

            if (bCheckExists && !File.Exists(filename))
                return 0;

            var fileInfo = new FileInfo(filename);
            return fileInfo.Length;
        }

        /// <summary>
        /// Encodes as UTF-16 little-endian (Encoding.Unicode) before hashing, so the same text
        /// hashes differently than it would as UTF-8.
        /// </summary>
        public static HashInfo CalcHashInfoForString(string data, HashAlgorithmType hashAlgorithmType)
        {
            byte[] dataBytes = System.Text.Encoding.Unicode.GetBytes(data);
            return CalcHashInfo(dataBytes, hashAlgorithmType);
        }

        public static HashInfo CalcHashInfo(byte[] data, HashAlgorithmType hashAlgorithmType)
        {
            return new HashInfo(hashAlgorithmType, CryptoServices.ComputeHash(hashAlgorithmType, data));
        }

        /// <summary>
        /// Unlike CalcFileHashInfo, a symlink outside the VFS case is hashed by its target text
        /// rather than by the content it points to.
        /// </summary>
        public static HashInfo CalcHashInfo(
            string path,
            bool bIsVfs,
            HashAlgorithmType hashAlgorithmType)
        {
            HashInfo hashInfo;
            if (bIsVfs && Codice.Client.Common.VfsCommunication.GetHashFromVfs.TryGetHashInfo(path, hashAlgorithmType, out hashInfo))
            {
                return hashInfo;
            }

            return CalculateHashInfoFromNonVirtualPath(path, hashAlgorithmType);
        }

        /// <summary>
        /// The fallback opens the path with a FileStream, so for a symlink the content it points to
        /// is hashed, not the link.
        /// </summary>
        public static HashInfo CalcFileHashInfo(
            string path,
            bool bIsVfs,
            HashAlgorithmType hashAlgorithmType)
        {
            HashInfo hashInfo;
            if (bIsVfs && Codice.Client.Common.VfsCommunication.GetHashFromVfs.TryGetHashInfo(path, hashAlgorithmType, out hashInfo))
            {
                return hashInfo;
            }

            return CalculateHashInfoFromNonVirtualFilePath(path, hashAlgorithmType);
        }

        /// <summary>
        /// The MD5 of a file's content as a hexadecimal string, to tell whether two files hold the
        /// same content.
        /// </summary>
        public static string CalcHashCode(string path)
        {
            // Convert.ToHexString yields uppercase hex, 32 characters for the 16-byte MD5 value.
            HashInfo hash = CalcFileHashInfo(path, false, HashAlgorithmType.Md5);
            return System.Convert.ToHexString(hash.Hash);
        }

        /// <summary>
        /// Unix symlinks get their timestamp through the Unix helper; every other path uses
        /// File.GetLastWriteTimeUtc.
        /// </summary>
        public static System.DateTime GetLastWriteTimeUtc(string path)
        {
            try
            {
                if (Platform.IsUnixAndSymlink(path))
                    return Unix.UnixBaseServices.GetSymlinkLastWriteTimeUtc(path);

                return File.GetLastWriteTimeUtc(path);
            }
            catch (System.Exception ex)
            {
                // Failures are logged and DateTime.Now is returned instead of throwing, so callers
                // always receive a value.
                mLog.ErrorFormat("Error getting last write time for file {0}. {1}. Returning DateTime.Now",
                    path, ex.Message);
                return System.DateTime.Now;
            }
        }

        public static string MarkAsDeleted(string path)
        {
            return MarkAs(path, REMOVED_EXTENSION);
        }

        public static string MarkAsPrivate(string path)
        {
            return MarkAs(path, PRIVATE_EXTENSION);
        }

        /// <summary>
        /// For file "a.txt" and ".private." this tries "a.txt.private.0", then ".1" and so on,
        /// until IsOnDisk finds neither a file nor a directory there. It then moves the item and
        /// returns the new path. Files are checked before directories, and a path that is neither
        /// leaves the disk unchanged and returns an empty string.
        /// </summary>
        static string MarkAs(string path, string extension)
        {
            string markedPath = path;

            if (FileExists(path))
            {
                int counter = 0;
                while (true)
                {
                    markedPath = path + extension + counter.ToString();

                    if (!IsOnDisk(markedPath))
                    {
                        File.Move(path, markedPath);
                        break;
                    }

                    counter++;
                }

                return markedPath;
            }

            if (Directory.Exists(path))
            {
                int counter = 0;
                while (true)
                {
                    markedPath = path + extension + counter.ToString();

                    if (!IsOnDisk(markedPath))
                    {
                        Directory.Move(path, markedPath);
                        break;
                    }

                    counter++;
                }

                return markedPath;
            }

            return string.Empty;
        }

        public static void DeleteDirectory(
            string path)
        {
            // A missing directory is a no-op, not an error.
            if (!DirectoryExists(path))
                return;

            // READ-ONLY before removing because fast export sets read-only attributes in a directory and all its childs
            RecurseSetNonReadOnlyAttributes(path);

            // we call Directory.Delete with recursive param = true because the danger of directories that exists but are empty
            Directory.Delete(path, true);
        }

        /// <summary>
        /// Symlinks go through Symlink.Delete and report true without any existence check. A
        /// missing regular file returns false.
        /// </summary>
        public static bool DeleteFile(string path)
        {
            if (Platform.IsSymlink(path))
            {
                Symlink.Delete(path);
                return true;
            }

            if (!FileExists(path))
                return false;

            // File.Delete refuses read-only files on Windows, so the flag is cleared first.
            SetNonReadOnlyAttributes(path);
            File.Delete(path);
            return true;
        }

        public static bool IsOnDisk(string path)
        {
            return FileExists(path) || DirectoryExists(path) ;
        }

        /// <summary>
        /// The thresholds are strict, so exactly 1024 prints "1024 bytes". A value of 1536 prints
        /// "1.50 KB", using the current culture's "n" format with two decimals.
        /// </summary>
        public static string GetFileSizeStr(long size)
        {
            double dbSize = (double)size;
            if (size > 1073741824)
                return string.Format("{0:n} GB", dbSize / 1024 / 1024 / 1024);

            if (size > 1048576)
                return string.Format("{0:n} MB", dbSize / 1024 / 1024);

            if (size > 1024)
                return string.Format("{0:n} KB", dbSize / 1024);

            return size + " bytes";
        }

        /// <summary>
        /// Expects itempath to start with wkpath followed by one separator; e.g. "C:\wk" and
        /// "C:\wk\src\a.cs" give "/src/a.cs" on Windows. Any itempath no longer than wkpath, such
        /// as the workspace root itself, maps to "/".
        /// </summary>
        public static string GetItemServerPath(string wkpath, string itempath)
        {
            if (itempath.Length <= wkpath.Length)
                return "/";

            string fpath = itempath.Substring(wkpath.Length + 1);
            fpath = "/" + fpath;
            if (PlatformIdentifier.IsWindows())
                fpath = fpath.Replace("\\", "/");

            return fpath;
        }

        public static void MoveOnDisk(string oldPath, string newPath)
        {
            // IMPORTANT: Unix symlinks can be recognized as files or directories. As Unix
            // system calls act differently between some operations, implementing a Move as
            // a Copy+Delete will lose the path information, and one of them will fail. This
            // is why there are 2 selective if sentences, the symlink-specific one placed first

            if (Platform.IsUnixAndSymlink(oldPath))
            {
                Unix.UnixBaseServices.MoveSymlinkOnDisk(oldPath, newPath);
                return;
            }

            // Regular files move directly. If oldPath is neither a file nor a directory, the call
            // silently does nothing.
            if (FileExists(oldPath))
            {
                File.Move(oldPath, newPath);
                return;
            }

            if (!DirectoryExists(oldPath))
                return;

            //fast path to handle case renames on case insensitive filesystems (windows, .NET)  
            if (PathHelper.IsCaseInsensitiveFsSameName(oldPath, newPath))
            {
                RenameDirectory(oldPath, newPath);
                return;
            }

            // Directory.Move covers the remaining cases and throws if newPath already exists.
            Directory.Move(oldPath, newPath);
        }

        /// <summary>
        /// A case-only rename such as "Src" to "src" goes through an intermediate name, newPath
        /// plus the current tick count. A direct move between two names the file system treats as
        /// the same cannot be relied on.
        /// </summary>
        static void RenameDirectory(string oldPath, string newPath)
        {
            string tmpPath = newPath + System.DateTime.Now.Ticks.ToString();

            Directory.Move(oldPath, tmpPath);
            Directory.Move(tmpPath, newPath);
        }

        /// <summary>
        /// Renames the on-disk entry so that its case matches name; e.g. path "C:\wk\Readme.txt",
        /// name "Readme.txt" and physicalName "README.TXT" move "C:\wk\README.TXT" onto path.
        /// Identical names, or names that differ beyond case, leave the disk untouched.
        /// </summary>
        public static void CorrectPathCase(string path, string name, string physicalName)
        {
            if (!PathHelper.IsCaseInsensitiveFs())
                return; //not interested for other platforms

            // we are not interesting in name= path constants
            if (physicalName == name)
                return;

            //nor for different items
            if (!PathHelper.IsCaseInsensitiveFsSameName(physicalName, name))
                return;

            // correct out physical name path.GetFileName()
            string physicalPathName = Path.Combine(Path.GetDirectoryName(path), physicalName);

            MoveOnDisk(physicalPathName, path);
        }

        /// <summary>
        /// Timed wrapper whose finally records the elapsed time on every return; DirectoryExists
        /// works the same way under its own timer.
        /// </summary>
        public static bool FileExists(string path)
        {
            int iTime = StatTimer.GetTime();

            try
            {
                return File.Exists(path);
            }
            finally
            {
                StatTimer.UpdateTimer(StatTimer.KnownTimers.timerFileExists, iTime);
            }
        }
    
        public static bool DirectoryExists(string path)
        {
            int iTime = StatTimer.GetTime();

            try
            {
                return Directory.Exists(path);
            }
            finally
            {
                StatTimer.UpdateTimer(StatTimer.KnownTimers.timerDirectoryExists, iTime);
            }
        }

        /// <summary>
        /// Returns true when the directory is already gone or was just deleted, and false when it
        /// still holds any file or subdirectory.
        /// </summary>
        internal static bool DeleteDirectoryIfEmtpy(string path)
        {
            if (!Directory.Exists(path))
                return true;

            string[] files = Directory.GetFileSystemEntries(path, "*");
            if (files.Length != 0)
                return false;

            //no problem, we are Delete the empty v0 dir
            Directory.Delete(path);
            return true;
        }

        /// <summary>
        /// The root node's Name is used as the path, so it must name the directory on disk. A null
        /// node counts as success.
        /// </summary>
        internal static bool DeleteControlledDirectoryRecursively(
            WorkspaceTreeNode node,
            bool bIsVfs,
            bool bPreserveChangedFiles)
        {
            if (node == null)
                return true;

            return DeleteControlledDirectoryRecursively(
                node.Name, node, bIsVfs, bPreserveChangedFiles, new FsReader());
        }

        /// <summary>
        /// Children are handled before the directory itself, so the final emptiness check sees only
        /// what remains. Any kept file or subdirectory makes this directory stay and return false,
        /// and its parent then stays too because it is still not empty.
        /// </summary>
        static bool DeleteControlledDirectoryRecursively(
            string path,
            WorkspaceTreeNode node,
            bool bIsVfs,
            bool bPreserveChangedFiles,
            FsReader fsReader)
        {
            if (node != null && node.HasChildren)
                DeleteControlledChildren(path, node.Children, bIsVfs, bPreserveChangedFiles, fsReader);

            return DeleteDirectoryIfEmtpy(path);
        }

        static void DeleteControlledChildren(
            string path,
            IEnumerable<WorkspaceTreeNode> children,
            bool bIsVfs,
            bool bPreserveChangedFiles,
            FsReader fsReader)
        {
            // One listing per directory, keyed by name, lets each controlled file be matched to
            // its physical entry without further disk queries. A null listing skips every file at
            // this level.
            Dictionary<string, FsNode> physicalNodesByName =
                fsReader.GetNodesHashed(path);

            foreach (var node in children)
            {
                var itemFullPath = Path.Combine(path, node.Name);

                // Nodes without revision info are treated as directories and recursed into.
                if (node.RevInfo == null || node.RevInfo.Type == EnumRevisionType.enDirectory)
                {
                    DeleteControlledDirectoryRecursively(
                        itemFullPath, node, bIsVfs, bPreserveChangedFiles, fsReader);
                }
                else
                {
                    FsNode physicalNode;
                    // Controlled files not present on disk are skipped.
                    if (physicalNodesByName == null ||
                        !physicalNodesByName.TryGetValue(node.Name, out physicalNode))
                        continue;

                    //We don't want to detect changes here if we are preserving changed files, 
                    //because we already know this is a changed file and we don't want to 
                    //revert a CO or preserve private files
                    if (bPreserveChangedFiles &&
                        !node.RevInfo.CheckedOut &&
                        ChangedFileChecker.IsChangedFsNode(node.LocalInfo, itemFullPath, physicalNode, bIsVfs, true))
                        continue;

                    // Symlinks are removed as links, so whatever they point to is not deleted.
                    if (physicalNode.IsSymlink)
                    {
                        Symlink.Delete(itemFullPath);
                        continue;
                    }

                    // The ReadOnly flag comes from the listing, which saves an attribute query for
                    // writable files.
                    if (physicalNode.ReadOnly)
                        SetNonReadOnlyAttributes(itemFullPath);

                    File.Delete(itemFullPath);
                }
            }
        }

        /// <summary>
        /// Compares the fields down to the second only, so 10:00:00.100 and 10:00:00.900 count as
        /// equal. Milliseconds and DateTimeKind are ignored.
        /// </summary>
        public static bool SameDate(System.DateTime time00, System.DateTime time01)
        {
            if (time00.Year != time01.Year)
                return false;

            if (time00.Month != time01.Month)
                return false;

            if (time00.Day != time01.Day)
                return false;

            if (time00.Hour != time01.Hour)
                return false;

            if (time00.Minute != time01.Minute)
                return false;

            if (time00.Second != time01.Second)
                return false;

            return true;
        }

        /// <summary>
        /// Returns a new array of the same length with each entry passed through Platform.GetPath;
        /// the input array is not changed.
        /// </summary>
        public static string[] FixPaths(string[] paths)
        {
            string[] result = new string[paths.Length];

            for (int i = 0; i < paths.Length; i++)
            {
                result[i] = Codice.Client.Common.Platform.GetPath(paths[i]);
            }

            return result;
        }

        /// <summary>
        /// Applies protection first, then the timestamp, then read-only attributes, using the
        /// config values read when the setter is built. Returns the timestamp the setter applied,
        /// or the current UTC time when bSetFileTime is false. The inner timer covers only the
        /// timestamp step, while the outer one covers the whole adjustment.
        /// </summary>
        public static System.DateTime AdjustFile(
            string filePath,
            System.DateTime revisionUtcTimeStamp,
            bool bSetFileTime,
            int fsProtection,
            bool bKeepWritable)
        {
            int iTime = StatTimer.GetTime();

            FilePropertiesSetter fps = new FilePropertiesSetter(
                filePath,
                revisionUtcTimeStamp,
                ClientConfig.Get().SetRevisionFileDate(),
                ClientConfig.Get().SupportSmbWorkspaces(),
                bKeepWritable);

            fps.SetFsProtection(fsProtection);

            int iTime2 = StatTimer.GetTime();
            System.DateTime adjustedTimestamp = System.DateTime.UtcNow;
            if (bSetFileTime)
                adjustedTimestamp = fps.SetFileTime();
            StatTimer.UpdateTimer(
                StatTimer.KnownTimers.timerTimeStamp, iTime2);

            fps.SetReadOnlyAttributes();

            StatTimer.UpdateTimer(
                StatTimer.KnownTimers.timerAdjustFile, iTime);

            return adjustedTimestamp;
        }

        /// <summary>
        /// At each level the subdirectories are handled before the files. Directory symlinks are
        /// not followed, so the walk stays inside the tree being deleted.
        /// </summary>
        static void RecurseSetNonReadOnlyAttributes(string folderPath)
        {
            string[] subFolders = Directory.GetDirectories(folderPath);

            string[] files = Directory.GetFiles(folderPath);
            foreach (var subFolder in subFolders)
            {
                if (Platform.IsSymlink(subFolder))
                {
                    // do not recurse into linked directories
                    continue;
                }

                RecurseSetNonReadOnlyAttributes(Path.Combine(folderPath, subFolder));
            }

            foreach (var file in files)
            {
                SetNonReadOnlyAttributes(Path.Combine(folderPath, file));
            }
        }

        /// <summary>
        /// Non-symlinks hash their content. Symlinks hash their target text, as UTF-8 for
        /// GitSha1Oid and as UTF-16 otherwise, the same choice Symlink.CalcInfo makes.
        /// </summary>
        static HashInfo CalculateHashInfoFromNonVirtualPath(
            string path, HashAlgorithmType hashAlgorithmType)
        {
            if (!Platform.IsSymlink(path))
                return CalculateHashInfoFromNonVirtualFilePath(path, hashAlgorithmType);

            if (hashAlgorithmType == HashAlgorithmType.GitSha1Oid)
            {
                // Warning: for age old reasons, the local change detection
                // works with ASCII file names whereas the rest of the Git API
                // works with UTF8. Since we do not support non-ASCII file names yet it works okay.
                byte[] targetBytes = System.Text.Encoding.UTF8.GetBytes(Platform.GetSymlinkTarget(path));
                return CalcHashInfo(targetBytes, hashAlgorithmType);
            }

            return Symlink.CalcLocalLinkHash(path, hashAlgorithmType);
        }

        static HashInfo CalculateHashInfoFromNonVirtualFilePath(
            string path, HashAlgorithmType hashAlgorithmType)
        {
            using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return CalculateHashInfoFromStream(fileStream, hashAlgorithmType);
            }
        }

        static HashInfo CalculateHashInfoFromStream(
            FileStream file, HashAlgorithmType hashAlgorithmType)
        {
            return new HashInfo(
                hashAlgorithmType,
                CryptoServices.ComputeHash(hashAlgorithmType, file));
        }

        /// <summary>
        /// Shared by BaseServices and the nested Symlink class under the "Symlink" logger name.
        /// </summary>
        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("Symlink");

        #region Symlinks

        /// <summary>
        /// Platform dispatch for symlink operations: Windows calls go to WindowsPlatform and all
        /// others to the Unix helpers.
        /// </summary>
        public static class Symlink
        {
            /// <summary>
            ///
            /// @brief Updates a local Symlink on disk
            ///
            /// @param path Path to the symlink on disk.
            /// @param newTarget Destination that the file system path will point to.
            ///
            /// @return true if success, false otherwise.
            ///
            ///  Examples:
            ///   Ln /path/old_destination /path/link -> Symlink("/path/link", "/path/new_destination");
            ///                              /path/link -> /path/new_destination
            ///
            ///   Ln /path/old_destination_dir /path/link_dir -> Symlink("/path/link_dir", "/path/new_destination_dir");
            ///                              /path/link_dir -> /path/new_destination_dir
            ///
            /// </summary>
            public static bool Update(string path, string newTarget)
            {
                // On non-Windows platforms the update always reports true; on Windows the result
                // comes from WindowsPlatform.
                if (!PlatformIdentifier.IsWindows())
                {
                    Unix.UnixBaseServices.UpdateSymlink(path, newTarget);
                    return true;
                }

                return WindowsPlatform.CreateOrUpdateSymlink(path, newTarget, false);
            }

            /// <summary>
            /// Calculates the info for uploading the specified symlink.
            /// On Windows this function will return file information.
            /// On Linux/OSX it will return the symlink target information.
            /// </summary>
            /// <param name="filename">File name.</param>
            /// <param name="bIsVfs">Should the VFS be used to calculate the info? If true and local workspace is VFS, the hash will be taken from VFS when possible.</param>
            /// <param name="hashAlgorithmType">The hash algorithm type for the returned hash.</param>
            /// <param name="size">Will be updated with the file target size.</param>
            /// <param name="hash">Will be updated with the file target hash.</param>
            public static void CalcInfoForUpload(
                string filename,
                bool bIsVfs,
                HashAlgorithmType hashAlgorithmType,
                out long size,
                out HashInfo hash)
            {
                CalcInfo(filename, bIsVfs, hashAlgorithmType, true, out size, out hash);
            }

            /// <summary>
            /// Calculates the info for detecting changes in the specified symlink.
            /// On Windows this function will return file information.
            /// On Linux/OSX it will return the symlink target information.
            /// </summary>
            /// <param name="filename">File name.</param>
            /// <param name="bIsVfs">Should the VFS be used to calculate the info? If true and local workspace is VFS, the hash will be taken from VFS when possible.</param>
            /// <param name="hashAlgorithmType">The hash algorithm type for the returned hash.</param>
            /// <param name="size">Will be updated with the file target size.</param>
            /// <param name="hash">Will be updated with the file target hash.</param>
            public static void CalcInfoForChangeDetection(
                string filename,
                bool bIsVfs,
                HashAlgorithmType hashAlgorithmType,
                out long size,
                out HashInfo hash)
            {
                CalcInfo(filename, bIsVfs, hashAlgorithmType, false, out size, out hash);
            }

            internal static string NormalizeTargetForServer(string target)
            {
                // e.g. on Windows the symlink target might contain back-slashes, which
                // the server and other platforms cannot resolve correctly
                return target.Replace("\\", "/");
            }

            /// <summary>
            /// When SymlinkSupport.IsUnixOrEnabled is false, the link is measured as a regular
            /// file. A path that is not a link returns size -1 and HashInfo.Empty. Otherwise size
            /// is the encoded target's byte count; e.g. target "a\b" for upload becomes "a/b",
            /// which is 3 bytes in UTF-8 for GitSha1Oid or 6 in UTF-16 otherwise.
            /// </summary>
            static void CalcInfo(string filename, bool bIsVfs, HashAlgorithmType hashAlgorithmType, bool normalizeForServer, out long size, out HashInfo hash)
            {
                if (!SymlinkSupport.IsUnixOrEnabled())
                {
                    BaseServices.CalcFileInfo(filename, bIsVfs, hashAlgorithmType, out size, out hash);
                    return;
                }

                mLog.DebugFormat("CalcSymlink for {0}", filename);

                if (!Platform.IsSymlink(filename))
                {
                    size = -1;
                    hash = HashInfo.Empty;
                    return; // Not a symlink.
                }

                string target = Platform.GetSymlinkTarget(filename);

                if (normalizeForServer)
                {
                    target = NormalizeTargetForServer(target);
                }

                var encoding = hashAlgorithmType == HashAlgorithmType.GitSha1Oid ?
                    System.Text.Encoding.UTF8 : System.Text.Encoding.Unicode;
                byte[] bytes = encoding.GetBytes(target);
                size = bytes.Length;
                hash = CalcHashInfo(bytes, hashAlgorithmType);
                mLog.DebugFormat("CalcSymLink target: {0}, size: {1}, hash: {2}", target, size, hash);
            }

            /// <summary>
            /// Computes the unique hash of a symlink, useful  for compare with the server side version
            ///
            /// The symlink target path is encoded using UC2 then hashed (using the configured hashing algorithm).
            /// </summary>
            /// <param name="path">Path of the local symlink on disk</param>
            public static HashInfo CalcLocalLinkHash(
                string path, HashAlgorithmType hashAlgorithmType)
            {
                return CalcHashInfoForString(Platform.GetSymlinkTarget(path), hashAlgorithmType);
            }

            /// <summary>
            /// Windows reads the time through the Directory API, and other platforms go through the
            /// Unix helper.
            /// </summary>
            internal static System.DateTime GetSymlinkLastWriteTimeUtc(string path)
            {
                if (PlatformIdentifier.IsWindows())
                {
                    return Directory.GetLastWriteTimeUtc(path);
                }

                return Unix.UnixBaseServices.GetSymlinkLastWriteTimeUtc(path);
            }

            /// <summary>
            /// Deletes a symlink
            /// </summary>
            /// <param name="path">The path of the symlink</param>
            public static void Delete(string path)
            {
                if (PlatformIdentifier.IsWindows())
                {
                    WindowsPlatform.DeleteSymlink(path);
                    return;
                }

                Unix.UnixBaseServices.DeleteSymlink(path);
            }

            /// <summary>
            /// On Windows any existing file counts, while a directory counts only when symlink
            /// support is enabled in the client config.
            /// </summary>
            public static bool IsSymlinkOnDisk(string path)
            {
                if (!PlatformIdentifier.IsWindows())
                    return Unix.UnixBaseServices.IsSymlinkOnDisk(path);

                if (FileExists(path))
                    return true;

                return ClientConfig.Get().IsSymlinkSupportEnabledOnWindows() &&
                       DirectoryExists(path);
            }

            /// <summary>
            /// Writes the target text into a new temp .txt file and returns its path. Nothing here
            /// removes that file; DeleteTmpFile can do so when the caller is done with it.
            /// </summary>
            public static string WriteTargetToTmpFile(string symlinkPath)
            {
                string target = Platform.GetSymlinkTarget(symlinkPath);

                string targetPath = GetTmpFilePathWithExtension(".txt");

                StreamWriter file = File.CreateText(targetPath);
                file.Write(target);
                file.Close();

                return targetPath;
            }
        }
        #endregion
    }

    /// <summary>
    /// Plain data holder with public fields and no behavior.
    /// </summary>
    public class MergeNeededBranchResult
    {
        public BranchInfo Branch;
        public RepId RepId;
        public string RepName;
        public string RepServer;
    }
}
