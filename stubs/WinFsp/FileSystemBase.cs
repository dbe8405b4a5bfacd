// Stand-in for Fsp.FileSystemBase of the WinFsp .NET layer (a Windows file-system driver that no
// registry serves): the base class a user-mode file system derives from. Every operation that a
// file system does not override answers STATUS_INVALID_DEVICE_REQUEST, as WinFsp's own does.
using System;
using System.Security.AccessControl;

using Fsp.Interop;

namespace Fsp
{
    public partial class FileSystemBase
    {
        /// <summary>
        /// 55: WinFsp's own NtStatusFromWin32 gives a Win32 code that has a matching NTSTATUS that
        /// status, so an access-denied error becomes STATUS_ACCESS_DENIED. This stub wraps every
        /// nonzero code the same way and keeps only its low 16 bits: 5 gives 0xC0070005, and
        /// 0x12345 gives 0xC0072345. A result here never equals the named constants above.
        /// </summary>
        public const Int32 STATUS_SUCCESS = unchecked((Int32)0x00000000);
        public const Int32 STATUS_REPARSE = unchecked((Int32)0x00000104);
        public const Int32 STATUS_END_OF_FILE = unchecked((Int32)0xC0000011);
        public const Int32 STATUS_ACCESS_DENIED = unchecked((Int32)0xC0000022);
        public const Int32 STATUS_OBJECT_NAME_NOT_FOUND = unchecked((Int32)0xC0000034);
        public const Int32 STATUS_OBJECT_NAME_COLLISION = unchecked((Int32)0xC0000035);
        public const Int32 STATUS_OBJECT_PATH_NOT_FOUND = unchecked((Int32)0xC000003A);
        public const Int32 STATUS_INVALID_DEVICE_REQUEST = unchecked((Int32)0xC0000010);
        public const Int32 STATUS_NOT_SUPPORTED = unchecked((Int32)0xC00000BB);
        public const Int32 STATUS_DIRECTORY_NOT_EMPTY = unchecked((Int32)0xC0000101);
        public const Int32 STATUS_NOT_A_DIRECTORY = unchecked((Int32)0xC0000103);
        public const Int32 STATUS_INTERNAL_ERROR = unchecked((Int32)0xC00000E5);
        public const Int32 STATUS_NOT_A_REPARSE_POINT = unchecked((Int32)0xC0000275);
        public const Int32 STATUS_IO_REPARSE_DATA_INVALID = unchecked((Int32)0xC0000278);
        public const Int32 STATUS_REPARSE_POINT_NOT_RESOLVED = unchecked((Int32)0xC0000280);

        public const UInt32 CleanupDelete = 0x01;
        public const UInt32 CleanupSetAllocationSize = 0x02;
        public const UInt32 CleanupSetArchiveBit = 0x10;
        public const UInt32 CleanupSetLastAccessTime = 0x20;
        public const UInt32 CleanupSetLastWriteTime = 0x40;
        public const UInt32 CleanupSetChangeTime = 0x80;

        /// <summary>
        /// The process that made the operation being served. This stand-in makes no
        /// operating-system mount, so no operation comes from another process: 0.
        /// </summary>
        public static Int32 GetOperationProcessId()
        {
            return 0;
        }

        /// <summary>
        /// Maps a Win32 error code to an NTSTATUS in the way Windows does for codes with no
        /// NTSTATUS of their own: facility Win32, severity error.
        /// </summary>
        public static Int32 NtStatusFromWin32(UInt32 error)
        {
            if (error == 0)
                return STATUS_SUCCESS;

            return unchecked((Int32)(0xC0070000 | (error & 0xFFFF)));
        }

        public virtual Int32 ExceptionHandler(Exception ex)
        {
            return STATUS_INTERNAL_ERROR;
        }

        public virtual Int32 Init(Object host)
        {
            return STATUS_SUCCESS;
        }

        public virtual Int32 Mounted(Object host)
        {
            return STATUS_SUCCESS;
        }

        public virtual void Unmounted(Object host)
        {
        }

