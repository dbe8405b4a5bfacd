// STAND-IN: the security and administration data of the stand-in repository server
// (stubs/RepositoryServer): access tokens (shared with AuthPerCall, which lets a token in), the
// token allowlist, the ACL of each object that has one, the read-only switch, the purges.
using System.Collections.Generic;

using Codice.CM.Common;

namespace Stubs.RepositoryServer
{
    public partial class Store
    {
        // token secret -> token; AuthPerCall reads it. Lock it (after the store) to change it.
        public readonly Dictionary<string, AccessTokenInfo> AccessTokens =
            new Dictionary<string, AccessTokenInfo>();

        // Who may create access tokens; "all" (EVERYBODY_SEID) lets everybody.
        public readonly List<SEID> AccessTokenAllowlist =
            new List<SEID> { SEIDConsts.EVERYBODY_SEID };

        // The server as an object: its owner (none until set) and its ACL.
        public readonly RepositoryServerInfo ServerInfo = new RepositoryServerInfo();

        // object key (AclKey) -> its own ACL: AclId, CreatorObject, Entries (Inheritance unused).
        public readonly Dictionary<string, AclInfo> Acls = new Dictionary<string, AclInfo>();

        // object key -> the object it inherits from in place of its usual parent; a null value
        // means the inheritance was cut.
        public readonly Dictionary<string, ObjectInfo> AclInheritFrom =
            new Dictionary<string, ObjectInfo>();

        public long NewAclId()
        {
            return mNextAclId++;
        }

        public bool IsReadonly;

        // In the order they were registered.
        public readonly List<PurgeRequest> Purges = new List<PurgeRequest>();

        // The refusal of a change while the server is in read-only mode.
        public void CheckWritable()
        {
            if (IsReadonly)
                throw new CmException("SERVER_READONLY_ENABLED");
        }

        long mNextAclId = 1;
    }
}
