// STAND-IN: one repository of the stand-in repository server (stubs/RepositoryServer): its
// branches, changesets, items and revisions. A new repository holds the branch /main with
// changeset 0, whose tree is the root directory (one item, one revision). Objects (branches,
// changesets, items, revisions, labels, ...) take their ids from one counter per repository
// (NewObjectId); changesets are numbered apart (NewChangesetNumber). Areas add their own data
// in their own partial files (RepositoryData.<Area>.cs).
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Stubs.RepositoryServer
{
    public partial class RepositoryData
    {
        public RepositoryData(RepositoryInfo info)
        {
            Info = info;
            DateTime now = DateTime.UtcNow;

            MainBranch = new BranchInfo("/main");
            Init(MainBranch, NewObjectId(), WellKnownGuids.MainBranch, now);
            MainBranch.Changeset = 0;
            Branches.Add(MainBranch);

            ItemInfo root = new ItemInfo(Info.Id, NewObjectId(), "/", EnumItemType.enRootDirectory, null);
            Init(root, root.Id, Guid.NewGuid(), now);
            Items.Add(root.Id, root);

            RevisionInfo rootRev = new RevisionInfo();
            Init(rootRev, NewObjectId(), Guid.NewGuid(), now);
            rootRev.Type = EnumRevisionType.enDirectory;
            rootRev.ItemId = root.Id;
            rootRev.BranchId = MainBranch.Id;
            rootRev.Changeset = NewChangesetNumber();
            Revisions.Add(rootRev.Id, rootRev);

            ChangesetInfo cset = new ChangesetInfo();
            Init(cset, NewObjectId(), Guid.NewGuid(), now);
            cset.ChangesetId = rootRev.Changeset;
            cset.BranchId = MainBranch.Id;
            cset.RootRevId = rootRev.Id;
            cset.ParentId = -1;
            cset.bIsComplete = true;
            Changesets.Add(cset);
        }

        public readonly RepositoryInfo Info;
        public readonly BranchInfo MainBranch;
        public readonly List<BranchInfo> Branches = new List<BranchInfo>();
        public readonly List<ChangesetInfo> Changesets = new List<ChangesetInfo>();
        public readonly Dictionary<long, ItemInfo> Items = new Dictionary<long, ItemInfo>();
        public readonly Dictionary<long, RevisionInfo> Revisions = new Dictionary<long, RevisionInfo>();

        public long NewObjectId()
        {
            return mNextObjectId++;
        }

        public long NewChangesetNumber()
        {
            return mNextChangesetNumber++;
        }

        // Sets what every object in the repository carries: repository, id, guid, owner, date.
        public void Init(RepObjectInfo obj, long id, Guid guid, DateTime utcNow)
        {
            obj.RepId = Info.Id;
            obj.Id = id;
            obj.GUID = guid;
            obj.Owner = Info.Owner;
            obj.UtcTimeStamp = utcNow;
        }

        long mNextObjectId = 1;
        long mNextChangesetNumber = 0;
    }
}