        public virtual Int32 GetVolumeInfo(out VolumeInfo volumeInfo)
        {
            volumeInfo = default(VolumeInfo);
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 SetVolumeLabel(String volumeLabel, out VolumeInfo volumeInfo)
        {
            volumeInfo = default(VolumeInfo);
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 GetSecurityByName(
            String fileName, out UInt32 fileAttributes, ref Byte[] securityDescriptor)
        {
            fileAttributes = 0;
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 Create(
            String fileName, UInt32 createOptions, UInt32 grantedAccess,
            UInt32 fileAttributes, Byte[] securityDescriptor, UInt64 allocationSize,
            out Object fileNode, out Object fileDesc, out FileInfo fileInfo,
            out String normalizedName)
        {
            fileNode = null;
            fileDesc = null;
            fileInfo = default(FileInfo);
            normalizedName = null;
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 Open(
            String fileName, UInt32 createOptions, UInt32 grantedAccess,
            out Object fileNode, out Object fileDesc, out FileInfo fileInfo,
            out String normalizedName)
        {
            fileNode = null;
            fileDesc = null;
            fileInfo = default(FileInfo);
            normalizedName = null;
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 Overwrite(
            Object fileNode, Object fileDesc, UInt32 fileAttributes,
            Boolean replaceFileAttributes, UInt64 allocationSize, out FileInfo fileInfo)
        {
            fileInfo = default(FileInfo);
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual void Cleanup(
            Object fileNode, Object fileDesc, String fileName, UInt32 flags)
        {
        }

        public virtual void Close(Object fileNode, Object fileDesc)
        {
        }

        public virtual Int32 Read(
            Object fileNode, Object fileDesc, IntPtr buffer, UInt64 offset, UInt32 length,
            out UInt32 bytesTransferred)
        {
            bytesTransferred = 0;
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 Write(
            Object fileNode, Object fileDesc, IntPtr buffer, UInt64 offset, UInt32 length,
            Boolean writeToEndOfFile, Boolean constrainedIo, out UInt32 bytesTransferred,
            out FileInfo fileInfo)
        {
            bytesTransferred = 0;
            fileInfo = default(FileInfo);
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 Flush(Object fileNode, Object fileDesc, out FileInfo fileInfo)
        {
            fileInfo = default(FileInfo);
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 GetFileInfo(Object fileNode, Object fileDesc, out FileInfo fileInfo)
        {
            fileInfo = default(FileInfo);
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 SetBasicInfo(
            Object fileNode, Object fileDesc, UInt32 fileAttributes, UInt64 creationTime,
            UInt64 lastAccessTime, UInt64 lastWriteTime, UInt64 changeTime,
            out FileInfo fileInfo)
        {
            fileInfo = default(FileInfo);
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 SetFileSize(
            Object fileNode, Object fileDesc, UInt64 newSize, Boolean setAllocationSize,
            out FileInfo fileInfo)
        {
            fileInfo = default(FileInfo);
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 CanDelete(Object fileNode, Object fileDesc, String fileName)
        {
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 Rename(
            Object fileNode, Object fileDesc, String fileName, String newFileName,
            Boolean replaceIfExists)
        {
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 GetSecurity(
            Object fileNode, Object fileDesc, ref Byte[] securityDescriptor)
        {
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 SetSecurity(
            Object fileNode, Object fileDesc, AccessControlSections sections,
            Byte[] securityDescriptor)
        {
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 ReadDirectory(
            Object fileNode, Object fileDesc, String pattern, String marker, IntPtr buffer,
            UInt32 length, out UInt32 bytesTransferred)
        {
            bytesTransferred = 0;
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 GetStreamInfo(
            Object fileNode, Object fileDesc, IntPtr buffer, UInt32 length,
            out UInt32 bytesTransferred)
        {
            bytesTransferred = 0;
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Boolean GetStreamEntry(
            Object fileNode, Object fileDesc, ref Object context, out String streamName,
            out UInt64 streamSize, out UInt64 streamAllocationSize)
        {
            streamName = null;
            streamSize = 0;
            streamAllocationSize = 0;
            return false;
        }

        public virtual Int32 GetDirInfoByName(
            Object parentNode, Object parentDesc, String fileName, out String normalizedName,
            out FileInfo fileInfo)
        {
            normalizedName = null;
            fileInfo = default(FileInfo);
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 ResolveReparsePoints(
            String fileName, UInt32 reparsePointIndex, Boolean resolveLastPathComponent,
            out IoStatusBlock ioStatus, IntPtr buffer, IntPtr pSize)
        {
            ioStatus = default(IoStatusBlock);
            // WinFsp's base class resolves the reparse points along the path itself and calls back
            // into the file system for each one. This stub resolves none and answers
            // STATUS_INVALID_DEVICE_REQUEST, so a file system that relies on the inherited
            // resolution gets that error.
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 GetReparsePoint(
            Object fileNode, Object fileDesc, String fileName, ref Byte[] reparseData)
        {
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 SetReparsePoint(
            Object fileNode, Object fileDesc, String fileName, Byte[] reparseData)
        {
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 DeleteReparsePoint(
            Object fileNode, Object fileDesc, String fileName, Byte[] reparseData)
        {
            return STATUS_INVALID_DEVICE_REQUEST;
        }
    }
}
