/*
 * Holds the outcome of a client merge operation: the server's MergeToResult, the changesets
 * created per mount and destination branch, and merges that must still happen before it can
 * finish. A static checker then inspects that outcome. One method reports whether any merge is
 * still needed, and the other decides whether the needed merges can be handled.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Merge;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Merge
{
    public class ClientMergeToResult
    {
        public MergeToResult MergeToResult;
        public List<CreatedCsInfo> CreatedCsets = new List<CreatedCsInfo>();
        /// <summary>
        /// Starts empty, so a result reports no needed merges until entries are added.
        /// </summary>
        public List<MergeInfo> NeededMerges = new List<MergeInfo>();

        public class CreatedCsInfo
        {
            public readonly MountPointWithPath Mount;
            public readonly BranchInfo DestinationBranchInfo;
            public readonly long ChangesetId;

            internal CreatedCsInfo(
                MountPointWithPath mount,
                BranchInfo brInfo,
                long csId)
            {
                Mount = mount;
                DestinationBranchInfo = brInfo;
                ChangesetId = csId;
            }
        }

        public class MergeInfo
        {
            public readonly MountPointWithPath Mount;
            public readonly BranchInfo DestinationBranchInfo;
            public readonly long SourceChangesetId;

            public MergeInfo(
                MountPointWithPath mount,
                long srcCsetId,
                BranchInfo dstBrInfo)
            {
                Mount = mount;
                DestinationBranchInfo = dstBrInfo;
                SourceChangesetId = srcCsetId;
            }
        }
    }

    public class ClientMergeToResultChecker
    {
        public static bool HasNeededMerges(ClientMergeToResult clientMergeToResult)
        {
            // A null result counts as having no needed merges.
            return clientMergeToResult != null && clientMergeToResult.NeededMerges.Count > 0;
        }

        public static bool CanProcessNeededMerge(List<ClientMergeToResult.MergeInfo> neededMerges)
        {
            // at this point, only "2-step" merges are supported: source -> dest, and dest -> source

            return neededMerges.Count == 1 && neededMerges[0].Mount.IsRoot;
        }
    }
}
