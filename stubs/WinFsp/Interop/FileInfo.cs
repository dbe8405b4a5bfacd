// Stand-in for Fsp.Interop.FileInfo of the WinFsp .NET layer (a Windows file-system driver that
// no registry serves): the file metadata record, laid out as WinFsp's FSP_FSCTL_FILE_INFO.
using System;
using System.Runtime.InteropServices;

namespace Fsp.Interop
{
    [StructLayout(LayoutKind.Sequential)]
    public struct FileInfo
    {
        public UInt32 FileAttributes;
        public UInt32 ReparseTag;
        public UInt64 AllocationSize;
        public UInt64 FileSize;
        public UInt64 CreationTime;
        public UInt64 LastAccessTime;
        public UInt64 LastWriteTime;
        public UInt64 ChangeTime;
        public UInt64 IndexNumber;
        public UInt32 HardLinks;
        public UInt32 EaSize;
    }
}
