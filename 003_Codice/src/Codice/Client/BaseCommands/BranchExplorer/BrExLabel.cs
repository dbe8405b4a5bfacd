/*
 * Models a label in the branch explorer and the ways it is built. FromParams creates a label from
 * stored identifiers and keeps its changeset only as a numeric id. BrExTreeLabelFiller later
 * attaches the resolved branch and changeset objects. LabelSerializationBuilder instead starts
 * from an empty label and fills the name, owner and object references in one call. The private
 * constructor means labels come only from these builders or the Testing helpers.
 */
using System;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.BranchExplorer
{
    public class BrExLabel : BrExObject
    {
        public long BranchId { get { return mBranchId; } }
        public string Name { get { return mName; } }
        public BrExChangeset Changeset { get { return mChangeset; } }
        public BrExBranch Branch { get { return mBranch; } }

        /// <summary>
        /// Raw changeset id set only by FromParams; Fill and the Testing helpers never set it, so
        /// it stays 0 for labels built that way.
        /// </summary>
        internal long LongChangesetId { get { return mLongChangesetId; } }
        public SEID Owner { get { return mOwner; } }

        internal static class BrExTreeLabelFiller
        {
            /// <summary>
            /// Sets only the object references; the id, name and owner given to FromParams stay as
            /// they were.
            /// </summary>
            internal static void AdjustCsetAndBranch(
                BrExLabel lb, BrExBranch br, BrExChangeset cset)
            {
                lb.mBranch = br;
                lb.mChangeset = cset;
            }
        }

        internal static BrExLabel FromParams(
            RepositoryInfo repInfo,
            long lbId,
            string name, long brId, Guid guid,
            long longCsetId,
            SEID owner)
        {
            BrExLabel result = new BrExLabel();

            result.mId = lbId;
            result.mName = name;
            result.mBranchId = brId;
            result.mGuid = guid;
            result.mLongChangesetId = longCsetId;
            result.mOwner = owner;

            result.mSourceRepInfo = repInfo;

            return result;
        }

        internal static class LabelSerializationBuilder
        {
            internal static BrExLabel BuildEmpty()
            {
                return new BrExLabel();
            }

            /// <summary>
            /// Does not set the inherited id or guid, nor LongChangesetId, so those keep whatever
            /// the empty label had.
            /// </summary>
            internal static void Fill(
                BrExLabel label,
                long brId, string name,
                BrExChangeset cset,
                BrExBranch branch,
                SEID owner)
            {
                label.mBranchId = brId;
                label.mName = name;
                label.mChangeset = cset;
                label.mBranch = branch;
                label.mOwner = owner;
            }
        }

        long mBranchId;
        string mName;

        BrExChangeset mChangeset;
        BrExBranch mBranch;

        long mLongChangesetId;
        SEID mOwner;

        /// <summary>
        /// Private, so labels can only be made through the static builders nested in this class.
        /// </summary>
        BrExLabel() { }

        public static class Testing
        {
            public static BrExLabel CreateBrExLabel(string name)
            {
                BrExLabel result = new BrExLabel();

                result.mName = name;

                return result;
            }

            /// <summary>
            /// Unlike the other builders, this one marks the label as remote.
            /// </summary>
            public static BrExLabel CreateBrExLabel(
                RepositoryInfo repInfo,
                long id,
                Guid guid,
                long brId,
                string name)
            {
                BrExLabel result = new BrExLabel();

                result.mSourceRepInfo = repInfo;
                result.mId = id;
                result.mGuid = guid;
                result.mBranchId = brId;
                result.mIsRemote = true;
                result.mName = name;

                return result;
            }

            public static BrExLabel CreateBrExLabel(
                RepositoryInfo repInfo,
                long id,
                Guid guid,
                long brId,
                string name,
                BrExBranch branch,
                BrExChangeset cset)
            {
                // Reuses the remote-label overload, then attaches the branch and changeset
                // objects.
                BrExLabel result = CreateBrExLabel(repInfo, id, guid, brId, name);
                result.mBranch = branch;
                result.mChangeset = cset;

                return result;
            }
        }
    }
}
