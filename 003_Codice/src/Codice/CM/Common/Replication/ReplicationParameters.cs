/*
 * Options for one replication run, where -1 marks an unset changeset bound.
 * IsPartialReplicationPackage is true only when a package is being created and at least one bound
 * is set; for example, start 5 and end -1 counts as partial.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicationParameters
    {
        public long[] MissingCs;
        public long BaseChangeset = -1;
        public bool FetchAcls;
        public long StartChangeset = -1;
        public long EndChangeset = -1;
        public bool CreatePackage;

        public bool IsPartialReplicationPackage()
        {
            return (CreatePackage && (StartChangeset >= 0 || EndChangeset >= 0));
        }
    }
}
