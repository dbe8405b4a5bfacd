/*
 * Answers whether Perforce depot files carry the executable type modifier within one changelist.
 * Metadata is cached per depot path using the given comparer. The first lookup loads the whole
 * changelist's metadata in one provider call. Any path missing from that load, or every path if
 * the bulk call fails, is fetched individually and cached, null results included.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;

namespace Codice.Foreign.P4
{
    class P4ExecutionAttributeChecker
    {
        internal P4ExecutionAttributeChecker(
            int changelistId,
            P4Provider provider,
            StringComparer pathComparer)
        {
            mChangelistId = changelistId;
            mProvider = provider;
            mPathComparer = pathComparer;
        }

        internal int ChangelistId { get { return mChangelistId; } }

        internal bool IsExecutableFile(string depotPath)
        {
            Tasks.CommandLine.P4FileMetaData metaData = GetFileMetaData(depotPath);

            if (metaData == null)
                return false;

            // Tests only the Exec flag, so other modifiers on the file do not affect the answer;
            // missing metadata counts as not executable.
            return (metaData.HeadTypeModifiers & Tasks.CommandLine.P4FileTypeModifier.Exec)
                == Tasks.CommandLine.P4FileTypeModifier.Exec;
        }

        Tasks.CommandLine.P4FileMetaData GetFileMetaData(string depotPath)
        {
            // The cache's existence serves as the initialized flag, so Initialize runs once even
            // when its bulk load fails.
            if (!IsInitialized())
                Initialize();

            Tasks.CommandLine.P4FileMetaData metaData;
            if (mMetaDataCache.TryGetValue(depotPath, out metaData))
                return metaData;

            metaData = mProvider.GetFileMetaData(depotPath, mChangelistId);
            // Null results are cached too, so a path without metadata is not requested again.
            mMetaDataCache[depotPath] = metaData;

            return metaData;
        }

        bool IsInitialized()
        {
            return mMetaDataCache != null;
        }

        void Initialize()
        {
            mMetaDataCache = new Dictionary<string, Tasks.CommandLine.P4FileMetaData>(mPathComparer);

            try
            {
                IList<Tasks.CommandLine.P4FileMetaData> fileIList = 
                    mProvider.GetChangelistFileMetaData(mChangelistId);

                foreach (Tasks.CommandLine.P4FileMetaData fileMetaData in fileIList)
                {
                    // Entries lacking a depot path cannot be keyed, so they are skipped.
                    if (fileMetaData.DepotPath == null)
                    {
                        continue;
                    }

                    mMetaDataCache[fileMetaData.DepotPath] = fileMetaData;
                }
            }
            catch (Exception e)
            {
                mLog.WarnFormat("The meta data infor for the changelist {0} cannot be obtained."
                    + "The metada will be obtained for each needed change. Reason: {1}", 
                    mChangelistId, e.Message);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("sync");

        readonly int mChangelistId;
        readonly P4Provider mProvider;
        readonly StringComparer mPathComparer;

        Dictionary<string, Tasks.CommandLine.P4FileMetaData> mMetaDataCache;
    }
}
