/*
 * Branch explorer data model: branches, changesets, sub-branch containers and raw links, whose
 * constructors are private or protected so that static factories and nested builder classes write
 * their fields. A branch or changeset from FromBranchInfo or FromParams gets identity, names and
 * dates; the tree filler classes then set parent and head Guids, changeset lists, bounds,
 * containers, links and flags. Serialization builders instead create an empty object and fill it
 * in one call. Timestamps passed to the parameter, serialization and testing factories go through
 * ToLocalTime. Two comparers order changesets and changeset paths by date, with ids breaking ties.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.BranchExplorer {
    /// <summary>
    /// Sorts changesets chronologically. Compare is an explicit interface implementation, so
    /// callers must hold the comparer as IComparer&lt;BrExChangeset&gt; to call it.
    /// </summary>
    public class BrExChangesetDateComparer : IComparer<BrExChangeset>
    {
        int IComparer<BrExChangeset>.Compare(BrExChangeset cx, BrExChangeset cy)
        {
            // DateTime equality compares ticks, so the tie-break runs only for identical
            // timestamps; values one tick apart are ordered by date alone. When the Guids differ,
            // cx sorts first only if its Id is lower, so Ids 7 and 9 at the same instant compare
            // as -1.
            if (cx.TimeStamp == cy.TimeStamp)
            {
                if (cx.Guid == cy.Guid)
                {
                    return 0;
                }
                //wGuid may not represent the creation order
                //but there is no better alternative
                return cx.Id < cy.Id ? -1 : 1;
            }

            // DateTime.Compare is negative when cx is earlier, so the order is ascending by time.
            return DateTime.Compare(cx.TimeStamp, cy.TimeStamp);
        }
    }

    /// <summary>
    /// Orders changeset paths by the timestamp of their connection changeset. When both paths share
    /// that changeset, it orders them by the timestamp of their root changeset.
    /// </summary>
    class ChangesetPathDateComparer : IComparer<ExplorerTree.BrExChangesetPath>
    {
        public int Compare(ExplorerTree.BrExChangesetPath x, ExplorerTree.BrExChangesetPath y)
        {
            // A path without a connection changeset compares as equal to any other path, so its
            // place among the rest is left to the sort algorithm.
            if (x.ConnectionChangeset == null)
                return 0;

            if (y.ConnectionChangeset == null)
                return 0;

            // Different connection changesets, compared by Guid, decide by their timestamps alone;
            // the roots matter only when both paths connect through the same changeset.
            if (x.ConnectionChangeset.Guid != y.ConnectionChangeset.Guid)
            {
                return DateTime.Compare(x.ConnectionChangeset.TimeStamp,
                    y.ConnectionChangeset.TimeStamp);
            }

            // Equal root timestamps are ordered by root Id; the same root changeset returns 0.
            if (x.Root.TimeStamp == y.Root.TimeStamp)
                return x.Root.Id.CompareTo(y.Root.Id);

            // Roots with different timestamps: the earlier root sorts first.
            return DateTime.Compare(x.Root.TimeStamp, y.Root.TimeStamp);

        }
    }

    /// <summary>
    /// Base of all explorer items, holding Id, Guid, the remote flag and the source repository.
    /// Derived factories set these protected fields directly, and outside the hierarchy only the
    /// nested builder classes can write them.
    /// </summary>
    public class BrExObject
    {
        public long Id { get { return mId; } }
        public Guid Guid { get { return mGuid; } }
        public bool IsRemote { get { return mIsRemote; } }
        public RepositoryInfo SourceRepInfo { get { return mSourceRepInfo; } }

        /// <summary>
        /// Writes all four base fields in one call on an object of any derived type that has
        /// already been created.
        /// </summary>
        internal static class ObjSerializationBuilder
        {
            internal static void FillBrExObject(
                BrExObject o,
                long id,
                Guid guid,
                bool bIsRemote,
                RepositoryInfo repInfo)
            {
                o.mId = id;
                o.mGuid = guid;
                o.mIsRemote = bIsRemote;
                o.mSourceRepInfo = repInfo;
            }
        }

        /// <summary>
        /// Changes only the remote flag, leaving identity and repository as they were.
        /// </summary>
        internal static class BrExTreeObjFiller
        {
            internal static void SetIsRemote(BrExObject obj, bool bIsRemote)
            {
                obj.mIsRemote = bIsRemote;
            }
        }

        protected BrExObject() { }

        protected long mId;
        protected Guid mGuid;
        protected bool mIsRemote;
        protected RepositoryInfo mSourceRepInfo;

        /// <summary>
        /// Creates a bare base object that carries only a Guid: Id stays 0, the remote flag false
        /// and the repository null.
        /// </summary>
        public static class BrExObjectTesting
        {
            public static BrExObject CreateBrExObject(Guid g)
            {
                BrExObject o = new BrExObject();
                o.mGuid = g;
                return o;
            }
        }
    }

    /// <summary>
    /// Groups sub-branches with the changesets that mark the start and end dates of the group.
    /// FromParams sets only the two date changesets, leaving SubBranches null until SetSubBranches
    /// runs. ContainerSerializationBuilder sets all three at once.
    /// </summary>
    public class SubBranchContainer
    {
        public System.Collections.ObjectModel.ReadOnlyCollection<BrExSubbranch> SubBranches
        { get { return mSubBranches; } }
        public BrExChangeset IniDateChangeset { get { return mIniDateChangeset;} }
        public BrExChangeset EndDateChangeset { get { return mEndDateChangeset; } }

        /// <summary>
        /// Stores the given read-only collection reference as is, so the container shares it with
        /// the caller.
        /// </summary>
        internal void SetSubBranches(System.Collections.ObjectModel.ReadOnlyCollection<BrExSubbranch> list)
        {
            mSubBranches = list;
        }

        internal void SetIniDate(BrExChangeset cset)
        {
            mIniDateChangeset = cset;
        }

        internal void SetEndDate(BrExChangeset cset)
        {
            mEndDateChangeset = cset;
        }

        internal static SubBranchContainer FromParams(
            BrExChangeset ini, BrExChangeset end)
        {
            SubBranchContainer b = new SubBranchContainer();
            b.mIniDateChangeset = ini;
            b.mEndDateChangeset = end;

            return b;
        }

        private SubBranchContainer() { }

        internal static class ContainerSerializationBuilder
        {
            internal static SubBranchContainer Build(
                System.Collections.ObjectModel.ReadOnlyCollection<BrExSubbranch> list,
                BrExChangeset ini,
                BrExChangeset end)
            {
                SubBranchContainer c = new SubBranchContainer();
                c.mSubBranches = list;
                c.mIniDateChangeset= ini;
                c.mEndDateChangeset = end;
                return c;
            }
        }

        /// <summary>
        /// AsReadOnly wraps the caller's list rather than copying it, so items later added to that
        /// list also appear in SubBranches.
        /// </summary>
        public static class Testing
        {
            public static SubBranchContainer CreateSubBranchContainer(
                List<BrExSubbranch> list,
                BrExChangeset ini,
                BrExChangeset end)
            {
                return ContainerSerializationBuilder.Build(list.AsReadOnly(), ini, end);
            }
        }

        private System.Collections.ObjectModel.ReadOnlyCollection<BrExSubbranch> mSubBranches;
        private BrExChangeset mIniDateChangeset;
        private BrExChangeset mEndDateChangeset;
    }

    /// <summary>
    /// An ordered run of changesets. FromParams keeps the caller's list reference, and Changesets
    /// returns a new read-only wrapper over that list on each read, so later edits to the list stay
    /// visible.
    /// </summary>
    public class BrExSubbranch
    {
        public System.Collections.ObjectModel.ReadOnlyCollection<BrExChangeset> Changesets
        { get { return mChangesets.AsReadOnly() ; } }

        public static BrExSubbranch FromParams(List<BrExChangeset> csets)
        {
            BrExSubbranch sub = new BrExSubbranch();
            sub.mChangesets = csets;
            return sub;
        }

        private BrExSubbranch() { }

        private List<BrExChangeset> mChangesets;
    }

    /// <summary>
    /// Branch node. FromBranchInfo or FromParams supplies identity, names and dates.
    /// BrExTreeBranchFiller or BrSerializationBuilder.Fill then supplies tree data: parent Guid,
    /// head changeset, changeset list, bounds, sub-branch containers, outgoing links and the
    /// workspace flag.
    /// </summary>
    public class BrExBranch : BrExObject
    {
        public string Name { get { return mName; } }
        public string FullName { get { return mFullName; } }
        public int HierarchyLevel { get { return mHierarchyLevel; } }
        public Guid ParentId { get { return mParentId; } }
        public DateTime InitDate { get { return mInitDate; } }
        public DateTime EndDate { get { return mEndDate; } }
        public BrExChangeset InitDateChangeset { get { return mInitDateChangeset; } }
        public BrExChangeset EndDateChangeset {  get { return mEndDateChangeset; } }
        public Guid HeadChangesetId { get { return mHeadChangesetId; } }

        public SubBranchContainer[] SubBranchContainers
        { get { return mSubBranchContainers; } }

        /// <summary>
        /// Returns null, not an empty collection, while no link list has been set.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<BrExLink> OutgoingLinks
        { get { return (mOutgoingLinks == null) ? null : mOutgoingLinks.AsReadOnly(); } }

        /// <summary>
        /// True when the changeset list was never set and also when it is set but empty; a branch
        /// fresh from FromBranchInfo has no list yet and reports empty.
        /// </summary>
        public bool IsEmpty()
        {
            return (mChangesets == null) || (mChangesets.Count == 0);
        }

        /// <summary>
        /// Unlike IsEmpty, returns null when no list has been set, so callers must check before
        /// enumerating.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<BrExChangeset> Changesets
        { get { return (mChangesets == null) ? null : mChangesets.AsReadOnly(); } }

        public bool IsWorkspaceBranch { get { return mIsWorkspaceBranch; } }
        public bool IsHidden { get { return mIsHidden; } }
        /// <summary>
        /// The numeric parent and head ids are written only by FromParams; FromBranchInfo leaves
        /// both at 0.
        /// </summary>
        internal long LongParentId { get { return mLongParentId; } }
        internal long LongHeadChangesetId { get { return mLongHeadChangesetId; } }
        /// <summary>
        /// Separate from IsHidden: BrSerializationBuilder.Fill stores its bIsHidden argument here,
        /// while FromParams sets only mIsHidden.
        /// </summary>
        public bool JavaBrExIsHiddenBranch { get { return mJavaBrExIsHiddenBranch; } }

        /// <summary>
        /// Internal settable value starting at 0; none of the factories or builders in this class
        /// set it.
        /// </summary>
        internal int Score { get { return mScore; } set { mScore = value; } }

        public Codice.CM.Common.SEID Owner { get { return mOwner; } }

        public void SetJavaBrExIsHiddenBranch( bool val )
        {
            mJavaBrExIsHiddenBranch = val;
        }

        /// <summary>
        /// Sets only the init-date changeset. Unlike SetChangesetBounds, it leaves InitDate,
        /// EndDate and EndDateChangeset untouched.
        /// </summary>
        internal void StoreInitDateChangesetToSerializeLayoutOnEmptyBranches(
            BrExChangeset cset)
        {
            mInitDateChangeset = cset;
        }

        bool mJavaBrExIsHiddenBranch = false;
        int mScore = 0;

        private BrExBranch() { }

        /// <summary>
        /// InitDate and EndDate both start at the branch's LocalTimeStamp, used without a
        /// ToLocalTime call, so the branch spans a single instant until SetChangesetBounds widens
        /// it. ParentId, HeadChangesetId and the numeric parent and head ids are left at their
        /// defaults.
        /// </summary>
        internal static BrExBranch FromBranchInfo(
            RepositoryInfo sourceRepInfo,
            Codice.CM.Common.BranchInfo brInfo,
            string shortName,
            int hierarchyLevel)
        {
            BrExBranch b = new BrExBranch();
            b.mSourceRepInfo = sourceRepInfo;
            b.mId = brInfo.Id;
            b.mGuid = brInfo.GUID;
            b.mFullName = brInfo.Name;
            b.mInitDate = brInfo.LocalTimeStamp;
            b.mEndDate = brInfo.LocalTimeStamp;
            b.mName = shortName;
            b.mOwner = brInfo.Owner;
            b.mHierarchyLevel = hierarchyLevel;
            return b;
        }

        /// <summary>
        /// ToLocalTime leaves a Local value unchanged and treats one of Unspecified kind as UTC.
        /// Parent and head are kept only as numeric ids; the ParentId and HeadChangesetId Guids
        /// stay Guid.Empty until the filler sets them.
        /// </summary>
        internal static BrExBranch FromParams(
            RepositoryInfo sourceRepInfo,
            long id,
            Guid guid,
            string fullName,
            DateTime initDate,
            DateTime endDate,
            int hierarchyLevel,
            string shortName,
            long longParentId,
            long longHeadCsetId,
            Codice.CM.Common.SEID owner,
            bool isHidden)
        {
            BrExBranch b = new BrExBranch();
            b.mId = id;
            b.mGuid = guid;
            b.mFullName = fullName;
            b.mInitDate = initDate.ToLocalTime();
            b.mEndDate = endDate.ToLocalTime();
            b.mHierarchyLevel = hierarchyLevel;
            b.mName = shortName;
            b.mSourceRepInfo = sourceRepInfo;
            b.mLongParentId = longParentId;
            b.mLongHeadChangesetId = longHeadCsetId;
            b.mOwner = owner;
            b.mIsHidden = isHidden;
            return b;
        }

        /// <summary>
        /// Setters that each write one tree-related part of an existing branch.
        /// </summary>
        internal static class BrExTreeBranchFiller
        {
            internal static void SetWorkspaceBranch(
                BrExBranch br, bool val) {
                br.mIsWorkspaceBranch = val;
            }

            internal static void SetParentId(
                BrExBranch br, Guid parentId)
            {
                br.mParentId = parentId;
            }

            internal static void SetHeadCset(BrExBranch br, Guid headCset)
            {
                br.mHeadChangesetId = headCset;
            }

            /// <summary>
            /// Replaces the branch dates with the timestamps of the two given changesets, so
            /// InitDate and EndDate match the stored bound changesets after the call. Both
            /// arguments must be non-null. Example: begin at 09:00 and end at 17:30 give InitDate
            /// 09:00 and EndDate 17:30.
            /// </summary>
            internal static void SetChangesetBounds(
                BrExBranch br, BrExChangeset begin, BrExChangeset end)
            {
                br.mInitDate = begin.TimeStamp;
                br.mEndDate = end.TimeStamp;
                br.mInitDateChangeset = begin;
                br.mEndDateChangeset = end;
            }

            /// <summary>
            /// Keeps the caller's list reference; the Changesets property wraps that same list.
            /// </summary>
            internal static void SetChangesets(
                BrExBranch br, List<BrExChangeset> csets)
            {
                br.mChangesets = csets;
            }

            internal static void SetSubBranchContainers(
                BrExBranch br, SubBranchContainer[] containers)
            {
                br.mSubBranchContainers = containers;
            }

            internal static void SetOutgoingLinks(
                BrExBranch br, List<BrExLink> outgoingLinks)
            {
                br.mOutgoingLinks = outgoingLinks;
            }
        }

        /// <summary>
        /// Two-step construction: BuildEmpty makes a bare branch, then Fill writes everything
        /// except the base fields (Id, Guid, remote flag, repository), mIsHidden and the numeric
        /// ids. ObjSerializationBuilder.FillBrExObject can write the base fields.
        /// </summary>
        internal static class BrSerializationBuilder
        {
            internal static BrExBranch BuildEmpty()
            {
                return new BrExBranch();
            }

            internal static void Fill(
                BrExBranch br, string name,
                string fullName, int hierarchyLevel,
                Guid parentId, DateTime initDate, DateTime endDate,
                BrExChangeset initDateChangeset, BrExChangeset endDateChangeset,
                Guid headCset, SubBranchContainer[] containers,
                List<BrExLink> outgoingLinks,
                List<BrExChangeset> csets,
                bool bIsWorkspaceBranch,
                bool bIsHidden,
                Codice.CM.Common.SEID owner)
            {
                br.mName = name;
                br.mFullName = fullName;
                br.mHierarchyLevel = hierarchyLevel;
                br.mParentId = parentId;
                // The dates are converted with ToLocalTime, while the bound changesets are stored
                // as given, with their timestamps unchanged.
                br.mInitDate = initDate.ToLocalTime();
                br.mEndDate = endDate.ToLocalTime();
                br.mInitDateChangeset = initDateChangeset;
                br.mEndDateChangeset = endDateChangeset;
                br.mHeadChangesetId = headCset;
                br.mSubBranchContainers = containers;
                br.mOutgoingLinks = outgoingLinks;
                br.mChangesets = csets;
                br.mIsWorkspaceBranch = bIsWorkspaceBranch;
                // bIsHidden is stored in the flag behind JavaBrExIsHiddenBranch; IsHidden keeps
                // its default of false.
                br.mJavaBrExIsHiddenBranch = bIsHidden;
                br.mOwner = owner;
            }
        }

        public static class Testing
        {
            /// <summary>
            /// Minimal branch: Id, Guid, names, repository and, when a parent is given, the
            /// parent's Guid. With a null parent, ParentId stays Guid.Empty.
            /// </summary>
            public static BrExBranch CreateBrExBranch(
                RepositoryInfo repInfo,
                long nextId, Guid guid,
                string name, string fullBrName,
                BrExBranch parentBr)
            {
                BrExBranch br = new BrExBranch();
                br.mId = nextId;
                br.mGuid = guid;
                br.mFullName = fullBrName;
                br.mName = name;
                if (parentBr != null)
                    br.mParentId = parentBr.Guid;
                br.mSourceRepInfo = repInfo;
                return br;
            }

            /// <summary>
            /// Fully populated branch whose own Guid, head changeset Guid and parent Guid are new
            /// random values on each call, so they match no other object. It is always marked
            /// remote and as a workspace branch.
            /// </summary>
            public static BrExBranch CreateBrExBranch(
                RepositoryInfo repInfo,
                long id,
                string name,
                string fullName,
                Codice.CM.Common.SEID owner,
                DateTime initDate,
                DateTime endDate,
                int hierarchyLevel,
                List<BrExChangeset> csets,
                BrExChangeset initCset,
                BrExChangeset endCset,
                List<BrExLink> outgoingLinks,
                SubBranchContainer[] subBranchContainers)
            {
                BrExBranch br = new BrExBranch();
                br.mSourceRepInfo = repInfo;
                br.mId = id;
                br.mGuid = System.Guid.NewGuid();
                br.mName = name;
                br.mFullName = fullName;
                br.mOwner = owner;
                br.mInitDate = initDate.ToLocalTime();
                br.mEndDate = endDate.ToLocalTime();
                br.mHeadChangesetId = System.Guid.NewGuid();
                br.mHierarchyLevel = hierarchyLevel;
                br.mJavaBrExIsHiddenBranch = false;
                br.mIsRemote = true;
                br.mIsWorkspaceBranch = true;
                br.mParentId = Guid.NewGuid();
                br.mChangesets = csets;
                br.mInitDateChangeset = initCset;
                br.mEndDateChangeset = endCset;
                br.mOutgoingLinks = outgoingLinks;
                br.mSubBranchContainers = subBranchContainers;
                return br;
            }

            /// <summary>
            /// Same fixed values as the overload above but with no changesets, bounds, links or
            /// containers. IsEmpty therefore returns true, and Changesets and OutgoingLinks return
            /// null.
            /// </summary>
            public static BrExBranch CreateBrExBranch(
                RepositoryInfo repInfo,
                long id,
                string name,
                string fullName,
                Codice.CM.Common.SEID owner,
                DateTime initDate,
                DateTime endDate,
                int hierarchyLevel)
            {
                BrExBranch br = new BrExBranch();
                br.mSourceRepInfo = repInfo;
                br.mId = id;
                br.mGuid = System.Guid.NewGuid();
                br.mName = name;
                br.mFullName = fullName;
                br.mOwner = owner;
                br.mInitDate = initDate.ToLocalTime();
                br.mEndDate = endDate.ToLocalTime();
                br.mHeadChangesetId = System.Guid.NewGuid();
                br.mHierarchyLevel = hierarchyLevel;
                br.mJavaBrExIsHiddenBranch = false;
                br.mIsRemote = true;
                br.mIsWorkspaceBranch = true;
                br.mParentId = Guid.NewGuid();
                return br;
            }

        }

        private string mName;
        private string mFullName;
        private int mHierarchyLevel;
        private Guid mParentId;
        private DateTime mInitDate;
        private DateTime mEndDate;
        private BrExChangeset mInitDateChangeset;
        private BrExChangeset mEndDateChangeset;
        private Guid mHeadChangesetId;
        private SubBranchContainer[] mSubBranchContainers;
        private List<BrExLink> mOutgoingLinks;
        private List<BrExChangeset> mChangesets;
        private bool mIsWorkspaceBranch;
        private bool mIsHidden;
        private long mLongParentId;
        private long mLongHeadChangesetId;
        private Codice.CM.Common.SEID mOwner;
    }

    /// <summary>
    /// Changeset node. FromParams gives identity, date and numeric ids. BrExTreeCsetFiller adds
    /// branch and parent Guids, head, relevant and workspace flags, links and sub-branch depth, and
    /// UpdateLayout sets the layout indexes. CsetSerializationBuilder builds one in two steps
    /// instead.
    /// </summary>
    public class BrExChangeset : BrExObject
    {
        public long ObjectId { get { return mObjectId; } }
        public Guid ParentId { get { return mParentId; } }
        public Guid BranchId { get { return mBranchId; } }
        public DateTime TimeStamp { get { return mTimeStamp; } }
        /// <summary>
        /// These two values are written only by UpdateLayout, CsetSerializationBuilder.Fill and the
        /// testing factory; they stay 0 otherwise.
        /// </summary>
        public int CsetLayoutIndexInDate { get { return mIndexInDate; } }
        public int CsetLayoutTotalIndexesInDate { get { return mTotalIndexesInDate; } }
        public Codice.CM.Common.RepositorySpec ReplicationSource { get { return mReplicationSource; } }
        public Codice.CM.Common.SEID Owner { get { return mOwner; } }
        public int SubBranchDepth { get { return mSubBranchDepth; } }
        public bool IsHead { get { return mIsHead; } }
        public bool IsRelevant { get { return mIsRelevant; } }
        public bool IsWorkspaceChangeset { get { return mIsWorkspaceChangeset; } }
        public bool IsCheckoutChangeset { get { return mIsCheckoutChangeset; } }

        public System.Collections.ObjectModel.ReadOnlyCollection<BrExLink> IncomingLinks
        { get { return (mIncomingLinks == null) ? null : mIncomingLinks.AsReadOnly(); } }

        public System.Collections.ObjectModel.ReadOnlyCollection<BrExLink> OutgoingLinks
        { get { return (mOutgoingLinks == null) ? null : mOutgoingLinks.AsReadOnly(); } }

        public ContributorRole ContributorRole { get { return mContributorRole; } }

        /// <summary>
        /// A blank changeset with every field at its default: Guid empty, Id 0 and timestamp
        /// DateTime.MinValue.
        /// </summary>
        public static BrExChangeset CreateEmptyChangeset()
        {
            return new BrExChangeset();
        }

        internal long LongBrId { get { return mLongBrId; } }
        internal long LongParentId { get { return mLongParentId; } }

        internal void UpdateLayout(int indexInDate, int totalIndexesInDate)
        {
            mIndexInDate = indexInDate;
            mTotalIndexesInDate = totalIndexesInDate;
        }

        internal void ChangeRelevant(bool value)
        {
            mIsRelevant = value;
        }

        /// <summary>
        /// Combines roles with a bitwise OR, so roles only accumulate: passing A and then B leaves
        /// A|B. No method in this class clears a role once it is set.
        /// </summary>
        internal void ChangeContributorRole(ContributorRole contributorRole)
        {
            mContributorRole |= contributorRole;
        }

        /// <summary>
        /// Builds the replication source spec from the repository and server names, converts the
        /// timestamp to local time and starts the contributor role at None. Branch and parent Guids
        /// and the flags are left for the tree filler; only the numeric branch and parent ids are
        /// kept here.
        /// </summary>
        internal static BrExChangeset FromParams(
            long csetId,
            long objId,
            string replicationSourceServer,
            string replicationSourceRep,
            Guid guid,
            DateTime timeStamp,
            RepositoryInfo repInfo,
            long longBrId,
            Codice.CM.Common.SEID owner,
            long longParentId )
        {
            BrExChangeset cset = new BrExChangeset();
            cset.mId = csetId;
            cset.mObjectId = objId;
            cset.mReplicationSource =
                Codice.CM.Common.RepositorySpec.BuildFromNameAndResolvedServer(
                    replicationSourceRep, replicationSourceServer);
            cset.mGuid = guid;
            cset.mTimeStamp = timeStamp.ToLocalTime();
            cset.mSourceRepInfo = repInfo;
            cset.mLongBrId = longBrId;
            cset.mOwner = owner;
            cset.mLongParentId = longParentId;
            cset.mContributorRole = ContributorRole.None;
            return cset;
        }

        /// <summary>
        /// Synthetic changeset with Id and ObjectId of -1 and the Guid held by
        /// BrExTreeBuilder.CheckoutChangesetGuid. Its parent is the working changeset, which must
        /// be non-null, and it belongs to the given checkout branch. It is marked head, relevant,
        /// local, workspace and checkout at once.
        /// </summary>
        internal static BrExChangeset CreateCheckoutCset(
            BrExChangeset workingChangeset,
            Guid checkoutBranch,
            RepositoryInfo sourceRepInfo)
        {
            BrExChangeset wkCset = new BrExChangeset();
            wkCset.mId = -1;
            wkCset.mObjectId = -1;
            wkCset.mReplicationSource = workingChangeset.ReplicationSource;
            wkCset.mGuid = ExplorerData.BrExTreeBuilder.CheckoutChangesetGuid;
            // DateTime.Now is already local time, matching the ToLocalTime conversion the other
            // factories apply.
            wkCset.mTimeStamp = DateTime.Now;
            wkCset.mBranchId = checkoutBranch;
            wkCset.mParentId = workingChangeset.Guid;
            wkCset.mIsRemote = false;
            wkCset.mIsRelevant = true;
            wkCset.mIsCheckoutChangeset = true;
            wkCset.mIsHead = true;
            wkCset.mSourceRepInfo = sourceRepInfo;
            wkCset.mIsWorkspaceChangeset = true;
            return wkCset;
        }

        private BrExChangeset() { }

        internal static class BrExTreeCsetFiller
        {
            internal static void SetAsWorkspaceCset(BrExChangeset cs, bool val)
            {
                cs.mIsWorkspaceChangeset = val;
            }

            internal static void SetParentId(BrExChangeset cs, Guid parentId)
            {
                cs.mParentId = parentId;
            }

            internal static void SetAsHeadCset(BrExChangeset cs, bool val)
            {
                cs.mIsHead = val;
            }

            internal static void SetRelevant(BrExChangeset cs, bool val)
            {
                cs.mIsRelevant = val;
            }

            internal static void SetIncomingLinks(
                BrExChangeset cs, List<BrExLink> incoming)
            {
                cs.mIncomingLinks = incoming;
            }

            internal static void SetOutgoingLinks(
                BrExChangeset cs, List<BrExLink> outgoing)
            {
                cs.mOutgoingLinks = outgoing;
            }

            internal static void SetBranchGuid(BrExChangeset cset, Guid brGuid)
            {
                cset.mBranchId = brGuid;
            }

            internal static void SetSubBranchDepth(BrExChangeset cset, int depth)
            {
                cset.mSubBranchDepth = depth;
            }

            /// <summary>
            /// Lowers the depth by one with no lower bound, so a depth of 0 becomes -1.
            /// </summary>
            internal static void DecrementSubBranchDepth(BrExChangeset cset)
            {
                cset.mSubBranchDepth--;
            }
        }

        /// <summary>
        /// BuildEmpty, then Fill. Fill does not write Id, Guid, the remote flag, the repository,
        /// the replication source, the numeric ids or the contributor role. FillReplicationSource
        /// and the base FillBrExObject can supply the first five of these.
        /// </summary>
        internal static class CsetSerializationBuilder
        {
            internal static BrExChangeset BuildEmpty()
            {
                return new BrExChangeset();
            }

            internal static void FillReplicationSource(
                BrExChangeset cset, Codice.CM.Common.RepositorySpec source)
            {
                cset.mReplicationSource = source;
            }

            internal static void Fill(
                BrExChangeset cset,
                long objId,
                Guid parentId,
                Guid branchId,
                DateTime timeStamp,
                int indexInDate,
                int totalIndexesInDate,
                Codice.CM.Common.SEID owner,
                int subBranchDepth,
                bool bIsHead, bool bIsRelevant,
                bool bIsWorkspaceChangeset, bool bIsCheckoutChangeset,
                List<BrExLink> incoming, List<BrExLink> outgoing)
            {
                cset.mObjectId = objId;
                cset.mParentId = parentId;
                cset.mBranchId = branchId;
                cset.mTimeStamp = timeStamp.ToLocalTime();
                cset.mIndexInDate = indexInDate;
                cset.mTotalIndexesInDate = totalIndexesInDate;
                cset.mOwner = owner;
                cset.mSubBranchDepth = subBranchDepth;
                cset.mIsHead = bIsHead;
                cset.mIsRelevant = bIsRelevant;
                cset.mIsWorkspaceChangeset = bIsWorkspaceChangeset;
                cset.mIsCheckoutChangeset = bIsCheckoutChangeset;
                cset.mIncomingLinks = incoming;
                cset.mOutgoingLinks = outgoing;
            }
        }

        public static class Testing
        {
            /// <summary>
            /// Minimal changeset with a random Guid. BranchId is the branch's Guid, or Guid.Empty
            /// when branch is null, and ParentId is set only when a parent is given.
            /// </summary>
            public static BrExChangeset CreateBrExChangeset(
                RepositoryInfo repInfo,
                long nextId, BrExBranch branch, BrExChangeset parentCset)
            {
                BrExChangeset cset = new BrExChangeset();
                cset.mId = nextId;
                cset.mGuid = System.Guid.NewGuid();
                cset.mBranchId = (branch != null) ? branch.Guid : System.Guid.Empty;
                if (parentCset != null)
                    cset.mParentId = parentCset.Guid;
                cset.mSourceRepInfo = repInfo;
                return cset;
            }

            /// <summary>
            /// Random Guid and BranchId on each call, so the result belongs to no real branch. It
            /// is always relevant, local and a workspace changeset.
            /// </summary>
            public static BrExChangeset CreateBrExChangeset(
                RepositoryInfo repInfo,
                long csetId,
                long objId,
                int csetLayoutIndexInDate,
                bool bIsCheckedOut,
                bool bIsHead,
                Codice.CM.Common.SEID owner,
                int subBranchDepth,
                DateTime timeStamp,
                int csetLayoutTotalIndexesInDate,
                Codice.CM.Common.RepositorySpec replicationSource,
                List<BrExLink> incoming,
                List<BrExLink> outgoing)
            {
                BrExChangeset cs = new BrExChangeset();
                cs.mSourceRepInfo = repInfo;
                cs.mId = csetId;
                cs.mObjectId = objId;
                cs.mBranchId = Guid.NewGuid();
                cs.mGuid = Guid.NewGuid();
                cs.mIndexInDate = csetLayoutIndexInDate;
                cs.mIsCheckoutChangeset = bIsCheckedOut;
                cs.mIsHead = bIsHead;
                cs.mIsRelevant = true;
                cs.mIsRemote = false;
                cs.mIsWorkspaceChangeset = true;
                cs.mReplicationSource = replicationSource;
                cs.mOwner = owner;
                cs.mSubBranchDepth = subBranchDepth;
                cs.mTimeStamp = timeStamp.ToLocalTime();
                cs.mTotalIndexesInDate = csetLayoutTotalIndexesInDate;
                cs.mIncomingLinks = incoming;
                cs.mOutgoingLinks = outgoing;
                return cs;
            }

            public static void SetSubbranchDepth(BrExChangeset cset, int depth)
            {
                cset.mSubBranchDepth = depth;
            }
        }

        private long mObjectId;
        private Guid mParentId;
        private Guid mBranchId;
        private DateTime mTimeStamp;
        private int mIndexInDate;
        private int mTotalIndexesInDate;
        private Codice.CM.Common.RepositorySpec mReplicationSource;
        private Codice.CM.Common.SEID mOwner;
        private int mSubBranchDepth;
        private bool mIsHead;
        private bool mIsRelevant;
        private bool mIsWorkspaceChangeset;
        private bool mIsCheckoutChangeset;
        private List<BrExLink> mIncomingLinks;
        private List<BrExLink> mOutgoingLinks;
        private long mLongBrId;
        private long mLongParentId;
        private ContributorRole mContributorRole;
    }

    /// <summary>
    /// Link record that names its source and destination objects only by Guid, plus a link name;
    /// FromParams is the only way to create one.
    /// </summary>
    public class BrExRawLink : BrExObject
    {
        public Guid SourceObjectGuid { get { return mSourceObjectGuid; } }
        public Guid DestinationObjectGuid { get { return mDestinationObjectGuid; } }
        public string LinkName { get { return mLinkName; } }

        internal static BrExRawLink FromParams(
            RepositoryInfo repInfo,
            Guid guid,
            Guid srcObjGuid,
            Guid dstObjGuid,
            string linkName)
        {
            BrExRawLink rl = new BrExRawLink();
            rl.mGuid = guid;
            rl.mSourceObjectGuid = srcObjGuid;
            rl.mDestinationObjectGuid = dstObjGuid;
            rl.mLinkName = linkName;
            rl.mSourceRepInfo = repInfo;
            return rl;
        }

        private BrExRawLink() { }

        private Guid mSourceObjectGuid;
        private Guid mDestinationObjectGuid;
        private string mLinkName;
    }

}
