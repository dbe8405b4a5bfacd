// STAND-IN: lookups of the stand-in repository server (stubs/RepositoryServer) that the security
// calls need: any object of the repository by its id (owners and ACLs are set on it).
using Codice.CM.Common;

namespace Stubs.RepositoryServer
{
    public partial class RepositoryData
    {
        // The branch, changeset, item or revision with that id; null if none.
        public RepObjectInfo FindObject(long id)
        {
            RepObjectInfo result = Branches.Find(b => b.Id == id);
            if (result == null)
                result = Changesets.Find(c => c.Id == id);
            if (result == null && Items.ContainsKey(id))
                result = Items[id];
            if (result == null && Revisions.ContainsKey(id))
                result = Revisions[id];
            return result;
        }
    }
}
