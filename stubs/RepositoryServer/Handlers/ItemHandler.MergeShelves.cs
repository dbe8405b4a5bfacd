// STAND-IN: the shelves of the stand-in repository server (stubs/RepositoryServer): a checkin to
// branch -1 (cm shelveset create) keeps the changed tree on top of the changeset it was made on
// as a shelve, numbered -1, -2, ... (sh:1, sh:2, ...); no branch moves. Applying one is a merge
// from it (CalculateMerge); deleting one is DeleteChangeset of its number.
using System;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Stubs.RepositoryServer
{
    partial class ItemHandler
    {
        // A shelve tried on the changeset it is made on: what it can't apply is answered.
        CheckinException[] TryShelve(
            RepId repId, ChangedNode changedTree, TryCheckinSource tryCiSource, SEID user)
        {
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                long cset = tryCiSource.loadedChangesetId;
                try
                {
                    TreeNode result;
                    new TreeCheckin(rep, cset, cset, -1, -1, user).Apply(rep.GetTree(cset), changedTree, out result);
                }
                catch (CmException e)
                {
                    return new CheckinException[] { new CheckinException(changedTree.ItemId, e) };
                }
                return new CheckinException[0];
            }
        }

        CheckInResult Shelve(RepId repId, ChangedNode changedTree, CheckinSource ciSource, SEID user)
        {
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                ChangesetInfo parent = rep.FindChangeset(ciSource.parentCset);
                if (parent == null)
                    throw new CmException("CHANGESET_DOESNTEXIST", ciSource.parentCset.ToString());

                SEID owner = new SEID(user.Data, false);
                long number = rep.NewShelveNumber();
                TreeCheckin checkin = new TreeCheckin(
                    rep, parent.ChangesetId, parent.ChangesetId, number, parent.BranchId, owner);
                TreeNode result;
                TreeNode tree = checkin.Apply(rep.GetTree(parent.ChangesetId), changedTree, out result);

                ChangesetInfo shelve = new ChangesetInfo();
                rep.Init(shelve, rep.NewObjectId(), Guid.NewGuid(), DateTime.UtcNow);
                shelve.Owner = owner;
                shelve.ChangesetId = number;
                shelve.BranchId = parent.BranchId;
                shelve.RootRevId = tree.RevInfo.Id;
                shelve.ParentId = parent.ChangesetId;
                shelve.Comment = ciSource.comment;
                shelve.bIsComplete = true;

                foreach (ItemInfo item in checkin.NewItems)
                    rep.Items[item.Id] = item;
                foreach (RevisionInfo rev in checkin.NewRevisions)
                    rep.Revisions[rev.Id] = rev;
                foreach (System.Collections.Generic.KeyValuePair<long, long> copy in checkin.DataOf)
                {
                    if (rep.RevisionData.ContainsKey(copy.Value))
                        rep.RevisionData[copy.Key] = rep.RevisionData[copy.Value];
                }
                rep.Shelves.Add(shelve);
                rep.SetTree(number, tree);

                CheckInResult ciResult = new CheckInResult();
                ciResult.Tree = result;
                ciResult.CreatedChangesetId = number;
                ciResult.CreatedChangesets = string.Format("sh:{0}@rep:{1}@repserver:{2}",
                    -number, rep.Info.Name, mStore.ServerName);
                return ciResult;
            }
        }
    }
}
