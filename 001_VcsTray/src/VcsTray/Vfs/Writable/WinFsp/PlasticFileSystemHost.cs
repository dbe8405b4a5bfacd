using System;

using Fsp;

namespace VcsTray.Vfs.Writable.WinFsp
{
    /// <summary>
    /// Mounts a workspace's file system as a drive and takes it down again; the workspace
    /// content is saved one last time when the drive stops.
    /// </summary>
    internal class PlasticFileSystemHost
    {
        internal readonly PlasticFileSystem PlasticFileSystem;

        internal PlasticFileSystemHost(
            PlasticFileSystem fileSystem,
            FrequentlySaveWorkspaceContent autoSaveWorkspaceContent)
        {
            PlasticFileSystem = fileSystem;
            mAutoSaveWorkspaceContent = autoSaveWorkspaceContent;
        }

        internal void Start(string mountPoint)
        {
            FileSystemHost host = new FileSystemHost(PlasticFileSystem);

            int status = host.Mount(mountPoint);
            if (status < 0)
            {
                host.Dispose();
                throw new Exception(string.Format(
                    "Cannot mount the drive at '{0}' (status 0x{1:X8})", mountPoint, status));
            }

            mHost = host;
        }

        internal void Stop()
        {
            if (mHost != null)
            {
                mHost.Unmount();
                mHost.Dispose();
                mHost = null;
            }

            mAutoSaveWorkspaceContent.Dispose();
        }

        FileSystemHost mHost;

        readonly FrequentlySaveWorkspaceContent mAutoSaveWorkspaceContent;
    }
}
