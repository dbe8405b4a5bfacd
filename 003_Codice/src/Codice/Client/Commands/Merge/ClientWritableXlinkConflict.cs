/*
 * A client-side writable xlink conflict that also keeps the merge source, the merge results and
 * the resolved sub-conflicts of the xlinked repository. Resolve records a merge outcome and sets
 * the resolved flag from its status. The two static converters move conflicts between this class
 * and the plain WritableXlinkConflict.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;

namespace Codice.Client.Commands.Merge
{
    [Serializable]
    public class ClientWritableXlinkConflict : WritableXlinkConflict, IExplodedXlinkConflict
    {
        MergeSource mMergeSource;
        MergeResult mMergeResult;
        MergeResult mMergeSubSetResult;
        /// <summary>
        /// Starts empty and is cleared on every Resolve, so it holds only conflicts from the latest
        /// resolution unless replaced through ResolvedConflicts.
        /// </summary>
        MergeConflictArray mSolvedConflicts =
            new MergeConflictArray();

        public ClientWritableXlinkConflict(
            DiffXlinkChanged src,
            DiffXlinkChanged dst) : base(src, dst)
        {
        }

        public static WritableXlinkConflict ConvertClientToCommon(ClientWritableXlinkConflict conflict)
        {
            // An unresolved conflict is copied as a fresh common conflict with the same Src and
            // Dst and nothing else.
            if (!conflict.IsResolved())
                return new WritableXlinkConflict(conflict.Src, conflict.Dst);

            DiffXlinkChanged resultDiff = conflict.ResultDiff;

            WritableXlinkConflict commonConflict = new WritableXlinkConflict(
                resultDiff ?? conflict.Src,
                conflict.Dst);

            // A resolved conflict with no result diff keeps Src and is only marked resolved. When
            // there is a diff, the diff takes Src's place and is also set as the result.
            if (resultDiff == null)
            {
                commonConflict.MarkAsResolved();
                return commonConflict;
            }

            commonConflict.SetResult(resultDiff);

            return commonConflict;
        }

        public static ClientWritableXlinkConflict ConvertCommonToClient(WritableXlinkConflict conflict)
        {
            // Only Src, Dst and the resolved flag carry over, so the merge source, both merge
            // results and the resolved sub-conflicts start empty on the client object.
            ClientWritableXlinkConflict clientConflict =
                new ClientWritableXlinkConflict(conflict.Src, conflict.Dst);

            if (conflict.IsResolved())
                clientConflict.MarkAsResolved();

            return clientConflict;
        }

        public bool Resolve(
            MergeSource xlinkMergeSource,
            MergeResult xlinMergeResult)
        {
            mMergeSource = xlinkMergeSource;
            mMergeResult = xlinMergeResult;

            mSolvedConflicts.Clear();

            // In order to apply the returned differences doing the get_differences algorithm
            //   backwards, the original difference is applied always, so if the contributors
            //   tell it must be applied the GetResult should return an empty intersection
            mMergeSubSetResult = null;

            // A null result leaves the conflict unresolved, and so does a result with status
            // InvalidInterval, AncestorNotFound or NotConnected. Any other status counts as
            // resolved, and the same value is returned.
            bIsResolved = mMergeResult != null &&
                          mMergeResult.ResultStatus != MergeResultStatus.InvalidInterval &&
                          mMergeResult.ResultStatus != MergeResultStatus.AncestorNotFound &&
                          mMergeResult.ResultStatus != MergeResultStatus.NotConnected;

            return bIsResolved;
        }

        public MergeSource XlinkMergeSource
        {
            get
            {
                return mMergeSource;
            }

            set
            {
                mMergeSource = value;
            }
        }

        public MergeResult XlinkMergeResult
        {
            get
            {
                return mMergeResult;
            }

            set
            {
                mMergeResult = value;
            }
        }

        public MergeResult XlinkMergeSubSetResult
        {
            get
            {
                return mMergeSubSetResult;
            }

            set
            {
                mMergeSubSetResult = value;
            }
        }

        public MergeConflictArray ResolvedConflicts
        {
            get
            {
                return mSolvedConflicts;
            }

            set
            {
                mSolvedConflicts = value;
            }
        }

        /// <summary>
        /// Reads the base operation to apply as a diff; ConvertClientToCommon treats null here as
        /// resolved without a result.
        /// </summary>
        public DiffXlinkChanged ResultDiff { get { return (DiffXlinkChanged)mOpToApply; }}
    }
}
