/*
 * Gives the diff a file whose content represents a local symlink. On Windows the link path itself
 * is returned; on other platforms the link target is written to a temporary file. Temporary files
 * are tracked under a lock and deleted by Clear.
 */
using System.Collections.Generic;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Differences
{
    public class DiffViewLocalSynmlinkDataProvider
    {
        internal string GetSymlinkDataFile(string linkPath)
        {
            if (PlatformIdentifier.IsWindows())
                return linkPath;

            string result = BaseServices.Symlink.WriteTargetToTmpFile(linkPath);

            lock(mSyncLock)
            {
                mTmpFiles.Add(result);
            }

            return result;
        }

        internal void Clear()
        {
            List<string> localTmpFiles;

            lock(mSyncLock)
            {
                // The list is swapped under the lock and the files are deleted outside it.
                // Concurrent GetSymlinkDataFile calls therefore never wait on disk deletes, and
                // paths added after the swap go into the new list.
                localTmpFiles = mTmpFiles;
                mTmpFiles = new List<string>();
            }

            foreach (string tmpFile in localTmpFiles)
                BaseServices.DeleteTmpFile(tmpFile);
        }


        List<string> mTmpFiles = new List<string>();
        object mSyncLock = new object();
    }
}
