// Stand-in for Fsp.FileSystemHost of the WinFsp .NET layer (a Windows file-system driver that no
// registry serves): it holds the volume parameters a file system sets in Init. With no driver
// on this machine, Mount refuses with STATUS_NOT_SUPPORTED and change notifications go nowhere.
using System;

using Fsp.Interop;

namespace Fsp
{
    public class FileSystemHost : IDisposable
    {
        public FileSystemHost(FileSystemBase fileSystem)
        {
            mFileSystem = fileSystem;
        }

        public UInt16 SectorSize { get; set; }
        public UInt16 SectorsPerAllocationUnit { get; set; }
        public UInt16 MaxComponentLength { get; set; }
        public UInt32 FileInfoTimeout { get; set; }
        public Boolean CaseSensitiveSearch { get; set; }
        public Boolean CasePreservedNames { get; set; }
        public Boolean UnicodeOnDisk { get; set; }
        public Boolean PersistentAcls { get; set; }
        public Boolean PostCleanupWhenModifiedOnly { get; set; }
        public Boolean PassQueryDirectoryFileName { get; set; }
        public Boolean FlushAndPurgeOnCleanup { get; set; }
        public Boolean ReparsePoints { get; set; }
        public Boolean ReparsePointsAccessCheck { get; set; }
        public UInt32 VolumeSerialNumber { get; set; }
        public String FileSystemName { get; set; }
        public String Prefix { get; set; }

        public Int32 Mount(String mountPoint)
        {
            return FileSystemBase.STATUS_NOT_SUPPORTED;
        }

        public void Unmount()
        {
        }

        public Int32 NotifyBegin(UInt32 timeout)
        {
            return FileSystemBase.STATUS_SUCCESS;
        }

        public Int32 Notify(NotifyInfo[] notifyInfoArray)
        {
            return FileSystemBase.STATUS_SUCCESS;
        }

        public Int32 NotifyEnd()
        {
            return FileSystemBase.STATUS_SUCCESS;
        }

        public void Dispose()
        {
            Unmount();
        }

        readonly FileSystemBase mFileSystem;
    }
}
