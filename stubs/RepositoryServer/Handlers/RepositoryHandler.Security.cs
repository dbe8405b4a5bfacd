// STAND-IN: the administration calls of the stand-in repository server (stubs/RepositoryServer)
// on the repository handler: the server's own object (owner, ACL) and the integrity checks of
// the server's data and of each repository (cm chkdb), which list what they find wrong.
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Stubs.RepositoryServer
{
    partial class RepositoryHandler
    {
        public RepositoryServerInfo GetRepositoryServerInfo(
            uint orgId, SEID user, string clientMachine)
        {
            lock (mStore)
                return mStore.ServerInfo;
        }

        public IList CheckRepositoryServerDB(uint orgId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                List<string> errors = new List<string>();
                HashSet<string> names = new HashSet<string>();
                foreach (RepositoryData rep in mStore.GetRepositories())
                {
                    if (!names.Add(rep.Info.Name))
                        errors.Add("Repository name used twice: " + rep.Info.Name);
                    CheckOwner(rep.Info.Owner, "repository " + rep.Info.Name, errors);
                }
                lock (mStore.AccessTokens)
                {
                    foreach (AccessTokenInfo token in mStore.AccessTokens.Values)
                        CheckOwner(token.Owner, "access token " + token.Id, errors);
                }
                return errors;
            }
        }

        public IList CheckRepositoryDB(uint orgId, RepId repId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                List<string> errors = new List<string>();
                foreach (BranchInfo br in rep.Branches)
                {
                    if (!rep.Changesets.Exists(c => c.ChangesetId == br.Changeset))
                        errors.Add(string.Format(
                            "Branch {0}: head changeset {1} not found", br.Name, br.Changeset));
                }
                foreach (ChangesetInfo cset in rep.Changesets)
                {
                    if (!rep.Branches.Exists(b => b.Id == cset.BranchId))
                        errors.Add(string.Format("Changeset {0}: branch {1} not found",
                            cset.ChangesetId, cset.BranchId));
                    if (!rep.Revisions.ContainsKey(cset.RootRevId))
                        errors.Add(string.Format("Changeset {0}: root revision {1} not found",
                            cset.ChangesetId, cset.RootRevId));
                    if (cset.ParentId != -1
                        && !rep.Changesets.Exists(c => c.ChangesetId == cset.ParentId))
                        errors.Add(string.Format("Changeset {0}: parent changeset {1} not found",
                            cset.ChangesetId, cset.ParentId));
                }
                foreach (RevisionInfo rev in rep.Revisions.Values)
                {
                    if (!rep.Items.ContainsKey(rev.ItemId))
                        errors.Add(string.Format(
                            "Revision {0}: item {1} not found", rev.Id, rev.ItemId));
                    if (!rep.Branches.Exists(b => b.Id == rev.BranchId))
                        errors.Add(string.Format(
                            "Revision {0}: branch {1} not found", rev.Id, rev.BranchId));
                }
                return errors;
            }
        }

        void CheckOwner(SEID owner, string what, List<string> errors)
        {
            if (owner != null && !owner.IsGroup && !mStore.Users.ContainsKey(owner.Data))
                errors.Add(string.Format("The owner {0} of {1} is unknown", owner.Data, what));
        }
    }
}
