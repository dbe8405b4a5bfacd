/*
 * Lists a directory's entries on Windows through the Win32 FindFirstFile and FindNextFile calls
 * and converts each one into an FsNode. Entries named . and .., and directories that WkChecker
 * identifies as the workspace config dir, are skipped. Mount points and symbolic links get special
 * treatment when symlink support is enabled in the client config. Returns null when the directory
 * can't be opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Codice.Client.Common.FsNodeReaders
{
    public class WindowsFsNodeReader : FsReader.IFsNodeReader
    {
        public IReadOnlyList<FsNode> GetDirectoryChildren(string directory)
        {
            WIN32_FIND_DATA findData;
            IntPtr hFind;

            // The long-path prefix lifts the MAX_PATH limit: C:\wk becomes \\?\C:\wk\* and
            // \\server\share becomes \\?\UNC\server\share\*; if that form fails, the plain pattern
            // is tried.
            string searchFile = directory + "\\*";
            string longSearchFile;

            if (directory.StartsWith("\\\\"))
                longSearchFile = "\\\\?\\UNC\\" +
                    searchFile.Substring(2, searchFile.Length - 2);
            else
                longSearchFile = "\\\\?\\" + searchFile;

            hFind = FindFirstFile(longSearchFile, out findData);

            if (hFind == INVALID_HANDLE_VALUE)
            {
                hFind = FindFirstFile(searchFile, out findData);

                if (hFind == INVALID_HANDLE_VALUE)
                    return null;
            }

            List<FsNode> result = new List<FsNode>();

            try
            {
                // A do-while is used because FindFirstFile already filled findData with the first
                // entry; FindNextFile returning false ends the loop.
                do
                {
                    if (((int)findData.dwFileAttributes &
                        (int)FileAttributes.Directory) != 0)
                    {
                        if (findData.cFileName == "." || findData.cFileName == "..")
                            continue;

                        if (WkChecker.IsWkConfigDir(findData.cFileName))
                            continue;
                    }

                    bool isMountPointOrWindowsSymlink =
                        IsMountPointOrWindowsSymlink(findData);

                    bool isReallyDir = false;

                    // When true, the node's directory flag is cleared and the last constructor
                    // argument is set instead.
                    if (isMountPointOrWindowsSymlink &&
                        ClientConfig.Get().IsSymlinkSupportEnabledOnWindows())
                    {
                        isReallyDir = true;
                    }

                    // The 64-bit write time and size are rebuilt from their high and low 32-bit
                    // halves; for example, high 1 and low 5 give 4294967301.
                    FsNode node = new FsNode(
                        ((int)findData.dwFileAttributes & ((int)FileAttributes.ReadOnly)) != 0,
                        ((int)findData.dwFileAttributes &
                        ((int)FileAttributes.Directory)) != 0 && !isReallyDir,
                        DateTime.FromFileTimeUtc(findData.ftLastWriteTime.dwLowDateTime +
                            ((long)findData.ftLastWriteTime.dwHighDateTime << 32)),
                        findData.cFileName,
                        findData.nFileSizeLow + ((long)findData.nFileSizeHigh << 32),
                        -1,
                        isReallyDir);

                    result.Add(node);
                } while (FindNextFile(hFind, out findData));

                return result;
            }
            finally
            {
                // Runs even if building a node throws, so the search handle is released either
                // way.
                FindClose(hFind);
            }
        }

        /// <summary>
        /// dwReserved0 carries the reparse tag only when the ReparsePoint attribute is set, which
        /// is why the attribute is checked first.
        /// </summary>
        private static bool IsMountPointOrWindowsSymlink(WIN32_FIND_DATA findData)
        {
            if (((int)findData.dwFileAttributes & (int)FileAttributes.ReparsePoint)
                == 0)
            {
                return false;
            }

            return findData.dwReserved0 == IO_REPARSE_TAG_MOUNT_POINT ||
                findData.dwReserved0 == IO_REPARSE_TAG_SYMLINK;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        extern static bool FindClose(IntPtr hFindFile);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindFirstFile(
            string lpFileName,
            out WIN32_FIND_DATA lpFindFileData
            );

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern bool FindNextFile(
            IntPtr hFindFile,
            out WIN32_FIND_DATA lpFindFileData
            );

        /// <summary>
        /// Field order and fixed string sizes must match the native layout for marshaling to fill
        /// it; the Unicode charset pairs with the wide API.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WIN32_FIND_DATA
        {
            public FileAttributes dwFileAttributes;
            public FILETIME ftCreationTime;
            public FILETIME ftLastAccessTime;
            public FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint dwReserved0;
            public uint dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
            public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_ALTERNATE)]
            public string cAlternate;
        }

        private struct FILETIME
        {
            public uint dwLowDateTime;
            public uint dwHighDateTime;
        }

        private const int MAX_PATH = 260;
        private const int MAX_ALTERNATE = 14;

        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        private const uint IO_REPARSE_TAG_MOUNT_POINT = 0xA0000003;
        private const uint IO_REPARSE_TAG_SYMLINK = 0xA000000C;
    }
}
