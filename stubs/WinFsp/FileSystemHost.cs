// Stand-in for Fsp.FileSystemHost of the WinFsp .NET layer (a Windows file-system driver that no
// registry serves): it holds the volume parameters a file system sets in Init and does for the
// file system what the host does around a mount: Mount calls Init, records the mount point and
// calls Mounted; Unmount calls Unmounted. No operating-system mount is made: nothing is served at
// the mount point, no operation reaches the file system from outside, and change notifications
// go nowhere.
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
            Int32 status = CallFileSystem(() => mFileSystem.Init(this));
            if (status < 0)
                return status;

            mMountPoint = mountPoint;

            status = CallFileSystem(() => mFileSystem.Mounted(this));
            if (status < 0)
                mMountPoint = null;

            return status;
        }

        public void Unmount()
        {
            if (mMountPoint == null)
                return;

            mMountPoint = null;
            mFileSystem.Unmounted(this);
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

        Int32 CallFileSystem(Func<Int32> call)
        {
            try
            {
                return call();
            }
            catch (Exception ex)
            {
                return mFileSystem.ExceptionHandler(ex);
            }
        }

        String mMountPoint;

        readonly FileSystemBase mFileSystem;
    }
}
