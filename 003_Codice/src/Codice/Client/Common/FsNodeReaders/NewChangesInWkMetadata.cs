/*
 * Tracks three metadata files in the workspace configuration directory and reports whether any of
 * them changed between calls. Build records a FileStamp for each file. Each Detect call takes new
 * stamps, compares them with the stored ones and then replaces them, so a change is reported once
 * and the next call compares against the newest state.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.Client.Common.FsNodeReaders
{
    public class NewChangesInWkMetadata
    {
        NewChangesInWkMetadata(
            string wkTreePath,
            string chgTreePath,
            string mergesTreePath)
        {
            mWkTreePath = wkTreePath;
            mChgTreePath = chgTreePath;
            mMergesPath = mergesTreePath;
        }

        /// <summary>
        /// The stamps are taken here, so the first Detect reports only changes made after Build,
        /// not changes made earlier.
        /// </summary>
        public static NewChangesInWkMetadata Build(WorkspaceInfo wkInfo)
        {
            string metadataDir = Path.Combine(wkInfo.ClientPath, ClientConfig.Get().GetWkConfigDir());
            string wkTreePath = Path.Combine(metadataDir, "plastic.wktree");
            string chgTreePath = Path.Combine(metadataDir, "plastic.changes");
            string mergesPath = Path.Combine(metadataDir, "plastic.merges");

            NewChangesInWkMetadata result = new NewChangesInWkMetadata(
                wkTreePath, chgTreePath, mergesPath);

            result.mWkTreeFileStamp = new FileStamp(wkTreePath);
            result.mChgTreeFileStamp = new FileStamp(chgTreePath);
            result.mMergesFileStamp = new FileStamp(mergesPath);

            return result;
        }

        internal bool Detect()
        {
            // New stamps are taken before the lock so that file access does not happen while the
            // lock is held; comparing and storing under the lock makes each check-and-replace
            // atomic between threads.
            FileStamp wkTreeFileStamp = new FileStamp(mWkTreePath);
            FileStamp chgTreeFileStamp = new FileStamp(mChgTreePath);
            FileStamp mergesFileStamp = new FileStamp(mMergesPath);

            lock (mSyncLock)
            {
                bool bHasDetectedChanges =
                    !wkTreeFileStamp.Equals(mWkTreeFileStamp) ||
                    !mChgTreeFileStamp.Equals(chgTreeFileStamp) ||
                    !mMergesFileStamp.Equals(mergesFileStamp);

                mWkTreeFileStamp = wkTreeFileStamp;
                mChgTreeFileStamp = chgTreeFileStamp;
                mMergesFileStamp = mergesFileStamp;

                return bHasDetectedChanges;
            }
        }

        readonly string mWkTreePath;
        readonly string mChgTreePath;
        readonly string mMergesPath;

        FileStamp mWkTreeFileStamp;
        FileStamp mChgTreeFileStamp;
        FileStamp mMergesFileStamp;

        object mSyncLock = new object();
    }
}
