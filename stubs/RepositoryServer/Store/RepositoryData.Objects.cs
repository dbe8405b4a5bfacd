// STAND-IN: the labels, attributes, attribute values and hidden branches of a repository of the
// stand-in repository server (stubs/RepositoryServer), and the lookups of its branches,
// changesets and objects that the branch/label/changeset/attribute calls and find queries share.
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Stubs.RepositoryServer
{
    public partial class RepositoryData
    {
        public readonly List<MarkerInfo> Labels = new List<MarkerInfo>();
        public readonly List<AttributeInfo> Attributes = new List<AttributeInfo>();
        public readonly List<AttributeRealizationInfo> AttributeValues =
            new List<AttributeRealizationInfo>();
        public readonly HashSet<long> HiddenBranches = new HashSet<long>();

        // Makes a new object of the repository, owned by the caller.
        public T NewObject<T>(T obj, SEID owner) where T : RepObjectInfo
        {
            Init(obj, NewObjectId(), Guid.NewGuid(), DateTime.UtcNow);
            obj.Owner = new SEID(owner.Data, false);
            return obj;
        }

        public MarkerInfo FindLabel(string name)
        {
            return Labels.Find(l => l.Name == name);
        }

        public AttributeInfo FindAttribute(string name)
        {
            return Attributes.Find(a => a.Name == name);
        }

        // Any object of the repository by its id (branch, changeset, label, attribute, item,
        // revision), or null.
        public RepObjectInfo FindObject(long id)
        {
            RepObjectInfo result = FindBranch(id) ?? (RepObjectInfo)Changesets.Find(c => c.Id == id)
                ?? Labels.Find(l => l.Id == id) ?? (RepObjectInfo)Attributes.Find(a => a.Id == id);
            if (result != null)
                return result;
            if (Items.TryGetValue(id, out ItemInfo item))
                return item;
            Revisions.TryGetValue(id, out RevisionInfo rev);
            return rev;
        }

        // The changeset a branch starts from: the parent of its first changeset, or its head
        // while it has none. /main starts from nothing (null).
        public ChangesetInfo GetBaseChangeset(BranchInfo branch)
        {
            ChangesetInfo first = null;
            foreach (ChangesetInfo cset in Changesets)
            {
                if (cset.BranchId == branch.Id && (first == null || cset.ChangesetId < first.ChangesetId))
                    first = cset;
            }
            return FindChangeset(first == null ? branch.Changeset : first.ParentId);
        }
    }
}
