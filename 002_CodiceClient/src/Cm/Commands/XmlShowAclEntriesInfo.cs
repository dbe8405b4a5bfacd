/*
 * Provides the XML shape of the short ACL listing, in which AclEntries groups the flat permission
 * rows by user into one PermissionList per user. The public fields and parameterless constructors
 * give the serializer a simple object graph. PermissionEntry's user is internal, and the name
 * reaches the output through PermissionList.UserName.
 */
using System.Collections.Generic;
using System.Collections;

namespace Codice.Client.Cm.Commands
{
    public class AclEntries
    {
        public long AclId;
        public List<PermissionList> List;

        public AclEntries() { }

        /// <summary>
        /// Groups rows by user name through mList; for example, rows (bob, read), (bob, write) and
        /// (ann, read) become two lists, with two permissions for bob and one for ann. mList is
        /// only used during this constructor.
        /// </summary>
        public AclEntries(
            long aclId,
            ICollection list)
        {
            AclId = aclId;
            mList = new Dictionary<string, PermissionList>();

            foreach (PermissionEntry p in list)
            {
                if (!mList.ContainsKey(p.User))
                {
                    mList[p.User] = new PermissionList();
                    mList[p.User].UserName = p.User;
                }

                mList[p.User].Permissions.Add(p);
            }

            List = new List<PermissionList>();
            foreach (PermissionList l in mList.Values)
            {
                List.Add(l);
            }
        }

        Dictionary<string, PermissionList> mList;
    }

    public class PermissionList
    {
        public string UserName;
        /// <summary>
        /// Initialized inline so the grouping constructor can add to it right away.
        /// </summary>
        public List<PermissionEntry> Permissions =
            new List<PermissionEntry>();
    }

    public class PermissionEntry
    {
        public string Permission;
        public bool Allowed;
        public bool Denied;
        public string InheritedFrom;
        internal string User;

        public PermissionEntry() { }

        public PermissionEntry(
            string user,
            string permission,
            bool granted,
            bool denied,
            bool inherited,
            string inheritedFrom)
        {
            User = user;
            Permission = permission;
            Allowed = granted;
            Denied = denied;

            // "--" marks a permission that comes from the object's own ACL rather than from an
            // inherited one.
            if (inherited)
                InheritedFrom = inheritedFrom;
            else // inherited from itself
                InheritedFrom = "--";
        }
    }
}
