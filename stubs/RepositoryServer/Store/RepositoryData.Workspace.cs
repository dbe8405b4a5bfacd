// STAND-IN: the workspace data of one repository of the stand-in repository server
// (stubs/RepositoryServer): the tree of each changeset, the file data of each revision as the
// clients uploaded it, the work each open server transaction does when it commits, and the
// lookups of branches and changesets that the tree and checkin calls share.
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.Utils;

namespace Stubs.RepositoryServer
{
    public partial class RepositoryData
    {
        // revision id -> its data segments, as SetObjectsData got them.
        public readonly Dictionary<long, SortedDictionary<ulong, BaseObjectDataInfo>> RevisionData =
            new Dictionary<long, SortedDictionary<ulong, BaseObjectDataInfo>>();

        // None until set: the client then takes its own default.
        public HashAlgorithmType HashAlgorithm = HashAlgorithmType.None;

        public ChangesetInfo FindChangeset(long number)
        {
            return (number < 0 ? Shelves : Changesets).Find(c => c.ChangesetId == number);
        }

        public BranchInfo FindBranch(long id)
        {
            return Branches.Find(b => b.Id == id);
        }

        public BranchInfo FindBranch(Guid guid)
        {
            return Branches.Find(b => b.GUID == guid);
        }

        public BranchInfo FindBranch(string name)
        {
            if (!name.StartsWith("/"))
                name = "/" + name;
            return Branches.Find(b => b.Name == name);
        }

        // The tree of a changeset (shared: never change it), null if there is no such changeset.
        public TreeNode GetTree(long csetNumber)
        {
            TreeNode result;
            if (mTrees.TryGetValue(csetNumber, out result))
                return result;

            ChangesetInfo cset = FindChangeset(csetNumber);
            if (cset == null)
                return null;

            result = new TreeNode(string.Empty, Revisions[cset.RootRevId]);
            mTrees[csetNumber] = result;
            return result;
        }

        public void SetTree(long csetNumber, TreeNode tree)
        {
            mTrees[csetNumber] = tree;
        }

        // Runs the work when the server transaction commits (at once without a transaction).
        public void OnCommit(Guid trId, Action work)
        {
            if (trId == Guid.Empty)
            {
                work();
                return;
            }

            List<Action> works;
            if (!mTransactions.TryGetValue(trId, out works))
                mTransactions[trId] = works = new List<Action>();
            works.Add(work);
        }

        public void EndTransaction(Guid trId, bool commit)
        {
            List<Action> works;
            if (!mTransactions.Remove(trId, out works) || !commit)
                return;

            foreach (Action work in works)
                work();
        }

        readonly Dictionary<long, TreeNode> mTrees = new Dictionary<long, TreeNode>();
        readonly Dictionary<Guid, List<Action>> mTransactions = new Dictionary<Guid, List<Action>>();
    }
}
